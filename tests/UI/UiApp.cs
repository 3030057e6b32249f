using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Solvitro.Avalonia;
using Solvitro.Avalonia.Platform;
using Solvitro.Tests.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Tests.UI;

/// <summary>
/// The one headless app of the test run: the program's App (its theme and styles) in a headless
/// unit-test session, under the desktop lifetime App is written for (its dialogs are owned by the
/// lifetime's main window; App's own view model runs on test doubles in a temp config folder).
/// Drawn by Skia, so text hit-tests as on screen (citation links). Every UI test runs its body on
/// it; an exception on the UI thread fails the test even where App's handler would swallow it.
/// </summary>
public static class UiApp
{
    private static readonly List<Exception> Failures = [];
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(UiApp));

    public static ClassicDesktopStyleApplicationLifetime Lifetime => Desktop.Lifetime;

    public static AppBuilder BuildAvaloniaApp()
    {
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solvitro-ui-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config.FullName);
        return AppBuilder.Configure(() => new App(() => AvaloniaPlatform.Create(new FakeCapture(), new PlainKeys(), NoTextToSpeech.Instance, NoAudioPlayer.Instance))
            {
                ApplicationLifetime = Desktop.Lifetime,
            })
            .UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(_ => Dispatcher.UIThread.UnhandledException += (_, e) => Failures.Add(e.Exception));
    }

    /// <summary>Runs the body on the UI thread and waits for it.</summary>
    public static void Run(Action body) => Session.Dispatch(() =>
    {
        Failures.Clear();
        body();
        if (Failures.Count > 0) throw new AggregateException(Failures);
    }, CancellationToken.None).GetAwaiter().GetResult();

    // Apart from UiApp: the UI thread reads it while UiApp's statics are still being set up.
    private static class Desktop
    {
        public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    }
}
