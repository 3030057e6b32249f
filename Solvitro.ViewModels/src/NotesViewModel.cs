using System.Diagnostics;
using System.Text;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

/// <summary>
/// Owns the AI-maintained meeting notes: the ~5s auto-trigger loop, manual refresh/rebuild, cancel,
/// copy-as-markdown, failure backoff, and the notes delta. The watermark bookkeeping lives next to
/// <see cref="TranscriptStore.AiNotes"/>. Statuses go through <see cref="StatusReporter"/>.
/// </summary>
public sealed partial class NotesViewModel : ObservableObject
{
    private const int MinNotesMaxTokens = 8192;

    /// <summary>
    /// Consecutive failures after which the auto-notes loop pauses itself; a configuration error pauses it at once.
    /// </summary>
    private const int MaxConsecutiveFailures = 3;

    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UserNotesDebounce = TimeSpan.FromMilliseconds(400);
    private readonly TranscriptStore _store;
    private readonly SpeakerRegistry _registry;
    private readonly AppSettings _settings;
    private readonly Func<ILlmService> _llmFactory;
    private readonly IClipboardService _clipboard;
    private readonly IUiTimer _autoTimer;
    private readonly IUiTimer _userNotesTimer;
    private CancellationTokenSource? _cts;
    private DateTime? _pendingSinceUtc;

    /// <summary>
    /// The largest prefix of the transcript the accumulated notes genuinely cover. Owned here, next to the delta
    /// bookkeeping it serves — the document must not carry model-invented positions.
    /// </summary>
    private NotesWatermark _watermark = NotesWatermark.Empty;

    private AppMode _mode;
    private bool _captureRunning;
    private DateTime _lastUpdateUtc = DateTime.UtcNow;
    private int _consecutiveFailures;
    private bool _syncingUserNotes;
    private string _lastUpdatedStamp = string.Empty;

    /// <summary>Anchor set incorporated into the expansions we currently hold.</summary>
    private string _committedAnchors = string.Empty;

    /// <summary>Most recent anchor set observed in the user text, whether or not it has been committed yet.</summary>
    private string _lastSeenAnchors = string.Empty;

    /// <summary>When <see cref="_lastSeenAnchors"/> last changed — debounces the expansion trigger.</summary>
    private DateTime _anchorsChangedUtc = DateTime.UtcNow;

    /// <summary>Reports a page-level status line (empty clears), e.g. "Updating notes…" / "Notes updated.".</summary>
    public Action<string>? StatusReporter { get; set; }

    /// <summary>Interrupts the page with a transient toast.</summary>
    public Action<string, ToastKind>? Notifier { get; set; }

    /// <summary>Raised whenever a notes update commits a new body.</summary>
    public Action? NotesCommitted { get; set; }

    public NotesViewModel(TranscriptStore store, SpeakerRegistry registry, AppSettings settings,
        Func<ILlmService> llmFactory, IUiTimerFactory timers, IClipboardService clipboard)
    {
        _store = store;
        _registry = registry;
        _settings = settings;
        _llmFactory = llmFactory;
        _clipboard = clipboard;

        // Notes are meant to survive a restart: the store seeds the persisted document.
        _notesText = store.Notes;

        // The user's own draft is restorable the same way.
        _userNotesText = store.UserNotes;

        // The switch shows the saved preference; it is mode-gated at runtime.
        _autoNotes = settings.AutoNotes;

        // Follow clear/replace on the store.
        _store.NotesChanged += (_, _) => NotesText = _store.Notes;

        // Both timers are created here but started only by UpdateTimerState and the user-notes
        // debounce.
        _autoTimer = timers.Create(TickInterval);
        _autoTimer.Tick += TickAutoNotes;
        _userNotesTimer = timers.Create(UserNotesDebounce);
        _userNotesTimer.Tick += () =>
        {
            _userNotesTimer.Stop();
            _store.UserNotes = UserNotesText;
        };
    }

