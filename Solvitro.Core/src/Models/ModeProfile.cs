namespace Solvitro.Core.Models;

/// <summary>
/// Presentation + workflow profile for one <see cref="AppMode"/>.
///
/// The same one-at-a-time STT pipeline powers every mode; this profile is what changes the surface
/// (labels, panel header, status hints), the local defaults applied when switching into the mode, and
/// whether speaker diarization runs for mic or system-audio capture.
/// </summary>
public sealed record ModeProfile
{
    // ----- Static workflow templates -----

    /// <summary>Interview mode (answer workflow).</summary>
    public static readonly ModeProfile Interview = new(
        Mode: AppMode.Interview,
        DisplayName: "Interview",
        UsesAnswerWorkflow: true,
        UsesNotesWorkflow: false,
        NotesTemplateName: "Meeting notes",
        NotesUpdateTemplateName: "Update meeting notes",
        NotesExpandTemplateName: "Expand my notes")
    {
        SpeakerLabels = SpeakerLabelStyle.MeVsOthers,
        OthersLabel = "Interviewer",
        StatusHint = "Interview mode — the assistant drafts answers to the other side's questions.",
        Description =
            "You're in the conversation and may be asked questions. The assistant drafts a strong answer whenever the other side asks one, using your prep material (résumé, job description, notes).",
        Tagline = "You're the one fielding the questions."
    };

    /// <summary>Meeting notes mode (living meeting-notes document workflow).</summary>
    public static readonly ModeProfile MeetingNotes = new(
        Mode: AppMode.MeetingNotes,
        DisplayName: "Notes",
        UsesAnswerWorkflow: false,
        UsesNotesWorkflow: true,
        NotesTemplateName: "Meeting notes",
        NotesUpdateTemplateName: "Update meeting notes",
        NotesExpandTemplateName: "Expand my notes")
    {
        UsesLivingNotes = true,
        PrimaryAction = ModePrimaryAction.UpdateNotes,
        SpeakerLabels = SpeakerLabelStyle.MeVsOthers,
        DefaultPromptTone = "Summarize so far",
        PanelTitle = "Meeting notes",
        StatusHint = "Notes mode — the transcript builds a meeting-notes document (Update notes / Ctrl+Enter).",
        Description =
            "You're attending a meeting that should document itself. Notes, decisions, and action items build up on their own as people talk; any bullets you jot down get fleshed out from the transcript.",
        Tagline = "You're in a meeting that should document itself."
    };

    /// <summary>Lecture mode — transcript as the record; living summary instead of Q→A prep.</summary>
    public static readonly ModeProfile Lecture = new(
        Mode: AppMode.Lecture,
        DisplayName: "Lecture",
        UsesAnswerWorkflow: false,
        UsesNotesWorkflow: true,
        NotesTemplateName: "Lecture summary",
        NotesUpdateTemplateName: "Update lecture summary",
        NotesExpandTemplateName: "Expand my notes")
    {
        DefaultUseDeviceAudio = true,
        ShowsSpeakerUi = false,
        SpeakerLabels = SpeakerLabelStyle.None,
        UsesLivingNotes = true,
        PrimaryAction = ModePrimaryAction.ExplainLastTerm,
        DefaultPromptTone = "Explain that term",
        PanelTitle = "Lecture summary",
        NotesActionLabel = "Update summary",
        NotesEmptyHint =
            "No summary yet. Start capturing and a running summary of the talk builds itself — or press Update summary any time. It saves with the session.",
        StatusHint =
            "Lecture mode — captures device audio by default and keeps a running summary; Ctrl+Enter explains the latest term.",
        Description =
            "You're listening to a talk, webinar, or video playing on this PC — not speaking yourself. Captures device audio, keeps a rolling summary of the material, and explains the latest term on demand.",
        Tagline = "You're listening to a talk or video on this PC."
    };

