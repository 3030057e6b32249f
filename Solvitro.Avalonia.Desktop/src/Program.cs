using Avalonia;
using System.Runtime.Versioning;
using Solvitro.Avalonia.Desktop.Platform;
using Velopack;

namespace Solvitro.Avalonia.Desktop;

internal static class Program
{
	// One instance at a time: a second launch reports the running one and exits.
	static Mutex? _instanceMutex;

	[STAThread]
	public static int Main(string[] args)
	{
		// Runs before anything else so Velopack's install, update and uninstall hooks can act and
		// exit before a window or the single-instance mutex exists.
		VelopackApp.Build().Run();
		// Created already owned; the Local\ prefix scopes the name to the current login session,
		// so another user's copy doesn't block this one.
		_instanceMutex = new Mutex(true, @"Local\Solvitro.SingleInstance", out var first);
		if (!first)
		{
			Console.Error.WriteLine("Solvitro is already running — check the taskbar for the existing window.");
			return 1;
		}
		try
		{
			return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
		}
		finally
		{
			// Released only after the app's lifetime ends, so a second launch keeps failing until
			// this window closes.
			_instanceMutex.Dispose();
		}
	}

	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure(() => new App(DesktopPlatform.Create))
			.UsePlatformDetect()
			.WithInterFont()                // Inter, ahead of the system font everywhere
			.LogToTrace();
}
