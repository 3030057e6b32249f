using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solvitro.Avalonia.Markdown;
using Solvitro.Avalonia.Platform;
using Solvitro.Avalonia.Views;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Tests.Llm;
using Solvitro.Tests.ViewModels;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Tests.UI;

/// <summary>Settings, Home, the header, the assistant and the notes panel, driven through MainWindow on the real MainViewModel.</summary>
public class ViewsTests
{
    /// <summary>
    /// A fixed 1280 by 800 size gives panels real bounds to hit. The window becomes the lifetime's
    /// main window, so the settings windows below are found among its OwnedWindows.
    /// </summary>
    private static MainWindow Show(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm, Width = 1280, Height = 800 };
        UiApp.Lifetime.MainWindow = window;
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Presses and releases the left button at the control's centre, translated into window
    /// coordinates, then runs queued jobs once.
    /// </summary>
    private static void Click(Window window, Control control)
    {
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns the first matching visual descendant of type T; First throws if none matches.
    /// </summary>
    private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(match);

    [Test]
    public void Settings_opens_on_each_page_and_Save_writes_provider_and_theme_while_Cancel_restores() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        // The real shell opens the real settings window.
        using var vm = new MainViewModel(AvaloniaPlatform.Create(h.Capture, new PlainKeys(), NoTextToSpeech.Instance, NoAudioPlayer.Instance));
        var window = Show(vm);
        // Runs the command, lets its posted work run, and expects exactly one owned
        // SettingsWindow, so Single fails if an earlier one was left open.
        SettingsWindow Open(System.Windows.Input.ICommand command)
        {
            command.Execute(null);
            Dispatcher.UIThread.RunJobs();
            return window.OwnedWindows.OfType<SettingsWindow>().Single();
        }
        // Buttons match by Content equal to the label string, so a button whose content is not
        // that string never matches.
        Button Labelled(Window w, string text) => Find<Button>(w, b => Equals(b.Content, text));

        // Each command must open the dialog on its own tab, read from the Tabs control's selected
        // TabItem header. Cancel then dismisses the dialog before the next command runs.
        foreach (var (command, page) in new[] { (vm.OpenSettingsCommand, "General"), (vm.OpenAssistantSettingsCommand, "Assistant"), (vm.OpenAboutCommand, "About") })
        {
            var settings = Open(command);
            Assert.That(((TabItem)settings.FindControl<TabControl>("Tabs")!.SelectedItem!).Header, Is.EqualTo(page));
            Click(settings, Labelled(settings, "Cancel"));
        }

        var edit = Open(vm.OpenAssistantSettingsCommand);
        var providers = edit.FindControl<ComboBox>("LlmProviderCombo")!;
        // Ollama is chosen directly on the combo box. Switching back to tab 0 before clicking
        // ThemeDark gives that radio button layout to click.
        providers.SelectedItem = providers.Items.OfType<LlmProviderOption>().Single(o => o.Provider == LlmProvider.Ollama);
        edit.FindControl<TabControl>("Tabs")!.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Click(edit, edit.FindControl<RadioButton>("ThemeDark")!);
        Click(edit, Labelled(edit, "Save"));
        // After Save, the settings file must hold both choices as JSON enum names.
        var saved = File.ReadAllText(SettingsStore.SettingsPath);
        Assert.That(saved, Does.Contain("\"LlmProvider\": \"Ollama\"").And.Contain("\"ThemeMode\": \"Dark\""));

        var cancel = Open(vm.OpenSettingsCommand);
        Click(cancel, cancel.FindControl<RadioButton>("ThemePaper")!);
        Click(cancel, Labelled(cancel, "Cancel"));
        // After Cancel, the dialog's ThemeMode is back to Dark and the file text equals the saved
        // text, so the Paper click never reached disk.
        Assert.That((cancel.Settings.ThemeMode, File.ReadAllText(SettingsStore.SettingsPath)), Is.EqualTo((ThemeMode.Dark, saved)));
        window.Close();
    });

    [Test]
    public void A_mode_card_on_Home_starts_a_session_of_that_mode() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        var window = Show(h.Vm);
        var home = window.FindControl<HomeView>("HomeHost")!;

        // The card is the Button whose DataContext is the Lecture ModeProfile. Starting is not
        // immediate, hence the wait.
        Click(window, Find<Button>(home, b => b.DataContext is ModeProfile { Mode: AppMode.Lecture }));

        Ui.Until(() => h.Vm.IsRunning);
        Assert.That(h.Vm.CurrentMode, Is.EqualTo(AppMode.Lecture));
        window.Close();
    });

    [Test]
    public void The_header_Start_button_starts_and_stops_capture() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        var window = Show(h.Vm);
        var start = window.FindControl<HeaderBar>("Header")!.FindControl<Button>("StartButton")!;

        Click(window, start);
        Ui.Until(() => h.Vm.IsRunning);
        // The button shows capture state through the recording style class, added on start and
        // removed on stop.
        Assert.That(start.Classes, Does.Contain("recording"));

        Click(window, start);
        Ui.Until(() => !h.Vm.IsRunning);
        Assert.That(start.Classes, Does.Not.Contain("recording"));
        window.Close();
    });

    [Test]
    public void Refresh_in_the_header_audio_menu_keeps_the_chosen_microphone() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        h.Vm.IsHomeVisible = false;
        var window = Show(h.Vm);
        // The flyout button is found in the logical tree. After the click opens it, the menu is
        // the Flyout's Content.
        var audio = window.FindControl<HeaderBar>("Header")!.GetLogicalDescendants().OfType<ToggleButton>().Single(b => b.Name == "AudioFlyoutButton");
        Click(window, audio);
        var menu = (Control)((Flyout)audio.Flyout!).Content!;

        // The Refresh button is picked by its tooltip, and its command is run directly rather than
        // clicked.
        menu.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) is "Refresh devices").Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();

        // After refresh, the selection is still the device with id mic, and the menu's first
        // ComboBox shows Devices[0].
        Assert.That((h.Vm.SelectedDevice?.Id, menu.GetLogicalDescendants().OfType<ComboBox>().First().SelectedItem), Is.EqualTo(("mic", h.Vm.Devices[0])));
        window.Close();
    });

    [Test]
    public async Task The_assistant_ask_box_sends_the_question_and_shows_the_answer()
    {
        var (server, url) = await LlmServiceTests.StartStandInAsync();
        await using var _ = server;
        UiApp.Run(() =>
        {
            using var h = new VmHarness(s => { s.LlmProvider = LlmProvider.Ollama; s.OllamaBaseUrl = url; s.Mode = AppMode.Interview; });
            h.Vm.IsHomeVisible = false;
            var window = Show(h.Vm);
            var panel = Find<AssistantPanel>(window, _ => true);
            var askBox = panel.FindControl<TextBox>("AskBox")!;

            // Focus sends the typed text into AskBox; Enter carrying a carriage-return text
            // submits it.
            askBox.Focus();
            window.KeyTextInput("Why did you pick Rust?");
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");

            var answer = Find<MarkdownView>(panel, _ => true);
            // The answer must quote the question in double quotes, and the assistant must be idle
            // before the check goes on.
            Ui.Until(() => answer.Markdown?.Contains("\"Why did you pick Rust?\"") == true && !h.Vm.Llm.IsBusy);
            // Submitting clears the ask box.
            Assert.That(askBox.Text, Is.Empty);
            window.Close();
        });
    }

    [Test]
    public async Task The_notes_panel_update_writes_the_notes()
    {
        var (server, url) = await LlmServiceTests.StartStandInAsync();
        await using var _ = server;
        UiApp.Run(() =>
        {
            // Assigned inside the harness callback and read right after the harness is built.
            PersistedSession session = null!;
            using var h = new VmHarness(s =>
            {
                s.LlmProvider = LlmProvider.Ollama;
                s.OllamaBaseUrl = url;
                session = VmHarness.SaveSession("Standup", DateTimeOffset.Now, "We ship the beta on Friday.");
            });
            h.Vm.OpenRecentCommand.Execute(h.Vm.Sessions.Items.Single(i => i.Id == session.Id));
            // The mode is switched before Show, so the window opens with NotesPanel present.
            h.Vm.SelectModeCommand.Execute(AppMode.MeetingNotes);
            var window = Show(h.Vm);
            var panel = Find<NotesPanel>(window, _ => true);

            // The Update button is matched by Content equal to the view model's UpdateActionText,
            // so it follows whatever label the view model sets.
            Click(window, Find<Button>(panel, b => Equals(b.Content, h.Vm.Notes.UpdateActionText)));

            var notes = Find<MarkdownView>(panel, _ => true);
            // The notes must come to contain the saved line, and the notes view model must be
            // idle.
            Ui.Until(() => notes.Markdown?.Contains("We ship the beta on Friday.") == true && !h.Vm.Notes.IsBusy);
            window.Close();
        });
    }
}
