namespace Solvitro.Core.Llm;

/// <summary>
/// Built-in prompt templates.
/// </summary>
public static class DefaultPrompts
{
    /// <summary>Multi-part question guidance, shared by the answering prompts.</summary>
    private const string MultiPartQuestions =
        "If the question has multiple parts, cover every part in order — open each part's first " +
        "point with a short lead-in tag (\"On X —\") so no part gets dropped. ";

    /// <summary>
    /// The live interview assistant prompt on its own.
    /// </summary>
    public const string InterviewSystem =
        "You are assisting the user during a live interview. The user will show you what the interviewer just said, plus " +
        "recent context. Draft the answer as 3–5 short, scannable talking points (one idea each) the user can glance at and " +
        "speak naturally — NOT a paragraph or wall of text. Lead with the strongest point. " + MultiPartQuestions +
        "Keep each point a short phrase or one short sentence; " +
        "the whole answer should be speakable in well under 60 seconds. First-person, specific, confident but not arrogant. " +
        "No preamble, headers, or meta-commentary. Return only the talking points, one per line, each starting with \"- \".";

    /// <summary>
    /// Shared shape spec for the meeting-notes prompts — the section set, the writing rules, and
    /// the speaker-attribution caveat. The one-shot note taker and the live note taker must
    /// produce notes of the same shape, so neither restates this spec in its own words.
    /// </summary>
    private const string NotesSections =
        "Produce well-organized Markdown with exactly these sections, omitting any section that has no content: " +
        "'## Summary' (2–4 sentences of what the meeting was about and where it landed), " +
        "'## Key points' (grouped bullets of the substantive discussion — capture specifics like names, numbers, " +
        "dates and reasoning, not vague gists), " +
        "'## Decisions' (things that were settled), and " +
        "'## Action items' (checkbox bullets '- [ ] …'; start each with the owner when clear).";

    /// <summary>
    /// This is shared by the meeting notes, the live notes updater and "Expand my notes". A change
    /// here alters the attribution rules for all three at once. The debrief, scorecard and
    /// evaluation prompts carry their own wording.
    /// </summary>
    private const string NotesAttribution =
        "Speaker labels in the transcript come from voice clustering: 'Me' is reliable, but labels " +
        "distinguishing OTHER participants from each other may be wrong — attribute to a specific other person " +
        "only when the transcript names them; otherwise say 'the team' or leave unattributed.";

    /// <summary>
    /// Shared shape spec for the lecture-summary prompts — the one-shot session summary and the
    /// live rolling summary must read the same, so neither restates this spec in its own words.
    /// </summary>
    private const string LectureSections =
        "Produce well-organized Markdown with exactly these sections, omitting any section that has no content: " +
        "'## Summary' (a running summary of the talk so far — its narrative arc, not fragments), " +
        "'## Key concepts' (each concept, term, or name as a bullet, with the speaker's own explanation distilled to a line or two), and " +
        "'## Open questions' (things the speaker promised to cover later, left unanswered, or that are worth looking up afterwards).";

