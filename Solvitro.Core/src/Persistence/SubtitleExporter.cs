using System.Text;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.Core.Persistence;

/// <summary>
/// SRT and WebVTT export of a transcript. The awkward part of captions is that a transcript
/// segment can be a whole sentence while a cue has to stay legible in a few seconds of screen
/// time, so long segments are split — into cues that carry the *same speaker* and text broken
/// at natural points, with the timespan shared out in proportion to text length rather than invented.
/// </summary>
public static class SubtitleExporter
{
    /// <summary>Readability limits: characters per caption line, and per cue (two lines).</summary>
    public const int MaxLineChars = 42;

    public const int MaxCueChars = MaxLineChars * 2;

    /// <summary>The shortest time a cue stays on screen, so a brief segment is still readable.</summary>
    static readonly TimeSpan MinCueDuration = TimeSpan.FromSeconds(1);

    /// <summary>
    /// SubRip — the universal format (video players, YouTube, Premiere and DaVinci). Times are
    /// offsets from the transcript's first segment, so the first caption starts at zero.
    /// </summary>
    public static string ToSrt(IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<SpeakerProfile> speakers,
        SpeakerLabelStyle labels = SpeakerLabelStyle.Named, string othersLabel = "Other")
    {
        var sb = new StringBuilder();
        string? previous = null;
        int n = 0;
        foreach (var cue in Cues(segments, speakers, labels, othersLabel))
        {
            // SubRip has no speaker markup, so the name goes in the text, and only when the speaker changes.
            var text = cue.Speaker is { } s && s != previous ? s + ": " + cue.Text : cue.Text;
            previous = cue.Speaker;
            // Cues are numbered from 1. SubRip lines end in CRLF, so Wrap's single break is
            // converted.
            sb.Append(++n).Append("\r\n")
                .Append(Stamp(cue.Start, ',')).Append(" --> ").Append(Stamp(cue.End, ',')).Append("\r\n")
                .Append(Wrap(text).Replace("\n", "\r\n")).Append("\r\n\r\n");
        }
        return sb.ToString();
    }

