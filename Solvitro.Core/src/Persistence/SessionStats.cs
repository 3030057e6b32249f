using Solvitro.Core.Speech;

namespace Solvitro.Core.Persistence;

public sealed record SessionStats(
    TimeSpan Duration,
    int SpeakerCount,
    int SegmentCount,
    /// <summary>Percentage (0..100) of spoken time attributed to speakers marked <see cref="Persistence.PersistedSpeaker.IsMe"/>; null if none are.</summary>
    double? MeTalkShare,
    /// <summary>First useful line of the session's AI-generated <see cref="PersistedSession.AiNotes"/> buffer (lead paragraph or first substantive bullet), falling back to the gist, then the transcript start. Never user-typed notes.</summary>
    string Snippet)
{
    /// <summary>
    /// This is the value for no sessions: zero duration, zero counts, no share and an empty
    /// snippet.
    /// </summary>
    public static readonly SessionStats Empty = new(TimeSpan.Zero, 0, 0, null, string.Empty);
}

/// <summary>
/// Derives list-card stats from an already-loaded <see cref="PersistedSession"/>.
/// </summary>
public static class SessionSummary
{
    /// <summary>Gap beyond which two runs of speech count as separate sittings.</summary>
    public static readonly TimeSpan SameSittingGap = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Recorded time — the span a recording covers, minus the silence between two
    /// separate sittings. Overlaps are merged, so two speakers talking at once count once.
    /// </summary>
    public static TimeSpan RecordedTime(IReadOnlyList<PersistedSegment> segments)
    {
        // Segments whose end is before their start are dropped. A zero-length segment is kept but
        // adds no time.
        var intervals = new List<(DateTimeOffset Start, DateTimeOffset End)>(segments.Count);
        foreach (var s in segments)
            if (s.EndTime >= s.StartTime) intervals.Add((s.StartTime, s.EndTime));
        if (intervals.Count == 0) return TimeSpan.Zero;
        // The sweep below relies on intervals being sorted by start. Without that, overlaps would
        // not merge correctly.
        intervals.Sort((a, b) => a.Start.CompareTo(b.Start));

        var recorded = TimeSpan.Zero;
        var start = intervals[0].Start;
        var end = intervals[0].End;
        for (var i = 1; i < intervals.Count; i++)
        {
            var (s, e) = intervals[i];
            // A gap of exactly SameSittingGap keeps the two intervals in the same sitting.
            // Example: segments 0–60 s and 2 h–2 h 30 s give 60 + 30 = 90 s.
            if (s - end > SameSittingGap)
            {
                // Closing a sitting adds its merged span to the total. The silent gap before the
                // next sitting is never added.
                recorded += end - start;
                start = s;
            }
            // End only moves forward, so a segment nested inside an earlier one adds nothing. For
            // example, 0–10 s and 5–12 s give a span of 0–12 s.
            if (e > end) end = e;
        }
        // The last open sitting is added here, because the loop only closes a sitting when it
        // finds a gap.
        return recorded + (end - start);
    }

