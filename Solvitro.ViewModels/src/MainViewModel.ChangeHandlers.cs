/*
 * Routes property-change callbacks on the main view model into the audio capture, saved settings
 * and child view models. Device and audio-source changes restart the monitor, while gain values go
 * to both capture and settings. Compact mode and the home view collapse side panels and remember
 * enough state to put them back later. A guard flag tells home-driven collapses apart from the
 * user's own.
 */
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable, IGuidedTourHost, ITranscriptAudio
{
    partial void OnSelectedDeviceChanged(AudioInputDevice? value) => RestartMonitor();

    /// <summary>
    /// Child view models may not exist yet, so each is checked before it is told capture started or
    /// stopped.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        if (Llm is not null)
        {
            Llm.IsCapturing = value;
        }
        if (Transcript is not null)
        {
            Transcript.IsCapturing = value;
        }
    }

    partial void OnIsAudioMenuOpenChanged(bool value) => UpdateMonitor();

    partial void OnNormalizeGainChanged(bool value)
    {
        _capture.NormalizeGain = value;
        _settings.NormalizeGain = value;
    }

    partial void OnInputGainChanged(double value)
    {
        _capture.InputGain = (float)value;
        _settings.InputGain = value;
    }

    partial void OnUseDeviceAudioChanged(bool value) => RestartMonitor();

    partial void OnTextScaleChanged(double value)
    {
        // An unchanged scale returns early, so setting the same value again neither saves nor
        // shows a toast.
        if (_settings is null || _settings.ReadingTextScale == value)
        {
            return;
        }

        _settings.ReadingTextScale = value;
        try
        {
            SettingsStore.Save(_settings);
        }
        catch
        {
            // Best effort; the scale is saved again at quit.
        }

        // The previous toast is dismissed first, so repeated size changes leave only one hint on
        // screen.
        if (_textSizeToast is not null)
        {
            Toasts.Dismiss(_textSizeToast);
        }
        string hint = value == ReadingScale.Default ? " (default)" : " · Ctrl+0 resets";
        _textSizeToast = Toasts.Show("Text size " + ReadingScale.Percent(value) + hint, ToastKind.Info, null, null, false);
    }

    partial void OnSessionsCollapsedChanged(bool value)
    {
        // A collapse the user makes clears the home mark, so leaving home will not undo the user's
        // choice.
        if (!_applyingHomeChrome)
        {
            _homeAutoCollapsedSessions = false;
        }
    }

    partial void OnIsCompactChanged(bool value)
    {
        // The panel states are saved before they are forced shut, so leaving compact mode restores
        // them.
        if (value)
        {
            IsAudioMenuOpen = false;
            _preCompactSessions = SessionsCollapsed;
            _preCompactTranscript = TranscriptCollapsed;
            SessionsCollapsed = true;
            TranscriptCollapsed = true;
        }
        else
        {
            SessionsCollapsed = _preCompactSessions;
            TranscriptCollapsed = _preCompactTranscript;
        }
    }

    partial void OnCurrentModeChanged(AppMode value)
    {
        ModeProfile profile = ModeProfile.For(value);
        if (Notes is not null)
        {
            Notes.Mode = value;
        }
        if (Transcript is not null)
        {
            Transcript.LabelStyle = profile.SpeakerLabels;
            Transcript.OthersLabel = profile.OthersLabel;
            Transcript.ShowsAnswerAction = profile.UsesAnswerWorkflow;
        }
        Llm?.ResetAnswerView();
    }

    partial void OnIsHomeVisibleChanged(bool value)
    {
        if (value)
        {
            RefreshHome();
            // Only an open panel is collapsed and marked; the guard stops
            // OnSessionsCollapsedChanged from clearing that mark.
            if (!SessionsCollapsed)
            {
                _applyingHomeChrome = true;
                SessionsCollapsed = true;
                _applyingHomeChrome = false;
                _homeAutoCollapsedSessions = true;
            }
        }
        else if (_homeAutoCollapsedSessions)
        {
            _homeAutoCollapsedSessions = false;
            SessionsCollapsed = false;
        }
    }
}
