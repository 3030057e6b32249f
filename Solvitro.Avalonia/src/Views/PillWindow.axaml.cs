using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// <para>
/// The recording pill — the standalone floating surface shown while a
/// dictation is active. It holds a live mic level meter, a tabular uptime,
/// a short transient line (a cue hint or the last result), and
/// Expand · Pause · Stop controls — never any TEXT of the transcript.
/// Everything has a tooltip, because an unlabeled icon geometry is a hidden
/// feature.
/// </para>
/// <para>
/// A plain, borderless <see cref="Window"/> that floats above the desktop
/// (Topmost = true) without stealing focus (ShowActivated = false) or taking
/// a taskbar button (ShowInTaskbar = false). The expand button or a
/// double-click on the pill body raises <see cref="ExpandRequested"/>.
/// </para>
/// </summary>
public partial class PillWindow : Window
{
    /// <summary>
    /// Wires the expand button and the body drag once, for the window's lifetime; handlers are
    /// lambdas, so they are never detached.
    /// </summary>
    public PillWindow()
    {
        InitializeComponent();

        ExpandButton.Click += (_, _) => ExpandRequested?.Invoke();

        // The pill's body IS the drag handle — press-and-drag moves the whole
        // borderless window. OS-driven, never persisted.
        // The expand/pause/stop buttons are separate controls — a press
        // starting on one does not bubble a window-move here.
        PillBody.PointerPressed += (_, e) =>
        {
            // Only a left press drags or expands; right and middle presses fall through untouched.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

            // Double-click anywhere on the body expands to the full window.
            if (e.ClickCount >= 2)
            {
                ExpandRequested?.Invoke();
                // Return before BeginMoveDrag so the second press of a double-click expands
                // without also starting a window move.
                return;
            }

            // Hands the move to the OS, so this must run while the press is still active.
            BeginMoveDrag(e);
        };
    }

    /// <summary>
    /// Raised when the pill is activated beyond simple displaying — the
    /// expand button or a double-click on the pill body.
    /// </summary>
    public event Action? ExpandRequested;

}
