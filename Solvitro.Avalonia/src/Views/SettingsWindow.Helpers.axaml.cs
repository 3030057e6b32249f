/*
 * Backs the settings window with an update-check handler, an off-thread audio size refresh,
 * code-built item templates for the model and template lists, and JSON snapshot and restore of
 * AppSettings. Two small records give the provider and context-mode pickers their display text.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Bundles what one server check needs: callbacks for the current URL, the bound model and
    /// model listing, plus the status text, model combo box, fallback list and message text.
    /// Version is its only mutable member.
    /// </summary>
    private sealed class ServerProbe
    {
        public required Func<string> Url { get; init; }
        public required TextBlock Status { get; init; }
        public required ComboBox ModelCombo { get; init; }
        public required Func<string> BoundModel { get; init; }
        public required Func<string, Task<IReadOnlyList<string>>> ListModels { get; init; }
        public required IReadOnlyList<string> Fallback { get; init; }
        public required Func<string, string> UnreachableCopy { get; init; }
        public required string NoModelsCopy { get; init; }
        public int Version;
    }
    /// <summary>
    /// If no update checker is set, the click does nothing. The finally block turns the button back
    /// on even when the check throws.
    /// </summary>
    private async void CheckUpdates_Click(object? s, RoutedEventArgs e)
    {
        var check = _checkForUpdates; if (check == null) return;
        CheckUpdatesButton.IsEnabled = false; UpdateStatus.Text = "Checking…";
        try { UpdateStatus.Text = await check(); }
        catch (Exception) { UpdateStatus.Text = "Couldn't check right now — try again later."; }
        finally { CheckUpdatesButton.IsEnabled = true; }
    }
    private async Task RefreshAudioUsageAsync()
    {
        // Directory walk — off the UI thread.
        long bytes = await Task.Run(() =>
        {
            // Any failure while measuring counts as zero bytes, so the window then shows "No audio
            // saved." and disables deletion.
            try { return Solvitro.Core.Audio.SessionAudio.TotalBytes(); } catch { return 0L; }
        });
        // The size is shown in units of 1,048,576 bytes with at most one decimal, so 1,572,864
        // bytes reads "1.5 MB saved." and exactly 2,097,152 reads "2 MB saved."
        AudioSizeText.Text = bytes == 0 ? "No audio saved." : $"{bytes / 1_048_576.0:0.#} MB saved.";
        DeleteAudioButton.IsEnabled = bytes > 0;   // nothing to delete → don't offer it.
    }
    private static FuncDataTemplate<ModelOption> ModelOptionTemplate() => new((_, _) =>
    {
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var detail = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        detail.Bind(TextBlock.TextProperty, new Binding("Description"));
        // The caption size is read once, when the item is built, and only if the resource is a
        // double; otherwise the default size stays.
        if (Application.Current?.TryFindResource("Type.Caption", out var caption) == true && caption is double size)
            detail.FontSize = size;
        // Bound as an observable, so the muted colour follows later resource changes instead of
        // being fixed at creation.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("App.TextMuted"));
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { name, detail } };
    });
    private static FuncDataTemplate<TemplateEditItem> TemplateItemTemplate() => new((_, _) =>
    {
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var builtIn = new TextBlock { Text = "built-in" };
        builtIn.Classes.Add("caption");
        builtIn.Bind(Visual.IsVisibleProperty, new Binding("IsBuiltIn"));
        return new StackPanel { Margin = new Thickness(0, 2, 0, 2), Children = { name, builtIn } };
    });
    private static class SettingsSnapshot
    {
        public static string Take(AppSettings settings)
            => System.Text.Json.JsonSerializer.Serialize(settings);
        /// <summary>
        /// Copies every public property that can be both read and written from the freshly
        /// deserialized object onto the existing instance, so holders of target see the restored
        /// values. If deserialization yields null, target is left unchanged.
        /// </summary>
        public static void Restore(AppSettings target, string snapshot)
        {
            var saved = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(snapshot);
            if (saved == null) return;
            foreach (PropertyInfo property in typeof(AppSettings).GetProperties())
                if (property.CanRead && property.CanWrite) property.SetValue(target, property.GetValue(saved));
        }
    }
}
/// <summary>An LLM provider as the picker sees it, together with whether it can be used
/// (it needs an API key).</summary>
public sealed record LlmProviderOption(LlmProvider Provider, string DisplayName, bool IsAvailable)
{
    /// <summary>
    /// Null when the provider is available, so a hint only appears for disabled entries.
    /// </summary>
    public string? UnavailableHint => IsAvailable
        ? null
        : "No API key for this provider. Add one on the API keys tab to enable it.";
    public override string ToString() => DisplayName;
}
/// <summary>A conversation-context mode, as the picker offers it.</summary>
public sealed record ContextModeOption(ContextMode Mode, string Label)
{
    public override string ToString() => Label;
}
