using System.Diagnostics;
using Solvitro.Core.Audio;
using Solvitro.ViewModels.Platform;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Plays PCM by writing it to a temp WAV and handing that to a platform player —
/// <c>afplay</c> on macOS, <c>paplay</c> on Linux — so neither needs an
/// audio library of its own.
/// </summary>
internal sealed class CommandAudioPlayer(string command) : IAudioPlayer
{
	public async Task<bool> PlayAsync(float[] samples, int sampleRate, CancellationToken ct = default)
	{
		if (samples.Length == 0) return true;

		// A fresh GUID per call so overlapping plays never share or delete each other's file.
		var path = Path.Combine(Path.GetTempPath(), $"solvitro-play-{Guid.NewGuid():N}.wav");
		try
		{
			// The writer is disposed before the player starts, so the WAV is complete on disk.
			using (var wav = new WavWriter(path, sampleRate))
				wav.Write(samples);

			return await RunAsync(command, [path], ct).ConfigureAwait(false);
		}
		catch (Exception)
		{
			return false;
		}
		finally
		{
			try
			{
				// Runs on every path, including cancellation, after the player process has exited
				// or been killed.
				File.Delete(path);
			}
			catch
			{
				// a leftover temp file: not worth failing over
			}
		}
	}

	/// <summary>Runs <paramref name="command"/> to its end; cancelling kills it. Throws when it can't start.</summary>
	internal static async Task<bool> RunAsync(string command, IEnumerable<string> arguments, CancellationToken ct)
	{
		var start = new ProcessStartInfo(command)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		foreach (var argument in arguments)
			start.ArgumentList.Add(argument);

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
			// Cancellation counts as success; only a failed start, an error or a nonzero exit
			// returns false.
			return true; // cancelled, not failed
		}

		return process.ExitCode == 0;
	}
}
