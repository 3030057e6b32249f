/*
 * Declares by hand the native calls that macOS audio capture needs, in three parts: the
 * Objective-C runtime, CoreFoundation string conversion, and CoreAudio. ObjC.Bag builds the
 * Foundation strings, numbers, arrays and dictionaries that CoreAudio's create calls take as
 * descriptions, and releases them all when disposed. CoreAudio wraps AudioObjectGetPropertyData in
 * typed getters that return null or empty whenever the status is not NoError. String properties
 * return a CFStringRef, which CoreFoundation.ToManaged turns into a managed string before
 * GetString releases it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Solvitro.Avalonia.Desktop.Platform;

/// <summary>Objective-C runtime so CoreAudio init options can be built from managed code.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class ObjC
{
    /// <summary>
    /// An absolute path, so the runtime library is loaded from the system location and not looked
    /// up by name.
    /// </summary>
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// objc_getClass returns zero for a class that is not loaded, and the Bag methods turn that
    /// into an exception.
    /// </summary>
    [DllImport(LibObjC)]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(LibObjC)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    // objc_msgSend itself carries every overload below.
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector);
    /// <summary>
    /// Each Send overload must match the parameter list of the selector it is used with, because
    /// the native side reads the arguments in the form the selector declares.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector, nint argument);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector, nint objects, nuint count);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint Send(nint receiver, nint selector, nint objects, nint keys, nuint count);
    /// <summary>
    /// The bool goes across as a single byte, the width of an Objective-C BOOL.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint SendBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool argument);
    /// <summary>
    /// Returns nothing, for setters such as setSharingType:, whose result would otherwise be read
    /// from whatever the register holds.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern void SendUnsigned(nint receiver, nint selector, nuint argument);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool SendReturningBool(nint receiver, nint selector);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] public static extern nint SendReturningInteger(
        nint receiver, nint selector, nint argument);

    /// <summary>
    /// The return value of LoadFramework is ignored. If loading fails, Class returns zero, Alloc
    /// passes zero on, and Bag.Own throws.
    /// </summary>
    static ObjC()
    {
        // Foundation's classes (NSNumber, NSString, NSArray) resolve at runtime.
        LoadFramework("Foundation");
    }

    /// <summary>
    /// Looks the class up on every call, with no caching.
    /// </summary>
    public static nint Class(string name) => objc_getClass(name);
    /// <summary>
    /// sel_registerName returns the same selector for the same name, so looking one up again on
    /// every call is harmless.
    /// </summary>
    public static nint Selector(string name) => sel_registerName(name);

    /// <summary>alloc followed by a designated initializer is the caller's job.</summary>
    public static nint Alloc(nint cls) => cls == nint.Zero ? nint.Zero : Send(cls, Selector("alloc"));

    /// <summary>
    /// Sends release only to a non-zero object, so it can be called on an allocation that failed.
    /// </summary>
    public static void Release(nint obj)
    {
        if (obj != nint.Zero)
        {
            Send(obj, Selector("release"));
        }
    }

    /// <summary>
    /// True when the framework binary loads. The handle is discarded and the library stays loaded
    /// for the rest of the process.
    /// </summary>
    public static bool LoadFramework(string name) =>
        NativeLibrary.TryLoad($"/System/Library/Frameworks/{name}.framework/{name}", out _);

    /// <summary>Owns the temporary Foundation objects we hand to CoreAudio.</summary>
    public sealed class Bag : IDisposable
    {
        /// <summary>
        /// Holds every object the bag created or adopted, in creation order. Dispose releases each
        /// one once.
        /// </summary>
        private readonly List<nint> _owned = new();

        /// <summary>
        /// Throws before storing, so a zero is never tracked. Objects owned earlier are still
        /// released when the bag is disposed.
        /// </summary>
        private nint Own(nint obj)
        {
            if (obj == nint.Zero)
            {
                throw new InvalidOperationException("An Objective-C object could not be created.");
            }
            _owned.Add(obj);
            return obj;
        }

        /// <summary>
        /// The UTF-8 copy lives only for the duration of the call, because initWithUTF8String:
        /// copies the bytes into the new NSString.
        /// </summary>
        public nint String(string value)
        {
            nint utf8 = Marshal.StringToCoTaskMemUTF8(value);
            try
            {
                // If the class lookup fails, alloc and init both yield zero and Own throws, but
                // the finally still frees the UTF-8 buffer.
                return Own(Send(Alloc(Class("NSString")), Selector("initWithUTF8String:"), utf8));
            }
            finally
            {
                Marshal.FreeCoTaskMem(utf8);
            }
        }

        /// <summary>
        /// Builds an NSNumber holding a boolean, owned by this bag.
        /// </summary>
        public nint Bool(bool value) =>
            Own(SendBool(Alloc(Class("NSNumber")), Selector("initWithBool:"), value));

        /// <summary>
        /// The array elements stay owned by the bag. NSArray retains its own references to them, so
        /// releasing both at Dispose keeps the counts balanced.
        /// </summary>
        public nint Array(params nint[] items)
        {
            unsafe
            {
                // Pins the managed array so the pointer stays valid during the native call. An
                // empty params list gives a null pointer with a count of zero.
                fixed (nint* pointer = items)
                {
                    return Own(Send(Alloc(Class("NSArray")), Selector("initWithObjects:count:"),
                        (nint)pointer, (nuint)items.Length));
                }
            }
        }

        /// <summary>Keys become NSStrings owned by this bag.</summary>
        public nint Dictionary(params (string Key, nint Value)[] entries)
        {
            // Keys and values are parallel arrays, so index i of each forms one entry.
            var keys = new nint[entries.Length];
            var values = new nint[entries.Length];
            for (var i = 0; i < entries.Length; i++)
            {
                // Each key becomes a new NSString that this bag owns. A dictionary with three
                // entries therefore adds four objects to the bag: three keys and the dictionary
                // itself.
                keys[i] = String(entries[i].Key);
                values[i] = entries[i].Value;
            }
            unsafe
            {
                // Both arrays stay pinned until the init call returns.
                fixed (nint* keyPointer = keys)
                fixed (nint* valuePointer = values)
                {
                    // Values come before keys here, matching the order of arguments in
                    // initWithObjects:forKeys:count:.
                    return Own(Send(Alloc(Class("NSDictionary")), Selector("initWithObjects:forKeys:count:"),
                        (nint)valuePointer, (nint)keyPointer, (nuint)entries.Length));
                }
            }
        }

        /// <summary>
        /// Takes over an object created elsewhere, so that it is released when the bag is disposed.
        /// Zero throws, as with the bag's own objects.
        /// </summary>
        public nint Adopt(nint obj) => Own(obj);

        /// <summary>
        /// Clearing the list afterwards means a second Dispose releases nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var obj in _owned)
            {
                Release(obj);
            }
            _owned.Clear();
        }
    }
}

/// <summary>
/// Turns CFStringRefs returned by CoreAudio into managed strings.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static class CoreFoundation
{
    /// <summary>
    /// Loaded by absolute framework path, in the same way as the CoreAudio library.
    /// </summary>
    private const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [DllImport(Lib)]
    public static extern void CFRelease(nint cf);

    [DllImport(Lib)]
    private static extern nint CFStringGetLength(nint str);

    [DllImport(Lib)]
    private static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

    [DllImport(Lib)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint str, byte[] buffer, nint bufferSize, uint encoding);

    private const uint EncodingUtf8 = 0x08000100;

    /// <summary>CoreAudio hands back CFStrings through out-properties; the caller owns the reference.</summary>
    public static string? ToManaged(nint cfString)
    {
        // Does not release cfString. The caller keeps ownership of the reference.
        if (cfString == nint.Zero)
        {
            return null;
        }
        // GetMaximumSizeForEncoding does not count the terminator.
        var max = CFStringGetMaximumSizeForEncoding(CFStringGetLength(cfString), EncodingUtf8) + 1;
        // Rejects a non-positive size, which is what the size query reports on overflow, and
        // anything over 1 MiB. A reported maximum of 30 gives a buffer of 31 bytes.
        if (max <= 0 || max > 1024 * 1024)
        {
            return null;
        }

        var buffer = new byte[max];
        // CFStringGetCString fails when the string does not fit in the buffer or cannot be
        // encoded. That failure becomes null.
        if (!CFStringGetCString(cfString, buffer, max, EncodingUtf8))
        {
            return null;
        }
        // The buffer is zero-filled past the terminator, so decoding stops at the first NUL. With
        // no NUL, the whole buffer is decoded.
        var end = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
    }
}

/// <summary>
/// The CoreAudio process-tap API and the device property queries, declared by hand.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal static partial class CoreAudio
{
    /// <summary>
    /// Loaded by absolute framework path, like the other native libraries in this file.
    /// </summary>
    private const string Lib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

    // FourCCs, from AudioHardware*.h
    public const uint SystemObject = 1;
    public const uint ScopeGlobal = 0x676C6F62;
    public const uint ScopeInput = 0x696E7074;
    public const uint ElementMain = 0;

    /// <summary>
    /// Selectors used on SystemObject, as Devices and DeviceForUid do. The object-level ones below
    /// are queried on a device or tap id.
    /// </summary>
    public const uint HardwareDevices = 0x64657623;
    public const uint HardwareDefaultInputDevice = 0x64496E20;
    public const uint HardwareDefaultOutputDevice = 0x644F7574;
    public const uint HardwareTranslateUidToDevice = 0x75696464;

    public const uint ObjectName = 0x6C6E616D;
    public const uint DeviceUid = 0x75696420;
    public const uint DeviceIsAlive = 0x6C69766E;
    public const uint DeviceNominalSampleRate = 0x6E737274;
    public const uint DeviceStreamConfiguration = 0x736C6179;

    public const uint TapUid = 0x74756964;
    public const uint TapFormat = 0x74666D74;

    // Dictionary keys documented in CoreAudio/AudioHardware.h.
    public const string AggregateUidKey = "uid";
    public const string AggregateNameKey = "name";
    public const string AggregateSubDeviceListKey = "subdevices";
    public const string AggregateMainSubDeviceKey = "master";
    public const string AggregateIsPrivateKey = "private";
    public const string AggregateIsStackedKey = "stacked";
    public const string AggregateTapListKey = "taps";
    public const string AggregateTapAutoStartKey = "tapautostart";
    public const string SubDeviceUidKey = "uid";
    public const string SubTapUidKey = "uid";
    public const string SubTapDriftCompensationKey = "drift";

    /// <summary>
    /// Every wrapper below treats any other status as failure.
    /// </summary>
    public const int NoError = 0;

    /// <summary>
    /// Three consecutive UInt32 fields, in the order of the native property address. It is passed
    /// by ref to every property call.
    /// </summary>
    public struct PropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;

        /// <summary>
        /// Most callers give only the selector, which picks global scope and the main element.
        /// </summary>
        public PropertyAddress(uint selector, uint scope = ScopeGlobal, uint element = ElementMain)
        {
            Selector = selector;
            Scope = scope;
            Element = element;
        }
    }

    /// <summary>
    /// Used before a data fetch for properties whose length varies, such as the device list and the
    /// stream configuration.
    /// </summary>
    [DllImport(Lib)]
    public static extern int AudioObjectGetPropertyDataSize(
        uint objectId, ref PropertyAddress address, uint qualifierDataSize, nint qualifierData, out uint dataSize);

    /// <summary>
    /// dataSize goes in as the capacity of the buffer and comes back as the number of bytes
    /// written.
    /// </summary>
    [DllImport(Lib)]
    public static extern int AudioObjectGetPropertyData(
        uint objectId, ref PropertyAddress address, uint qualifierDataSize, nint qualifierData,
        ref uint dataSize, nint data);

    /// <summary>
    /// The description is a dictionary built with ObjC.Bag. The id returned in tapId is what
    /// AudioHardwareDestroyProcessTap takes.
    /// </summary>
    [DllImport(Lib)]
    public static extern int AudioHardwareCreateProcessTap(nint description, out uint tapId);

    [DllImport(Lib)]
    public static extern int AudioHardwareDestroyProcessTap(uint tapId);

    /// <summary>
    /// Takes a description dictionary that uses the Aggregate* keys above. The returned deviceId is
    /// later passed to AudioHardwareDestroyAggregateDevice.
    /// </summary>
    [DllImport(Lib)]
    public static extern int AudioHardwareCreateAggregateDevice(nint description, out uint deviceId);

    [DllImport(Lib)]
    public static extern int AudioHardwareDestroyAggregateDevice(uint deviceId);

    /// <summary>
    /// ioProc is a native function pointer. CoreAudio passes clientData back to it on each
    /// callback, and ioProcId is the handle that Start, Stop and Destroy take.
    /// </summary>
    [DllImport(Lib)]
    public static extern int AudioDeviceCreateIOProcID(
        uint device, nint ioProc, nint clientData, out nint ioProcId);

    [DllImport(Lib)]
    public static extern int AudioDeviceDestroyIOProcID(uint device, nint ioProcId);

    [DllImport(Lib)]
    public static extern int AudioDeviceStart(uint device, nint ioProcId);

    [DllImport(Lib)]
    public static extern int AudioDeviceStop(uint device, nint ioProcId);

    /// <summary>
    /// Reads exactly four bytes in the main element. Any non-zero status becomes null, so an error
    /// cannot be told apart from a missing property.
    /// </summary>
    public static unsafe uint? GetUInt32(uint objectId, uint selector, uint scope = ScopeGlobal)
    {
        var address = new PropertyAddress(selector, scope);
        uint value = 0, size = sizeof(uint);
        if (AudioObjectGetPropertyData(objectId, ref address, 0, nint.Zero, ref size, (nint)(&value)) != NoError)
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// Same pattern as GetUInt32, with an eight-byte double.
    /// </summary>
    public static unsafe double? GetFloat64(uint objectId, uint selector, uint scope = ScopeGlobal)
    {
        var address = new PropertyAddress(selector, scope);
        double value = 0;
        uint size = sizeof(double);
        if (AudioObjectGetPropertyData(objectId, ref address, 0, nint.Zero, ref size, (nint)(&value)) != NoError)
        {
            return null;
        }
        return value;
    }

    /// <summary>
    /// CFString properties are returned as an owned CFStringRef; the caller must release it.
    /// </summary>
    public static unsafe string? GetString(uint objectId, uint selector, uint scope = ScopeGlobal)
    {
        var address = new PropertyAddress(selector, scope);
        nint value = nint.Zero;
        uint size = (uint)nint.Size;
        if (AudioObjectGetPropertyData(objectId, ref address, 0, nint.Zero, ref size, (nint)(&value)) != NoError)
        {
            return null;
        }
        try
        {
            return CoreFoundation.ToManaged(value);
        }
        finally
        {
            if (value != nint.Zero)
            {
                CoreFoundation.CFRelease(value);
            }
        }
    }

    /// <summary>
    /// Nine fields in native order: one 8-byte double and eight UInt32 values, 40 bytes with no
    /// padding. The struct size is passed as the byte count.
    /// </summary>
    public struct StreamBasicDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }

    /// <summary>
    /// The scope is always global here.
    /// </summary>
    public static unsafe StreamBasicDescription? GetStreamFormat(uint objectId, uint selector)
    {
        var address = new PropertyAddress(selector, ScopeGlobal);
        StreamBasicDescription asbd = default;
        uint size = (uint)sizeof(StreamBasicDescription);
        if (AudioObjectGetPropertyData(objectId, ref address, 0, nint.Zero, ref size, (nint)(&asbd)) != NoError)
        {
            return null;
        }
        return asbd;
    }

    /// <summary>
    /// Two calls: the size first, then the data. Each device id takes four bytes, so a reported
    /// size of 12 gives room for 3 ids.
    /// </summary>
    public static uint[] Devices()
    {
        var address = new PropertyAddress(HardwareDevices);
        if (AudioObjectGetPropertyDataSize(SystemObject, ref address, 0, nint.Zero, out var size) != NoError || size == 0)
        {
            return Array.Empty<uint>();
        }
        var ids = new uint[size / 4];
        // Pinned so CoreAudio can write straight into the managed array. The handle is freed in
        // the finally on every path.
        var handle = GCHandle.Alloc(ids, GCHandleType.Pinned);
        try
        {
            if (AudioObjectGetPropertyData(SystemObject, ref address, 0, nint.Zero, ref size, handle.AddrOfPinnedObject()) != NoError)
            {
                return Array.Empty<uint>();
            }
            // Trims the array to the byte count of the second call. If it reports 8 bytes where 12
            // were allocated, 2 ids are returned.
            Array.Resize(ref ids, (int)(size / 4));
            return ids;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>Total channel count across all streams in one scope.</summary>
    public static int ChannelCount(uint deviceId, uint scope)
    {
        // The scope decides which direction's streams are counted, for example ScopeInput for
        // input channels.
        var address = new PropertyAddress(DeviceStreamConfiguration, scope);
        if (AudioObjectGetPropertyDataSize(deviceId, ref address, 0, nint.Zero, out var size) != NoError || size == 0)
        {
            return 0;
        }
        // Variable-sized struct; walking it by hand avoids a fixed-size guess.
        var blob = Marshal.AllocHGlobal((int)size);
        try
        {
            if (AudioObjectGetPropertyData(deviceId, ref address, 0, nint.Zero, ref size, blob) != NoError)
            {
                return 0;
            }
            // Hands the buffer and the byte count actually written to SumChannels.
            return SumChannels(blob, size);
        }
        finally
        {
            // Freed on every path, including the early return of 0.
            Marshal.FreeHGlobal(blob);
        }
    }

    public static unsafe uint? DeviceForUid(string uid)
    {
        // Translation is CFString in, AudioObjectID out, so the string must be a CFStringRef.
        using var bag = new ObjC.Bag();
        // An NSString serves as a CFStringRef, since the two types are toll-free bridged. It stays
        // alive until the bag is disposed at the end of the method.
        var cfUid = bag.String(uid);
        var address = new PropertyAddress(HardwareTranslateUidToDevice);
        uint device = 0, size = sizeof(uint);
        // The qualifier is the address of the string pointer, sized to one pointer. A device id of
        // 0 is treated as no match, the same as an error status.
        if (AudioObjectGetPropertyData(SystemObject, ref address, (uint)nint.Size, (nint)(&cfUid), ref size, (nint)(&device)) != NoError
            || device == 0)
        {
            return null;
        }
        return device;
    }

    // The first AudioBuffer is pointer-aligned, so it does not start right after NumberBuffers.
    public static readonly int BufferListFirstBufferOffset =
        (int)Marshal.OffsetOf<AudioBufferListHead>(nameof(AudioBufferListHead.First));

    /// <summary>
    /// Laid out as 4 + 4 bytes followed by a pointer, which is 16 bytes on a 64-bit process.
    /// </summary>
    public struct AudioBuffer
    {
        public uint NumberChannels;
        public uint DataByteSize;
        public nint Data;
    }

    /// <summary>
    /// Only the first buffer is declared. Because Data is pointer-sized, First sits at offset 8 on
    /// a 64-bit process, not 4, and BufferListFirstBufferOffset reads that offset back.
    /// </summary>
    public struct AudioBufferListHead
    {
        public uint NumberBuffers;
        public AudioBuffer First;
    }

    /// <summary>A status code is a four-character code almost every time; print it as one.</summary>
    public static string FormatStatus(int status)
    {
        // The bytes go in big-endian order. 0x41424344 gives 'A','B','C','D', formatted as "'ABCD'
        // (1094861636)".
        Span<byte> bytes = stackalloc byte[4];
        bytes[0] = (byte)(status >> 24);
        bytes[1] = (byte)(status >> 16);
        bytes[2] = (byte)(status >> 8);
        bytes[3] = (byte)status;
        foreach (var b in bytes)
        {
            // Any byte outside printable ASCII makes the result a plain decimal. For -50, the top
            // byte is 0xFF, so the result is "-50".
            if (b < 32 || b > 126)
            {
                return status.ToString();
            }
        }
        return $"'{Encoding.ASCII.GetString(bytes)}' ({status})";
    }
}
