using Avalonia.Media;

namespace Solvitro.Avalonia.Markdown;

/// <summary>
/// Styling shared by the blocks of a markdown document: font family, font size and line height.
/// </summary>
public readonly record struct MarkdownTypography(FontFamily FontFamily, double FontSize, double LineHeight);
