namespace Solvitro.Core.Models;

/// <summary>
/// A monitor's rectangle in the same physical-pixel space every display API
/// speaks, origin included. Passed in rather than read so the geometry decision
/// below stays testable without a display server.
/// </summary>
public readonly record struct ScreenArea(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and bottom edges are exclusive: a screen at X 0 with Width 1920 holds x from 0 through
    /// 1919.
    /// </summary>
    public bool Contains(int x, int y) =>
        x >= X && y >= Y && x < X + Width && y < Y + Height;
}

/// <summary>
/// Where a window was and how big. Owned by Core so the restore rule is pure
/// data-in/data-out, like the export rules.
/// </summary>
/// <param name="X">Outer top-left, physical px.</param>
/// <param name="Y">Outer top-left, physical px.</param>
/// <param name="Width">The restored width, kept even while maximized.</param>
/// <param name="Height">The restored height, kept even while maximized.</param>
/// <param name="Maximized">True when X/Y is the restore origin but the window was filling a monitor, which must still fill one when restored.</param>
public sealed record WindowPlacement(int X, int Y, double Width, double Height, bool Maximized)
{
    // Enough of the title bar to land on — the part that stays clickable and
    // holds a native window's caption buttons.
    private const int GrabWidth = 120;
    /// <summary>
    /// Example: a window saved at (100, 50) needs both (100, 50) and (219, 81) on the same monitor.
    /// </summary>
    private const int GrabHeight = 32;

    /// <summary>
    /// Decide whether a saved placement still makes sense as a place to open a
    /// window, against the displays that exist now. Returns null when it does
    /// not, which means: let the OS centre it on its current display.
    ///
    /// The test is whether the title-bar grab strip lies wholly on one monitor
    /// — never that the whole window does. A valid window can legitimately be
    /// far larger than a small monitor, and a full-containment test would
    /// discard its placement every launch. Only the size is clamped to the
    /// minimum, so the window is always at least as large as a fresh one.
    /// </summary>
    public static WindowPlacement? Restore(
        WindowPlacement? saved,
        IReadOnlyList<ScreenArea> screens,
        double minWidth,
        double minHeight)
    {
        // With no monitors reported, nothing can be tested, so the OS chooses the place.
        if (saved == null || screens.Count == 0)
        {
            return null;
        }

        // NaN fails every comparison, so it is rejected explicitly; a non-positive size would
        // restore an unusable window.
        if (
            double.IsNaN(saved.Width)
            || double.IsNaN(saved.Height)
            || saved.Width <= 0
            || saved.Height <= 0
        )
        {
            return null;
        }

        var onSomeMonitor = false;
        foreach (var screen in screens)
        {
            // Both corners must sit on one screen; a strip split across two adjacent monitors
            // fails the test even with no gap between them.
            if (
                screen.Contains(saved.X, saved.Y)
                && screen.Contains(saved.X + GrabWidth - 1, saved.Y + GrabHeight - 1)
            )
            {
                onSomeMonitor = true;
                break;
            }
        }

        if (!onSomeMonitor)
        {
            return null;
        }

        // Only the size is raised to the minimum; position and Maximized are kept, so a maximized
        // window still fills a monitor.
        return saved with
        {
            Width = Math.Max(saved.Width, minWidth),
            Height = Math.Max(saved.Height, minHeight),
        };
    }
}
