using Avalonia.Controls;
using Avalonia.Input;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // Unsaved work → GuardedClose (which re-closes itself once a modal
        // resolves). Clean → always passes through, so every detached web-view
        // hole is punched first — the websocket endpoints process-exit cannot
        // reach.
        if (DataContext is MainViewModel vm && await vm.GuardedClose(force: false))
        {
            e.Cancel = false;
            return;
        }
        e.Cancel = true;
    }

    /// <summary>
    /// Arrow keys pass -1 or 1 to StepCommand, one step back or forward. Unmatched keys stay
    /// unhandled so other controls still receive them.
    /// </summary>
    private void OnShellKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var mods = e.KeyModifiers;
        // Export, close and seamless-loop shortcuts are checked before the SourcePath guard, so
        // they fire with no source open. Ctrl+S is ignored unless the detector is frozen.
        if ((mods & KeyModifiers.Meta) != 0 && e.Key == Key.E) { vm.Detector.ExportCommand.Execute(null); e.Handled = true; }
        else if ((mods & KeyModifiers.Meta) != 0 && e.Key == Key.W) { vm.Detector.CloseCommand.Execute(null); e.Handled = true; }
        else if ((mods & KeyModifiers.Control) != 0 && e.Key == Key.S && vm.Detector.IsFrozen) { vm.Detector.BuildSeamlessLoopCommand.Execute(null); e.Handled = true; }
        else if (vm.Detector.Player.SourcePath is null) return; // playback shortcuts only with a file/camera open
        else if (e.Key == Key.Space) { vm.Detector.CommandPlayPause.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Left) { vm.Detector.Player.StepCommand.Execute(-1); e.Handled = true; }
        else if (e.Key == Key.Right) { vm.Detector.Player.StepCommand.Execute(1); e.Handled = true; }
    }
}
