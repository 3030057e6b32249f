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
        var punct = new OnlinePunctuationConfig();
        punct.Model.CnnBiLstm = modelPath;
        punct.Model.BpeVocab = bpeVocabPath;
        // A thread count of zero or below becomes 1.
        punct.Model.NumThreads = numThreads > 0 ? numThreads : 1;
        punct.Model.Provider = provider;
        punct.Model.Debug = 0;
        _punct = new OnlinePunctuation(punct);
    }

    public string Punctuate(string text)
    {
        return _punct.AddPunct(text);
    }

    public void Dispose() => _punct.Dispose();
}
