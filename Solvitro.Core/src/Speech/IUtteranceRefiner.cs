namespace Solvitro.Core.Speech;

/// <summary>
/// Second-pass transcription of one detected utterance, run independently of the live streaming
/// recognizer.
/// </summary>
public interface IUtteranceRefiner : IDisposable
{
    /// <param name="samples">Mono float PCM in [-1, 1] at <paramref name="sampleRate"/>.</param>
    string Refine(float[] samples, int sampleRate);
}
