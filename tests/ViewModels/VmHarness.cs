/*
 * Builds a MainViewModel over the real Core for tests, replacing every platform service with a
 * double that the test drives by hand. The constructor points XDG_CONFIG_HOME and XDG_DATA_HOME at
 * a private temp folder, writes empty model files, runs the optional seed and saves settings, and
 * only then creates the view model. Dispose puts the variables back and deletes the folder. These
 * variables belong to the whole process, so every harness changes them for all code running at the
 * time. Tests feed audio through FakeCapture.Feed, advance time with ManualTimers.Tick, and wait
 * for off-thread work with WaitFor.
 */
using Solvitro.Core.Audio;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Security;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Tests.ViewModels;

/// <summary>
/// A MainViewModel built the way App builds it, over the real Core, from test-double platform
/// services: capture fed by the test, timers ticked by the test, dispatcher inline. Config, data
/// and models live in a temp folder; the models are empty placeholder files.
/// </summary>
public sealed class VmHarness : IDisposable
{
    /// <summary>
    /// Each harness gets its own root, named with a GUID in "N" format (32 hex digits, no hyphens),
    /// so leftover folders from different harnesses never collide.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "solvitro-vm-" + Guid.NewGuid().ToString("N"));
    public readonly FakeCapture Capture = new();
    public readonly ManualTimers Timers = new();
    public readonly FakeTheme Theme = new();
    public readonly FakeDialogs Dialogs = new();
    public readonly FakeShell Shell = new();
    public readonly MainViewModel Vm;
    /// <summary>
    /// The earlier values are kept for Dispose; a null here means the variable was unset, and
    /// passing null back to SetEnvironmentVariable removes it again.
    /// </summary>
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <param name="seed">Runs before the view model exists: adjust settings, save sessions.</param>
    public VmHarness(Action<AppSettings>? seed = null)
    {
        // The folders must exist, or .NET ignores the variables.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        var settings = new AppSettings { ModelsRoot = Path.Combine(Root, "models") };
        // Writes a zero-length file at the resolved path of each model that
        // ModelInstaller.Required lists for these settings, creating parent folders first.
        foreach (var model in ModelInstaller.Required(settings))
        {
            var path = ModelPaths.Resolve(settings.ModelsRoot, model.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, []);
        }
        // The seed runs after the model files exist and before the save, so its changes are what
        // the view model loads.
        seed?.Invoke(settings);
        SettingsStore.Save(settings);
        // The view model is created last, once the variables point at the temp folders and the
        // settings file is written.
        Vm = new MainViewModel(new AppPlatform(Capture, new PlainKeys(), Timers, new InlineDispatcher(), new FakeClipboard(),
            Theme, Dialogs, Shell, NoTextToSpeech.Instance, NoAudioPlayer.Instance));
    }

    /// <summary>Saves a session with one line per text, one second apart, through Core's own capture path.</summary>
    public static PersistedSession SaveSession(string name, DateTimeOffset at, params string[] lines)
    {
        var registry = new SpeakerRegistry();
        var store = new TranscriptStore();
        var speaker = registry.CreateSpeaker("Dana");
        for (int i = 0; i < lines.Length; i++)
            store.AppendOrMerge(speaker, new FinalizedUtterance(lines[i], at.AddSeconds(i), at.AddSeconds(i + 0.8), [], 16000), null, 0);
        // The with-expression sets UpdatedAt to the given time, whatever Capture put there.
        var session = SessionStore.Capture(registry, store, Guid.NewGuid().ToString("N"), name, at) with { UpdatedAt = at };
        SessionLibrary.Save(session);
        return session;
    }

