namespace Solvitro.Core.Speech;

/// <summary>
/// The single question heuristic: a line of at least three words that ends in
/// "?", opens with a question word or phrase, or contains a typical interview
/// prompt phrase.
/// </summary>
public static class QuestionDetector
{
    /// <summary>
    /// Openers must be followed by a space, so "whatever" or "shared" do not match "what" or
    /// "share".
    /// </summary>
    private static readonly string[] Openers =
    [
        "what", "why", "how", "when", "where", "who", "whom", "whose", "which",
        "can you", "could you", "would you", "will you", "do you", "did you",
        "have you", "are you", "is there", "is it", "does", "should",
        "tell me", "describe", "explain", "walk me", "give me", "give an example",
        "share", "what's", "how's", "why's", "let's talk"
    ];

    private static readonly string[] Phrases =
    [
        "tell me about", "walk me through", "what would you", "how would you",
        "give an example", "can you describe", "have you ever"
    ];

    public static bool LooksLikeQuestion(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Two-word lines are never questions, even "Why not?".
        if (t.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length < 3) return false;
        // A trailing "?" decides on its own; openers and phrases cover unpunctuated transcripts.
        if (t.EndsWith("?", StringComparison.Ordinal)) return true;
        var lower = t.ToLowerInvariant();
        foreach (var opener in Openers)
            if (lower.StartsWith(opener + " ", StringComparison.Ordinal)) return true;
        foreach (var phrase in Phrases)
            if (lower.Contains(phrase, StringComparison.Ordinal)) return true;
        return false;
    }
}
