using System.Text;
using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// One bounded slice of newly arrived conversation — what the host hands the notes model on
/// each cadence tick. Carries the formatted text, the resulting watermark (so the host can
/// commit forward once the model reply lands), and the bookkeeping a UI cares about.
/// </summary>
public sealed record NotesDelta(string Text, NotesWatermark Watermark, int NewSegments, int NewChars, bool IsResync)
{
    /// <summary>True when there's nothing worth posting to the model — the cadence skips the
    /// turn rather than burning tokens on a "nothing changed" sweep.</summary>
    public bool IsEmpty => NewChars == 0;
}

/// <summary>
/// Turns a snapshot of segments plus the last watermark into the model-facing delta string.
///
/// Normal case: emit the text that grew onto the watermark's last segment, then the segments
/// that appeared after it, each prefixed with its speaker label.
///
/// Resync: when the watermark's id is missing from the current snapshot (e.g. the seam's
/// ring buffer overwrote it, or a soft-reset started a new conversation), we *can't* carry
/// incremental state forward. Emit the entire current transcript and flag `IsResync` so the
/// host knows to also re-baseline its receipts/anchors.
/// </summary>
public static class NotesDeltaBuilder
{
    /// <summary>
    /// Build the delta for the segments newer than <paramref name="since"/>.
    ///
    /// <para><paramref name="withTimestamps"/> adds each segment's position in the recording
    /// (`[1:23] Name: …`) so the model can write `[1:23]` into a note line — a timestamp is a
    /// <i>direct</i> reference you don't need an anchor to display, and the host links it to seek
    /// the player. Left off where there's no recording to seek (live capture), so no stray tags.</para>
    /// </summary>
    public static NotesDelta Build(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<SpeakerProfile> speakers,
        NotesWatermark since,
        bool withTimestamps = false)
    {
        Dictionary<string, SpeakerProfile> byId = SpeakerLabel.Index(speakers);
        // The per-line label; `withTimestamps` lets a line carry its position in the recording
        // so the model can cite a `[1:23]` it can then link to.
        string Label(TranscriptSegment segment) => withTimestamps
            ? $"[{Citations.Stamp(segment.StartTime)}] {SpeakerLabel.For(segment, byId)}"
            : SpeakerLabel.For(segment, byId);

        NotesWatermark next = NotesWatermark.AtEnd(segments);

        // Resolve where the conversation picks up. If the watermark says "we know the prior
        // segment" and its id is still in the snapshot at the expected position, emit the
        // tail of that segment (it may have grown) plus every segment after it. Otherwise
        // resync — send everything.
        int start = since.SegmentCount;
        // This is the index where the watermarked segment should still sit. It is -1 for the Empty
        // watermark.
        int seenIndex = since.SegmentCount - 1;
        string headTail = string.Empty;
        bool isResync = false;

        if (since.LastSegmentId is { } id)
        {
            // The id must match at the exact same position. If a segment was inserted or removed
            // earlier in the list, this resyncs even when the id still exists elsewhere.
            if (seenIndex < 0 || seenIndex >= segments.Count || segments[seenIndex].Id != id)
            {
                isResync = true;
                // Starting from 0 re-sends the whole transcript. In this branch headTail stays
                // empty, so no segment is emitted twice.
                start = 0;
            }
            else
            {
                TranscriptSegment prior = segments[seenIndex];
                // This only handles growth. A segment whose text shrank or was rewritten at the
                // same length contributes nothing new.
                if (prior.Text.Length > since.LastSegmentTextLength)
                {
                    // For example, if the stored length was 12 and the text is now 30 characters,
                    // the last 18 characters are sent, under the same speaker label.
                    headTail = prior.Text[since.LastSegmentTextLength..];
                }
            }
        }
        else if (since.SegmentCount > 0)
        {
            // We recorded a non-empty watermark with no id — malformed; resync defensively.
            isResync = true;
            start = 0;
        }

        // Phase 1 — whatever grew onto the segment the previous watermark ended on.
        StringBuilder sb = new();
        int chars = 0;
        if (headTail.Length > 0)
        {
            // Tail growth counts toward chars but not toward NewSegments, because it belongs to a
            // segment that was already sent.
            chars += Append(sb, Label(segments[seenIndex]), headTail);
        }

        // Phase 2 — newer segments in speech order, every one to completion.
        int newSegmentCount = 0;
        // On the normal path, start equals the old count, so only segments appended after the
        // watermark are visited.
        for (int i = Math.Max(0, start); i < segments.Count; i++)
        {
            TranscriptSegment segment = segments[i];
            int added = Append(sb, Label(segment), segment.Text);
            // Blank segments add no line and are not counted, although the watermark still moves
            // past them.
            if (added > 0)
            {
                newSegmentCount++;
            }

            chars += added;
        }

        return new NotesDelta(
            Text: sb.ToString().TrimEnd(),
            Watermark: next,
            NewSegments: newSegmentCount,
            NewChars: chars,
            IsResync: isResync);
    }

    private static int Append(StringBuilder sb, string label, string text)
    {
        string trimmed = text.Trim();
        // Text that is only whitespace adds neither a label nor characters, so it can never
        // trigger a refresh.
        if (trimmed.Length == 0) return 0;
        sb.Append(label).Append(": ").AppendLine(trimmed);
        // The count is of trimmed text only. Labels, timestamps and separators are not counted
        // toward MinNewChars.
        return trimmed.Length;
    }

}
