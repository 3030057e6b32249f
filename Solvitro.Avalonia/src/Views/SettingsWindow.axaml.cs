using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Solvitro.Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Solvitro.Core.Audio;
using Solvitro.Core.Llm;
using Solvitro.Core.Persistence;
using Solvitro.Core.Models;
using Solvitro.Core.Security;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Views;

/// <summary>
/// Edits the user-configurable settings: appearance, saved audio, assistant providers and keys, prompt
/// templates and transcription. Also shows the About page.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly IKeyProtector _keyProtector;
    private readonly IThemeService _theme;
    private readonly ThemeMode _originalTheme;
    // Snapshot of the Save-able state at open time, so closing without Save can roll the in-memory object
    // back to it.
    private readonly string _snapshot;
    private readonly IReadOnlyList<string> _viableProviders;
    private bool _saved;
    private bool _hasAnthropicKey;
    private bool _hasOpenAiKey;
    private bool _hasGeminiKey;
    private Func<System.Threading.Tasks.Task<string>>? _checkForUpdates;
    private ServerProbe? _ollamaProbe;
    private ServerProbe? _lmStudioProbe;
    private ServerProbe? _customProbe;

    public AppSettings Settings => _settings;
    /// <summary>Where session JSON files live, shown read-only so the data isn't a black box.</summary>
    public string DataDirectory { get; }
    /// <summary>The prompt templates being edited; built-ins are flagged as such.</summary>
    public ObservableCollection<TemplateEditItem> Templates { get; }
    /// <summary>Only the providers that decode on this hardware (CPU always; GPU when the probe finds one).</summary>
    public IReadOnlyList<ProviderOption> ComputeProviderOptions { get; }

    private IReadOnlyList<LlmProviderOption> _llmProviderOptions = Array.Empty<LlmProviderOption>();

    public IReadOnlyList<ContextModeOption> ContextModeOptions { get; } =
    [
        new(ContextMode.LastQuestionFromOthers, "Latest question from others"),
        new(ContextMode.LastN, "Recent lines (last N)"),
        new(ContextMode.WholeTranscript, "Whole transcript"),
    ];

    public IReadOnlyList<string> DecodingMethods { get; } = [TranscriptionPresets.BeamSearch, TranscriptionPresets.GreedySearch];

    public IReadOnlyList<RefinerEngineOption> RefinerEngines { get; } =
    [
        new(AppSettings.RefinerWhisper, "Whisper tiny — fastest, lower accuracy"),
        new(AppSettings.RefinerParakeet, "Parakeet 0.6B — best accuracy (~640 MB download)"),
    ];

    /// <summary>
    /// XAML needs a parameterless constructor for the previewer and the designer; the app always uses
    /// the four-argument form so it has the settings and the services it edits.
    /// </summary>
    public SettingsWindow()
    {
        // Always throws, so the window can only be opened with its settings and services; a
        // preview that calls this constructor fails here instead of editing settings that don't
        // exist.
        throw new InvalidOperationException("SettingsWindow needs the app's settings and services — use the four-argument constructor.");
    }

    public SettingsWindow(AppSettings settings, IKeyProtector keyProtector, ApiKeyResolver keys, IThemeService theme)
    {
        _settings = settings;
        _keyProtector = keyProtector;
        _theme = theme;
        _originalTheme = settings.ThemeMode;
        // Taken before anything below writes to the settings, because the provider coercion a few
        // lines on changes settings.Provider; a snapshot taken after it would treat the coerced
        // value as what the user started with.
        _snapshot = SettingsSnapshot.Take(settings);
        DataDirectory = SettingsStore.AppDataDirectory;

        // A key counts as present whenever the resolver finds one.
        SetKeyState(!string.IsNullOrWhiteSpace(keys.ResolveAnthropic(settings)),
                    !string.IsNullOrWhiteSpace(keys.ResolveOpenAi(settings)),
                    !string.IsNullOrWhiteSpace(keys.ResolveGemini(settings)));

        // Built-in templates are flagged so they can be told apart from the user's own.
        var builtIn = DefaultPrompts.All.Select(d => d.Name).ToHashSet();
        Templates = new ObservableCollection<TemplateEditItem>(
            settings.PromptTemplates.Select(t => TemplateEditItem.From(t, builtIn.Contains(t.Name))));
        _viableProviders = ExecutionProviderProbe.Available();
        ComputeProviderOptions = BuildProviderOptions(_viableProviders).Where(o => o.IsViable).ToList();
        // A saved provider this machine can't use is replaced now, so the combo always has a
        // matching viable entry to show.
        settings.Provider = ExecutionProviderProbe.Coerce(settings.Provider, _viableProviders);

        // DataContext is set before InitializeComponent so bindings to Templates and the option
        // lists resolve against this window on the first pass.
        DataContext = this;
        InitializeComponent();
        ApplyKeyState();
        ApplyProviderVisibility();
        // With only CPU viable there is nothing to choose, so the whole row is hidden and not
        // shown with a single entry.
        ProviderRow.IsVisible = ComputeProviderOptions.Count > 1;
        SyncPreset();
        // A key that can't be unprotected gives an empty box, not null, so the text boxes never
        // hold null.
        AnthropicKeyBox.Text = keyProtector.Unprotect(settings.ProtectedApiKeyBase64) ?? string.Empty;
        OpenAiKeyBox.Text = keyProtector.Unprotect(settings.ProtectedOpenAiKeyBase64) ?? string.Empty;
        GeminiKeyBox.Text = keyProtector.Unprotect(settings.ProtectedGeminiKeyBase64) ?? string.Empty;
        CustomKeyBox.Text = keyProtector.Unprotect(settings.ProtectedCustomKeyBase64) ?? string.Empty;
        (settings.ThemeMode switch
        {
            ThemeMode.Light => (RadioButton)ThemeLight,
            ThemeMode.Dark => ThemeDark,
            ThemeMode.Paper => ThemePaper,
            ThemeMode.HighContrast => ThemeHighContrast,
            _ => ThemeSystem,
        }).IsChecked = true;
        UpdateKeyStatus();
        SyncAudioRetention();
        SyncTextSize();
        InitializeAbout();
        // Fire-and-forget: the window opens at once and the size text fills in when the
        // measurement finishes.
        RefreshAudioUsageAsync();
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    private void SyncTextSize()
    {
        foreach (var step in ReadingScale.Steps)
        {
            TextSizeCombo.Items.Add(ReadingScale.Percent(step) + (step == 1.0 ? " (default)" : string.Empty));
        }

        // The stored scale is snapped to the nearest step first, because an exact lookup of an
        // off-step value such as 1.07 would give -1 and leave nothing selected.
        TextSizeCombo.SelectedIndex = Array.IndexOf(ReadingScale.Steps, ReadingScale.Snap(_settings.ReadingTextScale));
    }

    private void TextSize_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var index = TextSizeCombo.SelectedIndex;
        // SelectedIndex is -1 while the list is empty or cleared; that case leaves the stored
        // scale unchanged.
        if (index >= 0 && index < ReadingScale.Steps.Length)
        {
            _settings.ReadingTextScale = ReadingScale.Steps[index];
        }
    }

    /// <summary>
    /// Days to keep saved audio, one per AudioRetentionCombo entry in the same order; index 1 (30
    /// days) is the fallback.
    /// </summary>
    private static readonly int[] RetentionChoices = [0, 30, 90, 365];

    private void SyncAudioRetention()
    {
        var index = Array.IndexOf(RetentionChoices, _settings.AudioRetentionDays);
        // A value outside the list, for example 60 days from a hand-edited file, only moves the
        // combo; the setting itself is changed only when the selection-changed handler runs.
        AudioRetentionCombo.SelectedIndex = index >= 0 ? index : 1; // unknown value → the 30-day default
    }

    private void AudioRetention_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var index = AudioRetentionCombo.SelectedIndex;
        if (index >= 0 && index < RetentionChoices.Length)
        {
            _settings.AudioRetentionDays = RetentionChoices[index];
        }
    }

    private async void DeleteAudio_Click(object? sender, RoutedEventArgs e)
    {
        // Destructive and permanent: ask first, and say what is kept.
        var confirm = new ConfirmDialog("Delete all saved audio", "Every saved recording is deleted from this PC. Transcripts and notes are kept. This can't be undone.", "Delete audio");
        if (!await confirm.ShowDialog<bool>(this))
        {
            return;
        }

        // A failure only marks the delete as partial; the size is refreshed either way, so the
        // figure reflects whatever was really removed.
        var partial = false;
        try
        {
            SessionAudio.DeleteAll();
        }
        catch (Exception)
        {
            // Some files could not be removed; show what is left.
            partial = true;
        }

        await RefreshAudioUsageAsync();
        if (partial)
        {
            // Written after the refresh so it replaces the size text the refresh just set.
            AudioSizeText.Text = "The recording in progress was kept; everything else was deleted.";
        }
    }

    /// <summary>Jump to assistant setup from the menu or an explicit "not configured" action.</summary>
    public void FocusAssistant()
    {
        Tabs.SelectedItem = AssistantTab;
    }

    /// <summary>Open to the About tab, for the menu item that goes there.</summary>
    public void FocusAbout()
    {
        Tabs.SelectedItem = AboutTab;
    }

    /// <summary>
    /// Wired by the host. While null, the About tab neither shows the button nor claims updates are available.
    /// </summary>
    public Func<System.Threading.Tasks.Task<string>>? CheckForUpdates
    {
        get => _checkForUpdates;
        set
        {
            _checkForUpdates = value;
            // The host may set this after the window is built, so the button is re-synced whenever
            // the delegate changes, not only in InitializeAbout.
            SyncUpdateButton();
        }
    }

    private void InitializeAbout()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        // A missing entry assembly or attribute passes null on to VersionLine.
        var version = AppAbout.VersionLine(assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion);
        VersionText.Text = version;
        WebsiteLink.Tag = "https://product.example";
        PrivacyLink.Tag = "https://product.example/privacy";
        // The report link is built from the version line so a report carries the running build.
        ReportLink.Tag = AppAbout.ReportProblemLink(version);
        NoticesText.Text = ReadNotices();
        SyncUpdateButton();
    }

    /// <summary>The bundled notices file.</summary>
    internal const string NoticesResource = "THIRD-PARTY-NOTICES.txt";

    internal static string ReadNotices()
    {
        // The name must match the embedded resource's manifest name exactly; if it doesn't, the
        // stream is null and the fallback text is shown.
        using var stream = typeof(SettingsWindow).Assembly.GetManifestResourceStream(NoticesResource);
        if (stream is null)
        {
            return "The third-party notices are missing from this build.";
        }

        using var reader = new System.IO.StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void SyncUpdateButton()
    {
        // Both are required: a build without update configuration hides the button even when the
        // host supplies a checker.
        var available = AppUpdates.IsConfigured && CheckForUpdates is not null;
        CheckUpdatesButton.IsVisible = available;
        UpdateStatus.Text = available ? string.Empty : "This build doesn't check for updates.";
    }

    private async void Link_Click(object? sender, RoutedEventArgs e)
    {
        // Only controls whose Tag holds a URL string are launched; without a top-level launcher
        // the click does nothing.
        if (sender is not Control { Tag: string url } || TopLevel.GetTopLevel(this)?.Launcher is not { } launcher)
        {
            return;
        }

        try
        {
            // A Tag that isn't a valid absolute URI throws here and is swallowed by the same
            // catch.
            await launcher.LaunchUriAsync(new Uri(url));
        }
        catch (Exception)
        {
            // A browser may be unavailable; the link text stays readable.
        }
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        // Select the first template once the list is populated.
        if (TemplateList.SelectedIndex < 0 && Templates.Count > 0)
        {
            TemplateList.SelectedIndex = 0;
        }

        // When the window opens on the Assistant tab, probe the selected provider right away.
        if (AssistantTab.IsSelected)
        {
            ProbeSelected();
        }
    }

    /// <summary>
    /// CPU is always viable; a GPU entry is viable only when the probe listed its id.
    /// </summary>
    private static List<ProviderOption> BuildProviderOptions(IReadOnlyList<string> viable) =>
    [
        new ProviderOption("cpu", "CPU", IsViable: true),
        new ProviderOption("cuda", DisclosureLabel("NVIDIA CUDA", IsViable("cuda", viable)), IsViable("cuda", viable)),
        new ProviderOption("directml", DisclosureLabel("DirectML (AMD/Intel/NVIDIA)", IsViable("directml", viable)), IsViable("directml", viable)),
    ];

    private void SetKeyState(bool anthropic, bool openAi, bool gemini)
    {
        _hasAnthropicKey = anthropic;
        _hasOpenAiKey = openAi;
        _hasGeminiKey = gemini;
        // Local and custom servers need no key, so they are always enabled; the hosted providers
        // are enabled only when a key was resolved.
        _llmProviderOptions =
        [
            new LlmProviderOption(LlmProvider.Anthropic, "Anthropic (Claude)", anthropic),
            new LlmProviderOption(LlmProvider.OpenAI, "OpenAI", openAi),
            new LlmProviderOption(LlmProvider.Gemini, "Google (Gemini)", gemini),
            new LlmProviderOption(LlmProvider.Ollama, "Ollama (local)", true),
            new LlmProviderOption(LlmProvider.LmStudio, "LM Studio (local)", true),
            new LlmProviderOption(LlmProvider.Custom, "Custom (OpenAI-compatible)", true),
        ];
    }
}
