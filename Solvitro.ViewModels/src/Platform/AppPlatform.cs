using Solvitro.Core.Audio;
using Solvitro.Core.Security;

namespace Solvitro.ViewModels.Platform;

/// <summary>
/// The platform services the host hands to the view models, as named fields.
/// </summary>
public sealed record AppPlatform(
    IAudioCapture Capture,
    IKeyProtector KeyProtector,
    IUiTimerFactory Timers,
    IUiDispatcher Dispatcher,
    IClipboardService Clipboard,
    IThemeService Theme,
    IDialogService Dialogs,
    IShellService Shell,
    ITextToSpeech Speech,
    IAudioPlayer Player);
