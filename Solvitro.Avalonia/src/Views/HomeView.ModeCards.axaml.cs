using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Solvitro.Avalonia.Converters;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Landing page: a card per mode to start from, the recent sessions and the set-up steps.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    /// <summary>Card shown for each mode entry: glyph badge, title and caption.</summary>
    public IDataTemplate ModeCardTemplate => new FuncDataTemplate<object>((_, _) => BuildModeCard());

    /// <summary>Cards flow left to right and wrap onto new rows.</summary>
    public ITemplate<Panel?> ModeCardsPanel => new FuncTemplate<Panel?>(() => new WrapPanel());

    private Control BuildModeCard()
    {
        var glyph = new TextBlock { FontSize = 19 };
        glyph.Classes.Add("icon");
        glyph.Bind(TextBlock.TextProperty, new Binding("Mode") { Converter = ModeGlyphConverter.Instance });
        // Accent colours are bound as resource observables, so cards follow theme changes.
        glyph.Bind(TextBlock.ForegroundProperty, glyph.GetResourceObservable("App.Accent"));

        var badge = new Border
        {
            Width = 40,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = glyph
        };
        // The radius and body size are read once when the card is built, so a later change to
        // these resources does not reach existing cards; they keep their defaults if the key is
        // missing or of another type.
        if (FindStaticResource("Radius.Md") is CornerRadius radius)
            badge.CornerRadius = radius;
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("App.AccentSoft"));

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 10, 0, 2)
        };
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        if (FindStaticResource("Type.Body") is double bodySize)
            title.FontSize = bodySize;

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Tagline"));
        caption.Classes.Add("caption");

        var card = new Button
        {
            Width = 166,
            Margin = new Thickness(0, 0, 8, 8),
            Content = new StackPanel { Children = { badge, title, caption } }
        };
        card.Classes.Add("home-card");
        // The binding walks up to the enclosing HomeView and uses its DataContext, because the
        // card's own DataContext is the mode entry, which has no StartFreshSessionCommand.
        card.Bind(Button.CommandProperty, new Binding("DataContext.StartFreshSessionCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HomeView) }
        });
        // The entry's Mode is passed as the command argument, so the navigation target is the
        // clicked card's mode.
        card.Bind(Button.CommandParameterProperty, new Binding("Mode"));
        card.Bind(ToolTip.TipProperty, new Binding("Description"));
        return card;
    }

    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : null;
}
