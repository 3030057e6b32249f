using System.Collections.ObjectModel;
using Solvitro.Core.Audio;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    // ---------------------------------------------------------------------
    // Guided tour
    // ---------------------------------------------------------------------

    void IGuidedTourHost.AnswerLastQuestion() => Llm.AnswerLastQuestionCommand.Execute(null);

    void IGuidedTourHost.OpenAssistantSettings() => OpenAssistantSettingsCommand.Execute(null);

    Task<bool> IGuidedTourHost.SpeakAsync(string text) => _speech.SpeakAsync(text, CancellationToken.None);

    IReadOnlyList<TourLine> IGuidedTourHost.LinesSince(DateTimeOffset since) =>
        _store.Segments
            .Where(s => s.EndTime >= since && !string.IsNullOrWhiteSpace(s.Text))
            .Select(s => new TourLine(s.StartTime, _registry.FindById(s.SpeakerId)?.IsMe ?? false))
            .ToList();

    /// <summary>
    /// Start the tour's practice session: a fresh session on the microphone, remembering
    /// the device-audio choice so finishing the tour can put it back.
    /// </summary>
    void IGuidedTourHost.StartPracticeSession()
    {
        if (!TryResolveModelsRoot(out _)) return;
        // This must be read before UseDeviceAudio is forced off below, or finishing the tour would
        // restore the practice value.
        _tourRestoreDeviceAudio = UseDeviceAudio;
        if (IsCompact) IsCompact = false;
        IsHomeVisible = false;
        CreateNewSession(persistCurrent: true);
        CurrentMode = AppMode.Interview;
        UseDeviceAudio = false;
        Llm.SelectTemplate(ModeProfile.For(AppMode.Interview).DefaultPromptTone);
        // This is read only after CreateNewSession, so it holds the new session's id.
        _practiceSessionId = _sessionId;
        if (Sessions.Items.FirstOrDefault(s => s.Id == _sessionId) is { } practice)
        {
            practice.Name = "Practice session";
        }
        _sessionDirty = true;
        // The returned task is not awaited, so capture start-up continues after this method
        // returns.
        StartCaptureAsync();
    }

    /// <summary>
    /// End the practice session. Unless it is kept, it is discarded and the newest other
    /// session is opened behind Home.
    /// </summary>
    void IGuidedTourHost.FinishPracticeSession(bool keep)
    {
        if (IsRunning) StopCapture();
        UseDeviceAudio = _tourRestoreDeviceAudio;
        // This updates settings in memory only; nothing is saved here.
        _settings.UseDeviceAudio = _tourRestoreDeviceAudio;
        var practiceId = _sessionId;
        // The session is discarded only if the active session is still the practice one. If the
        // user switched sessions during the tour, nothing is thrown away.
        var isPractice = _practiceSessionId is not null && _practiceSessionId == practiceId;
        // Cleared before either return, so a second finish never matches a stale id.
        _practiceSessionId = null;
        if (keep || !isPractice) return;

        DiscardActiveSession();
        // The practice id is excluded in case the list still holds it after the discard.
        var newest = Sessions.Items
            .Where(s => s.Id != practiceId)
            .OrderByDescending(s => s.UpdatedAt)
            .FirstOrDefault();
        if (newest is not null)
        {
            // Activation is deferred to the UI thread. Home is shown inside the same post, so it
            // appears only after the other session is active.
            UiPost(() =>
            {
                ActivateSession(newest, false);
                Sessions.SelectQuietly(newest);
                IsHomeVisible = true;
            });
            return;
        }
        // With no other session, Home is shown with nothing activated behind it.
        IsHomeVisible = true;
    }

    void IGuidedTourHost.MarkTourDone()
    {
        // Repeat calls do nothing, so the settings are written once.
        if (_settings.GuidedTourDone) return;
        _settings.GuidedTourDone = true;
        // A failed save is ignored. The flag stays set for this run but may not persist.
        try { SettingsStore.Save(_settings); } catch { }
        OnPropertyChanged(nameof(ShowsTourOffer));
    }

    public bool KeepsAudio => _settings.KeepSessionAudio;

    // ---------------------------------------------------------------------
    // Played session audio (the transcript viewer's play button)
    // ---------------------------------------------------------------------

    /// <summary>
    /// The clips the transcript viewer can replay: the session's saved audio plus the
    /// clip being recorded right now, through its live snapshot. A snapshot replaces
    /// any older entry for the same file rather than being listed beside it.
    /// </summary>
    private List<AudioClip> CurrentAudioClips()
    {
        var clips = new List<AudioClip>(_sessionAudio);
        SessionAudioRecorder? recorder;
        // Only the reference is taken under the lock. The snapshot is made outside it, so the gate
        // is never held during Snapshot.
        lock (_audioGate) recorder = _recorder;
        if (recorder is not null)
        {
            foreach (var live in recorder.Snapshot())
            {
                // Drop any saved entry for the same file before adding the snapshot, so each file
                // appears once and the live, longer version wins.
                clips.RemoveAll(c => c.File == live.File);
                clips.Add(live);
            }
        }
        return clips;
    }

    bool ITranscriptAudio.Covers(DateTimeOffset start, DateTimeOffset end) =>
        CurrentAudioClips().Any(c => c.Overlaps(start, end));

    async Task<bool> ITranscriptAudio.PlayAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken ct)
    {
        // The first overlapping clip wins, in list order: saved clips first, then live snapshots.
        var clip = CurrentAudioClips().FirstOrDefault(c => c.Overlaps(start, end));
        if (clip is null) return false;
        var path = SessionAudio.PathFor(_sessionId, clip);
        if (path is null) return false;

        // The utterance's window, padded a little: a little lead-in for a breath
        // before the words, and room after for the tail. Capped at ten minutes.
        var from = (start - TimeSpan.FromSeconds(0.3)) - clip.StartedAt;
        // The window is padded by 0.3 s on each side, so the extra 0.6 s covers the 0.3 s lead-in
        // plus 0.3 s after the end. For example, a 2 s utterance reads 2.6 s, starting 0.3 s
        // before it. The cap applies after padding.
        var length = (end - start) + TimeSpan.FromSeconds(0.6);
        if (length > TimeSpan.FromMinutes(10)) length = TimeSpan.FromMinutes(10);

        float[] samples;
        try
        {
            samples = await Task.Run(() => WavReader.ReadRange(path, from, length), ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;   // unreadable clip
        }
        // The samples are handed over as 16 kHz. An empty read returns false without calling the
        // player.
        return samples.Length != 0 && await _player.PlayAsync(samples, WavFormat.SampleRate, ct);
    }

    // ---------------------------------------------------------------------
    // Command palette and shortcuts
    // ---------------------------------------------------------------------

    public CommandPaletteViewModel Palette { get; }

    [RelayCommand]
    private void OpenPalette()
    {
        // The palette and the shortcuts sheet are mutually exclusive. Opening one closes the
        // other.
        IsShortcutsOpen = false;
        Palette.Open();
    }

    [RelayCommand]
    private void ToggleShortcuts()
    {
        Palette.Close();
        IsShortcutsOpen = !IsShortcutsOpen;
    }

    /// <summary>Bring a cited segment into view, or say that it is gone.</summary>
    public void RevealCitation(Guid segmentId)
    {
        if (!RevealInTranscript(segmentId))
            Notify("That moment is no longer in the transcript.", ToastKind.Info);
    }

    /// <summary>
    /// Reveal the segment that starts at a moment, or else the nearest one within two seconds.
    /// </summary>
    private void RevealLineAt(DateTimeOffset at)
    {
        // An exact start-time match wins. Otherwise the closest segment within ±2 s is chosen, and
        // among equally close ones the earlier in store order is kept.
        var segment = _store.Segments.FirstOrDefault(s => s.StartTime == at)
            ?? _store.Segments.Where(s => Math.Abs((s.StartTime - at).TotalSeconds) <= 2)
                .OrderBy(s => Math.Abs((s.StartTime - at).TotalSeconds))
                .FirstOrDefault();
        if (segment is not null) RevealInTranscript(segment.Id);
    }

    /// <summary>Bring the live transcript forward. False when the segment is no longer here.</summary>
    private bool RevealInTranscript(Guid segmentId)
    {
        // Compact is left through the command rather than by setting the flag, so both paths
        // change the same state.
        if (IsCompact) ToggleCompact();
        if (TranscriptCollapsed) TranscriptCollapsed = false;
        return Transcript.RevealSegment(segmentId);
    }

    private void OpenFromPalette(SessionListItem item)
    {
        // Re-activating the current session is skipped, so its state is not reloaded.
        if (item.Id != _sessionId)
        {
            ActivateSession(item);
            Sessions.SelectQuietly(item);
        }
        IsHomeVisible = false;
    }

    private void SearchLibrary(string query)
    {
        // Off Home, searching also opens the session list.
        if (!ShowsHome) SessionsCollapsed = false;
        Sessions.SearchQuery = query;
    }

    /// <summary>
    /// The palette's source: the commands that apply now, the themes, the sessions to open, and
    /// for a typed query the fallback that searches the library for it. The palette ranks them.
    /// </summary>
    private IEnumerable<PaletteEntry> PaletteEntries(string query)
    {
        yield return new(IsRunning ? "Stop recording" : "Start recording", "Capture", ToggleCapture, Keywords: "record listen capture");
        if (CanTogglePause())
            yield return new(IsPaused ? "Resume recording" : "Pause recording", "Capture", TogglePause, Shortcut: "Ctrl+Shift+Space", Keywords: "off the record");
        if (IsRunning)
            yield return new("Float as a small pill", "Capture", () => FloatPillRequested?.Invoke(), "Minimizes the window while recording", "Ctrl+Shift+P", "minimize");
        yield return new(Profile.PrimaryAction switch
        {
            ModePrimaryAction.UpdateNotes => Profile.NotesActionLabel,
            ModePrimaryAction.ExplainLastTerm => "Explain the latest term",
            _ => "Answer the last question",
        }, "Assistant", PrimaryAction, Shortcut: "Ctrl+Enter");
        yield return new("New session", "Session", () => _ = PromptAndCreateSessionAsync(), Keywords: "create start");
        yield return new("Session settings", "Session", () => _ = ConfigureActiveSession(), Keywords: "rename prompt context configure");
        yield return new("Export transcript", "Session", () => _ = ExportTranscript(), Keywords: "save markdown subtitles srt vtt");
        foreach (var mode in Modes.Where(m => m.Mode != CurrentMode))
            yield return new("Switch to " + mode.DisplayName + " mode", "Mode", () => SwitchMode(mode.Mode), mode.Tagline);
        yield return new("Home", "View", GoHome, Shortcut: "Ctrl+H");
        yield return new("Compact mode", "View", ToggleCompact, Shortcut: "Ctrl+Shift+F");
        yield return new(SessionsCollapsed ? "Show sessions" : "Hide sessions", "View", ToggleSessions);
        yield return new(TranscriptCollapsed ? "Show transcript" : "Hide transcript", "View", ToggleTranscript);
        yield return new("Larger text", "View", () => { if (CanEnlargeText()) LargerText(); }, Shortcut: "Ctrl+=", Keywords: "zoom size bigger");
        yield return new("Smaller text", "View", () => { if (CanShrinkText()) SmallerText(); }, Shortcut: "Ctrl+−", Keywords: "zoom size");
        yield return new("Reset text size", "View", ResetTextSize, Shortcut: "Ctrl+0", Keywords: "zoom size");
        foreach (var mode in Enum.GetValues<ThemeMode>())
            yield return new("Theme: " + ThemeLabel(mode), "Theme", () => SetTheme(mode), mode == ThemeMode ? "Current" : null, Keywords: "appearance colour color");
        yield return new(IsEnrolling ? "Cancel voice training" : "Train my voice", "Speakers", EnrollMe, Keywords: "enroll me voiceprint");
        if (HasVoiceProfile)
            yield return new("Forget my voice", "Speakers", ClearVoiceProfile, Keywords: "voiceprint clear");
        if (ModelsMissing)
            yield return new("Download speech models", "Setup", () => { if (CanDownloadModels()) _ = DownloadModels(); });
        yield return new("Settings", "App", () => _ = OpenSettings(), Keywords: "preferences options");
        yield return new("Assistant settings", "App", () => _ = OpenAssistantSettings(), Keywords: "api key provider model llm");
        yield return new("Keyboard shortcuts", "App", ToggleShortcuts, Shortcut: "Ctrl+/");
        foreach (var item in Sessions.Items.OrderByDescending(s => s.UpdatedAt))
            yield return new(item.Name, "Open", () => OpenFromPalette(item), item.MetaText, Keywords: item.Snippet);
        if (!string.IsNullOrWhiteSpace(query))
            yield return new($"Search the library for “{query.Trim()}”", "Search", () => SearchLibrary(query.Trim()), IsFallback: true);
    }

    // ---------------------------------------------------------------------
    // Theme
    // ---------------------------------------------------------------------

    /// <summary>The theme's display name, for the palette and the chip's tooltip.</summary>
    private static string ThemeLabel(ThemeMode mode) => mode switch
    {
        ThemeMode.Dark => "Dark",
        ThemeMode.Paper => "Paper",
        ThemeMode.Light => "Light",
        ThemeMode.HighContrast => "High contrast",
        _ => "System",
    };

    /// <summary>Apply and remember a theme.</summary>
    private void SetTheme(ThemeMode mode)
    {
        _settings.ThemeMode = mode;
        ThemeMode = mode;
        _theme.Apply(mode);
        try { SettingsStore.Save(_settings); } catch { }
        Notify("Theme: " + ThemeLabel(mode) + ".", ToastKind.Success);
    }

    [RelayCommand]
    private void ToggleCompact() => IsCompact = !IsCompact;

    // ---------------------------------------------------------------------
    // Microphone and mode profile
    // ---------------------------------------------------------------------

    public bool ShowMicPicker => !UseDeviceAudio;
    public bool ShowDeviceNote => UseDeviceAudio;

    public ModeProfile Profile => ModeProfile.For(CurrentMode);
    public bool ShowsAnswerPanel => Profile.UsesAnswerWorkflow;
    public bool ShowsNotesPanel => Profile.UsesNotesWorkflow;
    public bool ShowsSpeakerUi => Profile.ShowsSpeakerUi;
    public bool ShowsTalkPacing => ShowsSpeakerUi && IsRunning;
    public bool ShowsSpeakerChips => Profile.SpeakerLabels == SpeakerLabelStyle.MeVsOthers;
    public bool ShowsExplainTerm => Profile.PrimaryAction == ModePrimaryAction.ExplainLastTerm;

    public bool IsEverythingLocal => AssistantPlacement.EverythingLocal;

    /// <summary>The status-bar placement line — what stays local and where the transcript goes.</summary>
    public string PlacementText => AssistantPlacement.Locality switch
    {
        LlmLocality.ThisPc        => "Everything stays on this PC",
        LlmLocality.LocalNetwork  => "Transcription on this PC · Assistant: " + AssistantPlacement.Name + ", your network",
        LlmLocality.NotConfigured => "Transcription on this PC · Assistant: not set up",
        _                         => "Transcription on this PC · Assistant: " + AssistantPlacement.Name,
    };

    public string PlacementDetail
    {
        get
        {
            var placement = AssistantPlacement;
            var who = string.IsNullOrWhiteSpace(placement.Model)
                ? placement.Name
                : placement.Name + " (" + placement.Model + ")";
            var body = placement.Locality switch
            {
                LlmLocality.ThisPc =>
                    "Speech-to-text runs on this PC, and so does the assistant — " + who + ". Nothing you record leaves this machine.",
                LlmLocality.LocalNetwork =>
                    "Speech-to-text runs on this PC. When the assistant answers, writes notes or names a session, the transcript goes to " + who + " on your local network — not to the internet.",
                LlmLocality.NotConfigured =>
                    "Speech-to-text runs on this PC. The assistant has no server set up, so nothing is sent anywhere.",
                _ =>
                    "Speech-to-text runs on this PC. When the assistant answers, writes notes or names a session, the relevant transcript is sent to " + who
                    + ". To keep everything on this PC, use Ollama or LM Studio.",
            };
            return body
                + (_settings.KeepSessionAudio ? " Recorded audio is kept on this PC too (Settings › General)." : string.Empty)
                + " Click to change.";
        }
    }

    /// <summary>Home setup card — shown while no API key is set.</summary>
    public bool ShowsApiKeyCard => !HasApiKey;
    /// <summary>Home setup card — shown only until a voice profile exists, and only for modes where speakers matter.</summary>
    public bool ShowsVoiceCard => !HasVoiceProfile && Profile.ShowsSpeakerUi;
    /// <summary>True when any Home setup card is showing and nothing is running.</summary>
    public bool ShowsSetupCards => !IsRunning && (ModelsMissing || ShowsApiKeyCard || ShowsVoiceCard);

    [RelayCommand]
    private void OpenVoiceTraining() => IsAudioMenuOpen = true;

    // ---------------------------------------------------------------------
    // Home
    // ---------------------------------------------------------------------

    public bool ShowsHome => IsHomeVisible && !IsRunning && !IsCompact;

    /// <summary>The audio button; hidden on Home and in compact mode.</summary>
    public bool ShowsAudioButton => !ShowsHome && !IsCompact;

    public ObservableCollection<SessionListItem> HomeRecents { get; } = [];
    public IReadOnlyList<ModeProfile> Modes => ModeProfile.All;

    private void RefreshHome()
    {
        var now = DateTimeOffset.Now;
        HomeGreetingText = HomeGreeting.For(now);
        HomeDateText = now.LocalDateTime.ToString("dddd, MMMM d");
        RebuildHomeRecents();
        // Returning Home always clears any library search.
        Sessions.SearchQuery = string.Empty;
    }

    /// <summary>
    /// The sessions worth surfacing as recents: the eight newest substantial ones.
    /// </summary>
    private void RebuildHomeRecents()
    {
        // The list is rebuilt from scratch each time. At most 8 entries are kept, newest first by
        // UpdatedAt.
        HomeRecents.Clear();
        foreach (var item in Sessions.Items
            .Where(s => s.IsSubstantial)
            .OrderByDescending(s => s.UpdatedAt)
            .Take(HomeRecentsCount))
        {
            HomeRecents.Add(item);
        }
        // The week line counts every session, not just the substantial ones.
        var week = SessionSummary.WeekSummary(
            Sessions.Items.Select(s => (s.UpdatedAt, s.Duration)), DateTimeOffset.Now);
        // Zero sessions hides the week line. FormatWeek then returns an empty string.
        HasHomeWeek = week.Sessions > 0;
        HomeWeekText = FormatWeek(week);
    }

    private static string FormatWeek(SessionSummary.WeekActivity week)
    {
        if (week.Sessions == 0) return string.Empty;
        var sessions = week.Sessions == 1 ? "1 session this week" : $"{week.Sessions} sessions this week";
        var captured = week.Captured;
        // Under a minute, only the session count is shown.
        if (captured < TimeSpan.FromMinutes(1)) return sessions;    // no honest time to report
        // For example, 95 minutes gives "1 h 35 m captured" and 45 minutes gives "45 min
        // captured". Hours and minutes are truncated, not rounded.
        var time = captured.TotalHours >= 1
            ? $"{(int)captured.TotalHours} h {captured.Minutes} m captured"
            : $"{(int)captured.TotalMinutes} min captured";
        return sessions + "  ·  " + time;
    }

    [RelayCommand]
    private void GoHome()
    {
        IsHomeVisible = true;
    }

    [RelayCommand]
    private void OpenRecent(SessionListItem? item)
    {
        if (item is null) return;
        if (item.Id != _sessionId)
        {
            ActivateSession(item);
            Sessions.SelectQuietly(item);
        }
        IsHomeVisible = false;
    }

    [RelayCommand]
    private void ShowAllSessions() => SessionsCollapsed = false;

    // ---------------------------------------------------------------------
    // Modes
    // ---------------------------------------------------------------------

    // Each home card starts a fresh session of its mode, with the mode's defaults.
    [RelayCommand]
    private void StartFreshSession(AppMode mode) => StartFreshSession(mode, seedDefaults: true);

    /// <summary>
    /// Start a brand-new session. When <paramref name="seedDefaults"/> is true the mode's
    /// defaults are applied; when false they are left alone.
    /// </summary>
    private void StartFreshSession(AppMode mode, bool seedDefaults)
    {
        // When models are missing, nothing changes: Home stays visible and no session is created.
        if (!TryResolveModelsRoot(out _)) return;
        IsHomeVisible = false;
        CreateNewSession(persistCurrent: true);
        CurrentMode = mode;
        // The tone is set even when defaults are not seeded. The other defaults depend on
        // seedDefaults.
        if (seedDefaults) ApplyModeDefaults(ModeProfile.For(mode));
        // Always default the answer style per mode.
        Llm.SelectTemplate(ModeProfile.For(mode).DefaultPromptTone);
        _sessionDirty = true;
        StartCaptureAsync();
    }

    /// <summary>Switch to the mode picked in the selector.</summary>
    [RelayCommand]
    private void SelectMode(AppMode mode) => SwitchMode(mode);

    /// <summary>
    /// Change the current mode, apply its defaults and remember it in Settings.
    /// </summary>
    private void SwitchMode(AppMode mode)
    {
        // Picking the current mode is a no-op, with no save, no dirty flag and no toast.
        if (CurrentMode == mode) return;
        CurrentMode = mode;
        ApplyModeDefaults(ModeProfile.For(mode));
        _settings.Mode = mode;
        try { SettingsStore.Save(_settings); } catch { }
        _sessionDirty = true;
        Notify(ModeProfile.For(mode).StatusHint, ToastKind.Info);
    }

    /// <summary>
    /// Apply a profile's defaults, only while the machine is idle. A running session is
    /// never re-profiled.
    /// </summary>
    private void ApplyModeDefaults(ModeProfile profile)
    {
        // Idle also excludes voice enrollment, so defaults never change mid-enrollment.
        if (!IsIdle) return;

        // A null default means the profile leaves the current value alone.
        if (profile.DefaultUseDeviceAudio is { } device)
        {
            UseDeviceAudio = device;
            _settings.UseDeviceAudio = device;
        }

        // This acts only when the value actually changes, so an unchanged setting never triggers a
        // download.
        if (profile.DefaultUsePunctuation is { } punctuation && _settings.UsePunctuation != punctuation)
        {
            _settings.UsePunctuation = punctuation;
            // Switching into a mode that wants punctuation must also fetch its model if
            // it isn't installed, the same as toggling it in Settings.
            if (punctuation && !ModelInstaller.PunctuationModelPresent(ModelsRoot, _settings))
            {
                // Fire-and-forget. DownloadPunctuationModelAsync catches its own errors and
                // reports them.
                _ = DownloadPunctuationModelAsync();
            }
        }

        // In compact mode the collapse default is skipped entirely, including in settings.
        if (profile.DefaultTranscriptCollapsed is { } collapsed && !IsCompact)
        {
            TranscriptCollapsed = collapsed;
            _settings.TranscriptCollapsed = collapsed;
        }
    }

    private async Task DownloadPunctuationModelAsync()
    {
        try
        {
            await new ModelInstaller().InstallPunctuationAsync(
                ModelsRoot, _settings, new Progress<string>(ReportProgress));
            NotifyOutcome("Punctuation model installed.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            NotifyOutcome($"Couldn't download the punctuation model: {ex.Message} — saving Settings retries it.", ToastKind.Error);
        }
    }

    // ---------------------------------------------------------------------
    // Speech models
    // ---------------------------------------------------------------------

    public bool IsIdle => !IsRunning && !IsEnrolling;

    public bool CanEnroll => !IsRunning;

    private string ModelsRoot => ModelPaths.ResolveRoot(_appBaseDir, _settings);

    private void RefreshModelsPresence() =>
        ModelsMissing = !ModelInstaller.RequiredModelsPresent(ModelsRoot, _settings);

    /// <summary>
    /// Resolve the models folder; when required models are missing, say so and return false.
    /// </summary>
    private bool TryResolveModelsRoot(out string root)
    {
        root = ModelsRoot;
        var missing = ModelInstaller.MissingRequired(root, _settings);
        // With nothing missing, the caller proceeds. The out value is set in both cases.
        if (missing.Count == 0) return true;

        // Forcing the flag here keeps the setup card in step even if presence was checked before
        // files vanished.
        ModelsMissing = true;
        if (IsDownloadingModels)
            Notify("The speech models are still downloading — Start works as soon as they're in.", ToastKind.Info);
        else
            Notify($"Speech models aren't installed ({missing.Count} missing) — press “Download models”.", ToastKind.Warning);
        return false;
    }

    private bool CanDownloadModels() => !IsDownloadingModels && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanDownloadModels))]
    private async Task DownloadModels()
    {
        // This is set before the first await so CanDownloadModels reads false during the install.
        IsDownloadingModels = true;
        try
        {
            var progress = new Progress<string>(ReportProgress);
            await new ModelInstaller().InstallRequiredAsync(ModelsRoot, _settings, progress);
            // Presence is re-checked from disk instead of trusting that the install completed
            // every file.
            RefreshModelsPresence();
            if (ModelsMissing)
            {
                NotifyOutcome("Some models are still missing — check your connection and try Download models again.", ToastKind.Warning);
                return;
            }
            // Punctuation is fetched only after the required models succeed. Its failure
            // downgrades the result to a warning, because transcription can already start.
            if (_settings.UsePunctuation && !ModelInstaller.PunctuationModelPresent(ModelsRoot, _settings))
            {
                try
                {
                    await new ModelInstaller().InstallPunctuationAsync(ModelsRoot, _settings, progress);
                }
                catch (Exception punctuationError)
                {
                    NotifyOutcome("Speech models installed — you're ready to start. The punctuation model didn't download ("
                        + punctuationError.Message + ") — saving Settings retries it.", ToastKind.Warning);
                    return;
                }
            }
            NotifyOutcome("Speech models installed — you're ready to start.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            // Presence is refreshed after a failure too, since a partial install may have added
            // some models.
            RefreshModelsPresence();
            NotifyOutcome("Model download failed: " + ex.Message, ToastKind.Error);
        }
        finally
        {
            // This runs on every path, including the early returns, so the command never stays
            // disabled.
            IsDownloadingModels = false;
        }
    }
}
