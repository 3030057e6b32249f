using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Solvitro.Core.Audio;
using Solvitro.Core.Models;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Windows capture through WASAPI: a microphone endpoint, or loopback of the default output for
/// device audio, downmixed to mono and resampled to 16 kHz.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WasapiAudioCapture : IAudioCapture, IDisposable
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

	public IReadOnlyList<AudioInputDevice> ListInputDevices()
	{
		var devices = new List<AudioInputDevice>();
		try
		{
			using var enumerator = new MMDeviceEnumerator();
			foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
			{
				using (device)
					devices.Add(new AudioInputDevice(device.ID, device.FriendlyName));
			}
		}
		catch
		{
			// no audio service — report nothing
		}
		return devices;
	}

	public void Start(string deviceId, bool loopback = false)
	{
		Stop();
		_agc.Reset();
		var session = new Session(this, loopback ? "device audio" : "microphone");
		// Published before Start so the first buffers already pass Emit's session check.
		_session = session;
		try
		{
			session.Start(loopback ? new WasapiLoopbackCapture() : new WasapiCapture(Microphone(deviceId)));
		}
		catch (UnauthorizedAccessException)
		{
			_session = null;
			session.Dispose();
			throw new InvalidOperationException("Windows isn't letting Solvitro use the microphone. Turn it on in Settings → Privacy & security → Microphone, then press Start again.");
		}
		catch
		{
			_session = null;
			session.Dispose();
			throw;
		}
		IsCapturing = true;
	}

	/// <summary>The chosen endpoint while it's active, else the default input.</summary>
	static MMDevice Microphone(string? deviceId)
	{
		using var enumerator = new MMDeviceEnumerator();
		if (deviceId is not null)
		{
			try
			{
				var device = enumerator.GetDevice(deviceId);
				if (device.State == DeviceState.Active)
					return device;
			}
			catch
			{
				// unplugged since it was chosen
			}
		}
		if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console))
			throw new InvalidOperationException("There's no microphone to capture from — connect one and press Start again.");
		return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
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

	/// <summary>One WASAPI capture and the pipeline its buffers go through.</summary>
	sealed class Session(WasapiAudioCapture owner, string what) : IDisposable
	{
		readonly float[] _frame = new float[TargetRate]; // at most one second per emission
		readonly float[] _samples = new float[8192];
		readonly byte[] _bytes = new byte[8192 * sizeof(float)];
		IWaveIn? _capture;
		BufferedWaveProvider? _source; // the device's own format
		ISampleProvider? _interleaved;
		BufferedWaveProvider? _mono; // float mono at the device's rate
		ISampleProvider? _pipeline; // mono at 16 kHz
		int _channels;
		volatile bool _stopping;

		public void Start(IWaveIn capture)
		{
			_capture = capture;
			// WASAPI's mix format is usually extensible, which the sample converters don't take.
			var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
			_channels = Math.Max(1, format.Channels);
			_source = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true, ReadFully = false };
			_interleaved = _source.ToSampleProvider();
			_mono = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, 1)) { DiscardOnBufferOverflow = true, ReadFully = false };
			_pipeline = format.SampleRate == TargetRate
				? _mono.ToSampleProvider()
				: new WdlResamplingSampleProvider(_mono.ToSampleProvider(), TargetRate);
			capture.DataAvailable += OnData;
			capture.RecordingStopped += OnStopped;
			capture.StartRecording();
		}

		void OnData(object? sender, WaveInEventArgs e)
		{
			if (_stopping) return;
			_source!.AddSamples(e.Buffer, 0, e.BytesRecorded);
			int read;
			// Whole frames only, averaged across channels in place.
			while ((read = _interleaved!.Read(_samples, 0, _samples.Length - _samples.Length % _channels)) > 0)
			{
				var frames = read / _channels;
				for (var f = 0; f < frames; f++)
				{
					var sum = 0f;
					for (var c = 0; c < _channels; c++)
						sum += _samples[f * _channels + c];
					_samples[f] = sum / _channels;
				}
				Buffer.BlockCopy(_samples, 0, _bytes, 0, frames * sizeof(float));
				_mono!.AddSamples(_bytes, 0, frames * sizeof(float));
			}
			while ((read = _pipeline!.Read(_frame, 0, _frame.Length)) > 0)
				owner.Emit(this, _frame, read);
		}

		void OnStopped(object? sender, StoppedEventArgs e)
		{
			// A stop the owner asked for isn't reported as a fault.
			if (!_stopping)
				owner.Fault(this, e.Exception ?? new InvalidOperationException($"Audio capture stopped: the {what} went away."));
		}

		public void Dispose()
		{
			_stopping = true;
			if (_capture is null) return;
			_capture.DataAvailable -= OnData;
			_capture.RecordingStopped -= OnStopped;
			try
			{
				_capture.StopRecording();
			}
			catch
			{
				// never started, or already gone
			}
			_capture.Dispose();
		}
	}
}
