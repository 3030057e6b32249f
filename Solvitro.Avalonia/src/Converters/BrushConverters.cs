using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Converters;

/// <summary>Brush lookups from the live palette.</summary>
static class Palette
{
    public static object Brush(string key)
        => Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            ? value ?? AvaloniaProperty.UnsetValue
            : AvaloniaProperty.UnsetValue;

    public static bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public static IBrush Speaker(string? lightHex) => new SolidColorBrush(Color.Parse(SpeakerColors.ForTheme(lightHex, IsDark)));
}

/// <summary>A toast's side stripe, by kind.</summary>
public sealed class ToastKindBrushConverter : IValueConverter
{
    public static readonly ToastKindBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Palette.Brush(value switch
        {
            ToastKind.Success => "App.MeterGood",
            ToastKind.Warning => "App.Tertiary",
            ToastKind.Error => "App.Danger",
            _ => "App.Accent",
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>A speaker's stored colour hex, in its form for the current theme.</summary>
public sealed class SpeakerBrushConverter : IValueConverter
{
    public static readonly SpeakerBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Palette.Speaker(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>[speaker id, speaker index, is me] → the line's accent: the app accent for me, the
/// speaker's rotation colour for others, muted for a line with no speaker.</summary>
public sealed class SpeakerAccentConverter : IMultiValueConverter
{
    public static readonly SpeakerAccentConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count > 2 && values[2] is true) return Palette.Brush("App.Accent");
        if (values.Count < 2 || values[0] is null || values[1] is not int index || index < 0) return Palette.Brush("App.TextMuted");
        return Palette.Speaker(SpeakerColors.ForIndex(index));
    }
}

/// <summary>[keep on top, private while sharing] → the accent while either is on.</summary>
public sealed class PrivacyActiveBrushConverter : IMultiValueConverter
{
    public static readonly PrivacyActiveBrushConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => values.Any(v => v is true) ? Palette.Brush("App.Accent") : AvaloniaProperty.UnsetValue;
}
