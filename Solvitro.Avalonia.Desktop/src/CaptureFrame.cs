using Solvitro.Core.Audio;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>What every capture does to a frame before it leaves <see cref="IAudioCapture"/>.</summary>
internal static class CaptureFrame
{
	/// <summary>
	/// Applies the input gain, then normalisation when <paramref name="agc"/> is given, in place.
	/// </summary>
	/// <returns>The level: the peak absolute sample of the frame, from 0 to 1 after clamping.</returns>
	public static float Condition(float[] frame, int count, float gain, AutomaticGainControl? agc)
	{
		if (gain != 1f)
			for (var i = 0; i < count; i++)
				frame[i] = Math.Clamp(frame[i] * gain, -1f, 1f); // before metering and the consumer
		// Normalisation sees the gained signal, so the meter and consumer get the final samples.
		agc?.Process(frame, count); // after the input gain
		var level = 0f;
		for (var i = 0; i < count; i++)
		{
			var a = Math.Abs(frame[i]);
			if (a > level) level = a;
		}
		return level;
	}
}
