namespace Solvitro.ViewModels;

using System.Collections.ObjectModel;
using Solvitro.ViewModels.Platform;

/// <summary>
/// The app's notification model: a bounded, auto-expiring, timer-driven toast bus.
/// Every notification is born here, so the limits are enforced in one place. At most
/// <see cref="MaxVisible"/> toasts render at once, and the oldest non-sticky one yields its
/// slot. Repeated identical notifications coalesce: they renew the lifetime instead
/// of stacking.
/// </summary>
public sealed class ToastQueue
{
    /// <summary>How many toasts render simultaneously (newest stay visible).</summary>
    public const int MaxVisible = 3;

    private readonly Func<DateTimeOffset> _now;
    private readonly IUiTimer _sweep;

    public ObservableCollection<Toast> Items { get; } = new();

    public ToastQueue(IUiTimerFactory timers, Func<DateTimeOffset>? clock = null)
    {
        _now = clock ?? (() => DateTimeOffset.Now);
        _sweep = timers.Create(TimeSpan.FromMilliseconds(500));
        _sweep.Tick += Sweep;
    }

    /// <summary>Auto-dismiss time per kind: success 3.5 s, info 4.5 s, warning 8 s, error 10 s.</summary>
    public static TimeSpan LifetimeFor(ToastKind kind) => kind switch
    {
        ToastKind.Success => TimeSpan.FromSeconds(3.5),
        ToastKind.Info => TimeSpan.FromSeconds(4.5),
        ToastKind.Warning => TimeSpan.FromSeconds(8),
        _ => TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Shows a toast. An identical active one (same text, kind and no action) is renewed
    /// instead of duplicated; once the bus exceeds <see cref="MaxVisible"/> the oldest
    /// non-sticky toast is removed. The sweep timer runs only while a timed toast is up.
    /// </summary>
    public Toast Show(string text, ToastKind kind = ToastKind.Info, string? actionLabel = null, Action? action = null, bool sticky = false)
    {
        // Only action-less toasts coalesce, and only when the new call also has no action, so a
        // toast with a button is never merged away. Sticky toasts can match too; renewing them
        // only resets an expiry the sweep ignores.
        var duplicate = Items.FirstOrDefault(t => t.Text == text && t.Kind == kind && t.Action is null && action is null);
        if (duplicate is not null)
        {
            duplicate.ExpiresAt = _now() + LifetimeFor(kind);
            return duplicate;
        }

        var toast = new Toast(this, text, kind, actionLabel, action, sticky) { ExpiresAt = _now() + LifetimeFor(kind) };
        Items.Add(toast);
        // The new toast is last, so the oldest non-sticky one goes first; the new one itself is never
        // evicted. If every other toast is sticky the loop stops, and the count may stay above
        // MaxVisible.
        while (Items.Count > MaxVisible)
        {
            var oldestTimed = Items.FirstOrDefault(t => !t.IsSticky && t != toast);
            if (oldestTimed is null)
                break;
            Items.Remove(oldestTimed);
        }
        // Started only when something can expire. All-sticky queues leave the timer idle.
        if (Items.Any(t => !t.IsSticky))
            _sweep.Start();
        return toast;
    }

    public void Dismiss(Toast toast) => Items.Remove(toast);

    public void Clear() => Items.Clear();

    /// <summary>
    /// Expired toasts are copied to a list first because removing from Items while enumerating the
    /// query would invalidate it. With a 500 ms tick, a 3.5 s toast disappears between 3.5 and
    /// about 4 s.
    /// </summary>
    private void Sweep()
    {
        var now = _now();
        foreach (var expired in Items.Where(t => !t.IsSticky && t.ExpiresAt is { } at && at <= now).ToList())
            Items.Remove(expired);
        // Stopping here is the counterpart of the start in Show, so an empty or all-sticky queue
        // costs no ticks.
        if (!Items.Any(t => !t.IsSticky))
            _sweep.Stop();
    }
}
