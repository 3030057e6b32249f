/*
 * Counts case-insensitive occurrences of a query across a persisted session's transcript segments,
 * notes, gist, answers and name, and builds one snippet from the first of those fields that
 * matches, in that order. Match drives the scan. CountOccurrences returns both the count and the
 * first index, which BuildSnippet widens into a context window with ellipses. Only a transcript
 * match carries a start time into the hit.
 */
using Solvitro.Core.Speech;

namespace Solvitro.Core.Persistence;

public sealed record SessionSearchHit(string SessionId, string SessionName, DateTimeOffset UpdatedAt, int MatchCount, string Snippet, DateTimeOffset? MatchStartTime = null);

/// <summary>UI-agnostic in-memory search over a persisted session's name, transcript, notes,
/// gist and answers.</summary>
public static class SessionSearch
{
    private const int SnippetRadius = 44; // characters of context on either side of the match

    /// <returns>A hit (occurrence count across name + transcript + notes + gist + answers, plus a
    /// snippet around the first occurrence in transcript, notes, gist or answers), or null when
    /// nothing matches.</returns>
    public static SessionSearchHit? Match(PersistedSession session, string query)
    {
        // Null and whitespace-only queries both become empty and return null, so an empty search
        // never matches every session.
        query = query?.Trim() ?? string.Empty;
        if (query.Length == 0) return null;
        int matches = 0;
        string snippet = string.Empty;
        DateTimeOffset? snippetStart = null;
        foreach (PersistedSegment segment in session.Segments ?? [])
        {
            int count = CountOccurrences(segment.Text, query, out int first);
            // The empty snippet marks "no field has matched yet", so the earliest matching segment
            // wins and later fields only add to the count.
            if (count > 0 && snippet.Length == 0)
            {
                snippet = BuildSnippet(TranscriptDisplay.FixShouting(segment.Text), first, query.Length);
                snippetStart = segment.StartTime;
            }
            matches += count;
        }
        if (!string.IsNullOrEmpty(session.Notes))
        {
            int count = CountOccurrences(session.Notes, query, out int first);
            if (count > 0 && snippet.Length == 0) snippet = BuildSnippet(session.Notes, first, query.Length);
            matches += count;
        }
        if (!string.IsNullOrEmpty(session.Gist))
        {
            int count = CountOccurrences(session.Gist, query, out int first);
            if (count > 0 && snippet.Length == 0) snippet = BuildSnippet(session.Gist, first, query.Length);
            matches += count;
        }
        foreach (PersistedAnswer answer in session.Answers ?? [])
        {
            int count = CountOccurrences(answer.Answer, query, out int first);
            if (count > 0 && snippet.Length == 0) snippet = BuildSnippet(answer.Answer, first, query.Length);
            matches += count;
        }
        // The name adds to the count but never supplies the snippet, so a name-only hit has an
        // empty snippet and no start time.
        matches += CountOccurrences(session.Name, query, out int _);
        return matches > 0 ? new(session.Id, session.Name, session.UpdatedAt, matches, snippet, snippetStart) : null;
    }

    private static int CountOccurrences(string text, string query, out int firstIndex)
    {
        firstIndex = -1;
        if (string.IsNullOrEmpty(text)) return 0;
        int count = 0;
        int i = 0;
        while ((i = text.IndexOf(query, i, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            if (count == 0) firstIndex = i;
            count++;
            // Skipping past the whole match counts only non-overlapping occurrences: "aa" in
            // "aaaa" gives 2, not 3.
            i += query.Length;
        }
        return count;
    }

    public static string BuildSnippet(string text, int matchIndex, int matchLength)
    {
        // Example: a match at index 10 of length 3 in 200 characters gives start 0 and end 57, so
        // only a trailing ellipsis appears.
        int start = Math.Max(0, matchIndex - SnippetRadius);
        int end = Math.Min(text.Length, matchIndex + matchLength + SnippetRadius);
        // Line feeds become spaces and carriage returns are dropped, so the snippet stays on one
        // line.
        string core = text[start..end].Replace('\n', ' ').Replace("\r", string.Empty).Trim();
        return (start > 0 ? "…" : string.Empty) + core + (end < text.Length ? "…" : string.Empty);
    }
}
