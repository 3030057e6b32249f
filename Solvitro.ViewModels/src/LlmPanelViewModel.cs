using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Persistence;
using Solvitro.Core.Speech;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

/// <summary>
/// The AI side panel: choose a prompt, send a whole-meeting question, watch the answer
/// stream in, and page back through earlier answers. Answer-card actions send a
/// one-or-two segment window.
/// </summary>
public sealed partial class LlmPanelViewModel : ObservableObject
{
    private readonly TranscriptStore _store;
    private readonly SpeakerRegistry _registry;
    private readonly AppSettings _settings;
    private readonly Func<ILlmService> _llmFactory;
    private readonly IClipboardService _clipboard;
    private readonly IUiTimer _contextSaveTimer;
    private readonly IUiTimer _autoAnswerTimer;
    private CancellationTokenSource? _cts;
    /// <summary>The most questions the queue remembers. Newest-first; older ones drop off the end.</summary>
    private const int MaxQueuedQuestions = 6;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskCommand), nameof(AnswerLastQuestionCommand))]
    private PromptTemplate? _selectedTemplate;
    [ObservableProperty] private bool _autoAnswer;
    /// <summary>Reports a transient status line to the host (empty string clears it).</summary>
    public Action<string>? StatusReporter { get; set; }
    /// <summary>Transient confirmation toasts ("Copied", deleted, …).</summary>
    public Action<string, ToastKind>? Notifier { get; set; }
    /// <summary>Asks the host to scroll to and highlight a transcript line.</summary>
    public Action<Guid>? RevealLineRequested { get; set; }
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyResponseCommand), nameof(MakeShorterCommand), nameof(GoDeeperCommand))]
    private string _responseText = string.Empty;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowPromptCommand))]
    private string _lastPromptText = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _providerName = string.Empty;
    [ObservableProperty] private string _conversationContext = string.Empty;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendDirectCommand))]
    private string _directPrompt = string.Empty;
    [ObservableProperty] private string _modelStats = string.Empty;
    [ObservableProperty] private bool _isCapturing;
    [ObservableProperty] private bool _hasTranscript;
    private DeliverySummary? _delivery;

    /// <summary>Whether <see cref="Delivery"/> must be recomputed — it's O(n) over the transcript,
    /// so it is cached until invalidated.</summary>
    private bool _deliveryStale = true;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskCommand), nameof(AnswerLastQuestionCommand), nameof(SendDirectCommand),
        nameof(SuggestQuestionsToAskCommand), nameof(SummarizeConversationCommand), nameof(DraftClosingStatementCommand),
        nameof(DebriefCommand), nameof(ScorecardCommand), nameof(HandleCompensationCommand), nameof(EvaluateThemCommand),
        nameof(DraftThankYouEmailCommand), nameof(MakeShorterCommand), nameof(GoDeeperCommand), nameof(CloseAnswerCommand), nameof(RegenerateCommand))]
    private bool _isBusy;

    private CancellationTokenSource _sessionCts = new();
    private readonly HashSet<TranscriptSegment> _cleaningSegments = new();

    public ObservableCollection<PromptTemplate> Templates { get; } = new();
    public ObservableCollection<QaPair> History { get; } = new();
    public ObservableCollection<QueuedQuestion> QuestionQueue { get; } = new();

    /// <summary>How many history entries back the displayed answer is: 0 = the live answer (which
    /// may not be in history yet).</summary>
    private int _answerCursor;

    /// <summary>True while the live answer is also <see cref="History"/>[0] — set when a finished
    /// answer is saved, cleared as soon as <see cref="ResponseText"/> changes again.</summary>
    private bool _liveIsHead;

    /// <summary>The titled summary passes, named once: reopened by <see cref="OpenSavedOrRun"/>,
    /// badged by the *Saved labels, and used as the History titles of those passes.</summary>
    private const string DebriefTitle = "Interview debrief";
    private const string ScorecardTitle = "Interview scorecard";
    private const string EvaluateTitle = "Evaluate them";
    private const string ThankYouTitle = "Thank-you email";

    /// <summary>How much transcript (in characters) idle asks and whole-transcript passes send at most.</summary>
    private const int IdleAskContextChars = 60000;

    /// <summary>What the last answer was drafted from (exactly what was sent), so the refine commands
    /// can adjust it without rebuilding the context: the template and the captured context.</summary>
    private (PromptTemplate Template, ContextResult Ctx)? _lastRun;

    private static readonly PromptTemplate DirectTemplate = new(
        "Direct",
        "You are a concise, helpful assistant supporting the user during a live conversation. Answer the user's message directly and briefly. Use the recent conversation as context only if relevant.",
        "Recent conversation (context — may be empty or irrelevant):\n{transcript}\n\nMy message:\n{question}",
        ContextMode.LastN,
        false);

    private static readonly PromptTemplate MeetingAskTemplate = new PromptTemplate(
        "Ask about this session",
        "You are answering questions about a conversation that has already been captured and transcribed. Ground every answer in the transcript provided and be concise. If the transcript does not cover what was asked, say so plainly instead of guessing — and note that speaker labels come from automatic voice clustering, so they can be wrong.",
        "Transcript of the session:\n{transcript}\n\nMy question:\n{question}",
        ContextMode.WholeTranscript,
        false).WithCitations();

    public LlmPanelViewModel(
        TranscriptStore store,
        SpeakerRegistry registry,
        AppSettings settings,
        Func<ILlmService> llmFactory,
        IUiTimerFactory timers,
        IClipboardService clipboard)
    {
        _store = store;
        _registry = registry;
        _settings = settings;
        _llmFactory = llmFactory;
        _clipboard = clipboard;
        _conversationContext = settings.ConversationContext;
        _autoAnswer = settings.AutoAnswer;
        _hasTranscript = store.Segments.Count > 0;
        store.Segments.CollectionChanged += (_, _) => HasTranscript = _store.Segments.Count > 0;
        _contextSaveTimer = timers.Create(TimeSpan.FromSeconds(1.2));
        _contextSaveTimer.Tick += () =>
        {
            _contextSaveTimer.Stop();
            // The timer stops first so a failed save is not retried every tick; the next edit
            // restarts it.
            try { SettingsStore.Save(_settings); }
            catch { /* next save will retry */ }
        };
        _autoAnswerTimer = timers.Create(TimeSpan.FromMilliseconds(800));
        _autoAnswerTimer.Tick += () =>
        {
            _autoAnswerTimer.Stop();
            // Re-checked at fire time because Auto or the template may have changed during the 800
            // ms settle window.
            if (AutoAnswer && SelectedTemplate is not null) { _ = AnswerLast(markAutoAnswered: true); }
        };

        RefreshTemplates();
        OnProviderChanged();

        // History can shrink under the cursor (trim, clear); pull the cursor back into range.
        History.CollectionChanged += (_, _) =>
        {
            // MaxPosition shrinks with History, so without this clamp the cursor could name a
            // position past the end.
            if (_answerCursor > MaxPosition) { _answerCursor = MaxPosition; }
            RaiseAnswerViewChanged();
        };
    }

    public void RefreshTemplates()
    {
        var previous = SelectedTemplate?.Name;
        Templates.Clear();
        foreach (var template in _settings.PromptTemplates) { Templates.Add(template); }
        // Keeps the previous selection by name across a reload. Falls back to the first template,
        // or null when the list is empty, which disables Ask.
        SelectedTemplate = Templates.FirstOrDefault(t => t.Name == previous) ?? Templates.FirstOrDefault();
    }

    /// <summary>Select a prompt template by name (used by the per-line tag-card actions).</summary>
    public void SelectTemplate(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { return; }
        if (Templates.FirstOrDefault(t => t.Name == name) is { } template) { SelectedTemplate = template; }
    }

    public void OnProviderChanged()
    {
        ProviderName = _settings.LlmProvider switch
        {
            LlmProvider.OpenAI => "OpenAI · " + _settings.OpenAiModel,
            LlmProvider.Gemini => "Gemini · " + _settings.GeminiModel,
            LlmProvider.Ollama => "Ollama · " + _settings.OllamaModel,
            LlmProvider.LmStudio => "LM Studio · " + _settings.LmStudioModel,
            LlmProvider.Custom => "Custom · " + _settings.CustomModel,
            _ => "Claude · " + _settings.LlmModel,
        };
        // Cleared because the stats line names the provider and would otherwise credit the new
        // model with the old one's speed.
        ModelStats = string.Empty; // a fresh pass should not report the previous model's speed
    }

    // --- After-call actions and delivery stats ------------------------------

    /// <summary>The after-call actions show once a capture has stopped, there is a transcript, and no
    /// answer is on screen.</summary>
    public bool ShowsAfterActions => !IsCapturing && HasTranscript && !IsBusy && string.IsNullOrEmpty(DisplayedAnswer);

    /// <summary>The compact after-call strip shows beside an answer once a capture has stopped.</summary>
    public bool ShowsAfterActionsStrip => !IsCapturing && HasTranscript && !string.IsNullOrEmpty(DisplayedAnswer);

    public string AnswerHintText => !IsCapturing
        ? "Press Start to record the interview. Drafted answers to their questions appear here."
        : "When they ask something, press Answer (Ctrl+Enter) — or turn on Auto — and a reply drafts here. Or ask anything below.";

    public bool ShowsAnswerHint => string.IsNullOrEmpty(DisplayedAnswer) && !ShowsAfterActions;

    /// <summary>Delivery stats of the finished capture; <c>null</c> while capturing.</summary>
    public DeliverySummary? Delivery
    {
        get
        {
            // Null while capturing, so stats are not shown for a transcript that is still growing.
            // The cache stays stale until the first read after the capture stops.
            if (IsCapturing) { return null; }
            if (_deliveryStale)
            {
                var stats = DeliveryStats.Compute(_store.Segments, _registry.Speakers);
                // Compute may return null, for example when there is not enough transcript; that
                // hides the delivery card.
                _delivery = stats is not null ? DeliverySummary.From(stats) : null;
                _deliveryStale = false;
            }
            return _delivery;
        }
    }

    public bool ShowsDelivery => Delivery is not null;

    public void InvalidateDelivery()
    {
        _deliveryStale = true;
        OnPropertyChanged(nameof(Delivery));
        OnPropertyChanged(nameof(ShowsDelivery));
    }

    /// <summary>Jump to the longest answer in the transcript.</summary>
    [RelayCommand]
    private void ShowLongestAnswer()
    {
        if (Delivery?.LongestSegmentId is { } id) { RevealLineRequested?.Invoke(id); }
    }

    private void RaiseAfterActionsChanged()
    {
        OnPropertyChanged(nameof(ShowsAfterActions));
        OnPropertyChanged(nameof(ShowsAfterActionsStrip));
        OnPropertyChanged(nameof(ShowsAnswerHint));
        OnPropertyChanged(nameof(AnswerHintText));
        OnPropertyChanged(nameof(ShowsCloseAnswer));
        OnPropertyChanged(nameof(ShowAnswerFooter));
        OnPropertyChanged(nameof(ShowsAskStrip));
    }

    // --- Answer pager --------------------------------------------------------

    /// <summary>0 while the live answer is History[0] (the live position shows it), else 1.</summary>
    private int HeadOffset => _liveIsHead ? 0 : 1;

    /// <summary>The farthest back the cursor may reach: every entry, except — while the live answer
    /// is the head — the head itself, which the live position is already showing.</summary>
    private int MaxPosition => Math.Max(0, History.Count - (_liveIsHead ? 1 : 0));

    /// <summary>The entry the cursor names, or <c>null</c> when it names none (the live position).
    /// The guard fails closed past the end so a shrunken history can't index out of range.</summary>
    private QaPair? PastAt(int position)
    {
        // HeadOffset is 1 unless the live answer is History[0]. With 3 entries and the live answer
        // as the head, positions 1 and 2 show History[1] and History[2]. Otherwise positions 1 to
        // 3 show History[0] to History[2].
        var index = position - HeadOffset;
        return position >= 1 && index >= 0 && index < History.Count ? History[index] : null;
    }

    /// <summary>The pager position that shows History[index].</summary>
    private int PositionOf(int index) => _liveIsHead && index == 0 ? 0 : index + HeadOffset;

    /// <summary>The History entry behind the viewed item: the past entry under the cursor, or on the
    /// live position the head when the live answer is the head; otherwise <c>null</c>.</summary>
    private QaPair? ViewedItem => _answerCursor >= 1 ? PastAt(_answerCursor) : _liveIsHead && History.Count > 0 ? History[0] : null;

    /// <summary>The viewed item's answer text (the live stream on the live position).</summary>
    public string DisplayedAnswer => PastAt(_answerCursor)?.Answer ?? ResponseText;

    /// <summary>The answer with its citation markers turned into links into the transcript.</summary>
    public string DisplayedAnswerMarkup => Citations.Linkify(DisplayedAnswer, _store.Segments);

    /// <summary>The live answer with its citation markers as links.</summary>
    public string ResponseMarkup => Citations.Linkify(ResponseText, _store.Segments);

    /// <summary>The viewed item's speaker-cleaned question — or, for a titled pass (which carries
    /// no question of its own), <c>null</c> so its card can show its title in that slot.</summary>
    public string? ViewedQuestion
    {
        get
        {
            var viewed = PastAt(_answerCursor);
            return viewed is null || viewed.Title is not null
                ? null
                : TranscriptDisplay.FixShouting(viewed.Question);
        }
    }

    /// <summary>The viewed item's title when it's a titled pass, else <c>null</c>.</summary>
    public string? ViewedTitle => ViewedItem?.Title;

    /// <summary>The viewed item's own title, else a neutral stand-in: "Earlier answer".</summary>
    public string ViewedHeading => ViewedTitle ?? "Earlier answer";

    /// <summary>The viewed item's moment, formatted ready to paint — "1:42 PM".</summary>
    public string ViewedWhen => ViewedItem?.At?.LocalDateTime.ToString("h:mm tt") ?? string.Empty;

    /// <summary>Whether the answer column shows the viewed item's label header: a past entry, or the
    /// live position sitting on a titled item.</summary>
    public bool ShowsViewedHeader => IsViewingPastAnswer || ViewedTitle is not null;

    /// <summary>True when the cursor is on a past History entry.</summary>
    public bool IsViewingPastAnswer => PastAt(_answerCursor) is not null;

    /// <summary>Whether the refine commands apply: the answer on screen is the live one.</summary>
    public bool ShowRefineActions => !IsViewingPastAnswer && !string.IsNullOrWhiteSpace(ResponseText);

    /// <summary>Whether there's an older item to page to.</summary>
    public bool CanPageOlder => _answerCursor < MaxPosition;
    /// <summary>Whether there's a newer item to page to — toward the live answer.</summary>
    public bool CanPageNewer => _answerCursor > 0;
    /// <summary>Whether the pager should show at all (anything to page to).</summary>
    public bool ShowAnswerPager => CanPageOlder || CanPageNewer;
    /// <summary>Whether the answer column's footer strip shows at all — the pager, the refine chips,
    /// or the close chip.</summary>
    public bool ShowAnswerFooter => ShowAnswerPager || ShowRefineActions || ShowsCloseAnswer;

    /// <summary>Whether the close chip shows: an answer is on screen to dismiss.</summary>
    public bool ShowsCloseAnswer => CanCloseAnswer();

    /// <summary>Pager readout: "3 / 5" on a history entry; "2 saved" on the live answer while it isn't
    /// in history; "" when there's no history at all.</summary>
    public string AnswerPagerLabel
    {
        get
        {
            if (History.Count == 0) { return string.Empty; }
            // The numbering counts from oldest. With 5 entries, History[0] reads "5 / 5" and
            // History[4] reads "1 / 5".
            if (PastAt(_answerCursor) is not null) { return $"{History.Count - (_answerCursor - HeadOffset)} / {History.Count}"; }
            // On the live answer: while it is the head it keeps its numbering; otherwise report the count.
            return _liveIsHead ? $"{History.Count} / {History.Count}" : $"{History.Count} saved";
        }
    }

    /// <summary>Step to an older item.</summary>
    [RelayCommand(CanExecute = nameof(CanPageOlder))]
    private void PageOlder() => SetAnswerCursor(_answerCursor + 1);

    /// <summary>Step to a newer item.</summary>
    [RelayCommand(CanExecute = nameof(CanPageNewer))]
    private void PageNewer() => SetAnswerCursor(_answerCursor - 1);

    private void SetAnswerCursor(int index)
    {
        _answerCursor = Math.Clamp(index, 0, MaxPosition);
        RaiseAnswerViewChanged();
    }

    /// <summary>Restore the live (0) position.</summary>
    public void ResetAnswerView() => SetAnswerCursor(0);

    /// <summary>Dismiss the card: only the screen — history keeps everything.</summary>
    [RelayCommand(CanExecute = nameof(CanCloseAnswer))]
    private void CloseAnswer()
    {
        SetAnswerCursor(0);
        ResponseText = string.Empty;
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// The close chip is hidden while capturing or busy, so a streaming or live answer can't be
    /// dismissed from under the user.
    /// </summary>
    private bool CanCloseAnswer() => !IsBusy && !IsCapturing && !string.IsNullOrEmpty(DisplayedAnswer);

    /// <summary>Re-draft the viewed titled card from the whole capture.</summary>
    [RelayCommand(CanExecute = nameof(CanRegenerate))]
    private Task Regenerate() =>
        ViewedTitle is { } title ? RunWholeTranscriptTemplate(title) : Task.CompletedTask;

    /// <summary>
    /// Enabled only on a titled card; an untitled past answer has no pass to rerun.
    /// </summary>
    private bool CanRegenerate() => !IsBusy && ViewedTitle is not null;

    /// <summary>Raise every property derived from the cursor and history — the single place those
    /// notifications are kept in step.</summary>
    private void RaiseAnswerViewChanged()
    {
        OnPropertyChanged(nameof(DisplayedAnswer));
        OnPropertyChanged(nameof(DisplayedAnswerMarkup));
        RaiseAfterActionsChanged();
        OnPropertyChanged(nameof(ViewedQuestion));
        OnPropertyChanged(nameof(ViewedTitle));
        OnPropertyChanged(nameof(ViewedHeading));
        OnPropertyChanged(nameof(ViewedWhen));
        OnPropertyChanged(nameof(ShowsViewedHeader));
        OnPropertyChanged(nameof(IsViewingPastAnswer));
        OnPropertyChanged(nameof(ShowRefineActions));
        OnPropertyChanged(nameof(CanPageOlder));
        OnPropertyChanged(nameof(CanPageNewer));
        OnPropertyChanged(nameof(ShowAnswerPager));
        OnPropertyChanged(nameof(ShowAnswerFooter));
        OnPropertyChanged(nameof(AnswerPagerLabel));
        OnPropertyChanged(nameof(HasSavedAnswers));
        OnPropertyChanged(nameof(DebriefSaved));
        OnPropertyChanged(nameof(ScorecardSaved));
        OnPropertyChanged(nameof(EvaluateSaved));
        OnPropertyChanged(nameof(ThankYouSaved));
        PageOlderCommand.NotifyCanExecuteChanged();
        PageNewerCommand.NotifyCanExecuteChanged();
        CopyResponseCommand.NotifyCanExecuteChanged();
        CloseAnswerCommand.NotifyCanExecuteChanged();
        RegenerateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Whether there is saved history to page back through.</summary>
    public bool HasSavedAnswers => History.Count > 0;

    /// <summary>The Ask Bar strip shows once anything is there to show: an answer on screen, or
    /// saved history to page through.</summary>
    public bool ShowsAskStrip => !string.IsNullOrEmpty(DisplayedAnswer) || HasSavedAnswers;

    /// <summary>The history to persist, oldest-first. <see cref="History"/> keeps newest-first order,
    /// so this is the reversal that <see cref="LoadHistory"/> undoes.</summary>
    public List<PersistedAnswer> SavedAnswers()
        => History.Reverse().Select(h => new PersistedAnswer(h.Question, h.Answer, h.Title, h.At ?? DateTimeOffset.Now)).ToList();

    /// <summary>Restore saved history (oldest-first in) with the cursor on the live position.</summary>
    public void LoadHistory(IReadOnlyList<PersistedAnswer>? saved)
    {
        // Loaded entries are all past answers, so none of them is the live head.
        _liveIsHead = false;
        _answerCursor = 0;
        History.Clear();
        if (saved is not null)
        {
            // Persisted history is oldest-first and History is newest-first, so entries are read
            // back in reverse.
            for (var i = saved.Count - 1; i >= 0; i--)
            {
                History.Add(new QaPair(saved[i].Question, saved[i].Answer, saved[i].Title, saved[i].At));
            }
        }
        RaiseAnswerViewChanged();
    }

    /// <summary>"Saved 1:42 PM — open it", or null when that pass has never run. An unstamped history
    /// entry omits the clock rather than printing a false one.</summary>
    private string? SavedLabel(string title)
    {
        var pair = History.FirstOrDefault(h => h.Title == title);
        // Finds the newest entry with this title, since History is newest-first.
        return pair is null ? null : "Saved" + (pair.At is { } at ? " " + at.LocalDateTime.ToString("h:mm tt") : string.Empty) + " — open it";
    }

    /// <summary>The badge beside an after-call action: its pass's saved time, or null when it's never run.</summary>
    public string? DebriefSaved => SavedLabel(DebriefTitle);
    public string? ScorecardSaved => SavedLabel(ScorecardTitle);
    public string? EvaluateSaved => SavedLabel(EvaluateTitle);
    public string? ThankYouSaved => SavedLabel(ThankYouTitle);

    /// <summary>Open a pass's saved History entry if it's already there (idle only), so a re-click
    /// shows the card instead of stacking copies; otherwise run it.</summary>
    private Task OpenSavedOrRun(string title)
    {
        // While capturing, the transcript is still growing, so a saved pass would be out of date
        // and it always runs fresh.
        if (!IsCapturing)
        {
            for (var i = 0; i < History.Count; i++)
            {
                if (History[i].Title != title) { continue; }
                // PositionOf maps to 0 when the match is the live head, so the card shows in place
                // instead of as a past entry.
                SetAnswerCursor(PositionOf(i));
                return Task.CompletedTask;
            }
        }
        return RunWholeTranscriptTemplate(title);
    }

    private bool CanAsk() => !IsBusy && SelectedTemplate is not null;

    /// <summary>Send the selected prompt with a context window around the newest utterance.</summary>
    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task Ask()
    {
        var template = SelectedTemplate;
        if (template is null) { return; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, 0, withTimestamps: template.Cites);
        await RunAsync(template, ctx);
    }

    /// <summary>
    /// Ask exactly what's in the prompt box: during a capture it's a live aside over the recent
    /// conversation; otherwise it's a grounded question about the captured session.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSendDirect))]
    private Task SendDirect()
    {
        var prompt = DirectPrompt?.Trim();
        if (string.IsNullOrEmpty(prompt)) { return Task.CompletedTask; }
        // Cleared before the send so a busy or failed run can't fire the same text again.
        DirectPrompt = string.Empty; // one-shot: clear so it doesn't re-fire on next ask
        var live = IsCapturing;
        var template = live ? DirectTemplate : MeetingAskTemplate;
        // Idle asks cap the transcript they send; a live aside uses the template's own window.
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, live ? 0 : IdleAskContextChars, withTimestamps: template.Cites);
        return RunAsync(template, ctx with { Question = prompt });
    }

    private bool CanSendDirect() => !IsBusy && !string.IsNullOrWhiteSpace(DirectPrompt);

    // --- Question queue + auto-answer ---------------------------------------

    /// <summary>Called for each committed utterance. Questions from anyone but the user pile into
    /// <see cref="QuestionQueue"/>; when Auto is on, a short settle debounce then answers the newest.</summary>
    public void OnSegmentCommitted(TranscriptSegment segment)
    {
        var speaker = _registry.FindById(segment.SpeakerId);
        // Utterances from unknown speakers and from the user are never queued or auto-answered.
        if (speaker is null || speaker.IsMe) { return; }
        if (!QuestionDetector.LooksLikeQuestion(segment.Text)) { return; }
        TrackQuestion(segment);
        if (!AutoAnswer) { return; }
        // Restarting the timer makes a run of questions fire once, 800 ms after the last one,
        // against the newest question.
        _autoAnswerTimer.Stop();
        _autoAnswerTimer.Start(); // settle window before auto-firing
    }

    /// <summary>Put the question at the front of the queue (deduplicated), capped at
    /// <see cref="MaxQueuedQuestions"/>.</summary>
    private void TrackQuestion(TranscriptSegment segment)
    {
        // A duplicate segment keeps its existing position and answered flag.
        foreach (var item in QuestionQueue) { if (item.Segment.Id == segment.Id) { return; } }
        QuestionQueue.Insert(0, new QueuedQuestion(segment));
        // Newest first, so trimming from the end drops the oldest question once the queue holds
        // more than 6.
        while (QuestionQueue.Count > MaxQueuedQuestions) { QuestionQueue.RemoveAt(QuestionQueue.Count - 1); }
    }

    private void MarkQueueAnswered(Guid segmentId)
    {
        foreach (var item in QuestionQueue) { if (item.Segment.Id == segmentId) { item.IsAnswered = true; break; } }
    }

    /// <summary>Answer the question a queue item points at.</summary>
    [RelayCommand]
    private Task AnswerQueuedQuestion(QueuedQuestion item)
    {
        if (item is null) { return Task.CompletedTask; }
        var template = SelectedTemplate ?? Templates.FirstOrDefault();
        if (template is null) { return Task.CompletedTask; }
        // Not necessarily the most recent question: the question is this item's own words.
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, 0, false) with { Question = item.Segment.Text };
        // Stories only when prepared notes exist (see StoryMatchDirective).
        return RunAsync(template, ctx, directive: StoryMatchDirective(),
            answersSegmentId: item.Segment.Id);
    }

    /// <summary>Answer the newest question: the Answer chip, Ctrl+Enter, and Auto.</summary>
    [RelayCommand(CanExecute = nameof(CanAskLast))]
    private Task AnswerLastQuestion() => AnswerLast(markAutoAnswered: false);

    /// <summary>Draft an answer to the newest question with the story directive; the auto path marks
    /// the question auto-answered and leaves the viewed card alone.</summary>
    private Task AnswerLast(bool markAutoAnswered)
    {
        var template = SelectedTemplate;
        if (template is null) { return Task.CompletedTask; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers,
            ContextMode.LastQuestionFromOthers, _settings.DefaultContextCount, 0);
        // Only the manual path passes userInitiated, so Auto never moves the pager.
        return RunAsync(template, ctx, StoryMatchDirective(), ctx.QuestionSegmentId,
            markAutoAnswered, !markAutoAnswered);
    }

    /// <summary>The question-answering directive — one place, so the queued ask and the newest-question
    /// ask can't drift apart. Non-null ONLY when prepared notes exist: "if one fits" with no notes is
    /// an instruction pointing at nothing, which small models answer with invented stories.</summary>
    private string? StoryMatchDirective() => string.IsNullOrWhiteSpace(_settings.PreparedNotes)
        ? null
        : "If one of my prepared stories or talking points (in my background context) fits this question, make your FIRST line \"→ Use your …\" naming it, then the talking points. If none fits, skip that line — never force it.";

    /// <summary>Flag a segment as auto-answered.</summary>
    private void MarkAutoAnswered(Guid segmentId)
    {
        var segment = _store.Segments.FirstOrDefault(s => s.Id == segmentId);
        if (segment is not null) { segment.AutoAnswered = true; }
    }

    private bool CanAskLast() => !IsBusy && SelectedTemplate is not null;

    private bool CanRefine() => !IsBusy && _lastRun is not null && !string.IsNullOrWhiteSpace(ResponseText);

    /// <summary>Re-draft the last answer shorter — only its 2–3 strongest points.</summary>
    [RelayCommand(CanExecute = nameof(CanRefine))]
    private Task MakeShorter() => Refine(
        "Redraft your previous answer below into its 2–3 strongest points only — tighter phrasing, same format, nothing new.");

    /// <summary>Re-draft the last answer with more depth — the specifics that make it credible.</summary>
    [RelayCommand(CanExecute = nameof(CanRefine))]
    private Task GoDeeper() => Refine(
        "Redraft your previous answer below with more depth: add the specifics that make it credible — numbers, names, mechanics, a concrete example from my background where one fits. Up to 6 points, same format.");

    /// <summary>Send the previous answer back with a directive, reusing its exact template and context.</summary>
    private Task Refine(string instruction)
    {
        if (_lastRun is not { } run) { return Task.CompletedTask; }
        // The instruction and the previous answer ride as the request's directive.
        var directive = $"{instruction}\n\nYour previous answer:\n{ResponseText.Trim()}";
        return RunAsync(run.Template, run.Ctx, directive);
    }

    /// <summary>Run a titled pass over the whole captured transcript, capped at
    /// <see cref="IdleAskContextChars"/>, and save the answer under the template's name. These
    /// commands take their template BY NAME.</summary>
    private Task RunWholeTranscriptTemplate(string templateName)
    {
        var template = ResolveTemplate(templateName);
        if (template is null) { return Task.CompletedTask; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, ContextMode.WholeTranscript,
            _settings.DefaultContextCount, maxChars: IdleAskContextChars, withTimestamps: template.Cites);
        return RunAsync(template, ctx, title: template.Name);
    }

    /// <summary>The whole-transcript actions run whenever no request is in flight.</summary>
    private bool CanRunAssistantAction() => !IsBusy;

    /// <summary>Summarize the conversation so far.</summary>
    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task SummarizeConversation() => RunWholeTranscriptTemplate("Summarize so far");

    /// <summary>Draft questions to ask them.</summary>
    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task SuggestQuestionsToAsk() => RunWholeTranscriptTemplate("Questions to ask them");

    /// <summary>Draft a closing statement.</summary>
    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task DraftClosingStatement() => RunWholeTranscriptTemplate("Closing statement");

    // Reopen the titled card if it's already in history — a re-run would otherwise stack copies.
    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task Debrief() => OpenSavedOrRun(DebriefTitle);

    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task Scorecard() => OpenSavedOrRun(ScorecardTitle);

    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task HandleCompensation() => RunWholeTranscriptTemplate("Compensation");

    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task EvaluateThem() => OpenSavedOrRun(EvaluateTitle);

    [RelayCommand(CanExecute = nameof(CanRunAssistantAction))]
    private Task DraftThankYouEmail() => OpenSavedOrRun(ThankYouTitle);

    /// <summary>Ask about a specific transcript line, with context.</summary>
    public Task AskForSegment(TranscriptSegment segment)
    {
        var template = SelectedTemplate ?? Templates.FirstOrDefault();
        if (template is null) { return Task.CompletedTask; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, 0, withTimestamps: template.Cites) with { Question = segment.Text };
        return RunAsync(template, ctx);
    }

    /// <summary>Run a named prompt (e.g. "Clean up transcription", "Fact-check it") scoped to this line.</summary>
    public Task RunForSegment(TranscriptSegment segment, string templateName) => RunForTemplate(templateName, segment.Text);

    /// <summary>"Explain that term" against the latest transcript context.</summary>
    public Task ExplainLastTerm() => RunForTemplate("Explain that term", null);

    /// <summary>Clean up one line's transcription in place.</summary>
    public async Task CleanUpSegment(TranscriptSegment segment)
    {
        var template = ResolveTemplate("Clean up transcription");
        if (template is null) { return; }
        // The same line is never cleaned twice at once.
        if (!_cleaningSegments.Add(segment)) { return; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, 0, withTimestamps: false) with { Question = segment.Text };
        StatusReporter?.Invoke("Cleaning up transcription…");
        var token = _sessionCts.Token;
        string cleaned;
        try
        {
            // Run off the UI thread. CollectAsync uses ConfigureAwait(false), so the code after
            // this await must not assume it resumes on the UI thread.
            cleaned = await Task.Run(() => CollectAsync(template, ctx, token));
        }
        catch (OperationCanceledException)
        {
            StatusReporter?.Invoke(string.Empty);
            return;
        }
        catch (Exception ex)
        {
            Notifier?.Invoke("Clean-up failed: " + ex.Message, ToastKind.Error);
            return;
        }
        finally
        {
            _cleaningSegments.Remove(segment);
        }
        // _sessionCts is replaced on a session switch, so this token belongs to the session the
        // clean-up began in. A stale result is therefore never written into a different recording.
        if (token.IsCancellationRequested || !_store.Segments.Contains(segment))
        {
            StatusReporter?.Invoke(string.Empty);
            return; // session switched, or the line was removed, while the LLM was thinking
        }
        cleaned = cleaned.Trim();
        // The model may wrap the line in quotes; only one matching outer pair is stripped. A
        // single '"' is left unchanged.
        if (cleaned.Length >= 2 && cleaned.StartsWith('"') && cleaned.EndsWith('"'))
        {
            cleaned = cleaned[1..^1].Trim();
        }
        if (!string.IsNullOrWhiteSpace(cleaned))
        {
            segment.Text = cleaned;
            Notifier?.Invoke("Cleaned up the line.", ToastKind.Success);
        }
        else
        {
            Notifier?.Invoke("Clean-up returned nothing; the line is unchanged.", ToastKind.Info);
        }
    }

    private async Task<string> CollectAsync(PromptTemplate template, ContextResult ctx,
        CancellationToken ct = default)
    {
        var service = _llmFactory();
        var sb = new StringBuilder();
        await foreach (var chunk in service.StreamAnswerAsync(Request(template, ctx, _settings.ConversationContext), ct).ConfigureAwait(false))
        {
            sb.Append(chunk);
        }
        return sb.ToString();
    }

    /// <summary>One place a context result + template becomes a provider request.
    /// <paramref name="extraContext"/> is the background material; <paramref name="directive"/> is
    /// the extra instruction the refine commands add.</summary>
    private LlmRequest Request(PromptTemplate template, ContextResult ctx, string extraContext, string? directive = null)
        => new LlmRequest(template, ctx.Transcript)
        {
            Question = ctx.Question,
            ExtraContext = extraContext,
            Directive = directive,
            LowEffort = _settings.LlmLowEffort,
        };

    /// <summary>Run a named prompt over its default context window, optionally with a different question.</summary>
    private Task RunForTemplate(string templateName, string? questionOverride)
    {
        var template = ResolveTemplate(templateName);
        if (template is null) { return Task.CompletedTask; }
        var ctx = ContextBuilder.Build(_store.Segments, _registry.Speakers, template.DefaultContext,
            _settings.DefaultContextCount, maxChars: 0, withTimestamps: template.Cites);
        if (questionOverride is not null) { ctx = ctx with { Question = questionOverride }; }
        return RunAsync(template, ctx);
    }

    /// <summary>Find a prompt template by name: the current list, else the bundled catalogue (so a
    /// user who deleted a prompt can still use a per-line action), else the current selection.</summary>
    private PromptTemplate? ResolveTemplate(string name)
        => Templates.FirstOrDefault(t => t.Name == name)
           ?? DefaultPrompts.All.FirstOrDefault(t => t.Name == name)
           ?? SelectedTemplate
           ?? Templates.FirstOrDefault();

    /// <summary>Stream an answer and record it into history.
    /// <paramref name="answersSegmentId"/> names the question line being answered, so its queue item
    /// is marked answered (and, with <paramref name="markAutoAnswered"/>, the line auto-answered).
    /// <paramref name="userInitiated"/> drops the pager to the live (0) position; auto-answers leave
    /// the viewed card alone. <paramref name="title"/> makes this a titled card, saved without a
    /// question.</summary>
    /// <returns>The finished answer — or <c>string.Empty</c> when the pass drew nothing: an error,
    /// a cancel, or a failed config.</returns>
    private async Task<string> RunAsync(PromptTemplate template, ContextResult ctx, string? directive = null,
        Guid? answersSegmentId = null, bool markAutoAnswered = false, bool userInitiated = true, string? title = null)
    {
        // Cancelling here is what lets a new send pre-empt a running one. The older run sees its
        // token cancelled and drops its partial text without saving it.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;

        var sb = new StringBuilder();
        try
        {
            // A new send cancels the in-flight request; only the newest run clears IsBusy.
            IsBusy = true;
            ResponseText = string.Empty;
            LastPromptText = string.Empty;
            StatusMessage = string.Empty;
            // Auto-answers pass false so a card the user is reading is not yanked back to the live
            // answer.
            if (userInitiated) { SetAnswerCursor(0); }
            // Built before anything streams: a bad endpoint or a missing API key fails
            // here and the message stands.
            ILlmService service;
            try { service = _llmFactory(); }
            catch (Exception ex) { StatusMessage = ex.Message; return string.Empty; }
            var request = Request(template, ctx, Background(), directive);
            LastPromptText = ComposePrompt(request);
            // Recorded before streaming, so the refine commands reuse this exact template and
            // context even if the run later fails.
            _lastRun = (template, ctx);

            var sw = Stopwatch.StartNew();
            var lastPushMs = 0L;
            long ttftMs = -1;

            await foreach (var chunk in service.StreamAnswerAsync(request, token))
            {
                // Some providers may keep yielding after cancellation, so the token is checked
                // again here to stop appending to a superseded answer.
                if (token.IsCancellationRequested) { break; }
                // Time to first token is measured from the start of the stream, so it includes the
                // provider's connection and queueing time.
                if (ttftMs < 0) { ttftMs = sw.ElapsedMilliseconds; }
                sb.Append(chunk);
                // Push to the UI at most every 120 ms; the full text is committed after the loop.
                if (sw.ElapsedMilliseconds - lastPushMs >= 120)
                {
                    ResponseText = sb.ToString();
                    lastPushMs = sw.ElapsedMilliseconds;
                }
            }

            sw.Stop();
            // A cancelled run leaves ResponseText as its last throttled push and adds nothing to
            // History. Its return value is also empty.
            if (!token.IsCancellationRequested)
            {
                ResponseText = sb.ToString();
                if (sb.Length > 0)
                {
                    // Set before the insert so the History change handler sees the live answer as
                    // the head and does not count it as an extra past position.
                    _liveIsHead = true;
                    // Titled passes are saved with an empty question so their card shows the title
                    // in the question slot instead.
                    History.Insert(0, new QaPair(title is not null ? string.Empty : ctx.Question, sb.ToString(), title, DateTimeOffset.Now));
                    // History is capped at 100 entries, dropping the oldest from the end; the
                    // History change handler then pulls the cursor back into range.
                    while (History.Count > 100) { History.RemoveAt(History.Count - 1); }
                    UpdateModelStats(ttftMs, sw.ElapsedMilliseconds, sb.Length);
                    if (answersSegmentId is { } answered)
                    {
                        MarkQueueAnswered(answered);
                        if (markAutoAnswered) { MarkAutoAnswered(answered); }
                    }
                }
                else
                {
                    StatusMessage = "The model returned no text (refused or filtered) — try rephrasing.";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Benign: the in-flight request was cancelled (Clear / session switch / a new send).
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            // Only the run that still owns _cts clears IsBusy; an older run cancelled by a newer
            // send finishes here too and must not unlock the panel mid-stream.
            if (ReferenceEquals(_cts, cts))
            {
                IsBusy = false;
                _cts = null;
            }
            cts.Dispose();
        }
        // The full text on a clean finish, nothing when the run was cancelled.
        return token.IsCancellationRequested ? string.Empty : sb.ToString();
    }

    private void UpdateModelStats(long ttftMs, long totalMs, int outChars)
    {
        // No chunk arrived, so the first-token time falls back to the total and the rate uses the
        // 1 ms floor below.
        if (ttftMs < 0) { ttftMs = totalMs; }
        // This is a rough estimate of about 4 characters per token. For example, 2,000 characters
        // over 4 s of generation gives 500 tokens and about 125 tok/s. It is floored at 1 token.
        var outTokens = Math.Max(1, (int)Math.Round(outChars / 4.0));
        // The 0.001 s floor keeps an all-at-once reply from dividing by zero.
        var genSec = Math.Max(0.001, (totalMs - ttftMs) / 1000.0);
        var toksPerSec = outTokens / genSec;
        ModelStats = $"⏱ {ProviderName}  ·  first token {ttftMs:N0} ms  ·  ~{toksPerSec:N0} tok/s  ·  {totalMs / 1000.0:F1} s total";
    }

    private string Background()
    {
        var sb = new StringBuilder();
        // Conversation focus first, then one labelled section per source.
        if (!string.IsNullOrWhiteSpace(_settings.ConversationContext)) { sb.Append(_settings.ConversationContext.Trim()); }
        AppendSection(sb, "My résumé / background", _settings.Resume);
        AppendSection(sb, "The role / job description", _settings.JobDescription);
        AppendSection(sb, "My prepared stories & talking points", _settings.PreparedNotes);
        return sb.ToString();
    }

    internal static void AppendSection(StringBuilder sb, string title, string content)
    {
        if (string.IsNullOrWhiteSpace(content)) { return; }
        if (sb.Length > 0) { sb.Append("\n\n"); }
        sb.Append("## ").Append(title).Append('\n').Append(content.Trim());
    }

    /// <summary>Render a request exactly as sent — the prompt viewer shows this.</summary>
    private static string ComposePrompt(LlmRequest request)
    {
        var system = LlmPrompt.BuildSystem(request.Template, request.ExtraContext);
        var user = LlmPrompt.BuildUser(request);
        return $"── SYSTEM ──\n{system}\n\n── USER ──\n{user}";
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Hard per-session cleanup when the user switches recordings: cancel the in-flight LLM request
    /// and any clean-ups, stop the auto-answer debounce, and clear the per-session displayed response,
    /// prompt view and question queue.
    /// </summary>
    public void OnSessionSwitching()
    {
        _autoAnswerTimer.Stop();
        _cts?.Cancel();
        // Cancel and replace rather than reuse, because a cancelled CancellationTokenSource can't
        // be reset. Clean-ups already running keep the old cancelled token.
        _sessionCts.Cancel();
        _sessionCts.Dispose();
        _sessionCts = new CancellationTokenSource();

        ResponseText = string.Empty;
        LastPromptText = string.Empty;
        StatusMessage = string.Empty;
        ModelStats = string.Empty;
        QuestionQueue.Clear();
        _lastRun = null;
        ResetAnswerView();
    }

    [RelayCommand(CanExecute = nameof(CanCopyResponse))]
    private async Task CopyResponse()
    {
        var response = DisplayedAnswer;
        if (string.IsNullOrEmpty(response)) { return; }
        // Copies the answer with its Markdown intact; returns null on success, or the error.
        var failure = await _clipboard.TrySetMarkdownAsync(response);
        if (failure is not null) { StatusMessage = "Couldn't copy — clipboard is in use (" + failure + ")"; }
        else { Notifier?.Invoke("Answer copied — pastes with its formatting.", ToastKind.Success); }
    }

    private bool CanCopyResponse() => !string.IsNullOrWhiteSpace(DisplayedAnswer);

    [RelayCommand(CanExecute = nameof(CanShowPrompt))]
    private void ShowPrompt() => PromptViewer?.Invoke(LastPromptText);

    private bool CanShowPrompt() => !string.IsNullOrEmpty(LastPromptText);

    /// <summary>Open the exact prompt that produced the last answer.</summary>
    public Action<string>? PromptViewer { get; set; }

    partial void OnResponseTextChanged(string value)
    {
        // A new stream or a cleared answer no longer matches History[0]. The old head becomes an
        // ordinary past entry, and every past position moves one step further from live. For
        // example, cursor 2 must become 3 to keep showing the same entry.
        if (_liveIsHead)
        {
            // The live answer no longer matches History[0]: it becomes a past entry one step back.
            _liveIsHead = false;
            // Cursor 0 stays on the live stream. Cursors of 1 or more are shifted so they keep
            // naming the same History entry now that HeadOffset has grown from 0 to 1.
            if (_answerCursor >= 1) { _answerCursor++; }
            RaiseAnswerViewChanged();
        }
        else if (_answerCursor == 0)
        {
            OnPropertyChanged(nameof(DisplayedAnswer));
            OnPropertyChanged(nameof(DisplayedAnswerMarkup));
            RaiseAfterActionsChanged();
            CopyResponseCommand.NotifyCanExecuteChanged();
            CloseAnswerCommand.NotifyCanExecuteChanged();
        }
        OnPropertyChanged(nameof(ResponseMarkup));
        OnPropertyChanged(nameof(ShowRefineActions));
        OnPropertyChanged(nameof(ShowAnswerFooter));
    }

    partial void OnConversationContextChanged(string value)
    {
        _settings.ConversationContext = value ?? string.Empty;
        _contextSaveTimer.Stop();
        _contextSaveTimer.Start(); // debounce the save while typing
    }

    partial void OnAutoAnswerChanged(bool value)
    {
        _settings.AutoAnswer = value;
        // Saved at once, unlike the context field, because a toggle is a single change with no
        // typing to debounce.
        try { SettingsStore.Save(_settings); }
        catch { /* next save will retry */ }
    }

    partial void OnIsCapturingChanged(bool value)
    {
        RaiseAfterActionsChanged();
        InvalidateDelivery();
        CloseAnswerCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasTranscriptChanged(bool value) => RaiseAfterActionsChanged();

    partial void OnIsBusyChanged(bool value) => RaiseAfterActionsChanged();
}
