using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Markdig;
using Solvitro.Core.Persistence;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Platform;

/// <summary>A downloaded update awaiting the restart prompt;
/// InstallOnExit installs it on the way out.</summary>
public sealed record PendingUpdate(string Version, Action<bool> InstallOnExit);

/// <summary>
/// The Avalonia half of the updater: whether updating is configured, and
/// the download hook (none by default).
/// </summary>
public static class AppUpdates
{
    /// <summary>
    /// Set by the host at startup; nothing here changes it.
    /// </summary>
    public static bool IsConfigured { get; set; }

    /// <summary>
    /// The default hook finds no update, so an unconfigured build checks without downloading
    /// anything.
    /// </summary>
    public static Func<CancellationToken, Task<PendingUpdate?>> TryDownloadAsync { get; set; } =
        _ => Task.FromResult<PendingUpdate?>(null);
}

/// <summary>The desktop lifetime's main window, if any.</summary>
internal static class AppWindows
{
    /// <summary>
    /// Null outside a classic desktop lifetime or before the main window exists; callers treat that
    /// as no owner.
    /// </summary>
    public static Window? Main => (Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}

internal sealed class AvaloniaClipboardService : IClipboardService
{
    // Raw HTML in the markdown is not passed through; pipe tables render.
    static readonly MarkdownPipeline HtmlPipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .Build();

    /// <summary>
    /// Returns null on success, otherwise a message for the user; exceptions never escape.
    /// </summary>
    public async Task<string?> TrySetTextAsync(string text)
    {
        var clipboard = AppWindows.Main?.Clipboard;
        if (clipboard is null)
        {
            return "no window is available to own the clipboard";
        }

        try
        {
            await clipboard.SetTextAsync(text);
            return null;
        }
        catch (Exception exception)
        {
            return exception.Message;
        }
    }

    public async Task<string?> TrySetMarkdownAsync(string markdown)
    {
        var clipboard = AppWindows.Main?.Clipboard;
        if (clipboard is null)
        {
            return "no window is available to own the clipboard";
        }

        try
        {
            var html = Markdig.Markdown.ToHtml(markdown, HtmlPipeline);
            // Markdown source plus rendered HTML.
            var item = new DataTransferItem();
            // The plain-text leg goes first so targets that ignore HTML still paste the markdown
            // source.
            item.SetText(markdown);
            if (OperatingSystem.IsWindows())
            {
                // CF_HTML declares byte offsets into the payload: bytes, not string length.
                item.Set(DataFormat.CreateBytesPlatformFormat("HTML Format"),
                    System.Text.Encoding.UTF8.GetBytes(ClipboardHtml.ToCfHtml(html)));
            }
            else
            {
                // Other platforms take the HTML as a string under their own format name.
                item.Set(
                    DataFormat.CreateStringPlatformFormat(
                        OperatingSystem.IsMacOS() ? "public.html" : "text/html"),
                    html);
            }

            var transfer = new DataTransfer();
            transfer.Add(item);
            await clipboard.SetDataAsync(transfer);
            return null;
        }
        catch (Exception exception)
        {
            // The document still travels as markdown source text.
            return await TrySetTextAsync(markdown) is null
                ? null
                : exception.Message;
        }
    }
}
