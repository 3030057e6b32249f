using System.Globalization;
using Solvitro.Core.Models;

namespace Solvitro.ViewModels.Theming;

/// <summary>
/// The colour tokens for every tone, plus the high-contrast palette derived from the OS's
/// own system colours.
/// </summary>
public static class ThemePalette
{
    /// <summary>Resolves System to a concrete tone from the host's OS posture.</summary>
    public static ThemeMode Resolve(ThemeMode mode, bool osPrefersDark, bool osHighContrast = false) => mode switch
    {
        ThemeMode.System => osHighContrast ? ThemeMode.HighContrast : osPrefersDark ? ThemeMode.Dark : ThemeMode.Light,
        _ => mode,
    };

    /// <summary>Each token's value per tone: Light, Dark, Paper and the high-contrast fallback.</summary>
    public static readonly (string Key, string Light, string Dark, string Paper, string HighContrast)[] Entries =
    {
        ("App.Bg", "#F7F6F3", "#15181F", "#EFE7D9", "#000000"),
        ("App.Surface", "#FFFFFF", "#1E222B", "#FCFAF4", "#000000"),
        ("App.SurfaceAlt", "#F0EEE9", "#282E39", "#EDE5D5", "#1A1A1A"),
        ("App.Border", "#E7E3DC", "#3A4150", "#DFD5C2", "#FFFFFF"),
        ("App.Text", "#252220", "#E7E9ED", "#2C2620", "#FFFFFF"),
        ("App.TextMuted", "#6A655C", "#9AA2AE", "#6E6555", "#D6D6D6"),
        ("App.Accent", "#4B54C6", "#B7BDF3", "#8C5A3C", "#FFFF00"),
        ("App.OnAccent", "#FFFFFF", "#1A2050", "#FFFFFF", "#000000"),
        ("App.AccentHover", "#3E46B0", "#C9CEF6", "#7A4C31", "#FFFF66"),
        ("App.AccentSoft", "#E1E3F8", "#2A3057", "#EFE0D0", "#2E2E00"),
        ("App.Secondary", "#5A6072", "#B9BECC", "#6E5C42", "#FFFFFF"),
        ("App.Tertiary", "#7A5B12", "#D9C07A", "#5E6B4A", "#FFB347"),
        ("Brand.MarkBar", "#201E1D", "#FFFFFF", "#8C5A3C", "#FFFFFF"),
        ("App.Danger", "#C0362C", "#F0938A", "#B5423A", "#FF8080"),
        ("App.MeterGood", "#3E9E82", "#4FB89A", "#4A8C6E", "#3FF23F"),
        ("App.MeterClip", "#E06C5E", "#E9776A", "#CC5B4B", "#FF5555"),
        ("App.Recording", "#B0544B", "#D4837A", "#A65648", "#FF8080"),
        ("App.HoverScrim", "#1A000000", "#22FFFFFF", "#1A160B00", "#40FFFFFF"),
        ("App.MicaChrome", "#B3FFFFFF", "#B31E222B", "#FCFAF4", "#000000"),
    };

    /// <summary>The token values for one concrete tone.</summary>
    public static IEnumerable<KeyValuePair<string, string>> For(ThemeMode concrete) =>
        Entries.Select(s => new KeyValuePair<string, string>(s.Key, concrete switch
        {
            ThemeMode.Dark => s.Dark,
            ThemeMode.Paper => s.Paper,
            ThemeMode.HighContrast => s.HighContrast,
            _ => s.Light,
        }));

