using System.Diagnostics;
using System.Runtime.Versioning;
using Solvitro.Core.Audio;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Linux capture through the PulseAudio (or PipeWire-pulse) server: sources come from
/// <see cref="Pactl"/>, and PulseAudio's own <c>parec</c> records them as 16 kHz mono float,
/// so the server does the resampling and downmix and no audio library is needed. Device audio
/// is the default sink's monitor.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PulseAudioCapture : IAudioCapture, IDisposable
{
	const int TargetRate = IAudioCapture.SampleRate;

	/// <summary>Start resets it so a new session doesn't inherit the old gain.</summary>
	readonly AutomaticGainControl _agc = new(0.05f);
	volatile Session? _session;

	public bool IsCapturing { get; private set; }
	public float InputGain { get; set; } = 1f;
	public bool NormalizeGain { get; set; }

	public event Action<float[], int>? SamplesAvailable;
	public event Action<float>? LevelChanged;
	public event Action<Exception>? CaptureStopped;

	/// <summary>Every source but the sinks' monitors: those are device audio, not microphones.</summary>
	public IReadOnlyList<AudioInputDevice> ListInputDevices()
		=> Pactl.Sources()
			.Where(source => !source.Name.EndsWith(".monitor", StringComparison.Ordinal))
			.Select(source => new AudioInputDevice(source.Name, source.Description))
			.ToList();

	public void Start(string deviceId, bool loopback = false)
	{
		Stop();
		_agc.Reset();
		string? source;
		if (loopback)
			source = Pactl.DefaultMonitorSource()
				?? throw new InvalidOperationException("There's no device audio to capture — no PulseAudio or PipeWire sound server with an output is running.");
		else // the chosen source while it's still there, else the server's default (no --device)
			source = deviceId is not null && Pactl.Sources().Any(s => s.Name == deviceId) ? deviceId : null;
		var session = new Session(this, source, loopback ? "device audio" : "microphone");
		// Published before Start so the first frames already pass Emit's session check.
		_session = session;
		try
		{
			session.Start();
		}
		catch
		{
			_session = null;
			session.Dispose();
			throw;
		}
		IsCapturing = true;
	}

	public void Stop()
	{
		var session = _session;
		if (session is null) return;
		_session = null; // detach first, then tear down: Emit/Fault ignore stragglers
		IsCapturing = false;
		session.Dispose();
	}

	public void Dispose() => Stop();

	/// <summary>Gain, normalisation, level, then the samples, as <see cref="CoreAudioCapture"/> does.</summary>
	void Emit(Session from, float[] frame, int count)
	{
		if (_session != from) return;
		LevelChanged?.Invoke(CaptureFrame.Condition(frame, count, InputGain, NormalizeGain ? _agc : null));
		SamplesAvailable?.Invoke(frame, count);
	}

	void Fault(Session from, Exception fault)
	{
		if (_session != from) return;
		IsCapturing = false;
		CaptureStopped?.Invoke(fault);
	}

	/// <summary>One <c>parec</c> run and the thread reading its output.</summary>
	sealed class Session(PulseAudioCapture owner, string? source, string what) : IDisposable
	{
		readonly float[] _frame = new float[TargetRate]; // at most one second per emission
		readonly byte[] _bytes = new byte[TargetRate * sizeof(float)];
		Process? _parec;
		Thread? _reader;
		volatile bool _stopping;

		public void Start()
		{
			var start = new ProcessStartInfo("parec")
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			if (source is not null)
				start.ArgumentList.Add($"--device={source}");
			start.ArgumentList.Add("--format=float32le");
			start.ArgumentList.Add($"--rate={TargetRate}");
			start.ArgumentList.Add("--channels=1");
			start.ArgumentList.Add("--latency-msec=100");
			try
			{
				_parec = Process.Start(start);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"PulseAudio's recorder (parec) couldn't be started — install pulseaudio-utils. ({ex.Message})", ex);
			}
			_reader = new Thread(ReadLoop) { IsBackground = true, Name = "parec reader" };
			_reader.Start();
		}

		void ReadLoop()
		{
			var output = _parec!.StandardOutput.BaseStream;
			var filled = 0;
			try
			{
				while (!_stopping)
				{
					var read = output.Read(_bytes, filled, _bytes.Length - filled);
					if (read == 0)
						break;
					filled += read;
					// Whole samples only; a split one waits for the rest.
					var count = filled / sizeof(float);
					if (count == 0)
						continue;
					Buffer.BlockCopy(_bytes, 0, _frame, 0, count * sizeof(float));
					var rest = filled - count * sizeof(float);
					Buffer.BlockCopy(_bytes, count * sizeof(float), _bytes, 0, rest);
					filled = rest;
					owner.Emit(this, _frame, count);
				}
			}
			catch (Exception) when (_stopping)
			{
				// the pipe closed under a requested stop
			}
			catch (Exception ex)
			{
				owner.Fault(this, ex);
				return;
			}
			if (_stopping)
				return;
			// The output ended by itself: the server went away or the source was removed.
			var error = "";
			try
			{
				error = _parec.StandardError.ReadToEnd().Trim();
				_parec.WaitForExit(2000);
			}
			catch
			{
				// the reason is best-effort
			}
			owner.Fault(this, new InvalidOperationException($"Audio capture stopped: the {what} went away. {error}".TrimEnd()));
		}

		public void Dispose()
		{
			_stopping = true;
			if (_parec is not null)
			{
				try
				{
					_parec.Kill(entireProcessTree: true);
				}
				catch
				{
					// already gone
				}
			}
			if (_reader is null || _reader == Thread.CurrentThread || _reader.Join(TimeSpan.FromSeconds(2)))
				_parec?.Dispose();
		}
	}
}
