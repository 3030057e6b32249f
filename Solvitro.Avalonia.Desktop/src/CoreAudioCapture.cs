using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Solvitro.Core.Audio;
using Solvitro.Core.Models;
using NAudio.Wave;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>
/// Captures directly from CoreAudio's HAL: microphones via a device IOProc, and what
/// the Mac itself is playing via a system-audio process tap (<see cref="DeviceAudioTap"/>,
/// macOS 14.4+; <seealso href="https://developer.apple.com/documentation/coreaudio/capturing-system-audio-with-core-audio-taps"/>).
/// </summary>
[SupportedOSPlatform("macos")]
public sealed partial class CoreAudioCapture : IAudioCapture, IDisposable
{
	const int TargetRate = IAudioCapture.SampleRate;

	/// <summary>
	/// Prefixes uids of the aggregate devices we create, so they never show up as
	/// microphone candidates while one is alive.
	/// </summary>
	internal const string AggregateUidPrefix = "app.solvitro.device-audio.";

	/// <summary>
	/// One controller shared across sessions; Start resets it so a new session doesn't inherit the
	/// old gain.
	/// </summary>
	readonly AutomaticGainControl _agc = new(0.05f);
	volatile Session? _session;

	public bool IsCapturing { get; private set; }
	public float InputGain { get; set; } = 1f;

	/// <seealso cref="IAudioCapture.NormalizeGain"/>
	public bool NormalizeGain { get; set; }

	public event Action<float[], int>? SamplesAvailable;
	public event Action<float>? LevelChanged;
	public event Action<Exception?>? CaptureStopped;

	public IReadOnlyList<AudioInputDevice> ListInputDevices()
	{
		var devices = new List<AudioInputDevice>();
		try
		{
			foreach (var device in CoreAudio.Devices())
			{
				try
				{
					// Zero input channels means the device only outputs, so it can't be a
					// microphone.
					if (CoreAudio.ChannelCount(device, CoreAudio.ScopeInput) == 0)
						continue; // output only (speakers, HDMI sinks, ...)

					var uid = CoreAudio.GetString(device, CoreAudio.DeviceUid, CoreAudio.ScopeGlobal);
					// Aggregates built for device audio carry this prefix and are skipped while
					// they exist.
					if (string.IsNullOrEmpty(uid) || uid.StartsWith(AggregateUidPrefix, StringComparison.Ordinal))
						continue; // ours, not the user's microphone
					devices.Add(new AudioInputDevice(
						uid,
						CoreAudio.GetString(device, CoreAudio.ObjectName, CoreAudio.ScopeGlobal) ?? uid
					));
				}
				catch
				{
					// device vanished mid-listing — skip it
				}
			}
		}
		catch
		{
			// the HAL object is unavailable — report nothing
		}
		return devices;
	}

	public void Start(string deviceId, bool loopback = false)
	{
		// Stops any running session first, so at most one session is ever live.
		Stop();
		_agc.Reset();
		var session = loopback ? Session.ForDeviceAudio(this) : Session.ForMicrophone(this, deviceId);
		// Published before Start so the first IOProc callbacks already pass Emit's session check.
		_session = session;
		try
		{
			session.Start();
		}
		catch
		{
			// Cleared before disposing so nothing from the failed session reaches subscribers.
			_session = null;
			session.Dispose();
			throw;
		}
		IsCapturing = true;
	}

	public void Stop()
	{
		var session = _session;
		if (session is null) return; // already stopped
		// Once _session stops matching, Emit and Fault drop late callbacks, and Fault won't report
		// a stop the caller asked for.
		_session = null; // detach first, then tear down: Emit/Fault ignore stragglers
		IsCapturing = false;
		session.Dispose();
	}

	public void Dispose() => Stop();

	/// <summary>One emission's worth of the contract from <see cref="IAudioCapture"/>.</summary>
	void Emit(Session from, float[] frame, int count)
	{
		// Reference comparison: a frame from any session but the current one is dropped.
		if (_session != from) return; // stopped, or a microphone switch built a new session
		LevelChanged?.Invoke(CaptureFrame.Condition(frame, count, InputGain, NormalizeGain ? _agc : null)); // before the consumer
		SamplesAvailable?.Invoke(frame, count);
	}

	/// <summary>
	/// The device behind the session vanished (headset unplugged, aggregate
	/// dismantled): mark capture stopped and tell subscribers.
	/// </summary>
	void Fault(Session from, Exception? fault)
	{
		// A fault from a replaced or stopped session is ignored.
		if (_session != from) return;
		IsCapturing = false;
		CaptureStopped?.Invoke(fault);
	}

