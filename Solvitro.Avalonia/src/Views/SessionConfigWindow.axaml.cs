using System.Collections.Generic;
using System.Linq;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Single place every per-session option is collected: when creating a session
/// (name, context, starting mode) and when editing one (the same fields, minus
/// the mode — which is a live, per-session, already-persisted setting changed
/// from the toolbar).
/// </summary>
public partial class SessionConfigWindow : Window
{
    private readonly AppMode _initialMode;

    public string SessionName { get; set; }
    public string SessionContext { get; set; }
    public PromptTemplate? SelectedTemplate { get; set; }
    public string? TemplateName => SelectedTemplate?.Name;
    public IReadOnlyList<PromptTemplate> Templates { get; }
    public IReadOnlyList<ModeOption> Modes { get; }
    public bool ShowsModePicker { get; }

    /// <summary>
    /// Falls back to the constructor's mode when no option is checked, so a radio group that never
    /// checked anything still yields the starting mode.
    /// </summary>
    public AppMode SelectedMode => Modes.FirstOrDefault(m => m.IsChecked)?.Mode ?? _initialMode;
    public string Heading { get; }
    public string PrimaryLabel { get; }

    /// <summary>
    /// Parameterless form for the XAML designer and loader: no templates, empty fields, edit mode.
    /// </summary>
    public SessionConfigWindow()
        : this([], string.Empty, null, string.Empty)
    {
    }

    public SessionConfigWindow(
        IEnumerable<PromptTemplate> templates,
        string name,
        string? templateName,
        string context,
        bool creating = false,
        AppMode initialMode = AppMode.Interview)
    {
        Templates = templates.ToList();
        SessionName = name;
        // An unknown or null template name falls back to the first template; with no templates at
        // all the selection stays null.
        SelectedTemplate = Templates.FirstOrDefault(t => t.Name == templateName)
            ?? Templates.FirstOrDefault();
        SessionContext = context;
        Heading = creating ? "New session" : "Session configuration";
        PrimaryLabel = creating ? "Create session" : "Save";
        _initialMode = initialMode;
        ShowsModePicker = creating;

        Modes = ModeProfile.All.Select(p => new ModeOption
        {
            Mode = p.Mode,
            Title = p.DisplayName,
            Description = p.Description,
            IsChecked = p.Mode == initialMode
        }).ToList();
        // React to a checked mode by suggesting that mode's prompt tone in the picker;
        // the user can still override it below, and Save sends whatever is shown.
        foreach (var option in Modes)
        {
            option.PropertyChanged += OnModeOptionChanged;
        }

        InitializeComponent();
        Title = Heading;
        DataContext = this;
    }

    private void OnModeOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // In edit mode the picker is hidden, so a mode change must never alter the tone the user
        // already saved.
        if (!ShowsModePicker
            || e.PropertyName != nameof(ModeOption.IsChecked)
            || sender is not ModeOption { IsChecked: true } picked)
        {
            return;
        }

        // Only acts on the option becoming checked; the option being unchecked in the same radio
        // switch fires too and is ignored here.
        var suggested = ModeProfile.For(picked.Mode).DefaultPromptTone;
        if (Templates.FirstOrDefault(t => t.Name == suggested) is { } choice)
        {
            // Sets the combo directly; its two-way binding then updates SelectedTemplate. A
            // suggested tone with no matching template leaves the current choice as is.
            ToneCombo.SelectedItem = choice;
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only names are replaced before closing, so callers never receive an
        // empty name on Save.
        if (string.IsNullOrWhiteSpace(SessionName))
        {
            SessionName = "Untitled session";
        }

        // True means Save and false means Cancel; callers read the edited properties only after
        // true.
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    /// <summary>One selectable session mode. Its only mutable property is the
    /// checked state, driven by the radio group in the XAML.</summary>
    public sealed partial class ModeOption : ObservableObject
    {
        public AppMode Mode { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;

        [ObservableProperty]
        public partial bool IsChecked { get; set; }
    }
}
