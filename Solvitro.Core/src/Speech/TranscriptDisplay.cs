namespace Solvitro.Core.Speech;

/// <summary>
/// Pure display decisions for the transcript body: shouting repair, sentence continuation folding,
/// the minor-fragment signal, and readable-paragraph wrapping. Nothing here stores anything.
/// </summary>
public static class TranscriptDisplay
{
    /// <summary>Soft target for one readable paragraph, in characters.</summary>
    public const int ParagraphTargetChars = 320;

    public const int BackchannelWords = 2;   // ≤2 words: a backchannel line
    public const int MinorFragmentWords = 4; // 3–4 words: minor only when it ends mid-clause
    /// <summary>
    /// Example: a line starting 3.5 s after the previous one never folds into it.
    /// </summary>
    public const double MaxFoldGapSeconds = 3.0; // a target outside this span is a new event, never a continuation

    /// <summary>The letter-count floor for shouting detection: below four letters an all-caps line ("OK?") is left as typed.</summary>
    public const int MinShoutingLetters = 4;

    /// <summary>A body that is almost entirely capital letters over enough letters is returned as a
    /// sentence-cased copy; anything else returns unchanged.</summary>
    public static string? FixShouting(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        int letters = 0, upper = 0;
        foreach (char c in text)
            if (char.IsLetter(c)) { letters++; if (char.IsUpper(c)) upper++; }
        // At least four in five letters must be uppercase; example: 10 letters with 8 capitals is
        // shouting, with 7 it is not.
        if (letters < MinShoutingLetters || upper * 5 < letters * 4) return text;

        var chars = new char[text.Length];
        bool startOfSentence = true;
        for (int i = 0; i < text.Length; i++)
        {
            // Lowercasing uses the invariant culture, so culture-specific case rules such as the
            // Turkish dotted i do not apply.
            char c = char.ToLowerInvariant(text[i]);
            if (char.IsLetter(c))
            {
                // A standalone "i" is the pronoun and stays capital.
                if (startOfSentence || IsPronounI(text, i)) c = char.ToUpperInvariant(c);
                startOfSentence = false;
            }
            else if (char.IsDigit(c)) startOfSentence = false;
            else if ("!.?…".Contains(c)) startOfSentence = true;
            chars[i] = c;
        }
        return new string(chars);
    }

    private static bool IsPronounI(string text, int i) =>
        (text[i] == 'I' || text[i] == 'i') &&
        (i == 0 || !char.IsLetterOrDigit(text[i - 1])) &&
        (i == text.Length - 1 || !char.IsLetterOrDigit(text[i + 1]));

    /// <summary>Whether <paramref name="nextText"/> reads as the unfinished tail of
    /// <paramref name="previousText"/> — the basis for folding a speaker's consecutive line into one
    /// continuation. A continuation is close in time AND the previous, punctuated line did not end
    /// a sentence.</summary>
    public static bool ContinuesSentence(string? previousText, string? nextText, double gapSeconds)
    {
        if (string.IsNullOrWhiteSpace(previousText) || string.IsNullOrWhiteSpace(nextText)) return false;
        if (gapSeconds > MaxFoldGapSeconds) return false;
        // Unpunctuated text has no reliable sentence boundary, so it is never folded.
        if (!TranscriptText.IsPunctuated(previousText)) return false;  // plain speech runs are allowed to break anywhere
        return !EndsSentence(previousText);
    }

    /// <summary>Whether a subtitle ends with sentence-final punctuation (. ! ? …). Ignores trailing
    /// quotes and brackets (<em>"She said stop."</em> ends a sentence).</summary>
    public static bool EndsSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        for (int i = text.Length - 1; i >= 0; i--)
        {
            char c = text[i];
            // Closing quotes and brackets are skipped so punctuation inside them still counts as a
            // sentence end.
            if (char.IsWhiteSpace(c) || c is '"' or '\'' or ')' or ']' or '\u201d' or '\u2019') continue;
            return c is '!' or '.' or '?' or '…';
        }
        return false;
    }

    /// <summary>
    /// Wraps text into readable paragraphs (~<see cref="ParagraphTargetChars"/> each), keeping the
    /// sentence as the unit so nothing mid-sentence interrupts. Empty for empty text; a subtitle that
    /// already reads short returns as one paragraph; a short tail merges into its neighbour.
    /// </summary>
    public static IReadOnlyList<string> ToParagraphs(string? text, int targetChars = ParagraphTargetChars)
    {
        string normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0) return Array.Empty<string>();
        // Text within the target stays one paragraph, even if it spans several sentences.
        if (normalized.Length <= targetChars) return [normalized];

        var paragraphs = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (string sentence in SplitSentences(normalized))
        {
            if (current.Length > 0) current.Append(' ');
            current.Append(sentence);
            // A paragraph closes only after the sentence that crosses the target, so one can
            // exceed targetChars by up to a whole sentence.
            if (current.Length >= targetChars)
            {
                paragraphs.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            // A short tail belongs with the paragraph it wraps, not on its own line.
            if (paragraphs.Count > 0 && current.Length < targetChars / 3) paragraphs[paragraphs.Count - 1] += " " + current;
            else paragraphs.Add(current.ToString());
        }
        // Unreachable for non-empty input in practice, but keeps the result from ever being empty
        // when text was given.
        return paragraphs.Count > 0 ? paragraphs : [normalized];
    }

    /// <summary>
    /// Whether a subtitle is too short to carry a reliable speaker.
    /// Two tiers: 1–2 words is a backchannel line, caught in every punctuation state;
    /// 3–4 words is caught only when it ends mid-clause ("Yes, exactly." stands).
    /// Non-speech tags alone, with no words, also count as a minor fragment.
    /// </summary>
    public static bool IsMinorFragment(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Tag-only text counts as a fragment before word counting, so tags cannot be counted as
        // words.
        string speech = TranscriptText.StripNonSpeechTags(text);
        if (speech.Length == 0) return true; // music/noise tags alone, no words
        int words = WordCount(speech);
        if (words <= BackchannelWords) return true;
        return words <= MinorFragmentWords && !EndsSentence(text);                    // mid-clause only — a complete sentence stands
    }

    /// <summary>
    /// Words are runs of non-whitespace, so punctuation attached to a word does not add a count.
    /// </summary>
    private static int WordCount(string text)
    {
        int count = 0;
        bool inWord = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) { inWord = false; continue; }
            if (!inWord) { inWord = true; count++; }
        }
        return count;
    }
    public static IEnumerable<string> SplitSentences(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is not ('.' or '!' or '?' or '…')) continue;
            // Example: "3.5" keeps its dot, but "3." at the end of the text still breaks.
            if (c == '.' && i > 0 && i < text.Length - 1 && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])) continue; // decimal, not a break
            int end = i + 1;
            while (end < text.Length && text[end] is '.' or '!' or '?' or '…' or '"' or '\'' or ')' or ']' or '’' or '”') end++;
            // Example: in "e.g.Wow" no break happens, because whitespace or end of text must
            // follow.
            if (end < text.Length && !char.IsWhiteSpace(text[end])) continue;     // ".Wow" mid-token, not a sentence end
            string sentence = text[start..end].Trim();
            if (sentence.Length > 0) yield return sentence;
            start = end;
            i = end - 1; // the outer loop's i++ resumes at the whitespace that followed the break
        }
        string tail = text[start..].Trim();
        if (tail.Length > 0) yield return tail;
    }
}
