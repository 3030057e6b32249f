using System.IO;
using System.Text;

namespace Solvitro.Core.Audio;

/// <summary>
/// Streams 16-bit mono PCM at <see cref="WavFormat.SampleRate"/>, or the rate it is given, to a
/// WAVE file without holding the audio in memory. The header sizes are rewritten and the file
/// flushed every 80000 samples (five seconds at 16 kHz), so a crash leaves a readable file that
/// lacks at most the audio since the last patch.
/// </summary>
public sealed class WavWriter : IDisposable
{
    /// <summary>
    /// At 16000 samples per second, 80000 samples between header patches.
    /// </summary>
    private const long PatchEverySamples = WavFormat.SampleRate * 5; // 5 s of audio

    private readonly FileStream _stream;
    private readonly int _sampleRate;
    private long _samples;
    private long _samplesAtLastPatch;
    /// <summary>
    /// 32000 bytes holds one second of 16-bit mono, so longer frames are converted in chunks.
    /// </summary>
    private readonly byte[] _buffer = new byte[WavFormat.SampleRate * WavFormat.BytesPerSample]; // 1 s per write

    public WavWriter(string path, int sampleRate = WavFormat.SampleRate)
    {
        _sampleRate = sampleRate;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // FileShare.Read lets WavReader open the file while it is still being written.
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        // A zero-size header reserves the first 44 bytes so the data starts after them.
        WriteHeader(0);
    }

    public long SamplesWritten => _samples;

    public void Write(ReadOnlySpan<float> samples)
    {
        while (samples.Length > 0)
        {
            var n = Math.Min(samples.Length, _buffer.Length / WavFormat.BytesPerSample);
            for (int i = 0; i < n; i++)
            {
                // Clamped first so values outside [-1, 1] saturate instead of wrapping when cast
                // to short.
                short value = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
                // Low byte first, as WAV requires little-endian samples.
                _buffer[2 * i] = (byte)value;
                _buffer[2 * i + 1] = (byte)(value >> 8);
            }
            _stream.Write(_buffer, 0, n * WavFormat.BytesPerSample);
            _samples += n;
            samples = samples[n..];
        }

        // Checked once per call, so one long frame can carry the count well past five seconds
        // before the patch.
        if (_samples - _samplesAtLastPatch >= PatchEverySamples) Patch();
    }

    /// <summary>Rewrites the header sizes and flushes, so a hard kill of the process loses at
    /// most the audio written since the last patch.</summary>
    public void Patch()
    {
        // The header is rewritten at offset 0, so the write position is saved and restored
        // afterwards.
        var end = _stream.Position;
        WriteHeader(_samples * WavFormat.BytesPerSample);
        _stream.Position = end;
        _stream.Flush();
        _samplesAtLastPatch = _samples;
    }

    public void Dispose()
    {
        // The stream is closed even when the final patch throws.
        try { Patch(); }
        finally { _stream.Dispose(); }
    }

    private void WriteHeader(long dataBytes)
    {
        var header = WavReader.BuildHeader(dataBytes, _sampleRate);
        _stream.Position = 0;
        _stream.Write(header, 0, header.Length);
        // Extends the file to full header size even if the header came out short.
        if (_stream.Length < WavFormat.HeaderBytes) _stream.SetLength(WavFormat.HeaderBytes);
        _stream.Position = Math.Max(_stream.Position, WavFormat.HeaderBytes);
    }
}

/// <summary>
/// Reads a span of samples back out of a session clip, and builds the header every such file
/// shares. The reader opens its own shared handle, so it can read a file that is still being
/// written.
/// </summary>
public static class WavReader
{
    /// <summary>The <paramref name="length"/> read is clamped to whatever the file holds after
    /// <paramref name="offset"/>, so a span past the end of the file simply answers with what is
    /// there, or with nothing - never a short read or an exception.</summary>
    public static float[] ReadRange(string path, TimeSpan offset, TimeSpan length)
    {
        // FileShare.Delete too, not just ReadWrite, so the file can still be deleted while it is read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the header counts as empty rather than negative.
        long available = Math.Max(0, (fs.Length - WavFormat.HeaderBytes) / WavFormat.BytesPerSample);
        long start = Math.Clamp((long)(Math.Max(0, offset.TotalSeconds) * WavFormat.SampleRate), 0, available);
        // Clamped to what remains after start, so ReadExactly never runs past the end.
        long count = Math.Clamp((long)(Math.Max(0, length.TotalSeconds) * WavFormat.SampleRate), 0, available - start);
        if (count == 0) return [];

        var bytes = new byte[count * WavFormat.BytesPerSample];
        fs.Position = WavFormat.HeaderBytes + start * WavFormat.BytesPerSample;
        fs.ReadExactly(bytes);

        var samples = new float[count];
        for (int i = 0; i < count; i++)
            samples[i] = BitConverter.ToInt16(bytes, 2 * i) / (float)short.MaxValue;
        return samples;
    }

    /// <summary>The file's length in seconds, from its size on disk after the header.</summary>
    public static double DurationSeconds(string path)
    {
        var bytes = new FileInfo(path).Length;
        // Integer division drops a trailing odd byte, so a half-written sample is not counted.
        return Math.Max(0, (bytes - WavFormat.HeaderBytes) / WavFormat.BytesPerSample) / (double)WavFormat.SampleRate;
    }

    /// <summary>The canonical 44-byte header for 16-bit mono PCM at <paramref name="sampleRate"/>,
    /// <see cref="WavFormat.SampleRate"/> unless given. Patched in place by <see cref="WavWriter"/>
    /// every few seconds while recording.</summary>
    public static byte[] BuildHeader(long dataBytes, int sampleRate = WavFormat.SampleRate)
    {
        var byteRate = sampleRate * WavFormat.BytesPerSample;        // mono
        const int blockAlign = WavFormat.BytesPerSample;

        // Clamped so that 36 + the data size still fits in the 32-bit RIFF size field.
        var dataSize = (uint)Math.Min(dataBytes, 0xFFFFFFDBL);
        var header = new byte[WavFormat.HeaderBytes];
        // Only the first four characters are copied; every tag passed here is exactly four.
        void Ascii(int at, string s) { for (int i = 0; i < 4; i++) header[at + i] = (byte)s[i]; }
        // BitConverter follows machine byte order; WAV fields are little-endian, which matches
        // little-endian hosts.
        void U32(int at, uint v) => BitConverter.TryWriteBytes(header.AsSpan(at, 4), v);
        void U16(int at, ushort v) => BitConverter.TryWriteBytes(header.AsSpan(at, 2), v);

        Ascii(0, "RIFF"); U32(4, 36 + dataSize);
        Ascii(8, "WAVE");
        // Chunk size 16, format 1 for PCM, and 1 channel.
        Ascii(12, "fmt "); U32(16, 16); U16(20, 1); U16(22, 1);
        // A 16000 Hz rate gives a byte rate of 32000 and a 2-byte block; the last field is 16 bits
        // per sample.
        U32(24, (uint)sampleRate); U32(28, (uint)byteRate); U16(32, blockAlign); U16(34, 16);
        Ascii(36, "data"); U32(40, dataSize);

        return header;
    }
}