    /// <summary>Dictation mode — memo/draft.</summary>
    public static readonly ModeProfile Dictation = new(
        Mode: AppMode.Dictation,
        DisplayName: "Memo",
        UsesAnswerWorkflow: false,
        UsesNotesWorkflow: true,
        NotesTemplateName: "Polished draft",
        NotesUpdateTemplateName: "Update polished draft",
        NotesExpandTemplateName: "Expand my notes")
    {
        DefaultUseDeviceAudio = false,
        DefaultUsePunctuation = true,
        ShowsSpeakerUi = false,
        SpeakerLabels = SpeakerLabelStyle.None,
        DefaultTranscriptCollapsed = false,
        TranscriptIsPrimary = true,
        Diarization = DiarizationBehavior.SingleSpeaker,
        PrimaryAction = ModePrimaryAction.UpdateNotes,
        DefaultPromptTone = "Summarize so far",
        PanelTitle = "Memo draft",
        NotesActionLabel = "Polish draft",
        NotesEmptyHint =
            "Nothing here yet. Dictate, then press Polish draft (Ctrl+Enter) to turn the transcript into a clean written draft. The draft saves with the session.",
        StatusHint = "Memo mode — dictate to the mic, then Polish draft (Ctrl+Enter) turns the transcript into clean prose.",
        Description =
            "You're dictating a memo or draft to yourself — one voice, your mic. Punctuation is on by default, and Polish draft turns the raw transcript into clean written prose (the transcript itself is never rewritten).",
        Tagline = "You're dictating a draft — one voice, your mic."
    };

    /// <summary>Every mode, in the order the in-app switcher presents them.</summary>
    public static readonly IReadOnlyList<ModeProfile> All =
    [
        Interview,
        MeetingNotes,
        Lecture,
        Dictation,
    ];

    /// <summary>
    /// Each mode builds from this constructor and then overrides only what differs in its
    /// initializer. Anything not set here or by the initializer keeps the CLR default: false for
    /// the bools, null for the nullable seeds, the first enum value for SpeakerLabels, Diarization
    /// and PrimaryAction.
    /// </summary>
    public ModeProfile(
        AppMode Mode,
        string DisplayName,
        bool UsesAnswerWorkflow,
        bool UsesNotesWorkflow,
        string NotesTemplateName,
        string NotesUpdateTemplateName,
        string NotesExpandTemplateName)
    {
        // Positional parameters have the same names as the properties, so "this." is needed.
        // Without it each parameter would be assigned to itself and the property would stay unset.
        this.Mode = Mode;
        this.DisplayName = DisplayName;
        this.UsesAnswerWorkflow = UsesAnswerWorkflow;
        this.UsesNotesWorkflow = UsesNotesWorkflow;
        this.NotesTemplateName = NotesTemplateName;
        this.NotesUpdateTemplateName = NotesUpdateTemplateName;
        this.NotesExpandTemplateName = NotesExpandTemplateName;
        // These defaults run before any object initializer, so a mode's own init values (for
        // example Lecture's NotesActionLabel) replace them. Moving them into field initializers
        // would keep that order.
        ShowsSpeakerUi = true;
        OthersLabel = "Other";
        DefaultPromptTone = "Answer professionally";
        NotesActionLabel = "Update notes";
        NotesEmptyHint =
            "No notes yet. Start capturing and they'll write themselves as the meeting goes — or press Update notes (Ctrl+Enter) any time. Notes save with the session.";
        // Empty rather than null so that FirstSentenceFallback can call IndexOf on Description
        // without a null check.
        StatusHint = string.Empty;
        Description = string.Empty;
        PanelTitle = "Assistant";
    }

    /// <summary>Which product workflow this profile represents.</summary>
    public AppMode Mode { get; init; }

    /// <summary>Short capitalized tab / switcher label (<c>Notes</c>, <c>Memo</c>, …).</summary>
    public string DisplayName { get; init; }

    /// <summary>Runs transcript→assist when a segment finishes transcribing (Interview).</summary>
    public bool UsesAnswerWorkflow { get; init; }

    /// <summary>Runs transcript→living-notes refresh on notes cadence / explicit update (Notes, Lecture, Dictation).</summary>
    public bool UsesNotesWorkflow { get; init; }

    /// <summary>LLM template name for full notes regeneration.</summary>
    public string NotesTemplateName { get; init; }

