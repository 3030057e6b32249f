using Solvitro.Core.Models;
using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Offline (non-streaming) Parakeet TDT ASR via sherpa-onnx's <see cref="OfflineRecognizer"/>.
/// Used by the refine pipeline to re-transcribe a saved VAD utterance clip with the larger
/// offline model, producing a higher-fidelity transcript than the online pass. The recognizer
/// is the one expensive object — construct once and reuse across utterances; each
/// <see cref="Refine"/> call mints a fresh stream, decodes, and disposes it.
/// </summary>
public sealed class SherpaParakeetRefiner : IUtteranceRefiner
{
    private readonly OfflineRecognizer _recognizer;

    public SherpaParakeetRefiner(
        string encoderPath,
        string decoderPath,
        string joinerPath,
        string tokensPath,
        int numThreads,
        string provider)
    {
        var config = new OfflineRecognizerConfig();
        // The model features are fixed at 16 kHz with 80 dims; the caller's sampleRate is passed
        // to the stream separately.
        config.FeatConfig.SampleRate = 16000;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = encoderPath;
        config.ModelConfig.Transducer.Decoder = decoderPath;
        config.ModelConfig.Transducer.Joiner = joinerPath;
        config.ModelConfig.Tokens = tokensPath;
        // Parakeet TDT is loaded as a NeMo transducer decoded with greedy search.
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = numThreads;
        config.ModelConfig.Provider = provider;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = TranscriptionPresets.GreedySearch;

        _recognizer = new OfflineRecognizer(config);
    }

    /// <summary>
    /// Each call uses its own stream, disposed on return, so nothing carries over between
    /// utterances.
    /// </summary>
    public string Refine(float[] samples, int sampleRate)
    {
        using var stream = _recognizer.CreateStream();
        stream.AcceptWaveform(sampleRate, samples);
        _recognizer.Decode(stream);
        // A null result text becomes an empty string, so callers always get non-null.
        return stream.Result.Text?.Trim() ?? string.Empty;
    }

    public void Dispose() => _recognizer.Dispose();
}
