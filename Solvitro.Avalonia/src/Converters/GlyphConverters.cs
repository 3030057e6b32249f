using System.Globalization;
using Avalonia.Data.Converters;
using Solvitro.Avalonia.Theming;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Converters;

/// <summary>A mode's icon glyph; anything that is not a mode shows none.</summary>
public sealed class ModeGlyphConverter : IValueConverter
{
    public static readonly ModeGlyphConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is AppMode mode ? Glyphs.For(mode) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>[item mode, current mode] → whether the item is the current mode.</summary>
public sealed class ModeSelectionConverter : IMultiValueConverter
{
    public static readonly ModeSelectionConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Count == 2 && values[0] is AppMode item && values[1] is AppMode current && item == current;
}

/// <summary>Record while idle, Stop while capturing.</summary>
public sealed class CaptureGlyphConverter() : BoolLabelConverter(Glyphs.Stop, Glyphs.Record)
{
    public static readonly CaptureGlyphConverter Instance = new();
}

/// <summary>Pause while running, Play (resume) while paused.</summary>
public sealed class PauseGlyphConverter() : BoolLabelConverter(Glyphs.Play, Glyphs.Pause)
{
    public static readonly PauseGlyphConverter Instance = new();
}

/// <summary>Compact while the full window shows, Expand while compact.</summary>
public sealed class CompactGlyphConverter() : BoolLabelConverter(Glyphs.Expand, Glyphs.Compact)
{
    public static readonly CompactGlyphConverter Instance = new();
}

/// <summary>The audio source's glyph: true (device audio) is the speaker, otherwise the mic.</summary>
public sealed class AudioSourceGlyphConverter() : BoolLabelConverter(Glyphs.Speaker, Glyphs.Mic)
{
    public static readonly AudioSourceGlyphConverter Instance = new();
}
