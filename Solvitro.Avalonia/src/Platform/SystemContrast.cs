using Solvitro.ViewModels.Theming;

namespace Solvitro.Avalonia.Platform;

/// <summary>
/// Supplies the system's contrast colours when high-contrast mode is on; null otherwise.
/// By default no palette is found and the app's own theme keeps applying.
/// </summary>
public static class SystemContrast
{
    /// <summary>
    /// Settable so a platform layer or a test can supply its own palette reader.
    /// </summary>
    public static Func<SystemContrastColors?> Read { get; set; } = () => null;
}
