using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solvitro.Avalonia.Theming;
using Solvitro.Core.Models;
using Solvitro.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.Avalonia.Views;

public partial class TranscriptPanel : UserControl
{
    private ScrollViewer? _scroll;
    private bool _autoScroll = true;

    public TranscriptPanel()
    {
        InitializeComponent();
        // A handler pair is attached each time a MainViewModel becomes the DataContext, and none
        // is detached when it changes again.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            ApplyCaptureState(vm);
            // Paused is checked only together with IsRunning, so all three flags re-evaluate the
            // whole status.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(MainViewModel.IsRunning)
                    or nameof(MainViewModel.IsMonitoring) or nameof(MainViewModel.IsPaused))
                    ApplyCaptureState(vm);
                // Text scale resizes rows after the last scroll already landed, leaving
                // the transcript parked mid-list — resettling keeps Jump to latest honest.
                else if (e.PropertyName == nameof(MainViewModel.TextScale) && _autoScroll)
                    Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Loaded);
            };
            // Newly finalized segments settle text and layout after insertion, but the
            // bottom anchor should move with the next transcript beat rather than waiting
            // for a second insertion from the same capture window.
            vm.Transcript.Rows.CollectionChanged += (_, _) =>
            {
                if (_autoScroll) Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Loaded);
            };
            // Rows already present before this view model arrived raise no CollectionChanged, so
            // the first settle is posted here.
            if (vm.Transcript.Rows.Count > 0) Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Loaded);
            vm.Transcript.RevealRequested += Reveal;
        };
        JumpToLatestButton.Click += (_, _) =>
        {
            // Follow is restored before scrolling so the deferred second pass in ScrollToEnd is
            // not cancelled.
            _autoScroll = true;
            ScrollToEnd();
            JumpToLatestButton.IsVisible = false;
        };
    }

    /// <summary>
    /// Each time the pane is shown again it re-settles on the newest row while
    /// the transcript is being followed.
    /// </summary>
    public void OnRevealed()
    {
        if (_autoScroll && TranscriptList.ItemCount > 0)
            Dispatcher.UIThread.Post(ScrollToEnd, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// An explicit reader request moves focus and disables transcript follow. Scroll
    /// twice because initial materialisation or text rendering can change the row
    /// height immediately after the first ScrollIntoView.
    /// </summary>
    private void Reveal(SegmentRowViewModel row)
    {
        // Follow is cleared before the deferred scroll so rows arriving in between don't pull the
        // view back to the end.
        _autoScroll = false;
        Dispatcher.UIThread.Post(() =>
        {
            TranscriptList.ScrollIntoView(row);
            Dispatcher.UIThread.Post(() => TranscriptList.ScrollIntoView(row), DispatcherPriority.Loaded);
            // The jump button is shown straight away instead of waiting for an offset change,
            // since the reveal may leave the offset unchanged.
            JumpToLatestButton.IsVisible = TranscriptList.ItemCount > 0;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The ScrollViewer lives in the ListBox template and so never appears among
    /// this panel's own visual children; searching from the ListBox is what finds
    /// it.
    /// </summary>
    private ScrollViewer? Scroll()
    {
        if (_scroll != null) return _scroll;
        // The lookup only succeeds once the template is applied; a null result is not cached, so
        // later calls search again.
        _scroll = TranscriptList.FindDescendantOfType<ScrollViewer>();
        if (_scroll == null) return null;
        // Follow new rows while the reader sits at the bottom; scrolling up — a wheel
        // or touchpad gesture, both OffsetChanged — is the reader asking to read back.
        _scroll.PropertyChanged += (_, e) =>
        {
            // The handler fires for every ScrollViewer property, so anything other than an offset
            // change must be ignored.
            if (e.Property != ScrollViewer.OffsetProperty || _scroll == null) return;
            // Reaching the bottom (within 1 pixel) turns follow on; only a move up turns it off, as
            // ScrollIntoView may stop a row's margin short of the maximum while following.
            if (_scroll.Offset.Y >= _scroll.ScrollBarMaximum.Y - 1) _autoScroll = true;
            else if (_scroll.Offset.Y < e.GetOldValue<Vector>().Y) _autoScroll = false;
            JumpToLatestButton.IsVisible = !_autoScroll && TranscriptList.ItemCount > 0;
        };
        return _scroll;
    }

    /// <summary>
    /// Keep the newest row in view. Repeating once after Loaded gives Avalonia one
    /// layout pass to finish virtualising the rows.
    /// </summary>
    private void ScrollToEnd()
    {
        Scroll();
        // ItemCount of zero gives -1, which the next check turns into a no-op.
        var last = TranscriptList.ItemCount - 1;
        if (last < 0) return;
        TranscriptList.ScrollIntoView(last);
        Dispatcher.UIThread.Post(() =>
        {
            // By the time this deferred pass runs, the reader may have scrolled up or the list
            // emptied; either cancels the repeat.
            if (!_autoScroll || TranscriptList.ItemCount <= 0) return;
            TranscriptList.ScrollIntoView(TranscriptList.ItemCount - 1);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The chip is the place to mark a voice as me or to merge it into another speaker.</summary>
    private void OnSpeakerChipContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control { DataContext: SpeakerProfile speaker } chip
            || DataContext is not MainViewModel vm) return;

        var items = new List<Control>();
        items.Add(new MenuItem
        {
            Header = "This is me",
            IsEnabled = !speaker.IsMe,
            Icon = Glyph(Glyphs.Star),
            Command = vm.Speakers.MarkMeCommand,
            CommandParameter = speaker,
        });
        // Merging only makes sense with another profile to merge into.
        var targets = vm.Speakers.Speakers.Where(s => !ReferenceEquals(s, speaker)).ToList();
        if (targets.Count > 0)
        {
            items.Add(new Separator());
            foreach (var target in targets)
            {
                var into = new MenuItem { Header = $"Merge into “{target.Name}”", Icon = Glyph(Glyphs.People) };
                into.Click += (_, _) => vm.Speakers.MergeInto(speaker, target);
                items.Add(into);
            }
        }
        new MenuFlyout { ItemsSource = items }.ShowAt(chip, showAtPointer: true);
        // Marking the request handled stops any ancestor's context menu from opening over this
        // flyout.
        e.Handled = true;
    }

    private void ApplyCaptureState(MainViewModel vm)
    {
        // The pulse is cleared first so it remains only in the Listening state, whichever state
        // came before.
        StatusDot.Classes.Remove("pulsing");
        if (vm.IsRunning && vm.IsPaused)
        {
            StatusDot.Fill = Resource("App.Tertiary");
            StatusLabel.Text = "Paused";
            StatusLabel.Foreground = Resource("App.Tertiary");
        }
        else if (vm.IsRunning)
        {
            StatusDot.Fill = Resource("App.Recording");
            StatusDot.Classes.Add("pulsing");
            StatusLabel.Text = "Listening";
            StatusLabel.Foreground = Resource("App.Recording");
        }
        else if (vm.IsMonitoring)
        {
            StatusDot.Fill = Resource("App.Accent");
            StatusLabel.Text = "Level check";
            StatusLabel.Foreground = Resource("App.Accent");
        }
        else
        {
            StatusDot.Fill = Resource("App.TextMuted");
            StatusLabel.Text = "Idle";
            StatusLabel.Foreground = Resource("App.TextMuted");
        }
    }

    private static IBrush? Resource(string key)
        => Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var value) == true
            ? value as IBrush
            : null;

    internal static Control Glyph(string glyph)
        => new TextBlock { Text = glyph, Classes = { "icon" } };
}
