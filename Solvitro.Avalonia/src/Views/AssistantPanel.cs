/*
 * Builds the button that one queued question renders as inside a list, with everything laid out in
 * code instead of markup. Clicking it runs a command taken from the enclosing ItemsControl's data
 * context, with the item itself as the argument. A three-column grid shows an accent "?" marker,
 * the converted question text trimmed to one line, and a muted check mark that appears once the
 * item is answered.
 */
using Solvitro.Avalonia.Converters;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Solvitro.Avalonia.Views
{
    public partial class AssistantPanel : UserControl
    {
        private Control BuildQueuedQuestionButton()
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("queued");
            // The command belongs to the list's view model rather than the item, so the binding
            // climbs to the nearest ItemsControl ancestor; it resolves only after the button sits
            // inside one.
            button.Bind(Button.CommandProperty, new Binding("DataContext.Llm.AnswerQueuedQuestionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty binding passes the item's own data context, telling the command which
            // question was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // The full converted text goes in the tooltip because the inline copy is trimmed.
            button.Bind(ToolTip.TipProperty, new Binding("Segment.Text")
            {
                Converter = ReadableTranscriptConverter.Instance
            });

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            var marker = new TextBlock
            {
                Text = "?",
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(marker, 0);
            // The observable keeps the colour following the resource if it changes later.
            marker.Bind(TextBlock.ForegroundProperty, marker.GetResourceObservable("App.Accent"));
            grid.Children.Add(marker);

            var questionText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            Grid.SetColumn(questionText, 1);
            questionText.Bind(TextBlock.TextProperty, new Binding("Segment.Text")
            {
                Converter = ReadableTranscriptConverter.Instance
            });
            // The lookup is done once and reused for both text blocks; if it is missing or not a
            // double, they keep their default font size.
            object labelSize = this.FindResource("Type.Label");
            if (labelSize is double size)
            {
                questionText.FontSize = size;
            }
            grid.Children.Add(questionText);

            var draftedMark = new TextBlock
            {
                Text = "✓",
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(draftedMark, 2);
            if (labelSize is double markSize)
            {
                draftedMark.FontSize = markSize;
            }
            draftedMark.Bind(TextBlock.ForegroundProperty, draftedMark.GetResourceObservable("App.TextMuted"));
            // The mark shows only while the item's IsAnswered is true.
            draftedMark.Bind(Visual.IsVisibleProperty, new Binding("IsAnswered"));
            ToolTip.SetTip(draftedMark, "An answer was drafted for this question.");
            grid.Children.Add(draftedMark);

            return button;
        }
    }
}
