using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Speaks through a platform command that takes the text as its last argument — <c>say</c>
/// on macOS, speech-dispatcher's <c>spd-say --wait</c> on Linux — through the default output.
/// </summary>
internal sealed class CommandTextToSpeech(string command, params string[] arguments) : ITextToSpeech
{
	public async Task<bool> SpeakAsync(string text, CancellationToken ct = default)
	{
		try
		{
			return await CommandAudioPlayer.RunAsync(command, [.. arguments, text], ct).ConfigureAwait(false);
		}
		catch (Exception)
		{
			// Not installed, or it couldn't start: no voice.
			return false;
		}
	}
}
