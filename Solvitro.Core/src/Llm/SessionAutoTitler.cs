using System.Text;
using Solvitro.Core.Models;

namespace Solvitro.Core.Llm;

/// <summary>
/// What <see cref="SessionAutoTitler.SuggestAsync"/> returns when it produced a title, together
/// with the gist that came with it (null when the model gave none).
/// </summary>
public sealed record AutoTitle(string Title, string Gist);

/// <summary>
/// Suggests a short session name from the opening of the transcript — once per live session
/// — and the session's "gist": one sentence on what was discussed or asked.
/// </summary>
/// <remarks>
/// A <b>session concern</b>, not a UI concern: the context the model is given is the session's own
/// transcript, and at most one attempt is made per session until <see cref="Reset"/> re-arms it.
/// </remarks>
public sealed class SessionAutoTitler
{
    /// <summary>
    /// How much of the session transcript the titler reads. Sized for the task, not for the
    /// model's window: the opening of a conversation names it, and a two-line answer gains
    /// nothing from more context.
    /// </summary>
    private const int TitleTranscriptChars = 6000;

    private const int MaxTitleLength = 64;
    private const int MaxGistLength = 180;

    /// <summary>
    /// Asks for a name on line 1 and a one-sentence gist on line 2. <c>UNKNOWN</c> is offered as
    /// the out, so a transcript with no subject content gets no name rather than a guessed one.
    /// </summary>
    private static readonly PromptTemplate TitlePrompt = new(
        "Session title",
        """
        You give a conversation a short, specific title, the way a person would name the meeting afterwards, and a one-sentence gist. Reply with exactly two lines and nothing else.
        Line 1, the title: name what it was ABOUT — the topic, decision, or subject matter — not the format (never "Meeting", "Discussion", "Conversation", "Transcript"). Use the concrete nouns the speakers used. Three to seven words. Sentence case. No quotes, no trailing punctuation.
        Line 2, the gist: one plain sentence of at most 25 words saying what was discussed, decided or asked. Be specific; no label, no markdown, and don't just restate the title.
        If the transcript is too short or garbled to tell what it is about, reply with exactly: UNKNOWN
        """,
        "Transcript:\n\n{transcript}\n\nTitle this conversation and give its gist.",
        ContextMode.WholeTranscript,
        includeProfile: false);

    private readonly Func<ILlmService> _createLlm;
    private bool _attempted;

    public SessionAutoTitler(Func<ILlmService> createLlm) => _createLlm = createLlm;

    /// <summary>
    /// Re-arms the one-shot for a fresh live session. Without this, loading a transcript — or
    /// starting a second session — after the first one named itself left naming disabled for
    /// good.
    /// </summary>
    public void Reset() => _attempted = false;

    /// <summary>
    /// Makes at most ONE attempt per session, and reports only a first attempt that resolved a
    /// name — nothing, and nothing thereafter, when the model said so or could not tell. Needs at
    /// least one transcript segment before it tries.
    /// </summary>
    public async Task<AutoTitle?> SuggestAsync(IReadOnlyList<TranscriptSegment> segments,
        IReadOnlyList<SpeakerProfile> speakers)
    {
        // An empty segment list returns without consuming the attempt, so a later call with speech
        // can still try.
        if (_attempted || segments.Count == 0) return null;
        // The flag is set before the try, so a thrown or failed request still uses up the
        // session's single attempt until Reset.
        _attempted = true;
        try
        {
            var context = ContextBuilder.Build(segments, speakers,
                ContextMode.WholeTranscript, 0, 0, withTimestamps: false);
            // This keeps only the first 6000 characters, meaning the opening of the conversation.
            // A 20,000-character transcript is sent as its first 6000.
            var transcript = context.Transcript.Length > TitleTranscriptChars
                ? context.Transcript[..TitleTranscriptChars]
                : context.Transcript;
            var llm = _createLlm();
            // MaxTokens 120 is enough for a title line plus a gist of at most 25 words.
            var request = new LlmRequest(TitlePrompt, transcript)
                { LowEffort = true, MaxTokens = 120 };
            var reply = new StringBuilder();
            // The whole stream is buffered because parsing needs the complete reply split into
            // lines.
            await foreach (var chunk in llm.StreamAnswerAsync(request)) reply.Append(chunk);
            return ParseReply(reply.ToString());
        }
        catch { return null; /* no name rather than a noisy failure */ }
    }

