/*
 * Runs one offline Whisper decode over a complete audio buffer and returns its text. The
 * constructor builds the recognizer once, fixed to English transcription with greedy decoding.
 * Each Refine call then feeds the whole buffer into a fresh stream, decodes it in one pass and
 * reads the result.
 */
using Solvitro.Core.Models;
using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Offline pass over a finalized utterance's full audio window — wraps sherpa-onnx's
/// <see cref="OfflineRecognizer"/> configured for an English Whisper model.
/// </summary>
public sealed class SherpaWhisperRefiner : IUtteranceRefiner
{
    private readonly OfflineRecognizer _recognizer;

    public SherpaWhisperRefiner(string encoderPath, string decoderPath, string tokensPath, int numThreads, string provider)
    {
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = 16_000;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Tokens = tokensPath;
        config.ModelConfig.Whisper.Encoder = encoderPath;
        config.ModelConfig.Whisper.Decoder = decoderPath;
        config.ModelConfig.Whisper.Language = "en";
        config.ModelConfig.Whisper.Task = "transcribe";
        config.ModelConfig.NumThreads = numThreads;
        config.ModelConfig.Provider = provider;
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = TranscriptionPresets.GreedySearch;
        _recognizer = new OfflineRecognizer(config);
    }

    public string Refine(float[] samples, int sampleRate)
    {
        // A new stream per call keeps one utterance's state from leaking into the next, and the
        // using releases it once the text is read.
        using var stream = _recognizer.CreateStream();
        stream.AcceptWaveform(sampleRate, samples);
        _recognizer.Decode(stream);
        // A null result becomes an empty string, and surrounding whitespace is trimmed.
        return stream.Result.Text?.Trim() ?? string.Empty;
    }

    public void Dispose() => _recognizer.Dispose();
}
