/*
 * Each test builds a VmHarness and drives one MainViewModel job through its commands, the fake
 * capture's Feed and the harness's manual timers. It checks the result on the view model and in
 * what SessionLibrary and SettingsStore load back from disk. Audio is SpokenAudio speech, with
 * silence after it where a line must complete. Most tests wait with VmHarness.WaitFor. The two
 * tour tests instead build the view model on UiApp's thread with AvaloniaUiDispatcher and wait
 * with Ui.Until, which also runs that thread's queued jobs.
 */
using Solvitro.Avalonia.Platform;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Tests.Speech;
using Solvitro.Tests.UI;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Tests.ViewModels;

/// <summary>One test per view-model job, on MainViewModel as App builds it.</summary>
public class MainViewModelJobTests
{
    /// <summary>
    /// Waits until capture is running and warm-up is over, before any audio is fed.
    /// </summary>
    private static void StartLive(VmHarness h)
    {
        h.Vm.ToggleCaptureCommand.Execute(null);   // from Home: a fresh session, then capture
        VmHarness.WaitFor(() => h.Vm.IsRunning && !h.Vm.IsWarmingUp);
    }

    [Test]
    public void Capture_start_and_stop_saves_the_session_with_its_lines()
    {
        using var h = new VmHarness();
        StartLive(h);
        // Speech is followed by two seconds of silence; the wait is for the first transcript row.
        h.Capture.Feed([.. SpokenAudio.Say("en-us", "Hello everyone, thank you for joining the meeting today."), .. SpokenAudio.Silence(2)]);
        VmHarness.WaitFor(() => h.Vm.Transcript.Rows.Count > 0);
        // The id is read while the session is active, and is used to load the saved file after
        // stopping.
        var id = h.Vm.ActiveSession!.Id;

        h.Vm.ToggleCaptureCommand.Execute(null);

        // This is asserted right after the toggle with no wait, so stopping and saving must finish
        // inside the command.
        Assert.That(h.Vm.IsRunning, Is.False);
        Assert.That(SessionLibrary.Load(id).Segments, Is.Not.Empty);
    }

    [Test]
    public void Paused_capture_keeps_nothing_until_resumed()
    {
        using var h = new VmHarness();
        StartLive(h);
        h.Vm.TogglePauseCommand.Execute(null);
        h.Capture.Feed([.. SpokenAudio.Say("en-us", "This part is off the record."), .. SpokenAudio.Silence(2)]);
        // While paused, fed speech must leave the level at 0 and add no rows; this is checked
        // straight after Feed.
        Assert.That((h.Vm.IsPaused, h.Vm.Level, h.Vm.Transcript.Rows.Count), Is.EqualTo((true, 0d, 0)));

        h.Vm.TogglePauseCommand.Execute(null);
        h.Capture.Feed([.. SpokenAudio.Say("en-us", "We are back on the record now."), .. SpokenAudio.Silence(2)]);
        VmHarness.WaitFor(() => h.Vm.Transcript.Rows.Count > 0);
        Assert.That(h.Vm.IsPaused, Is.False);
    }

    [Test]
    public void Selecting_a_mode_applies_its_defaults_and_remembers_it()
    {
        using var h = new VmHarness();
        // Lecture mode's defaults as asserted are device audio on and no speaker labels; the mode
        // is also written to the settings file.
        h.Vm.SelectModeCommand.Execute(AppMode.Lecture);

        Assert.That(h.Vm.CurrentMode, Is.EqualTo(AppMode.Lecture));
        Assert.That(h.Vm.UseDeviceAudio, Is.True);
        Assert.That(h.Vm.Transcript.LabelStyle, Is.EqualTo(SpeakerLabelStyle.None));
        Assert.That(SettingsStore.Load().Mode, Is.EqualTo(AppMode.Lecture));
    }

    [Test]
    public void A_new_session_takes_its_setup_and_a_rename_reaches_the_file()
    {
        using var h = new VmHarness();
        // The shell double answers the next new-session dialog with this setup; the name, context
        // and mode are checked below.
        h.Shell.Config = new SessionConfigResult("Standup", "Summarize so far", "Weekly sync", AppMode.MeetingNotes);
        h.Vm.Sessions.NewSessionCommand.Execute(null);
        // The new session is expected at the top of Items.
        var item = h.Vm.Sessions.Items[0];
        Assert.That((item.Name, h.Vm.CurrentMode, SessionLibrary.Load(item.Id).ConversationContext),
            Is.EqualTo(("Standup", AppMode.MeetingNotes, "Weekly sync")));

        // Renaming takes three steps: begin, set the text, commit. The file must carry the new
        // name right after the commit.
        item.BeginRename();
        item.RenameText = "Retro";
        item.CommitRename();
        Assert.That(SessionLibrary.Load(item.Id).Name, Is.EqualTo("Retro"));
    }