    /// <summary>LLM template name for incremental notes update.</summary>
    public string NotesUpdateTemplateName { get; init; }

    /// <summary>LLM template name for expanding the user's typed scratch notes.</summary>
    public string NotesExpandTemplateName { get; init; }

    /// <summary>Seeds device-audio capture when the mode activates (null → leave current choice).</summary>
    public bool? DefaultUseDeviceAudio { get; init; }

    /// <summary>Seeds punctuation restoration when the mode activates (null → leave current choice).</summary>
    public bool? DefaultUsePunctuation { get; init; }

    /// <summary>Seeds transcript collapsed chrome when the mode activates (null → leave current choice).</summary>
    public bool? DefaultTranscriptCollapsed { get; init; }

    /// <summary>False hides the per-segment speaker row.</summary>
    public bool ShowsSpeakerUi { get; init; }

    /// <summary>
    /// Interview and MeetingNotes set MeVsOthers, while Lecture and Dictation set None. The
    /// separate OthersLabel only changes the wording for the other side.
    /// </summary>
    public SpeakerLabelStyle SpeakerLabels { get; init; }

    /// <summary>Speaker label shown for the remote / other side.</summary>
    public string OthersLabel { get; init; }

    /// <summary>Transcript pane should expand / lead the default shell.</summary>
    public bool TranscriptIsPrimary { get; init; }

    /// <summary>Transcript → living-notes cadence runs in this mode.</summary>
    public bool UsesLivingNotes { get; init; }

    /// <summary>Speaker diarization attempt for mic vs app-audio capture.</summary>
    public DiarizationBehavior Diarization { get; init; }

    /// <summary>Header button meaning in this mode.</summary>
    public ModePrimaryAction PrimaryAction { get; init; }

    /// <summary>Seeded prompt tone (tags / display).</summary>
    public string DefaultPromptTone { get; init; }

    /// <summary>Panel header title text.</summary>
    public string PanelTitle { get; init; }

    /// <summary>Primary header button caption for notes modes.</summary>
    public string NotesActionLabel { get; init; }

    /// <summary>Hint shown when the living-notes pane is empty.</summary>
    public string NotesEmptyHint { get; init; }

    /// <summary>Optional one-liner appended to the status bar on switch / in status panel.</summary>
    public string StatusHint { get; init; }

    /// <summary>Switcher tooltip / modal copy.</summary>
    public string Description { get; init; }

    /// <summary>One-line empty-state blurb (first sentence of Description if unset).</summary>
    public string Tagline
    {
        // An explicit init value, even an empty string, is returned as is. Only a Tagline that was
        // never set falls back to Description.
        get => _tagline ?? FirstSentenceFallback();
        init => _tagline = value;
    }

    /// <summary>
    /// Null means "never set", which is how the getter tells an unset Tagline apart from one given
    /// on purpose.
    /// </summary>
    private readonly string? _tagline;

    /// <summary>Panel header text (<see cref="PanelTitle"/>).</summary>
    public string PanelHeader => PanelTitle;

    /// <summary>Row / tab label — identical to DisplayName.</summary>
    public string SwitcherLabel => DisplayName;

    /// <summary>
    /// Any value not listed here, including a future or out-of-range AppMode read from saved
    /// settings, maps to Interview rather than throwing.
    /// </summary>
    public static ModeProfile For(AppMode mode) => mode switch
    {
        AppMode.MeetingNotes => MeetingNotes,
        AppMode.Lecture => Lecture,
        AppMode.Dictation => Dictation,
        _ => Interview,
    };

    /// <summary>
    /// Returns up to and including the first period. "Talk now. More." gives "Talk now.". With no
    /// period (-1), or a period at index 0, the whole Description is returned. An unset Description
    /// gives an empty string.
    /// </summary>
    private string FirstSentenceFallback()
    {
        // This is a plain character search, so a period inside an abbreviation or a number such as
        // "1.5" ends the sentence early.
        var period = Description.IndexOf('.');
        return period <= 0 ? Description : Description.Substring(0, period + 1);
    }
}
