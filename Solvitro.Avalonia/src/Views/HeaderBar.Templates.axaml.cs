/*
 * Builds the header bar's template pieces in code: a one-line title, rows for the microphone
 * picker, and the mode flyout's panel and radio options. Each mode option reads its own text from
 * the ModeProfile item it displays, but its command and checked state come from the hosting
 * UserControl's view model through an ancestor lookup. The checked state is computed one-way from
 * the item's Mode and the host's CurrentMode, so it is never written back; a click asks for a mode
 * change through SelectModeCommand instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Solvitro.Avalonia.Converters;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Views;

public partial class HeaderBar : UserControl
{
    /// <summary>
    /// Reads "Title" from the current DataContext; NoWrap with CharacterEllipsis keeps the title on
    /// one line and cuts it at the available width.
    /// </summary>
    private static Control BuildTitleText()
    {
        var text = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    }

    /// <summary>The microphone picker's row: the device name, trimmed to the combo's width.</summary>
    private static IDataTemplate CreateDeviceItemTemplate() =>
        new FuncDataTemplate<AudioInputDevice>((_, _) =>
        {
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            return name;
        });

    /// <summary>The mode flyout's list: BuildModePanel holds one BuildModeOption per mode.</summary>
    private static ITemplate<Panel?> CreateModeItemsPanel() => new FuncTemplate<Panel?>(() => (Panel)BuildModePanel());

    /// <summary>
    /// Each ModeProfile item gets its own option, and that item becomes the option's DataContext,
    /// which the plain "Mode", "DisplayName" and "Description" bindings read.
    /// </summary>
    private static IDataTemplate CreateModeItemTemplate() => new FuncDataTemplate<ModeProfile>((_, _) => BuildModeOption());

    private static Control BuildModePanel()
    {
        return new StackPanel { Spacing = 10d };
    }

    private static Control BuildModeOption()
    {
        // The shared GroupName makes the options mutually exclusive.
        var option = new RadioButton
        {
            GroupName = "AppMode",
            VerticalContentAlignment = VerticalAlignment.Top
        };

        // A click sends this item's Mode to the host's SelectModeCommand.
        option.Bind(Button.CommandProperty, FromHostViewModel("SelectModeCommand"));
        option.Bind(Button.CommandParameterProperty, new Binding("Mode"));

        // The converter receives the values in the order added: the item's Mode first, then the
        // host's CurrentMode.
        var isChecked = new MultiBinding
        {
            Converter = ModeSelectionConverter.Instance,
            Mode = BindingMode.OneWay
        };
        isChecked.Bindings.Add(new Binding("Mode"));
        isChecked.Bindings.Add(FromHostViewModel("CurrentMode"));
        option.Bind(ToggleButton.IsCheckedProperty, isChecked);

        // A top margin of -2 and a bottom margin of 2 shift the content up by 2 while keeping its
        // total height unchanged.
        var content = new StackPanel
        {
            Margin = new Thickness(6d, -2d, 0d, 2d)
        };
        option.Content = content;

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };
        content.Children.Add(headerRow);

        var icon = new TextBlock();
        icon.Classes.Add("icon");
        // The size follows the "Type.Body" resource and updates if that resource changes.
        icon.Bind(TextBlock.FontSizeProperty, icon.GetResourceObservable("Type.Body"));
        icon.Bind(TextBlock.TextProperty, new Binding("Mode") { Converter = ModeGlyphConverter.Instance });
        headerRow.Children.Add(icon);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        headerRow.Children.Add(title);

        // Sits below the header row, 2 units lower.
        var caption = new TextBlock
        {
            Margin = new Thickness(0d, 2d, 0d, 0d)
        };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Description"));
        content.Children.Add(caption);

        return option;
    }

    /// <summary>
    /// Turns a view-model path into one on the nearest UserControl's DataContext; for example,
    /// "CurrentMode" becomes "DataContext.CurrentMode".
    /// </summary>
    private static Binding FromHostViewModel(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                // The options sit in the mode flyout, outside the header's visual tree; its logical tree leads back.
                Tree = TreeType.Logical
            }
        };
    }
}
