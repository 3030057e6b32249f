/*
 * Exercises TranscriptPanel inside the full MainWindow, after opening a saved session from Home
 * recents so rows exist. One test merges a speaker through the chip's right-click menu. The other
 * feeds synthesized speech through the fake capture while recording. It checks that the list keeps
 * to its end until the user scrolls up, and follows again after Jump to latest.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Solvitro.Avalonia.Platform;
using Solvitro.Avalonia.Views;
using Solvitro.Core.Models;
using Solvitro.Tests.Speech;
using Solvitro.Tests.ViewModels;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Tests.UI;

/// <summary>The transcript panel's own logic: following new lines, and the speaker chips' menu.</summary>
public class TranscriptViewTests
{
    [Test]
    public void A_speaker_chips_context_menu_merges_it_into_another_speaker() => UiApp.Run(() =>
    {
        using var h = new VmHarness(Ui.SaveTwoVoices);
        var window = Ui.Open(h.Vm);
        h.Vm.OpenRecentCommand.Execute(h.Vm.HomeRecents[0]);
        Ui.Settle();

        // Dana's chip is the Border with class chip bound to her profile; right-clicking its
        // Ellipse opens the menu.
        var dana = Ui.Find<Border>(window, b => b.Classes.Contains("chip") && b.DataContext is SpeakerProfile { Name: "Dana" });
        // The flyout opens in a popup of its own: its entries are caught as they load.
        var entries = new List<MenuItem>();
        // The class handler records every MenuItem that loads while it is attached; disposal at
        // the end of scope detaches it.
        using var loaded = Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => entries.Add(item));
        Ui.Click(Ui.Find<Ellipse>(dana), MouseButton.Right);
        Ui.Click(entries.Single(m => m.Header is "Merge into “Lee”"));

        // After the merge only Lee remains among the speakers.
        Assert.That(h.Vm.Speakers.Speakers.Select(s => s.Name), Is.EqualTo(new[] { "Lee" }));
        window.Close();
    });

    [Test]
    public void Recording_follows_new_lines_pauses_when_scrolled_up_and_resumes_after_Jump_to_latest() => UiApp.Run(() =>
    {
        // Forty earlier lines make the list taller than its viewport, so there is something to
        // scroll.
        var earlier = Enumerable.Range(1, 40).Select(i => $"Line {i} of what was said before.").ToArray();
        using var h = new VmHarness(_ => VmHarness.SaveSession("Standup", DateTimeOffset.Now.AddHours(-1), earlier));
        // A second view model is built over the harness's capture with AvaloniaPlatform.Create,
        // the same factory App is given in UiApp. Being declared after the harness, it is disposed
        // first.
        using var vm = new MainViewModel(AvaloniaPlatform.Create(h.Capture, new PlainKeys(), NoTextToSpeech.Instance, NoAudioPlayer.Instance));
        var window = Ui.Open(vm);
        vm.OpenRecentCommand.Execute(vm.HomeRecents[0]);
        Ui.Settle();
        var panel = Ui.Find<TranscriptPanel>(window);
        var scroll = panel.FindControl<ListBox>("TranscriptList")!.FindDescendantOfType<ScrollViewer>()!;
        var jump = panel.FindControl<Button>("JumpToLatestButton")!;
        // "At the end" means within one pixel of the maximum offset, which allows for fractional
        // layout.
        bool AtEnd() => scroll.Offset.Y >= scroll.ScrollBarMaximum.Y - 1;
        void Say(string text)
        {
            var rows = vm.Transcript.Rows.Count;
            // Speech is followed by two seconds of silence. Until then runs UI jobs until the row
            // count grows, and Settle lets the scroll position update.
            h.Capture.Feed([.. SpokenAudio.Say("en-us", text), .. SpokenAudio.Silence(2)]);
            Ui.Until(() => vm.Transcript.Rows.Count > rows);
            Ui.Settle();
        }
        // Before recording, the list must be scrollable and opened at its end, with the jump
        // button hidden.
        Assert.That((scroll.ScrollBarMaximum.Y > 0, AtEnd(), jump.IsVisible), Is.EqualTo((true, true, false)));

        vm.ToggleCaptureCommand.Execute(null);
        Ui.Until(() => vm.IsRunning && !vm.IsWarmingUp);
        // Nobody has scrolled: a row added to the full list is followed.
        Say("Thank you all for joining the meeting today.");
        Assert.That((AtEnd(), jump.IsVisible), Is.EqualTo((true, false)));

        // A wheel delta of +50 in Y at the list's centre scrolls it toward the top; the next check
        // expects offset 0.
        window.MouseWheel(scroll.TranslatePoint(new Rect(scroll.Bounds.Size).Center, window)!.Value, new Vector(0, 50));
        Ui.Settle();
        Say("Let us look at the numbers for this quarter.");
        // The new row must not move the view: the offset stays at 0 and Jump to latest becomes
        // visible.
        Assert.That((scroll.Offset.Y, jump.IsVisible), Is.EqualTo((0d, true)));

        Ui.Click(jump);
        Assert.That((AtEnd(), jump.IsVisible), Is.EqualTo((true, false)));
        // Follow goes on after Jump to latest.
        Say("The next item on the agenda is hiring.");
        Assert.That((AtEnd(), jump.IsVisible), Is.EqualTo((true, false)));
        // Capture is toggled off before the window closes.
        vm.ToggleCaptureCommand.Execute(null);
        window.Close();
    });
}
