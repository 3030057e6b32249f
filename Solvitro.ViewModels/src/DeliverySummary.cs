using System;
using System.Collections.Generic;
using Solvitro.Core.Speech;

namespace Solvitro.ViewModels;

/// <summary>What <see cref="DeliveryStats"/> measured, worded for display: the share of the talking, the pace, the
/// answers and the longest answer.</summary>
public sealed record DeliverySummary(
    string TalkValue,
    string TalkLabel,
    string PaceValue,
    string PaceLabel,
    string AnswersValue,
    string AnswersLabel,
    string LongestValue,
    string LongestLabel,
    string Detail,
    Guid? LongestSegmentId,
    string LongestTip)
{
    /// <summary>
    /// The properties restate the positional parameters with init accessors, so a copy made with
    /// `with` can replace any one text.
    /// </summary>
    public string TalkValue { get; init; } = TalkValue;
    public string TalkLabel { get; init; } = TalkLabel;
    public string PaceValue { get; init; } = PaceValue;
    public string PaceLabel { get; init; } = PaceLabel;
    public string AnswersValue { get; init; } = AnswersValue;
    public string AnswersLabel { get; init; } = AnswersLabel;
    /// <summary>The longest answer's length. "—" when there weren't any answers.</summary>
    public string LongestValue { get; init; } = LongestValue;
    public string LongestLabel { get; init; } = LongestLabel;
    /// <summary>
    /// One sentence, under the figures: how many answers ran past two minutes, how many questions they asked, and how
    /// many you asked when that count is known.
    /// </summary>
    public string Detail { get; init; } = Detail;
    /// <summary>The longest answer's first line of speech, for jumping to it in the transcript. Null when there were no answers.</summary>
    public Guid? LongestSegmentId { get; init; } = LongestSegmentId;
    /// <summary>The hint for the longest answer, quoting the question it answered when there was one.</summary>
    public string LongestTip { get; init; } = LongestTip;
    /// <summary>
    /// Tests the placeholder text rather than the segment id, so it must match exactly the "—" that
    /// From writes when there is no longest answer.
    /// </summary>
    public bool HasLongest => LongestValue != "—";

    /// <summary>
    /// Pluralises each count by hand: 0 and 1 get their own wording and larger counts share one
    /// form. Each clause starts lowercase, and only the first letter of the joined sentence is
    /// capitalised.
    /// </summary>
    public static DeliverySummary From(DeliveryStats stats)
    {
        // Null when there were no answers. LongestValue, LongestLabel, LongestSegmentId and
        // LongestTip all fall back on that.
        DeliveryAnswer? answer = stats.Longest;
        int answers = stats.Answers.Count;
        var clauses = new List<string>();

        // Only said when there were answers at all.
        if (answers > 0) clauses.Add(stats.LongAnswers switch
        {
            0 => "none ran past 2 minutes",
            1 => "1 ran past 2 minutes",
            var n => $"{n} ran past 2 minutes"
        });

        // Always said, and always the number.
        clauses.Add(stats.QuestionsTheyAsked switch
        {
            0 => "no questions detected from them",
            1 => "they asked about 1 question",
            var n => $"they asked about {n} questions"
        });

        // The user's own count is only said when it is known.
        if (stats.QuestionsYouAsked is { } ours) clauses.Add(ours switch
        {
            0 => "you asked none",
            1 => "you asked 1",
            var n => $"you asked {n}"
        });

        // Never empty: the question clause is always added, so detail[0] below is always a
        // character.
        string detail = string.Join(" · ", clauses);

        return new DeliverySummary(
            TalkValue: $"{stats.TalkSharePercent:0}%",
            TalkLabel: "Your share of the talking",
            PaceValue: $"≈{stats.WordsPerMinute:0}",
            PaceLabel: "Words a minute, pauses included",
            AnswersValue: answers.ToString(),
            AnswersLabel: answers switch
            {
                0 => "Answers of a sentence or more",
                1 => "Answer",
                _ => "Answers, " + CaptureClock.Format(stats.AverageAnswer) + " on average",
            },
            LongestValue: answer is null ? "—" : CaptureClock.Format(answer.Duration),
            LongestLabel: answer is null ? "Longest answer" : "Longest answer — show it",
            Detail: char.ToUpperInvariant(detail[0]) + detail.Substring(1) + ".",
            LongestSegmentId: answer?.FirstSegmentId,
            LongestTip: answer?.Prompt is { Length: > 0 } prompt
                ? $"Your answer to “{Trim(prompt, 90)}” — click to show it in the transcript."
                : "Click to show it in the transcript."
        );
    }

    /// <summary>
    /// Cuts to max characters, then drops trailing spaces before the ellipsis. With max 90, a
    /// 120-character prompt becomes at most 90 characters plus "…". Text of 90 characters or fewer
    /// is returned as it is.
    /// </summary>
    private static string Trim(string text, int max) =>
        text.Length > max ? text.Substring(0, max).TrimEnd() + "…" : text;
}
