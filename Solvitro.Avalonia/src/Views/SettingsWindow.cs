/*
 * Helpers for the settings window that label engines by availability and read each server's
 * current URL, model and model list. URLs come from the text boxes as typed, with null turned into
 * an empty string, while model names come from the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solvitro.Core;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Avalonia.Controls;

namespace Solvitro.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The match ignores case, so "ollama" counts as viable when the list holds "Ollama". An empty
    /// list gives false.
    /// </summary>
    private static bool IsViable(string provider, IEnumerable<string> viable) => viable.Any(v => string.Equals(v, provider, StringComparison.OrdinalIgnoreCase));

    /// <summary>Settings disclosure label: unviable engines read "— not available in this build".</summary>
    internal static string DisclosureLabel(string name, bool viable) => viable ? name : name + " — not available in this build";

    /// <summary>
    /// The value comes from the box, so edits not yet saved are used.
    /// </summary>
    private string CurrentOllamaUrl() =>
        OllamaUrlBox.Text ?? "";

    /// <summary>
    /// The model name comes from settings, not from a control.
    /// </summary>
    private string CurrentOllamaModel() =>
        _settings.OllamaModel;

    private string CurrentLmStudioUrl() =>
        LmStudioUrlBox.Text ?? "";

    private string CurrentLmStudioModel() =>
        _settings.LmStudioModel;

    private string CurrentCustomUrl() =>
        CustomUrlBox.Text ?? "";

    private string CurrentCustomModel() =>
        _settings.CustomModel;

    /// <summary>
    /// The key box text is passed as it stands, even when it is null.
    /// </summary>
    private Task<IReadOnlyList<string>> ListCustomModelsAsync(string url) =>
        OpenAiCompatibleServer.ListModelsAsync(url, CustomKeyBox.Text);
}