    /// <summary>Polls until the condition holds; the pipeline and searches finish off the test thread.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Assert.Fail throws, which ends the loop; a condition that already holds returns at
            // once without any timeout check.
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting.");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // The view model is disposed first, while the variables still point at the temp folders.
        Vm.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // Only IOException is swallowed; other failures from the delete propagate out of Dispose.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public sealed class FakeCapture : IAudioCapture
{
    public float InputGain { get; set; }
    public bool NormalizeGain { get; set; }
    public event Action<float[], int>? SamplesAvailable;
    public event Action<float>? LevelChanged;
    public event Action<Exception>? CaptureStopped;
    public bool IsCapturing { get; private set; }
    /// <summary>
    /// Start accepts any device id and ignores the loopback flag; it only sets IsCapturing.
    /// </summary>
    public IReadOnlyList<AudioInputDevice> ListInputDevices() => [new("mic", "Test microphone")];
    public void Start(string deviceId, bool loopback = false) => IsCapturing = true;
    public void Stop() => IsCapturing = false;
    public void Dispose() { }

    /// <summary>Delivers samples as the device would, in 100 ms frames.</summary>
    public void Feed(float[] samples)
    {
        // 1600 samples per 100 ms frame means 16 kHz; 4000 samples arrive as frames of 1600, 1600
        // and 800. An empty array raises no events.
        for (int i = 0; i < samples.Length; i += 1600)
        {
            var frame = samples[i..Math.Min(samples.Length, i + 1600)];
            // For each frame, the peak absolute sample goes out as the level before the samples
            // themselves.
            LevelChanged?.Invoke(frame.Max(Math.Abs));
            SamplesAvailable?.Invoke(frame, frame.Length);
        }
    }

}

public sealed class ManualTimers : IUiTimerFactory
{
    public readonly List<ManualTimer> All = [];
    /// <summary>
    /// Every timer is recorded, running or not, so Tick can find it later by interval.
    /// </summary>
    public IUiTimer Create(TimeSpan interval) { var t = new ManualTimer(interval); All.Add(t); return t; }

    /// <summary>One tick of every running timer with this interval.</summary>
    public void Tick(TimeSpan interval)
    {
        // The ToList snapshot lets handlers create timers while ticking without changing All
        // mid-loop; stopped timers are skipped.
        foreach (var t in All.Where(t => t.Interval == interval && t.IsEnabled).ToList()) t.Fire();
    }
}

public sealed class ManualTimer(TimeSpan interval) : IUiTimer
{
    public TimeSpan Interval { get; } = interval;
    public bool IsEnabled { get; private set; }
    public event Action? Tick;
    public void Start() => IsEnabled = true;
    public void Stop() => IsEnabled = false;
    public void Fire() => Tick?.Invoke();
}

public sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Both kinds of work run at once on the caller's thread, so posts complete before Post
    /// returns.
    /// </summary>
    public void Post(Action action) => action();
    public void PostBackground(Action action) => action();
}

public sealed class PlainKeys : IKeyProtector
{
    /// <summary>
    /// Keys are stored and read back as plaintext.
    /// </summary>
    public string Protect(string plaintext) => plaintext;
    public string? Unprotect(string stored) => stored;
}

public sealed class FakeClipboard : IClipboardService
{
    /// <summary>
    /// Both calls complete at once with a null result and never reach a real clipboard.
    /// </summary>
    public Task<string> TrySetTextAsync(string text) => Task.FromResult<string>(null!);
    public Task<string> TrySetMarkdownAsync(string markdown) => Task.FromResult<string>(null!);
}

public sealed class FakeTheme : IThemeService
{
    public ThemeMode Current { get; private set; }
    public event Action? SystemAppearanceChanged;
    public event Action<ThemeMode>? Applied;
    public void Apply(ThemeMode mode) { Current = mode; Applied?.Invoke(mode); }
}

public sealed class FakeDialogs : IDialogService
{
    /// <summary>
    /// Tests set this path; PickSaveFileAsync returns it as is, so it stays null until set.
    /// </summary>
    public string? SaveTo;
    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeChoice> fileTypes) => Task.FromResult(SaveTo);
    /// <summary>
    /// Every confirmation is answered yes.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message) => Task.FromResult(true);
}

public sealed class FakeShell : IShellService
{
    /// <summary>
    /// Every session-config request returns this value; ShowSettingsAsync always returns false.
    /// </summary>
    public SessionConfigResult? Config;
    public Task<SessionConfigResult?> ShowSessionConfigAsync(SessionConfigRequest request) => Task.FromResult(Config);
    public Task<bool> ShowSettingsAsync(AppSettings settings, IKeyProtector keyProtector, ApiKeyResolver keys, SettingsPage page) => Task.FromResult(false);
    public void ShowPromptViewer(string prompt) { }
}
