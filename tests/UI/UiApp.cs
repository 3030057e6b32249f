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
/// The program's App, headless, on a UI thread of its own, under the desktop lifetime App is written for (its dialogs are
/// owned by the lifetime's main window). App's own view model runs on test doubles in a temp config folder. Drawn by
/// Skia, so text hit-tests as on screen (citation links). An exception on the UI thread fails the running test, even
/// where App's handler marks it handled.
/// </summary>
public static class UiApp
{
    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    private static readonly Lazy<Thread> Thread = new(Start);
    private static readonly List<Exception> Failures = [];

    /// <summary>Runs the body on the UI thread and waits for it.</summary>
    public static void Run(Action body)
    {
        _ = Thread.Value;
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Failures.Clear();
            body();
            if (Failures.Count > 0) throw new AggregateException(Failures);
        }).GetTask().GetAwaiter().GetResult();
    }

    private static Thread Start()
    {
        var ready = new ManualResetEventSlim();
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solvitro-ui-" + Guid.NewGuid().ToString("N")));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config.FullName);
                AppBuilder.Configure(() => new App(() => AvaloniaPlatform.Create(new FakeCapture(), new PlainKeys(), NoTextToSpeech.Instance, NoAudioPlayer.Instance)))
                    .UseSkia().WithInterFont()
                    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                    .SetupWithLifetime(Lifetime);
                Dispatcher.UIThread.UnhandledException += (_, e) => Failures.Add(e.Exception);
            }
            catch (Exception ex) { failure = ex; }
            ready.Set();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
        ready.Wait();
        return failure is null ? thread : throw failure;
    }
}
