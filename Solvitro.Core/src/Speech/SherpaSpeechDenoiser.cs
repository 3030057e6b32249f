using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Real-time noise suppression — wraps sherpa-onnx's
/// <see cref="OnlineSpeechDenoiser"/> (GTCRN). Operates on 16 kHz mono float32,
/// a single <see cref="Process"/> call per capture frame, no chunk-rounding.
/// One instance per capture thread.
/// </summary>
public sealed class SherpaSpeechDenoiser : ISpeechDenoiser
{
    public const int SampleRate = 16000;

    private readonly OnlineSpeechDenoiser _denoiser;

    public SherpaSpeechDenoiser(string modelPath, int numThreads, string provider)
    {
        var config = new OnlineSpeechDenoiserConfig();
        config.Model.Gtcrn.Model = modelPath;
        // A zero or negative thread count falls back to 1.
        config.Model.NumThreads = numThreads > 0 ? numThreads : 1;
        config.Model.Provider = provider;
        config.Model.Debug = 0;
        _denoiser = new OnlineSpeechDenoiser(config);
    }

    public float[] Process(float[] frame)
    {
        using var audio = _denoiser.Run(frame, SampleRate);
        // An empty array means the denoiser produced no output for this frame.
        return audio.Samples ?? [];
    }

    public void Reset() => _denoiser.Reset();

    public void Dispose() => _denoiser.Dispose();
}
