using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Speaker-embedding extractor — wraps sherpa-onnx's
/// <c>SpeakerEmbeddingExtractor</c>. Fingerprints a finalized utterance's
/// audio window so it can be attributed to a speaker group.
/// </summary>
public sealed class SherpaSpeakerEmbedder : IEmbeddingExtractor
{
    private readonly SpeakerEmbeddingExtractor _extractor;

    public SherpaSpeakerEmbedder(string modelPath, int numThreads, string provider)
    {
        var config = new SpeakerEmbeddingExtractorConfig
        {
            Model = modelPath,
            NumThreads = numThreads,
            Debug = 0,
            Provider = provider,
        };
        _extractor = new SpeakerEmbeddingExtractor(config);
    }

    public int Dim => _extractor.Dim;

    public float[] Compute(float[] samples, int sampleRate)
    {
        // A fresh stream per call, so no state carries between utterances.
        using var stream = _extractor.CreateStream();
        stream.AcceptWaveform(sampleRate, samples);
        stream.InputFinished();
        // Too little audio gives no embedding, and an empty array is returned. Callers must handle
        // a length of 0.
        if (!_extractor.IsReady(stream)) return [];
        return _extractor.Compute(stream);
    }

    public void Dispose() => _extractor.Dispose();
}
