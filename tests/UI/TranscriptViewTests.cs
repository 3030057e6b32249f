using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Solvitro.Core.Models;
using Solvitro.Tests.ViewModels;

namespace Solvitro.Tests.UI;

/// <summary>The transcript panel's own logic: the speaker chips' menu.</summary>
public class TranscriptViewTests
{
    [Test]
    public void A_speaker_chips_context_menu_merges_it_into_another_speaker() => UiApp.Run(() =>
    {
        using var h = new VmHarness(Ui.SaveTwoVoices);
        var window = Ui.Open(h.Vm);
        h.Vm.OpenRecentCommand.Execute(h.Vm.HomeRecents[0]);
        Ui.Settle();

        var dana = Ui.Find<Border>(window, b => b.Classes.Contains("chip") && b.DataContext is SpeakerProfile { Name: "Dana" });
        // The flyout opens in a popup of its own: its entries are caught as they load.
        var entries = new List<MenuItem>();
        using var loaded = Control.LoadedEvent.AddClassHandler<MenuItem>((item, _) => entries.Add(item));
        Ui.Click(Ui.Find<Ellipse>(dana), MouseButton.Right);
        Ui.Click(entries.Single(m => m.Header is "Merge into “Lee”"));

        Assert.That(h.Vm.Speakers.Speakers.Select(s => s.Name), Is.EqualTo(new[] { "Lee" }));
        window.Close();
    });
}
