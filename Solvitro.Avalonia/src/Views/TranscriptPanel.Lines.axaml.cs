using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Solvitro.Avalonia.Views;

public partial class TranscriptPanel : UserControl
{
    /// <summary>
    /// One transcript line: the item's own text, wrapped, with space below,
    /// coloured by the palette and sized by the reading scale.
    /// </summary>
    static TextBlock BuildLine()
    {
        var line = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // An empty binding takes the data context itself, so each line shows the item as its text.
        line.Bind(TextBlock.TextProperty, new Binding());
        // Resource observables rebind when the palette or reading dictionary is swapped, so lines
        // repaint without rebuilding.
        line.Bind(TextBlock.ForegroundProperty, line.GetResourceObservable("App.Text"));
        line.Bind(TextBlock.FontSizeProperty, line.GetResourceObservable("Reading.TranscriptSize"));
        line.Bind(TextBlock.LineHeightProperty, line.GetResourceObservable("Reading.TranscriptLine"));
        return line;
    }
}
