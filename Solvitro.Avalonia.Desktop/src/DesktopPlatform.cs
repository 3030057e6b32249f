using Solvitro.Avalonia.Behaviors;
using Solvitro.Avalonia.Platform;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Per-OS service selection for the desktop app: WASAPI capture + DPAPI keys + SAPI
/// TTS on Windows, PulseAudio + Secret Service + speech-dispatcher on Linux, CoreAudio +
/// Keychain + <c>say</c> on macOS.
/// </summary>
internal static class DesktopPlatform
{
	public static Solvitro.ViewModels.Platform.AppPlatform Create()
	{
		// Set before the platform is built so views created later see the motion setting.
		Reveal.AnimationsEnabled = ReduceMotion.AnimationsEnabled();
		// Each installer is called on every OS.
		WindowsWindowEffects.Install();
		WindowsSystemContrast.Install();
		MacWindowEffects.Install();
		VelopackUpdates.Install();
		// Each backend is chosen independently by the running OS.
		return AvaloniaPlatform.Create(CreateCapture(), CreateKeyProtector(), CreateSpeech(), CreatePlayer());
	}

	/// <summary>The capture backend for the running OS.</summary>
	static Solvitro.Core.Audio.IAudioCapture CreateCapture()
	{
		if (OperatingSystem.IsWindows())
			return new WasapiAudioCapture();
		if (OperatingSystem.IsLinux())
			return new PulseAudioCapture();
		if (OperatingSystem.IsMacOS())
			return new CoreAudioCapture();
		// No fallback here: there is nothing to capture with, so the app can't start without it.
		throw new PlatformNotSupportedException($"Audio capture isn't implemented for {RuntimeName()}.");
	}

	static Solvitro.Core.Security.IKeyProtector CreateKeyProtector()
	{
		if (OperatingSystem.IsWindows())
			return new DpapiKeyProtector();
		if (OperatingSystem.IsLinux())
			return new SecretServiceKeyProtector();
		if (OperatingSystem.IsMacOS())
			return new KeychainKeyProtector();
		throw new PlatformNotSupportedException($"Key protection isn't implemented for {RuntimeName()}.");
	}

	static Solvitro.ViewModels.Platform.ITextToSpeech CreateSpeech()
	{
		if (OperatingSystem.IsWindows())
			return new WindowsTextToSpeech();
		if (OperatingSystem.IsMacOS())
			return new CommandTextToSpeech("say"); // always installed
		if (OperatingSystem.IsLinux())
			return new CommandTextToSpeech("spd-say", "--wait"); // speech-dispatcher's (Ubuntu, not always installed)
		// Speech and playback fall back to no-op instances instead of throwing, unlike capture and
		// keys.
		return Solvitro.ViewModels.Platform.NoTextToSpeech.Instance; // other Unixes: no known command
	}

	static Solvitro.ViewModels.Platform.IAudioPlayer CreatePlayer()
	{
		if (OperatingSystem.IsWindows())
			return new WindowsAudioPlayer();
		if (OperatingSystem.IsMacOS())
			return new CommandAudioPlayer("afplay"); // always installed
		if (OperatingSystem.IsLinux())
			return new CommandAudioPlayer("paplay"); // PulseAudio's (installed wherever PulseAudio is)
		return Solvitro.ViewModels.Platform.NoAudioPlayer.Instance;
	}

	// Only asked for when about to throw
	static string RuntimeName()
		=> OperatingSystem.IsFreeBSD() ? "FreeBSD" : "this platform";
}