    /// <summary>
    /// Reads the model's two-line reply: the name on line 1 and the gist on line 2. Only the first
    /// two non-blank lines are taken, so a chatty model cannot turn the result into a paragraph,
    /// and a gist that is missing — a model may still produce a name alone — reads as "no gist"
    /// rather than as a failure. An empty, <c>UNKNOWN</c>, or nothing-at-all reply yields nothing:
    /// no suggestion beats a bad one.
    /// </summary>
    public static AutoTitle? ParseReply(string? reply)
    {
        // Blank and whitespace-only lines are dropped, so "\n\nBudget review\n\nQ3 cuts agreed"
        // still yields title "Budget review" and gist "Q3 cuts agreed".
        var lines = new List<string>();
        foreach (var raw in (reply ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length > 0) lines.Add(line);
        }
        if (lines.Count == 0) return null;

        // The title line leads; a reply without a usable title yields nothing.
        var title = CleanTitle(lines[0]);
        // UNKNOWN, or a line that is nothing but quotes or marks, cleans to empty and yields no
        // suggestion at all, even when a second line follows.
        if (title.Length == 0) return null;

        var gist = lines.Count > 1 ? CleanGist(lines[1]) : string.Empty;
        return new AutoTitle(title, gist.Length == 0 ? null : gist);
    }

    /// <summary>
    /// The gist — the model's second line. Stripped of the label and markdown the model decorates
    /// it with, then capped so a paragraph of it cannot crowd out a list row.
    /// </summary>
    public static string CleanGist(string line)
    {
        // Bullet marks are trimmed both before and after the label is removed, so both "- Gist: x"
        // and "Gist: - x" reduce to "x".
        var gist = (line ?? string.Empty).Trim().TrimStart('-', '*', '•', '>', ' ');

        gist = StripLabel(gist, "Gist", "Summary", "Line 2");
        gist = gist.TrimStart('-', '*', '•', '>', ' ')
            .Replace("**", string.Empty)
            .Replace("__", string.Empty)
            .Trim()
            .Trim('"', '“', '”')
            .Trim();

        if (gist.Length == 0 || gist.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // Over 180 characters, the gist is cut at the last space within the first 180 if that
        // space falls past index 90, and hard-cut at 180 otherwise. Trailing commas, semicolons
        // and spaces are then removed and "…" is appended. For example, a 220-character gist whose
        // last space before 180 is at 172 becomes 172 characters plus "…".
        if (gist.Length > MaxGistLength) gist = gist[..MaxGistLength][..(gist[..MaxGistLength].LastIndexOf(' ') is > 90 and var cut ? cut : MaxGistLength)].TrimEnd(',', ';', ' ') + "…";
        return gist;
    }

    /// <summary>
    /// Normalizes the model's reply into one line a session can be named with: first line only,
    /// wrapping quotes, markdown marks and trailing periods stripped (a model told "no quotes" will
    /// still add them), any "Title:" label it adds anyway removed, and the length capped. Returns
    /// empty when the reply is the <c>UNKNOWN</c> out.
    /// </summary>
    public static string CleanTitle(string reply)
    {
        var title = reply.Trim();
        var cut = title.IndexOfAny(['\r', '\n']);
        if (cut >= 0) title = title[..cut];

        // Quotes and marks are trimmed both before and after StripLabel, so a reply like "\"Title:
        // Budget review.\"" reduces fully to "Budget review".
        title = title.Trim().Trim('"', '\'', '“', '”', '‘', '’', '*', '#', '.').Trim();

        title = StripLabel(title, "Title", "Line 1");

        title = title.Trim().Trim('"', '\'', '“', '”', '‘', '’', '*', '#', '.').Trim();

        if (title.Length == 0 || title.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        // The result can be 65 characters: 64 kept plus the ellipsis.
        if (title.Length > MaxTitleLength) title = title[..MaxTitleLength].TrimEnd() + "…";
        return title;
    }

    /// <summary>
    /// Removes a leading "Label:" the model adds despite being told not to — case-insensitively,
    /// since "title: …" is no more a title than "TITLE: …" — and returns the line unchanged when it
    /// does not open with one of the given labels followed by a colon.
    /// </summary>
    private static string StripLabel(string line, params string[] labels)
    {
        // The label must be followed immediately by a colon. "Titles: x" and "Title - x" are left
        // unchanged.
        foreach (var label in labels)
            if (line.StartsWith(label, StringComparison.OrdinalIgnoreCase) && line.Length > label.Length
                && line[label.Length] == ':') return line[(label.Length + 1)..].TrimStart();

        return line;
    }
}
