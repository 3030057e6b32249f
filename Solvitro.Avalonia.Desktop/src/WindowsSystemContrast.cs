/*
 * On Windows, Install hooks Read into SystemContrast. Read asks SystemParametersInfo for the
 * high-contrast state and, only while its on flag is set, returns five system colours as #RRGGBB
 * strings; otherwise it returns null.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Solvitro.ViewModels.Theming;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Reads Windows' high-contrast colours for <see cref="Solvitro.Avalonia.Platform.SystemContrast"/>;
/// other platforms keep its default.
/// </summary>
internal static class WindowsSystemContrast
{
	const uint SpiGetHighContrast = 0x0042;
	const uint HcfHighContrastOn = 0x1;
	// GetSysColor indexes
	const int ColorWindow = 5, ColorWindowText = 8, ColorHighlight = 13, ColorHighlightText = 14, ColorHotlight = 26;

	public static void Install()
	{
		if (OperatingSystem.IsWindows())
			Solvitro.Avalonia.Platform.SystemContrast.Read = Read;
	}

	/// <summary>Null while high contrast is off.</summary>
	[SupportedOSPlatform("windows")]
	static SystemContrastColors? Read()
	{
		var contrast = new HighContrast { Size = (uint)Marshal.SizeOf<HighContrast>() };
		// A failed call is treated like high contrast being off, so both give null.
		if (!SystemParametersInfo(SpiGetHighContrast, contrast.Size, ref contrast, 0) || (contrast.Flags & HcfHighContrastOn) == 0)
			return null;
		return new SystemContrastColors(
			Hex(ColorWindow), Hex(ColorWindowText), Hex(ColorHighlight), Hex(ColorHighlightText), Hex(ColorHotlight));
	}

	/// <summary>A COLORREF is 0x00BBGGRR; the palette takes #RRGGBB.</summary>
	[SupportedOSPlatform("windows")]
	static string Hex(int index)
	{
		var color = GetSysColor(index);
		// For example, COLORREF 0x00FF8000 gives red 00, green 80 and blue FF, so "#0080FF".
		return $"#{color & 0xFF:X2}{(color >> 8) & 0xFF:X2}{(color >> 16) & 0xFF:X2}";
	}

	/// <summary>
	/// Mirrors the native HIGHCONTRAST layout field by field, so reordering or retyping fields
	/// breaks the marshalled call.
	/// </summary>
	struct HighContrast
	{
		public uint Size;
		public uint Flags;
		public nint DefaultScheme;
	}

	[DllImport("user32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool SystemParametersInfo(uint action, uint param, ref HighContrast value, uint winIni);

	[DllImport("user32.dll")]
	static extern uint GetSysColor(int index);
}
