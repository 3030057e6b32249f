using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>What the LLM gets for one run: the background (<see cref="ContextResult.Transcript"/>) and the question to answer
/// (<see cref="ContextResult.Question"/>). Every caller pulls these apart, so the separation lives in the type rather than in
/// string conventions each caller has to remember.</summary>
public sealed record ContextResult(string Transcript, string Question, Guid? QuestionSegmentId = null);

/// <summary>
/// Builds the segments the LLM is given as context, and the question it is asked.
///
/// A segment from the speaker marked as me is what you SAID: you need it as background, but it is not the question. The
/// context is the whole transcript (or its last N segments); only the question is narrowed, to the most recent segment that
/// someone else said.
/// </summary>
public static class ContextBuilder
{
    public const string ElisionMarker = "[… earlier conversation omitted for length …]";

    /// <param name="maxChars">Cap on the context. 0 = no cap, send everything.</param>
    /// <param name="withTimestamps">Prefix each line with the segment's start time.</param>
    public static ContextResult Build(
        IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<SpeakerProfile> speakers,
        ContextMode mode,
        int lastN,
        int maxChars = 0,
        bool withTimestamps = false)
    {
        // Speakers are resolved by id; a segment whose id is null or missing from the index counts
        // as someone else, never as me.
        var byId = SpeakerLabel.Index(speakers);
        // The question is the last non-blank segment not said by me, whatever the window; if there
        // is none it is empty and the id null.
        var lastOthers = segments.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.Text)
            && (s.SpeakerId is null || !byId.TryGetValue(s.SpeakerId, out var p) || !p.IsMe));
        var question = lastOthers?.Text ?? string.Empty;

        // A lastN of zero or less takes no segments in LastN mode; one above the count takes all
        // of them.
        var window = mode == ContextMode.WholeTranscript ? segments : segments.Skip(Math.Max(0, segments.Count - lastN));
        var lines = new List<string>();
        foreach (var seg in window)
        {
            // Blank segments are dropped from the context, as they are from the question above.
            if (string.IsNullOrWhiteSpace(seg.Text)) continue;
            var labelled = $"{SpeakerLabel.For(seg, byId)}: {seg.Text.Trim()}";
            lines.Add(withTimestamps ? $"[{Citations.Stamp(seg.StartTime)}] {labelled}" : labelled);
        }

        return new ContextResult(Compose(lines, maxChars), question, lastOthers?.Id);
    }

    /// <summary>
    /// Joins the lines, eliding the middle when they exceed <paramref name="maxChars"/>. Still chronological.
    ///
    /// The budget is split: about a third for the HEAD, the rest for the TAIL, with a single fixed marker in the middle.
    /// Greedy rather than exact: lines are kept whole.
    /// </summary>
    private static string Compose(IReadOnlyList<string> lines, int maxChars)
    {
        var whole = string.Join("\n", lines);
        if (maxChars <= 0 || whole.Length <= maxChars) return whole.TrimEnd();

        // For maxChars 1000 the head gets 350 characters and the tail 1000 - 350 - marker length -
        // 2 for the marker's newlines.
        var head = (int)(maxChars * 0.35); // the rest goes to the tail: the most recent part is the most relevant
        var tail = Math.Max(0, maxChars - head - ElisionMarker.Length - 2);

        var keepHead = 0;
        var used = 0;
        while (keepHead < lines.Count && used + lines[keepHead].Length + 1 <= head) used += lines[keepHead++].Length + 1;

        var keepFrom = lines.Count;
        used = 0;
        while (keepFrom > keepHead && used + lines[keepFrom - 1].Length + 1 <= tail) used += lines[--keepFrom].Length + 1;

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < keepHead; i++) sb.Append(lines[i]).Append('\n');
        // The marker is written whenever the cap is exceeded, even if nothing was cut between head
        // and tail, and can push the result past maxChars.
        sb.Append(ElisionMarker).Append('\n');
        for (var i = keepFrom; i < lines.Count; i++) sb.Append(lines[i]).Append('\n');
        return sb.ToString().TrimEnd();
    }
}
