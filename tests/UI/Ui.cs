using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Solvitro.Avalonia.Views;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;

namespace Solvitro.Tests.UI;

/// <summary>What the UI tests do on <see cref="UiApp"/>'s thread: open, settle, find, click, press.</summary>
public static class Ui
{
    /// <summary>MainWindow shown on the view model, laid out.</summary>
    public static MainWindow Open(MainViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        UiApp.Lifetime.MainWindow = window;
        window.Show();
        Settle();
        return window;
    }

    /// <summary>Runs what is queued and renders a frame, so layout and posted work are done.</summary>
    public static void Settle()
    {
        for (int i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    /// <summary>Runs the UI's queued work until the condition holds.</summary>
    public static void Until(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting.");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    public static T Find<T>(Visual root, Func<T, bool>? match = null) where T : Visual
        => root.GetVisualDescendants().OfType<T>().First(c => match?.Invoke(c) ?? true);

    /// <summary>A left (or other) click at the centre of a control, or at a point inside it.</summary>
    public static void Click(Visual target, MouseButton button = MouseButton.Left, Point? at = null)
    {
        var top = TopLevel.GetTopLevel(target)!;
        var point = target.TranslatePoint(at ?? new Rect(target.Bounds.Size).Center, top)!.Value;
        top.MouseDown(point, button);
        top.MouseUp(point, button);
        Settle();
    }

    public static void Chord(TopLevel top, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        top.KeyPress(key, modifiers, PhysicalKey.None, null);
        top.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Settle();
    }

    /// <summary>A saved session in which Dana and Lee each say one line.</summary>
    public static void SaveTwoVoices(AppSettings _)
    {
        var registry = new SpeakerRegistry();
        var store = new TranscriptStore();
        var at = DateTimeOffset.Now;
        store.AppendOrMerge(registry.CreateSpeaker("Dana"), new FinalizedUtterance("Shall we start with the budget?", at, at.AddSeconds(2), [], 16000), null, 0);
        store.AppendOrMerge(registry.CreateSpeaker("Lee"), new FinalizedUtterance("Yes, the numbers are in.", at.AddSeconds(3), at.AddSeconds(5), [], 16000), null, 0);
        SessionLibrary.Save(SessionStore.Capture(registry, store, Guid.NewGuid().ToString("N"), "Budget", at) with { UpdatedAt = at });
    }
}