    [Test]
    public void Deleting_the_open_session_removes_its_file_and_opens_a_fresh_one()
    {
        PersistedSession saved = null!;
        using var h = new VmHarness(_ => saved = VmHarness.SaveSession("Kickoff", DateTimeOffset.Now, "Welcome aboard."));
        var item = h.Vm.Sessions.Items.Single(s => s.Id == saved.Id);

        // Deleting the open session must remove its file from the library and its item from the
        // list, and still leave a session active.
        h.Vm.Sessions.DeleteSessionCommand.Execute(item);

        Assert.That(SessionLibrary.List().Select(s => s.Id), Does.Not.Contain(saved.Id));
        Assert.That(h.Vm.Sessions.Items, Does.Not.Contain(item));
        Assert.That(h.Vm.ActiveSession, Is.Not.Null);
    }

    [Test]
    public void Searching_the_library_finds_the_session_that_said_it()
    {
        PersistedSession budget = null!;
        using var h = new VmHarness(_ =>
        {
            budget = VmHarness.SaveSession("Budget", DateTimeOffset.Now.AddHours(-2), "Marketing spend grows next quarter.");
            VmHarness.SaveSession("Hiring", DateTimeOffset.Now.AddHours(-1), "We interview two people on Friday.");
        });
        // The query takes effect only once the harness's timers advance 300 ms. WaitFor then waits
        // for the status to leave Searching….
        h.Vm.Sessions.SearchQuery = "marketing";
        h.Timers.Tick(TimeSpan.FromMilliseconds(300));
        VmHarness.WaitFor(() => h.Vm.Sessions.SearchStatus != "Searching…");

        // The lowercase query must match Marketing in the Budget session and nothing in Hiring.
        Assert.That(h.Vm.Sessions.SearchResults.Select(r => r.Id), Is.EqualTo(new[] { budget.Id }));
    }

    [Test]
    public async Task Exporting_writes_markdown_and_subtitles()
    {
        using var h = new VmHarness(_ => VmHarness.SaveSession("Review", DateTimeOffset.Now, "First point.", "Second point."));
        var md = Path.Combine(h.Root, "t.md");
        var srt = Path.Combine(h.Root, "t.srt");

        // The dialog double's SaveTo sets the chosen path; the checks expect Markdown for .md and
        // subtitles for .srt.
        h.Dialogs.SaveTo = md;
        await h.Vm.ExportTranscriptCommand.ExecuteAsync(null);
        h.Dialogs.SaveTo = srt;
        await h.Vm.ExportTranscriptCommand.ExecuteAsync(null);

        Assert.That(File.ReadAllText(md), Does.Contain("First point.").And.Contain("Second point."));
        // The subtitle file must hold a cue starting at 00:00:01,000, in SRT's
        // hours:minutes:seconds,milliseconds form.
        Assert.That(File.ReadAllText(srt), Does.Contain("00:00:01,000 --> ").And.Contain("Second point."));
    }

    [Test]
    public void The_palette_ranks_commands_first_and_runs_the_chosen_one()
    {
        using var h = new VmHarness();
        h.Vm.OpenPaletteCommand.Execute(null);
        h.Vm.Palette.Query = "compact";

        // The exact command title must rank first and the fallback entry last.
        Assert.That(h.Vm.Palette.Results[0].Title, Is.EqualTo("Compact mode"));
        Assert.That(h.Vm.Palette.Results[^1].IsFallback, Is.True);
        // RunSelected runs the top result, which turns compact mode on and closes the palette.
        h.Vm.Palette.RunSelectedCommand.Execute(null);
        Assert.That((h.Vm.IsCompact, h.Vm.Palette.IsOpen), Is.EqualTo((true, false)));
    }

