/*
 * Routes captured audio frames to one of three places: the voice-training buffer, a preroll buffer
 * while speech models load, or the live transcription orchestrator. An optional clip recorder is
 * fed the same capture timestamps. StartCaptureAsync opens the device, builds the speech pipeline
 * on the thread pool, and attaches it only if no Stop or new session superseded it, which it
 * detects with a generation counter that StopCapture also bumps. StopCapture detaches the
 * orchestrator, preroll and recorder under the audio lock, then disposes the orchestrator. A
 * monitor mode opens the device for level metering while the audio menu is open and idle. Voice
 * training buffers a fixed number of seconds to compute a "Me" voiceprint. The same code also
 * picks the LLM service and exports transcripts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvitro.Core.Audio;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Speech;
using Solvitro.Core.Security;
using Solvitro.ViewModels.Platform;

namespace Solvitro.ViewModels;

/// <summary>
/// Root view-model: device selection, transcription pipeline wiring, sessions,
/// exports. All UI marshalling goes through UiDispatcher.Post.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    /// <summary>
    /// Builds the assistant client for settings.LlmProvider. OpenAI, Gemini, Ollama, LM Studio and
    /// Custom all use the OpenAI-compatible client, with the endpoint first (null for OpenAI) and
    /// the key second. Any other provider value falls to the default branch and gets the Anthropic
    /// client.
    /// </summary>
    private ILlmService CreateLlm()
    {
        // The settings object is read once into a local, so every argument in the chosen branch
        // comes from the same instance.
        AppSettings settings = _settings;
        switch (settings.LlmProvider)
        {
            case LlmProvider.OpenAI:
                // The hosted providers pass their resolved key through RequireKey, together with a
                // provider label and an environment-variable name.
                return new OpenAiCompatibleLlmService(
                    null, RequireKey(_keys.ResolveOpenAi(settings), "OpenAI", "OPENAI_API_KEY"), settings.OpenAiModel, settings);
            case LlmProvider.Gemini:
                return new OpenAiCompatibleLlmService(
                    OpenAiCompatibleLlmService.GeminiEndpoint, RequireKey(_keys.ResolveGemini(settings), "Gemini", "GEMINI_API_KEY"), settings.GeminiModel, settings);
            // The local servers pass a null key and, as a fifth argument, their own
            // unreachable-server message built from the normalized base URL.
            case LlmProvider.Ollama:
                return new OpenAiCompatibleLlmService(
                    OllamaServer.ChatEndpoint(settings.OllamaBaseUrl), null, settings.OllamaModel, settings,
                    $"Can't reach Ollama at {OllamaServer.NormalizeBaseUrl(settings.OllamaBaseUrl)} — is it running? Start it (`ollama serve` or the desktop app), or fix the server URL in Settings › Assistant.");
            case LlmProvider.LmStudio:
                return new OpenAiCompatibleLlmService(
                    OpenAiCompatibleServer.ChatEndpoint(settings.LmStudioBaseUrl), null, settings.LmStudioModel, settings,
                    $"Can't reach LM Studio at {OpenAiCompatibleServer.NormalizeBaseUrl(settings.LmStudioBaseUrl)} — is its local server running? Start it from LM Studio's Developer tab, or fix the URL in Settings › Assistant.");
            // Custom passes whatever ResolveCustom returns straight through, without RequireKey,
            // plus its own unreachable-server message.
            case LlmProvider.Custom:
                return new OpenAiCompatibleLlmService(
                    OpenAiCompatibleServer.ChatEndpoint(settings.CustomBaseUrl), _keys.ResolveCustom(settings), settings.CustomModel, settings,
                    $"Can't reach the server at {OpenAiCompatibleServer.NormalizeBaseUrl(settings.CustomBaseUrl)} — is it running and reachable? Fix the URL (or its API key) in Settings › Assistant.");
            default:
                return new AnthropicLlmService(RequireKey(_keys.ResolveAnthropic(settings), "Anthropic", "ANTHROPIC_API_KEY"), settings);
        }
    }

    /// <summary>
    /// Also handed to SpeechPipelineBuilder.Build, so the pipeline posts its UI work through the
    /// same dispatcher.
    /// </summary>
    private void UiPost(Action action) => _uiDispatcher.Post(action);

    /// <summary>
    /// Receives each captured frame; only the first count entries of frame are read. During voice
    /// training every sample goes to _enrollBuffer and nothing reaches the recorder or the
    /// pipeline.
    /// </summary>
    private void OnSamples(float[] frame, int count)
    {
        if (IsEnrolling)
        {
            for (int i = 0; i < count; i++) _enrollBuffer.Add(frame[i]);
            return;
        }

        // Capture time of the first sample: now − duration. Computed once and
        // handed to both the recorder (clip offsets) and the pipeline (segment
        // timestamps) so the two share a single time origin — never compare
        // against the store's clock, it drifts from capture time.
        var capturedAt = DateTimeOffset.Now - TimeSpan.FromSeconds(count / (double)IAudioCapture.SampleRate);

        // The capture time computed above dates a 1600-sample frame at 16 kHz to 0.1 s before now.
        // The same value goes to the recorder and, during warm-up, to the preroll.
        TranscriptionOrchestrator orchestrator;
        // _audioGate guards _dropFrames, _recorder, _preroll and _orchestrator, which
        // StartCaptureAsync, AttachPipeline and StopCapture swap under this same lock. The
        // recorder is fed before the orchestrator check, so kept audio includes the warm-up
        // period.
        lock (_audioGate)
        {
            // With _dropFrames set, the frame is neither recorded, buffered nor transcribed.
            if (_dropFrames) return;
            _recorder?.Append(frame, count, capturedAt);
            orchestrator = _orchestrator;
            // If _preroll is also null, because capture was never started or has been torn down,
            // the frame goes nowhere.
            if (orchestrator is null)
            {
                // Pipeline still loading — buffer the audio instead of dropping it.
                _preroll?.Add(frame, count, capturedAt);
                return;
            }
        }

        // The push happens outside the lock on the local copy, so the lock is not held during
        // transcription work. Live frames carry no timestamp here, unlike the preroll replay.
        orchestrator.PushAudio(frame, count);
    }

    [RelayCommand]
    private void RefreshDevices()
    {
        // The list's selection goes with the cleared item, so the chosen microphone is picked again.
        string? selectedId = SelectedDevice?.Id ?? _settings.SelectedInputDeviceId;
        Devices.Clear();
        foreach (AudioInputDevice device in _capture.ListInputDevices())
            Devices.Add(device);
        // Falls back to the first device when the remembered id is no longer listed; it becomes
        // null when no devices exist.
        SelectedDevice = Devices.FirstOrDefault(d => d.Id == selectedId) ?? Devices.FirstOrDefault();
        if (Devices.Count == 0)
            Notify("No microphone found. Connect an input device and press refresh in the audio menu.", ToastKind.Warning);
    }

    [RelayCommand]
    private void ToggleCapture()
    {
        if (IsRunning)
        {
            // The elapsed text is read before StopCapture clears it. It stays empty while warming
            // up, so stopping during model load shows no "recorded" toast.
            string finishedSummary = IsWarmingUp ? string.Empty : CaptureElapsedText;
            StopCapture();
            // Runs after StopCapture, so the pending notes update sees the finished recording.
            Notes.RunPendingUpdate();
            SuggestSessionTitleAsync();
            if (!string.IsNullOrEmpty(finishedSummary))
                Notify($"Stopped — {finishedSummary} recorded.");
            return;
        }

        // From Home, Start always begins a new recording in the current mode —
        // never resumes whatever is active underneath the home screen.
        if (IsHomeVisible)
        {
            // StartFreshSession handles starting in that mode, so the direct StartCaptureAsync
            // below is skipped.
            StartFreshSession(CurrentMode);
            return;
        }
        // The task is discarded; StartCaptureAsync reports its own failures through Notify.
        _ = StartCaptureAsync();
    }

    // The mode-appropriate primary action: refresh notes, explain the last
    // term, or answer the last question — whatever the current mode's profile declares.
    [RelayCommand]
    private void PrimaryAction()
    {
        // Any action other than UpdateNotes or ExplainLastTerm runs the answer command. The note
        // and answer commands run only when CanExecute allows.
        switch (Profile.PrimaryAction)
        {
            case ModePrimaryAction.UpdateNotes:
                if (Notes.RefreshNotesCommand.CanExecute(null))
                    Notes.RefreshNotesCommand.Execute(null);
                return;
            case ModePrimaryAction.ExplainLastTerm:
                Llm.ExplainLastTerm();
                return;
            default:
                if (Llm.AnswerLastQuestionCommand.CanExecute(null))
                    Llm.AnswerLastQuestionCommand.Execute(null);
                return;
        }
    }

    [RelayCommand]
    private void ToggleSessions()
    {
        SessionsCollapsed = !SessionsCollapsed;
    }

    [RelayCommand]
    private void ToggleTranscript()
    {
        TranscriptCollapsed = !TranscriptCollapsed;
    }

    private void OnSystemAppearanceChanged()
    {
        // Only a System theme follows appearance changes; an explicit theme mode ignores them.
        if (_settings.ThemeMode is ThemeMode.System)
            UiPost(() => _theme.Apply(_settings.ThemeMode));
    }

    private void UpdateMonitor()
    {
        // Metering runs only while the audio menu is open and the device isn't owned by a
        // recording or by voice training. When the state already matches, it returns early, so
        // repeated calls never reopen the device.
        bool shouldMonitor = IsAudioMenuOpen && !IsRunning && !IsEnrolling;
        if (shouldMonitor == IsMonitoring) return;
        if (!shouldMonitor)
        {
            StopMonitor();
            return;
        }
        try
        {
            // Gain and normalization are applied before Start, the same as in StartCaptureAsync
            // and StartEnrollment.
            _capture.InputGain = (float)InputGain;
            _capture.NormalizeGain = NormalizeGain;
            _capture.Start(SelectedDevice?.Id, UseDeviceAudio);
            IsMonitoring = true;
            IsHomeVisible = false;
        }
        catch (Exception ex)
        {
            // The device is stopped in case it opened partway. IsMonitoring stays false, so a
            // later UpdateMonitor tries again.
            try { _capture.Stop(); } catch { /* already closed */ }
            Notify($"{(UseDeviceAudio ? "Couldn't open device audio: " : "Couldn't open the microphone: ")}{ex.Message}", ToastKind.Error);
        }
    }

    private void StopMonitor()
    {
        // The guard means that calling it during a recording does not stop the device, because
        // StartCaptureAsync has already cleared IsMonitoring.
        if (!IsMonitoring) return;
        IsMonitoring = false;
        _capture.Stop();
        Level = 0;
        IsClipping = false;
    }

    /// <summary>
    /// Reopens metering with the current device and gain. StopMonitor clears IsMonitoring, so
    /// UpdateMonitor sees a change and starts again; if monitoring is off, nothing happens.
    /// </summary>
    private void RestartMonitor()
    {
        if (!IsMonitoring) return;
        StopMonitor();
        UpdateMonitor();
    }

    private async Task StartCaptureAsync()
    {
        if (IsRunning) return;
        // Voice training shares the capture device, so it is cancelled silently (empty status)
        // before recording.
        if (IsEnrolling)
        {
            CancelEnrollment(string.Empty);
        }
        StopMonitor();

        string root;
        // When no models root resolves, the start ends before the device or any state is touched.
        if (!TryResolveModelsRoot(out root))
        {
            return;
        }

        IsHomeVisible = false;
        SessionAudioRecorder clipRecorder = null;
        // A clip recorder is created only when audio keeping is on and a session id exists. If
        // creation fails, the recording continues without one.
        if (_settings.KeepSessionAudio && !string.IsNullOrEmpty(_sessionId))
        {
            try { clipRecorder = new SessionAudioRecorder(SessionAudio.DirectoryFor(_sessionId)); }
            catch (Exception ex) // the session still works, it just has no playback
            {
                Notify($"This recording's audio won't be kept: {ex.Message}", ToastKind.Warning);
            }
        }
        // The preroll exists before the device starts, so the first frames are buffered; without
        // it, OnSamples would drop them while _orchestrator is null. MaxPreroll sets its capacity.
        lock (_audioGate) { _preroll = new PrerollBuffer(MaxPreroll); _recorder = clipRecorder; }
        try
        {
            _capture.InputGain = (float)InputGain;
            _capture.NormalizeGain = NormalizeGain;
            _capture.Start(SelectedDevice?.Id, UseDeviceAudio);
        }
        catch (Exception ex) // nothing to tear down yet: no orchestrator, capture failed
        {
            // Undoes the two assignments above under the same lock; Complete closes the recorder,
            // and any clips it returns are not kept.
            lock (_audioGate) { _preroll = null; _recorder = null; }
            clipRecorder?.Complete();
            try { _capture.Stop(); }
            catch { /* already closed */ }
            Notify($"{(UseDeviceAudio ? "Couldn't open device audio: " : "Couldn't open the microphone: ")}{ex.Message}", ToastKind.Error);
            return;
        }

        PersistAudioSettings();
        // Every start and every StopCapture increments _startGeneration. The local generation and
        // session id let the code after the await tell whether this start is still the live one.
        int generation = ++_startGeneration;
        string sessionId = _sessionId;

        // Capture the profile on the UI thread; the closure reads no observable
        // property, so the detached pipeline build reads a stable value.
        DiarizationBehavior diarization = Profile.Diarization;
        // The UI enters the warming-up state before the await, so a Stop during model loading goes
        // through StopCapture normally.
        ResetPause();
        IsWarmingUp = true;
        IsRunning = true;
        _captureStartedAt = _lastHeardAt = DateTimeOffset.Now;
        CaptureElapsedText = CaptureClock.Format(TimeSpan.Zero);
        IsInputSilent = false;
        _captureClock.Start();
        // Remembers the sessions panel state so StopCapture can restore it. In compact mode the
        // value remembered is _preCompactSessions.
        _preRunSessionsCollapsed = IsCompact ? _preCompactSessions : SessionsCollapsed;
        SessionsCollapsed = true;
        _chromeAutoCollapsed = true;
        Status = "Listening… (loading speech models)";

        SpeechPipeline pipeline;
        try
        {
            // The pipeline is built on the thread pool, so loading the models doesn't block the
            // UI.
            pipeline = await Task.Run(() => SpeechPipelineBuilder.Build(
                root, _settings, _registry, _store, UiPost, diarization));
        }
        catch (Exception ex)
        {
            // Only act if this start is still live. A user Stop (or a new
            // session) followed by a quick restart bumps the generation /
            // changes the session id — stopping then would kill the NEW run.
            if (generation == _startGeneration)
            {
                // Only reached for the live start; a failed build of a superseded start is dropped
                // silently.
                Notify($"Couldn't start: {ex.Message}", ToastKind.Error);
                StopCapture();
            }
            return;
        }

        // The start is abandoned if the generation moved (a Stop or a newer start), the session
        // switched, or capture is no longer running.
        if (generation != _startGeneration || sessionId != _sessionId || !IsRunning)
        {
            // Superseded while we were building. The pipeline holds native
            // recognizers/models: dispose it OFF the UI thread so the next
            // Start can't race it (new recognizer loading concurrently with a
            // native dispose over the shared model streams).
            var abandoned = pipeline.Orchestrator;
            // Any disposal exception is only written to the crash log, because no UI is tied to
            // this start.
            _ = Task.Run(() =>
            {
                try { abandoned.Dispose(); }
                catch (Exception ex) { CrashLog.Write("abandoned-start", ex); }
            });
            return;
        }

        try
        {
            // Errors here are caught below, so a failed attach still reaches StopCapture.
            AttachPipeline(pipeline);
        }
        catch (Exception ex)
        {
            // AttachPipeline's own failures (SeedEnrolledMe, Start) leave the UI
            // stuck mid-warmup without this. An orchestrator not yet published is published here,
            // so StopCapture disposes it with its models.
            lock (_audioGate) { _orchestrator ??= pipeline.Orchestrator; }
            // ??= keeps an orchestrator that AttachPipeline had already published, rather than
            // replacing it.
            Notify($"Couldn't start: {ex.Message}", ToastKind.Error);
            StopCapture();
        }
    }

    /// <summary>
    /// SeedEnrolledMe runs, and the handlers are wired, before orchestrator.Start, so the enrolled
    /// "Me" speaker exists and no event fires unobserved.
    /// </summary>
    private void AttachPipeline(SpeechPipeline pipeline)
    {
        var orchestrator = pipeline.Orchestrator;
        SeedEnrolledMe(pipeline.EmbeddingDim);

        // An empty partial still clears the displayed line, but only non-empty text counts as
        // heard speech.
        orchestrator.PartialTranscript += (_, text) =>
        {
            Transcript.PartialText = TranscriptDisplay.FixShouting(text);
            if (!string.IsNullOrEmpty(text)) MarkHeard();
        };
        orchestrator.Error += (_, ex) => Notify($"Transcription problem: {ex.Message}", ToastKind.Error);
        // A pipeline failure is logged, shown as a sticky toast, and ends the whole capture
        // through StopCapture.
        orchestrator.PipelineFailed += (_, ex) =>
        {
            CrashLog.Write("pipeline", ex);
            Notify($"Transcription stopped unexpectedly: {ex.Message} — press Start to resume.", ToastKind.Error, sticky: true);
            StopCapture();
        };
        orchestrator.Assigned += (_, info) =>
        {
            Diagnostics = FormatDiagnostics(info);
        };
        // When the mode shows the answer panel, the LLM panel watches
        // committed speech.
        orchestrator.SegmentCommitted += (_, seg) =>
        {
            // Word count is refreshed on every commit. Committed segments are forwarded to the
            // assistant only while the mode shows the answer panel.
            OnWordCountChanged(); // a merge grows the last segment's text
            if (ShowsAnswerPanel) Llm.OnSegmentCommitted(seg);
        };
        // Started before the preroll drain, so the replayed audio is processed immediately.
        orchestrator.Start();

        // Drain under the same lock as OnSamples appends (otherwise frames can
        // land in a drained buffer).
        lock (_audioGate)
        {
            if (_preroll is not null)
            {
                // Replayed with the original capture times so segment timestamps line up with the
                // recorder's clip offsets; a chunk closes once it holds 1600 samples (0.1 s at
                // 16 kHz).
                foreach (CapturedFrame f in _preroll.Drain(1600, TimeSpan.FromMilliseconds(50)))
                    orchestrator.PushAudio(f.Samples, f.Samples.Length, f.CapturedAt);
            }
            _preroll = null;
            // Clearing _preroll and publishing _orchestrator in the same lock as the drain means
            // OnSamples sees either the buffer or the orchestrator. No frame falls between them.
            _orchestrator = orchestrator;
        }

        IsWarmingUp = false;

        // Tell the notes panel a live recording started.
        Notes.CaptureRunning = true;

        // The summary reads _recorder, so it reflects whether this recording keeps audio.
        CaptureSummary = DescribePipeline(pipeline);
        string deviceNote = UseDeviceAudio ? " (device audio)" : string.Empty;
        // For example, a refiner with denoise on device audio gives "Listening… (label accuracy
        // mode) (denoise on) (device audio)". StopCapture relies on the "Listening" prefix.
        Status = (pipeline.RefinerAttached ? $"Listening… ({pipeline.RefinerLabel} accuracy mode)" : "Listening…")
                 + (pipeline.DenoiseAttached ? " (denoise on)" : string.Empty)
                 + (pipeline.PunctuationAttached ? " (punctuation on)" : string.Empty)
                 + deviceNote;
        // Pipeline notes such as "(a) (b)" are turned into "a; b" for the warning toast.
        if (!string.IsNullOrWhiteSpace(pipeline.Notes))
            Notify(pipeline.Notes.Trim().Trim('(', ')').Replace(") (", "; "), ToastKind.Warning);
    }

    /// <summary>
    /// For example, a refiner with punctuation on the microphone, keeping audio, gives "label
    /// accuracy  ·  Punctuation  ·  Microphone  ·  Keeping audio on this PC".
    /// </summary>
    private string DescribePipeline(SpeechPipeline pipeline)
    {
        var parts = new List<string>();
        if (pipeline.RefinerAttached) parts.Add(pipeline.RefinerLabel + " accuracy");
        if (pipeline.DenoiseAttached) parts.Add("Denoise");
        if (pipeline.PunctuationAttached) parts.Add("Punctuation");
        parts.Add(UseDeviceAudio ? "Device audio" : "Microphone");
        bool keepsAudio;
        lock (_audioGate) { keepsAudio = _recorder is not null; }
        if (keepsAudio) parts.Add("Keeping audio on this PC");
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// A negative BestSimilarity marks a new speaker with nothing to compare against. A new speaker
    /// at 0.42 reads "best 0.42 &lt; threshold → NEW".
    /// </summary>
    private static string FormatDiagnostics(SpeakerAssignmentInfo info)
    {
        string created = info.CreatedNew
            ? (info.BestSimilarity < 0 ? "no prior match" : $"best {info.BestSimilarity:F2} < threshold → NEW")
            : $"best match {info.BestSimilarity:F2}";
        return $"last utterance {info.DurationSeconds:F1}s · {created} · {info.SpeakerName} · {info.SpeakerCount} speaker(s)";
    }

    /// <summary>
    /// The default teardown disposes the orchestrator on the thread pool; the synchronous variant
    /// is for callers that need disposal finished before continuing.
    /// </summary>
    private void StopCapture() => StopCapture(synchronousTeardown: false);

    private void StopCapture(bool synchronousTeardown)
    {
        // Generation first, so a build finishing mid-teardown self-disposes
        // instead of attaching to a store that's about to be saved away.
        _startGeneration++;
        // The device is stopped first so no new frames arrive. A failure is logged and shown, but
        // teardown still continues.
        try { _capture.Stop(); }
        catch (Exception ex)
        {
            CrashLog.Write("capture-teardown", ex);
            Notify($"Audio teardown failed: {ex.Message}", ToastKind.Error);
        }

        TranscriptionOrchestrator orchestrator;
        SessionAudioRecorder clipRecorder;
        // All four fields are taken and cleared in one lock, so any later OnSamples call finds no
        // recorder, preroll or orchestrator.
        lock (_audioGate) { orchestrator = _orchestrator; _orchestrator = null; _preroll = null; clipRecorder = _recorder; _recorder = null; }
        // Each clip returned by Complete replaces any entry with the same file, so a clip already
        // listed is not duplicated. The session is then marked for saving.
        if (clipRecorder is not null)
        {
            // Close the final clip and keep it: stopping is not deleting.
            foreach (AudioClip clip in clipRecorder.Complete())
            {
                _sessionAudio.RemoveAll(c => c.File == clip.File);
                _sessionAudio.Add(clip);
                _sessionDirty = true;
            }
            Transcript.RefreshAudio();
        }

        IsWarmingUp = false;
        CaptureSummary = string.Empty;

        if (orchestrator is not null)
        {
            // With synchronous teardown, disposal finishes before the rest of the UI state is
            // reset.
            if (synchronousTeardown)
            {
                try { orchestrator.Dispose(); }
                catch (Exception ex) { CrashLog.Write("orchestrator-teardown", ex); }
            }
            else
            {
                // Drain the worker off the UI thread: it may be waiting on native
                // inference.
                _ = Task.Run(() =>
                {
                    try { orchestrator.Dispose(); }
                    catch (Exception ex) { CrashLog.Write("orchestrator-teardown", ex); }
                });
            }
        }

        // No live recording any more.
        Notes.CaptureRunning = false;

        // Capture UI state is reset whether or not an orchestrator was attached, since a Stop
        // during warm-up has none.
        Transcript.PartialText = string.Empty;
        ResetPause();
        _captureClock.Stop();
        CaptureElapsedText = string.Empty;
        IsInputSilent = false;
        Level = 0;
        IsClipping = false;
        IsRunning = false;
        IsMonitoring = false;

        // The sessions panel is restored only if the start auto-collapsed it. In compact mode the
        // value is stored for when compact mode ends, instead of being applied now.
        if (_chromeAutoCollapsed)
        {
            _chromeAutoCollapsed = false;
            if (IsCompact)
                _preCompactSessions = _preRunSessionsCollapsed;
            else
                SessionsCollapsed = _preRunSessionsCollapsed;
        }

        // Persist anything pending.
        Notes.FlushUserNotes();
        // The active session is written only when clips, voiceprints or other changes marked it
        // dirty.
        if (_sessionDirty) FlushActive();
        // Only a status still set by the start becomes "Stopped."; error or training messages stay
        // visible.
        if (Status.StartsWith("Listening", StringComparison.Ordinal)) Status = "Stopped.";
        // Called last, so if the audio menu is still open the device reopens for level metering.
        UpdateMonitor();
    }

    private void PersistAudioSettings()
    {
        _settings.SelectedInputDeviceId = SelectedDevice?.Id;
        _settings.InputGain = InputGain;
        _settings.NormalizeGain = NormalizeGain;
        _settings.UseDeviceAudio = UseDeviceAudio;
        _settings.IsPinned = IsPinned;
        // The saved panel state ignores temporary collapses. During a run it saves the pre-run
        // value; in compact mode, the pre-compact value; and when Home auto-collapsed the panel,
        // it saves "expanded".
        _settings.SessionsCollapsed = _chromeAutoCollapsed
            ? _preRunSessionsCollapsed
            : IsCompact ? _preCompactSessions : (!_homeAutoCollapsedSessions && SessionsCollapsed);
        _settings.TranscriptCollapsed = IsCompact ? _preCompactTranscript : TranscriptCollapsed;
        // A failed save leaves the values in memory only.
        try { SettingsStore.Save(_settings); }
        catch { }
    }

    /// <summary>Button toggles training on/off (during training it reads Cancel).</summary>
    [RelayCommand]
    private void EnrollMe()
    {
        if (IsEnrolling)
        {
            CancelEnrollment("Voice training cancelled.");
            return;
        }
        StartEnrollment();
    }

    [RelayCommand]
    private void ClearVoiceProfile()
    {
        // Clearing the voiceprint also zeroes its dimension, so SeedEnrolledMe finds nothing to
        // inject.
        _settings.MeVoiceprint = null;
        _settings.MeVoiceprintDim = 0;
        try { SettingsStore.Save(_settings); } catch { }
        HasVoiceProfile = false;
        EnrollmentStatus = "Voice profile cleared.";

        SpeakerProfile me = _registry.Me;
        if (me is not null) me.Locked = false;   // Me stays, but now identified again
    }

    private void StartEnrollment()
    {
        // Training needs the device to itself, so a recording and the monitor are stopped first.
        IsHomeVisible = false;
        if (IsRunning) StopCapture();
        StopMonitor();
        string root = ModelPaths.ResolveRoot(_appBaseDir, _settings);
        string speakerModel = ModelPaths.Resolve(root, _settings.SpeakerModelPath);
        // The model file is checked before the device opens, so a missing model leaves capture
        // untouched.
        if (!File.Exists(speakerModel))
        {
            EnrollmentStatus = "The voice model isn't installed yet — use Download models first.";
            return;
        }

        _enrollBuffer.Clear();
        _enrollSecondsLeft = EnrollSeconds;
        try
        {
            _capture.InputGain = (float)InputGain;
            _capture.NormalizeGain = NormalizeGain;
            // Always opens the microphone (false rather than UseDeviceAudio), because the
            // voiceprint is the user's own voice.
            _capture.Start(SelectedDevice?.Id, false);
        }
        catch (Exception ex)
        {
            try { _capture.Stop(); }
            catch { /* already closed */ }
            EnrollmentStatus = $"Could not open microphone: {ex.Message}";
            return;
        }

        IsEnrolling = true;
        EnrollmentStatus = $"Recording… keep talking ({_enrollSecondsLeft}s)";
        Status = "Training your voice — speak naturally until it finishes.";

        // A one-second UI timer counts down from EnrollSeconds; OnSamples fills _enrollBuffer
        // meanwhile.
        _enrollTimer = _uiTimers.Create(TimeSpan.FromSeconds(1));
        _enrollTimer.Tick += OnEnrollTick;
        _enrollTimer.Start();
    }

    private void OnEnrollTick()
    {
        // With EnrollSeconds at 15, ticks show 14 down to 1, and the fifteenth tick reaches 0 and
        // finishes, about 15 seconds in.
        _enrollSecondsLeft--;
        if (_enrollSecondsLeft > 0)
        {
            EnrollmentStatus = $"Recording… keep talking ({_enrollSecondsLeft}s)";
            return;
        }
        // The task is discarded; FinishEnrollmentAsync reports its outcome through
        // EnrollmentStatus and toasts.
        _ = FinishEnrollmentAsync();
    }

    private async Task FinishEnrollmentAsync()
    {
        // The timer stops before the device does, so no further tick can start a second finish.
        StopEnrollTimer();
        _capture.Stop();
        Level = 0;
        IsClipping = false;

        float[] samples = _enrollBuffer.ToArray();
        _enrollBuffer.Clear();

        // Training needs at least three seconds of samples (48,000 at 16 kHz) and an RMS level of
        // 0.005 or more; quieter or shorter input is rejected.
        if (samples.Length < IAudioCapture.SampleRate * 3 || NonSpeechFilter.Rms(samples) < 0.005f)
        {
            IsEnrolling = false;
            UpdateMonitor();
            EnrollmentStatus = "Didn't hear enough — raise Input gain / speak up and try again.";
            Notify("Voice training didn't capture enough audio.", ToastKind.Warning);
            return;
        }

        EnrollmentStatus = "Processing…";
        string root = ModelPaths.ResolveRoot(_appBaseDir, _settings);
        string speakerModel = ModelPaths.Resolve(root, _settings.SpeakerModelPath);
        AppSettings settings = _settings;
        float[] embedding;
        try
        {
            // The embedder is created, used and disposed on the thread pool for this one
            // computation.
            embedding = await Task.Run(() =>
            {
                using var embedder = new SherpaSpeakerEmbedder(speakerModel, settings.NumThreads, settings.Provider);
                return embedder.Compute(samples, IAudioCapture.SampleRate);
            });
        }
        catch (Exception ex)
        {
            EnrollmentStatus = $"Training failed: {ex.Message}";
            return;
        }
        finally
        {
            // Training counts as running until the voiceprint is computed or has failed.
            IsEnrolling = false;
            // Runs even when the catch returns, so a failed computation still leaves training and
            // lets metering resume.
            UpdateMonitor();
        }

        // An empty embedding means no voiceprint could be extracted, and nothing is saved.
        if (embedding.Length == 0)
        {
            EnrollmentStatus = "Couldn't extract a voiceprint — try again in a quieter spot.";
            return;
        }

        bool saved = ApplyEnrolledVoiceprint(embedding);
        // The duration uses F0. For example, 240,000 samples at 16 kHz shows "15s".
        EnrollmentStatus = $"✓ Voice trained ({samples.Length / (double)IAudioCapture.SampleRate:F0}s). Your lines will be marked “Me”.";
        if (saved) Notify("Voice profile saved — your lines will be marked “Me”.", ToastKind.Success);
        else Notify("Your voice profile couldn't be saved — it lasts only until Solvitro closes.", ToastKind.Warning);
    }

    /// <summary>
    /// Resets the same state as FinishEnrollmentAsync, but discards the buffered audio without
    /// computing anything.
    /// </summary>
    private void CancelEnrollment(string message)
    {
        StopEnrollTimer();
        _capture.Stop();
        _enrollBuffer.Clear();
        Level = 0;
        IsClipping = false;
        IsEnrolling = false;
        EnrollmentStatus = message;
        UpdateMonitor();
    }

    private void StopEnrollTimer()
    {
        // Does nothing when no timer exists. Unhooking Tick before dropping the reference keeps a
        // stopped timer from calling OnEnrollTick.
        if (_enrollTimer is null) return;
        _enrollTimer.Stop();
        _enrollTimer.Tick -= OnEnrollTick;
        _enrollTimer = null;
    }

    /// <summary>Persist a trained voiceprint and mark its speaker as "Me". False when the settings couldn't be saved.</summary>
    private bool ApplyEnrolledVoiceprint(float[] embedding)
    {
        // The voiceprint stays in settings and HasVoiceProfile becomes true even when saving
        // fails; the return value tells the caller which happened.
        _settings.MeVoiceprint = embedding;
        _settings.MeVoiceprintDim = embedding.Length;
        bool saved = true;
        try { SettingsStore.Save(_settings); } catch { saved = false; }
        HasVoiceProfile = true;

        // Reuses the session's existing "Me" speaker or creates one. Locking it keeps it set as
        // "Me", and ClearVoiceProfile unlocks it.
        SpeakerProfile me = _registry.Me ?? _registry.CreateSpeaker("Me");
        me.SetVoiceprint(embedding);
        me.Locked = true;
        _registry.MarkAsMe(me);

        // Marks the session dirty so the registry change is written with it.
        _sessionDirty = true;
        return saved;
    }

    /// <summary>Reuse the enrolled voiceprint for a new session's "Me" speaker.</summary>
    private void SeedEnrolledMe(int embeddingDim)
    {
        float[] enrolled = _settings.MeVoiceprint;
        // Nothing is injected when no voiceprint is stored or the session already has a "Me"
        // speaker.
        if (enrolled is not { Length: > 0 }) return;
        if (_registry.Me is not null) return;

        // Embeddings must come from the same speaker model — don't inject across it.
        if (_settings.MeVoiceprintDim != embeddingDim)
        {
            // A dimension mismatch means the voiceprint came from another speaker model, so it is
            // not used for this run.
            Notify("Your saved voice profile doesn't match the current speaker model — re-train it to use it.", ToastKind.Warning);
            return;
        }

        SpeakerProfile me = _registry.CreateSpeaker("Me");
        // The clone keeps the speaker's voiceprint from sharing its array with the saved settings.
        me.SetVoiceprint((float[])enrolled.Clone());
        me.Locked = true;
        _registry.MarkAsMe(me);
    }

    [RelayCommand]
    private async Task ExportTranscript()
    {
        // Suggests a timestamped Markdown file name; a null result means the dialog was cancelled
        // and nothing is written.
        string target = await _dialogs.PickSaveFileAsync(
            "Export transcript",
            $"transcript-{DateTime.Now:yyyyMMdd-HHmmss}.md",
            new[]
            {
                new FileTypeChoice("Markdown", new[] { "md" }),
                new FileTypeChoice("Plain text", new[] { "txt" }),
                new FileTypeChoice("Subtitles (SubRip)", new[] { "srt" }),
                new FileTypeChoice("Subtitles (WebVTT)", new[] { "vtt" })
            });
        if (target is null) return;

        try
        {
            // User notes are flushed first, so the export includes what was just typed. The
            // segments and speakers are then copied into lists.
            Notes.FlushUserNotes();
            List<TranscriptSegment> segments = _store.Segments.ToList();
            List<SpeakerProfile> speakers = _registry.Speakers.ToList();
            SpeakerLabelStyle style = Profile.SpeakerLabels;
            string otherLabel = Profile.OthersLabel;
            // The chosen extension picks the format, and any other extension is written as
            // Markdown. The subtitle formats leave out the session notes.
            string content = Path.GetExtension(target).ToLowerInvariant() switch
            {
                ".txt" => TranscriptExporter.ToPlainText(segments, speakers, _store.Notes, style, otherLabel),
                ".srt" => SubtitleExporter.ToSrt(segments, speakers, style, otherLabel),
                ".vtt" => SubtitleExporter.ToVtt(segments, speakers, style, otherLabel),
                _ => TranscriptExporter.ToMarkdown(segments, speakers, _store.Notes, style, otherLabel)
            };
            // The whole content is written in one AtomicFile.Write call; any exception becomes an
            // "Export failed" toast.
            AtomicFile.Write(target, content);
            string ext = Path.GetExtension(target).ToLowerInvariant();
            Notify(ext is ".srt" or ".vtt" ? "Subtitles exported." : "Transcript exported.", ToastKind.Success);
        }
        catch (Exception ex)
        {
            Notify($"Export failed: {ex.Message}", ToastKind.Error);
        }
    }

    /// <summary>
    /// Each of the three commands opens the same settings dialog at a different page.
    /// </summary>
    [RelayCommand] private Task OpenSettings() => OpenSettingsDialog(SettingsPage.General);
    [RelayCommand] private Task OpenAssistantSettings() => OpenSettingsDialog(SettingsPage.Assistant);
    [RelayCommand] private Task OpenAbout() => OpenSettingsDialog(SettingsPage.About);
}
