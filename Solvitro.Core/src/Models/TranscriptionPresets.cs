namespace Solvitro.Core.Models;

/// <summary>
/// The accuracy/speed trade-off for transcription. Pure model logic — the
/// Settings ViewModel exposes this as a three-way choice and the engine uses the
/// underlying fields, so the mapping lives here rather than in the view.
/// </summary>
public static class TranscriptionPresets
{
    public const string BeamSearch = "modified_beam_search";
    public const string GreedySearch = "greedy_search";

    /// <summary>
    /// Read the tier off the fields the user can also edit directly. A field set
    /// by hand to match a tier reads as that tier, and Custom is only what no
    /// tier describes — so choosing a preset is always a real inverse of this.
    /// </summary>
    public static TranscriptionPreset Detect(AppSettings s)
    {
        // Any decoding method other than the exact beam string counts as greedy here, so an
        // unknown value can still read as Fast.
        var beam = s.DecodingMethod == BeamSearch;

        if (!beam && !s.UseFullPrecision && !s.UseWhisperRefinement)
        {
            return TranscriptionPreset.Fast;
        }

        if (beam && s.UseFullPrecision && !s.UseWhisperRefinement)
        {
            return TranscriptionPreset.Balanced;
        }

        // Best also demands the refiner engine, because Apply sets it; a different refiner with
        // the same flags reads as Custom.
        if (beam && s.UseFullPrecision && s.UseWhisperRefinement && s.RefinerEngine == AppSettings.RefinerParakeet)
        {
            return TranscriptionPreset.Best;
        }

        return TranscriptionPreset.Custom;
    }

    /// <summary>
    /// Write a tier's fields. Custom keeps whatever is there — it is the tier
    /// for fields that match no tier, so it has nothing to say about them.
    /// </summary>
    public static void Apply(AppSettings s, TranscriptionPreset preset)
    {
        // Custom and any unlisted value match no case and leave every field unchanged.
        switch (preset)
        {
            case TranscriptionPreset.Fast:
                // Fast and Balanced leave RefinerEngine as it is; with refinement off, Detect
                // ignores it, so the round trip still holds.
                s.DecodingMethod = GreedySearch;
                s.UseFullPrecision = false;
                s.UseWhisperRefinement = false;
                break;
            case TranscriptionPreset.Balanced:
                s.DecodingMethod = BeamSearch;
                s.UseFullPrecision = true;
                s.UseWhisperRefinement = false;
                break;
            case TranscriptionPreset.Best:
                s.DecodingMethod = BeamSearch;
                s.UseFullPrecision = true;
                s.UseWhisperRefinement = true;
                // Parakeet TDT, named explicitly rather than defaulted: it is the
                // refiner with a language hint, whose word segmentation sherpa
                // emits in CJK too instead of whole characters that pinyin
                // highlighting can't match one-to-one.
                s.RefinerEngine = AppSettings.RefinerParakeet;
                break;
        }
    }
}
