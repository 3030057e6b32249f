namespace Solvitro.Core.Models;

/// <summary>
/// The app's colour theme. System follows the operating system's own mode; the rest pin one
/// regardless.
/// </summary>
public enum ThemeMode
{
    System,
    Light,
    Dark,
    /// <summary>
    /// Pinned like Light and Dark, regardless of the system setting.
    /// </summary>
    Paper,
    HighContrast,
}
