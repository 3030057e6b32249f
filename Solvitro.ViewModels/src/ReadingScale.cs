using System;
using System.Linq;

namespace Solvitro.ViewModels;

/// <summary>
/// The reading-size scale of the answer view: seven fixed steps, each a multiplier
/// over the base px sizes of the text panes.
/// </summary>
public static class ReadingScale
{
    /// <summary>
    /// The seven steps, from smallest to largest.
    /// </summary>
    public static readonly double[] Steps = [.85, .9, 1.0, 1.1, 1.2, 1.35, 1.5];

    /// <summary>
    /// Default must be one of the Steps, or Snap would never return it for a finite input.
    /// </summary>
    public const double Default = 1.0;

    /// <summary>
    /// Snaps an arbitrary scale to the nearest reading step; a value that is not a
    /// finite number falls back to <see cref="Default"/>.
    /// </summary>
    public static double Snap(double scale) =>
        double.IsFinite(scale) ? Steps.MinBy(step => Math.Abs(step - scale)) : Default;

    public static double Larger(double current)
    {
        var snapped = Snap(current);
        // The epsilon keeps rounding noise in a snapped value from counting the same step as
        // larger; at the top it stays at 1.5.
        return Steps.FirstOrDefault(step => step > snapped + 1e-9, Steps[^1]);
    }

    public static double Smaller(double current)
    {
        var snapped = Snap(current);
        // At the bottom step this stays at 0.85 rather than stepping off the scale.
        return Steps.LastOrDefault(step => step < snapped - 1e-9, Steps[0]);
    }

    public static bool IsLargest(double scale) => Snap(scale) >= Steps[^1];

    public static bool IsSmallest(double scale) => Snap(scale) <= Steps[0];

    /// <summary>A label for the scale picker: 1.10 is 110%, not 1.1.</summary>
    public static string Percent(double scale) => $"{Math.Round(Snap(scale) * 100):0}%";

    /// <summary>
    /// The effective sizes in px for a scale, snapped to the nearest step and rounded
    /// to a tenth of a pixel. At the default step: transcript 15 on a 23 line,
    /// document 16 on a 25 line, answer 16 on a 22 line, editor 14.
    /// </summary>
    public static ReadingSizes Sizes(double scale)
    {
        // At step 1.35 the transcript size is 15 * 1.35 = 20.25, shown as 20.3.
        double R(double v) => Math.Round(v, 1);
        var s = Snap(scale);
        return new ReadingSizes(
            TranscriptSize:  R(15.0 * s),
            TranscriptLine:  R(23.0 * s),
            DocumentSize:    R(16.0 * s),
            DocumentLine:    R(25.0 * s),
            AnswerSize:      R(16.0 * s),
            AnswerLine:      R(22.0 * s),
            EditorSize:      R(14.0 * s));
    }
}

/// <summary>
/// The effective reading sizes in px for a given scale: the font size and line
/// height of each text pane, and the editor's font size.
/// </summary>
public readonly record struct ReadingSizes(
    double TranscriptSize, double TranscriptLine,
    double DocumentSize, double DocumentLine,
    double AnswerSize, double AnswerLine,
    double EditorSize);