    /// <summary>
    /// First prose line of a markdown notes buffer, with markup stripped — the same way one
    /// would read the document aloud. Skips headings, thematic breaks, blockquotes, and blank
    /// lines; lead paragraphs and bullets both count as prose.
    /// </summary>
    public static string FirstProseLine(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            // A line starting with "#" or ">" is skipped completely, including any prose it
            // contains.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('>') || IsThematicBreak(line))
                continue;
            // The list marker is removed before inline markup, so a leading "*" bullet is
            // recognised as a marker before stray "*" characters are deleted.
            line = StripInlineMarkup(StripListMarker(line)).Trim();
            // A line that becomes empty after stripping, such as "- **", is skipped, and the
            // search moves on to the next line.
            if (line.Length > 0) return line;
        }
        return string.Empty;
    }

    private static bool IsThematicBreak(string line)
    {
        // A break needs at least three characters, as in "---". Spaces may appear between them,
        // but every other character must be the first one.
        if (line.Length < 3) return false;
        var c = line[0];
        if (c is not '-' and not '*' and not '_') return false;
        foreach (var ch in line)
            if (ch != c && ch != ' ') return false;
        return true;
    }

    private static string StripListMarker(string line)
    {
        // A marker must be followed by a space. Without that rule, "*emphasis*" would lose its
        // first character as if it were a bullet.
        if (line.Length >= 2 && line[0] is '-' or '*' or '+' && line[1] == ' ')
            return line[2..];
        var i = 0;
        while (i < line.Length && char.IsDigit(line[i])) i++;
        // An ordered marker needs at least one digit followed by "." or ")" and a space, as in
        // "12) ".
        if (i > 0 && i + 1 < line.Length && line[i] is '.' or ')' && line[i + 1] == ' ')
            return line[(i + 2)..];
        return line;
    }

    private static string StripInlineMarkup(string line)
    {
        var sb = new System.Text.StringBuilder(line.Length);
        foreach (var ch in line)
            if (ch is not ('*' or '`'))
                sb.Append(ch);
        return sb.ToString();
    }

    private static string TranscriptOpening(IReadOnlyList<PersistedSegment>? segments, int maxChars)
    {
        if (segments is null || segments.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder();
        foreach (var seg in segments)
        {
            var text = TranscriptDisplay.FixShouting(seg.Text?.Trim() ?? string.Empty);
            if (string.IsNullOrEmpty(text)) continue;
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(text);
            // The loop stops once enough text has been gathered. The result may run past maxChars,
            // and Truncate then cuts it back.
            if (sb.Length >= maxChars) break;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cut on the last whole word within <paramref name="maxChars"/> and mark it with an
    /// ellipsis, so the list never shows "choose the rou" cut mid-word.
    /// </summary>
    public static string Truncate(string text, int maxChars)
    {
        // Any text no longer than maxChars, and any maxChars of 0 or below, returns the text
        // unchanged with no ellipsis.
        if (string.IsNullOrEmpty(text) || maxChars <= 0 || text.Length <= maxChars) return text ?? string.Empty;
        var cut = text[..maxChars];
        var space = cut.LastIndexOf(' ');
        // The cut moves back to a word boundary only when that space lies past the halfway point.
        // With maxChars 60, a last space at 50 cuts at 50, but a last space at 20 leaves a hard
        // cut at 60.
        if (space > maxChars / 2) cut = cut[..space];
        // Trailing separators are trimmed so the ellipsis does not follow a comma or a dash. The
        // result can be one character longer than maxChars.
        return cut.TrimEnd(' ', ',', ';', ':', '-') + "…";
    }

    /// <summary>Calendar group for a session card — Today, Yesterday, This week, Earlier.</summary>
    public static string GroupFor(DateTimeOffset updatedAt, DateTimeOffset now)
    {
        // Both instants are converted to the machine's local time zone before their dates are
        // compared, so groups follow the local calendar.
        var day = updatedAt.LocalDateTime.Date;
        var today = now.LocalDateTime.Date;
        // Using >= rather than == places future dates in Today instead of letting them fall
        // through to Earlier.
        if (day >= today) return GroupToday;
        if (day == today.AddDays(-1)) return GroupYesterday;
        // The window is today plus the 6 days before it. A date exactly 7 days back counts as
        // Earlier.
        if (day > today.AddDays(-7)) return GroupThisWeek;
        return GroupEarlier;
    }

    /// <summary>
    /// Sessions and wall-clock captured over the last week — today, yesterday and this week — so
    /// the Library header can say what the app has been for lately.
    /// </summary>
    public static WeekActivity WeekSummary(
        IEnumerable<(DateTimeOffset UpdatedAt, TimeSpan Captured)> sessions,
        DateTimeOffset now)
    {
        int count = 0;
        var captured = TimeSpan.Zero;
        foreach (var (updatedAt, duration) in sessions)
        {
            var group = GroupFor(updatedAt, now);
            // Only sessions grouped as Earlier are excluded. Today, Yesterday and This week all
            // count toward the week.
            if (group == GroupEarlier) continue;
            count++;
            // A session with zero or negative duration is still counted, but it adds no time.
            if (duration > TimeSpan.Zero) captured += duration;
        }
        return new WeekActivity(count, captured);
    }

    public const int DefaultSnippetChars = 150;

    /// <summary>Calendar group for a session card — Today, Yesterday, This week, Earlier.</summary>
    public const string GroupToday = "Today";
    public const string GroupYesterday = "Yesterday";
    public const string GroupThisWeek = "This week";
    public const string GroupEarlier = "Earlier";

    /// <summary>
    /// Activity over the last week.
    /// </summary>
    public readonly record struct WeekActivity(int Sessions, TimeSpan Captured)
    {
        public static readonly WeekActivity None = new(0, TimeSpan.Zero);
    }

    public static SessionStats Compute(PersistedSession session, int snippetChars = DefaultSnippetChars)
    {
        var segments = session.Segments ?? [];
        var speakers = session.Speakers ?? [];

        // Clock time the recording covers, merging overlaps and dropping the pauses
        // between separate sittings.
        var duration = RecordedTime(segments);

        // Per-speaker seconds, then map speaker → IsMe, then share of speaking seconds.
        var meIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sp in speakers)
        {
            if (sp.IsMe && !string.IsNullOrEmpty(sp.Id))
                meIds.Add(sp.Id);
        }

        double meSeconds = 0;
        double othersSeconds = 0;
        foreach (var seg in segments)
        {
            var segDuration = (seg.EndTime - seg.StartTime).TotalSeconds;
            // Segments of zero length or running backwards add nothing to either sum.
            if (segDuration <= 0) continue;
            // A segment with no speaker, or with a speaker not marked IsMe, counts as someone
            // else's talk.
            if (seg.SpeakerId is not null && meIds.Contains(seg.SpeakerId))
                meSeconds += segDuration;
            else
                othersSeconds += segDuration;
        }

        var speakingSeconds = meSeconds + othersSeconds;
        // The share exists only when some speaker is marked IsMe and at least MinTalkSeconds of
        // speech exist. Example: 25 s of me out of 100 s gives 25.0.
        double? meShare = (meIds.Count > 0 && speakingSeconds >= MinTalkSeconds)
            ? meSeconds / speakingSeconds * 100.0
            : null;

        return new SessionStats(
            Duration: duration,
            SpeakerCount: speakers.Count,
            SegmentCount: segments.Count,
            MeTalkShare: meShare,
            Snippet: Snippet(session, snippetChars));
    }

    /// <summary>
    /// <paramref name="maxChars"/> sets the cut point; a cut text ends on a whole word,
    /// marked with <c>…</c>.
    /// </summary>
    public static string Snippet(PersistedSession session, int maxChars = DefaultSnippetChars)
    {
        // First useful line of ai_notes only. ai_notes holds the AI-written
        // capture summary; user-authored notes must never surface as
        // "the summary".
        var notes = FirstProseLine(session.AiNotes);
        // Pre-split sessions only have legacy `Notes`; use it then, never alongside user notes.
        if (notes.Length == 0 && session.UserNotes is null && session.AiNotes is null)
            notes = FirstProseLine(session.Notes);
        if (notes.Length > 0) return Truncate(notes, maxChars);

        if (!string.IsNullOrWhiteSpace(session.Gist))
            return Truncate(session.Gist.Trim(), maxChars);

        // The transcript opening is the last fallback. If there are no segments, or none contain
        // text, the snippet is empty.
        return Truncate(TranscriptOpening(session.Segments, maxChars), maxChars);
    }

    private const double MinTalkSeconds = 1.0;
}
