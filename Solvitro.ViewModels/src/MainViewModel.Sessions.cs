using Solvitro.Core.Audio;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Security;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;

namespace Solvitro.ViewModels;

/// <summary>The main window's view-model.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
	public MainViewModel(AppPlatform platform)
	{
		// ── State + engines ────────────────────────────────────────────────
		_appBaseDir   = AppContext.BaseDirectory;
		_registry     = new SpeakerRegistry();
		_store        = new TranscriptStore();
		_sessionAudio = new List<AudioClip>();
		_dirtyTracker = new SessionDirtyTracker();
		_enrollBuffer = new List<float>();
		_sessionId    = string.Empty;
		_sessionName  = string.Empty;

		// ── Platform services ──────────────────────────────────────────────
		_capture      = platform.Capture;
		_keyProtector = platform.KeyProtector;
		_uiTimers     = platform.Timers;
		_uiDispatcher = platform.Dispatcher;
		_clipboard    = platform.Clipboard;
		_theme        = platform.Theme;
		_dialogs      = platform.Dialogs;
		_shell        = platform.Shell;
		_speech       = platform.Speech;
		_player       = platform.Player;

		// ── Settings ───────────────────────────────────────────────────────
		_settings = SettingsStore.Load();
		_keys     = new ApiKeyResolver(_keyProtector);
		_autoTitler = new SessionAutoTitler(CreateLlm);
		EnsureDefaultTemplates();
		normalizeGain = _settings.NormalizeGain;
		inputGain     = _settings.InputGain;
		useDeviceAudio = _settings.UseDeviceAudio;
		isPinned      = _settings.IsPinned;
		sessionsCollapsed = _settings.SessionsCollapsed;
		transcriptCollapsed = _settings.TranscriptCollapsed;
		hasVoiceProfile = _settings.MeVoiceprint is { Length: > 0 };
		hasApiKey     = _keys.HasKey(_settings);
		assistantPlacement = AssistantLocality.Describe(_settings);

		currentMode = _settings.Mode;
		themeMode = _settings.ThemeMode;
		// The stored scale is snapped and written back so settings keep the value actually in use.
		textScale = ReadingScale.Snap(_settings.ReadingTextScale);
		_settings.ReadingTextScale = textScale;
		_theme.Apply(_settings.ThemeMode);    // initial pass over our own styles
		isHighContrast = _theme.Current == Core.Models.ThemeMode.HighContrast;
		_theme.SystemAppearanceChanged += OnSystemAppearanceChanged;

		_capture.NormalizeGain = _settings.NormalizeGain;
		_capture.InputGain     = (float)_settings.InputGain;
		_store.EmbeddingRetention = _settings.EmbeddingRetention;

		_captureClock = _uiTimers.Create(TimeSpan.FromSeconds(1));
		_captureClock.Tick += OnCaptureClockTick;

		// ── Child view-models and host wiring ──────────────────────────────
		Toasts = new ToastQueue(_uiTimers);
		Palette = new CommandPaletteViewModel(PaletteEntries);
		Tour = new GuidedTourViewModel(this, _uiTimers);
		Tour.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName != nameof(GuidedTourViewModel.IsActive))
				return;

			OnPropertyChanged(nameof(ShowsTourOffer));
			if (Tour.IsActive)
				IsHomeVisible = false;
		};

		// The transcript presenter is its own child, created before everything that feeds it.
		Transcript = new TranscriptViewModel(_store, _registry, _uiDispatcher, _clipboard, _uiTimers);
		Transcript.Audio = this;

		// Retention sweep, once, off the UI path: audio outlives its sessions by days, then goes.
		{
			var retention = _settings.AudioRetentionDays;
			// The sweep runs on a pool thread and reports failures only to the crash log, so
			// startup never waits on the disk or fails because of it.
			Task.Run(() =>
			{
				try
				{
					SessionAudio.Sweep(retention, DateTime.UtcNow);
					// Orphan sweep: audio whose session file is gone goes too.
					var knownSessions = Directory.EnumerateFiles(SessionLibrary.SessionsDir, "*.json")
						.Select(Path.GetFileNameWithoutExtension)
						.OfType<string>()
						.ToHashSet();
					SessionAudio.RemoveOrphans(SessionAudio.RootDirectory, knownSessions);
				}
				catch (Exception ex) { CrashLog.Write("audio-sweep", ex); }
			});
		}
		Speakers = new SpeakersViewModel(_registry, _store, _uiTimers);
		Llm = new LlmPanelViewModel(_store, _registry, _settings, CreateLlm, _uiTimers, _clipboard);
		Notes = new NotesViewModel(_store, _registry, _settings, CreateLlm, _uiTimers, _clipboard);
		Sessions = new SessionsViewModel(_uiTimers, _uiDispatcher)
		{
			NewRequested       = () => _ = PromptAndCreateSessionAsync(),
			SelectRequested    = item => ActivateSession(item),
			DeleteRequested    = item => _ = DeleteSessionAsync(item),
			ConfigureRequested = item => _ = ConfigureSessionAsync(item),
			RevealLineRequested = RevealLineAt,
			SearchExecutor     = new SessionSearchService().Search,
		};
		Llm.RevealLineRequested = id => RevealInTranscript(id);
		Transcript.SendToLlmRequested = segment => Llm.AskForSegment(segment);
		Transcript.RunActionRequested = (segment, template) => Llm.RunForSegment(segment, template);
		Transcript.CleanUpRequested = segment => Llm.CleanUpSegment(segment);
		Llm.StatusReporter = ReportProgress;
		Llm.Notifier = NotifyOutcome;
		Transcript.Notifier = NotifyOutcome;
		Llm.PromptViewer = ShowPrompt;
		Notes.StatusReporter = ReportProgress;
		Notes.Notifier = NotifyOutcome;
		Notes.NotesCommitted = () => _ = SuggestSessionTitleAsync();
		Notes.Mode = CurrentMode;
		Transcript.LabelStyle = Profile.SpeakerLabels;
		Transcript.OthersLabel = Profile.OthersLabel;
		Transcript.ShowsAnswerAction = Profile.UsesAnswerWorkflow;

		// A palette change re-themes every speaker color.
		_theme.Applied += applied =>
		{
			// Recolouring speakers changes observed speaker objects, which fires the dirty
			// tracker; the flag is put back afterwards so a theme change alone never causes a
			// save.
			var wasDirty = _sessionDirty;
			Speakers.RefreshColors();
			Transcript.RefreshSpeakerColors();
			_sessionDirty = wasDirty;             // a voice colour isn't a session edit
			IsHighContrast = applied == Core.Models.ThemeMode.HighContrast;
		};

		// ── Wire the children to the model ─────────────────────────────────
		Llm.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName is nameof(LlmPanelViewModel.ConversationContext)
				or nameof(LlmPanelViewModel.SelectedTemplate))
				_sessionDirty = true;
		};
		_dirtyTracker.Changed += () =>
		{
			_sessionDirty = true;
			Llm.InvalidateDelivery();
		};
		_dirtyTracker.Watch(_store.Segments);
		_dirtyTracker.Watch(_registry.Speakers);
		_store.NotesChanged += (_, _) => _sessionDirty = true;
		_store.Segments.CollectionChanged += (_, _) => OnWordCountChanged();
		Llm.History.CollectionChanged += (_, _) => _sessionDirty = true;

		// After every Sessions mutation.
		Sessions.Items.CollectionChanged += (_, _) =>
		{
			if (IsHomeVisible)
				RebuildHomeRecents();

			// Defensive guard for when a side path removes the active row without
			// going through DeleteSessionAsync (which handles its own reselect).
			if (ActiveSession is not null && !Sessions.Items.Contains(ActiveSession))
				SyncActiveSession();
		};

		// ── Capture → UI plumbing ──────────────────────────────────────────
		_capture.SamplesAvailable += OnSamples;
		_capture.LevelChanged += peak => UiPost(() =>
		{
			// Levels arrive even when nothing is listening; they are dropped unless capture,
			// monitoring or enrollment is on and not paused.
			if (!IsRunning && !IsMonitoring && !IsEnrolling) return;
			if (IsPaused) return;
			Level = peak;
			// A peak above 0.98 counts as clipping; a peak of 0.02 or more while recording counts
			// as speech heard.
			IsClipping = peak > 0.98;
			if (IsRunning && peak >= CaptureClock.AudibleLevel) MarkHeard();
		});
		// An unexpected device shutdown — Bluetooth disconnect, permission revoked.
		// Post to the UI dispatcher.
		_capture.CaptureStopped += ex => UiPost(() =>
		{
			// A device loss cancels whichever capture mode is running, checked in order:
			// enrollment, then monitoring, then recording.
			if (IsEnrolling)
				CancelEnrollment("Audio device stopped — voice training cancelled.");
			else if (IsMonitoring)
			{
				StopMonitor();
				Notify(ex is null ? "The audio device stopped unexpectedly."
					: $"The audio device stopped: {ex.Message}", ToastKind.Error, sticky: true);
			}
			else if (IsRunning)
			{
				Notify(ex is null ? "The audio device stopped unexpectedly."
					: $"The audio device stopped: {ex.Message}", ToastKind.Error, sticky: true);
				StopCapture();
			}
		});

		// ── Capture devices ────────────────────────────────────────────────
		RefreshDevices();   // also selects the saved microphone

		RefreshModelsPresence();
		if (ModelsMissing)
			Status = "Speech models aren't installed yet — press “Download models” (~380 MB, one time).";

		// ── Sessions and flush timer ───────────────────────────────────────
		LoadSessionLibrary();
		if (SettingsStore.LoadFailed)
			Notify("Settings couldn't be read — using the last backup or defaults. The unreadable file is kept as settings.json.corrupt.",
				ToastKind.Warning, null, null, true);
		_flushTimer = _uiTimers.Create(TimeSpan.FromSeconds(8));
		_flushTimer.Tick += () =>
		{
			if (_sessionDirty)
				FlushActive();
		};
		_flushTimer.Start();
		IsHomeVisible = true;   // Home is always what the app opens on
	}

	private void LoadSessionLibrary()
	{
		var headers = SessionLibrary.List(out var skipped);
		foreach (var header in headers)
		{
			var item = new SessionListItem
			{
				Id        = header.Id,
				Name      = header.Name,
				CreatedAt = header.CreatedAt,
				UpdatedAt = header.UpdatedAt,
				Mode      = header.Mode,
			};
			// Each row shows the stats stored in its header, so listing sessions never loads every
			// transcript.
			item.Apply(header.Stats);   // no transcript fetch per row — lazy for big libraries
			item.PropertyChanged += OnSessionItemChanged;
			Sessions.Items.Add(item);
		}

		// At startup the first listed session is opened without flushing, since nothing was open
		// before it; an empty library gets a fresh session instead.
		if (Sessions.Items.Count > 0)
		{
			ActivateSession(Sessions.Items[0], flushCurrent: false);
			Sessions.SelectQuietly(Sessions.Items[0]);
		}
		else
			CreateNewSession(persistCurrent: false);

		if (skipped > 0)
			Notify($"{skipped} saved session file(s) couldn't be read and are hidden — the files are kept in the sessions folder.",
				ToastKind.Warning, null, null, true);
	}

	/// <summary>
	/// With persistCurrent false the outgoing session is not flushed or discarded; the startup and
	/// delete paths use that because there is either nothing open or the open session was just
	/// removed.
	/// </summary>
	private void CreateNewSession(bool persistCurrent)
	{
		IsHomeVisible = false;   // a session opens in the workspace, whatever Home was showing
		if (persistCurrent)
			FlushOutgoingSession();   // title edits on the old row win over its UpdatedAt
		if (IsRunning) StopCapture();
		Notes.CancelRefresh();
		Llm.OnSessionSwitching();
		_store.Clear();
		_registry.Clear();
		CurrentMode = _settings.Mode;
		Llm.SelectTemplate(ModeProfile.For(CurrentMode).DefaultPromptTone);
		Llm.LoadHistory(null);
		Notes.OnSessionChanged();
		_sessionCreatedAt = DateTimeOffset.Now;
		_sessionId   = Guid.NewGuid().ToString("N");
		// This format must match the one IsSessionUntitled uses, or a fresh session would not
		// count as untitled and would never be discarded or auto-titled.
		_sessionName = _sessionCreatedAt.LocalDateTime.ToString("MMM d, h:mm tt");
		_sessionGist = null;
		_sessionAudio = new List<AudioClip>();
		_sessionDirty = false;
		_autoTitler.Reset();
		var item = new SessionListItem { Id = _sessionId, Name = _sessionName,
			CreatedAt = _sessionCreatedAt, UpdatedAt = _sessionCreatedAt, Mode = CurrentMode };
		item.PropertyChanged += OnSessionItemChanged;
		Sessions.Items.Insert(0, item);
		Sessions.SelectQuietly(item);
		SyncActiveSession();
		// The new session is written to disk at once, so it exists as a file even if the app
		// closes before anything is recorded.
		FlushActive();
		Diagnostics = string.Empty;
		Status = "New session: " + _sessionName;
	}

	private async Task PromptAndCreateSessionAsync()
	{
		var defaultName = DateTimeOffset.Now.LocalDateTime.ToString("MMM d, h:mm tt");
		var result = await _shell.ShowSessionConfigAsync(
			new SessionConfigRequest(
				_settings.PromptTemplates,
				SessionName: defaultName,
				// A new session starts in the default mode, with that mode's prompt tone.
				TemplateName: ModeProfile.For(_settings.Mode).DefaultPromptTone,
				SessionContext: _settings.ConversationContext,
				Creating: true,
				InitialMode: _settings.Mode));
		if (result is null) return;  // user cancelled

		// The dialog is awaited before anything is torn down, so cancelling leaves the current
		// session untouched.
		CreateNewSession(persistCurrent: true);
		// The mode is applied before the config, so the template chosen in the sheet replaces the
		// mode's default tone instead of being replaced by it.
		ApplySessionMode(result.SelectedMode);
		// A kept default name gives way to the new session's own stamp, which may be a minute
		// later, so the session still counts as untitled.
		ApplyConfigToActiveSession(result.SessionName == defaultName ? result with { SessionName = _sessionName } : result);
	}

	/// <summary>
	/// The per-session mode switch: applies the chosen mode and its defaults.
	/// </summary>
	private void ApplySessionMode(AppMode mode)
	{
		if (CurrentMode == mode) return;
		CurrentMode = mode;
		ApplyModeDefaults(ModeProfile.For(mode));
		// The mode is part of the session; save it.
		_sessionDirty = true;
	}

	/// <summary>
	/// Re-open the session setup sheet for any session — active or in the library.
	/// Active changes land immediately (no hop through Home); inactive changes are
	/// applied to the persisted file on disk.
	/// </summary>
	private async Task ConfigureSessionAsync(SessionListItem item)
	{
		var isActive = item.Id == _sessionId;
		string? defaultTemplate;
		string defaultContext;

		if (isActive)
		{
			defaultTemplate = Llm.SelectedTemplate?.Name;
			defaultContext = Llm.ConversationContext;
		}
		else
		{
			try
			{
				var saved = SessionLibrary.Load(item.Id);
				defaultTemplate = saved.PromptTemplateName;
				defaultContext = saved.ConversationContext ?? string.Empty;
			}
			catch (Exception ex)
			{
				Notify($"Couldn't open the session: {ex.Message}", ToastKind.Error);
				return;
			}
		}

		var result = await _shell.ShowSessionConfigAsync(new SessionConfigRequest(
			_settings.PromptTemplates,
			SessionName: item.Name,
			TemplateName: defaultTemplate,
			SessionContext: defaultContext,
			Creating: false,
			InitialMode: item.Mode.GetValueOrDefault()));

		if (result is null)
			return;

		if (isActive)
		{
			ApplyConfigToActiveSession(result);
			Notify("Session settings saved.", ToastKind.Success);
			return;
		}

		// Inactive session — apply to the persisted file.
		if (item.Name != result.SessionName)
			item.Name = result.SessionName;

		try
		{
			// The file is read again here, not reused from the earlier load, because the dialog
			// was open in between. Only context, template and UpdatedAt change; the rename above
			// has already saved the name through OnSessionItemChanged.
			var persisted = SessionLibrary.Load(item.Id) with
			{
				ConversationContext = string.IsNullOrWhiteSpace(result.SessionContext) ? null : result.SessionContext,
				PromptTemplateName  = result.TemplateName,
				UpdatedAt           = DateTimeOffset.Now,
			};
			SessionLibrary.Save(persisted);
			item.UpdatedAt = persisted.UpdatedAt;
			Notify("Session settings saved.", ToastKind.Success);
		}
		catch (Exception ex)
		{
			Notify($"Couldn't save the session: {ex.Message}", ToastKind.Error);
		}
	}

	/// <summary>The ⚙ toolbar button — configure the active session.</summary>
	[RelayCommand]
	private async Task ConfigureActiveSession()
	{
		var item = Sessions.Items.FirstOrDefault(s => s.Id == _sessionId);
		if (item is not null)
			await ConfigureSessionAsync(item);
	}

	/// <summary>Apply the result of the session-config sheet to the active session.</summary>
	private void ApplyConfigToActiveSession(SessionConfigResult result)
	{
		var item = Sessions.Items.FirstOrDefault(s => s.Id == _sessionId);
		if (item is not null && item.Name != result.SessionName)
			item.Name = result.SessionName;

		Llm.ConversationContext = result.SessionContext;
		Llm.SelectTemplate(result.TemplateName);
		_sessionDirty = true;
		FlushActive();
	}

	/// <summary>Switch to a session: flush the current one, load the selected one.</summary>
	private void ActivateSession(SessionListItem item, bool flushCurrent = true)
	{
		IsHomeVisible = false;   // switching to a session always leaves Home for the workspace
		// This check comes after leaving Home, so picking the already-open session still brings
		// back the workspace without reloading it.
		if (item.Id == _sessionId) return;
		if (flushCurrent) FlushOutgoingSession();   // shared logic — never leaks userNotes
		if (IsRunning) StopCapture();
		Notes.CancelRefresh();
		Llm.OnSessionSwitching();

		PersistedSession persisted;
		try { persisted = SessionLibrary.Load(item.Id); }
		catch (Exception ex)
		{
			Notify($"Couldn't open the session: {ex.Message}", ToastKind.Error);
			return;
		}

		// Clearing the id first makes any flush fired while Restore repopulates the store and
		// registry return early, so the half-loaded session is never saved over the file just
		// read. The real id is set only after Restore succeeds; if it throws, the id stays empty
		// and no session is active until another is chosen.
		_sessionId = string.Empty;  // guard: prevent Restore from triggering a spurious flush
		try
		{
			SessionStore.Restore(persisted, _registry, _store);
			_sessionId    = persisted.Id;
			_sessionName  = persisted.Name;
			_sessionGist  = persisted.Gist;
			_sessionAudio = SessionAudio.Existing(persisted.Id, persisted.AudioClips);   // vanished files are just gone
			Transcript.RefreshAudio();
			_sessionCreatedAt = persisted.CreatedAt;
			_autoTitler.Reset();
			// A session remembers the workflow it was captured under.
			CurrentMode = persisted.Mode.GetValueOrDefault();
			Notes.OnSessionChanged();
			// A session without its own context uses the current global default, not an empty one.
			Llm.ConversationContext = persisted.ConversationContext ?? _settings.ConversationContext;
			Llm.SelectTemplate(persisted.PromptTemplateName);
			Llm.LoadHistory(persisted.Answers);
			_sessionDirty = false;
			Diagnostics = string.Empty;
			Status = "Session: " + _sessionName;
			SyncActiveSession();
		}
		catch (Exception ex)
		{
			_sessionDirty = false;
			Notify($"Couldn't open the session: {ex.Message}", ToastKind.Error);
		}
	}

	private async Task DeleteSessionAsync(SessionListItem item)
	{
		if (!await _dialogs.ConfirmAsync("Delete session", $"Delete the session “{item.Name}”? This can't be undone."))
			return;

		try { SessionLibrary.Delete(item.Id); }
		catch (Exception ex) { Notify($"Couldn't delete the session file: {ex.Message}", ToastKind.Error); }

		item.PropertyChanged -= OnSessionItemChanged;
		// The id is compared before it is cleared; clearing it before removing the row stops the
		// collection-changed handler and any flush from writing the deleted session back.
		var wasActive = item.Id == _sessionId;
		if (wasActive)
			_sessionId = string.Empty;   // don't flush a deleted session
		Sessions.Items.Remove(item);

		// Deleting an inactive row leaves the open session as it is. Deleting the active one opens
		// the top remaining row, or a fresh session when the list is empty, without flushing the
		// session that was just removed.
		if (!wasActive) return;
		var next = Sessions.Items.FirstOrDefault();
		if (next is not null)
		{
			ActivateSession(next, flushCurrent: false);
			Sessions.SelectQuietly(next);
		}
		else
			CreateNewSession(persistCurrent: false);
	}

	private void OnSessionItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(SessionListItem.Name) || sender is not SessionListItem item) return;

		if (item.Id == _sessionId)
		{
			_sessionName = item.Name;
			// FlushActive saves even when nothing else is dirty, so a rename alone is always
			// persisted.
			FlushActive();   // UpdatedAt moves to now — renamed sessions climb the list
			return;
		}

		try
		{
			// For a row that is not open, the rename is written straight into its file with a
			// fresh UpdatedAt.
			var persisted = SessionLibrary.Load(item.Id) with { Name = item.Name, UpdatedAt = DateTimeOffset.Now };
			SessionLibrary.Save(persisted);
			item.UpdatedAt = persisted.UpdatedAt;
		}
		catch (Exception ex) { Notify($"Couldn't rename the session on disk: {ex.Message}", ToastKind.Error); }
	}

	/// <summary>
	/// Flushes the session the user is leaving. Also honours the "don't save empty
	/// sessions" setting by discarding an empty session instead of saving it.
	/// </summary>
	private void FlushOutgoingSession()
	{
		// Returns on an empty id, which DeleteSessionAsync, DiscardActiveSession and
		// ActivateSession set on purpose to block a save.
		if (string.IsNullOrEmpty(_sessionId)) return;
		Notes.FlushUserNotes();   // debounced typing must survive the session change
		// An untouched session is deleted instead of saved when the setting asks for it. User
		// notes are flushed first so that typing still waiting on the debounce counts toward
		// emptiness.
		if (_settings.DiscardEmptySessions && IsActiveSessionEmpty)
		{
			DiscardActiveSession();
			return;
		}
		if (_sessionDirty) FlushActive();
	}

	/// <summary>
	/// Nothing of the user's in the active session: no segments, no notes, no history,
	/// and it still has the name it was born with. One rename and it is someone's session.
	/// </summary>
	private bool IsActiveSessionEmpty =>
		_store.Segments.Count == 0
		&& string.IsNullOrWhiteSpace(_store.UserNotes) && string.IsNullOrWhiteSpace(_store.AiNotes)
		&& Llm.History.Count == 0 && IsSessionUntitled;

	/// <summary>
	/// Removes the current (empty) session from disk and the rail — the inverse of a
	/// flush, for sessions the user opened and left without leaving a trace.
	/// </summary>
	private void DiscardActiveSession()
	{
		var id = _sessionId;
		// The id is cleared before the delete so that FlushActive, which returns on an empty id,
		// cannot write the file back while the row is still on the rail.
		_sessionId = string.Empty;     // a flush from here would re-create the file the guards exist to stop
		_sessionDirty = false;
		try { SessionLibrary.Delete(id); }
		catch (Exception ex)
		{
			Notify($"Couldn't discard the empty session: {ex.Message}", ToastKind.Error);
		}
		var item = Sessions.Items.FirstOrDefault(s => s.Id == id);
		if (item is null)
			return;

		item.PropertyChanged -= OnSessionItemChanged;
		// A flush can land off the UI thread (the title suggester is one); removing the
		// row there races whatever else is mid-mutation on the rail.
		UiPost(() => Sessions.Items.Remove(item));
		SyncActiveSession();
	}

	/// <summary>
	/// A save error never escapes. The first failure in a row is logged and raised as a toast;
	/// every failure refreshes the persistent warning; the first success afterward clears it. The
	/// flush timer retries while the session stays dirty.
	/// </summary>
	private void FlushActive()
	{
		if (string.IsNullOrEmpty(_sessionId)) return;
		try
		{
			Notes.FlushUserNotes();
			var session = SessionStore.Capture(_registry, _store, _sessionId, _sessionName,
				_sessionCreatedAt, CurrentMode, Llm.ConversationContext, Llm.SelectedTemplate?.Name,
				_sessionGist, CurrentAudioClips(), Llm.SavedAnswers());
			SessionLibrary.Save(session);
			// The dirty flag is cleared only after a successful save, so a failed save is retried
			// on the next 8-second tick.
			_sessionDirty = false;

			// Refresh this row's card from the session just saved.
			var item = Sessions.Items.FirstOrDefault(s => s.Id == _sessionId);
			if (item is not null)
			{
				item.UpdatedAt = session.UpdatedAt;
				item.Mode = CurrentMode;
				// The row card is rebuilt from the session just saved, with 150 passed to
				// SessionSummary.Compute.
				item.Apply(SessionSummary.Compute(session, 150));
			}
			// Healthy again — say so, quietly, once.
			if (_flushFailing)
			{
				_flushFailing = false;
				PersistentWarning = string.Empty;
				Notify("The session is saving again.", ToastKind.Success);
			}
		}
		catch (Exception ex)
		{
			// One line, and the cause, the first time it fails.
			if (!_flushFailing)
			{
				_flushFailing = true;
				CrashLog.Write("session-flush", ex);   // named, unconditional, durable
				Notify($"This session isn't saving: {ex.Message}", ToastKind.Error);
			}
			// Every time, not once: the warning stays up while saving keeps failing.
			PersistentWarning = $"⚠ Session is NOT saving — {ex.Message} (retrying every 8 s)";
			Status = PersistentWarning;
		}
	}

	/// <summary>
	/// The crash path: a last save of whatever the last tick had not written. Never throws.
	/// </summary>
	public void TryFlushForCrash()
	{
		try { FlushActive(); }
		catch { /* nothing more to do on the way down */ }
	}

	/// <summary>True while the session still carries its date-stamped starter name.</summary>
	private bool IsSessionUntitled =>
		_sessionName == _sessionCreatedAt.LocalDateTime.ToString("MMM d, h:mm tt");

	/// <summary>
	/// Named sessions are findable sessions; date stamps are invisible in a filtered
	/// list. Suggests a title for a session that still has its starter name; the manual
	/// rename path stays instantly local.
	/// </summary>
	private async Task SuggestSessionTitleAsync()
	{
		// This only runs while the starter name is still in place and there is at least one
		// segment to name the session from.
		if (!IsSessionUntitled || _store.Segments.Count == 0) return;

		var sessionId = _sessionId;
		if (string.IsNullOrEmpty(sessionId)) return;

		var result = await _autoTitler.SuggestAsync(
			_store.Segments.ToList(),
			_registry.Speakers.ToList());
		if (result is null) return;

		var item = Sessions.Items.FirstOrDefault(s => s.Id == sessionId);
		// The await can span a session switch or a manual rename, so the id and starter name are
		// checked again before the title is applied, which keeps a suggestion from landing on the
		// wrong session or overwriting a name the user chose.
		if (item is null || _sessionId != sessionId || !IsSessionUntitled) return;

		_sessionGist = result.Gist;
		_sessionDirty = true;
		// Setting the name goes through OnSessionItemChanged, which saves the active session, so
		// the gist set above is written in the same flush.
		item.Name = result.Title;
		Notify($"Named this session “{result.Title}”.", ToastKind.Info);
	}

	/// <summary>
	/// Keeps prompt defaults current across releases without wiping custom templates.
	/// </summary>
	private void EnsureDefaultTemplates()
	{
		// Settings with no template list get an empty one before the merge.
		_settings.PromptTemplates ??= [];
		var defaultNames = DefaultPrompts.All.Select(d => d.Name).ToHashSet();
		var custom = _settings.PromptTemplates.Where(t => !defaultNames.Contains(t.Name)).ToList();

		// Built-in templates are always replaced with the current defaults, listed first, and
		// custom templates follow. A custom template that has the same name as a built-in one is
		// dropped.
		_settings.PromptTemplates = new List<PromptTemplate>(DefaultPrompts.All);
		_settings.PromptTemplates.AddRange(custom);
	}
}
