using Avalonia;
using Avalonia.Controls;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Theming;

/// <summary>
/// Swaps the reading scale's size constants as one whole-set dictionary,
/// the same way the theme flips: drop the old, append the new, so the
/// dynamic resources rebind.
/// </summary>
public static class ReadingTypography
{
    /// <summary>
    /// Kept across calls so each Apply replaces, not stacks, the reading dictionary.
    /// </summary>
    static ResourceDictionary? _current;

    /// <summary>
    /// Publishes the sizes for the given reading scale.
    /// </summary>
    public static void Apply(double scale)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var sizes = ReadingScale.Sizes(scale);
        // Keys must match the names views bind to, such as Reading.TranscriptSize in the
        // transcript line.
        var dictionary = new ResourceDictionary
        {
            ["Reading.TranscriptSize"] = sizes.TranscriptSize,
            ["Reading.TranscriptLine"] = sizes.TranscriptLine,
            ["Reading.DocumentSize"] = sizes.DocumentSize,
            ["Reading.DocumentLine"] = sizes.DocumentLine,
            ["Reading.AnswerSize"] = sizes.AnswerSize,
            ["Reading.AnswerLine"] = sizes.AnswerLine,
            ["Reading.EditorSize"] = sizes.EditorSize,
        };
        if (_current is not null)
        {
            app.Resources.MergedDictionaries.Remove(_current);
        }

        app.Resources.MergedDictionaries.Add(dictionary);
        _current = dictionary;
    }
}
