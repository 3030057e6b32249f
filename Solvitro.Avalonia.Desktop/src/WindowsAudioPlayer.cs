using System.Runtime.Versioning;
using Solvitro.ViewModels.Platform;
using NAudio.Wave;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>Plays PCM samples through the Windows audio output device.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsAudioPlayer : IAudioPlayer
{
	public async Task<bool> PlayAsync(float[] samples, int sampleRate, CancellationToken ct = default)
	{
		if (samples.Length == 0) return true;

		// Float32 → signed-16 LE mono
		var bytes = new byte[samples.Length * 2];
		for (var i = 0; i < samples.Length; i++)
		{
			// Clamped first so out-of-range samples saturate instead of wrapping; 0.5f becomes
			// round(0.5 × 32767) = 16384.
			var v = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
			// Low byte first, then high: little-endian, matching the 16-bit WaveFormat below.
			bytes[2 * i] = (byte)v;
			bytes[2 * i + 1] = (byte)(v >> 8);
		}

		try
		{
			using var source = new RawSourceWaveStream(new MemoryStream(bytes), new WaveFormat(sampleRate, 16, 1));
			using var output = new WaveOutEvent();
			// Continuations run asynchronously so the caller doesn't resume on NAudio's playback
			// thread inside the event.
			var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			// Handler attached before Play so a very short clip can't finish before anyone
			// listens.
			// A device that fails or goes away mid-clip stops it with an error, which fails the wait.
			output.PlaybackStopped += (_, e) =>
			{
				if (e.Exception is null) finished.TrySetResult();
				else finished.TrySetException(e.Exception);
			};
			output.Init(source);
			output.Play();

			// Stop() makes PlaybackStopped fire, which completes the wait below.
			using var registration = ct.Register(() =>
			{
				try
				{
					output.Stop();
				}
				catch
				{
					// best-effort: we're bailing out already
				}
			});
			await finished.Task.ConfigureAwait(false);
			return true;
		}
		catch (Exception)
		{
			// No output device, the hardware rejected the format, or the device failed mid-clip
			return false;
		}
	}
}