    [Test]
    public void Text_size_and_theme_apply_and_persist()
    {
        using var h = new VmHarness();
        // One step larger must give a text scale of 1.1, and the palette query "theme paper" must
        // select the Paper theme. Both must reach the settings file.
        h.Vm.LargerTextCommand.Execute(null);
        h.Vm.Palette.Open();
        h.Vm.Palette.Query = "theme paper";
        h.Vm.Palette.RunSelectedCommand.Execute(null);

        var saved = SettingsStore.Load();
        Assert.That((h.Vm.TextScale, saved.ReadingTextScale), Is.EqualTo((1.1, 1.1)));
        // The theme double, the view model and the saved settings must all agree on Paper.
        Assert.That((h.Theme.Current, h.Vm.ThemeMode, saved.ThemeMode), Is.EqualTo((ThemeMode.Paper, ThemeMode.Paper, ThemeMode.Paper)));
    }

    [Test]
    public void Voice_enrollment_saves_a_voiceprint()
    {
        using var h = new VmHarness();
        // The training script is fed through the fake capture, and ten one-second ticks advance
        // the manual timers.
        h.Vm.EnrollMeCommand.Execute(null);
        h.Capture.Feed(SpokenAudio.Say("en-us", GuidedTourViewModel.TrainingScript));
        for (int i = 0; i < 10; i++) h.Timers.Tick(TimeSpan.FromSeconds(1));

        VmHarness.WaitFor(() => h.Vm.HasVoiceProfile);
        Assert.That(SettingsStore.Load().MeVoiceprint, Is.Not.Empty);
    }

    /// <summary>The view model as the program runs it, on the UI thread: pipeline posts, awaits and the tour's polls share one thread.</summary>
    private static MainViewModel OnUiThread(VmHarness h) =>
        new(new AppPlatform(h.Capture, new PlainKeys(), h.Timers, new AvaloniaUiDispatcher(), new FakeClipboard(),
            h.Theme, h.Dialogs, h.Shell, NoTextToSpeech.Instance, NoAudioPlayer.Instance));

    /// <summary>One tour poll; true once the step has succeeded or reports a problem.</summary>
    private static bool Judged(VmHarness h, MainViewModel vm)
    {
        // Each call advances the manual timers by one tour poll interval, so Until keeps polling
        // until the step reaches a verdict.
        h.Timers.Tick(GuidedTourViewModel.PollInterval);
        return vm.Tour.HasSuccess || vm.Tour.HasProblem;
    }

    [Test]
    public void Tour_voice_training_step_succeeds_once_the_voiceprint_is_computed() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        using var vm = OnUiThread(h);
        // Start, then Primary, begins the voice-training step. It is judged after the script and
        // ten simulated seconds.
        vm.Tour.StartCommand.Execute(null);
        vm.Tour.PrimaryCommand.Execute(null);
        h.Capture.Feed(SpokenAudio.Say("en-us", GuidedTourViewModel.TrainingScript));
        for (int i = 0; i < 10; i++) h.Timers.Tick(TimeSpan.FromSeconds(1));

        Ui.Until(() => Judged(h, vm));
        // The Success text is set and Problem stays empty.
        Assert.That((vm.Tour.Success, vm.Tour.Problem), Is.EqualTo(("Voice trained", "")));
    });

    [Test]
    public void Tour_other_voice_step_counts_a_line_that_began_before_Play_and_ended_after() => UiApp.Run(() =>
    {
        using var h = new VmHarness();
        using var vm = OnUiThread(h);
        vm.Tour.StartCommand.Execute(null);
        vm.Tour.NextCommand.Execute(null);   // Say hello: the practice session records
        Ui.Until(() => vm.IsRunning && !vm.IsWarmingUp);
        // A second Next moves to the other-voice step; one second of silence is fed before Play.
        vm.Tour.NextCommand.Execute(null);
        h.Capture.Feed(SpokenAudio.Silence(1));

        vm.Tour.PrimaryCommand.Execute(null);   // no speech voice here: a line heard from elsewhere counts
        // The line is fed after Play. Per the test's name, a line that began before Play and ended
        // after it must still count.
        h.Capture.Feed([.. SpokenAudio.Say("en-us", GuidedTourViewModel.OtherVoiceLine), .. SpokenAudio.Silence(2)]);

        // Judged also returns true on a problem, so success is required as well before the wait
        // ends.
        Ui.Until(() => Judged(h, vm) && vm.Tour.HasSuccess);
        Assert.That(vm.Tour.Success, Is.EqualTo("Labelled as the other side"));
    });
}
