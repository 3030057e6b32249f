namespace Solvitro.ViewModels;

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// The live-capture transcript projection. It keeps one hover-capped
/// <see cref="SegmentRowViewModel"/> per speaker-contiguous run, folds consecutive
/// same-speaker segments, and holds the volatile partial line. Each row's context menu
/// operates on the row's first segment. Its LLM items are forwarded to seams that the
/// composition root sets.
/// </summary>
public sealed partial class TranscriptViewModel : ObservableObject
{
    /// <summary>How long a search-reveal highlight stays before fading.</summary>
    public static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(1.8);

    private readonly TranscriptStore _store;
    private readonly SpeakerRegistry _registry;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IClipboardService _clipboard;

    /// <summary>Set by the composition root; <c>null</c> leaves the Send-to-LLM item un-run.</summary>
    public Action<TranscriptSegment>? SendToLlmRequested { get; set; }

    /// <summary>Set by the composition root to run an instant, fixed-instruction LLM action on the line: <c>(line, instruction)</c>.</summary>
    public Action<TranscriptSegment, string>? RunActionRequested { get; set; }

    /// <summary>Set by the composition root to surface toasts.</summary>
    public Action<string, ToastKind>? Notifier { get; set; }

    /// <summary>Set by the composition root; <c>null</c> leaves the Clean-up item un-run.</summary>
    public Action<TranscriptSegment>? CleanUpRequested { get; set; }

    /// <summary>Raised after a search-driven reveal so the view scrolls the row into view.</summary>
    public event Action<SegmentRowViewModel>? RevealRequested;

    /// <summary>Set by the composition root; provides recorded session audio ranges for playback.</summary>
    public ITranscriptAudio? Audio { get; set; }

    /// <summary>Re-evaluates <see cref="SegmentRowViewModel.HasAudio"/> for all rows after a session ends and its audio is saved.</summary>
    public void RefreshAudio()
    {
        foreach (var row in Rows)
            row.HasAudio = Audio?.Covers(row.Segment.StartTime, row.LastSegment.EndTime) ?? false;
    }

