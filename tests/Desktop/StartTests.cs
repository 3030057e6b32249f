/*
 * Launches the built desktop program twice, with its config and data folders inside one temporary
 * folder. The first start must show a window titled Solvitro, found by polling xwininfo. The
 * second must exit with code 1 and print "already running" to stderr. The finally block kills the
 * first process tree and removes the folder.
 */
using System.Diagnostics;

namespace Solvitro.Tests.Desktop;

/// <summary>The built program under the X display .ci/hosts.sh starts (Xvfb), with its own config and data folders.</summary>
[Platform("Linux")]
public class StartTests
{
	[Test]
	public async Task Program_ShowsItsWindow_AndASecondStartExits()
	{
		var home = Directory.CreateTempSubdirectory("solvitro-start-").FullName;
		// Placeholder models where the program looks, so it doesn't try to download them.
		foreach (var file in new[] { "asr/encoder.onnx", "asr/decoder.onnx", "asr/joiner.onnx", "asr/tokens.txt", "speaker/embedding.onnx" })
		{
			var path = Path.Combine(home, "data/Solvitro/models", file);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, "");
		}
		using var first = Start(home);
		try
		{
			var windows = "";
			// Polls every 500 ms for up to 60 rounds, about 30 seconds, and stops early if the
			// first process exits.
			for (var waited = 0; !windows.Contains("\"Solvitro\"") && !first.HasExited && waited < 60; waited++)
			{
				await Task.Delay(500);
				windows = Run("xwininfo", "-root -tree");
			}
			Assert.That(windows, Does.Contain("\"Solvitro\""));

			using var second = Start(home);
			// Reading stderr to its end before waiting for exit keeps a full pipe from stalling
			// the second process.
			var said = await second.StandardError.ReadToEndAsync();
			await second.WaitForExitAsync();
			Assert.That(second.ExitCode, Is.EqualTo(1));
			Assert.That(said, Does.Contain("already running"));
		}
		finally
		{
			first.Kill(entireProcessTree: true);
			Directory.Delete(home, recursive: true);
		}
	}

	static Process Start(string home)
	{
		var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Solvitro.Avalonia.Desktop")) { RedirectStandardError = true };
		start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
		start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
		return Process.Start(start)!;
	}

	static string Run(string tool, string arguments)
	{
		using var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}
}
