using Solvitro.Core.Models;

namespace Solvitro.Core.Speech;

/// <summary>
/// How you delivered your side of a conversation: talk share, speaking time,
/// pace, your answers and the questions asked on each side — the figures behind
/// the Player pills. An answer is one OWN TURN rather than one segment: a single
/// long answer the VAD splits into several segments is still one answer. A turn
/// closes on another speaker's line that is not a minor fragment
/// (<see cref="TranscriptDisplay.IsMinorFragment"/>), so the answer count agrees
/// with the rendered pills. "Yours" means a segment whose
/// <see cref="TranscriptSegment.SpeakerId"/> belongs to a speaker marked as you;
/// an unassigned segment counts as the other side. Each answer's prompt is the
/// other side's nearest preceding substantive line. A turn counts as an answer
/// only from <see cref="MinAnswerWords"/> words on.
/// </summary>
public sealed record DeliveryStats(
    double TalkSharePercent,
    TimeSpan YourSpeakingTime,
    int YourWords,
    double WordsPerMinute,
    IReadOnlyList<DeliveryAnswer> Answers,
    int QuestionsTheyAsked,
    int? QuestionsYouAsked)
{
    /// <summary>An answer longer than this counts as a "long answer" pill — two
    /// minutes, the usual interview guidance.</summary>
    public static readonly TimeSpan LongAnswer = TimeSpan.FromMinutes(2);

    /// <summary>Below this much talking there is no meaningful pill set — honest
    /// absence instead of thin figures.</summary>
    public static readonly TimeSpan MinYourSpeech = TimeSpan.FromSeconds(30);

    /// <summary>An own turn needs at least this many words to count as an answer.</summary>
    public const int MinAnswerWords = 12;

    /// <summary>The answer you gave longest — the "longest answer yet" pill.</summary>
    public DeliveryAnswer? Longest => Answers.Count == 0
        ? null
        : Answers.MaxBy(a => a.Duration);

    /// <summary>Mean answer duration — the "avg answer" pill's number.</summary>
    public TimeSpan AverageAnswer => Answers.Count == 0
        ? TimeSpan.Zero
        : TimeSpan.FromTicks((long)Answers.Average(a => a.Duration.Ticks));

    /// <summary>How many answers crossed <see cref="LongAnswer"/>.</summary>
    public int LongAnswers => Answers.Count(a => a.Duration > LongAnswer);

    /// <summary>
    /// Computes the figures for a transcript. Null when no speaker is marked as
    /// you, or when you spoke less than <see cref="MinYourSpeech"/>. Questions you
    /// asked are counted only when the transcript carries punctuation at all.
    /// </summary>
    public static DeliveryStats? Compute(IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<SpeakerProfile> speakers)
    {
        // Ordinal matching: a speaker id that differs only in case is not treated as you.
        var meIds = speakers.Where(s => s.IsMe).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        if (meIds.Count == 0) return null;

        // Blank segments are dropped before sorting, so they neither close a turn nor add time;
        // sorting by start keeps turns in spoken order even if segments arrive out of order.
        var ordered = segments
            .Where(s => !string.IsNullOrWhiteSpace(s.Text))
            .OrderBy(s => s.StartTime)
            .ToList();

        TimeSpan yourTime = TimeSpan.Zero, otherTime = TimeSpan.Zero;
        int yourWords = 0, theyAsked = 0, youAsked = 0;
        bool punctuated = false;
        var answers = new List<DeliveryAnswer>();
        // Turn state: turnStart is null between turns; turnEnd tracks the latest end seen so an
        // overlapping later segment that ends earlier cannot shrink the answer.
        TranscriptSegment? turnStart = null;
        DateTimeOffset turnEnd = default;
        int turnWords = 0;
        string? lastPrompt = null;
        string? turnPrompt = null;

        bool IsMine(TranscriptSegment s) => s.SpeakerId != null && meIds.Contains(s.SpeakerId);

        // Closing with fewer than MinAnswerWords discards the turn, so a 5-word "Yes, that's
        // right, exactly." reply never becomes an answer.
        void CloseTurn()
        {
            if (turnStart != null && turnWords >= MinAnswerWords)
                answers.Add(new DeliveryAnswer(turnStart.Id, turnStart.StartTime, turnEnd, turnWords, turnPrompt));
            turnStart = null;
            turnWords = 0;
        }

        foreach (var segment in ordered)
        {
            var duration = segment.EndTime - segment.StartTime;
            // A segment whose end precedes its start contributes zero time rather than subtracting
            // from the totals.
            if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
            var text = segment.Text.Trim();
            int words = WordCount(text);
            // One punctuated segment anywhere is enough to report questions you asked.
            punctuated |= TranscriptText.IsPunctuated(text);

            if (IsMine(segment))
            {
                yourTime += duration;
                yourWords += words;
                youAsked += QuestionMarks(text);
                if (turnStart == null)
                {
                    turnStart = segment;
                    // The prompt is fixed when the turn opens; later lines from the other side
                    // close this turn before replacing lastPrompt.
                    turnPrompt = lastPrompt;
                    turnEnd = segment.EndTime;
                }
                else if (segment.EndTime > turnEnd)
                {
                    turnEnd = segment.EndTime;
                }
                turnWords += words;
            }
            else
            {
                otherTime += duration;
                // Minor fragments from the other side count toward their time but neither close
                // your turn nor become a prompt, so a backchannel mid-answer keeps it one answer.
                if (!TranscriptDisplay.IsMinorFragment(text))
                {
                    if (QuestionDetector.LooksLikeQuestion(text)) theyAsked++;
                    CloseTurn();
                    lastPrompt = text;
                }
            }
        }
        // Flushes a turn still open at the end of the transcript.
        CloseTurn();

        var total = yourTime + otherTime;
        // The yourTime check also guarantees TotalMinutes is at least 0.5, so the pace division
        // never divides by zero.
        if (yourTime < MinYourSpeech || total <= TimeSpan.Zero) return null;

        // Example: 90 s yours, 210 s theirs gives 30% talk share; 240 words over 1.5 minutes gives
        // 160 wpm.
        return new DeliveryStats(
            yourTime.TotalSeconds / total.TotalSeconds * 100,
            yourTime,
            yourWords,
            yourWords / yourTime.TotalMinutes,
            answers,
            theyAsked,
            punctuated ? youAsked : null);
    }

    /// <summary>
    /// Counts sentences, not marks: "Really?? Why?" is two, and closing quotes or brackets after
    /// the "?" still count.
    /// </summary>
    private static int QuestionMarks(string text)
        => TranscriptDisplay.SplitSentences(text)
            .Count(s => s.TrimEnd('"', '\'', ')', '”', '’').EndsWith('?'));

    /// <summary>
    /// Null separator splits on any whitespace; empty entries are dropped so runs of spaces do not
    /// add words.
    /// </summary>
    private static int WordCount(string text)
        => text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
}
