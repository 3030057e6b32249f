using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Solvitro.Core.Speech;

namespace Solvitro.Avalonia.Converters;

/// <summary>A bool shown as one of two texts: <see cref="WhenTrue"/> or <see cref="WhenFalse"/>.</summary>
public abstract class BoolLabelConverter(string whenTrue, string whenFalse) : IValueConverter
{
    public string WhenTrue { get; } = whenTrue;
    public string WhenFalse { get; } = whenFalse;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? WhenTrue : WhenFalse;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class CompactLabelConverter() : BoolLabelConverter("Expand", "Compact")
{
    public static readonly CompactLabelConverter Instance = new();
}

/// <summary>The audio source's name: true is device audio.</summary>
public sealed class AudioSourceLabelConverter() : BoolLabelConverter("Device audio", "Microphone")
{
    public static readonly AudioSourceLabelConverter Instance = new();
}

/// <summary>What makes the level meter move for the source: true is device audio.</summary>
public sealed class MonitorHintConverter() : BoolLabelConverter(
    "Play something on this PC — the meter shows what the app hears.",
    "Say something — the meter shows what the app hears.")
{
    public static readonly MonitorHintConverter Instance = new();
}

/// <summary>True once a voice profile exists.</summary>
public sealed class EnrollLabelConverter() : BoolLabelConverter("Retrain my voice", "Train my voice")
{
    public static readonly EnrollLabelConverter Instance = new();
}

/// <summary>The header's Window button: true while private while sharing is on.</summary>
public sealed class PrivacyLabelConverter() : BoolLabelConverter("Private", "Window")
{
    public static readonly PrivacyLabelConverter Instance = new();
}

/// <summary>True while the full text shows.</summary>
public sealed class ShowMoreLabelConverter() : BoolLabelConverter("Show less", "Show more")
{
    public static readonly ShowMoreLabelConverter Instance = new();
}

/// <summary>The download button's label: the progress text while a download runs.</summary>
public sealed class DownloadLabelConverter : IValueConverter
{
    public static readonly DownloadLabelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string { Length: > 0 } progress ? progress : "Download models";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>My lines sit on the right, everyone else's on the left.</summary>
public sealed class MeAlignmentConverter : IValueConverter
{
    public static readonly MeAlignmentConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Transcript text as it reads on screen: no non-speech tags, no shouting.</summary>
public sealed class ReadableTranscriptConverter : IValueConverter
{
    public static readonly ReadableTranscriptConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string text ? TranscriptDisplay.FixShouting(TranscriptText.StripNonSpeechTags(text)) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Converters named by the property test they make.</summary>
public static class PropertyConverters
{
    /// <summary>True for a number above zero.</summary>
    public static readonly IValueConverter GreaterThanZero = new FuncValueConverter<object?, bool>(
        value => value is IConvertible number && number.ToDouble(CultureInfo.InvariantCulture) > 0);
}