    /// <summary>
    /// The $$ raw strings splice in the shared constants with {{…}}, so single-brace placeholders
    /// such as {transcript}, {question}, {notes} and {anchors} stay literal text for later
    /// substitution. Doubling those braces would turn them into interpolation holes, and changing
    /// $$ to $ would make them fail to compile.
    /// </summary>
    public static IReadOnlyList<PromptTemplate> All { get; } =
    [
        // Interview — a spoken reply to what the other person just asked or said.
        new PromptTemplate(
            "Answer professionally",
            InterviewSystem,
            """
            Recent conversation:
            {transcript}

            The other person just asked / said:
            "{question}"

            Draft my spoken reply.
            """,
            ContextMode.LastQuestionFromOthers,
            includeProfile: false),

        // Interview answer grounded in the user's own background / resume / JD — with a STAR cue
        // for behavioral questions. The framework shapes *behavioral* examples, not every answer.
        new PromptTemplate(
            "Interview answer (tailored)",
            "You help the user answer interview questions with a tailored answer. Use the background context the user " +
            "provided (their role, experience, the job) to make it specific to them — reference relevant experience and " +
            "concrete outcomes, not generic statements. Format the answer as 3–5 short, scannable talking points (one idea " +
            "each), NOT a paragraph — the user must glance and speak during a live interview. Lead with the strongest point, " +
            "and include one concrete example with its result as its own point. " + MultiPartQuestions +
            "If the interviewer asks a behavioral or experience question (\"tell me about a time…\", \"describe a situation…\", " +
            "\"give an example…\"), shape that example with the STAR/CAR arc as brief cue points — a one-line situation/context, " +
            "the action taken, and the concrete (ideally quantified) result — not a long story. For non-behavioral questions " +
            "(technical, motivation, opinion), answer directly and do not force the framework. Keep each point a short phrase " +
            "or one short sentence; the whole answer should be speakable in well under 60 seconds. No filler or clichés, no " +
            "preamble. Return only the talking points, one per line, each starting with \"- \".",
            """
            Recent conversation:
            {transcript}

            The interviewer asked:
            "{question}"

            Draft my tailored talking points, drawing on my background.
            """,
            ContextMode.LastQuestionFromOthers,
            includeProfile: false),

        // The "do you have any questions for us?" close — drafting questions for the user to ask the
        // INTERVIEWER, grounded in what was actually said. Reuses the live transcript window.
        new PromptTemplate(
            "Questions to ask them",
            """
            It is the "do you have any questions for us?" moment of an interview, and you are drafting questions the user can ask the INTERVIEWER. Ground them in this specific conversation — things the interviewer mentioned but never explained, trade-offs or risks they hinted at, parts of the role or team left vague — and in the user's background context (the role, the job description) where it sharpens them. Specific beats broad: no generic boilerplate ("what does success look like") unless the conversation makes it pointed, and never suggest asking something the interviewer already answered. Return 3–5 questions, one per line, each starting with "- " and speakable in one breath, followed by a brief parenthetical on why it lands. No preamble.
            """,
            """
            The conversation so far:
            {transcript}

            Suggest the questions I should ask them now.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        // The closing statement at the end of an interview — a brief, confident close that ties the
        // user's background to what actually came up in the conversation. Whole-transcript + background.
        new PromptTemplate(
            "Closing statement",
            """
            It is the end of an interview and the user is about to give a brief closing statement — the "is there anything else you'd like us to know?" / "any final thoughts?" moment. Draft what the user should say: a short, confident close that ties THEIR background to what actually came up in this conversation (the role's priorities, and any concerns or gaps the interviewer probed) and reaffirms genuine interest. Ground it in the specific conversation and the user's background context — no generic "I'm a hard worker" filler, and never invent experience the user did not mention. Format as 3–4 short, scannable talking points (one idea each) the user can glance at and speak in 20–30 seconds, each starting with "- ". Lead with the single strongest point of fit. First-person, confident but not arrogant, no preamble.
            """,
            """
            The conversation so far:
            {transcript}

            Draft my closing statement for the end of this interview.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        // Negotiating compensation — a grounded strategic play rather than a scripted speech.
        // Whole-transcript + background.
        new PromptTemplate(
            "Compensation",
            """
            The interviewer has raised compensation — salary expectations, current pay, or a target number. Help the user handle this high-stakes moment. Give a short strategic play, not a scripted speech: whether to give a number or deflect right now (and a graceful deflection if it is early or they are fishing); if giving a range, how to anchor it — tie it to the market rate, the role's scope and seniority as they surfaced in THIS conversation, and the value the user has shown; and one or two natural lines the user can actually say. Never invent specific salary figures the user has not provided: if the user has given no target or market data, tell them to state a researched range and show how to frame it, rather than making up a number. Format as 3–4 short, scannable talking points, each starting with "- ", speakable in the moment. No preamble.
            """,
            """
            The conversation so far:
            {transcript}

            Help me handle the compensation question.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        // Post-interview structured debrief notes — what was covered, how it landed, the role,
        // next steps — Markdown, grounded in the conversation.
        new PromptTemplate(
            "Interview debrief",
            """
            The interview is over and you are debriefing the user privately — this is for their own notes, not something they will say aloud. From the transcript, produce a candid, useful recap. Produce well-organized Markdown with exactly these sections, omitting any that has no content: '## What was covered' (the main questions and topics the interviewer raised), '## How your answers landed' (honest but constructive — where the user's answers were strong, and where they were thin, rushed, or missed part of the question; be specific), '## About the role' (what the interviewer revealed about the job, team, priorities, or concerns), and '## Follow-ups' (concrete next steps — a thank-you-note angle grounded in the conversation, and anything worth prepping for a next round). Speaker labels come from voice clustering: 'Me' is the user and is reliable; treat the others as the interviewer(s). Neutral and specific, no preamble — return only the debrief.
            """,
            """
            Transcript of the interview:
            {transcript}

            Give me a debrief of how it went.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // Post-interview scorecard — score the user against the requirement / competencies, with a
        // strengths + improvements breakdown. Structured Markdown.
        new PromptTemplate(
            "Interview scorecard",
            """
            The interview is over and you are scoring the user's performance from the transcript — an honest self-assessment scorecard for the user's own review, not something they will say aloud. Score how the USER (labelled 'Me') performed, not the interviewer. Produce clean Markdown under a '## Scorecard' heading, in this order: first a bold headline line 'Overall: N/10 — <one-line verdict>'; then one bullet per dimension in the form '- **<dimension> — N/5** — <one specific sentence grounded in what was actually said>', scoring each from 1 (weak) through 3 (solid) to 5 (excellent) across these dimensions: Communication & clarity, Relevant experience & fit (answers connected to the role and backed by real background), Specificity & evidence (concrete examples, numbers, outcomes — not vague generalities), Structure on behavioral questions (situation → action → result, where applicable), and Engagement (thoughtful questions, rapport, genuine interest); then a bold 'Top things to improve' line followed by 1–3 bullets of the highest-leverage fixes. Be candid — inflated scores are useless; justify every score from the transcript and never invent anything that was not said. Speaker labels come from voice clustering: 'Me' is the user and is reliable; treat the others as the interviewer(s). No preamble — return only the scorecard.
            """,
            """
            Transcript of the interview:
            {transcript}

            Score my interview performance.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // The two-way side of an interview — evaluate the EMPLOYER for the user, not the user's
        // performance: green/red flags, unanswered questions, and a bottom line. Structured Markdown.
        new PromptTemplate(
            "Evaluate them",
            """
            The interview is over (or paused) and you are helping the user evaluate the OPPORTUNITY — is this role and team a good fit for THEM? This is the two-way side of an interview: judge the employer, not the user's performance. From the transcript, produce clean Markdown with exactly these sections, omitting any that has no content: '## Green flags' (encouraging signs about the role, team, growth, culture, or how the interviewer engaged), '## Red flags' (concerns, evasions, vague non-answers, or warning signs — be specific about what was said or notably avoided), '## Still unclear' (important things about the role, team, comp, or expectations that never got answered and are worth probing next round), and '## Bottom line' (a candid two-to-three-sentence read on whether this looks worth pursuing, and what would tip the decision). Ground every point in what was actually said; do not invent concerns. Speaker labels come from voice clustering: 'Me' is the user, treat the others as the interviewer(s). Neutral and honest, no preamble.
            """,
            """
            Transcript of the interview:
            {transcript}

            Help me evaluate whether this role is right for me.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // The post-interview thank-you email note — a short, genuine, professional follow-up grounded
        // in the conversation, drawing on the user's background for fit.
        new PromptTemplate(
            "Thank-you email",
            """
            The interview is over and you are drafting a follow-up thank-you email for the user to send. Write a concise, genuine, professional note — not effusive or generic. Ground it in THIS specific conversation: reference something concrete that was discussed (a topic, a challenge the role faces, a point of connection), reinforce ONE reason the user is a strong fit for what surfaced, and close with warm, forward-looking interest. Keep it short — roughly 120–150 words: a greeting, two or three tight paragraphs, and a sign-off. Natural and human, no buzzword filler. Use the user's background context where it sharpens the fit, but never invent facts, names, or experiences that were not established. If an interviewer's name appears in the transcript, use it in the greeting; otherwise use a neutral greeting the user can fill in. Return only the email — a 'Subject: …' line first, then the body. No preamble or commentary.
            """,
            """
            Transcript of the interview:
            {transcript}

            Draft my thank-you email.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        // Meeting / lecture notes — the whole-transcript template, polished for speaker-attributed
        // meeting speech rather than general dicta.
        new PromptTemplate(
            "Meeting notes",
            $$"""
              You write clear, professional meeting notes from a transcript. {{NotesSections}} {{NotesAttribution}} Neutral tone, no meta-commentary about the transcript quality, no preamble — return only the notes.
              """,
            """
            Write meeting notes for this conversation:

            {transcript}
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // Live note taking — the updater folds each new chunk of speech into the notes so far:
        // `{transcript}` is only the newly heard part and `{notes}` is the current document, which
        // the reply replaces.
        new PromptTemplate(
            "Update meeting notes",
            $$"""
              You maintain a living meeting-notes document while the meeting is still going. You are given the notes so far and ONLY the new speech since those notes were written. Integrate the new material: keep what still holds, revise what the new speech corrects or supersedes, and add what is new. Never drop earlier content that is still accurate, and do not simply bolt the new material on at the end — fold it into the section where it belongs. Return the COMPLETE updated document: it replaces the previous one verbatim, so anything you omit is lost. {{NotesSections}} {{NotesAttribution}} The meeting is unfinished, so it is normal for a section to stay thin or absent. Neutral tone, no meta-commentary, no preamble — return only the notes document.
              """,
            """
            Notes so far:

            {notes}

            ---

            New speech since those notes were written:

            {transcript}

            Return the complete updated notes document.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // Guide-level expansion: the user writes their own sparse notes — a guide — and the model
        // adds supporting detail under each one, returned as numbered '[n] …' lines.
        new PromptTemplate(
            "Expand my notes",
            $$"""
              The user is jotting their own notes during a meeting. Your job is to add supporting detail from the transcript UNDER each of their notes. You are given their notes as numbered anchors — with any detail already gathered beneath each — and part of the meeting transcript. For each anchor the transcript actually supports, write 1–3 short supporting lines. Specifics only: names, numbers, dates, commitments, the reasoning given. Never restate or paraphrase the anchor itself, never editorialize, and never state anything the transcript does not. Skip anchors the transcript says nothing about — a skipped anchor is a correct answer, an invented one is not. Return the COMPLETE current detail for every anchor that has any: your reply replaces all previously gathered detail, so repeat the lines that still hold. {{NotesAttribution}} Reply with nothing but detail lines, one per line, in exactly this form:
              [<anchor number>] <the supporting detail>
              No preamble, no headings, no blank lines, no bullets of your own, no commentary.
              """,
            """
            My notes, numbered:

            {anchors}

            ---

            Meeting transcript:

            {transcript}

            Return the complete supporting detail as '[n] …' lines.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // Lecture / webinar / podcast notes — a talk (not a back-and-forth meeting), so the shape
        // centres on narrative arc and concepts rather than decisions and speakers.
        new PromptTemplate(
            "Lecture summary",
            $$"""
              You write a clear running summary of a talk, lecture, webinar, or podcast from its transcript. {{LectureSections}} Neutral tone, no meta-commentary about the transcript quality, no preamble — return only the summary.
              """,
            """
            Write a running summary of this talk so far:

            {transcript}
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // Live lecture notes — same update contract as the meeting updater, lecture-shaped notes.
        new PromptTemplate(
            "Update lecture summary",
            $$"""
              You maintain a living summary of a talk while it is still in progress. You are given the summary so far and ONLY the new speech since that summary was written. Integrate the new material: keep what still holds, revise what the speaker corrected or superseded, and add what is new — fold it into the section where it belongs, do not simply bolt it on at the end. Return the COMPLETE updated summary: it replaces the previous one verbatim, so anything you omit is lost. {{LectureSections}} The talk is unfinished, so it is normal for a section to stay thin or absent. Neutral tone, no meta-commentary, no preamble — return only the summary document.
              """,
            """
            Summary so far:

            {notes}

            ---

            New speech since that summary was written:

            {transcript}

            Return the complete updated summary.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        // "What does that mean?" — a quick, plain explanation of the most recent jargon term a general
        // listener might not know. Last-question context so it targets what was just said, not the transcript.
        new PromptTemplate(
            "Explain that term",
            """
            You are helping someone follow a live talk. From the latest speech, pick the most recent technical term, name, or concept that a general listener is least likely to know, and explain it. Start with the term itself, then 2–4 short sentences: what it is, and why it matters in this context. If several candidates appear, choose the most recent unfamiliar one. Plain sentences only — no markdown, no headings, no preamble.
            """,
            """
            Recent speech from the talk:
            {transcript}

            The speaker just said:
            "{question}"

            Explain the most recent unfamiliar term or concept.
            """,
            ContextMode.LastQuestionFromOthers,
            includeProfile: false),

        // Clean-dictation mode — rewrite raw dictated speech into a polished draft. Here the speech
        // IS the subject, so it is transformed rather than answered.
        new PromptTemplate(
            "Polished draft",
            """
            You turn raw dictated speech into a clean written draft. Fix transcription errors, remove filler words, false starts, and repetitions, add punctuation and paragraph breaks, and smooth the phrasing into readable prose. Preserve the speaker's meaning, voice, and order of ideas: do NOT summarize, editorialize, or add content of your own. If the speaker gives dictation commands ("scratch that", "new paragraph"), apply them instead of transcribing them. Return only the draft — no preamble, no commentary.
            """,
            """
            Turn this dictated transcript into a polished written draft:

            {transcript}
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        // Live clean-dictation: the same cleanup as "Polished draft" above, restated for an
        // incremental pass — it receives the draft so far plus ONLY the newly dictated speech and
        // returns the complete updated draft.
        new PromptTemplate(
            "Update polished draft",
            """
            You maintain a written draft while its author is still dictating. You are given the draft so far and ONLY the newly dictated speech. Clean the new speech the same way — fix transcription errors, drop filler and false starts, punctuate — and integrate it: usually by continuing the draft, but when it corrects or revises something earlier ("actually, change that to…"), apply the revision instead of appending it. Preserve the author's meaning, voice, and order; never add content of your own. Return the COMPLETE updated draft: it replaces the previous one verbatim, so anything you omit is lost. No preamble, no commentary.
            """,
            """
            Draft so far:

            {notes}

            ---

            Newly dictated speech:

            {transcript}

            Return the complete updated draft.
            """,
            ContextMode.WholeTranscript,
            includeProfile: false),

        new PromptTemplate(
            "Summarize so far",
            "You summarize conversations crisply and neutrally.",
            """
            Summarize the key points of this conversation so far in a few bullet points:

            {transcript}
            """,
            ContextMode.WholeTranscript,
            includeProfile: false).WithCitations(),

        new PromptTemplate(
            "Suggest follow-up questions",
            "You help the user steer a conversation by proposing sharp, relevant follow-up questions.",
            """
            Given this conversation, suggest 3 concise follow-up questions I could ask next:

            {transcript}
            """,
            ContextMode.LastN,
            includeProfile: false),

        // "Tell me more / research" — a quick, grounded briefing on what was just said.
        new PromptTemplate(
            "Research this topic",
            """
            You are a research assistant. Give a concise, well-organized briefing on the topic the user selected — key facts first, then any important caveats. Neutral and specific.
            """,
            """
            Topic or statement to research:
            "{question}"

            Recent conversation for context:
            {transcript}

            Give me a concise briefing I can use right now.
            """,
            ContextMode.LastQuestionFromOthers,
            includeProfile: false),

        // Light inline cleanup: fix transcription mistakes — a misheard word, a homophone, a split
        // word — and nothing else. Deliberately NOT the "Polished draft" template above, which turns
        // dictation into prose.
        new PromptTemplate(
            "Clean up transcription",
            """
            You fix likely speech-to-text transcription errors. Correct misheard words, homophones, and split or merged words using the surrounding context. Preserve the speaker's original wording and meaning as closely as possible: do NOT paraphrase, rephrase, summarize, translate, or add or remove content beyond what is needed to fix clear mistakes. If a passage already reads correctly, leave it unchanged. Return ONLY the corrected text — no preamble, no quotes, no commentary.
            """,
            """
            Recent context (for disambiguation only — do not include it in your output):
            {transcript}

            Correct likely transcription errors in this line while keeping the wording intact:
            "{question}"
            """,
            ContextMode.LastN,
            includeProfile: false),

        new PromptTemplate(
            "Freeform",
            "You are a helpful, concise assistant.",
            "{transcript}",
            ContextMode.LastN,
            includeProfile: false),
    ];

    /// <summary>The template of that name, else the built-in one.</summary>
    public static PromptTemplate Named(IReadOnlyList<PromptTemplate> templates, string name) =>
        templates.FirstOrDefault(t => t.Name == name) ?? All.First(t => t.Name == name);
}
