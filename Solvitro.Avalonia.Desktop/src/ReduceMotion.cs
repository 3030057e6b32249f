using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Whether the OS asks for animations: Windows' "Animation effects" setting, macOS's "Reduce
/// motion". Animations stay on wherever that can't be told.
/// </summary>
internal static class ReduceMotion
{
	const uint SpiGetClientAreaAnimation = 0x1042;

	public static bool AnimationsEnabled()
	{
		try
		{
			if (OperatingSystem.IsWindows())
				return WindowsAnimations();
			if (OperatingSystem.IsMacOS())
				return !MacReducesMotion();
		}
		catch (Exception)
		{
			// an unanswered question keeps the default
		}
		return true;
	}

	[SupportedOSPlatform("windows")]
	static bool WindowsAnimations()
		=> !SystemParametersInfo(SpiGetClientAreaAnimation, 0, out var enabled, 0) || enabled != 0;

	[SupportedOSPlatform("macos")]
	static bool MacReducesMotion()
	{
		ObjC.LoadFramework("AppKit"); // NSWorkspace
		var workspace = ObjC.Class("NSWorkspace");
		if (workspace == 0)
			return false;
		var shared = ObjC.Send(workspace, ObjC.Selector("sharedWorkspace"));
		return shared != 0 && ObjC.SendReturningBool(shared, ObjC.Selector("accessibilityDisplayShouldReduceMotion"));
	}

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);
}
