namespace Solvitro.Core.Speech;

/// <summary>
/// Keeps the decoded audio's clock in step with wall time across silences.
/// Inference is driven by captured samples — without silence fill, a pause
/// feeds the decoder nothing and its trailing-silence endpoint never fires
/// until the next speech arrives.
/// </summary>
public static class SilenceFill
{
    /// <summary>How long the decode loop waits for new audio before it
    /// starts filling the gap with silence.</summary>
    public static readonly TimeSpan IdleAfter = TimeSpan.FromMilliseconds(250);

    /// <summary>Feed silence only up to this far behind the wall clock, so real
    /// audio that is still in flight isn't preceded by too much fill.</summary>
    public static readonly TimeSpan Margin = TimeSpan.FromMilliseconds(120);

    /// <summary>Hard cap on how much silence one fill pass may feed, so a late
    /// tick doesn't push a long stretch of silence into the decoder at once.</summary>
    public static readonly TimeSpan MaxChunk = TimeSpan.FromSeconds(1);

    /// <summary>Samples of silence to feed = real gap since the last fed
    /// sample, minus <see cref="Margin"/>, capped by <see cref="MaxChunk"/>.
    /// Zero while no utterance is open or nothing needs padding.</summary>
    public static int SamplesToFeed(DateTimeOffset fedUntil, DateTimeOffset now, bool utteranceOpen, int sampleRate)
    {
        // A default fedUntil means nothing has been fed yet, so there is no gap to measure.
        if (!utteranceOpen || fedUntil == default) return 0;
        // Example: fedUntil at 10.000 s and now at 10.500 s give a 380 ms gap, which is 6080
        // samples at 16 kHz.
        var gap = now - Margin - fedUntil;
        if (gap <= TimeSpan.Zero) return 0;
        // A 3 s gap is cut to 1 s, which is 16000 samples at 16 kHz. The rest is filled on later
        // passes.
        if (gap > MaxChunk) gap = MaxChunk;
        // Truncates toward zero, so a sub-sample gap yields 0.
        return (int)(gap.TotalSeconds * sampleRate);
    }
}
