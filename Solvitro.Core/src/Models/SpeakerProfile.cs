using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.Core.Models;

public partial class SpeakerProfile : ObservableObject
{
    /// <summary>
    /// Cap on how much weight one voice carries in its centroid. Uncapped, the
    /// mean only ever gets more resistant to change: after a few hundred folds a
    /// new sample moves it by well under a hundredth, so the voice could never
    /// adapt to microphone, language or a cold voice. A cap keeps adaptation
    /// alive while the handful of samples that established the voice still pull.
    /// </summary>
    public const int MaxCentroidWeight = 50;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isMe;

    [ObservableProperty]
    private string _colorHex = "#667085";

    [ObservableProperty]
    private int _segmentCount;

    /// <summary>
    /// Recolour after an out-of-band mutation of <see cref="ColorHex"/> — the live
    /// notes screens restore each speaker's colour rather than the one it had when
    /// the session began, which the model raises no change for.
    /// </summary>
    public void RefreshColor() => OnPropertyChanged(nameof(ColorHex));

    /// <summary>
    /// Init-only and generated once: segments refer to a speaker by this string, so it must never
    /// change after creation.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// L2-normalised running-mean voice embedding for this speaker. Kept as a
    /// centroid rather than a list of raw samples so storage stays bounded
    /// no matter how many segments we ever see — 50 people × 512 dims × 4
    /// bytes is ~100 KB total regardless of history depth.
    /// </summary>
    public float[]? Centroid { get; set; }

    /// <summary>
    /// How many samples have been folded into <see cref="Centroid"/> — the
    /// weight of the running mean. Not a sample count: it saturates at
    /// <see cref="MaxCentroidWeight"/>.
    /// </summary>
    public int CentroidSampleCount { get; set; }

    /// <summary>
    /// True once this speaker's voice was confirmed deliberately — naming or
    /// merging them with someone whose voice is already known. A locked voice
    /// is never folded over by ordinary diarization: continued agreement does
    /// not establish who the person is, only that they keep agreeing with
    /// themselves.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>
    /// Derived from Centroid, so it is left out of the JSON and recomputed on load.
    /// </summary>
    [JsonIgnore]
    public bool HasVoiceprint => Centroid is { Length: > 0 };

    /// <summary>
    /// Fold a sample embedding into the centroid. Weighted running mean: each
    /// new sample contributes 1/(weight + 1), with the weight capped at
    /// <see cref="MaxCentroidWeight"/>.
    /// </summary>
    public void FoldEmbedding(float[] embedding)
    {
        // An empty sample carries no signal, so the centroid and its weight are left untouched.
        if (embedding.Length == 0) return;

        if (Centroid == null || Centroid.Length != embedding.Length)
        {
            // First sample, or a shape we can no longer meaningfully blend with.
            // A dimension change (model swap) starts the profile over rather than
            // averaging vectors from unrelated spaces.
            Centroid = (float[])embedding.Clone();
            CentroidSampleCount = 1;
            return;
        }

        // The weight saturates, so the next sample still moves the centroid
        // instead of being ignored once the profile is mature.
        var weight = Math.Min(CentroidSampleCount, MaxCentroidWeight);
        for (var i = 0; i < Centroid.Length; i++)
        {
            // Worked example at the cap: weight 50, so the new sample moves each component by 1/51
            // of the gap, about 2%, and never by less.
            Centroid[i] = (Centroid[i] * weight + embedding[i]) / (weight + 1);
        }

        // Saturates with the weight, so CentroidSampleCount never exceeds MaxCentroidWeight and
        // the fold factor stays at 1/51 from then on.
        CentroidSampleCount = Math.Min(CentroidSampleCount + 1, MaxCentroidWeight);
    }

    /// <summary>
    /// Restart the profile from a single voice sample: replaces the centroid and
    /// restores full sensitivity. Used when the user deliberately attaches a
    /// voice — naming or merging — evidence strong enough that the mean
    /// accumulated by ordinary diarization should not be defended. Voiceprints
    /// infer identity from voice alone, so every such mean is at best a guess;
    /// once the user has settled who this person is, later segments are
    /// attributed from the sample they confirmed rather than the diffuse history
    /// the confirmation was meant to end.
    /// </summary>
    public void SetVoiceprint(float[] embedding)
    {
        // Cloned so that later folds into the centroid never write through to the caller's array.
        Centroid = (float[])embedding.Clone();
        // Weight 1 means the next fold averages half and half, which is the full sensitivity a
        // fresh profile has.
        CentroidSampleCount = 1;
    }
}
