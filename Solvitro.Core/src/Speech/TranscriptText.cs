using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Solvitro.Core.Speech;

/// <summary>
/// Text utilities for transcript assembly, shared by the transcript store's streaming
/// merge and the joint refine.
/// </summary>
public static class TranscriptText
{
    /// <summary>
    /// Whether the text already carries punctuation (a terminator or clause mark).
    /// A '.' or ',' between two digits is a decimal point or thousands separator and does
    /// not count. Streaming transducers emit none; the neural punctuation pass skips
    /// punctuated text.
    /// </summary>
    public static bool IsPunctuated(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '!' or '?' or ';' or ':')
                return true;
            // '.' / ',' count unless attached to a digit run on both sides — a
            // decimal ("0.3") or thousands separator ("3,500").
            if ((c is '.' or ',') && !(i > 0 && i < text.Length - 1 &&
                char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Drops ASR-emitted non-speech event markers from transcript text:
    /// <c>[Applause]</c>/<c>[Music]</c> bracketed cues, <c>(car horn)</c> parenthetical
    /// events, <c>&gt;&gt;</c> runs, and <c>♪</c> runs — each replaced with a space, then
    /// whitespace runs are collapsed and the result trimmed. A lone <c>&gt;</c> inside
    /// speech is never touched.
    /// </summary>
    public static string StripNonSpeechTags(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var stripped = NonSpeechTags.Replace(text, " ");
        return WhitespaceRuns.Replace(stripped, " ").Trim();
    }

    /// <summary>
    /// Brackets and parentheses match their whole content, so any parenthetical speech in the text
    /// is removed too; a single '&gt;' is kept because at least two are required.
    /// </summary>
    private static readonly Regex NonSpeechTags = new(
        @"\[[^\]]*\]|\([^)]*\)|>{2,}|♪+", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRuns = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Join two utterance fragments that form one sentence, repairing the seam. A head
    /// ending in '?', '!', '…' or a run of periods is kept as is. A function word repeated
    /// across the seam is kept once (dropping a plain trailing period). A plain period
    /// after a dangling function word, or before a word that cannot open a sentence, is
    /// removed, and the tail's first word is lowercased when it is a closed-class word.
    /// The seam is always a single space.
    /// </summary>
    public static string JoinContinuation(string head, string tail)
    {
        head = (head ?? string.Empty).TrimEnd();
        tail = (tail ?? string.Empty).TrimStart();
        // When one side is empty the other is returned unchanged, with no space added.
        if (head.Length == 0 || tail.Length == 0) return head + tail;

        // Only a single trailing '.' counts as a plain period; a run of periods is kept.
        bool plainPeriod = EndsWithPlainPeriod(head);
        if (head[^1] is '?' or '!' or '…' ||
            (head[^1] == '.' && !plainPeriod))
            return head + " " + tail;

        string headWord = LastWordCore(head);
        // A function word that ends the head and opens the tail was said once across the
        // seam: keep one copy.
        if (NonFinalWords.Contains(headWord) &&
            String.Equals(headWord, FirstWordCore(tail), StringComparison.OrdinalIgnoreCase))
        {
            string rest = SkipFirstWord(tail);
            string mendedHead = plainPeriod
                ? head[..^1].TrimEnd()
                : head;
            return rest.Length == 0
                ? mendedHead
                : mendedHead + " " + rest;
        }

        // A plain period after a dangling function word, or before a word that cannot
        // open a sentence, is a seam artifact: drop it.
        if (plainPeriod && headWord.Length > 0 && !headWord.Contains('.') &&
            (NonFinalWords.Contains(headWord) || StartsWithNonInitialWord(tail)))
        {
            // Lowercase the tail's first word only when it is closed-class, so proper
            // nouns keep their case.
            string joinTail = SafeToLowercase.Contains(FirstWordCore(tail))
                ? LowercaseFirstLetter(tail)
                : tail;
            return head[..^1].TrimEnd() + " " + joinTail;
        }

        return head + " " + tail;
    }

    private static bool EndsWithPlainPeriod(string text) =>
        text.Length > 0 && text[^1] == '.' &&
        (text.Length < 2 || text[^2] != '.');

    /// <summary>Whether the tail opens with a word that cannot start a sentence
    /// («Than me», «Nor mine»); «Of course» can.</summary>
    private static bool StartsWithNonInitialWord(string tail)
    {
        string first = FirstWordCore(tail);
        if (!NonInitialWords.Contains(first)) return false;
        // "of" is rejected as an opener except before "course", so "Of course" still starts a
        // sentence.
        return !first.Equals("of", StringComparison.OrdinalIgnoreCase) ||
            !FirstWordCore(SkipFirstWord(tail)).Equals("course", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The last word of the text, without trailing periods or surrounding
    /// quotes, brackets and clause marks.</summary>
    private static string LastWordCore(string text)
    {
        int end = text.Length;
        while (end > 0 && !char.IsLetterOrDigit(text[end - 1]) && text[end - 1] != '.') end--;
        while (end > 0 && text[end - 1] == '.') end--;
        int start = end;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1])) start--;
        return text.Substring(start, end - start)
            .Trim('"', '\'', '(', ')', '[', ']', '“', '”', '’', ',', ';', ':');
    }

    /// <summary>The first word of the text, without surrounding quotes, brackets and
    /// punctuation.</summary>
    private static string FirstWordCore(string text)
    {
        int end = 0;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        return text.Substring(0, end)
            .Trim('"', '\'', '(', ')', '[', ']', '“', '”', '’', ',', ';', ':', '.');
    }

    /// <summary>The text after its first word, with leading whitespace removed.</summary>
    private static string SkipFirstWord(string text)
    {
        int end = 0;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        return text.Substring(end).TrimStart();
    }

    /// <summary>Lowercases the text's first letter, skipping leading quotes and brackets.</summary>
    private static string LowercaseFirstLetter(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsLetter(text[i]))
                return text[..i] + char.ToLowerInvariant(text[i]) + text[(i + 1)..];
            // Leading quotes/brackets are not the sentence's first letter.
            if (!char.IsPunctuation(text[i]) && !char.IsSymbol(text[i])) break;
        }
        return text;
    }

