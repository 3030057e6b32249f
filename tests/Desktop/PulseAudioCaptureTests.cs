/*
 * Exercises PulseAudioCapture and CommandAudioPlayer against a running PulseAudio server. The
 * tests cover loopback capture of a played tone, playback length at 8 kHz, a bounded device
 * listing from a server that never answers, monitor sources being left out, and a server-side kill
 * reported through CaptureStopped. The polling loops wait in 100 ms steps for at most 50 rounds,
 * about five seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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
		// The handlers only keep maxima, so one loud enough sample anywhere in the capture
		// satisfies the threshold checks below.
		capture.Start(null!, loopback: true);

		// This is one second of a 440 Hz sine with amplitude 0.5, so its peak sits clearly above
		// the 0.3 threshold.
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
	public async Task Samples_PlayAtTheirOwnRate()
	{
		var clock = Stopwatch.StartNew();
		// Only the elapsed time is measured, so zeros suffice: 32000 samples at 8000 Hz should
		// take four seconds.
		Assert.That(await new CommandAudioPlayer("paplay").PlayAsync(new float[4 * 8000], 8000), Is.True);
		Assert.That(clock.Elapsed.TotalSeconds, Is.GreaterThan(3.5)); // four seconds, not two as 16 kHz
	}

	[Test]
	public void ListInputDevices_FromAServerThatNeverAnswers_IsEmptyWithinTheBound()
	{
		using var silent = new TcpListener(IPAddress.Loopback, 0);
		silent.Start(); // connections land in the backlog and are never answered
		var previous = Environment.GetEnvironmentVariable("PULSE_SERVER");
		Environment.SetEnvironmentVariable("PULSE_SERVER", $"tcp:127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
		try
		{
			var listing = Task.Run(() => new PulseAudioCapture().ListInputDevices());
			// Listing on a pool thread lets the test give up after ten seconds instead of hanging
			// if the call never returns.
			Assert.That(listing.Wait(TimeSpan.FromSeconds(10)), Is.True);
			Assert.That(listing.Result, Is.Empty);
		}
		finally
		{
			Environment.SetEnvironmentVariable("PULSE_SERVER", previous);
		}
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
		// Polls pactl until a source output is listed, and takes the first tab-separated field of
		// the first line as its index.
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
