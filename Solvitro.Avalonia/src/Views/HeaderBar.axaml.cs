using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

public partial class HeaderBar : UserControl
{
    // Removes the handlers added for the previous view model.
    private Action? _detach;

    public HeaderBar()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            _detach?.Invoke();
            _detach = null;
            if (DataContext is not MainViewModel vm) return;
            ApplyRecordingClass(vm.IsRunning);
            // Subscribed on every DataContext change; _detach removes them on the next one.
            PropertyChangedEventHandler changed = (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsRunning))
                    ApplyRecordingClass(vm.IsRunning);
                else if (e.PropertyName == nameof(MainViewModel.IsAudioMenuOpen))
                    SyncAudioFlyout(vm);
            };
            vm.PropertyChanged += changed;
            EventHandler closed = (_, _) => vm.IsAudioMenuOpen = false;
            var flyout = AudioFlyoutButton.Flyout;
            if (flyout is not null)
                flyout.Closed += closed;
            _detach = () => { vm.PropertyChanged -= changed; if (flyout is not null) flyout.Closed -= closed; };
        };

        PanicButton.Click += (_, _) =>
        {
            // Hides the privacy flyout before hiding the window.
            PrivacyFlyoutButton.Flyout?.Hide();
            (TopLevel.GetTopLevel(this) as MainWindow)?.PanicHide();
        };
    }

    /// <summary>Reserve space for the overlay titlebar caption buttons
    /// (min/max/close) on the right.</summary>
    public void SetCaptionInset(double right)
        => HeaderRoot.Padding = new Thickness(14, 8, 14 + right, 8);

    /// <summary>Compress spacing/wrap controls to the bottom dock on narrow
    /// windows.</summary>
    public void SetNarrow(bool narrow)
        => HeaderRoot.Classes.Set("narrow", narrow);

    /// <summary>The panic button hides only the main window, so the hint says
    /// "main" only when other Solvitro windows could be on screen as well.</summary>
    public void SetPanicHint(string text)
        => PanicHint.Text = text;

    private void SyncAudioFlyout(MainViewModel vm)
    {
        if (!vm.IsAudioMenuOpen) return;

        // Posted rather than opened inline so the flyout opens after the property change has
        // finished; the flag is checked again because it may have been cleared before the post
        // runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (!vm.IsAudioMenuOpen) return;
            var flyout = AudioFlyoutButton.Flyout;
            // Opens only a closed flyout on a visible button, so a repeated flag change never
            // reopens or anchors to a hidden button.
            if (flyout is { IsOpen: false } && AudioFlyoutButton.IsVisible)
                flyout.ShowAt(AudioFlyoutButton);
        });
    }

    private void ApplyRecordingClass(bool running)
    {
        if (running) StartButton.Classes.Add("recording");
        else StartButton.Classes.Remove("recording");
    }
}
