using System.Diagnostics;
using System.Runtime.Versioning;
using Solvitro.Avalonia.Desktop.Platform;

namespace Solvitro.Tests.Desktop;

/// <summary>Against the PulseAudio server that .ci/hosts.sh starts (null sink solvitro_null, null source solvitro_mic).</summary>
[Platform("Linux"), SupportedOSPlatform("linux")]
public class PulseAudioCaptureTests
{
	[Test]
	public async Task PlayedAudio_ArrivesAsDeviceAudio()
	{
		using var capture = new PulseAudioCapture();
		float heard = 0, level = 0;
		var stopped = false;
		capture.SamplesAvailable += (frame, count) => { for (var i = 0; i < count; i++) heard = Math.Max(heard, Math.Abs(frame[i])); };
		capture.LevelChanged += peak => level = Math.Max(level, peak);
		capture.CaptureStopped += _ => stopped = true;
		capture.Start(null!, loopback: true);

		var tone = Enumerable.Range(0, 16000).Select(i => 0.5f * MathF.Sin(i * 2 * MathF.PI * 440 / 16000)).ToArray();
		Assert.That(await new CommandAudioPlayer("paplay").PlayAsync(tone, 16000), Is.True);
		for (var waited = 0; heard < 0.3f && waited < 50; waited++)
			await Task.Delay(100);
		capture.Stop();

		Assert.That(heard, Is.GreaterThan(0.3f));
		Assert.That(level, Is.GreaterThan(0.3f));
		Assert.That(stopped, Is.False); // a requested stop isn't a fault
	}

	[Test]
	public void ListInputDevices_LeavesOutMonitors()
	{
		var ids = new PulseAudioCapture().ListInputDevices().Select(d => d.Id).ToList();

		Assert.That(ids, Has.Member("solvitro_mic"));
		Assert.That(ids, Has.None.EndsWith(".monitor"));
	}

	[Test]
	public async Task StreamEndedByTheServer_RaisesCaptureStopped()
	{
		using var capture = new PulseAudioCapture();
		var stopped = new TaskCompletionSource<Exception>();
		capture.CaptureStopped += ex => stopped.TrySetResult(ex);
		capture.Start("solvitro_mic");
		var stream = "";
		for (var waited = 0; stream.Length == 0 && waited < 50; waited++, await Task.Delay(100))
			stream = Run("pactl", "list short source-outputs").Split('\n')[0].Split('\t')[0];

		Run("pacmd", $"kill-source-output {stream}");

		Assert.That((await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10))).Message, Does.Contain("Entity killed"));
		Assert.That(capture.IsCapturing, Is.False);
	}

	static string Run(string tool, string arguments)
	{
		using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true })!;
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}
}
