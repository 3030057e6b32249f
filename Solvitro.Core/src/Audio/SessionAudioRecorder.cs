using System.IO;
using System.Threading.Channels;

namespace Solvitro.Core.Audio;

/// <summary>
/// Records a session's audio as a series of numbered WAV files in one folder. Each file is a run
/// that starts at the capture instant of its first appended frame. A gap between the run's end and
/// the next frame's capture instant that is longer than <see cref="Jitter"/> is filled with silence,
/// so positions in the file keep matching wall-clock time; a gap longer than
/// <see cref="SplitAfter"/> closes the run and the frame starts a new file. Each run is written by
/// its own task fed by an unbounded queue, so <see cref="Append"/> never waits on the disk.
///
/// Old clips are removed by <see cref="SessionAudio.Sweep(int, DateTime)"/>.
/// </summary>
public sealed class SessionAudioRecorder : IDisposable
{
    /// <summary>One file being written: its name, the instant its first sample was captured, the
    /// queue of frames, the task draining that queue, and how many samples have been queued.</summary>
    private sealed class Run
    {
        public required string FileName { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public required Channel<float[]> Frames { get; init; }
        public required Task Writer { get; init; }
        /// <summary>
        /// A plain field so Append can add to it under _gate; it counts queued samples, which can
        /// run ahead of what the writer has put on disk.
        /// </summary>
        public long Samples;
    }

    private readonly string _directory;
    private readonly List<Run> _runs = [];
    private readonly object _gate = new();
    private int _nextIndex;
    /// <summary>
    /// Once set under _gate it is never cleared, so the recorder cannot be restarted.
    /// </summary>
    private bool _completed;

    /// <summary>A gap up to this long between the run's end and the next frame's capture instant
    /// is ignored and the frame is appended directly; a longer gap is padded with silence first.</summary>
    private static readonly TimeSpan Jitter = TimeSpan.FromMilliseconds(60);

    /// <summary>A gap longer than this between the run's end and the next frame's capture instant
    /// closes the run; the frame then starts a new file.</summary>
    public static readonly TimeSpan SplitAfter = TimeSpan.FromSeconds(30);

    public SessionAudioRecorder(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(_directory);

        // Files already in the folder are never overwritten: numbering starts at the first free index.
        _nextIndex = 1;
        while (File.Exists(Path.Combine(_directory, $"{_nextIndex}.wav"))) _nextIndex++;
    }

    public void Append(float[] samples, int count, DateTimeOffset capturedAt)
    {
        // Copied before queuing because the caller may reuse its buffer once Append returns.
        if (count <= 0) return;
        var copy = new float[count];
        Array.Copy(samples, copy, count);
        // The frame is placed by its capture instant relative to the end of the current run:
        // padded with silence past the jitter allowance, or in a new run past SplitAfter.
        lock (_gate)
        {
            if (_completed) return;

            var run = _runs.Count > 0 ? _runs[^1] : null;
            if (run is not null)
            {
                // The run's end on the wall clock; 48000 queued samples at 16000 per second put it
                // 3 s after StartedAt.
                var runEnd = run.StartedAt + TimeSpan.FromSeconds(run.Samples / (double)WavFormat.SampleRate);
                // A negative gap, from a frame captured before the run's end, falls into neither
                // branch and is appended directly.
                var behind = capturedAt - runEnd;
                if (behind > SplitAfter)
                {
                    run.Frames.Writer.TryComplete();
                    run = null;
                }
                else if (behind > Jitter)
                {
                    // A 0.5 s gap at 16000 samples per second inserts 8000 zero samples.
                    var silence = new float[(int)(behind.TotalSeconds * WavFormat.SampleRate)];
                    run.Frames.Writer.TryWrite(silence);
                    run.Samples += silence.Length;
                }
            }

            // Reached for the first frame or after a split; the new run starts at this frame's
            // capture instant.
            run ??= StartRun(capturedAt);
            run.Frames.Writer.TryWrite(copy);
            run.Samples += count;
        }
    }

    /// <summary>One writer task per file, fed by an unbounded single-reader queue so the caller is
    /// never blocked. Must be called under _gate, same as its caller Append.</summary>
    private Run StartRun(DateTimeOffset startedAt)
    {
        // The counter only moves forward, so a run never reuses an index taken earlier in this
        // recorder.
        var path = Path.Combine(_directory, $"{_nextIndex++}.wav");
        // SingleWriter holds because every write happens under _gate.
        var frames = Channel.CreateUnbounded<float[]>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
        // The writer disposes its WavWriter when the channel completes and drains, which writes
        // the final header.
        var writer = Task.Run(async () =>
        {
            using var wav = new WavWriter(path);
            await foreach (var frame in frames.Reader.ReadAllAsync().ConfigureAwait(false))
                wav.Write(frame);
        });
        var run = new Run { FileName = Path.GetFileName(path), StartedAt = startedAt, Frames = frames, Writer = writer };
        _runs.Add(run);
        return run;
    }

    /// <summary>The clips of this session so far, each with the length queued for it.</summary>
    public IReadOnlyList<AudioClip> Snapshot()
    {
        // Lengths come from queued samples, so before Complete a clip may be longer than its file.
        lock (_gate) return _runs.Select(r => new AudioClip(r.FileName, r.StartedAt, r.Samples / (double)WavFormat.SampleRate)).ToList();
    }

    /// <summary>Stops accepting audio, closes every run's queue and waits up to five seconds for the
    /// writers to finish. Never throws, so a slow disk cannot block shutdown. Safe to call more than
    /// once.</summary>
    public IReadOnlyList<AudioClip> Complete()
    {
        List<Run> runs;
        lock (_gate)
        {
            _completed = true;
            runs = [.. _runs];
        }

        // Outside the lock: once _completed is set, Append adds nothing, so the copied run list is final.
        foreach (var run in runs) run.Frames.Writer.TryComplete();
        // Writers still busy after five seconds are left running; the snapshot still reports their
        // queued length.
        try { Task.WaitAll([.. runs.Select(r => r.Writer)], TimeSpan.FromSeconds(5)); }
        catch { /* a failed writer must not stop the caller */ }

        return Snapshot();
    }

    /// <summary>
    /// Dispose only completes, so disposing twice is harmless.
    /// </summary>
    public void Dispose() => Complete();
}
