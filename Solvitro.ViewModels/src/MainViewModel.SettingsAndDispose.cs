using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

/// <summary>View-model for the main window.</summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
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
            Llm.OnProviderChanged();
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
            if (_settings.UseWhisperRefinement && _settings.RefinerEngine == AppSettings.RefinerParakeet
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

            if (_settings.UseWhisperRefinement && _settings.RefinerEngine == AppSettings.RefinerWhisper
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
        StopCapture(synchronousTeardown: true);
        _capture.Dispose();
        _dirtyTracker.Dispose();
    }
}
