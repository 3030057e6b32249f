using Solvitro.Core.Models;
using Solvitro.Core.Llm;
using Solvitro.Core.Persistence;
using Solvitro.Core.Security;
using Solvitro.Core.Speech;
using Solvitro.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Linq;
using Avalonia.Media;

namespace Solvitro.Avalonia.Views;

public partial class SettingsWindow : Window
{
    private void ApplyKeyState()
    {
        AnthropicModelCombo.IsEnabled = _hasAnthropicKey;
        OpenAiModelCombo.IsEnabled = _hasOpenAiKey;
        GeminiModelCombo.IsEnabled = _hasGeminiKey;
        LlmProviderCombo.ItemsSource = _llmProviderOptions;
        LlmProviderCombo.SelectedValue = _settings.LlmProvider;
    }

    private void RefreshKeyState()
    {
        // A key counts as present if its box has text or its environment variable is set. This
        // matches what KeyStatusText reports.
        var anth = !string.IsNullOrWhiteSpace(AnthropicKeyBox.Text)
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
        var oai = !string.IsNullOrWhiteSpace(OpenAiKeyBox.Text)
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OPENAI_API_KEY"));
        var gem = !string.IsNullOrWhiteSpace(GeminiKeyBox.Text)
            || !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GEMINI_API_KEY"));
        // The combo refresh below resets the provider's ItemsSource and SelectedValue, so it only
        // runs when a key's presence changes. It doesn't run on every keystroke.
        if (anth == _hasAnthropicKey && oai == _hasOpenAiKey && gem == _hasGeminiKey) return;   // no change this keystroke

        SetKeyState(anth, oai, gem);
        ApplyKeyState();
    }

    private void Tabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from child selectors such as combos inside the tabs. Only
        // the TabControl's own event counts, and events before load are ignored.
        if (!IsLoaded || !ReferenceEquals(e.Source, Tabs)) return;

        // Show the preset radio that matches the current settings.
        if (TranscriptionTab.IsSelected) SyncPreset();

