using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.ViewModels;

/// <summary>
/// Who-are-you and corrections: marking a speaker you, merging two
/// folk into one, and splitting a heard line back off.
/// </summary>
public static class SpeakerActions
{
    /// <summary>
    /// Mark the one speaker who is you, optionally seeding their voiceprint
    /// from a known embedding.
    /// </summary>
    public static void MarkMe(SpeakerRegistry registry, SpeakerProfile speaker, float[]? seedEmbedding = null)
    {
        registry.MarkAsMe(speaker);

        if (seedEmbedding is { Length: > 0 })
            speaker.SetVoiceprint(seedEmbedding);
    }

    /// <summary>
    /// Merge one folk into another: rewrite the source's lines to the
    /// target, fold the counts, and hand both to the registry.
    /// </summary>
    public static void Merge(SpeakerRegistry registry, TranscriptStore store,
        SpeakerProfile source, SpeakerProfile target)
    {
        // Merging a speaker into itself would add its count to itself, so it is ignored.
        if (ReferenceEquals(source, target)) return;

        foreach (var seg in store.Segments)
        {
            if (seg.SpeakerId == source.Id) seg.SpeakerId = target.Id;
        }

        // Counts are folded here before the registry sees both profiles; SegmentCount is not
        // recounted from segments.
        target.SegmentCount += source.SegmentCount;

        registry.Merge(source, target);

        store.BreakMergeChain();
    }

    /// <summary>
    /// Split one heard line off into its own new folk — the un-merge for
    /// over-grouping. Returns the new profile.
    /// </summary>
    public static SpeakerProfile SplitToNewSpeaker(SpeakerRegistry registry, TranscriptStore store,
        TranscriptSegment segment)
    {
        var from = registry.FindById(segment.SpeakerId);

        // Guarded so a count that is already zero never goes negative; a segment with no known
        // speaker skips the decrement.
        if (from is { SegmentCount: > 0 }) from.SegmentCount--;

        var created = registry.CreateSpeaker(null);

        // Without an embedding the new speaker starts with no voiceprint.
        if (segment.Embedding is { Length: > 0 })
            created.SetVoiceprint(segment.Embedding);

        segment.SpeakerId = created.Id;

        created.SegmentCount++;
        // Called after every reassignment, as in Merge, so the store does not keep chaining the
        // changed lines.
        store.BreakMergeChain();

        return created;
    }
}
