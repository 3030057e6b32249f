using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

/// <summary>View-model for the main window.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ListeningSourceText))]
    public partial AudioInputDevice? SelectedDevice { get; set; }

    /// <summary>
    /// IsRunning gates downloading models and pausing, so both commands re-evaluate whenever it
    /// flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanEnroll), nameof(ShowsSetupCards), nameof(ShowsHome),
        nameof(ShowsAudioButton), nameof(ShowsTalkPacing), nameof(CaptureButtonText), nameof(StatusLine), nameof(IsLive))]
    [NotifyCanExecuteChangedFor(nameof(DownloadModelsCommand), nameof(TogglePauseCommand))]
    public partial bool IsRunning { get; set; }

    /// <summary>
    /// Warming up has no live session yet, so pausing must re-check its CanExecute as this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine), nameof(ListeningDetailText))]
    [NotifyCanExecuteChangedFor(nameof(TogglePauseCommand))]
    public partial bool IsWarmingUp { get; set; }

    /// <summary>
    /// Whether the running capture is paused. Distinct from <see cref="IsRunning"/> (a live session exists)
    /// and <see cref="IsWarmingUp"/> (none exists yet).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine), nameof(IsLive), nameof(CaptureStateText), nameof(PauseButtonText))]
    public partial bool IsPaused { get; set; }

    /// <summary>A standing notice (e.g. "audio processing hit an error") the regular transcript status can't carry — it's overwritten by every new line.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLine))]
    public partial string? PersistentWarning { get; set; }

    /// <summary>A short, factual progress line ("Preparing models… 62%").</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLine))]
    public partial string? ProgressText { get; set; }

    /// <summary>The end-of-session recap.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLine))]
    public partial string? CaptureSummary { get; set; }

    /// <summary>The ticking elapsed-time line shown while a live capture runs.</summary>
    [ObservableProperty] public partial string CaptureElapsedText { get; set; } = string.Empty;

    /// <summary>Whether the input level has stayed low long enough to call out "no audio".</summary>
    [ObservableProperty] public partial bool IsInputSilent { get; set; }

    /// <summary>True while the standalone level-only monitor is running.</summary>
    [ObservableProperty] public partial bool IsMonitoring { get; set; }

    /// <summary>Whether the audio popover is open.</summary>
    [ObservableProperty] public partial bool IsAudioMenuOpen { get; set; }
    /// <summary>
    /// Enrolling counts against being idle, so capture and enrollment stay mutually exclusive in
    /// the UI.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] public partial bool IsEnrolling { get; set; }
    [ObservableProperty] public partial string Status { get; set; } = "idle";

    /// <summary>The engine's measured speed, shown while a live session runs.</summary>
    [ObservableProperty] public partial string Diagnostics { get; set; } = string.Empty;

    [ObservableProperty] public partial double Level { get; set; }

    /// <summary>Whether the input is loud enough to be distorting.</summary>
    [ObservableProperty] public partial bool IsClipping { get; set; }
    /// <summary>
    /// Gain settings are persisted when the audio popover closes or on dispose, not on every
    /// change.
    /// </summary>
    [ObservableProperty] public partial bool NormalizeGain { get; set; } = true;
    [ObservableProperty] public partial double InputGain { get; set; } = 3.0;

    /// <summary>True when the capture source is device audio rather than a microphone.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowMicPicker), nameof(ShowDeviceNote), nameof(UseMicSource), nameof(UseDeviceSource), nameof(ListeningSourceText))]
    public partial bool UseDeviceAudio { get; set; }

    [ObservableProperty] public partial string EnrollmentStatus { get; set; } = string.Empty;
    /// <summary>Whether a voice profile is stored on disk — drives the "Voice saved" indicator.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowsVoiceCard), nameof(ShowsSetupCards))] public partial bool HasVoiceProfile { get; set; }

    [ObservableProperty] public partial bool IsPinned { get; set; }

    private async Task OpenSettingsDialog(SettingsPage page)
    {
        // Nothing below runs when the dialog is cancelled, so no settings are applied or models
        // downloaded.
        if (await _shell.ShowSettingsAsync(_settings, _keyProtector, _keys, page))
        {
            ThemeMode = _settings.ThemeMode;
            _theme.Apply(_settings.ThemeMode);
            TextScale = ReadingScale.Snap(_settings.ReadingTextScale);
            Llm.RefreshTemplates();
            // Settings may have switched the provider, so any summary wired to the old one is
            // dropped here, after the templates are refreshed.
            Llm.OnProviderChanged();  // the provider may have changed in Settings — drop any summary wired to the old one
            HasApiKey = _keys.HasKey(_settings);
            // The key (or its absence) may have changed where asking the AI sends the transcript.
            AssistantPlacement = AssistantLocality.Describe(_settings);
            // Settings are saved even mid-capture, but a running session keeps some of its old
            // settings until capture restarts.
            Notify("Settings saved." + (IsRunning ? " Some changes apply after you restart capture." : string.Empty),
                ToastKind.Success);

            // Ticking the denoiser on with no model on disk downloads it now.
            if (_settings.UseSpeechDenoise && !ModelInstaller.DenoiseModelPresent(ModelsRoot, _settings))
            {
                // A failed download is reported, not rethrown, so the punctuation and refiner
                // checks below still run. Re-ticking the option retries it.
                try
                {
                    await new ModelInstaller().InstallDenoiseAsync(ModelsRoot, _settings,
                        new Progress<string>(ReportProgress));
                    NotifyOutcome("Denoise model installed.", ToastKind.Success);
                }
                catch (Exception ex)
                {
                    NotifyOutcome($"Couldn't download the denoise model: {ex.Message} — re-tick it to retry.", ToastKind.Error);
                }
            }

            // Only a missing model triggers a download, so reopening Settings with the model
            // present downloads nothing.
            if (_settings.UsePunctuation && !ModelInstaller.PunctuationModelPresent(ModelsRoot, _settings))
                await DownloadPunctuationModelAsync();

            // Turning on accuracy mode (a refiner engine was selected) with no model on disk downloads it now.
            if (_settings.UseWhisperRefinement && _settings.RefinerEngine == "parakeet"
                && !ModelInstaller.ParakeetModelPresent(ModelsRoot, _settings))
            {
                try
                {
                    await new ModelInstaller().InstallParakeetAsync(ModelsRoot, _settings,
                        new Progress<string>(ReportProgress));
                    NotifyOutcome("Parakeet model installed — accuracy mode is ready.", ToastKind.Success);
                }
                catch (Exception ex)
                {
                    // Only the refiner model matching the selected engine is installed. Switching
                    // engines later downloads the other one on the next save.
                    NotifyOutcome(
                        $"Couldn't download the Parakeet model: {ex.Message} — re-open Settings and re-select it to retry.",
                        ToastKind.Error);
                }
            }

            if (_settings.UseWhisperRefinement && _settings.RefinerEngine == "whisper"
                && !ModelInstaller.WhisperModelPresent(ModelsRoot, _settings))
            {
                try
                {
                    await new ModelInstaller().InstallWhisperAsync(ModelsRoot, _settings,
                        new Progress<string>(ReportProgress));
                    NotifyOutcome("Whisper model installed — accuracy mode is ready.", ToastKind.Success);
                }
                catch (Exception ex)
                {
                    NotifyOutcome(
                        $"Couldn't download the Whisper model: {ex.Message} — re-open Settings and re-select it to retry.",
                        ToastKind.Error);
                }
            }
        }
    }

    /// <summary>Open the prompt viewer with the given prompt; a no-op when there is none.</summary>
    private void ShowPrompt(string? prompt)
    {
        // A null or empty prompt returns early, so the viewer never opens blank.
        if (string.IsNullOrEmpty(prompt))
            return;

        _shell.ShowPromptViewer(prompt);
    }

    public void Dispose()
    {
        // Unhook the theme event first so a system appearance change during teardown can't reach a
        // half-disposed view-model.
        _theme.SystemAppearanceChanged -= OnSystemAppearanceChanged;
        _flushTimer.Stop();
        StopEnrollTimer();
        IsEnrolling = false;
        // Clearing this flag also persists the gain and mic settings through
        // OnIsAudioMenuOpenChanged, so the flag is cleared before the explicit persist and before
        // capture stops.
        IsAudioMenuOpen = false;  // also persists the gain/mic settings, via OnIsAudioMenuOpenChanged
        // Persist again in case the popover was never opened, so the change handler never fired.
        PersistAudioSettings();   // in case the window closes without the popup ever being shown
        // Capture is stopped before _capture is disposed, so no session is left running against a
        // disposed capture object.
        StopCapture(clearStatus: true);
        _capture.Dispose();
        _dirtyTracker.Dispose();
    }
}
