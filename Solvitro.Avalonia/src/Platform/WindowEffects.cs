using Avalonia.Controls;

namespace Solvitro.Avalonia.Platform;

/// <summary>
/// Platform hooks for the window the ViewModel layer can't touch directly. Replaceable so
/// headless tests can assert the calls instead of driving a real window.
///
/// <see cref="TrySetExcludedFromCapture"/> is best-effort. It returns false when the
/// platform doesn't support it, so the caller can fall back to another measure.
/// </summary>
public static class WindowEffects
{
    /// <summary>
    /// The default reports every window as unsupported, so callers take their fallback until a
    /// platform hook replaces it.
    /// </summary>
    public static Func<Window, bool, bool> TrySetExcludedFromCapture { get; set; } = (_, _) => false;

    /// <summary>
    /// Registers a global hotkey that keeps working while the app is unfocused. Standard
    /// Avalonia key bindings only fire with the window focused, and a panic key that fails
    /// exactly when you need it is no panic key at all.
    /// </summary>
    public static Func<Window, Action, IDisposable?> TryRegisterPanicHotkey { get; set; } = (_, _) => null;
}