    /// <summary>
    /// A function word that cannot end a sentence. When the same word opens the next
    /// utterance, the two are one sentence torn in the seam.
    /// </summary>
    private static readonly HashSet<string> NonFinalWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "or", "but", "nor", "of", "to", "at", "by", "for", "with",
        "from", "into", "than", "as", "if", "because", "while", "whereas", "is", "are",
        "was", "were", "am", "be", "been", "being", "has", "have", "had", "will", "would",
        "shall", "should", "may", "might", "must", "their", "my", "your", "our", "whose",
        "i", "very", "quite", "not"
    };

    /// <summary>Words that cannot open a sentence.</summary>
    private static readonly HashSet<string> NonInitialWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "of", "than", "nor"
    };

    /// <summary>Closed-class words — conjunctions, prepositions, auxiliaries, pronouns,
    /// deictics, question words — safe to lowercase at a repaired seam.</summary>
    private static readonly HashSet<string> SafeToLowercase = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "or", "but", "nor", "of", "to", "in", "on", "at", "by", "for",
        "with", "from", "into", "than", "as", "if", "because", "while", "is", "are", "was",
        "were", "am", "be", "been", "being", "has", "have", "had", "do", "does", "did", "will",
        "would", "shall", "should", "can", "could", "may", "might", "must", "their", "my",
        "your", "our", "his", "her", "its", "it", "so", "that", "this", "these", "those",
        "there", "then", "not", "no", "yes",
        "you", "we", "they", "he", "she", "what", "when", "where", "which", "who", "how"
    };
}
