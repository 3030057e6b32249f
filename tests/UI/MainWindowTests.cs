/*
 * Drives MainWindow headlessly inside UiApp.Run on a VmHarness view model. Each test opens the
 * window with Ui.Open and then acts through view-model commands, synthetic key chords and clicks.
 * It calls Ui.Settle so queued jobs and layout finish, then checks both view-model state and what
 * is actually laid out. Every test closes its window at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Solvitro.Avalonia.Markdown;
using Solvitro.Avalonia.Views;
using Solvitro.Core.Models;
using Solvitro.Tests.ViewModels;

namespace Solvitro.Tests.UI;

/// <summary>MainWindow on MainViewModel as App builds it, over test-double platform services.</summary>
public class MainWindowTests
{
    [Test]
    public void Main_window_opens_with_every_panel_and_overlay() => UiApp.Run(() =>
    {
        // The callback saves one session, so HomeRecents has an entry for OpenRecentCommand to
        // open below.
        using var h = new VmHarness(_ => VmHarness.SaveSession("Kickoff", DateTimeOffset.Now, "Welcome aboard, everyone."));
        var window = Ui.Open(h.Vm);
        h.Vm.OpenRecentCommand.Execute(h.Vm.HomeRecents[0]);
        h.Vm.Notify("Saved.");
        h.Vm.ToggleShortcutsCommand.Execute(null);
        Ui.Settle();
        // The sheet's height is read now, before the palette opens over it, and is asserted
        // positive at the end.
        var sheet = Ui.Find<ShortcutsView>(window).Bounds.Height;
        h.Vm.OpenPaletteCommand.Execute(null);
        Ui.Settle();
        // A panel or overlay goes into this list only if Hidden finds it invisible or zero-height,
        // so the list must end empty.
        var hidden = new Control[]
        {
            Ui.Find<HeaderBar>(window), Ui.Find<SessionsSidebar>(window), Ui.Find<SessionTitleBar>(window),
            Ui.Find<TranscriptPanel>(window), Ui.Find<AssistantPanel>(window), Ui.Find<StatusBar>(window),
            Ui.Find<ToastHost>(window), Ui.Find<CommandPaletteView>(window),
        }.Where(Hidden).ToList();
        // NotesPanel is checked only after switching to MeetingNotes mode, the mode in which the
        // test expects it laid out.
        h.Vm.SelectModeCommand.Execute(AppMode.MeetingNotes);
        Ui.Settle();

        hidden.AddRange(new Control[] { Ui.Find<NotesPanel>(window) }.Where(Hidden));

        Assert.That(hidden, Is.Empty);
        Assert.That(sheet, Is.GreaterThan(0));
        window.Close();
    });

    /// <summary>
    /// A control counts as hidden if it or an ancestor is invisible, which IsEffectivelyVisible
    /// reports, or if layout gave it no height.
    /// </summary>
    private static bool Hidden(Control c) => !c.IsEffectivelyVisible || c.Bounds.Height <= 0;

    [Test]
    public void Ctrl_K_opens_the_palette_and_Enter_runs_the_typed_entry() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        var window = Ui.Open(h.Vm);

        // Ctrl+K opens the palette and the typed text becomes its query. Settle lets the results
        // update before Enter runs the top entry.
        Ui.Chord(window, Key.K, RawInputModifiers.Control);
        window.KeyTextInput("compact");
        Ui.Settle();
        Ui.Chord(window, Key.Enter);

        // Compact on and palette closed means the typed entry ran and the palette dismissed
        // itself.
        Assert.That((h.Vm.IsCompact, h.Vm.Palette.IsOpen), Is.EqualTo((true, false)));
        window.Close();
    });

    [Test]
    public void Ctrl_slash_opens_the_shortcuts_sheet_and_its_close_button_closes_it() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        var window = Ui.Open(h.Vm);

        // OemQuestion with Control is the Ctrl+/ chord.
        Ui.Chord(window, Key.OemQuestion, RawInputModifiers.Control);
        var sheet = Ui.Find<ShortcutsView>(window);
        Assert.That(sheet.IsVisible, Is.True);
        Ui.Click(sheet.FindControl<Button>("CloseButton")!);

        Assert.That((h.Vm.IsShortcutsOpen, sheet.IsVisible), Is.EqualTo((false, false)));
        window.Close();
    });

    [Test]
    public void A_citation_link_in_an_answer_reveals_its_transcript_line() => UiApp.Run(() =>
    {
        using var h = new VmHarness(Ui.SaveTwoVoices);
        var window = Ui.Open(h.Vm);
        h.Vm.OpenRecentCommand.Execute(h.Vm.HomeRecents[0]);
        var line = h.Vm.Transcript.Rows.Single(r => r.Text == "Yes, the numbers are in.");
        // The fake assistant's answer cites Lee's line by that row's own TimeText in brackets,
        // which the view is expected to render as a link.
        h.Vm.Llm.ResponseText = $"The budget was settled [{line.TimeText}].";
        Ui.Settle();

        // The answer is the first SelectableTextBlock carrying Markdown links. Hit-testing the
        // first link's start gives a point in text-layout coordinates.
        var answer = Ui.Find<SelectableTextBlock>(window, t => MarkdownLinks.GetLinks(t) is { Count: > 0 });
        var link = answer.TextLayout.HitTestTextPosition(MarkdownLinks.GetLinks(answer)[0].Start).Center;
        // Text-layout coordinates exclude the block's padding, so the padding is added back to
        // land the click on the link itself.
        Ui.Click(answer, at: link + new Point(answer.Padding.Left, answer.Padding.Top));

        Assert.That(line.IsHighlighted, Is.True);
        window.Close();
    });
}