    /// <summary>The high-contrast palette derived from the OS's system colours: the surfaces
    /// and text follow the OS, and each role colour is kept only if it clears WCAG AA against
    /// the grounds it sits on.</summary>
    public static IEnumerable<KeyValuePair<string, string>> ForHighContrast(SystemContrastColors os)
    {
        string ground = os.Window, text = os.WindowText;
        // The ground counts as dark when its relative luminance is below 0.5; this choice decides
        // which role colours and which scrim the palette starts from.
        var dark = Luminance(ground) < 0.5;

        // FOUR surfaces: bg ← Window, raised ← 10 % toward the text, border = text.
        var palette = Entries.ToDictionary(s => s.Key, s => s.HighContrast);
        // The bundled high-contrast role colours are bright and suited to a black ground, so a
        // light OS ground swaps in the darker signal set before any contrast checks run.
        if (!dark)
        {
            foreach (var (key, colour) in LightContrastSignals)
                palette[key] = colour;
        }

        // A tenth of the way toward the text. For example, a #000000 ground with #FFFFFF text
        // gives #1A1A1A, the same value as the fallback SurfaceAlt.
        var raised = Mix(ground, text, 0.10);
        palette["App.Bg"] = ground;
        palette["App.Surface"] = ground;
        palette["App.MicaChrome"] = ground;
        palette["App.SurfaceAlt"] = raised;
        palette["App.Border"] = text;
        palette["App.Text"] = text;
        palette["App.TextMuted"] = text;
        palette["App.Secondary"] = text;
        palette["Brand.MarkBar"] = text;

        // The hover SCRIM keeps its ALPHA (it layers over each element's own ground).
        palette["App.HoverScrim"] = dark ? "#40FFFFFF" : "#33000000";

        // Every PAIR keeps its own role: one accent, and its hover state.
        var accent = new[] { os.Highlight, os.Hotlight }
            .FirstOrDefault(c => !string.IsNullOrEmpty(c) && Math.Min(Contrast(c, ground), Contrast(c, raised)) >= 4.5)
            ?? text;
        // The OS offers no separate hover colour, so hover reuses the accent, which has already
        // cleared 4.5 against both grounds.
        palette["App.Accent"] = accent;
        palette["App.AccentHover"] = accent;
        // OnAccent keeps the OS highlight text only when it reaches 4.5 against the accent.
        // Otherwise it takes whichever of the ground or the text contrasts more with the accent.
        palette["App.OnAccent"] = Contrast(os.HighlightText, accent) >= 4.5
            ? os.HighlightText
            : Contrast(ground, accent) >= Contrast(text, accent)
                ? ground
                : text;
        var soft = Mix(ground, accent, 0.22);
        // The soft tint must keep body text at 4.5 and the accent at 3, the non-text threshold. If
        // it fails either check, it collapses to the plain ground.
        palette["App.AccentSoft"] = Contrast(text, soft) >= 4.5 && Contrast(accent, soft) >= 3 ? soft : ground;

        // Role-coloured tokens PROVE their own pairing or inherit the text.
        foreach (var key in new[] { "App.Tertiary", "App.Danger", "App.MeterGood", "App.MeterClip", "App.Recording" })
            if (FailsAa(palette[key])) palette[key] = text;

        // Contrast of the colour against the surface it sits on worst — it only counts
        // if it clears AA for BOTH grounds.
        double WorstContrast(string colour) =>
            Math.Min(Contrast(colour, ground), Contrast(colour, raised));

        // This is true when the colour falls below 4.5 against either the ground or the raised
        // surface; such role colours are then replaced by the text colour.
        bool FailsAa(string colour) => WorstContrast(colour) < 4.5;

        // App.Recording is a BACKGROUND (its label sits on it): prove its pair or proxy
        // the accent.
        if (Contrast(palette["App.OnAccent"], palette["App.Recording"]) < 4.5)
            palette["App.Recording"] = accent;

        // Output follows the order of Entries. The palette was seeded from Entries, so every key
        // is present.
        foreach (var key in Entries.Select(s => s.Key))
            yield return new KeyValuePair<string, string>(key, palette[key]);
    }

    /// <summary>Whether a palette's ground (<c>App.Bg</c>) is dark — the high-contrast pair can be either way.</summary>
    public static bool IsDarkGround(IEnumerable<KeyValuePair<string, string>> palette)
    {
        // The first App.Bg entry decides. A palette without one is reported as light.
        foreach (var (key, value) in palette)
            if (key == "App.Bg")
                return Luminance(value) < 0.5;
        return false;
    }

    /// <summary>WCAG 2.1 contrast ratio between two #rrggbb colours.</summary>
    public static double Contrast(string a, string b)
    {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 offset keeps the ratio between 1 and 21. For example, black against white gives
        // 1.05 / 0.05 = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>WCAG relative luminance of one #rrggbb hex colour.</summary>
    public static double Luminance(string hex)
    {
        static double Channel(int v)
        {
            var c = v / 255.0;
            // This is the sRGB transfer function: a linear segment below 0.04045 and a 2.4 power
            // curve above it.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        var (r, g, b) = Rgb(hex);
        // Green carries the most weight and blue the least, so pure green #00FF00 has a luminance
        // of about 0.715.
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }

    /// <summary>Blends <paramref name="a"/> toward <paramref name="b"/> by
    /// <paramref name="amount"/> (0–1) — the algorithm's surface and accent steps.</summary>
    public static string Mix(string a, string b, double amount)
    {
        // An amount of 0 returns a and 1 returns b. For example, 0x00 toward 0xFF at 0.10 gives
        // 25.5, which rounds to 26 (0x1A).
        int M(int x, int y) => (int)Math.Round(x + ((y - x) * amount));
        var (r1, g1, b1) = Rgb(a);
        var (r2, g2, b2) = Rgb(b);
        return $"#{M(r1, r2):X2}{M(g1, g2):X2}{M(b1, b2):X2}";
    }

    private static (int R, int G, int B) Rgb(string hex)
    {
        hex = hex.TrimStart('#');
        // The leading alpha byte is dropped, so luminance and mixing use only the RGB part and
        // ignore transparency.
        if (hex.Length == 8)
            hex = hex[2..]; // the store carries #AARRGGBB for some tokens
        // This throws FormatException on non-hex text.
        var n = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((n >> 16) & 0xFF, (n >> 8) & 0xFF, n & 0xFF);
    }

    private static readonly Dictionary<string, string> LightContrastSignals = new()
    {
        ["App.Tertiary"] = "#7A4F00",
        ["App.Danger"] = "#B00020",
        ["App.MeterGood"] = "#1B6E20",
        ["App.MeterClip"] = "#C4001D",
        ["App.Recording"] = "#A4262C",
    };
}
