using System.Diagnostics;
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
			var start = new ProcessStartInfo(command)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			foreach (var argument in arguments)
				start.ArgumentList.Add(argument);
			start.ArgumentList.Add(text);

			using var process = Process.Start(start);
			if (process is null) return false;

			try
			{
				await process.WaitForExitAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				try
				{
					process.Kill();
				}
				catch
				{
					// already gone
				}
				return true; // cancelled, not failed
			}

			return process.ExitCode == 0;
		}
		catch (Exception)
		{
			// Not installed, or it couldn't start: no voice.
			return false;
		}
	}
}
