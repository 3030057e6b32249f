/*
 * Builds a notes panel entirely in code as a six-row grid: a header, note actions, the living
 * notes document, the latest answer card, an error line and an Ask row. Every control binds by
 * path against the DataContext, to names under Notes, Llm or the root. The Ask box is registered
 * in a name scope, so OnDataContextChanged and FocusInput can look it up by name. Its tunnel Enter
 * handler runs Llm.SendDirectCommand when that command can execute, then empties the box. Static
 * helpers build the repeated glyphs, labels, ghost buttons, menu items and markdown views, and
 * read theme resources either once or as live bindings.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Solvitro.Avalonia.Converters;
using Solvitro.Avalonia.Markdown;
using Solvitro.Avalonia.Theming;

namespace Solvitro.Avalonia.Views;

public partial class NotesPanel : UserControl
{
    /// <summary>
    /// The box is looked up again on every change, and the handler is attached only if the lookup
    /// finds it.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var textBox = this.FindControl<TextBox>("NotesAskBox");
        // Tunnel routing lets this handler see Enter before the TextBox, which accepts returns and
        // would otherwise take the key as a newline. The handler from an earlier data context is
        // removed first, so it is added once.
        textBox?.RemoveHandler(InputElement.KeyDownEvent, OnInputKeyDown);
        if (textBox is not null)
            textBox.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
    }

    void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier, such as Shift+Enter, falls through, so it still inserts a newline.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
            return;
        // With no DataContext, or one of another type, Enter is left to the box and types a
        // newline.
        if (DataContext is not Solvitro.ViewModels.MainViewModel vm)
            return;
        // When asking isn't possible, Enter is left unhandled and types a newline as usual.
        if (!vm.Llm.SendDirectCommand.CanExecute(null) || vm.Llm.SendDirectCommand is not { } command)
            return;
        e.Handled = true;           // Enter sends; it must not reach the box as a newline
        command.Execute(null);
        // Clear what was just sent, so the same question can't go twice, and so
        // the next one is just typing, with nothing to delete first.
        if (sender is TextBox box)
            box.Text = "";
    }

    // Arriving from notes mode after a meeting: put the cursor in the Ask box, so a
    // debrief question is just typing. Without it you click, type, press Enter.
    public void FocusInput() =>
        Dispatcher.UIThread.Post(() =>
        this.FindControl<TextBox>("NotesAskBox")?.Focus());

    /// <summary>
    /// The tree and its name scope are complete before the constructor returns, so later lookups of
    /// the Ask box by name can find it.
    /// </summary>
    public NotesPanel() { InitializeComponent(); }

    /// <summary>
    /// Builds the whole tree in code. Named controls are registered in a NameScope so
    /// FindControl("NotesAskBox") can find them. The scope is completed only after it is attached.
    /// </summary>
    void InitializeComponent()
    {
        var nameScope = new NameScope();

        // Header: mode glyph and the document's title.
        var modeGlyph = new TextBlock { Classes = { "icon" } };
        SetResource(modeGlyph, TextBlock.FontSizeProperty, "Type.Subtitle");
        BindResource(modeGlyph, TextBlock.ForegroundProperty, "App.Accent");
        modeGlyph.Bind(TextBlock.TextProperty, new Binding("CurrentMode") { Converter = ModeGlyphConverter.Instance });

        var sectionTitle = new TextBlock
        {
            Classes = { "section" },
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        sectionTitle.Bind(TextBlock.TextProperty, new Binding("Profile.PanelTitle"));

        var headerTitle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { modeGlyph, sectionTitle },
        };
        Grid.SetColumn(headerTitle, 0);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Children = { headerTitle },
        };
        Grid.SetRow(header, 0);

        // Actions: update now / stop, living notes, explain, own notes.
        var update = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        update.BindClass("primary", new Binding("Notes.UpdateIsPrimary"), null);
        update.Bind(ContentControl.ContentProperty, new Binding("Notes.UpdateActionText"));
        update.Bind(Button.CommandProperty, new Binding("Notes.RefreshNotesCommand"));
        update.Bind(Visual.IsVisibleProperty, new Binding("!Notes.IsBusy"));
        ToolTip.SetTip(update, "Runs the mode's document update now — fold new speech into the notes/summary, or polish the memo transcript into a draft.");

        var stopUpdate = new Button
        {
            Classes = { "primary", "recording" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Glyph(Glyphs.Stop, "Type.BodySmall"), TextLabel("Stop") },
            },
        };
        stopUpdate.Bind(Button.CommandProperty, new Binding("Notes.CancelCommand"));
        stopUpdate.Bind(Visual.IsVisibleProperty, new Binding("Notes.IsBusy"));

        var autoUpdate = new CheckBox
        {
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { Glyph(Glyphs.NoteEdit, "Type.BodySmall"), TextLabel("Keep notes up to date while I capture") },
            },
        };
        autoUpdate.Bind(ToggleButton.IsCheckedProperty, new Binding("Notes.AutoNotes"));
        autoUpdate.Bind(Visual.IsVisibleProperty, new Binding("Notes.ShowsAutoNotesToggle"));
        ToolTip.SetTip(autoUpdate, "Living notes: while capture runs, new speech is folded into the document every minute or so — no clicking. Only the new speech is sent, so a long meeting doesn't cost more per update.");

        var explain = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Glyph(Glyphs.Search, "Type.BodySmall"), TextLabel("Explain that term  (Ctrl+Enter)") },
            },
        };
        explain.Bind(Visual.IsVisibleProperty, new Binding("ShowsExplainTerm"));
        explain.Bind(Button.CommandProperty, new Binding("PrimaryActionCommand"));
        ToolTip.SetTip(explain, "Explains the most recent technical term or concept the speaker used. (Ctrl+Enter)");

        var myNotesCaption = new TextBlock
        {
            Classes = { "caption" },
            Text = "My notes",
            Margin = new Thickness(0, 12, 0, 4),
        };

        var myNotes = new TextBox
        {
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            MaxHeight = 180,
            PlaceholderText = "Jot your own bullets — they're never rewritten…",
        };
        myNotes.Bind(TextBox.TextProperty, new Binding("Notes.UserNotesText"));
        BindResource(myNotes, TemplatedControl.FontSizeProperty, "Reading.EditorSize");
        ToolTip.SetTip(myNotes, "Jot your own bullets as the meeting runs. They are never rewritten — the assistant adds specifics from the transcript underneath each one.");

        var documentError = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        documentError.Bind(TextBlock.TextProperty, new Binding("Notes.StatusMessage"));
        BindResource(documentError, TextBlock.ForegroundProperty, "App.Danger");
        documentError.Bind(Visual.IsVisibleProperty, new Binding("Notes.StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var actions = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children = { update, stopUpdate, autoUpdate, explain, myNotesCaption, myNotes, documentError },
        };
        Grid.SetRow(actions, 1);

        // The living document.
        var documentStatus = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(documentStatus, 0);
        documentStatus.Bind(TextBlock.TextProperty, new Binding("Notes.LastUpdatedText"));

        var copy = Ghost(7, "Copy the notes — pastes with its formatting into email or a doc", GlyphLabel(Glyphs.Copy, "Copy"));
        copy.Bind(Button.CommandProperty, new Binding("Notes.CopyNotesCommand"));

        var export = Ghost(7, "Export the notes and the transcript as Markdown or plain text (or the transcript as subtitles)", GlyphLabel(Glyphs.Download, "Export"));
        export.Bind(Button.CommandProperty, new Binding("ExportTranscriptCommand"));

        var regenerate = Ghost(7, "Write the notes again from the whole transcript (your own notes are kept)", GlyphLabel(Glyphs.Refresh, "Regenerate"));
        regenerate.Bind(Button.CommandProperty, new Binding("Notes.RebuildNotesCommand"));

        var documentTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Children = { copy, export, regenerate },
        };
        Grid.SetColumn(documentTools, 1);

        var documentToolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Children = { documentStatus, documentTools },
        };
        DockPanel.SetDock(documentToolbar, Dock.Top);
        documentToolbar.Bind(Visual.IsVisibleProperty, new Binding("Notes.HasNotes"));

        var documentView = CreateMarkdown("Notes.NotesDisplay", "Font.Document", "Reading.DocumentSize", "Reading.DocumentLine");
        documentView.ContextFlyout = new MenuFlyout
        {
            Items =
            {
                MenuEntry("Copy notes", "Notes.CopyNotesCommand", Glyphs.Copy),
                new Separator(),
                MenuEntry("Rebuild from full transcript", "Notes.RebuildNotesCommand", Glyphs.Refresh),
            },
        };

        var documentHint = new TextBlock
        {
            Name = "DocumentHint",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
        };
        nameScope.Register("DocumentHint", documentHint);
        BindResource(documentHint, TextBlock.ForegroundProperty, "App.TextMuted");
        documentHint.Bind(TextBlock.TextProperty, new Binding("Notes.EmptyHint"));
        documentHint.Bind(Visual.IsVisibleProperty, new Binding("Notes.NotesText") { Converter = StringConverters.IsNullOrEmpty });

        var documentBody = new Panel
        {
            Children =
            {
                new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = documentView,
                },
                documentHint,
            },
        };

        var documentCard = new Border
        {
            BorderThickness = new Thickness(3, 1, 1, 1),
            Padding = new Thickness(18, 15, 18, 15),
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 140,
            Child = new DockPanel { Children = { documentToolbar, documentBody } },
        };
        Grid.SetRow(documentCard, 2);
        BindResource(documentCard, Border.BackgroundProperty, "App.Surface");
        BindResource(documentCard, Border.BorderBrushProperty, "App.Accent");
        SetResource(documentCard, Border.CornerRadiusProperty, "Radius.Sm");

        // The latest answer to a question about the session.
        var answerGlyph = Glyph(Glyphs.History, "Type.Label");
        BindResource(answerGlyph, TextBlock.ForegroundProperty, "App.TextMuted");

        var answerLabel = new TextBlock { Classes = { "caption" }, FontWeight = FontWeight.SemiBold };
        answerLabel.Bind(TextBlock.TextProperty, new Binding("Llm.ViewedHeading"));

        var answerTime = new TextBlock { Classes = { "caption" } };
        answerTime.Bind(TextBlock.TextProperty, new Binding("Llm.ViewedWhen"));

        var answeredQuestion = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        answeredQuestion.Bind(TextBlock.TextProperty, new Binding("Llm.ViewedQuestion"));
        SetResource(answeredQuestion, TextBlock.FontSizeProperty, "Type.Label");
        answeredQuestion.Bind(Visual.IsVisibleProperty, new Binding("Llm.ViewedQuestion") { Converter = StringConverters.IsNotNullOrEmpty });

        var answerHeader = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { answerGlyph, answerLabel, answerTime },
                },
                answeredQuestion,
            },
        };
        DockPanel.SetDock(answerHeader, Dock.Top);
        answerHeader.Bind(Visual.IsVisibleProperty, new Binding("Llm.ShowsViewedHeader"));

        var closeAnswer = Ghost(7, "Close this — it stays saved with the session", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { Glyph(Glyphs.Close, "Type.Caption"), TextLabel("Close") },
        });
        SetResource(closeAnswer, TemplatedControl.FontSizeProperty, "Type.Label");
        closeAnswer.Bind(Button.CommandProperty, new Binding("Llm.CloseAnswerCommand"));
        closeAnswer.Bind(Visual.IsVisibleProperty, new Binding("Llm.ShowsCloseAnswer"));
        AutomationProperties.SetName(closeAnswer, "Close answer");

        var olderAnswer = Ghost(6, "Older answer", Glyph(Glyphs.ChevronLeft, "Type.BodySmall"));
        olderAnswer.Bind(Button.CommandProperty, new Binding("Llm.PageOlderCommand"));

        var answerPosition = new TextBlock
        {
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 36,
            TextAlignment = TextAlignment.Center,
        };
        answerPosition.Bind(TextBlock.TextProperty, new Binding("Llm.AnswerPagerLabel"));

        var newerAnswer = Ghost(6, "Newer answer", Glyph(Glyphs.ChevronRight, "Type.BodySmall"));
        newerAnswer.Bind(Button.CommandProperty, new Binding("Llm.PageNewerCommand"));

        var answerHistory = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { olderAnswer, answerPosition, newerAnswer },
        };
        answerHistory.Bind(Visual.IsVisibleProperty, new Binding("Llm.ShowAnswerPager"));

        var answerFooter = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { closeAnswer, answerHistory },
        };
        DockPanel.SetDock(answerFooter, Dock.Bottom);
        answerFooter.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.Or,
            Bindings = { new Binding("Llm.ShowsCloseAnswer"), new Binding("Llm.ShowAnswerPager") },
        });

        var answerView = CreateMarkdown("Llm.DisplayedAnswerMarkup", "Font.Text", "Reading.AnswerSize", "Reading.AnswerLine");
        answerView.ContextFlyout = new MenuFlyout
        {
            Items =
            {
                MenuEntry("Copy answer", "Llm.CopyResponseCommand", Glyphs.Copy),
                MenuEntry("Show prompt", "Llm.ShowPromptCommand", Glyphs.Receipt),
            },
        };

        var answerCard = new Border
        {
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(11, 9, 11, 9),
            MaxHeight = 240,
            Child = new DockPanel
            {
                Children =
                {
                    answerHeader,
                    answerFooter,
                    new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = answerView,
                    },
                },
            },
        };
        Grid.SetRow(answerCard, 3);
        SetResource(answerCard, Border.CornerRadiusProperty, "Radius.Sm");
        BindResource(answerCard, Border.BackgroundProperty, "App.SurfaceAlt");
        answerCard.Bind(Visual.IsVisibleProperty, new Binding("Llm.ShowsAskStrip"));

        var askError = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(askError, 4);
        BindResource(askError, TextBlock.ForegroundProperty, "App.Danger");
        askError.Bind(TextBlock.TextProperty, new Binding("Llm.StatusMessage"));
        askError.Bind(Visual.IsVisibleProperty, new Binding("Llm.StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        // Ask about the session.
        var askBox = new TextBox
        {
            Name = "NotesAskBox",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 34,
            MaxHeight = 80,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Ask about this session…  (Enter to send)",
        };
        nameScope.Register("NotesAskBox", askBox);
        Grid.SetColumn(askBox, 0);
        askBox.Bind(TextBox.TextProperty, new Binding("Llm.DirectPrompt"));
        ToolTip.SetTip(askBox, "Ask a question about what was said. After the session ends this reads the whole transcript, not just the recent lines.");

        var ask = new Button
        {
            Classes = { "primary" },
            MinWidth = 46,
            Margin = new Thickness(6, 0, 0, 0),
            Content = Glyph(Glyphs.Send),
        };
        Grid.SetColumn(ask, 1);
        ask.Bind(Button.CommandProperty, new Binding("Llm.SendDirectCommand"));
        ask.Bind(Visual.IsVisibleProperty, new Binding("!Llm.IsBusy"));
        ToolTip.SetTip(ask, "Ask about this session (Enter)");

        var stopAsk = new Button
        {
            Classes = { "primary", "recording" },
            MinWidth = 46,
            Margin = new Thickness(6, 0, 0, 0),
            Content = Glyph(Glyphs.Stop),
        };
        Grid.SetColumn(stopAsk, 1);
        stopAsk.Bind(Button.CommandProperty, new Binding("Llm.CancelCommand"));
        stopAsk.Bind(Visual.IsVisibleProperty, new Binding("Llm.IsBusy"));
        ToolTip.SetTip(stopAsk, "Stop generating");

        var askRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 10, 0, 0),
            Children = { askBox, ask, stopAsk },
        };
        Grid.SetRow(askRow, 5);

        Content = new Border
        {
            Classes = { "card" },
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto"),
                Children = { header, actions, documentCard, answerCard, askError, askRow },
            },
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // This is a one-time lookup: the value won't follow later theme or resource changes. A
        // missing key leaves the property at its default.
        if (Application.Current?.FindResource(key) is { } value)
            target.SetValue(property, value);
    }

    /// <summary>
    /// Unlike SetResource, this follows the resource, so the property updates when the theme or
    /// resource dictionary changes.
    /// </summary>
    static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Without a size key the font size comes from styles, as for the Send and Stop glyphs in the
    /// Ask row.
    /// </summary>
    static TextBlock Glyph(string glyph, string? sizeKey = null)
    {
        var icon = new TextBlock { Classes = { "icon" }, Text = glyph };
        if (sizeKey is not null)
            SetResource(icon, TextBlock.FontSizeProperty, sizeKey);
        return icon;
    }

    /// <summary>
    /// The label is vertically centred so it lines up with a glyph beside it in a horizontal stack.
    /// </summary>
    static TextBlock TextLabel(string text, string? sizeKey = null)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (sizeKey is not null)
            SetResource(label, TextBlock.FontSizeProperty, sizeKey);
        return label;
    }

    /// <summary>
    /// The glyph and the text both use Type.Label, so the icon and the word on a toolbar button
    /// share one size.
    /// </summary>
    static StackPanel GlyphLabel(string glyph, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        Children = { Glyph(glyph, "Type.Label"), TextLabel(text, "Type.Label") },
    };

    /// <summary>
    /// The same padding goes on the left and right, with a fixed 2 above and below; for example, 7
    /// gives Thickness(7, 2, 7, 2).
    /// </summary>
    static Button Ghost(double horizontalPadding, string tip, Control content)
    {
        var button = new Button
        {
            Classes = { "ghost" },
            Padding = new Thickness(horizontalPadding, 2, horizontalPadding, 2),
            Content = content,
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The command binds by path in the same way as the panel's buttons, so the menu item uses the
    /// same view-model command as the matching button.
    /// </summary>
    static MenuItem MenuEntry(string header, string commandPath, string glyph)
    {
        var item = new MenuItem { Header = header, Icon = Glyph(glyph) };
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    /// <summary>
    /// The markdown text is bound from the DataContext path. The font is looked up once, while size
    /// and line height follow resource changes.
    /// </summary>
    static MarkdownView CreateMarkdown(string markdownPath, string fontKey, string sizeKey, string lineKey)
    {
        var view = new MarkdownView();
        view.Bind(MarkdownView.MarkdownProperty, new Binding(markdownPath));
        // The font family is read once, so a later theme change does not alter the font of a view
        // that already exists.
        SetResource(view, MarkdownView.FontFamilyProperty, fontKey);
        BindResource(view, MarkdownView.FontSizeProperty, sizeKey);
        BindResource(view, MarkdownView.LineHeightProperty, lineKey);
        return view;
    }
}
