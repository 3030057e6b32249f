using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Solvitro.ViewModels;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Entrance for the empty state. The greeting, Start and Recent groups settle in one after the
/// other, with a straight ease-out and nothing bouncing, so the page is taken in rather than
/// appearing.
///
/// The slides are pure render-transform work and take no part in text shaping, so they add nothing
/// to the typing path.
/// </summary>
public partial class HomeView : UserControl
{
    private const double SlideFrom = 8;
    private static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(280);
    private static readonly TimeSpan SlideStagger = TimeSpan.FromMilliseconds(60);

    /// <summary>
    /// Start offsets are 0, 60 and 120 ms, so with 280 ms each the Recent group settles last, at
    /// 400 ms.
    /// </summary>
    public void PlayEntrance()
    {
        Slide(EntranceGreeting, TimeSpan.Zero);
        Slide(EntranceStart, SlideStagger);
        Slide(EntranceRecent, SlideStagger + SlideStagger);
    }

    private static void Slide(Visual group, TimeSpan delay)
    {
        // The animation targets TranslateTransform.YProperty, so a group without a
        // TranslateTransform is left unanimated.
        if (group.RenderTransform is not TranslateTransform) return;

        // FillMode.Both holds the 8-pixel offset during the delay and keeps Y at 0 afterward, so
        // staggered groups never show in place before sliding.
        var animation = new Animation
        {
            Duration = SlideDuration,
            Delay = delay,
            Easing = new QuinticEaseOut(),
            FillMode = FillMode.Both,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(TranslateTransform.YProperty, SlideFrom) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(TranslateTransform.YProperty, 0d) } },
            },
        };

        _ = animation.RunAsync(group);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter on a button keeps that button's own action instead of opening a session.
        if (e.Key != Key.Enter || e.Source is Button) return;
        if (DataContext is not MainViewModel vm) return;

        // The first entry is taken as the most recent; an empty list leaves Enter unhandled.
        var recent = vm.HomeRecents.FirstOrDefault();
        if (recent is null) return;
        vm.OpenRecentCommand.Execute(recent);
        e.Handled = true;
    }
}
