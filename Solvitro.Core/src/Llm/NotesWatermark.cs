using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// Cheap fingerprint of where the conversation has reached when we last fed material to the notes
/// model: the count of aligned segments, the id of the most recent one, and that segment's text
/// length. The count and id detect "new words showed up" or a lost position; the length catches
/// growth of the existing tail.
/// </summary>
public readonly record struct NotesWatermark(int SegmentCount, Guid? LastSegmentId, int LastSegmentTextLength)
{
    /// <summary>Watermark for "we've never fed notes anything yet" — the empty state.</summary>
    public static readonly NotesWatermark Empty = new(0, null, 0);

    /// <summary>Build a watermark at the END of <paramref name="segments"/> — what the host
    /// records right after generating from the delta these segments posed.</summary>
    public static NotesWatermark AtEnd(IReadOnlyList<TranscriptSegment> segments)
    {
        // An empty snapshot maps to Empty. The next build then sees no id and a zero count, and
        // takes the first-run path, not a resync.
        if (segments.Count == 0) return Empty;
        TranscriptSegment last = segments[^1];
        // Recording the text length lets the next build send only what was appended to this
        // segment if it keeps growing.
        return new NotesWatermark(segments.Count, last.Id, last.Text.Length);
    }
}
