namespace Solvitro.Core.Speech;

/// <summary>
/// Assigns each new detected speaker one of the default theme's speaker colors.
/// Rotates through the palette by detection order; wraps via
/// modulo once every entry has been used. Colors are returned as plain hex
/// strings so this layer stays UI-agnostic.
///
/// LegacyMap migrates already-persisted hexes from the earlier rotation to
/// the current palette:
///   #0072B2 -> #2E6ECF     #D55E00 -> #C2410C
///   #009E73 -> #0B7A5C     #CC79A7 -> #7048C6
///   #E69F00 -> #9C6B00     #56B4E9 -> #0F7B99
///   #F0E442 -> #BE3455     #000000 -> #667085
/// </summary>
public static class SpeakerColors
{
    /// <summary>Light-theme speaker rotation.</summary>
    private static readonly string[] Palette =
    [
        "#2E6ECF", "#C2410C", "#0B7A5C", "#7048C6",
        "#9C6B00", "#0F7B99", "#BE3455", "#667085"
    ];

    /// <summary>Dark-theme counterparts of <see cref="Palette"/>, index-for-index:
    /// brighter hues that keep contrast on a dark surface.</summary>
    private static readonly string[] DarkPalette =
    [
        "#7FA6EC", "#EC8C5A", "#3FB491", "#B49BEA",
        "#D9AE4A", "#4FB6D2", "#E88AA0", "#9AA3B5"
    ];

    /// <summary>
    /// Keys match case-insensitively, so "#0072b2" also migrates.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#0072B2"] = "#2E6ECF",
        ["#D55E00"] = "#C2410C",
        ["#009E73"] = "#0B7A5C",
        ["#CC79A7"] = "#7048C6",
        ["#E69F00"] = "#9C6B00",
        ["#56B4E9"] = "#0F7B99",
        ["#F0E442"] = "#BE3455",
        ["#000000"] = "#667085"
    };

    /// <summary>
    /// Hex for the Nth detected speaker (0-based). Wraps around the palette.
    /// </summary>
    public static string ForIndex(int index) => Palette[index % Palette.Length];

    /// <summary>
    /// Normalize a persisted color hex to the current palette — migrates legacy
    /// hexes. Unrecognized hexes pass through unchanged. Null falls back to
    /// the palette's last entry (#667085) — never render a speaker with no indicator.
    /// </summary>
    public static string Normalize(string? hex) =>
        hex is not null && LegacyMap.TryGetValue(hex, out var newHex) ? newHex : hex ?? Palette[^1];

    /// <summary>
    /// Resolve a group's display hex for the current theme mode. <paramref name="lightHex"/>
    /// is stored in its light form (see <see cref="Normalize"/>); in dark mode this returns the
    /// palette's brighter sibling for the same index. Non-palette (customized) hexes pass
    /// through unchanged in either mode.
    /// </summary>
    public static string ForTheme(string? lightHex, bool dark)
    {
        var norm = Normalize(lightHex);
        if (!dark) return norm;
        // The palette lookup is exact-case. For example, "#0072B2" normalizes to "#2E6ECF" at
        // index 0 and gives "#7FA6EC" in dark mode.
        var i = Array.IndexOf(Palette, norm);
        return i < 0 ? norm : DarkPalette[i];
    }
}
