namespace Solvitro.Core.Speech;

/// <summary>
/// Streaming speech enhancement for live capture.
/// </summary>
public interface ISpeechDenoiser : IDisposable
{
    /// <summary>
    /// Processes one contiguous frame and returns the enhanced frame.
    /// </summary>
    float[] Process(float[] frame);

    /// <summary>Reset all internal state. Used between sessions.</summary>
    void Reset();
}
