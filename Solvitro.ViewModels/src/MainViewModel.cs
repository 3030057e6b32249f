using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvitro.Core.Audio;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Security;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;


namespace Solvitro.ViewModels;
/// <summary>
/// The dashboard: capture state, the status line, text size, side panels, window placement and the
/// guided tour's view of the meeting.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    private readonly string _appBaseDir;
    private readonly AppSettings _settings;
    private readonly SpeakerRegistry _registry;
    private readonly TranscriptStore _store;
    private readonly IAudioCapture _capture;
    private readonly IKeyProtector _keyProtector;
    private readonly IUiTimerFactory _uiTimers;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IClipboardService _clipboard;
    private readonly IThemeService _theme;
    private readonly IDialogService _dialogs;
    private readonly IShellService _shell;

    /// <summary>Speaks text aloud.</summary>
    private readonly ITextToSpeech _speech;

    /// <summary>Plays the session's own audio.</summary>
    private readonly IAudioPlayer _player;

    /// <summary>The current session's raw capture, held in memory.</summary>
    private List<AudioClip>? _sessionAudio;

    /// <summary>Writes the raw capture to disk as it arrives.</summary>
    private SessionAudioRecorder? _recorder;

    /// <summary>API key resolution.</summary>
    private readonly ApiKeyResolver _keys;

    /// <summary>Renames an untitled meeting from its transcript.</summary>
    private readonly SessionAutoTitler _autoTitler;

    /// <summary>Marks the meeting dirty.</summary>
    private readonly SessionDirtyTracker _dirtyTracker;
    private readonly IUiTimer _flushTimer;

    /// <summary>Owns the dedup, the speaker follow-ups, and the one lock the producer threads and
    /// the UI thread share. Created with capture, and dropped with it.</summary>
    private TranscriptionOrchestrator? _orchestrator;

    /// <summary>
    /// Voice enrollment records for this many seconds.
    /// </summary>
    private const int EnrollSeconds = 10;
    private readonly List<float> _enrollBuffer = new();
    private IUiTimer? _enrollTimer;
    private int _enrollSecondsLeft;

    private string? _sessionId;
    private string? _sessionName;
    private string? _sessionGist;
    private DateTimeOffset _sessionCreatedAt;
    private bool _sessionDirty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListeningSourceText))]
    private AudioInputDevice? selectedDevice;
    /// <summary>
    /// IsRunning gates downloading models and pausing, so both commands re-evaluate whenever it
    /// flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(CanEnroll))]
    [NotifyPropertyChangedFor(nameof(ShowsSetupCards))]
    [NotifyPropertyChangedFor(nameof(ShowsHome))]
    [NotifyPropertyChangedFor(nameof(ShowsAudioButton))]
    [NotifyPropertyChangedFor(nameof(ShowsTalkPacing))]
    [NotifyPropertyChangedFor(nameof(CaptureButtonText))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    [NotifyCanExecuteChangedFor(nameof(DownloadModelsCommand))]
    [NotifyCanExecuteChangedFor(nameof(TogglePauseCommand))]
    private bool isRunning;
    /// <summary>
    /// Warming up has no live session yet, so pausing must re-check its CanExecute as this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(ListeningDetailText))]
    [NotifyCanExecuteChangedFor(nameof(TogglePauseCommand))]
    private bool isWarmingUp;
    /// <summary>The capture mute, set and cleared inside <c>_audioGate</c>.</summary>
    private bool _dropFrames;
    /// <summary>How long the paused spans add up to — subtracted from wall time by
    /// <c>CaptureClock.Elapsed</c>.</summary>
    private TimeSpan _pausedTotal;
    /// <summary>When the current pause began, or <c>null</c> while live — folded into
    /// <c>_pausedTotal</c> on resume.</summary>
    private DateTimeOffset? _pausedSince;
    /// <summary>
    /// Whether the running capture is paused. Distinct from <see cref="IsRunning"/> (a live session exists)
    /// and <see cref="IsWarmingUp"/> (none exists yet).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    [NotifyPropertyChangedFor(nameof(CaptureStateText))]
    [NotifyPropertyChangedFor(nameof(PauseButtonText))]
    private bool isPaused;

    /// <summary>Serializes the audio thread against UI-thread writers.</summary>
    private readonly object _audioGate = new();

    /// <summary>Audio captured between toggling Capture on and the engines coming up.</summary>
    private PrerollBuffer? _preroll;

    /// <summary>
    /// _startGeneration is a counter for starts.
    /// </summary>
    private int _startGeneration;

    /// <summary>An in-app warning that does not go away on its own. Shown ahead of every other
    /// status line.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private string persistentWarning = string.Empty;

    /// <summary>A durable description of a model download in progress.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private string progressText = string.Empty;

    /// <summary>What the status line says while a meeting is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private string captureSummary = string.Empty;

    private readonly IUiTimer _captureClock;
    private DateTimeOffset _captureStartedAt;
    private DateTimeOffset _lastHeardAt;

    /// <summary>Elapsed capture time, formatted by <c>CaptureClock</c>.</summary>
    [ObservableProperty]
    private string captureElapsedText = string.Empty;

    /// <summary>True when capture has heard nothing for too long while not paused.</summary>
    [ObservableProperty]
    private bool isInputSilent;

    /// <summary>True while the standalone level-only monitor is running.</summary>
    [ObservableProperty]
    private bool isMonitoring;

    /// <summary>Whether the audio popover is open.</summary>
    [ObservableProperty]
    private bool isAudioMenuOpen;
    /// <summary>
    /// Enrolling counts against being idle, so capture and enrollment stay mutually exclusive in
    /// the UI.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool isEnrolling;

    [ObservableProperty]
    private string status = string.Empty;

    /// <summary>The engine's measured speed, shown while a live session runs.</summary>
    [ObservableProperty]
    private string diagnostics = string.Empty;

    /// <summary>The meter fill.</summary>
    [ObservableProperty]
    private double level;

    /// <summary>Whether the input is loud enough to be distorting.</summary>
    [ObservableProperty]
    private bool isClipping;

    /// <summary>
    /// Gain settings are persisted when the audio popover closes or on dispose, not on every
    /// change.
    /// </summary>
    [ObservableProperty]
    private bool normalizeGain;
    [ObservableProperty]
    private double inputGain = 1.0;

    /// <summary>True when the capture source is device audio rather than a microphone.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMicPicker))]
    [NotifyPropertyChangedFor(nameof(ShowDeviceNote))]
    [NotifyPropertyChangedFor(nameof(UseMicSource))]
    [NotifyPropertyChangedFor(nameof(UseDeviceSource))]
    [NotifyPropertyChangedFor(nameof(ListeningSourceText))]
    private bool useDeviceAudio;

    [ObservableProperty]
    private string enrollmentStatus = string.Empty;

    /// <summary>Whether a voice profile is stored on disk — drives the "Voice saved" indicator.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsVoiceCard))]
    [NotifyPropertyChangedFor(nameof(ShowsSetupCards))]
    private bool hasVoiceProfile;

    [ObservableProperty]
    private bool isPinned;

    [ObservableProperty]
    private ThemeMode themeMode;

    [ObservableProperty]
    private bool isHighContrast;

    /// <summary>The reading-text scale.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LargerTextCommand))]
    [NotifyCanExecuteChangedFor(nameof(SmallerTextCommand))]
    private double textScale = ReadingScale.Default;

    private Toast? _textSizeToast;

    [ObservableProperty]
    private bool isStealth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSessionsRail))]
    private bool sessionsCollapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTranscriptRail))]
    private bool transcriptCollapsed = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsHome))]
    [NotifyPropertyChangedFor(nameof(ShowsAudioButton))]
    [NotifyPropertyChangedFor(nameof(ShowsSessionsRail))]
    [NotifyPropertyChangedFor(nameof(ShowsTranscriptRail))]
    [NotifyPropertyChangedFor(nameof(ShowsSessionTitle))]
    private bool isCompact;

    private bool _chromeAutoCollapsed;

    private bool _preRunSessionsCollapsed;

    /// <summary>The user's rail state going into compact.</summary>
    private bool _preCompactSessions;

    /// <summary>See <see cref="_preCompactSessions"/>.</summary>
    private bool _preCompactTranscript;

    /// <summary>The open meeting's list row, or null when the meeting is not in the list.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSessionTitle))]
    private SessionListItem? activeSession;

    private bool _tourRestoreDeviceAudio;
    private string? _practiceSessionId;

    /// <summary>The header's session-title control is visible whenever a meeting row is open and the
    /// window is not compact.</summary>
    public bool ShowsSessionTitle => ActiveSession is not null && !IsCompact;

    /// <summary>Tracks the open meeting's list row by id.</summary>
    private void SyncActiveSession() =>
        ActiveSession = string.IsNullOrEmpty(_sessionId)
            ? null
            : Sessions.Items.FirstOrDefault(s => s.Id == _sessionId);

    /// <summary>The guided tour.</summary>
    public GuidedTourViewModel Tour { get; }

    /// <summary>The guided tour is offered until it is done — unless the models aren't here yet, or
    /// the tour is already running.</summary>
    public bool ShowsTourOffer => !_settings.GuidedTourDone && !ModelsMissing && !(Tour?.IsActive ?? false);

    [RelayCommand]
    private void DeclineTour() => ((IGuidedTourHost)this).MarkTourDone();

    DateTimeOffset IGuidedTourHost.Now => DateTimeOffset.Now;
    bool IGuidedTourHost.IsTrainingVoice => IsEnrolling;
    string IGuidedTourHost.VoiceTrainingStatus => EnrollmentStatus;
    void IGuidedTourHost.StartVoiceTraining() => StartEnrollment();
    bool IGuidedTourHost.IsCapturing => IsRunning;
    bool IGuidedTourHost.PracticeUsesDeviceAudio => UseDeviceAudio;

    /// <summary>Switches the practice meeting's capture to device audio — only while the practice
    /// session is the open one.</summary>
    void IGuidedTourHost.SwitchPracticeToDeviceAudio()
    {
        // Nothing happens unless the practice meeting is the open one, so the tour never restarts
        // the capture of a real meeting.
        if (_practiceSessionId == null || _practiceSessionId != _sessionId) return;
        // A running capture is stopped before the source flips. The new source only takes effect
        // when StartCaptureAsync runs again.
        if (IsRunning) StopCapture();
        UseDeviceAudio = true;
        // The returned task is not awaited, so this call returns before capture is up.
        StartCaptureAsync();
    }

    bool IGuidedTourHost.HasAssistant => HasApiKey;
    bool IGuidedTourHost.IsAssistantBusy => Llm.IsBusy;
    string IGuidedTourHost.AssistantAnswer => Llm.ResponseText;

    /// <summary>The window's shortcut-cheat-sheet overlay.</summary>
    [ObservableProperty]
    private bool isShortcutsOpen;


    /// <summary>The current mode.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Profile))]
    [NotifyPropertyChangedFor(nameof(ShowsAnswerPanel))]
    [NotifyPropertyChangedFor(nameof(ShowsNotesPanel))]
    [NotifyPropertyChangedFor(nameof(ShowsSpeakerUi))]
    [NotifyPropertyChangedFor(nameof(ShowsTalkPacing))]
    [NotifyPropertyChangedFor(nameof(ShowsSpeakerChips))]
    [NotifyPropertyChangedFor(nameof(ShowsExplainTerm))]
    [NotifyPropertyChangedFor(nameof(ShowsVoiceCard))]
    [NotifyPropertyChangedFor(nameof(ShowsSetupCards))]
    private AppMode currentMode = AppMode.Interview;

    /// <summary>Where the assistant runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEverythingLocal))]
    [NotifyPropertyChangedFor(nameof(PlacementText))]
    [NotifyPropertyChangedFor(nameof(PlacementDetail))]
    private AssistantPlacement assistantPlacement;

    /// <summary>Whether an assistant API key is configured.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsApiKeyCard))]
    [NotifyPropertyChangedFor(nameof(ShowsSetupCards))]
    private bool hasApiKey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsHome))]
    [NotifyPropertyChangedFor(nameof(ShowsAudioButton))]
    private bool isHomeVisible;

    /// <summary>The home screen's greeting.</summary>
    [ObservableProperty]
    private string homeGreetingText = string.Empty;

    [ObservableProperty]
    private string homeDateText = string.Empty;

    [ObservableProperty]
    private string homeWeekText = string.Empty;

    [ObservableProperty]
    private bool hasHomeWeek;

    /// <summary>How many recent sessions the home screen lists.</summary>
    private const int HomeRecentsCount = 8;

    /// <summary>Whether one or more speech models are absent.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSetupCards))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    [NotifyPropertyChangedFor(nameof(ShowsTourOffer))]
    private bool modelsMissing;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadModelsCommand))]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private bool isDownloadingModels;

    private bool _flushFailing;

    public TranscriptViewModel Transcript { get; }
    public SpeakersViewModel Speakers { get; }
    public LlmPanelViewModel Llm { get; }
    public NotesViewModel Notes { get; }
    public SessionsViewModel Sessions { get; }
    public ObservableCollection<AudioInputDevice> Devices { get; } = new();

    /// <summary>True while capture is running and not paused.</summary>
    public bool IsLive => IsRunning && !IsPaused;

    /// <summary>The listening pill's state word — "Listening" while capture is running and not
    /// paused, "Paused" while it is.</summary>
    public string CaptureStateText => IsPaused ? "Paused" : "Listening";

    /// <summary>Flip the capture mute. Shared by the pill's Pause/Resume button and
    /// Ctrl+Shift+Space.</summary>
    [RelayCommand(CanExecute = nameof(CanTogglePause))]
    private void TogglePause()
    {
        // This is one toggle, so the button and the shortcut can never disagree about which way
        // they flip.
        if (IsPaused) ResumeCapture(); else PauseCapture();
    }

    /// <summary>
    /// Pause cannot be used during warm-up. Frames arriving then go to the preroll to be
    /// transcribed later.
    /// </summary>
    private bool CanTogglePause() => IsRunning && !IsWarmingUp;

    /// <summary>The pause verb's pill label — "Pause" while live, "Resume" while paused.</summary>
    public string PauseButtonText => IsPaused ? "Resume" : "Pause";

    private void PauseCapture()
    {
        // The mute is set under _audioGate before anything else, so no frame that arrives after
        // this point reaches the transcript or the session audio.
        lock (_audioGate) _dropFrames = true;
        // The start time must be set before IsPaused changes, because observers of IsPaused and
        // the formatting below read the elapsed clock with this span open.
        _pausedSince = DateTimeOffset.Now;
        IsPaused = true;
        // Paused is not silent: clear the meters immediately, rather than waiting for the next
        // capture callback that will now never come.
        Level = 0d;
        IsClipping = false;
        IsInputSilent = false;
        // The clock timer may not tick again before the pill redraws. Freezing the text here shows
        // the exact moment of the pause, since Elapsed stops counting while _pausedSince is set.
        CaptureElapsedText = CaptureClock.Format(
            CaptureClock.Elapsed(DateTimeOffset.Now, _captureStartedAt, _pausedTotal, _pausedSince));
        Notify("Paused — nothing is transcribed or kept until you resume.", ToastKind.Info);
    }

    private void ResumeCapture()
    {
        var now = DateTimeOffset.Now;
        // Folding the open span into _pausedTotal before clearing _pausedSince keeps
        // CaptureClock.Elapsed from losing it. Paused 10:00:00 and resumed 10:00:30 adds 30
        // seconds, so elapsed skips that half minute.
        if (_pausedSince is { } since) _pausedTotal += now - since;
        _pausedSince = null;
        // The silence check must measure against right now, not against whenever something was
        // last heard before the pause.
        _lastHeardAt = now;
        // The mute is cleared only after the clock and silence fields are reset, so the first
        // frame after resume finds them already current. It is written under _audioGate because
        // the audio thread reads it there.
        lock (_audioGate) _dropFrames = false;
        IsPaused = false;
        Notify("Recording again.", ToastKind.Info);
    }

    /// <summary>A new capture is never born paused, and a stopped meeting's pause span is not
    /// carried into the next one's clock.</summary>
    private void ResetPause()
    {
        // Clearing the mute under the gate means a stale pause from the last meeting can never
        // drop frames of the next one.
        lock (_audioGate) _dropFrames = false;
        _pausedSince = null;
        // Without this reset, a new capture would start its clock short by every span paused in
        // the previous meeting.
        _pausedTotal = TimeSpan.Zero;
        IsPaused = false;
    }

    public string CaptureButtonText => IsRunning ? "Stop" : "Start";

    /// <summary>
    /// Secondary detail text for the idle/no-conversation state.
    /// Kept separate from StatusLine so warming-up state does not
    /// override the main status message.
    /// </summary>
    public string ListeningDetailText => IsWarmingUp
        ? "Getting the speech models ready — anything said now is kept and transcribed in a moment."
        : "Speech will appear here as people talk.";

    /// <summary>The transient-message queue.</summary>
    public ToastQueue Toasts { get; }

    /// <summary>
    /// What the status row says right now: a persistent warning wins, then
    /// an in-flight download's progress, then warming up, then paused,
    /// then the running summary while a meeting is live, then the missing
    /// models notice while idle and not downloading, then empty.
    /// </summary>
    public string StatusLine
    {
        get
        {
            // The checks run in priority order, and the first one that is not empty wins. Paused
            // comes before running because IsRunning stays true through a pause.
            if (!string.IsNullOrEmpty(PersistentWarning)) return PersistentWarning;
            if (!string.IsNullOrEmpty(ProgressText)) return ProgressText;
            if (IsWarmingUp) return "Warming up speech models…";
            if (IsPaused) return "Paused — nothing is transcribed or kept until you resume (Ctrl+Shift+Space).";
            if (IsRunning) return CaptureSummary;
            // While a download is running, its own progress text shows above, so this notice
            // appears only when nothing is fetching.
            return ModelsMissing && !IsDownloadingModels
                ? "Speech models aren't installed yet — Download models to start."
                : string.Empty;
        }
    }

    /// <summary>Posts a message: Status is set first, then the <see cref="Toast"/> is shown.</summary>
    public void Notify(string text, ToastKind kind = ToastKind.Info, string? actionLabel = null,
        Action? action = null, bool sticky = false)
    {
        // Status is written before the toast is shown, so anything that reacts to the toast
        // already sees the same text in Status.
        Status = text;
        Toasts.Show(text, kind, actionLabel, action, sticky);
    }

    /// <summary>Sets the status and the durable download description in one call.</summary>
    private void ReportProgress(string message)
    {
        // Status changes with each report, but ProgressText lasts until EndProgress. That is what
        // lets the progress stay in the StatusLine while other messages pass through Status.
        Status = message;
        ProgressText = message;
    }

    /// <summary>Clears the durable download description.</summary>
    private void EndProgress() => ProgressText = string.Empty;

    /// <summary>Posts a terminal outcome, clearing any download description first.</summary>
    private void NotifyOutcome(string message, ToastKind kind)
    {
        // The download text is cleared first. Otherwise the StatusLine would keep showing the old
        // progress above the outcome, since ProgressText outranks everything but a warning.
        EndProgress();
        Notify(message, kind);
    }

    /// <summary>Either "Microphone — name", or "Device audio — whatever this PC is playing" when
    /// device audio is on.</summary>
    public string ListeningSourceText => UseDeviceAudio
        ? "Device audio — whatever this PC is playing"
        : "Microphone — " + (SelectedDevice?.Name ?? "system default");

    /// <summary>Any incoming frame counts as "heard", regardless of its level.</summary>
    private void MarkHeard()
    {
        _lastHeardAt = DateTimeOffset.Now;
        // The check before writing avoids raising a change notification on every frame while the
        // flag is already false.
        if (IsInputSilent) IsInputSilent = false;
    }

    /// <summary>The elapsed clock, minus every paused span, and the silence check, which never
    /// reports while paused.</summary>
    private void OnCaptureClockTick()
    {
        var now = DateTimeOffset.Now;
        CaptureElapsedText = CaptureClock.Format(
            CaptureClock.Elapsed(now, _captureStartedAt, _pausedTotal, _pausedSince));
        // Paused always counts as not silent, so the warning cannot fire just because frames are
        // being dropped on purpose.
        IsInputSilent = !IsPaused && CaptureClock.IsSilent(now, _lastHeardAt);
    }

    /// <summary>
    /// This setter and the next one act only on true, so the pair of radio buttons never writes a
    /// value when one of them is cleared.
    /// </summary>
    public bool UseMicSource { get => !UseDeviceAudio; set { if (value) UseDeviceAudio = false; } }
    public bool UseDeviceSource { get => UseDeviceAudio; set { if (value) UseDeviceAudio = true; } }

    /// <summary>Text size commands, enabled by range.</summary>
    [RelayCommand(CanExecute = nameof(CanEnlargeText))]
    private void LargerText() => TextScale = ReadingScale.Larger(TextScale);

    [RelayCommand(CanExecute = nameof(CanShrinkText))]
    private void SmallerText() => TextScale = ReadingScale.Smaller(TextScale);

    [RelayCommand]
    private void ResetTextSize() => TextScale = ReadingScale.Default;

    /// <summary>
    /// These follow ReadingScale's limits. The commands are re-queried whenever TextScale changes,
    /// through the attributes on textScale.
    /// </summary>
    private bool CanEnlargeText() => !ReadingScale.IsLargest(TextScale);
    private bool CanShrinkText() => !ReadingScale.IsSmallest(TextScale);

    private bool _homeAutoCollapsedSessions;

    private bool _applyingHomeChrome;

    /// <summary>Whether each rail is shown: when it is collapsed and the window is not compact.</summary>
    public bool ShowsSessionsRail => SessionsCollapsed && !IsCompact;
    public bool ShowsTranscriptRail => TranscriptCollapsed && !IsCompact;

    /// <summary>
    /// The main window placement saved at close, handed to the shell for restore at launch.
    /// </summary>
    public WindowPlacement? SavedWindowPlacement => _settings.MainWindowPlacement;

    /// <summary>
    /// This only updates the in-memory settings. Saving them to disk is done elsewhere.
    /// </summary>
    public void RememberWindowPlacement(WindowPlacement placement) => _settings.MainWindowPlacement = placement;

    /// <summary>Whether the floating pill is used when minimized, and its remembered placement.</summary>
    public bool FloatPillWhenMinimized => _settings.FloatPillWhenMinimized;
    public WindowPlacement? SavedPillPlacement => _settings.PillPlacement;

    public void RememberPillPlacement(WindowPlacement placement) => _settings.PillPlacement = placement;

    /// <summary>
    /// Asks the shell to hand the main window over to the floating pill.
    /// </summary>
    public event Action? FloatPillRequested;
}
