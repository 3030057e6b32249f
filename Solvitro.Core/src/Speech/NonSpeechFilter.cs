namespace Solvitro.Core.Speech;

/// <summary>
/// Drops decoder hallucinations produced on non-speech audio (silence, coughs).
/// Two layers: text repetition (e.g. "and and and and and and") and an RMS
/// energy floor.
///
/// The repetition test is deliberately not "starts with an immediate repeat":
/// any term that dominates an utterance reads as decoder looping here; a genuine
/// line can repeat a word, not be 60% one word. The rule is a ratio so a short
/// hallucination ("Thank you. Thank you. Thank you. Thank you.") is caught too.
/// </summary>
public static class NonSpeechFilter
{
    /// <summary>
    /// RMS below which an utterance clip counts as silence (about -46 dB).
    /// </summary>
    public const float SilenceRms = 0.005f;

    /// <summary>
    /// Case-insensitive, so "Yeah" and "UM" match.
    /// </summary>
    private static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase)
    {
        "and", "the", "a", "an", "to", "of", "in", "it", "is", "i", "you",
        "uh", "um", "mm", "hmm", "mhm", "huh", "ah", "oh", "so", "but", "yeah", "ya", "well", "like"
    };

    /// <summary>True when the decoded text is not something worth transcribing —
    /// either decoder repetition or energy below the silence floor.</summary>
    public static bool IsLikelyNonSpeech(string text, ReadOnlySpan<float> audio)
        => IsRepetitiveText(text) || (audio.Length > 0 && Rms(audio) < SilenceRms);

    /// <summary>True for utterances with nothing comprehensible — a line of at most
    /// three words, all single-word fillers ("Yeah", "no yeah" is not, "and", "oh"),
    /// ignoring surrounding punctuation.</summary>
    public static bool IsTrivialFiller(string text)
    {
        var words = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Empty text is not trivial filler; more than three words never is.
        if (words.Length == 0 || words.Length > 3) return false;
        foreach (var word in words)
        {
            // A word that is all punctuation, like "--", is skipped rather than failing the test.
            var core = word.Trim('.', ',', '!', '?', ';', ':', '-');
            if (core.Length > 0 && !Fillers.Contains(core)) return false;
        }
        return true;
    }

    public static bool IsRepetitiveText(string text)
    {
        var words = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // Under four words is never called repetitive, so "no no no" survives.
        if (words.Length < 4) return false;
        var counts = new Dictionary<string, int>();
        int max = 0;
        foreach (var word in words)
        {
            // Lower-casing joins "And" and "and"; punctuation is kept, so "you." and "you" are
            // different terms.
            var key = word.ToLowerInvariant();
            int n = counts.TryGetValue(key, out var existing) ? existing + 1 : 1;
            counts[key] = n;
            if (n > max) max = n;
        }
        // Example: "and and and and so" is 4/5 = 0.8, repetitive; 3/5 = 0.6 also hits the
        // threshold.
        if ((double)max / words.Length >= 0.6) return true;
        // Few distinct terms over many words is the same looping: eight-plus
        // words with two or fewer distinct terms.
        return words.Length >= 8 && counts.Count <= 2;
    }

    public static double Rms(ReadOnlySpan<float> audio)
    {
        // Empty audio reports 0 here, but IsLikelyNonSpeech skips the energy test for empty audio.
        if (audio.Length == 0) return 0;
        double sum = 0;
        foreach (var s in audio) sum += (double)s * s;
        return Math.Sqrt(sum / audio.Length);
    }
}
