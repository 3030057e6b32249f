/*
 * Installs, on macOS only, the handler that the shared WindowEffects hook calls to include a
 * window in, or exclude it from, screen capture. The handler does this by setting the sharing type
 * on the window's NSWindow. It returns true only when the native call ran without throwing.
 */
using Avalonia.Controls;
using Avalonia.Platform;

namespace Solvitro.Avalonia.Desktop.Platform;

internal static class MacWindowEffects
{
    private const nuint SharingNone = 0;
    private const nuint SharingReadOnly = 1;

    public static void Install()
    {
        if (OperatingSystem.IsMacOS())
        {
            // On other systems the hook is left as it was.
            Solvitro.Avalonia.Platform.WindowEffects.TrySetExcludedFromCapture = Apply;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    private static bool Apply(Window window, bool excluded)
    {
        // From macOS 15 on, exclusion is reported as not applied.
        if (excluded && OperatingSystem.IsMacOSVersionAtLeast(15))
        {
            return false;
        }

        // Windows that have no native macOS handle yet report false.
        if (window.TryGetPlatformHandle() is not IMacOSTopLevelPlatformHandle platform ||
            platform.NSWindow == nint.Zero)
        {
            return false;
        }

        try
        {
            ObjC.SendUnsigned(
                platform.NSWindow,
                ObjC.Selector("setSharingType:"),
                excluded ? SharingNone : SharingReadOnly);
            return true;
        }
        catch (Exception)
        {
            // Any failure of the native message is reported as false, not thrown.
            return false;
        }
    }
}
