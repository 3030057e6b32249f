using Solvitro.Core.Models;

namespace Solvitro.Core.Audio;

/// <summary>
/// Audio capture delivering mono float samples, with an adjustable input gain, optional gain
/// normalization and a level meter.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>The capture rate in samples per second.</summary>
    public const int SampleRate = WavFormat.SampleRate;

    /// <summary>
    /// Applied to the samples before SamplesAvailable delivers them.
    /// </summary>
    float InputGain { get; set; }
    bool NormalizeGain { get; set; }

    /// <summary>
    /// The int gives how many leading samples of the array are valid; the array may be longer.
    /// </summary>
    event Action<float[], int>? SamplesAvailable;
    event Action<float>? LevelChanged;
    /// <summary>
    /// Raised when capture ends on its own, carrying the cause.
    /// </summary>
    event Action<Exception>? CaptureStopped;

    bool IsCapturing { get; }

    IReadOnlyList<AudioInputDevice> ListInputDevices();

    /// <param name="loopback">Capture what is playing through the speakers instead of a
    /// microphone.</param>
    void Start(string deviceId, bool loopback = false);
    void Stop();
}

public static class WavFormat
{
    /// <summary>
    /// Shared by capture, the recorder and every WAV header, so a change here changes all of them
    /// together.
    /// </summary>
    public const int SampleRate = 16000;
    /// <summary>
    /// The canonical header size; WavReader assumes sample data starts here.
    /// </summary>
    public const int HeaderBytes = 44;
    public const int BytesPerSample = sizeof(short);
}
