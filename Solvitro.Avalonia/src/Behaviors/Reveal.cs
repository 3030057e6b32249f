using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;

namespace Solvitro.Avalonia.Behaviors;

/// <summary>
/// One-shot "this is new" emphasis for controls. Attach <c>Reveal.IsNew="True"</c> when the control
/// enters the tree — the animation fires once, then the flag clears so the emphasis never replays.
/// Honours <see cref="AnimationsEnabled"/>.
/// </summary>
public static class Reveal
{
    /// <summary>
    /// TwoWay so that clearing the flag back to false can flow back to a bound source.
    /// </summary>
    public static readonly AttachedProperty<bool> IsNewProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("IsNew", typeof(Reveal), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>Process-wide gate; off means the attached control simply appears without the rise.</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    public static bool GetIsNew(Control element) => element.GetValue(IsNewProperty);
    public static void SetIsNew(Control element, bool value) => element.SetValue(IsNewProperty, value);

    static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(260);
    const double RiseFrom = 10;

    /// <summary>
    /// Any change to true consumes the flag at once, so the entrance plays once per set even if the
    /// binding sets true again later.
    /// </summary>
    static Reveal() =>
        IsNewProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is not true) return;
            control.SetValue(IsNewProperty, false);
            if (!AnimationsEnabled) return;
            // Fire-and-forget; failures are swallowed inside PlayAsync.
            _ = PlayAsync(control);
        });

    static async Task PlayAsync(Control control)
    {
        // Sets the starting state before the first frame so the control never flashes at full
        // opacity in its final spot.
        var translate = new TranslateTransform(0, RiseFrom);
        control.RenderTransform = translate;
        control.Opacity = 0;

        var animation = new Animation
        {
            Duration = Duration,
            Easing = new QuinticEaseOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    // The control starts 10 units below its final spot and rises to 0 over 260 ms
                    // as it fades in.
                    Cue = new Cue(0),
                    Setters = { new Setter(Visual.OpacityProperty, 0d),
                                new Setter(TranslateTransform.YProperty, RiseFrom) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(Visual.OpacityProperty, 1d),
                                new Setter(TranslateTransform.YProperty, 0d) }
                }
            }
        };

        try { await animation.RunAsync(control); }
        catch { /* a control removed mid-animation must not crash the list layout */ }
        finally
        {
            // Restored whether the animation finished, failed or was interrupted, so the control
            // never stays hidden or offset.
            control.Opacity = 1;
            control.RenderTransform = null;
        }
    }
}
