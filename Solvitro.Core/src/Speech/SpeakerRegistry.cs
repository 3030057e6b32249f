using System.Collections.ObjectModel;
using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

/// <summary>
/// Names speakers from embeddings.
/// A new speaker is born only when the similarity clears the threshold AND the utterance is long
/// enough to trust its embedding. An unknown voice is filed under the best match instead of minting
/// a phantom "Speaker N".
/// </summary>
public sealed class SpeakerRegistry
{
    public ObservableCollection<SpeakerProfile> Speakers { get; } = new();

    public SpeakerProfile Assign(float[] embedding, double utteranceSeconds, double threshold, double minLearnSeconds,
        DiarizationBehavior behavior = DiarizationBehavior.Full, double meSimilarityMargin = 0)
    {
        // Only an utterance at least minLearnSeconds long may mint a speaker or move a centroid;
        // shorter ones are attributed but never teach.
        bool learnable = utteranceSeconds >= minLearnSeconds;

        // Single Speaker short-circuits matching entirely — every utterance goes to "Me" (or the first speaker).
        if (behavior == DiarizationBehavior.SingleSpeaker)
        {
            var existing = Me ?? Speakers.FirstOrDefault();
            // With no speakers yet, the first utterance seeds a profile whatever its length, so
            // single-speaker mode always returns someone.
            if (existing == null) { existing = CreateSpeaker(); existing.SetVoiceprint(embedding); return existing; }
            if (existing.Centroid == null) existing.SetVoiceprint(embedding);
            else if (learnable && !existing.Locked) existing.FoldEmbedding(embedding);
            return existing;
        }

        var (best, bestScore) = BestMatch(embedding);

        // Me-margin: when Me wins only narrowly, the match is re-run against the other speakers
        // instead of trusting an uncertain Me attribution.
        if (best is { IsMe: true } && meSimilarityMargin > 0 && bestScore < threshold + meSimilarityMargin)
        {
            // With no other voiceprinted speaker this yields (null, -1), which fails the threshold
            // test below.
            var (otherBest, otherScore) = BestMatch(embedding, excludeMe: true);
            best = otherBest; bestScore = otherScore;
        }

        if (best != null && bestScore >= threshold)
        {
            if (learnable && !best.Locked) best.FoldEmbedding(embedding);
            return best;
        }

        // Me vs Others forces any unmatched voice into "one of Others" — seeded from one voice.
        if (behavior == DiarizationBehavior.MeVsOthers)
        {
            // The first non-Me profile serves as the shared "Others" bucket; if none exists yet,
            // control falls through and may create one.
            var others = Speakers.FirstOrDefault(s => !s.IsMe);
            if (others != null)
            {
                if (others.Centroid == null) others.SetVoiceprint(embedding);
                else if (learnable && !others.Locked) others.FoldEmbedding(embedding);
                return others;
            }
        }

        // An empty registry always creates a speaker, even from a short utterance, so the fallback
        // below never indexes an empty list.
        if (learnable || Speakers.Count == 0)
        {
            var created = CreateSpeaker();
            created.SetVoiceprint(embedding);
            return created;
        }
        // A short unknown utterance goes to the closest voice even below threshold, so no speaker
        // is minted from a brief sample.
        return best ?? Speakers[0];
    }

    /// <summary>The closest enrolled speaker by cosine similarity, optionally skipping the Me
    /// profile (used to test "could this be an Other?" under an uncertain Me match).</summary>
    public (SpeakerProfile? profile, double score) BestMatch(float[] embedding, bool excludeMe = false)
    {
        SpeakerProfile? best = null; double bestScore = double.NegativeInfinity;
        foreach (var s in Speakers)
        {
            if (s.Centroid == null || (excludeMe && s.IsMe)) continue;
            double score = EmbeddingMath.CosineSimilarity(embedding, s.Centroid);
            if (score > bestScore) { bestScore = score; best = s; }
        }
        // Score -1 is returned when no speaker has a centroid, which no positive threshold
        // accepts.
        return best != null ? (best, bestScore) : (null, -1);
    }

    /// <summary>Mints a new speaker without a voiceprint. The colour is assigned once here so it persists.</summary>
    public SpeakerProfile CreateSpeaker(string? name = null)
    {
        // The colour index is the count at creation time, so after a Merge removes a profile a
        // later speaker can reuse a colour or a "Speaker N" name.
        int n = Speakers.Count;
        var s = new SpeakerProfile { Name = name ?? $"Speaker {n + 1}", ColorHex = SpeakerColors.ForIndex(n) };
        Speakers.Add(s); return s;
    }

    /// <summary>Exactly one Me among the speakers — the last relabel wins.</summary>
    public void MarkAsMe(SpeakerProfile speaker)
    {
        foreach (var s in Speakers) s.IsMe = ReferenceEquals(s, speaker);
    }

    public SpeakerProfile? FindById(string? id) => id == null ? null : Speakers.FirstOrDefault(s => s.Id == id);

    public SpeakerProfile? Me => Speakers.FirstOrDefault(s => s.IsMe);

    /// <summary>Folds <paramref name="source"/> into <paramref name="target"/> (fold-by-merge) and drops it.</summary>
    public void Merge(SpeakerProfile source, SpeakerProfile target)
    {
        if (ReferenceEquals(source, target)) return;
        // Folding counts the source centroid as one embedding, so a long source history weighs no
        // more than a single utterance.
        if (source.Centroid != null) target.FoldEmbedding(source.Centroid);
        // Me status survives a merge, so merging Me into another profile moves Me onto the target.
        target.IsMe |= source.IsMe;
        Speakers.Remove(source);
    }

    public void Clear() => Speakers.Clear();
}
