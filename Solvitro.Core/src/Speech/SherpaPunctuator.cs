using SherpaOnnx;

namespace Solvitro.Core.Speech;

/// <summary>
/// Online (per-utterance) punctuation + truecasing via the sherpa-onnx
/// <c>OnlinePunctuation</c> CNN-BiLSTM model, run as a post-pass on utterance text.
/// </summary>
public sealed class SherpaPunctuator : IPunctuator
{
    private readonly OnlinePunctuation _punct;

    public SherpaPunctuator(string modelPath, string bpeVocabPath, int numThreads, string provider)
    {
        var config = new OnlinePunctuationConfig();
        config.Model.CnnBiLstm = modelPath;
        config.Model.BpeVocab = bpeVocabPath;
        // A thread count of zero or below becomes 1.
        config.Model.NumThreads = numThreads > 0 ? numThreads : 1;
        config.Model.Provider = provider;
        config.Model.Debug = 0;
        _punct = new OnlinePunctuation(config);
    }

    public string Punctuate(string text)
    {
        return _punct.AddPunct(text);
    }

    public void Dispose() => _punct.Dispose();
}
