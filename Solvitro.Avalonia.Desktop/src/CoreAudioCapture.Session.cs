using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Solvitro.Avalonia.Desktop.Platform;

public sealed partial class CoreAudioCapture
{
	sealed partial class Session
	{
		/// <summary>
		/// Installs and starts the IOProc, then the worker. Throws with a message for the user
		/// when the device won't start; <see cref="Dispose"/> undoes whatever got this far.
		/// </summary>
		public unsafe void Start()
		{
			_self = GCHandle.Alloc(this);
			// The IOProc delivers the device's own rate: buffered mono at that rate, resampled to 16 kHz.
			var rate = (int)(CoreAudio.GetFloat64(_device, CoreAudio.DeviceNominalSampleRate) ?? 48000);
			if (rate <= 0)
				rate = 48000;
			_buffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(rate, 1))
			{
				DiscardOnBufferOverflow = true,
				ReadFully = false, // the worker stops at what has arrived
			};
			_pipeline = rate == TargetRate
				? _buffer.ToSampleProvider()
				: new WdlResamplingSampleProvider(_buffer.ToSampleProvider(), TargetRate);
			var ioProc = (nint)(delegate* unmanaged[Cdecl]<uint, nint, nint, nint, nint, nint, nint, int>)&IoProc;
			var status = CoreAudio.AudioDeviceCreateIOProcID(_device, ioProc, GCHandle.ToIntPtr(_self), out _procId);
			if (status != CoreAudio.NoError || _procId == 0)
				throw new InvalidOperationException($"macOS wouldn't hand over the {_what} ({CoreAudio.FormatStatus(status)}).");
			status = CoreAudio.AudioDeviceStart(_device, _procId);
			if (status != CoreAudio.NoError)
				throw new InvalidOperationException($"The {_what} wouldn't start ({CoreAudio.FormatStatus(status)}).");
			_started = true;
			Volatile.Write(ref _lastCallbackTicks, Environment.TickCount64);
			_worker = new Thread(WorkLoop) { IsBackground = true, Name = "CoreAudio capture" };
			_worker.Start();
		}

		/// <summary>
		/// On CoreAudio's real-time thread: the input channels past <see cref="_skipChannels"/>,
		/// averaged to mono and handed to the worker through the buffer.
		/// </summary>
		unsafe void OnInput(nint inputData)
		{
			Interlocked.Increment(ref _inCallback);
			try
			{
				if (_stopping)
					return;
				Volatile.Write(ref _lastCallbackTicks, Environment.TickCount64);
				if (inputData == 0)
					return;
				var count = ((CoreAudio.AudioBufferListHead*)inputData)->NumberBuffers;
				var buffers = (CoreAudio.AudioBuffer*)(inputData + CoreAudio.BufferListFirstBufferOffset);
				var frames = 0;
				for (var b = 0; b < count; b++)
					if (buffers[b].NumberChannels > 0)
						frames = Math.Max(frames, (int)(buffers[b].DataByteSize / (sizeof(float) * buffers[b].NumberChannels)));
				if (frames == 0)
					return;
				if (_mono.Length < frames)
					_mono = new float[frames];
				Array.Clear(_mono, 0, frames);
				// Channels are numbered across buffers; each buffer holds interleaved float32.
				int channel = 0, used = 0;
				for (var b = 0; b < count; b++)
				{
					var buffer = buffers[b];
					var channels = (int)buffer.NumberChannels;
					if (channels == 0)
						continue;
					var samples = (float*)buffer.Data;
					var length = samples == null ? 0 : (int)(buffer.DataByteSize / (sizeof(float) * buffer.NumberChannels));
					for (var c = 0; c < channels; c++, channel++)
					{
						if (channel < _skipChannels || length == 0)
							continue;
						used++;
						for (var f = 0; f < length; f++)
							_mono[f] += samples[f * channels + c];
					}
				}
				if (used == 0)
					return;
				var bytes = frames * sizeof(float);
				if (_bytes.Length < bytes)
					_bytes = new byte[bytes];
				var scale = 1f / used;
				for (var f = 0; f < frames; f++)
					_mono[f] *= scale;
				Buffer.BlockCopy(_mono, 0, _bytes, 0, bytes);
				_buffer!.AddSamples(_bytes, 0, bytes);
				_wake.Set();
			}
			finally
			{
				Interlocked.Decrement(ref _inCallback);
			}
		}

		/// <summary>Zeroes every output buffer, so an aggregate with outputs plays nothing.</summary>
		static unsafe void SilenceOutput(nint outputData)
		{
			if (outputData == 0)
				return;
			var count = ((CoreAudio.AudioBufferListHead*)outputData)->NumberBuffers;
			var buffers = (CoreAudio.AudioBuffer*)(outputData + CoreAudio.BufferListFirstBufferOffset);
			for (var b = 0; b < count; b++)
				if (buffers[b].Data != 0)
					NativeMemory.Clear((void*)buffers[b].Data, buffers[b].DataByteSize);
		}
	}
}
