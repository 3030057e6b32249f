/*
 * Opens the session-configuration, settings and prompt-viewer windows for the view models, owned
 * by the desktop main window. The two modal methods return null or false when no main window
 * exists or the dialog is dismissed. The prompt viewer opens modeless and falls back to an unowned
 * window. The theme service passed in is handed on to each settings window.
 */
using Solvitro.Core.Models;
using Solvitro.Core.Security;
using Solvitro.ViewModels.Platform;
using Solvitro.Avalonia.Views;

namespace Solvitro.Avalonia.Platform;

internal sealed class AvaloniaShellService : IShellService
{
    readonly IThemeService _theme;

    public AvaloniaShellService(IThemeService theme)
    {
        _theme = theme;
    }

    public async Task<SessionConfigResult?> ShowSessionConfigAsync(SessionConfigRequest request)
    {
        var owner = AppWindows.Main;
        if (owner is null)
        {
            return null;
        }

        var dialog = new SessionConfigWindow(request.Templates, request.SessionName,
            request.TemplateName, request.SessionContext, request.Creating, request.InitialMode);
        // A dialog closed without confirming yields false, so nothing is read back from its
        // properties.
        if (!await dialog.ShowDialog<bool>(owner))
        {
            return null;
        }

        return new SessionConfigResult(dialog.SessionName, dialog.TemplateName,
            dialog.SessionContext, dialog.SelectedMode);
    }

    public async Task<bool> ShowSettingsAsync(AppSettings settings, IKeyProtector keyProtector,
        ApiKeyResolver keys, SettingsPage page)
    {
        var owner = AppWindows.Main;
        if (owner is null)
        {
            return false;
        }

        var window = new SettingsWindow(settings, keyProtector, keys, _theme)
        {
            // Only the main window can run the update check.
            CheckForUpdates = owner is MainWindow main
                ? new Func<Task<string?>>(main.CheckForUpdatesNowAsync)
                : null,
        };
        // Any page other than Assistant or About leaves the window on its default focus.
        switch (page)
        {
            case SettingsPage.Assistant:
                window.FocusAssistant();
                break;
            case SettingsPage.About:
                window.FocusAbout();
                break;
        }

        return await window.ShowDialog<bool>(owner);
    }

    public void ShowPromptViewer(string prompt)
    {
        var viewer = new PromptViewerWindow(prompt);
        var owner = AppWindows.Main;
        if (owner is not null)
        {
            // Show returns at once, so the viewer stays open alongside the main window.
            viewer.Show(owner);
            return;
        }

        viewer.Show();
    }
}
