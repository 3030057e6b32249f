namespace Solvitro.ViewModels;

/// <summary>
/// Pure clock math for the field surface.
/// </summary>
public static class CaptureClock
{
    /// <summary>
    /// Normalized level below which audio counts as silent.
    /// </summary>
    public const double AudibleLevel = 0.02;

    /// <summary>
    /// How long silence may last before <see cref="IsSilent"/> reports it.
    /// </summary>
    public static readonly TimeSpan SilenceWarningAfter = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The field clock reading: m:ss, or h:mm:ss past an hour. Negative values read as zero.
    /// </summary>
    public static string Format(TimeSpan elapsed)
    {
        // Clamping keeps a clock skew or early start from producing a leading minus sign.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Hours are the total, not the component, so 25 hours reads "25:00:00" instead of wrapping
        // to "1:00:00".
        return elapsed.TotalHours >= 1
            ? string.Format("{0}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds)
            : string.Format("{0}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds);
    }

    /// <summary>True once <paramref name="now"/> is at least <see cref="SilenceWarningAfter"/>
    /// past <paramref name="lastHeard"/>.</summary>
    public static bool IsSilent(DateTimeOffset now, DateTimeOffset lastHeard)
    {
        // The boundary counts as silent: exactly 20 seconds after the last sound already warns.
        return now - lastHeard >= SilenceWarningAfter;
    }

    /// <summary>Session elapsed time less the paused total; frozen at <paramref name="pausedSince"/> while paused.</summary>
    public static TimeSpan Elapsed(DateTimeOffset now, DateTimeOffset startedAt, TimeSpan pausedTotal, DateTimeOffset? pausedSince)
    {
        // While paused the clock reads as of the pause start, so the current pause is not yet in
        // pausedTotal and is not subtracted twice.
        var frozen = pausedSince ?? now;
        return frozen - startedAt - pausedTotal;
    }
}
