/*
 * Holds one toast's fixed text, kind, optional action and stickiness, and is built only through an
 * internal constructor taking its owning ToastQueue. Both of its commands route back to that
 * queue: Dismiss removes the toast, and RunAction dismisses it before invoking the action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

/// <summary>
/// One toast. Timing lives in <see cref="ToastQueue"/>.
///
/// Stickiness is the caller's decision when enqueued.
/// </summary>
public sealed partial class Toast : ObservableObject
{
    private readonly ToastQueue _owner;

    internal Toast(ToastQueue owner, string text, ToastKind kind,
        string? actionLabel, Action? action, bool isSticky)
    {
        _owner = owner;

        Text = text;

        Kind = kind;

        ActionLabel = actionLabel;

        Action = action;

        IsSticky = isSticky;
    }

    public string Text { get; }

    public ToastKind Kind { get; }

    public string? ActionLabel { get; }

    public Action? Action { get; }

    public bool IsSticky { get; }

    /// <summary>
    /// Needs both a delegate and a non-empty label; either one alone counts as no action.
    /// </summary>
    public bool HasAction => Action is not null && !string.IsNullOrEmpty(ActionLabel);

    // Set at enqueue.

    internal DateTimeOffset ExpiresAt { get; set; }

    [ObservableProperty]
    private bool _isNew = true;

    [RelayCommand]
    private void RunAction()
    {
        // Dismissing first means the toast is already removed even if the action throws.
        _owner.Dismiss(this);

        Action?.Invoke();
    }

    [RelayCommand]
    private void Dismiss() => _owner.Dismiss(this);

    /// <summary>
    /// An Info toast gives only its text, while any other kind is prefixed with the enum name and a
    /// colon.
    /// </summary>
    public override string ToString() => Kind == ToastKind.Info ? Text : $"{Kind}: {Text}";
}
