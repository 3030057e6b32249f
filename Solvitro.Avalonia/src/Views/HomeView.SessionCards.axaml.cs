/*
 * Builds, in code, the button card shown for each recent session, binding its text and badges to
 * the item's properties. Clicking a card runs the enclosing HomeView's OpenRecentCommand with that
 * item. Font sizes and corner radii are read once from application resources when the card is
 * built. Brushes are bound to resource observables instead, so they follow later resource changes.
 */
using System;
using Solvitro.Avalonia.Converters;
using Solvitro.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace Solvitro.Avalonia.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, so every item gets the same fresh card, and its
    /// bindings resolve against whatever item the host sets as DataContext.
    /// </summary>
    public static IDataTemplate SessionCardTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildSessionCard());

    private static Control BuildSessionCard()
    {
        var card = new Button
        {
            Width = 344,
            MinHeight = 124,
            Margin = new Thickness(0, 0, 8, 8),
        };
        card.Classes.Add("home-card");
        // Walks up to the nearest HomeView so the command comes from the view's DataContext, not
        // from the item. If there is no HomeView ancestor, the command stays unset and the card
        // does nothing.
        card.Bind(Button.CommandProperty, new Binding("DataContext.OpenRecentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HomeView) },
        });
        // An empty-path binding passes the bound item itself as the command parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());
        card.Bind(ToolTip.TipProperty, new Binding("Name"));

        var content = new StackPanel();
        card.Content = content;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Applied only once; if "Type.Body" is missing or isn't a double, the title keeps its
        // default size.
        SetFromAppResource<double>("Type.Body", size => title.FontSize = size);
        content.Children.Add(title);

        var subtitle = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("MetaText"));
        content.Children.Add(subtitle);

        var summary = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summary.Classes.Add("caption");
        summary.Bind(TextBlock.TextProperty, new Binding("Snippet"));
        // When HasSnippet is false the summary is hidden and takes no layout space, so the badges
        // move up under the subtitle.
        summary.Bind(Visual.IsVisibleProperty, new Binding("HasSnippet"));
        content.Children.Add(summary);

        var badges = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        content.Children.Add(badges);

        var modeBadge = new Border
        {
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 4, 0),
        };
        SetFromAppResource<CornerRadius>("Radius.Sm", radius => modeBadge.CornerRadius = radius);
        // The observable reapplies the brush whenever the resource changes, such as on a theme
        // switch, unlike the one-time values from SetFromAppResource.
        modeBadge.Bind(Border.BackgroundProperty, modeBadge.GetResourceObservable("App.SurfaceAlt"));
        badges.Children.Add(modeBadge);

        var modeRow = new StackPanel { Orientation = Orientation.Horizontal };
        modeBadge.Child = modeRow;

        var modeGlyph = new TextBlock { Margin = new Thickness(0, 0, 4, 0) };
        modeGlyph.Classes.Add("icon");
        SetFromAppResource<double>("Type.Caption", size => modeGlyph.FontSize = size);
        // The glyph text comes from converting Mode, while the label beside it shows ModeText.
        modeGlyph.Bind(TextBlock.TextProperty, new Binding("Mode") { Converter = ModeGlyphConverter.Instance });
        modeGlyph.Bind(TextBlock.ForegroundProperty, modeGlyph.GetResourceObservable("App.TextMuted"));
        modeRow.Children.Add(modeGlyph);

        var modeLabel = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        modeLabel.Bind(TextBlock.TextProperty, new Binding("ModeText"));
        SetFromAppResource<double>("Type.Caption", size => modeLabel.FontSize = size);
        modeLabel.Bind(TextBlock.ForegroundProperty, modeLabel.GetResourceObservable("App.TextMuted"));
        modeRow.Children.Add(modeLabel);

        var shareBadge = new Border { Padding = new Thickness(6, 1, 6, 1) };
        SetFromAppResource<CornerRadius>("Radius.Sm", radius => shareBadge.CornerRadius = radius);
        shareBadge.Bind(Border.BackgroundProperty, shareBadge.GetResourceObservable("App.SurfaceAlt"));
        // The tooltip is fixed text and is not bound to the item.
        ToolTip.SetTip(shareBadge, "Your share of the speaking time in this session.");
        // Unlike the mode badge, which is always shown, this badge appears only when HasTalkShare
        // is true.
        shareBadge.Bind(Visual.IsVisibleProperty, new Binding("HasTalkShare"));
        badges.Children.Add(shareBadge);

        var shareText = new TextBlock { FontWeight = FontWeight.SemiBold };
        shareText.Bind(TextBlock.TextProperty, new Binding("TalkShareText"));
        SetFromAppResource<double>("Type.Caption", size => shareText.FontSize = size);
        shareText.Bind(TextBlock.ForegroundProperty, shareText.GetResourceObservable("App.TextMuted"));
        shareBadge.Child = shareText;

        return card;
    }

    /// <summary>
    /// Looks the key up on the application rather than on the new control, which is not yet
    /// attached to any tree. apply runs only when the key is found and its value is a T, so a
    /// "Radius.Sm" stored as a double is silently skipped.
    /// </summary>
    private static void SetFromAppResource<T>(string key, Action<T> apply)
    {
        if (Application.Current is { } app && app.TryFindResource(key, out var value) && value is T typed)
            apply(typed);
    }
}
