using System;
using System.Collections.Generic;
using Solvitro.Core.Audio;

namespace Solvitro.ViewModels;

/// <summary>
/// A captured slice of speech: the samples and exactly when they were captured.
/// </summary>
public readonly record struct CapturedFrame(float[] Samples, DateTimeOffset CapturedAt)
{
    /// <summary>
    /// Duration assumes the 16 kHz rate, so 8000 samples end half a second after CapturedAt.
    /// </summary>
    public DateTimeOffset End => CapturedAt + TimeSpan.FromSeconds(Samples.Length / (double)PrerollBuffer.SampleRate);
}

/// <summary>
/// A fixed-length rolling window of recent audio, so a dictation keeps the seconds
/// just before it started.
///
/// Every sample carries the time it was captured, so a chunk drained later is
/// stamped with when its speech was captured, not with when it arrived.
///
/// The oldest frames are dropped once the window is full; the newest frame is
/// always kept.
/// </summary>
public sealed class PrerollBuffer
{
    public const int SampleRate = IAudioCapture.SampleRate;

    private readonly int _maxSamples;
    private readonly Queue<CapturedFrame> _frames = new();

    public PrerollBuffer(TimeSpan maxDuration) =>
        _maxSamples = (int)(maxDuration.TotalSeconds * SampleRate);

    /// <summary>The number of samples currently buffered.</summary>
    public int SampleCount { get; private set; }

    /// <summary>The number of frames currently buffered.</summary>
    public int FrameCount => _frames.Count;

    /// <summary>
    /// Buffers the first <paramref name="count"/> samples of a capture that began at
    /// <paramref name="capturedAt"/>, dropping the oldest once the window is full.
    /// </summary>
    public void Add(float[] samples, int count, DateTimeOffset capturedAt)
    {
        if (count <= 0)
        {
            return;
        }

        var frame = new float[count];
        // The caller's array may be reused for the next capture, so only the first count samples
        // are copied out.
        Array.Copy(samples, frame, count);
        _frames.Enqueue(new CapturedFrame(frame, capturedAt));
        SampleCount += count;

        // The Count > 1 guard keeps the newest frame even when it alone exceeds the window, so
        // SampleCount can stay above the limit.
        while (SampleCount > _maxSamples && _frames.Count > 1)
        {
            SampleCount -= _frames.Dequeue().Samples.Length;
        }
    }

    /// <summary>
    /// Takes out what has been captured, in capture order, clearing the buffer.
    ///
    /// The frames come back joined into chunks of about <paramref name="targetSamples"/>
    /// samples. A chunk is closed at a frame boundary once it has reached the target,
    /// never mid-frame, so a chunk's <see cref="CapturedFrame.CapturedAt"/> is the
    /// capture instant of its first sample.
    ///
    /// Frames more than <paramref name="gapTolerance"/> apart are not joined across
    /// the pause between them: the pause closes the chunk under way.
    /// </summary>
    public IReadOnlyList<CapturedFrame> Drain(int targetSamples, TimeSpan gapTolerance)
    {
        var chunks = new List<CapturedFrame>();
        var pending = new List<float>();
        var chunkStart = default(DateTimeOffset);
        var chunkEnd = default(DateTimeOffset);

        void Flush()
        {
            if (pending.Count == 0)
            {
                return;
            }

            // ToArray copies, so a chunk shares no storage with the pending list.
            chunks.Add(new CapturedFrame(pending.ToArray(), chunkStart));
            pending.Clear();
        }

        while (_frames.Count > 0)
        {
            var frame = _frames.Dequeue();

            // The silence between captures is not buffered, so frames a pause apart
            // never form one chunk.
            var gap = pending.Count > 0 && (frame.CapturedAt - chunkEnd).Duration() > gapTolerance;

            // A gap or a chunk that has reached the target closes the chunk under way.
            if (pending.Count > 0 && (gap || pending.Count >= targetSamples))
            {
                Flush();
            }

            if (pending.Count == 0)
            {
                // Only the first frame of a chunk sets its start; later frames extend it without
                // changing the stamp.
                chunkStart = frame.CapturedAt;
            }

            pending.AddRange(frame.Samples);
            chunkEnd = frame.End;
        }

        Flush();
        // Every frame has been dequeued, so the count is reset to match rather than decremented.
        SampleCount = 0;
        return chunks;
    }
}
