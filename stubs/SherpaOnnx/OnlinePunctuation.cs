// Stand-in for sherpa-onnx's .NET binding: punctuation and casing of recognised text, by rule.
using System.Text;

namespace SherpaOnnx;

public class OnlinePunctuationModelConfig
{
    public string CnnBiLstm { get; set; } = "";
    public string BpeVocab { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public class OnlinePunctuationConfig
{
    public OnlinePunctuationModelConfig Model { get; set; } = new();
}

/// <summary>
/// Capitalises the start of the text and of each sentence and a lone "i", and closes each sentence that lacks an end
/// mark with "?" when it opens with a question word, otherwise ".". All-capital input is lowered first.
/// </summary>
public class OnlinePunctuation : IDisposable
{
    private static readonly HashSet<string> QuestionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "why", "how", "when", "where", "who", "which", "is", "are", "can", "could",
        "do", "does", "did", "will", "would", "should",
    };

    public OnlinePunctuation(OnlinePunctuationConfig config) => ModelFiles.Require(config.Model.CnnBiLstm, config.Model.BpeVocab);

    public string AddPunct(string text)
    {
        if (!text.Any(char.IsLower)) text = text.ToLowerInvariant();
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var output = new StringBuilder();
        var sentence = new List<string>();
        foreach (var word in words)
        {
            sentence.Add(word);
            if (word[^1] is '.' or '?' or '!') Close(sentence, output);
        }
        Close(sentence, output);
        return output.ToString();
    }

    private static void Close(List<string> sentence, StringBuilder output)
    {
        if (sentence.Count == 0) return;
        for (int i = 0; i < sentence.Count; i++)
        {
            var word = sentence[i];
            // "i", "i'm", "i'll": the pronoun is always a capital.
            var core = word.TrimEnd('.', ',', '?', '!', ';', ':');
            if (core == "i" || core.StartsWith("i'", StringComparison.Ordinal)) word = "I" + word[1..];
            if (i == 0) word = char.ToUpperInvariant(word[0]) + word[1..];
            sentence[i] = word;
        }
        var last = sentence[^1];
        if (last[^1] is not ('.' or '?' or '!'))
            sentence[^1] = last.TrimEnd(',', ';', ':') + (QuestionWords.Contains(sentence[0].TrimEnd(',')) ? "?" : ".");
        if (output.Length > 0) output.Append(' ');
        output.AppendJoin(' ', sentence);
        sentence.Clear();
    }

    public void Dispose() => GC.SuppressFinalize(this);
}
