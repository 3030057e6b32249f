/*
 * Adapts Avalonia's UI-thread dispatcher and DispatcherTimer to the view-model layer's dispatcher,
 * timer and timer-factory interfaces, so view models can queue UI work and schedule ticks without
 * referencing Avalonia.
 */
using Avalonia.Threading;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Platform;

internal sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        Dispatcher.UIThread.Post(action);
    }

    public void PostBackground(Action action)
    {
        // Background priority lets queued work of higher priority, such as input and layout, run
        // first.
        Dispatcher.UIThread.Post(action, DispatcherPriority.Background);
    }
}

internal sealed class AvaloniaUiTimer : IUiTimer
{
    private readonly DispatcherTimer _timer;

    public AvaloniaUiTimer(TimeSpan interval)
    {
        _timer = new DispatcherTimer { Interval = interval };
        // Tick is read on each firing, so handlers added after construction are still called, and
        // a tick with no handlers does nothing.
        _timer.Tick += (_, _) => Tick?.Invoke();
    }

    public bool IsEnabled => _timer.IsEnabled;

    public event Action? Tick;

    public void Start()
    {
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }
}

internal sealed class AvaloniaUiTimerFactory : IUiTimerFactory
{
    public IUiTimer Create(TimeSpan interval)
    {
        return new AvaloniaUiTimer(interval);
    }
}