	/// <summary>
	/// One run of an input AudioDevice: its IOProc installed and started, the worker
	/// draining what it captures.
	/// </summary>
	sealed partial class Session : IDisposable
	{
		const int StallMilliseconds = 2000; // no callback for this long: check the device is still there

		readonly CoreAudioCapture _owner;
		readonly uint _device;
		readonly uint _tap; // 0 with a microphone; the tap feeding _device with device audio
		readonly int _skipChannels; // the aggregate's leading input channels, before the tap's
		readonly string _what;
		BufferedWaveProvider? _buffer;
		ISampleProvider? _pipeline;
		nint _procId;
		GCHandle _self;
		Thread? _worker;
		bool _started;
		volatile bool _stopping;
		int _inCallback; // >0 while the IOProc thread is inside OnInput
		long _lastCallbackTicks;
		/// <summary>
		/// TargetRate samples, so each Read yields at most one second at 16 kHz.
		/// </summary>
		readonly float[] _frame = new float[TargetRate]; // one second per emission
		float[] _mono = new float[8192];
		byte[] _bytes = new byte[32768];
		readonly AutoResetEvent _wake = new(false); // data arrived, or stopping

		Session(CoreAudioCapture owner, uint device, uint tap, int skipChannels, string what)
		{
			_owner = owner;
			_device = device;
			_tap = tap;
			_skipChannels = skipChannels;
			_what = what;
		}

		/// <summary>
		/// The chosen microphone, or — without a choice, or when it's gone — the
		/// system's default input.
		/// </summary>
		public static Session ForMicrophone(CoreAudioCapture owner, string? deviceId)
		{
			MicrophonePermission.ThrowIfDenied();
			var device = deviceId is null ? null : CoreAudio.DeviceForUid(deviceId);
			// Falls back to the system default input when no id was given or the uid no longer
			// resolves.
			var id = device ?? CoreAudio.GetUInt32(CoreAudio.SystemObject, CoreAudio.HardwareDefaultInputDevice, CoreAudio.ScopeGlobal).GetValueOrDefault();
			// An id of 0 means no device at all, not a valid device.
			if (id == 0)
				throw new InvalidOperationException("There's no microphone to capture from — connect one and press Start again.");
			// Tap 0 and no skipped channels: a microphone's own channels are read directly.
			return new Session(owner, id, 0, 0, "microphone");
		}

		/// <summary>
		/// What the Mac itself is playing: a system-audio tap (whole stereo mix)
		/// feeding a private aggregate device (the tap can't drive an IOProc
		/// directly), then captured exactly like a microphone.
		/// </summary>
		public static Session ForDeviceAudio(CoreAudioCapture owner)
		{
			if (!OperatingSystem.IsMacOSVersionAtLeast(14, 4))
				throw new NotSupportedException("Device audio needs macOS 14.4 or later — earlier versions have no way to hear what the Mac is playing without installing a virtual audio driver. The microphone still works.");
			var handles = DeviceAudioTap.Create();
			try
			{
				// the aggregate lists its subdevice's input channels first, so the tap's sit past them
				var captured = CoreAudio.ChannelCount(handles.Aggregate, CoreAudio.ScopeInput);
				// Example: 4 aggregate input channels and a 2-channel tap skip the first 2; never
				// negative.
				var skip = captured > handles.Channels ? captured - handles.Channels : 0;
				return new Session(owner, handles.Aggregate, handles.Tap, skip, "device audio");
			}
			catch
			{
				// The session never took ownership, so the tap and aggregate are torn down here
				// before rethrowing.
				DeviceAudioTap.Destroy(handles.Aggregate, handles.Tap);
				throw; // what the caller catches and reports
			}
		}