    public static string ToVtt(IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<SpeakerProfile> speakers,
        SpeakerLabelStyle labels = SpeakerLabelStyle.Named, string othersLabel = "Other")
    {
        var sb = new StringBuilder("WEBVTT\n\n");
        foreach (var cue in Cues(segments, speakers, labels, othersLabel))
        {
            sb.Append(Stamp(cue.Start, '.')).Append(" --> ").Append(Stamp(cue.End, '.')).Append('\n');
            // Players render the <v> span as the speaker's name, separate from the caption text.
            if (cue.Speaker is { } speaker)
                sb.Append("<v ").Append(Escape(speaker)).Append('>');
            // Wrapping happens before escaping, so line lengths count the characters shown, not
            // the entity text.
            sb.Append(Escape(Wrap(cue.Text))).Append("\n\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The transcript, as the cues a player would display — split where a caption stops being
    /// readable, one speaker at a time. Public so the preview UI shows exactly what's exported.
    /// </summary>
    public static IReadOnlyList<Cue> Cues(IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<SpeakerProfile> speakers,
        SpeakerLabelStyle labels = SpeakerLabelStyle.Named, string othersLabel = "Other")
    {
        var cues = new List<Cue>();
        // Blank segments are dropped. The sort is stable, so segments with equal start times keep
        // their input order.
        var ordered = segments.Where(s => !string.IsNullOrWhiteSpace(s.Text)).OrderBy(s => s.StartTime).ToList();
        if (ordered.Count == 0)
            return cues;

        var referenceTime = ordered[0].StartTime;
        var byId = SpeakerLabel.Index(speakers);
        foreach (var segment in ordered)
        {
            var offset = segment.StartTime - referenceTime;
            var end = segment.EndTime - referenceTime;
            // Short or inverted segments get at least one second, so a 0.3 s segment is shown for
            // 1 s.
            if (end < offset + MinCueDuration)
                end = offset + MinCueDuration;

            var parts = Chunk(TranscriptDisplay.FixShouting(segment.Text.Trim()));
            var speaker = SpeakerLabel.For(segment, byId, labels, othersLabel);

            // Share the segment's span between its parts in proportion to their length, so each
            // caption is up roughly while its words are being said.
            double totalChars = parts.Sum(c => c.Length);
            // Example: a 6 s span split into parts of 30 and 60 characters ends the first at 2 s
            // and the second at 6 s.
            long span = (end - offset).Ticks;
            double charsBefore = 0;
            var start = offset;
            for (int i = 0; i < parts.Count; i++)
            {
                charsBefore += parts[i].Length;
                // The last part takes the segment end directly, so truncated ticks never leave it
                // short.
                var partEnd = i == parts.Count - 1
                    ? end
                    : offset + TimeSpan.FromTicks((long)(span * (charsBefore / totalChars)));
                cues.Add(new Cue(start, partEnd, speaker, parts[i]));
                start = partEnd;
            }
        }

        // Nothing should stay up after the line it belongs to has finished being said: cap each
        // cue where the next one begins instead of letting speech from one overlap the other.
        for (int i = 0; i < cues.Count - 1; i++)
        {
            var next = cues[i + 1].Start;
            // Only the following cue is checked, and the trim is skipped if it would leave under a
            // second. A cue at 0–3 s followed by one at 2 s ends at 2 s, but one followed at 0.5 s
            // keeps the overlap.
            if (cues[i].End > next && next - cues[i].Start >= MinCueDuration)
                cues[i] = cues[i] with { End = next };
        }
        return cues;
    }

    /// <summary>Split text into caption-sized parts: whole sentences are packed together up to
    /// <see cref="MaxCueChars"/>, and a sentence longer than that is split at its spaces.</summary>
    public static List<string> Chunk(string text)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        foreach (var sentence in TranscriptDisplay.SplitSentences(text))
            foreach (var part in SplitLong(sentence))
            {
                // The 1 counts the joining space. Whole sentences are packed until the next would
                // pass MaxCueChars.
                if (current.Length > 0 && current.Length + 1 + part.Length > MaxCueChars)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0)
                    current.Append(' ');
                current.Append(part);
            }
        if (current.Length > 0)
            parts.Add(current.ToString());
        return parts;
    }

    /// <summary>A sentence too long for one caption gets cut only at its spaces, into pieces that fill a
    /// wanted number of parts evenly.</summary>
    static IEnumerable<string> SplitLong(string sentence)
    {
        if (sentence.Length <= MaxCueChars)
        {
            yield return sentence;
            yield break;
        }
        // Only spaces separate words, and repeated spaces collapse. A single word longer than
        // MaxCueChars stays one piece.
        var words = sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: 200 characters give wanted = 3 and target = 67. A piece closes before the next
        // word once it has 67 characters or that word would take it past 84.
        int wanted = (int)Math.Ceiling(sentence.Length / (double)MaxCueChars);
        int target = (int)Math.Ceiling(sentence.Length / (double)wanted);
        var part = new StringBuilder();
        foreach (var word in words)
        {
            if (part.Length > 0 && (part.Length + 1 + word.Length > MaxCueChars || part.Length >= target))
            {
                yield return part.ToString();
                part.Clear();
            }
            if (part.Length > 0)
                part.Append(' ');
            part.Append(word);
        }
        if (part.Length > 0)
            yield return part.ToString();
    }

    /// <summary>Break a cue's text over two lines, at the space nearest the middle.</summary>
    public static string Wrap(string text)
    {
        if (text.Length <= MaxLineChars)
            return text;
        var middle = text.Length / 2;
        int best = -1;
        // The strict comparison keeps the earlier space on a tie. With no space, the text is
        // returned unbroken.
        for (int i = 0; i < text.Length; i++)
            if (text[i] == ' ' && (best < 0 || Math.Abs(i - middle) < Math.Abs(best - middle)))
                best = i;
        return best >= 0 ? text[..best] + "\n" + text[(best + 1)..] : text;
    }

    /// <summary>Hours:minutes:seconds,mmm — negative offsets (a segment that nominally starts before
    /// the transcript's first one) are clamped rather than written as nonsense.</summary>
    static string Stamp(TimeSpan t, char millisSeparator)
    {
        if (t < TimeSpan.Zero)
            t = TimeSpan.Zero;
        // Hours come from TotalHours, so they keep counting past 24 instead of wrapping.
        // Milliseconds are truncated, not rounded.
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}{millisSeparator}{t.Milliseconds:000}";
    }

    /// <summary>Caption text can contain <c>&amp;</c> or <c>&lt;</c> in what was said, and WebVTT reads
    /// those as markup.</summary>
    static string Escape(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>One caption: when it is on screen, who said it (null when unattributed), and what it says.</summary>
    public sealed record Cue(TimeSpan Start, TimeSpan End, string? Speaker, string Text);
}
