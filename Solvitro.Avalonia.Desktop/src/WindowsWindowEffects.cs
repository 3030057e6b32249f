using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Windows' window hooks for <see cref="Solvitro.Avalonia.Platform.WindowEffects"/>: display
/// affinity keeps a window out of screen captures, and a global Ctrl+Shift+H panic hotkey.
/// Other platforms keep the defaults.
/// </summary>
internal static class WindowsWindowEffects
{
	const uint WdaNone = 0;
	const uint WdaExcludeFromCapture = 0x11; // Windows 10 2004 and later
	const uint ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;
	const uint WmHotkey = 0x0312;
	const int PanicHotkeyId = 0x5348;

	public static void Install()
	{
		if (OperatingSystem.IsWindows())
		{
			Solvitro.Avalonia.Platform.WindowEffects.TrySetExcludedFromCapture = SetExcludedFromCapture;
			Solvitro.Avalonia.Platform.WindowEffects.TryRegisterPanicHotkey = RegisterPanicHotkey;
		}
	}

	[SupportedOSPlatform("windows")]
	static bool SetExcludedFromCapture(Window window, bool excluded)
	{
		// Older Windows only knows WDA_MONITOR, which blacks the window out rather than hiding it.
		if (excluded && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
			return false;
		var hwnd = window.TryGetPlatformHandle()?.Handle ?? 0;
		return hwnd != 0 && SetWindowDisplayAffinity(hwnd, excluded ? WdaExcludeFromCapture : WdaNone);
	}

	/// <summary>Null when the window has no handle yet or another app holds Ctrl+Shift+H.</summary>
	[SupportedOSPlatform("windows")]
	static IDisposable? RegisterPanicHotkey(Window window, Action pressed)
	{
		var hwnd = window.TryGetPlatformHandle()?.Handle ?? 0;
		if (hwnd == 0 || !RegisterHotKey(hwnd, PanicHotkeyId, ModControl | ModShift | ModNoRepeat, 'H'))
			return null;
		Win32Properties.CustomWndProcHookCallback hook = (nint _, uint message, nint wParam, nint _, ref bool handled) =>
		{
			if (message == WmHotkey && wParam == PanicHotkeyId)
			{
				handled = true;
				pressed();
			}
			return 0;
		};
		Win32Properties.AddWndProcHookCallback(window, hook);
		return new PanicHotkey(window, hwnd, hook);
	}

	[SupportedOSPlatform("windows")]
	sealed class PanicHotkey(Window window, nint hwnd, Win32Properties.CustomWndProcHookCallback hook) : IDisposable
	{
		bool _disposed;

		public void Dispose()
		{
			if (_disposed) return;
			_disposed = true;
			UnregisterHotKey(hwnd, PanicHotkeyId);
			Win32Properties.RemoveWndProcHookCallback(window, hook);
		}
	}

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool UnregisterHotKey(nint hwnd, int id);
}
