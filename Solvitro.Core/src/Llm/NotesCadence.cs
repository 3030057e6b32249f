namespace Solvitro.Core.Llm;

/// <summary>
/// Tunables for the research-notes cadence (the debounce a `Result`'s scheduler uses). Pure
/// data — host hands one of these down so notes feel "live" without spamming the model.
/// </summary>
public sealed record NotesCadenceOptions
{
    /// <summary>Default thresholds calibrated for a chatty conversation: enough material
    /// that a refresh is rarely wasted; small enough that the pane settles within seconds
    /// after a question lands.</summary>
    public static readonly NotesCadenceOptions Default = new();

    /// <summary>Refresh once this many new segments have aligned since the last applied
    /// update — regardless of the character count.</summary>
    public int SegmentTrigger { get; init; } = 6;

    /// <summary>Or once this many newly added characters have aligned and no refresh has
    /// fired in the interval.</summary>
    public int MinNewChars { get; init; } = 400;

    /// <summary>Lower bound between refreshes, so a burst of new material is coalesced
    /// rather than turned into a flood of model calls.</summary>
    public TimeSpan MinInterval { get; init; } = TimeSpan.FromSeconds(45);

    /// <summary>Hard upper bound: even a slow conversation eventually refreshes instead of
    /// leaving the pane silent forever.</summary>
    public TimeSpan MaxInterval { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How long after the last anchor-set change the host lets the map sit before paying for a
    /// detail expansion — the set going quiet means the user's done typing the pass.
    /// </summary>
    public TimeSpan AnchorSettleDelay { get; init; } = TimeSpan.FromSeconds(10);
}

/// <summary>
/// Pure refresh-or-not policy + the small bookkeeping the host hangs on it. Providers are
/// long-running so no app wants to hammer them with every utterance; this module sits
/// between the watermark/delta layer and the model so the host can ask "should we? what
/// delta?" without re-implementing the thresholds.
/// </summary>
public static class NotesCadence
{
    /// <summary>
    /// True iff the accumulated pending delta is worth a slow model turn now.
    /// </summary>
    /// <param name="newSegments">New aligned segments pending refresh (the segments the model hasn't seen
    /// yet — see <see cref="NotesDeltaBuilder"/>).</param>
    /// <param name="newChars">How many new characters those segments add to the prose.</param>
    /// <param name="sinceLastUpdate">Wall time since the last applied notes update. `<see cref="TimeSpan.MaxValue"/>`
    /// on the first call so the first delta passes immediately.</param>
    /// <param name="pendingFor">How long the delta has been waiting since its first segment landed — drives the
    /// <see cref="NotesCadenceOptions.MaxInterval"/> upper bound.</param>
    /// <param name="options">Tuning knobs; use <see cref="NotesCadenceOptions.Default"/> unless you've got a strong reason.</param>
    public static bool ShouldUpdate(
        int newSegments,
        int newChars,
        TimeSpan sinceLastUpdate,
        TimeSpan pendingFor,
        NotesCadenceOptions options)
    {
        // Nothing new to say means no refresh, whatever the clock or segment count. This also
        // covers a resync that turned up only blank segments.
        if (newChars <= 0) return false;
        // The minimum interval is checked before any trigger. Six segments arriving 10 s after the
        // last update still wait until 45 s have passed.
        if (sinceLastUpdate < options.MinInterval) return false;

        // With the defaults, six short segments of 20 characters each (120 in all) are enough on
        // their own, even though they fall far below the 400-character mark.
        if (newSegments >= options.SegmentTrigger) return true;
        // One long monologue segment of 500 characters trips this check even though the segment
        // count is only 1.
        if (newChars >= options.MinNewChars) return true;
        // Old pending eases into a refresh even when the segment/char thresholds haven't
        // tripped — keeps the pane from going silent through a slow conversation.
        return pendingFor >= options.MaxInterval;
    }

    /// <summary>
    /// Whether the host should fire the detail-expansion pass <i>now</i> — the anchor structure
    /// has changed, has been quiet for <see cref="NotesCadenceOptions.AnchorSettleDelay"/>, and
    /// the last update is at least <see cref="NotesCadenceOptions.MinInterval"/> old.
    /// </summary>
    public static bool ShouldExpandAnchors(
        bool anchorsChanged,
        TimeSpan sinceAnchorsChanged,
        TimeSpan sinceLastUpdate,
        NotesCadenceOptions options)
        => anchorsChanged
           && sinceAnchorsChanged >= options.AnchorSettleDelay
           && sinceLastUpdate >= options.MinInterval;
}