		/// <summary>
		/// Called on CoreAudio's real-time thread via a function pointer; clientData is the
		/// GCHandle to the session.
		/// </summary>
		[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
		static int IoProc(
			uint device,
			nint now,
			nint inputData,
			nint inputTime,
			nint outputData,
			nint outputTime,
			nint clientData
		)
		{
			try
			{
				// Output is zeroed before reading input so nothing stale is played back.
				SilenceOutput(outputData);
				var session = GCHandle.FromIntPtr(clientData).Target as Session;
				session?.OnInput(inputData);
			}
			catch
			{
				// must not unwind through native code
			}
			// Always returns success to CoreAudio, even when input handling threw.
			return CoreAudio.NoError;
		}

		/// <summary>
		/// Worker: drains what the IOProc buffered and watches for the device going
		/// away, which it reports through the owner rather than tearing down itself.
		/// It only ever waits with a timeout, so <see cref="Dispose"/> joining this
		/// thread isn't stranded.
		/// </summary>
		void WorkLoop()
		{
			Exception? fault = null;
			try
			{
				while (!_stopping)
				{
					_wake.WaitOne(250); // woken by data or stop, else every 250 ms for the stall check
					if (_stopping)
						break;
					// Drains all buffered data before the stall check, so a burst is emitted in
					// one-second frames.
					while (!_stopping && (_pipeline!.Read(_frame, 0, _frame.Length) is var count) && count > 0)
						_owner.Emit(this, _frame, count);
					// Both conditions are needed: a quiet stretch alone doesn't end capture, only
					// a device that also reports not alive.
					if (
						Environment.TickCount64 - Volatile.Read(ref _lastCallbackTicks) > StallMilliseconds
						&& CoreAudio.GetUInt32(_device, CoreAudio.DeviceIsAlive, CoreAudio.ScopeGlobal) is not 1
					) // no callback and the device no longer alive: it was removed
					{
						fault = new InvalidOperationException($"Audio capture stopped: the {_what} went away.");
						break;
					}
				}
			}
			catch (Exception ex)
			{
				fault = ex;
			}
			// A stop the owner asked for isn't reported as a fault.
			if (!_stopping)
				_owner.Fault(this, fault);
		}

		public void Dispose()
		{
			_stopping = true; // the worker exits at its next wake
			// Stop before destroy; stopping a proc that never started is skipped.
			if (_procId != 0)
			{
				if (_started)
					CoreAudio.AudioDeviceStop(_device, _procId);
				CoreAudio.AudioDeviceDestroyIOProcID(_device, _procId);
				_procId = 0;
			}
			// Waits up to 2 s for any in-flight callback to leave OnInput before freeing what it
			// uses.
			var idle = SpinWait.SpinUntil(() => Volatile.Read(ref _inCallback) == 0, TimeSpan.FromSeconds(2));
			if (_tap != 0)
				DeviceAudioTap.Destroy(_device, _tap);
			_wake.Set();
			// Joining from the worker itself would deadlock, so that case counts as joined.
			var joined = _worker is null || _worker == Thread.CurrentThread || _worker.Join(TimeSpan.FromSeconds(2));
			// The handle is freed only when no callback is running, since the IOProc dereferences
			// it.
			if (idle && _self.IsAllocated)
				_self.Free();
			// If the join timed out the worker may still wait on the event, so it is left
			// undisposed.
			if (joined)
				_wake.Dispose(); // joined: nothing left that waits on it
		}
	}