        // The user may have just typed or cleared a key; refresh the model combos.
        RefreshKeyState();
        // Opening the Assistant tab is when the local server's model list is needed, so that is when it's asked.
        if (AssistantTab.IsSelected) ProbeSelected();
    }

    /// <summary>The provider the Assistant tab is currently showing (the "LLM provider" combo); falls back to the
    /// saved setting if the combo hasn't been populated yet.</summary>
    private LlmProvider SelectedProvider() =>
        LlmProviderCombo.SelectedValue is LlmProvider sel ? sel : _settings.LlmProvider;

    private void LlmProvider_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The settings are written here directly, so that SelectedProvider and the probe below see
        // the new value in this same call.
        if (LlmProviderCombo.SelectedValue is LlmProvider sel)
            _settings.LlmProvider = sel;   // mirror the selection synchronously
        ApplyProviderVisibility();
        // Picking a provider is the user opening that provider's server — ask it once and repopulate the dropdown.
        if (IsLoaded) ProbeSelected();
    }

    // ----- Assistant provider visibility + the local model probes (for the Assistant tab) -----

    // Which provider's rows are on screen.
    private void ApplyProviderVisibility()
    {
        var p = SelectedProvider();
        AnthropicRows.IsVisible = p == LlmProvider.Anthropic;
        OpenAiModelRow.IsVisible = p == LlmProvider.OpenAI;
        GeminiRows.IsVisible = p == LlmProvider.Gemini;
        OllamaRows.IsVisible = p == LlmProvider.Ollama;
        LmStudioRows.IsVisible = p == LlmProvider.LmStudio;
        CustomRows.IsVisible = p == LlmProvider.Custom;
    }

    /// <summary>
    /// Each probe is built on first use and then cached, because its Version counter has to last
    /// across calls for stale results to be detected. The lambdas read the URL and key boxes when
    /// the probe runs, not when it is built.
    /// </summary>
    private ServerProbe? ProbeFor(LlmProvider provider) => provider switch
    {
        LlmProvider.Ollama => _ollamaProbe ??= new ServerProbe
        {
            Url = () => OllamaUrlBox.Text ?? "",
            Status = OllamaStatus,
            ModelCombo = OllamaModelCombo,
            BoundModel = () => _settings.OllamaModel,
            ListModels = url => OllamaServer.ListModelsAsync(url),
            Fallback = ModelCatalog.OllamaModels,
            UnreachableCopy = url => $"Can't reach Ollama at {OllamaServer.NormalizeBaseUrl(url)} — is it running? "
                                     + "The list below is suggestions; any installed tag can be typed in.",
            NoModelsCopy = "Connected, but no models are installed — pull one first, e.g.:  ollama pull llama3.2",
        },
        LlmProvider.LmStudio => _lmStudioProbe ??= new ServerProbe
        {
            Url = () => LmStudioUrlBox.Text ?? "",
            Status = LmStudioStatus,
            ModelCombo = LmStudioModelCombo,
            BoundModel = () => _settings.LmStudioModel,
            ListModels = url => OpenAiCompatibleServer.ListModelsAsync(url, null),   // no key → local servers are open
            Fallback = Array.Empty<string>(),   // arbitrary installed models — no suggestions worth offering
            UnreachableCopy = url => $"Can't reach LM Studio at {OpenAiCompatibleServer.NormalizeBaseUrl(url)} — is its local server running? "
                                     + "(LM Studio › Developer › Start server.)",
            NoModelsCopy = "Connected, but the server reports no models — download one in LM Studio first.",
        },
        // A key-protected or LAN server — so this probe sends the key typed in its box.
        LlmProvider.Custom => _customProbe ??= new ServerProbe
        {
            Url = () => CustomUrlBox.Text ?? "",
            Status = CustomStatus,
            ModelCombo = CustomModelCombo,
            BoundModel = () => _settings.CustomModel,
            ListModels = url => OpenAiCompatibleServer.ListModelsAsync(url, CustomKeyBox.Text),
            Fallback = Array.Empty<string>(),
            UnreachableCopy = url => string.IsNullOrWhiteSpace(url)
                ? "Enter the server's base URL above, then press Detect models."
                : $"Couldn't list models from {OpenAiCompatibleServer.NormalizeBaseUrl(url)} — check the URL "
                  + "(and its key, if it needs one). A model id can still be typed in.",
            NoModelsCopy = "Connected, but the server reports no models — a model id can still be typed in.",
        },
        _ => null,   // a cloud provider has nothing to detect
    };

    private void ProbeSelected()
    {
        var probe = ProbeFor(SelectedProvider());
        if (probe is not null) Probe(probe);
    }

    private void DetectOllama_Click(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.Ollama)!);

    private void DetectLmStudio_Click(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.LmStudio)!);

    private void DetectCustom_Click(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.Custom)!);

    private void OllamaUrl_LostFocus(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.Ollama)!);

    private void LmStudioUrl_LostFocus(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.LmStudio)!);

    private void CustomUrl_LostFocus(object? sender, RoutedEventArgs e) => Probe(ProbeFor(LlmProvider.Custom)!);

    private async void Probe(ServerProbe probe)
    {
        // Each call takes a fresh version number, and a result is dropped when a newer probe of
        // the same server has started since, so a slow reply can't overwrite a newer one. Typing a
        // URL and then pressing Detect does exactly that.
        var version = ++probe.Version;
        var url = probe.Url();
        probe.Status.Text = "Checking the server…";

        IReadOnlyList<string>? models = null;
        // Any exception while listing is treated like a null result, so the user sees the
        // unreachable message and the fallback list, not an error.
        try { models = await probe.ListModels(url); }
        catch { /* unreachable — handled below */ }
        if (version != probe.Version) return;   // superseded by a newer probe

        if (models is null)
        {
            probe.Status.Text = probe.UnreachableCopy(url);
            probe.ModelCombo.ItemsSource = probe.Fallback;
        }
        else if (models.Count == 0)
        {
            probe.Status.Text = probe.NoModelsCopy;
            probe.ModelCombo.ItemsSource = probe.Fallback;
        }
        else
        {
            probe.Status.Text = models.Count == 1
                ? "Connected — 1 model available; the model list shows it."
                : $"Connected — {models.Count} models available; the model list shows them.";
            probe.ModelCombo.ItemsSource = models;
        }
        // Setting ItemsSource can clear or change the combo's text, so the bound model is written
        // back last. A model that isn't in the list still shows and can be edited.
        probe.ModelCombo.Text = probe.BoundModel();   // show the model held in the settings
    }

    private void Theme_CheckedChanged(object? sender, RoutedEventArgs e)
    {
        // Only the radio that became checked, with a Tag that parses as a ThemeMode, takes effect.
        // The theme is applied right away, and OnWindowClosed reverts it if the user doesn't save.
        if (sender is RadioButton { IsChecked: true, Tag: string tag } && Enum.TryParse<ThemeMode>(tag, out var mode))
        {
            _settings.ThemeMode = mode;
            _theme.Apply(mode);
        }
    }

    private async void OpenDataFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // If no launcher is available, nothing happens. A failure to launch is shown on the
            // status line instead of being thrown.
            if (Launcher is { } launcher)
                await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(DataDirectory));
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't open the folder: {ex.Message}");
        }
    }

    /// <summary>
    /// This resets only the speaker properties. The model choice, language and thread count are
    /// left as they are.
    /// </summary>
    private void ResetSpeakers_Click(object? sender, RoutedEventArgs e)
    {
        // Defaults for the speaker properties only — not which model to use, language or threads.
        var defaults = new AppSettings();
        _settings.SimilarityThreshold = defaults.SimilarityThreshold;
        _settings.MinLearnSeconds = defaults.MinLearnSeconds;
        _settings.MergeGapSeconds = defaults.MergeGapSeconds;
        _settings.EndpointTrailingSilence = defaults.EndpointTrailingSilence;

        // The sliders are set to match the new values. The settings were changed directly, so the
        // sliders would not update by themselves.
        ThresholdSlider.Value = defaults.SimilarityThreshold;
        MinLearnSlider.Value = defaults.MinLearnSeconds;
        MergeGapSlider.Value = defaults.MergeGapSeconds;
        EndpointSilenceSlider.Value = defaults.EndpointTrailingSilence;
    }

    // ----- Live transcription (tune) -----

    private bool _syncingPreset;   // re-entrancy guard while we set the preset radios / its dependents ourselves

    /// A preset radio → overwrite the quality fields (the ones the radios own), push onto the controls.
    /// Only the checked→true edge counts (a radio unchecking while another checks fires too).
    private void Preset_CheckedChanged(object? sender, RoutedEventArgs e)
    {
        // SyncPreset sets the radios from code, which raises this handler. Without the guard,
        // those changes would reapply a preset over the user's custom settings.
        if (_syncingPreset) return;
        // A radio that is unchecking also raises this event. Only the radio that became checked
        // applies its preset.
        if (sender is not RadioButton { IsChecked: true, Tag: string tag }
            || !Enum.TryParse<TranscriptionPreset>(tag, out var preset)) return;

        // Apply changes only the fields the presets own. The controls for those fields are updated
        // by hand below so they match.
        TranscriptionPresets.Apply(_settings, preset);
        DecodingCombo.SelectedItem = _settings.DecodingMethod;
        FullPrecisionCheck.IsChecked = _settings.UseFullPrecision;
        RefineCheck.IsChecked = _settings.UseWhisperRefinement;
        RefinerEngineCombo.SelectedValue = _settings.RefinerEngine;
        // A preset was just applied, so the settings now match a named preset and the Custom note
        // no longer applies.
        PresetCustomNote.IsVisible = false;
    }

    /// Settings → the right radio: three labelled radios + a read-only "Custom" note when nothing matches.
    private void SyncPreset()
    {
        _syncingPreset = true;
        try
        {
            var detected = TranscriptionPresets.Detect(_settings);
            PresetFast.IsChecked = detected == TranscriptionPreset.Fast;
            PresetBalanced.IsChecked = detected == TranscriptionPreset.Balanced;
            PresetBest.IsChecked = detected == TranscriptionPreset.Best;
            PresetCustomNote.IsVisible = detected == TranscriptionPreset.Custom;
        }
        finally
        {
            _syncingPreset = false;
        }
    }

    /// Reset advanced transcription options to defaults — leaves every other setting alone.
    private void ResetTranscription_Click(object? sender, RoutedEventArgs e)
    {
        var defaults = new AppSettings();
        _settings.DecodingMethod = defaults.DecodingMethod;
        _settings.MaxActivePaths = defaults.MaxActivePaths;
        _settings.UseFullPrecision = defaults.UseFullPrecision;
        _settings.FilterNonSpeech = defaults.FilterNonSpeech;
        _settings.NumThreads = defaults.NumThreads;
        // The default execution provider may not run on this machine, so it is coerced to one of
        // the viable providers.
        _settings.Provider = ExecutionProviderProbe.Coerce(defaults.Provider, _viableProviders);

        DecodingCombo.SelectedItem = _settings.DecodingMethod;
        BeamWidthBox.Text = _settings.MaxActivePaths.ToString();
        FullPrecisionCheck.IsChecked = _settings.UseFullPrecision;
        FilterNonSpeechCheck.IsChecked = _settings.FilterNonSpeech;
        ThreadsBox.Text = _settings.NumThreads.ToString();
        ProviderCombo.SelectedValue = _settings.Provider;
    }

    // ----- Prompt templates -----

    private void NewTemplate_Click(object? sender, RoutedEventArgs e)
    {
        SelectForEdit(new TemplateEditItem
        {
            Name = UniqueName("My prompt"),
            SystemPrompt = "You are a helpful, concise assistant.",
            UserTemplate = "{transcript}",
            DefaultContext = ContextMode.WholeTranscript,
        });
    }

    private void DuplicateTemplate_Click(object? sender, RoutedEventArgs e)
    {
        if (TemplateList.SelectedItem is not TemplateEditItem source) return;
        SelectForEdit(new TemplateEditItem
        {
            Name = UniqueName(source.Name.Trim() + " (custom)"),
            SystemPrompt = source.SystemPrompt,
            UserTemplate = source.UserTemplate,
            DefaultContext = source.DefaultContext,
        });
    }

    private void SelectForEdit(TemplateEditItem item)
    {
        Templates.Add(item);
        TemplateList.SelectedItem = item;
        TemplateList.ScrollIntoView(item);
        // The new item's name is focused and selected so the user can type a name straight away.
        NameBox.Focus();        // the name is what the user needs next — a prompt with no name blocks Save
        NameBox.SelectAll();
    }

    private void DeleteTemplate_Click(object? sender, RoutedEventArgs e)
    {
        // Built-in templates can't be deleted, and nothing happens when nothing is selected.
        if (TemplateList.SelectedItem is not TemplateEditItem item || item.IsBuiltIn) return;
        var index = Templates.IndexOf(item);
        Templates.Remove(item);
        // Selects the item that took the deleted one's place, or the new last item. When the list
        // becomes empty this gives -1, which clears the selection.
        TemplateList.SelectedIndex = Math.Min(index, Templates.Count - 1);
    }

    /// A name not already used by another template: base, base 2, base 3, …
    private string UniqueName(string baseName)
    {
        // The comparison trims and ignores case, the same as ValidateTemplates. A name chosen here
        // therefore always passes validation. For example, if "My prompt" and "My prompt 2" exist,
        // the result is "My prompt 3".
        var taken = Templates.Select(t => t.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} {n}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// Null when the list is valid; otherwise the single message Save shows (one problem at a time).
    private string? ValidateTemplates()
    {
        // Built-in templates are in the same list, so a custom prompt that uses a built-in name
        // fails the duplicate check.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Templates)
        {
            var name = t.Name.Trim();
            if (name.Length == 0) return "One of the prompts has a blank name — every prompt needs one.";
            if (!seen.Add(name))
                return $"Two prompts are named \"{name}\" — names must be unique (built-in names are reserved).";
        }

        return null;
    }

    private void UpdateKeyStatus()
    {
        AnthropicKeyStatus.Text = KeyStatusText(_settings.ProtectedApiKeyBase64, _keyProtector, "ANTHROPIC_API_KEY");
        OpenAiKeyStatus.Text = KeyStatusText(_settings.ProtectedOpenAiKeyBase64, _keyProtector, "OPENAI_API_KEY");
        GeminiKeyStatus.Text = KeyStatusText(_settings.ProtectedGeminiKeyBase64, _keyProtector, "GEMINI_API_KEY");
        // No env-var fallback for the custom server.
        CustomKeyStatus.Text = KeyStatusText(_settings.ProtectedCustomKeyBase64, _keyProtector, envVar: null,
            noKeyCopy: "No key stored — fine for servers that don't need one.");
    }

    private static string KeyStatusText(string? stored, IKeyProtector protector, string? envVar,
        string noKeyCopy = "No key configured.")
    {
        // An empty or null result from Unprotect is taken to mean the stored value can't be
        // decrypted for this user.
        if (!string.IsNullOrWhiteSpace(stored))
            return string.IsNullOrEmpty(protector.Unprotect(stored))
                ? "A key is stored but can't be decrypted (did this profile or machine change?) — re-enter and save it."
                : "A key is stored for this user.";
        if (envVar is not null && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(envVar)))
            return $"No stored key; {envVar} will be used.";
        return noKeyCopy;
    }

    private void ClearAnthropic_Click(object? sender, RoutedEventArgs e)
    {
        _settings.ProtectedApiKeyBase64 = null;
        AnthropicKeyBox.Clear();
        UpdateKeyStatus();
        // The model combos must be recomputed, because the environment variable may still supply a
        // key after the box is cleared.
        RefreshKeyState();   // the env var may still provide a key
    }

    private void ClearOpenAi_Click(object? sender, RoutedEventArgs e)
    {
        _settings.ProtectedOpenAiKeyBase64 = null;
        OpenAiKeyBox.Clear();
        UpdateKeyStatus();
        RefreshKeyState();
    }

    private void ClearGemini_Click(object? sender, RoutedEventArgs e)
    {
        _settings.ProtectedGeminiKeyBase64 = null;
        GeminiKeyBox.Clear();
        UpdateKeyStatus();
        RefreshKeyState();
    }

    private void ClearCustom_Click(object? sender, RoutedEventArgs e)
    {
        _settings.ProtectedCustomKeyBase64 = null;
        CustomKeyBox.Clear();
        UpdateKeyStatus();
        RefreshKeyState();
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        ShowStatus(null);

        // Validate first, while the Prompts tab is still on screen (the user should land where the fix is).
        var templateProblem = ValidateTemplates();
        if (templateProblem is not null)
        {
            // This switches to the Prompts tab before showing the message, so the problem is on
            // screen. Nothing is written when validation fails.
            Tabs.SelectedItem = PromptsTab;
            ShowStatus(templateProblem);
            return;
        }

        try
        {
            // Encrypt the keys (stored per-user). An empty box removes the stored key.
            var key = AnthropicKeyBox.Text;
            // The key is trimmed before it is encrypted. An empty or whitespace-only box stores
            // null, which removes any saved key.
            _settings.ProtectedApiKeyBase64 = string.IsNullOrWhiteSpace(key) ? null : _keyProtector.Protect(key.Trim());

            var oaiKey = OpenAiKeyBox.Text;
            _settings.ProtectedOpenAiKeyBase64 = string.IsNullOrWhiteSpace(oaiKey) ? null : _keyProtector.Protect(oaiKey.Trim());

            var geminiKey = GeminiKeyBox.Text;
            _settings.ProtectedGeminiKeyBase64 = string.IsNullOrWhiteSpace(geminiKey) ? null : _keyProtector.Protect(geminiKey.Trim());

            var customKey = CustomKeyBox.Text;
            _settings.ProtectedCustomKeyBase64 = string.IsNullOrWhiteSpace(customKey)
                ? null
                : _keyProtector.Protect(customKey.Trim());

            // (The LLM provider + models are already on _settings via bindings.) Keep the execution provider to
            // one this machine can run.
            _settings.Provider = ExecutionProviderProbe.Coerce(_settings.Provider, _viableProviders);

            _settings.PromptTemplates = Templates.Select(t => t.ToTemplate()).ToList();

            SettingsStore.Save(_settings);
            // This is set only after Save succeeds. If Save throws, _saved stays false, and
            // closing still restores the snapshot.
            _saved = true;   // the values are on disk — closing must not undo them
            Close(true);
        }
        catch (Exception ex)
        {
            ShowStatus($"Could not save settings: {ex.Message}");
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        if (_saved) return;   // Save already wrote these exact objects to disk — nothing to undo
        // The theme change has to be detected before Restore, because Restore resets ThemeMode and
        // after that the difference can't be seen.
        var themeChanged = _settings.ThemeMode != _originalTheme;
        SettingsSnapshot.Restore(_settings, _snapshot);   // Close / Esc / X all discard the transient edits
        // The theme was applied live, so restoring the setting alone would leave the old look on
        // screen. It has to be applied again.
        if (themeChanged) _theme.Apply(_settings.ThemeMode);   // …including a live theme switch the user applied
    }

    private void ShowStatus(string? message)
    {
        StatusLine.Text = message;
        // Passing null or an empty message hides the status line.
        StatusLine.IsVisible = !string.IsNullOrEmpty(message);
    }
}
