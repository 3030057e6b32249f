namespace Solvitro.ViewModels.Theming;

/// <summary>The OS's high-contrast system colours, as #rrggbb strings.</summary>
public sealed record SystemContrastColors(
    string Window,
    string WindowText,
    string Highlight,
    string HighlightText,
    string Hotlight);