	/// <summary>
	/// A system-audio process tap wrapped in a private aggregate device, since a tap
	/// can't drive an IOProc itself
	/// (<seealso href="https://developer.apple.com/documentation/coreaudio/capturing-system-audio-with-core-audio-taps"/>;
	/// <seealso href="https://developer.apple.com/documentation/coreaudio/building-an-aggregate-audio-device"/>).
	/// </summary>
	static class DeviceAudioTap
	{
		public static Handles Create()
		{
			ObjC.LoadFramework("Foundation"); // CATapDescription is Foundation; NSArray/NSDictionary already are
			ObjC.LoadFramework("CoreAudio");
			uint tap;
			using (var bag = new ObjC.Bag())
			{
				var tapClass = ObjC.Class("CATapDescription");
				// Class lookup returns 0 where the API doesn't exist.
				if (tapClass == 0) // macOS 14.0/14.1: the binary runs, device audio doesn't exist yet
					throw new NotSupportedException("This version of macOS has no system-audio tap (it arrived in macOS 14.2).");
				// An empty exclusion array: a stereo tap of every process's output.
				var description = bag.Adopt(ObjC.Send(ObjC.Alloc(tapClass), ObjC.Selector("initStereoGlobalTapButExcludeProcesses:"), bag.Array()));
				// A private tap isn't visible to other apps.
				ObjC.SendBool(description, ObjC.Selector("setPrivate:"), true);
				var status = CoreAudio.AudioHardwareCreateProcessTap(description, out tap);
				// Either a failure status or a zero id counts as failure.
				if (status != CoreAudio.NoError || tap == 0)
					throw new InvalidOperationException($"Couldn't create the system-audio tap: {CoreAudio.FormatStatus(status)}.");
			}
			try
			{
				var uid = CoreAudio.GetString(tap, CoreAudio.TapUid, CoreAudio.ScopeGlobal)
					?? throw new InvalidOperationException("The system-audio tap has no UID.");
				// Falls back to 2 channels when the format can't be read; Max below keeps it at
				// least 1.
				var channels = (int)(CoreAudio.GetStreamFormat(tap, CoreAudio.TapFormat)?.ChannelsPerFrame ?? 2u);
				// the default output joins as the aggregate's master, when there is one
				var defaultOutput = CoreAudio.GetUInt32(CoreAudio.SystemObject, CoreAudio.HardwareDefaultOutputDevice, CoreAudio.ScopeGlobal);
				var master = defaultOutput is null or 0 ? null : CoreAudio.GetString(defaultOutput.Value, CoreAudio.DeviceUid, CoreAudio.ScopeGlobal);
				using var bag = new ObjC.Bag();
				var keys = new List<(string Key, nint Value)>
				{
					(CoreAudio.AggregateUidKey, bag.String($"{AggregateUidPrefix}{Guid.NewGuid():N}")),
					(CoreAudio.AggregateNameKey, bag.String("Solvitro device audio")),
					(CoreAudio.AggregateIsPrivateKey, bag.Bool(true)),
					(CoreAudio.AggregateIsStackedKey, bag.Bool(false)),
					(CoreAudio.AggregateTapAutoStartKey, bag.Bool(true)),
					// drift: the tap is resampled to the aggregate's clock
					(CoreAudio.AggregateTapListKey, bag.Array(bag.Dictionary((CoreAudio.SubTapUidKey, bag.String(uid)), (CoreAudio.SubTapDriftCompensationKey, bag.Bool(true))))),
				};
				// Without a default output the aggregate has only the tap, and no master clock
				// device.
				if (master is not null)
				{
					keys.Add((CoreAudio.AggregateMainSubDeviceKey, bag.String(master)));
					keys.Add((CoreAudio.AggregateSubDeviceListKey, bag.Array(bag.Dictionary((CoreAudio.SubDeviceUidKey, bag.String(master))))));
				}
				var status = CoreAudio.AudioHardwareCreateAggregateDevice(bag.Dictionary(keys.ToArray()), out var aggregate);
				if (status != CoreAudio.NoError || aggregate == 0)
					throw new InvalidOperationException($"Couldn't set up device-audio capture: {CoreAudio.FormatStatus(status)}.");
				return new Handles(tap, aggregate, Math.Max(1, channels));
			}
			catch
			{
				// The tap was created above, so it is destroyed if the aggregate setup fails.
				CoreAudio.AudioHardwareDestroyProcessTap(tap);
				throw;
			}
		}

		public static void Destroy(uint aggregate, uint tap)
		{
			// Aggregate first, then the tap it depends on; zero ids are skipped.
			if (aggregate != 0)
				CoreAudio.AudioHardwareDestroyAggregateDevice(aggregate);
			if (tap != 0)
				CoreAudio.AudioHardwareDestroyProcessTap(tap);
		}

		public readonly record struct Handles(uint Tap, uint Aggregate, int Channels);
	}

	/// <summary>
	/// Whether the microphone's TCC grant is already a no, so that is reported up
	/// front rather than as a capture of silence.
	/// </summary>
	static class MicrophonePermission
	{
		// AVAuthorizationStatus: 0 not determined, 1 restricted, 2 denied, 3 authorized
		const nint Restricted = 1;
		const nint Denied = 2;

		public static void ThrowIfDenied()
		{
			// -1 stays when the status can't be read, so it counts as unknown and doesn't throw.
			nint status = -1;
			try
			{
				// The extern AVMediaTypeAudio constant's address: its first word is the string object
				if (
					NativeLibrary.TryLoad("/System/Library/Frameworks/AVFoundation.framework/AVFoundation", out var av)
					&& NativeLibrary.TryGetExport(av, "AVMediaTypeAudio", out var symbol)
				)
				{
					// The export is the variable's address; reading it gives the string object
					// pointer.
					var audio = Marshal.ReadIntPtr(symbol);
					var device = ObjC.Class("AVCaptureDevice");
					if (audio != 0 && device != 0)
						status = ObjC.SendReturningInteger(device, ObjC.Selector("authorizationStatusForMediaType:"), audio);
				}
			}
			catch
			{
				return; // unknown is not a no — the capture path reports failures
			}
			if (status is Restricted or Denied)
				throw new InvalidOperationException("Solvitro isn't allowed to use the microphone. Turn it on in System Settings → Privacy & Security → Microphone, then press Start again.");
		}
	}
}
