using Solvitro.Core.Audio;
using Solvitro.Core.Security;
using Solvitro.ViewModels.Platform;
using Solvitro.Avalonia.Theming;

namespace Solvitro.Avalonia.Platform;

/// <summary>
/// Wires the Avalonia timers, dispatcher, clipboard, theme, dialogs and
/// shell into the view models' platform.
/// </summary>
public static class AvaloniaPlatform
{
    public static AppPlatform Create(
        IAudioCapture capture,
        IKeyProtector keyProtector,
        ITextToSpeech speech,
        IAudioPlayer player)
    {
        // One theme instance is shared by the platform and the shell, so settings and the app see
        // the same current mode and events.
        var theme = new AvaloniaThemeService();
        return new AppPlatform(
            capture,
            keyProtector,
            new AvaloniaUiTimerFactory(),
            new AvaloniaUiDispatcher(),
            new AvaloniaClipboardService(),
            theme,
            new AvaloniaDialogService(),
            new AvaloniaShellService(theme),
            speech,
            player);
    }
}
