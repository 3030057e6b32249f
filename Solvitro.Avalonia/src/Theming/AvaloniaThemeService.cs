using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;
using Solvitro.Avalonia.Platform;
using Solvitro.Core.Models;
using Solvitro.ViewModels.Theming;

namespace Solvitro.Avalonia.Theming;

/// <summary>
/// Flips the palette by swapping one merged resource dictionary.
/// System appearance changes (light/dark or contrast) are reported through
/// SystemAppearanceChanged so a mode that follows the OS can repaint.
/// Under OS-forced contrast the high-contrast palette takes the system's
/// own colors when they can be read. The palette's accent is also
/// published into Fluent's accent-coloured control keys.
/// </summary>
public sealed class AvaloniaThemeService : IThemeService
{
    /// <summary>
    /// The dictionary this service last merged; it is removed on the next Apply so only one palette
    /// is ever merged.
    /// </summary>
    ResourceDictionary? _current;
    PlatformThemeVariant _lastOsVariant;
    ColorContrastPreference _lastOsContrast;

    public AvaloniaThemeService()
    {
        var settings = Application.Current?.PlatformSettings;
        if (settings is not null)
        {
            // Seed the last-seen values so the first event fires only on a real change, not on the
            // starting state.
            var values = settings.GetColorValues();
            _lastOsVariant = values.ThemeVariant;
            _lastOsContrast = values.ContrastPreference;
            settings.ColorValuesChanged += (_, values) =>
            {
                // Either leg may change on its own; notify only on a real change.
                if (values.ThemeVariant == _lastOsVariant && values.ContrastPreference == _lastOsContrast)
                {
                    return;
                }
                _lastOsVariant = values.ThemeVariant;
                _lastOsContrast = values.ContrastPreference;
                SystemAppearanceChanged?.Invoke();
            };
        }
    }

    static bool OsPrefersDark() =>
        Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant
        == PlatformThemeVariant.Dark;

    static bool OsHighContrast() =>
        Application.Current?.PlatformSettings?.GetColorValues().ContrastPreference
        == ColorContrastPreference.High;

    public ThemeMode Current { get; private set; } = ThemeMode.Light;

    public event Action<ThemeMode>? Applied;
    public event Action? SystemAppearanceChanged;

    static readonly string[] FluentAccentKeys =
    [
        // Fluent's accent-coloured brushes, pointed at the palette's accent.
        "SystemAccentColorBrush",
        "CheckBoxCheckBackgroundFillChecked",
        "CheckBoxCheckBackgroundFillCheckedPointerOver",
        "CheckBoxCheckBackgroundStrokeChecked",
        "CheckBoxCheckBackgroundStrokeCheckedPointerOver",
        "RadioButtonOuterEllipseCheckedFill",
        "RadioButtonOuterEllipseCheckedFillPointerOver",
        "RadioButtonOuterEllipseCheckedStroke",
        "RadioButtonOuterEllipseCheckedStrokePointerOver",
        "SliderTrackValueFill",
        "SliderTrackValueFillPointerOver",
        "SliderThumbBackground",
        "ToggleSwitchFillOn",
        "ToggleSwitchFillOnPointerOver",
        "TextControlSelectionHighlightColor",
    ];

    static readonly string[] FluentOnAccentKeys =
    [
        "CheckBoxCheckGlyphForegroundChecked",
        "CheckBoxCheckGlyphForegroundCheckedPointerOver",
        "RadioButtonCheckGlyphFill",
        "RadioButtonCheckGlyphFillPointerOver",
    ];

    public void Apply(ThemeMode mode)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // Read once and reused below, so the palette choice and the system-colors test agree
        // within one Apply.
        var highContrast = OsHighContrast();
        var resolved = ThemePalette.Resolve(mode, OsPrefersDark(), highContrast);
        // High contrast under OS-forced contrast uses the system's colors
        // when they can be read; otherwise the mode's own palette.
        IEnumerable<KeyValuePair<string, string>> source = resolved == ThemeMode.HighContrast && highContrast
            && SystemContrast.Read() is { } os
            ? ThemePalette.ForHighContrast(os)
            : ThemePalette.For(resolved);
        // Materialised once: the list feeds both the brushes and the dark-ground test, and the
        // source may be lazy.
        var pairs = source.ToList();
        var dictionary = new ResourceDictionary();
        foreach (var (key, value) in pairs)
        {
            // Every palette value must parse as a color; a bad value throws here, before the old
            // dictionary is dropped.
            dictionary[key] = new SolidColorBrush(Color.Parse(value));
        }

        // Fluent's controls read their accent from their own keys: point
        // them at the palette's accent and on-accent brushes, and the focus
        // visual at the accent over the surface.
        if (dictionary["App.Accent"] is IBrush seed
            && dictionary["App.OnAccent"] is IBrush on)
        {
            // These keys are overridden only when the palette defines both accent and on-accent as
            // brushes.
            foreach (var key in FluentAccentKeys)
            {
                dictionary[key] = seed;
            }
            foreach (var key in FluentOnAccentKeys)
            {
                dictionary[key] = on;
            }

            dictionary["SystemControlFocusVisualPrimaryBrush"] = seed;
            if (dictionary["App.Surface"] is IBrush focusHalo)
            {
                dictionary["SystemControlFocusVisualSecondaryBrush"] = focusHalo;
            }
        }

        // Swap instead of mutating: drop the old dictionary, append the new.
        if (_current is not null)
        {
            // Remove before Add so later lookups never find the stale palette first.
            app.Resources.MergedDictionaries.Remove(_current);
        }

        app.Resources.MergedDictionaries.Add(dictionary);
        _current = dictionary;

        // Fluent's own variant follows the palette: high contrast counts as dark only when its
        // ground colour is dark.
        app.RequestedThemeVariant = resolved == ThemeMode.Dark
            || (resolved == ThemeMode.HighContrast && ThemePalette.IsDarkGround(pairs))
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        Current = resolved;

        // Subscribers see the resolved mode, which may differ from the requested one when the mode
        // follows the OS.
        Applied?.Invoke(resolved);
    }
}