    [RelayCommand(AllowConcurrentExecutions = true, CanExecute = nameof(CanPlayRow))]
    private async Task PlayRow(SegmentRowViewModel? row)
    {
        if (row is null || Audio is null)
            return;

        // Click-again-to-stop: toggling the current row just stops it.
        var wasCurrent = row.IsPlaying;
        StopPlayback();
        if (wasCurrent)
            return;

        // Each play gets its own source so that a later play or stop cancels only this one through
        // _playCts.
        var cts = new CancellationTokenSource();
        _playCts = cts;
        _playingRow = row;
        row.IsPlaying = true;
        PlayRowCommand.NotifyCanExecuteChanged();
        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the row and command updates below
            // run where the bound properties live.
            var played = await Audio.PlayAsync(row.Segment.StartTime, row.LastSegment.EndTime, cts.Token)
                .ConfigureAwait(true);
            // A cancelled play also reports false. The warning shows only when nothing asked it to
            // stop.
            if (!played && !cts.IsCancellationRequested)
                Notifier?.Invoke("Couldn't play this line's audio.", ToastKind.Warning);
        }
        finally
        {
            row.IsPlaying = false;
            // A newer play may already own _playingRow, so it is cleared only when it still points
            // at this row.
            if (ReferenceEquals(_playingRow, row))
                _playingRow = null;
            PlayRowCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// During capture only the playing row stays enabled, so it can still be clicked to stop.
    /// </summary>
    private bool CanPlayRow(SegmentRowViewModel? row) => !IsCapturing || (row?.IsPlaying ?? false);

    /// <summary>Playback controls are hidden while capturing, so playback stops then.</summary>
    partial void OnIsCapturingChanged(bool value)
    {
        if (value)
            StopPlayback();
    }

    /// <summary>Stops any in-flight line playback and clears its "currently playing" state.</summary>
    public void StopPlayback()
    {
        _playCts?.Cancel();
        _playCts = null;
        if (_playingRow is not null)
            _playingRow.IsPlaying = false;
        _playingRow = null;
    }

    public ObservableCollection<SegmentRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    private string _partialText = string.Empty;

    [ObservableProperty]
    private SpeakerLabelStyle _labelStyle;

    [ObservableProperty]
    private string _othersLabel = "Other";

    /// <summary>
    /// Whether the latest speaker run offers the conversational "Answer this" affordance.
    /// </summary>
    [ObservableProperty]
    private bool _showsAnswerAction;

    /// <summary>
    /// The newest projected line. The stage tracks it to follow new lines at the bottom.
    /// </summary>
    [ObservableProperty]
    private SegmentRowViewModel? _latestRow;

    /// <summary>True while a capture is running; playback controls are hidden.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayRowCommand))]
    private bool _isCapturing;

    private readonly List<TranscriptSegment> _tracked = new();
    private readonly IUiTimer? _highlightTimer;
    private SegmentRowViewModel? _highlighted;
    private CancellationTokenSource? _playCts;
    private SegmentRowViewModel? _playingRow;
    private bool _rebuildQueued;

    public TranscriptViewModel(TranscriptStore store, SpeakerRegistry registry, IUiDispatcher uiDispatcher, IClipboardService clipboard, IUiTimerFactory? timers = null)
    {
        _store = store;
        _registry = registry;
        _uiDispatcher = uiDispatcher;
        _clipboard = clipboard;
        // The handler is attached before the first Rebuild, so segments added afterwards are
        // projected as they arrive.
        _store.Segments.CollectionChanged += OnSegmentsChanged;
        if (timers is not null)
        {
            // Without a timer factory, highlights are never cleared automatically.
            _highlightTimer = timers.Create(HighlightDuration);
            _highlightTimer.Tick += ClearHighlight;
        }
        Rebuild();
    }

    /// <summary>
    /// Reveals the capped group containing the segment: highlights it and opens the cap.
    /// Idempotent for the same segment. A second click in the fade window renews the
    /// highlight timer and re-raises <see cref="RevealRequested"/>, so the target is
    /// always brought back into view even if the user scrolled in between.
    /// </summary>
    public bool RevealSegment(Guid segmentId)
    {
        SegmentRowViewModel? target = null;
        foreach (var row in Rows)
            if (row.Contains(segmentId))
            {
                target = row;
                break;
            }

        if (target is null)
            return false;

        // Any earlier highlight is dropped first, so at most one row is highlighted at a time.
        ClearHighlight();
        if (target.IsCapped)
            target.IsExpanded = true;
        target.IsHighlighted = true;
        _highlighted = target;
        // Stop then Start restarts the full fade window instead of letting an older countdown end
        // early.
        _highlightTimer?.Stop();
        _highlightTimer?.Start();
        RevealRequested?.Invoke(target);
        return true;
    }

    private void ClearHighlight()
    {
        _highlightTimer?.Stop();
        if (_highlighted is not null)
            _highlighted.IsHighlighted = false;
        _highlighted = null;
    }

    /// <summary>
    /// Re-reads every row's border, because its label may name a registry speaker whose
    /// color has just changed. The renderer holds no row references, so the re-bind is
    /// pushed explicitly here.
    /// </summary>
    public void RefreshSpeakerColors()
    {
        foreach (var row in Rows)
            row.RefreshColor();
    }

    private void OnSegmentsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Reset:
                Rebuild();
                break;
            // Only Reset and Add are handled. Segments that are removed, replaced or moved leave
            // rows and tracked handlers unchanged until the next Reset or speaker change.
            case NotifyCollectionChangedAction.Add when e.NewItems is not null:
                foreach (TranscriptSegment segment in e.NewItems)
                {
                    Track(segment);
                    // New lines animate only while capturing; rows rebuilt from history never do.
                    Project(segment, IsCapturing);
                }

                break;
        }
    }

    private void Project(TranscriptSegment segment, bool animate)
    {
        var last = Rows.Count > 0 ? Rows[^1] : null;
        // Segments without a speaker id never fold, even with each other, so each unattributed
        // line keeps its own row.
        if (last is not null && last.LastSegment.SpeakerId == segment.SpeakerId && last.LastSegment.SpeakerId is not null)
        {
            // Fold only sentence continuations. After a terminator or a long pause the
            // line gets its own card, so per-line context menus stay meaningful.
            var gap = (segment.StartTime - last.LastSegment.EndTime).TotalSeconds;
            if (TranscriptDisplay.ContinuesSentence(last.LastSegment.Text, segment.Text, gap))
            {
                last.Fold(segment);
                // Folding extends the row's end time, so audio coverage is checked again for the
                // wider span.
                last.HasAudio = Audio?.Covers(last.Segment.StartTime, last.LastSegment.EndTime) ?? false;
                return;
            }
        }

        // Only the newest row carries IsLatest, so the previous last row gives it up before the
        // new one is added.
        if (last is not null)
            last.IsLatest = false;
        var row = new SegmentRowViewModel(segment, _registry, LabelStyle, this)
        {
            OthersLabel = OthersLabel,
            IsLatest = true,
            IsNew = animate,
            HasAudio = Audio?.Covers(segment.StartTime, segment.EndTime) ?? false,
        };
        Rows.Add(row);
        LatestRow = row;
    }

    private void Track(TranscriptSegment segment)
    {
        segment.PropertyChanged += OnSegmentPropertyChanged;
        _tracked.Add(segment);
    }

    // Speaker changes may come from background work, so the rebuild is posted through the dispatcher.
    private void OnSegmentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A queued rebuild already covers any further speaker changes, so later changes only
        // return until it runs.
        if (e.PropertyName != nameof(TranscriptSegment.SpeakerId) || _rebuildQueued)
            return;
        _rebuildQueued = true;
        _uiDispatcher.PostBackground(() =>
        {
            // The flag is cleared before rebuilding, so a speaker change raised during the rebuild
            // can queue another one.
            _rebuildQueued = false;
            Rebuild();
        });
    }

    private void Rebuild()
    {
        // Rebuilding replaces every row, so playback tied to an old row is stopped first.
        StopPlayback();
        // Handlers are detached before the tracked list is cleared so that stale segments no
        // longer trigger rebuilds and each segment holds exactly one subscription.
        foreach (var segment in _tracked)
            segment.PropertyChanged -= OnSegmentPropertyChanged;
        _tracked.Clear();
        foreach (var row in Rows)
            row.Dispose();
        Rows.Clear();
        LatestRow = null;
        foreach (var segment in _store.Segments)
        {
            Track(segment);
            Project(segment, animate: false);
        }
    }

    partial void OnLabelStyleChanged(SpeakerLabelStyle value)
    {
        foreach (var row in Rows)
            row.LabelStyle = value;
    }

    partial void OnOthersLabelChanged(string value)
    {
        foreach (var row in Rows)
            row.OthersLabel = value;
    }

    [RelayCommand]
    private async Task CopyText(SegmentRowViewModel? row)
    {
        if (row is null || string.IsNullOrEmpty(row.Text))
            return;
        var err = await _clipboard.TrySetTextAsync(row.Text).ConfigureAwait(true);
        if (err is null)
            Notifier?.Invoke("Line copied.", ToastKind.Success);
        else
            Notifier?.Invoke("Couldn't copy — clipboard is in use (" + err + ")", ToastKind.Warning);
    }

    [RelayCommand]
    private void MarkMe(SegmentRowViewModel? row)
    {
        // FindById receives null when no row or no speaker is given; the row is dereferenced only
        // after a speaker was found, which needs a non-null row.
        var speaker = _registry.FindById(row?.Segment.SpeakerId);
        if (speaker is not null)
            SpeakerActions.MarkMe(_registry, speaker, row!.Segment.Embedding);
    }

    [RelayCommand]
    private void SplitToNewSpeaker(SegmentRowViewModel? row)
    {
        if (row is not null)
            SpeakerActions.SplitToNewSpeaker(_registry, _store, row.Segment);
    }

    [RelayCommand]
    private void SendToLlm(SegmentRowViewModel? row)
    {
        if (row is not null)
            SendToLlmRequested?.Invoke(row.Segment);
    }

    [RelayCommand]
    private void AnswerThis(SegmentRowViewModel? row)
    {
        if (row is not null)
            RunActionRequested?.Invoke(row.Segment, "Answer professionally");
    }

    [RelayCommand]
    private void ResearchThis(SegmentRowViewModel? row)
    {
        if (row is not null)
            RunActionRequested?.Invoke(row.Segment, "Research this topic");
    }

    [RelayCommand]
    private void SummarizeThis(SegmentRowViewModel? row)
    {
        if (row is not null)
            RunActionRequested?.Invoke(row.Segment, "Summarize so far");
    }

    [RelayCommand]
    private void CleanUp(SegmentRowViewModel? row)
    {
        if (row is not null)
            CleanUpRequested?.Invoke(row.Segment);
    }
}
