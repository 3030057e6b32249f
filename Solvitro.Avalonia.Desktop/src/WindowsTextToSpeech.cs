using System.Runtime.Versioning;
using System.Speech.Synthesis;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>SAPI speech through the default output device.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsTextToSpeech : ITextToSpeech
{
	public async Task<bool> SpeakAsync(string text, CancellationToken ct = default)
	{
		try
		{
			using var synthesizer = new SpeechSynthesizer();
			if (synthesizer.GetInstalledVoices().Count == 0)
				return false; // no voice to speak with
			synthesizer.SetOutputToDefaultAudioDevice();
			var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Handler attached before speaking so a short line can't finish before anyone listens.
			synthesizer.SpeakCompleted += (_, e) => finished.TrySetResult(e.Cancelled || e.Error is null);
			synthesizer.SpeakAsync(text);
			// Cancelling makes SpeakCompleted fire as cancelled, which counts as success.
			using var registration = ct.Register(() =>
			{
				try
				{
					synthesizer.SpeakAsyncCancelAll();
				}
				catch
				{
					// best-effort
				}
			});
			return await finished.Task.ConfigureAwait(false);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
