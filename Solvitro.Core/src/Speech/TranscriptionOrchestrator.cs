using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Solvitro.Core.Audio;
using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

/// <summary>Wires capture → ASR → embedding → registry → store, and marshals results to the UI.</summary>
public sealed class TranscriptionOrchestrator : IDisposable
{
    private readonly IStreamingRecognizer _recognizer;
    private readonly IEmbeddingExtractor _embedder;
    private readonly IUtteranceRefiner? _refiner;
    private readonly IPunctuator? _punctuator;
    private readonly SpeakerRegistry _registry;
    private readonly TranscriptStore _store;
    private readonly AppSettings _settings;
    private readonly Action<Action> _uiPost;
    private readonly DiarizationBehavior _diarization;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private volatile bool _stopped;

    // Finalized utterances wait here for the worker; when the queue is full the oldest is dropped.
    // Joint re-refinement (refiner only): when an utterance merges into the previous one's
    // segment, the refiner re-runs over the merged audio as one window, so words split across
    // the utterance boundary are heard together. The commit closure reports its outcome
    // through a CommitResult, and only the worker touches the window state.
    private readonly Channel<FinalizedUtterance> _finalized = Channel.CreateBounded<FinalizedUtterance>(
        new BoundedChannelOptions(32) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });
    private readonly record struct CommitResult(
        bool Committed, bool Merged, TranscriptSegment? Segment, string Text);
    // Window state is reset on speaker switch, after the cap (re-anchoring at the delta's
    // utterance), or when the commit fails. _jointPrefix holds the segment text committed
    // before the window was re-anchored; it is never re-refined.
    private const double JointRefineCapSeconds = 28;
    // Upper bound on the silence kept between two utterances of a joint window.
    private const double JointRefineSeamSilenceSeconds = 0.5;
    private int _jointWindowUtterances;
    private double _jointSeconds;
    private DateTimeOffset _jointEnd;
    private TranscriptSegment? _jointSegment;
    private bool _jointRefinable;
    private readonly List<float[]> _jointWindow = new();
    private string _jointPrefix = string.Empty;
    private string _jointLastText = string.Empty;

    public event EventHandler<string>? PartialTranscript;
    public event EventHandler<TranscriptSegment>? SegmentCommitted;
    public event EventHandler<Exception>? Error;            // recoverable / per-utterance
    public event EventHandler<Exception>? PipelineFailed;   // capture / recognition died
    public event EventHandler<SpeakerAssignmentInfo>? Assigned;

    public bool IsRunning { get; private set; }

    public TranscriptionOrchestrator(IStreamingRecognizer recognizer, IEmbeddingExtractor embedder,
        SpeakerRegistry registry, TranscriptStore store, AppSettings settings, Action<Action> uiPost,
        IUtteranceRefiner? refiner = null, IPunctuator? punctuator = null,
        DiarizationBehavior diarization = DiarizationBehavior.Full)
    {
        _recognizer = recognizer;
        _embedder = embedder;
        _refiner = refiner;
        _punctuator = punctuator;
        _registry = registry;
        _store = store;
        _settings = settings;
        _uiPost = uiPost;
        _diarization = diarization;

        _recognizer.PartialTranscript += OnPartial;
        _recognizer.UtteranceFinalized += OnUtteranceFinalized;
        _recognizer.Failed += OnRecognizerFailed;
    }

    public void Start()
    {
        if (IsRunning) return;
        // A restart after Stop delivers results again.
        _stopped = false;
        _cts = new CancellationTokenSource();
        _worker = Task.Run(() => WorkerLoopAsync(_cts.Token));
        _recognizer.Start();
        IsRunning = true;
    }

    public void Stop()
    {
        // Set before the IsRunning check so closures already posted to the UI drop their output
        // even if Stop runs twice.
        _stopped = true;
        if (!IsRunning) return;
        // Stop the recognizer FIRST so no further UtteranceFinalized events arrive, then ask the
        // worker to exit once its current job is done. We deliberately do NOT block here: the caller
        // waits for the worker off the UI thread, because some finalize steps post work back to
        // that same UI thread and would deadlock if awaited on it.
        _recognizer.Stop();
        // Cancel ends ReadAllAsync with an OperationCanceledException, which the worker treats as
        // normal shutdown.
        _cts?.Cancel();
        IsRunning = false;
    }

    /// <summary>Feeds captured audio (host provides 16kHz mono PCM).</summary>
    public void PushAudio(float[] samples, int count) => PushAudio(samples, count, DateTimeOffset.Now - TimeSpan.FromSeconds(count / (double)IAudioCapture.SampleRate));

    public void PushAudio(float[] samples, int count, DateTimeOffset capturedAt) => _recognizer.AcceptSamples(samples, count, capturedAt);

    private void OnPartial(object? sender, string text)
    {
        // Marshal to the UI thread; partials that reach it after Stop are dropped.
        _uiPost(() => { if (!_stopped) PartialTranscript?.Invoke(this, text); });
    }

    private void OnUtteranceFinalized(object? sender, FinalizedUtterance utterance)
    {
        // Blank finals are dropped before queuing, so the worker never computes an embedding for
        // them.
        if (string.IsNullOrWhiteSpace(utterance.Text)) return;
        // With DropOldest, a write always succeeds; under load the oldest unprocessed utterance is
        // lost rather than the newest.
        _finalized.Writer.TryWrite(utterance);  // never blocks: capped FIFO queue
    }

    private void OnRecognizerFailed(object? sender, Exception ex)
    {
        _uiPost(() => { if (!_stopped) PipelineFailed?.Invoke(this, ex); });
    }

    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var utterance in _finalized.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Cancellation can land between reads; checking here stops before starting another
                // utterance's work.
                if (ct.IsCancellationRequested) break;
                float[] embedding;
                try
                {
                    embedding = _embedder.Compute(utterance.Audio, utterance.SampleRate);
                }
                catch (Exception ex)
                {
                    _uiPost(() => { if (!_stopped) Error?.Invoke(this, ex); });
                    continue; // recoverable: skip this utterance
                }

                // Neural-refined mode only: the offline pass hears the whole utterance, so it
                // can re-listen to words the streaming pass mangled. Empty output keeps the
                // streaming text; never delete speech over a failed or mute refine.
                var committed = utterance;
                // Set when the refiner produced the committed text (it is already punctuated).
                bool jointCandidate = false;
                if (_refiner != null)
                {
                    try
                    {
                        // Non-speech tags are stripped first so a refine yielding only tags counts
                        // as empty and keeps the streaming text.
                        var refined = TranscriptText.StripNonSpeechTags(
                            _refiner.Refine(utterance.Audio, utterance.SampleRate));
                        if (!string.IsNullOrWhiteSpace(refined))
                        {
                            committed = utterance with { Text = refined };
                            jointCandidate = true;
                        }
                    }
                    catch
                    {
                        // keep the streaming transcript
                    }
                }

                // Neural punctuation: only punctuation-free text — refined output already
                // carries offline-model punctuation and is never double-processed.
                if (_punctuator != null && !jointCandidate
                    && !string.IsNullOrWhiteSpace(committed.Text)
                    && !TranscriptText.IsPunctuated(committed.Text))
                {
                    try
                    {
                        var punctuated = _punctuator.Punctuate(committed.Text);
                        if (!string.IsNullOrWhiteSpace(punctuated))
                            committed = committed with { Text = punctuated };
                    }
                    catch
                    {
                        // keep the unpunctuated text
                    }
                }

                // The commit closure publishes its result so a joint-refine job enqueued right
                // after can decide merged-vs-new without racing the UI thread.
                var commitTcs = _refiner != null
                    ? new TaskCompletionSource<CommitResult>(TaskCreationOptions.RunContinuationsAsynchronously)
                    : null;
                // All registry and store mutation happens inside this UI-thread closure, so those
                // collections are only touched from one thread.
                _uiPost(() =>
                {
                    var result = default(CommitResult);
                    try
                    {
                        if (_stopped) return;
                        var speakersBefore = _registry.Speakers.Count;
                        var best = _registry.BestMatch(embedding);

                        // A too-short utterance whose voice is unclear (below the similarity threshold)
                        // joins the preceding speaker if it directly extends that speaker's own
                        // timeline — a short pause keeps you the same speaker. Other short
                        // utterances go through normal assignment.
                        SpeakerProfile? speaker = null;
                        // Only a short, low-similarity utterance that directly continues the last
                        // segment inherits its speaker; FindById may return null, and then normal
                        // assignment runs.
                        if (committed.DurationSeconds < _settings.MinLearnSeconds
                            && best.score < _settings.SimilarityThreshold
                            && _store.Segments.Count > 0)
                        {
                            var lastSeg = _store.Segments[^1];
                            var gap = (committed.StartTime - lastSeg.EndTime).TotalSeconds;
                            if (gap <= _settings.MergeGapSeconds)
                                speaker = _registry.FindById(lastSeg.SpeakerId);
                        }
                        speaker ??= _registry.Assign(embedding, committed.DurationSeconds,
                            _settings.SimilarityThreshold, _settings.MinLearnSeconds, _diarization,
                            _settings.MeSimilarityMargin);

                        // A speaker count that grew means Assign created a new profile for this
                        // utterance.
                        bool isNew = _registry.Speakers.Count > speakersBefore;
                        var segmentsBefore = _store.Segments.Count;
                        var segment = _store.AppendOrMerge(speaker, committed, embedding, _settings.MergeGapSeconds);
                        // The segment count unchanged after AppendOrMerge means the utterance
                        // merged into the last segment rather than adding one.
                        result = new CommitResult(true, _store.Segments.Count == segmentsBefore, segment, segment.Text);

                        SegmentCommitted?.Invoke(this, segment);

                        // Surface the match to the UI after the commit is safely done.
                        Assigned?.Invoke(this, new SpeakerAssignmentInfo(
                            DurationSeconds: utterance.DurationSeconds,
                            BestSimilarity: best.score,
                            CreatedNew: isNew,
                            SpeakerName: speaker.IsMe ? SpeakerLabel.Me : speaker.Name,
                            SpeakerCount: _registry.Speakers.Count));
                    }
                    finally
                    {
                        // The result stays default (Committed false) when the closure returned
                        // early or threw, which tells the joint refine to reset.
                        commitTcs?.TrySetResult(result); // never leave a joint-refine job waiting out its timeout
                    }
                });

                // Awaited inline, so window state is only ever read and written from the worker
                // loop.
                if (commitTcs != null)
                    await JointRefineAsync(commitTcs.Task, utterance, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            _uiPost(() => { if (!_stopped) PipelineFailed?.Invoke(this, ex); });
        }
    }

    /// <summary>
    /// Joint-window refine (neural modes): when this utterance merged into the previous
    /// one's segment, re-run the refiner over the window's audio as one piece and replace
    /// the segment text with the committed prefix plus the joint result. A new segment
    /// starts a new window; a merge into a different segment disables it.
    /// </summary>
    private async Task JointRefineAsync(Task<CommitResult> commitTask, FinalizedUtterance utterance, CancellationToken ct)
    {
        CommitResult result;
        try
        {
            // The commit runs on the UI thread; a timeout resets the window, so a stalled UI never
            // leaves the window out of step with the segment.
            result = await commitTask.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            ResetWindow();
            return;
        }
        // A commit that returned early (stopped) or threw leaves the default result, with
        // Committed false.
        if (!result.Committed || result.Segment == null)
        {
            ResetWindow();
            return;
        }

        // A new segment starts a fresh window with no prefix, anchored at this utterance.
        if (!result.Merged)
        {
            _jointSegment = result.Segment;
            _jointRefinable = true;
            _jointPrefix = string.Empty;
            _jointLastText = result.Text;
            _jointEnd = utterance.EndTime;
            StartWindowAt(utterance, result.Text);
            return;
        }

        // A merge into some segment other than the window's own means the window no longer matches
        // the segment's audio, so joint refine stays off until a new segment starts a fresh
        // window.
        if (!ReferenceEquals(result.Segment, _jointSegment))
        {
            _jointSegment = result.Segment;
            _jointRefinable = false;
            ResetWindow(keepSegment: true);
            return;
        }

        // The gap is clamped to 0–0.5 s, so overlapping starts add no silence and a long pause
        // adds at most half a second (a 2.3 s pause becomes 0.5 s, 8000 samples at 16 kHz).
        double gap = Math.Clamp((utterance.StartTime - _jointEnd).TotalSeconds, 0, JointRefineSeamSilenceSeconds);
        _jointEnd = utterance.EndTime;
        if (!_jointRefinable) return;

        // Example: a window of 25 s, a 0.5 s gap and a 3 s utterance comes to 28.5 s, which is
        // over the 28 s cap, so the window re-anchors instead of growing.
        bool capped = _jointSeconds + gap + utterance.DurationSeconds > JointRefineCapSeconds;
        if (capped)
        {
            // Over the cap: the window re-anchors at this utterance, and the segment text
            // committed before it becomes the fixed prefix.
            _jointPrefix = _jointLastText;
            _jointLastText = result.Text;
            StartWindowAt(utterance, result.Text);
            return;
        }

        // Silence standing in for the inter-utterance gap keeps the window's timeline.
        int gapSamples = (int)(gap * utterance.SampleRate);
        if (gapSamples > 0) _jointWindow.Add(new float[gapSamples]);
        _jointWindow.Add(utterance.Audio);
        _jointWindowUtterances++;
        _jointSeconds += gap + utterance.DurationSeconds;
        _jointLastText = result.Text;
        // A window holding one utterance was already refined whole on its own, so a joint pass
        // would only repeat that work.
        if (_jointWindowUtterances < 2) return;

        // More utterances are queued behind this one: skip the joint pass so the worker keeps up.
        if (_finalized.Reader.CanCount && _finalized.Reader.Count > 0) return;

        string? refinedJoint;
        try
        {
            refinedJoint = TranscriptText.StripNonSpeechTags(
                _refiner!.Refine(ConcatWindow(), utterance.SampleRate));
        }
        catch { return; }
        if (string.IsNullOrWhiteSpace(refinedJoint)) return;

        var composed = _jointPrefix.Length == 0
            ? refinedJoint
            : TranscriptText.JoinContinuation(_jointPrefix, refinedJoint);
        var segment = result.Segment;
        var expected = result.Text;
        // The composed text is recorded here even though the UI may skip the write, so the next
        // cap re-anchor takes the refined prefix.
        _jointLastText = composed;
        _uiPost(() =>
        {
            if (_stopped) return;
            // Skip if the segment was edited or extended since.
            if (segment.Text == expected) segment.Text = composed;
        });
    }

    private void StartWindowAt(FinalizedUtterance utterance, string textAfterCommit)
    {
        _jointWindow.Clear();
        _jointWindowUtterances = 0;
        _jointSeconds = 0;
        // Such an utterance contributes no audio, so the window stays empty with zero seconds
        // until the next re-anchor.
        if (utterance.DurationSeconds > JointRefineCapSeconds)
        {
            // An utterance over the cap was already refined whole on its own; it becomes
            // the window's committed prefix instead of part of its audio.
            _jointPrefix = textAfterCommit;
            return;
        }
        _jointWindow.Add(utterance.Audio);
        _jointWindowUtterances = 1;
        _jointSeconds = utterance.DurationSeconds;
    }

    private void ResetWindow(bool keepSegment = false)
    {
        _jointWindow.Clear();
        _jointWindowUtterances = 0;
        _jointSeconds = 0;
        _jointPrefix = string.Empty;
        _jointLastText = string.Empty;
        if (!keepSegment) { _jointSegment = null; _jointRefinable = false; }
    }

    /// <summary>
    /// Joins the window's pieces, including silence gaps, into one buffer in order; an empty window
    /// yields an empty array.
    /// </summary>
    private float[] ConcatWindow()
    {
        int total = 0;
        foreach (var w in _jointWindow) total += w.Length;
        var buffer = new float[total];
        int offset = 0;
        foreach (var w in _jointWindow)
        {
            Array.Copy(w, 0, buffer, offset, w.Length);
            offset += w.Length;
        }
        return buffer;
    }

    public void Dispose()
    {
        _recognizer.PartialTranscript -= OnPartial;
        _recognizer.UtteranceFinalized -= OnUtteranceFinalized;
        _recognizer.Failed -= OnRecognizerFailed;
        Stop();
        _recognizer.Dispose();
        // The refiner may still be mid-call inside the worker; the models are disposed only
        // once the worker has exited, otherwise they are left to the finalizer.
        _finalized.Writer.TryComplete();
        bool workerExited;
        // A faulted or cancelled worker surfaces as AggregateException from Wait; it has still
        // exited, so the models can be disposed.
        try { workerExited = _worker == null || _worker.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { workerExited = true; } // cancellation / task exception
        if (workerExited) { _embedder.Dispose(); _refiner?.Dispose(); _punctuator?.Dispose(); }
        _cts?.Dispose();
    }
}
