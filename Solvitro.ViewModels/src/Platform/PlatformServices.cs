using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Security;

namespace Solvitro.ViewModels.Platform;

/// <summary>UI thread dispatcher abstraction.</summary>
public interface IUiDispatcher
{
    /// <summary>
    /// Queues the action on the UI thread; view models touch bound state only through this.
    /// </summary>
    void Post(Action action);
    /// <summary>
    /// Runs the action off the UI thread, for work that must not block the view.
    /// </summary>
    void PostBackground(Action action);
}

/// <summary>UI timer abstraction.</summary>
public interface IUiTimerFactory
{
    IUiTimer Create(TimeSpan interval);
}

public interface IUiTimer
{
    bool IsEnabled { get; }
    event Action? Tick;
    void Start();
    void Stop();
}

/// <summary>System clipboard access.</summary>
public interface IClipboardService
{
    /// <summary>
    /// Returns a string rather than throwing, so callers can show the outcome of the copy attempt.
    /// </summary>
    Task<string> TrySetTextAsync(string text);
    Task<string> TrySetMarkdownAsync(string markdown);
}

/// <summary>Open dialogs.</summary>
public interface IDialogService
{
    Task<string?> PickSaveFileAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeChoice> fileTypes);
    /// <summary>
    /// True only when the user accepts.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message);
}

/// <summary>Open shell windows, so the ViewModel stays testable and the view owns its window creation.</summary>
public interface IShellService
{
    /// <summary>
    /// Null when the user dismisses the window without confirming.
    /// </summary>
    Task<SessionConfigResult?> ShowSessionConfigAsync(SessionConfigRequest request);
    Task<bool> ShowSettingsAsync(AppSettings settings, IKeyProtector keyProtector, ApiKeyResolver keys, SettingsPage page);
    void ShowPromptViewer(string prompt);
}

/// <summary>Apply the theme and listen to system appearance.</summary>
public interface IThemeService
{
    ThemeMode Current { get; }
    event Action? SystemAppearanceChanged;
    /// <summary>Raised when a theme is applied.</summary>
    event Action<ThemeMode>? Applied;
    /// <summary>
    /// Listeners on Applied are raised with the mode that was just set.
    /// </summary>
    void Apply(ThemeMode mode);
}

/// <summary>Play back audio buffers.</summary>
public interface IAudioPlayer
{
    /// <summary>
    /// The sample rate must match the buffer, or playback runs at the wrong speed and pitch.
    /// </summary>
    Task<bool> PlayAsync(float[] samples, int sampleRate, CancellationToken ct = default);
}

/// <summary>Speak text aloud.</summary>
public interface ITextToSpeech
{
    Task<bool> SpeakAsync(string text, CancellationToken ct = default);
}

/// <summary>A speaker that never says anything.</summary>
public sealed class NoTextToSpeech : ITextToSpeech
{
    /// <summary>
    /// One shared instance is enough because the type holds no state.
    /// </summary>
    public static readonly NoTextToSpeech Instance = new();
    /// <summary>
    /// Completes at once with false, the same result a speaker reports when nothing was spoken, so
    /// callers need no null check.
    /// </summary>
    public Task<bool> SpeakAsync(string text, CancellationToken ct = default) => Task.FromResult(false);
}

public enum SettingsPage { General, Assistant, About }

/// <summary>
/// Creating tells the window whether it opens a new session or edits the current one.
/// </summary>
public sealed record SessionConfigRequest(
    System.Collections.Generic.IReadOnlyList<PromptTemplate> Templates,
    string SessionName,
    string TemplateName,
    string SessionContext,
    bool Creating,
    AppMode InitialMode);

public sealed record SessionConfigResult(
    string SessionName,
    string TemplateName,
    string SessionContext,
    AppMode SelectedMode);