    public AppMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            UpdateTimerState();
            OnPropertyChanged(nameof(ShowsAutoNotes));
            OnPropertyChanged(nameof(ShowsAutoNotesToggle));
            OnPropertyChanged(nameof(UpdateActionText));
            OnPropertyChanged(nameof(EmptyHint));
        }
    }

    // Living notes are a per-mode feature; modes without them show no auto-notes switch.
    public bool ShowsAutoNotes => Profile.UsesLivingNotes;

    public string UpdateActionText =>
        Profile.PrimaryAction == ModePrimaryAction.UpdateNotes
            ? Profile.NotesActionLabel + "  (Ctrl+Enter)"
            : Profile.NotesActionLabel;

    public string EmptyHint => Profile.NotesEmptyHint;

    /// <summary>
    /// True while a capture is running for this ViewModel; gates the auto-notes loop.
    /// </summary>
    public bool CaptureRunning
    {
        get => _captureRunning;
        set
        {
            _captureRunning = value;
            UpdateTimerState();
            OnPropertyChanged(nameof(UpdateIsPrimary));
            OnPropertyChanged(nameof(ShowsAutoNotesToggle));
        }
    }

    /// <summary>The update action is primary while capturing or before any notes exist.</summary>
    public bool UpdateIsPrimary => _captureRunning || string.IsNullOrWhiteSpace(NotesText);

    public bool ShowsAutoNotesToggle => ShowsAutoNotes && (_captureRunning || string.IsNullOrWhiteSpace(NotesText));

    /// <summary>Drives the column's transcript↔notes split pane and label.</summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(NotesText);

    private ModeProfile Profile => ModeProfile.For(_mode);

    /// <summary>Whether the current mode runs living notes.</summary>
    private bool ModeActive => Profile.UsesLivingNotes;

    /// <summary>
    /// The auto-update loop is ON (switch) AND the current mode runs living notes AND a transcript is actually
    /// streaming. The switch alone MUST NOT start timers in modes that produce no document, and a finished
    /// transcript MUST NOT keep the model loop warm.
    /// </summary>
    private void UpdateTimerState()
    {
        var enabled = AutoNotes && ModeActive && _captureRunning;

        // Never restart an already-running loop: resetting the cadence on a repeated call would push the next
        // update out by a full interval.
        if (enabled == _autoTimer.IsEnabled) return;
        if (enabled)
        {
            _lastUpdateUtc = DateTime.UtcNow;
            _pendingSinceUtc = null;
            _consecutiveFailures = 0;
            _autoTimer.Start();
        }
        else
        {
            _autoTimer.Stop();
        }
    }

    private void TickAutoNotes()
    {
        if (IsBusy || _store.Segments.Count == 0) return;
        // The debounced draft is flushed first so the anchors parsed from _store.UserNotes match
        // what the user has typed.
        FlushUserNotes();
        var delta = BuildDelta();
        var anchorsChanged = ObserveAnchors(out var anchors);
        var hasWork = !delta.IsEmpty || anchorsChanged;

        // Fresh anchors wait for the same cadence as new speech; they do not run on their own poll.
        if (!hasWork)
        {
            // Nothing pending: close the eligibility window.
            _pendingSinceUtc = null;
            return;
        }

        // Eligibility window opens at the first change and is never reset by accumulation.
        if (!delta.IsEmpty) _pendingSinceUtc ??= DateTime.UtcNow;
        var now = DateTime.UtcNow;
        var opts = NotesCadenceOptions.Default;
        var bodyDue = NotesCadence.ShouldUpdate(
            delta.NewSegments, delta.NewChars,
            now - _lastUpdateUtc, now - (_pendingSinceUtc ?? now), opts);
        var expansionDue = NotesCadence.ShouldExpandAnchors(anchorsChanged, now - _anchorsChangedUtc, now - _lastUpdateUtc, opts);
        if (!bodyDue && !expansionDue) return;

        // This is fire-and-forget. RunAsync handles its own exceptions, and IsBusy (checked at the
        // top of each tick) keeps a second auto run from starting while one is in flight.
        _ = RunAsync(delta, forceFullRebuild: false, expandWholeTranscript: anchorsChanged, streamToUi: false);
    }

    /// <summary>
    /// Called when capture stops: drains a pending body delta and a pending anchor expansion right away
    /// rather than leaving them for a later start.
    /// </summary>
    public void RunPendingUpdate()
    {
        if (!AutoNotes || !ModeActive || IsBusy || _store.Segments.Count == 0) return;
        FlushUserNotes();
        var delta = BuildDelta();
        var anchorsChanged = ObserveAnchors(out var anchors);
        if (delta.IsEmpty)
        {
            // No body delta — still flush a changed anchor edit.
            if (!anchorsChanged || !anchors.Any(a => a.IsExpandable)) return;
        }
        _ = RunAsync(delta, forceFullRebuild: false, expandWholeTranscript: anchorsChanged, streamToUi: false);
    }

    /// <summary>Session changed (Clear / restore / mode switch / reconnect): forget in-flight work, adopt the new store's notes.</summary>
    public void OnSessionChanged()
    {
        CancelRefresh();
        _userNotesTimer.Stop();
        // A restored session with AI notes is treated as fully covered, so only speech after this
        // point becomes delta. With no AI notes, the empty watermark makes the next run a full
        // build.
        _watermark = string.IsNullOrWhiteSpace(_store.AiNotes)
            ? NotesWatermark.Empty
            : NotesWatermark.AtEnd(_store.Segments);
        var restoredAnchors = NotesAnchorParser.Parse(_store.UserNotes);
        _lastSeenAnchors = NotesExpansions.Signature(restoredAnchors);
        // Restored anchors count as committed only if expansions were persisted with them.
        // Otherwise they stay pending and get expanded on the next eligible pass.
        _committedAnchors = _store.Expansions.Count > 0 ? _lastSeenAnchors : string.Empty;
        _lastUpdateUtc = DateTime.UtcNow;
        _anchorsChangedUtc = DateTime.UtcNow;
        _pendingSinceUtc = null;
        _consecutiveFailures = 0;
        _lastUpdatedStamp = string.Empty;
        LastUpdatedText = string.Empty;   // never carries over to another session's notes
        StatusMessage = string.Empty;
        // Adopt the new session's notes without restarting the user-notes debounce.
        NotesText = _store.Notes;
        // The guard suppresses OnUserNotesTextChanged, so adopting stored text doesn't write the
        // same value back to the store after the debounce.
        _syncingUserNotes = true;
        UserNotesText = _store.UserNotes;
        _syncingUserNotes = false;
    }

    private NotesDelta BuildDelta() =>
        NotesDeltaBuilder.Build(_store.Segments, _registry.Speakers, _watermark, Cites);

    // ---- Meeting notes: living notes + per-anchor expansions ----

    /// <summary>
    /// Snapshot the user's TEXT anchors and detect growth, WITHOUT committing (the body worker may adopt nothing
    /// while busy, but the eligibility window must keep counting).
    /// </summary>
    private bool ObserveAnchors(out IReadOnlyList<NotesAnchor> anchors)
    {
        anchors = NotesAnchorParser.Parse(_store.UserNotes);
        var sig = NotesExpansions.Signature(anchors);
        if (sig != _lastSeenAnchors)
        {
            _lastSeenAnchors = sig;
            _anchorsChangedUtc = DateTime.UtcNow;
        }
        // No anchors: nothing to expand, reset the committed set.
        if (sig.Length == 0) { _committedAnchors = sig; return false; }
        return sig != _committedAnchors;
    }

    /// <summary>Only the first observation and a reconnect earn a whole-transcript pass. Ordinary new
    /// speech NEVER forces a rebuild from Segments[0].</summary>
    private bool NeedsFullBuild(NotesDelta delta) =>
        string.IsNullOrWhiteSpace(_store.AiNotes) || delta.IsResync;

    private bool CanRefresh() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshNotes()
    {
        FlushUserNotes();
        if (_store.Segments.Count == 0) { StatusMessage = "Nothing to summarize yet — start capturing first."; return Task.CompletedTask; }
        var delta = BuildDelta();
        var anchorsChanged = ObserveAnchors(out var anchors);
        var anchorPending = anchors.Any(a => a.IsExpandable);
        // Nothing new and no pending anchor edit: say so instead of re-running.
        if (!NeedsFullBuild(delta) && delta.IsEmpty && !(anchorPending && anchorsChanged))
        {
            Notifier?.Invoke("Notes are already up to date.", ToastKind.Info);
            return Task.CompletedTask;
        }
        return RunAsync(delta, forceFullRebuild: false, expandWholeTranscript: anchorsChanged, streamToUi: true);
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RebuildNotes()
    {
        FlushUserNotes();
        if (_store.Segments.Count == 0) { StatusMessage = "Nothing to summarize yet — start capturing first."; return Task.CompletedTask; }
        // The explicit identity refresh: restructure the body AND refresh every expandable anchor.
        return RunAsync(BuildDelta(), forceFullRebuild: true, expandWholeTranscript: true, streamToUi: true);
    }

    /// <summary>Cancels an in-flight notes update; the draft reverts to the committed document.</summary>
    public void CancelRefresh() => _cts?.Cancel();

    /// <summary>Cancels the in-flight notes update.</summary>
    [RelayCommand]
    private void Cancel() => CancelRefresh();

    [RelayCommand(CanExecute = nameof(CanCopyNotes))]
    private async Task CopyNotes()
    {
        FlushUserNotes();
        if (string.IsNullOrEmpty(NotesText)) return;
        var error = await _clipboard.TrySetMarkdownAsync(NotesText);
        if (error is not null) StatusMessage = $"Couldn't copy — clipboard is in use ({error})";
        else Notifier?.Invoke("Notes copied — paste into an email or doc and the formatting comes with them.", ToastKind.Success);
    }

    private bool CanCopyNotes() => !string.IsNullOrWhiteSpace(NotesText);

    private bool Cites => DefaultPrompts.Named(_settings.PromptTemplates, Profile.NotesUpdateTemplateName).Cites;

    /// <summary>
    /// Commits the body and all detail panels as one store replacement. Overlap between a watermark response
    /// and a new delta is accepted.
    /// </summary>
    private async Task RunAsync(NotesDelta delta, bool forceFullRebuild, bool expandWholeTranscript, bool streamToUi)
    {
        // A forced or implied full rebuild rebuilds the delta from NotesWatermark.Empty so the
        // body prompt sees the whole transcript. On success the watermark then moves to the end of
        // what that delta covered.
        var fullRebuild = forceFullRebuild || NeedsFullBuild(delta);
        if (fullRebuild)
            delta = NotesDeltaBuilder.Build(_store.Segments, _registry.Speakers, NotesWatermark.Empty, Cites);

        var anchors = NotesAnchorParser.Parse(_store.UserNotes);
        var anchorsPending = anchors.Any(a => a.IsExpandable);
        var doBody = !delta.IsEmpty;

        // A whole-transcript pass re-expands every expandable anchor. Otherwise only a genuine transcript
        // delta earns another per-anchor pass.
        var wholePass = expandWholeTranscript || fullRebuild;
        var doDetail = anchorsPending && (wholePass || !delta.IsEmpty);
        if (!doBody && !doDetail) return;

        var detailTranscript = delta.Text;
        // An anchor-driven whole pass that is not a rebuild still gets the body delta only for the
        // body stream. The detail stream gets a separate whole-transcript text, so anchors are
        // expanded against everything said so far.
        if (doDetail && wholePass && !fullRebuild)
            detailTranscript = NotesDeltaBuilder.Build(
                _store.Segments, _registry.Speakers, NotesWatermark.Empty, Cites).Text;

        var priorBody = _store.AiNotes;
        // A rebuild starts the detail from empty so every anchor is regenerated. Otherwise a copy
        // of the stored expansions is taken before the run, so later store changes don't alter
        // what is sent as prior detail.
        var priorDetail = fullRebuild ? NotesExpansions.Empty() : new(_store.Expansions);

        // Starting a new run cancels any earlier one still in flight. That run's finally block
        // then sees _cts no longer matches its own source, so it leaves IsBusy, LastUpdatedText
        // and _cts alone and only disposes its source.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;
        try
        {
            IsBusy = true;
            StatusMessage = string.Empty;
            LastUpdatedText = fullRebuild ? "Rebuilding…" : "Updating…";   // shown on the button while in flight
            if (streamToUi) StatusReporter?.Invoke(fullRebuild ? "Rebuilding notes…" : "Updating notes…");

            ILlmService llm, detailLlm;
            try
            {
                llm = _llmFactory();
                // The detail stream gets its own service instance only when it will run. Otherwise
                // the body instance is reused, and a throwing factory is classed as a
                // configuration failure, which pauses auto notes at once.
                detailLlm = doDetail ? _llmFactory() : llm;
            }
            catch (Exception ex)
            {
                StatusMessage = ex.Message; NoteFailure(configuration: true);
                if (streamToUi) StatusReporter?.Invoke(string.Empty);
                return;
            }

            var bodyFinish = LlmFinishReason.Other;
            var bodyRequest = BodyRequest(fullRebuild, delta.Text, priorBody) with { OnFinished = r => bodyFinish = r };
            var bodyTask = doBody
                ? StreamBodyAsync(llm, bodyRequest, streamToUi, token)
                : Task.FromResult(string.Empty);
            var detailTask = doDetail
                ? CollectAsync(detailLlm, DetailRequest(anchors, priorDetail, detailTranscript), token)
                : Task.FromResult(string.Empty);

            // Wait for both streams but don't let one's failure throw out of the other.
            try { await Task.WhenAll(bodyTask, detailTask); } catch { }

            // After a cancel nothing is committed. The draft is reverted to the store, and the
            // finally block still restores busy state for the current run.
            if (token.IsCancellationRequested) { NotesText = _store.Notes; if (streamToUi) StatusReporter?.Invoke(string.Empty); return; }

            string? bodyText = bodyTask.Status == TaskStatus.RanToCompletion ? bodyTask.Result : null;
            string? detailText = detailTask.Status == TaskStatus.RanToCompletion ? detailTask.Result : null;
            var bodyErr = bodyTask.Exception?.GetBaseException();
            var detailErr = detailTask.Exception?.GetBaseException();

            string? problem = null;
            var configurationError = false;
            var adoptBody = priorBody;
            var adoptedBody = false;
            if (doBody)
            {
                // A body that failed, came back empty, or stopped on the token limit leaves
                // adoptBody as priorBody. A detail-only commit then rewrites the same body text
                // instead of dropping it.
                if (bodyText is null)
                { problem = "Error: " + (bodyErr?.Message ?? "the notes update did not complete."); configurationError |= bodyErr is not null && LlmFailure.IsConfiguration(bodyErr); }
                else if (bodyText.Length == 0)
                    problem = "The model returned no notes text; document left unchanged.";
                else if (bodyFinish == LlmFinishReason.Truncated)
                    // A truncated note must never become the document: the deltas are forward-only, so a clipped
                    // section would be orphaned until the next full rebuild. Drop it and say why.
                    problem = "The notes update hit the output-token limit and was NOT saved — raise Max tokens in Settings.";
                else { adoptBody = bodyText; adoptedBody = true; }
            }

            var adoptedExpansions = priorDetail;
            var adoptedDetail = false;
            if (doDetail)
            {
                if (detailText is null)
                {
                    // ??= keeps the body's problem message when both streams fail, since the body
                    // error is the one shown.
                    problem ??= "Detail update failed: " + (detailErr?.Message ?? "it did not complete.");
                    configurationError |= detailErr is not null && LlmFailure.IsConfiguration(detailErr);
                    // A failed detail pass takes the store's expansions as they are now rather
                    // than priorDetail. On a rebuild priorDetail is empty and would otherwise wipe
                    // committed detail.
                    adoptedExpansions = new(_store.Expansions);   // keep the committed detail; a pending edit stays pending
                }
                else
                {
                    var parsed = NotesExpansions.Parse(detailText, anchors);
                    // An empty parse never wipes existing detail: it keeps priorDetail, or, when none
                    // was sent (as on a rebuild), the store's committed expansions. It still counts
                    // as evaluated, so the anchor set is marked committed.
                    if (parsed.Count > 0)
                        adoptedExpansions = parsed;
                    else if (priorDetail.Count == 0)
                        adoptedExpansions = new(_store.Expansions);
                    adoptedDetail = true;
                }
            }

            if (adoptedBody || adoptedDetail)
            {
                _store.SetAiNotes(adoptBody, NotesExpansions.Prune(anchors, adoptedExpansions));
                NotesText = _store.Notes;
                // The watermark moves only when a body was adopted. A detail-only commit leaves
                // the same delta pending for the next body run.
                if (adoptedBody) { _watermark = delta.Watermark; _pendingSinceUtc = null; }
                // Only the anchors this pass actually evaluated are settled — an uncommitted edit keeps its debounce
                // and remains regenerable after a crash.
                if (adoptedDetail) _committedAnchors = NotesExpansions.Signature(anchors);
                _lastUpdatedStamp = $"Updated {DateTime.Now:h:mm tt}";
                if (adoptedBody) NotesCommitted?.Invoke();
            }

            // A partial success still commits whatever succeeded above, but it counts as a failure
            // toward the auto-notes pause.
            if (problem is not null)
            {
                StatusMessage = problem;
                NotesText = _store.Notes;   // revert any partial draft
                if (streamToUi) Notifier?.Invoke("Notes update failed — see the notes panel.", ToastKind.Error);
                NoteFailure(configurationError);
                return;
            }
            _consecutiveFailures = 0;
            if (streamToUi) Notifier?.Invoke("Notes updated.", ToastKind.Success);
        }
        catch (OperationCanceledException)
        {
            NotesText = _store.Notes;       // revert draft edits to committed notes
            if (streamToUi) StatusReporter?.Invoke(string.Empty);
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
            NotesText = _store.Notes;
            if (streamToUi) Notifier?.Invoke("Notes update failed: " + ex.Message, ToastKind.Error);
            NoteFailure(LlmFailure.IsConfiguration(ex));
        }
        finally
        {
            // The timer is reset on every outcome, including cancel and error, so the cadence
            // measures from the last attempt and a failing provider is not retried at once.
            _lastUpdateUtc = DateTime.UtcNow;   // back off after manual/failed runs
            // Only the newest run may clear the busy state and the in-flight label. An older run
            // that was superseded must not flip IsBusy off while its replacement is still
            // streaming.
            if (ReferenceEquals(_cts, cts)) { IsBusy = false; LastUpdatedText = _lastUpdatedStamp; _cts = null; }
            cts.Dispose();
        }
    }

    private LlmRequest BodyRequest(bool fullRebuild, string transcript, string priorBody) => new(
        ResolveTemplate(fullRebuild ? Profile.NotesTemplateName : Profile.NotesUpdateTemplateName), transcript)
    {
        Notes = fullRebuild ? null : priorBody, ExtraContext = _settings.ConversationContext,
        LowEffort = false, MaxTokens = Math.Max(_settings.LlmMaxTokens, MinNotesMaxTokens),
    };

    private LlmRequest DetailRequest(
        IReadOnlyList<NotesAnchor> anchors, IReadOnlyDictionary<string, List<string>> priorDetail, string transcript) => new(
        ResolveTemplate(Profile.NotesExpandTemplateName), transcript)
    {
        Anchors = NotesExpansions.Render(anchors, priorDetail), ExtraContext = _settings.ConversationContext,
        LowEffort = false, MaxTokens = Math.Max(_settings.LlmMaxTokens, MinNotesMaxTokens),
    };

    private async Task<string> StreamBodyAsync(ILlmService llm, LlmRequest request, bool streamToUi, CancellationToken token)
    {
        var sb = new StringBuilder();
        var sw = Stopwatch.StartNew();
        long lastPushMs = 0;
        await foreach (var chunk in llm.StreamAnswerAsync(request, token))
        {
            // Cancellation is checked per chunk as well, so a cancel that arrives mid-stream stops
            // appending even if the enumerator yields once more.
            if (token.IsCancellationRequested) break;
            sb.Append(chunk);
            // Streaming redraws are throttled to about one every 120 ms. Each redraw composes the
            // partial body with the stored user notes and expansions, so the page shows the
            // document shape while it streams.
            if (streamToUi && sw.ElapsedMilliseconds - lastPushMs >= 120)
            {
                NotesText = NotesComposer.Compose(_store.UserNotes, sb.ToString(), _store.Expansions);
                lastPushMs = sw.ElapsedMilliseconds;
            }
        }
        return sb.ToString();
    }

    private static async Task<string> CollectAsync(ILlmService llm, LlmRequest request, CancellationToken token)
    {
        var sb = new StringBuilder();
        // The detail text is only accumulated, never pushed to the UI, so it can continue off the
        // UI context.
        await foreach (var chunk in llm.StreamAnswerAsync(request, token).ConfigureAwait(false)) sb.Append(chunk);
        return sb.ToString();
    }

    /// <summary>
    /// Auto-notes is meant to be a hands-free background maintenance loop. If it keeps timing out or failing (e.g. the
    /// model is too slow / a customized prompt, or the provider is configured with an invalid API key), don't hammer the
    /// provider forever — disable it after a few consecutive failures and explain why. Manual Update is unaffected.
    /// </summary>
    private void NoteFailure(bool configuration = false)
    {
        // The counter grows even while auto notes is off, so a manual failure also counts toward
        // the pause threshold once auto notes is turned back on. Only a fully successful run
        // resets it.
        _consecutiveFailures++;
        if (!AutoNotes) return;
        // A configuration error pauses the loop at once; anything else only after repeated failures.
        if (!configuration && _consecutiveFailures < MaxConsecutiveFailures) return;
        AutoNotes = false;  // also persists via the setter
        Notifier?.Invoke(configuration
            ? "Automatic notes paused — the API key was rejected or missing. Fix it in Settings, then re-enable."
            : "Automatic notes paused after repeated errors. Fix the problem above, then re-enable it.",
            ToastKind.Warning);
    }

    private PromptTemplate ResolveTemplate(string name) =>
        _settings.PromptTemplates.FirstOrDefault(t => t.Name == name)
        ?? DefaultPrompts.All.First(t => t.Name == name);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyNotesCommand))]
    [NotifyPropertyChangedFor(nameof(NotesDisplay))]
    [NotifyPropertyChangedFor(nameof(UpdateIsPrimary))]
    [NotifyPropertyChangedFor(nameof(ShowsAutoNotesToggle))]
    [NotifyPropertyChangedFor(nameof(HasNotes))]
    private string _notesText = string.Empty;

    public string NotesDisplay =>
        Citations.Linkify(NotesText, _store.Segments);

    /// <summary>The user's in-progress working notes, restored across restart through <see cref="TranscriptStore.UserNotes"/>.</summary>
    [ObservableProperty]
    private string _userNotesText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshNotesCommand))]
    [NotifyCanExecuteChangedFor(nameof(RebuildNotesCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _lastUpdatedText = string.Empty;

    [ObservableProperty]
    private bool _autoNotes;

    partial void OnUserNotesTextChanged(string value)
    {
        if (_syncingUserNotes) return;

        // Persist after the user stops typing instead of on every keystroke.
        _userNotesTimer.Stop();
        _userNotesTimer.Start();
    }

    /// <summary>Commit the deferred user-notes draft before a document write needs the current text.</summary>
    public void FlushUserNotes()
    {
        // This does nothing when no debounce is pending, so nothing is written to the store when
        // the text is already persisted.
        if (!_userNotesTimer.IsEnabled) return;
        _userNotesTimer.Stop();
        _store.UserNotes = UserNotesText;
    }

    /// <summary>
    /// The switch is a user preference, so a change is always persisted immediately — a toggle
    /// followed by a crash must not resurrect the old preference.
    /// </summary>
    partial void OnAutoNotesChanged(bool value)
    {
        _settings.AutoNotes = value;
        // A failed save is ignored. The in-memory setting already holds the new value, and the
        // loop state below follows it either way.
        try { SettingsStore.Save(_settings); } catch { /* next settings save will persist it */ }
        UpdateTimerState();
    }
}
