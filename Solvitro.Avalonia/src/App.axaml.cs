using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solvitro.Avalonia.Views;
using Solvitro.Core.Persistence;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia;

public sealed class App : Application
{
    private readonly Func<AppPlatform> _platformFactory;
    private MainViewModel? _viewModel;

    // XAML loader needs the parameterless ctor; the actual app uses the
    // platform-aware factory below.
    public App() : this(() => throw new System.InvalidOperationException(
        "App was constructed without a platform bundle — the head must use the AppPlatform overload.")) { }

    public App(Func<AppPlatform> platformFactory) => _platformFactory = platformFactory;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no handler, view model or window is set up, and the platform
        // factory is never called.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Never die silently: every unhandled exception — UI thread, task
            // thread, or fatal — lands one timestamped line in the crash log.
            TaskScheduler.UnobservedTaskException +=
                (_, e) => { CrashLog.Write("unobserved-task", e.Exception); e.SetObserved(); };
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                CrashLog.Write("dispatcher", e.Exception);
                // Last-resort flush; the next operation (or restart) recovers.
                _viewModel?.TryFlushForCrash();
                // Marking it handled keeps the app running after a UI-thread exception.
                e.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                CrashLog.Write("fatal", e.ExceptionObject as System.Exception);
                // The process still ends after this handler. The flush runs on the UI thread at
                // Send priority, and any failure is swallowed so the crash line already written
                // stands.
                try { Dispatcher.UIThread.Invoke(() => { _viewModel?.TryFlushForCrash(); }, DispatcherPriority.Send); }
                catch { }
            };

            // Handlers are attached first so a throwing factory or constructor is still logged.
            // Until then _viewModel is null, hence the null-conditional calls.
            _viewModel = new MainViewModel(_platformFactory());
            desktop.MainWindow = new MainWindow { DataContext = _viewModel };

            // On macOS the About entry lives in the native app menu.
            if (OperatingSystem.IsMacOS())
            {
                var aboutItem = new NativeMenuItem("About Solvitro");
                aboutItem.Click += (_, _) => _viewModel?.OpenAboutCommand.Execute(null);
                var nativeMenu = new NativeMenu();
                nativeMenu.Items.Add(aboutItem);
                NativeMenu.SetMenu(this, nativeMenu);
            }
            desktop.Exit += (_, _) =>
            {
                // Last-chance drain; a failure writes a crash line rather than
                // being lost silently.
                try { _viewModel?.Dispose(); }
                catch (System.Exception ex) { CrashLog.Write("shutdown", ex); }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
