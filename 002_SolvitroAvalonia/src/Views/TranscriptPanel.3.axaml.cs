using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Solvitro.Avalonia.Converters;
using Solvitro.Core.Models;
using Solvitro.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace Solvitro.Avalonia.Views;

public partial class TranscriptPanel : UserControl
{
    public TranscriptPanel() => InitializeComponent();

    /// <summary>
    /// Wired to each chip's ContextRequested in the template; does nothing unless the chip holds a
    /// SpeakerProfile and the panel holds a MainViewModel.
    /// </summary>
    private void OnSpeakerChipContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Right-click a speaker chip → small context menu to merge this voice into another.
        if (sender is not Control anchor || anchor.DataContext is not SpeakerProfile speaker
            || DataContext is not MainViewModel vm) return;
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        var merges = new List<object>();
        // Excludes the chip's own speaker so a voice can never be merged into itself. With a
        // single speaker the list is empty and an empty menu still opens.
        foreach (var target in vm.Speakers.Where(s => s != speaker))
        {
            var item = new MenuItem { Header = $"Same voice as {target.Name} — merge" };
            item.Click += (_, _) => vm.Speakers.MergeInto(speaker, target);
            merges.Add(item);
        }
        menu.ItemsSource = merges;
        menu.Open(anchor);
        // Marks the request handled so it does not bubble on to ancestor controls.
        e.Handled = true;
    }
}
