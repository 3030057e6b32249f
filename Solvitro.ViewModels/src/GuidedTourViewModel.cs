using System.Diagnostics.CodeAnalysis;
using Solvitro.ViewModels.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

/// <summary>
/// A calm, sequential tour that walks a first-time user through the product's core loop using the real
/// features — train your voice, watch it get labelled, hear a voice come through as the other side, get
/// assistance — without faking any of it. Each step waits for something true to happen, and says plainly
/// when something doesn't, instead of advancing on hope.
/// </summary>
public sealed partial class GuidedTourViewModel : ObservableObject
{
    /// <summary>What the assistive voice reads aloud — a natural call opener, not a test phrase.</summary>
    public const string OtherVoiceLine = "Hi, thanks for making the time today. To start, could you tell me about a project you're proud of, and what your part in it was?";

    /// <summary>Read aloud to train the voice until the countdown ends.</summary>
    public const string TrainingScript = "I'm setting up Solvitro so it can tell my voice apart from everyone else's. I'll speak the way I normally would in a meeting, at my usual volume, until the countdown finishes.";

    /// <summary>How often the tour re-checks whether its step has been completed — slow enough to be free, fast enough to feel responsive.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>How long after the tour's own voice finishes we keep listening for it to be labelled.</summary>
    public static readonly TimeSpan HearingWindow = TimeSpan.FromSeconds(8);

    /// <summary>After this long with nothing heard, the tour offers the obvious checks rather than assuming.</summary>
    public static readonly TimeSpan SilenceHint = TimeSpan.FromSeconds(25);

    private readonly IGuidedTourHost _host;
    private readonly IUiTimer _poll;

    private DateTimeOffset _stepStarted;
    private DateTimeOffset? _spokeAt;
    private bool _trainingStarted;
    private bool _askedAssistant;
    private DateTimeOffset _askedAt;
    private bool _speechUnavailable;
    private bool _offerDeviceAudio;

    public GuidedTourViewModel(IGuidedTourHost host, IUiTimerFactory timers)
    {
        _host = host;
        // The timer is created stopped; it runs only between Start and Finish.
        _poll = timers.Create(PollInterval);
        _poll.Tick += Poll;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive), nameof(StepNumber), nameof(IsDone))] private TourStep _step = TourStep.NotStarted;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _body = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem))] private string _problem = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSuccess))] private string _success = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrimaryCommand))] private string _primaryLabel = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PrimaryCommand))] private bool _canPrimary;
    [ObservableProperty] private bool _canContinue;

    public bool IsActive => Step != TourStep.NotStarted;
    public bool IsDone => Step == TourStep.Done;
    public bool HasProblem => Problem.Length > 0;
    public bool HasSuccess => Success.Length > 0;

    /// <summary>1–<see cref="StepCount"/> for overlay progress, or 0 when the tour is not running.</summary>
    public const int StepCount = 4;

    public int StepNumber => Step switch
    {
        TourStep.TrainVoice => 1,
        TourStep.SayHello => 2,
        TourStep.PlayOther => 3,
        TourStep.TryAssistant => 4,
        _ => 0,
    };

    [RelayCommand]
    private void Start()
    {
        // Starting again while running would restart at step one and leave the existing practice
        // session open.
        if (IsActive)
        {
            return;
        }

        // Flags of an earlier run would otherwise carry into this one's steps.
        _trainingStarted = _askedAssistant = _offerDeviceAudio = false;
        Enter(TourStep.TrainVoice);
        _poll.Start();
    }

    /// <summary>The single primary action of the current step — training, starting, playing or retrying.</summary>
    [RelayCommand(CanExecute = nameof(CanPrimary))]
    private async Task PrimaryAsync()
    {
        switch (Step)
        {
            case TourStep.TrainVoice:
                // Poll reads this flag to tell a finished training run from a step where training
                // was never begun.
                _trainingStarted = true;
                Problem = string.Empty;
                CanPrimary = false;
                _host.StartVoiceTraining();
                break;

            case TourStep.PlayOther:
                // The switch is made once, only when the previous attempt offered it, and before
                // playing so the retry captures through device audio.
                if (_offerDeviceAudio)
                {
                    _offerDeviceAudio = false;
                    _host.SwitchPracticeToDeviceAudio();
                }

                await PlayOtherVoiceAsync();
                break;

            case TourStep.TryAssistant:
                // Without an assistant the primary action only opens settings and leaves the step
                // waiting.
                if (!_host.HasAssistant)
                {
                    _host.OpenAssistantSettings();
                    break;
                }

                _askedAssistant = true;
                _askedAt = _host.Now;
                Problem = string.Empty;
                CanPrimary = false;
                _host.AnswerLastQuestion();
                break;

            // The primary action on the last step discards the session; KeepSession keeps it.
            case TourStep.Done:
                Finish(keep: false);
                break;
        }
    }

    /// <summary>
    /// Moves on early when a step can't be completed as asked — too noisy to hear, a voice Solvitro can't
    /// separate yet — without lying that it was done.
    /// </summary>
    [RelayCommand]
    private void Next()
    {
        switch (Step)
        {
            case TourStep.TrainVoice:
                Enter(TourStep.SayHello);
                break;
            case TourStep.SayHello:
                Enter(TourStep.PlayOther);
                break;
            case TourStep.PlayOther:
                Enter(TourStep.TryAssistant);
                break;
            case TourStep.TryAssistant:
                Enter(TourStep.Done);
                break;
        }
    }

    [RelayCommand]
    private void KeepSession() => Finish(keep: true);

    [RelayCommand]
    private void End() => Finish(keep: false);

    private void Finish(bool keep)
    {
        if (!IsActive)
        {
            return;
        }

        _poll.Stop();
        // A practice session is started on entering SayHello, so only steps from there on have one
        // to finish; the comparison relies on the enum's declared order.
        var practised = Step >= TourStep.SayHello;
        // Resetting the step before the host calls makes IsActive false, so a re-entrant Finish
        // returns early.
        Step = TourStep.NotStarted;

        if (practised)
        {
            _host.FinishPracticeSession(keep);
        }

        _host.MarkTourDone();
    }

    private void Enter(TourStep step)
    {
        Step = step;
        // Each step judges transcript lines only from this moment, so earlier lines never complete
        // it.
        _stepStarted = _host.Now;
        _spokeAt = null;
        Problem = string.Empty;
        Success = string.Empty;
        CanContinue = false;

        switch (step)
        {
            case TourStep.TrainVoice:
                Title = "Train your voice";
                // With an existing profile the step succeeds at once and offers no action, leaving
                // only Next.
                if (_host.HasVoiceProfile)
                {
                    Body = "Your voice is already trained — Solvitro knows which lines are yours.";
                    Succeed("Voice trained");
                    PrimaryLabel = string.Empty;
                    CanPrimary = false;
                }
                else
                {
                    Body = "Read this aloud at your normal volume until the countdown ends:\n“" + TrainingScript + "”";
                    PrimaryLabel = "Start training";
                    CanPrimary = true;
                }
                break;

            case TourStep.SayHello:
                Title = "Say hello";
                Body = "Recording has started. Say a sentence or two — anything — and watch it land in the transcript labelled You.";
                PrimaryLabel = string.Empty;
                CanPrimary = false;
                // Recording always starts as a practice session, so the tour is safe to leave through any
                // door — quitting, recording again — and never touches the room about to listen.
                _host.StartPracticeSession();
                break;

            case TourStep.PlayOther:
                Title = "Hear the other side";
                Body = "Now a voice from your speakers, like the other side of a call. Take headphones off for this one — Solvitro hears a call through the room, the way it would in a real meeting.";
                PrimaryLabel = "Play the voice";
                CanPrimary = true;
                break;

            case TourStep.TryAssistant:
                Title = "Get help answering";
                if (_host.HasAssistant)
                {
                    Body = "The voice asked you a question. Ask the assistant for talking points (Ctrl+Enter does the same in a real interview).";
                    PrimaryLabel = "Answer it";
                }
                else
                {
                    Body = "The assistant needs an API key — or a local model with Ollama or LM Studio, where nothing leaves this PC. Set one up now, or skip this step.";
                    PrimaryLabel = "Open assistant settings";
                }
                CanPrimary = true;
                break;

            case TourStep.Done:
                Title = "That's the idea";
                Body = "Your voice, the other side, and help when you need it. This practice session can go — or keep it to look back at.";
                PrimaryLabel = "Discard and finish";
                CanPrimary = true;
                break;
        }
    }

    private async Task PlayOtherVoiceAsync()
    {
        Problem = string.Empty;
        Success = string.Empty;
        CanPrimary = false;
        PrimaryLabel = "Playing…";
        // Restarting the step clock here means lines from a previous attempt or from the user's
        // own talking before the play no longer count.
        _stepStarted = _host.Now;

        var spoken = await _host.SpeakAsync(OtherVoiceLine);

        // The host may have finished or ended the tour while the voice played, so a late result
        // must not overwrite another step's state.
        if (Step != TourStep.PlayOther)
        {
            return;
        }

        // Reset on every play so the hearing window counts from the end of this playback, not an
        // earlier attempt.
        _spokeAt = _host.Now;
        _speechUnavailable = !spoken;
        if (!spoken)
        {
            Problem = "This PC has no text-to-speech voice. Play any video with someone talking instead, and watch it get labelled as the other side.";
            _spokeAt = null;
            PrimaryLabel = "Try the voice again";
            CanPrimary = true;
        }
        else
        {
            PrimaryLabel = "Listening…";
        }
    }

    /// <summary>Called twice a second while the tour is running; judges whether the current step is done.</summary>
    public void Poll()
    {
        switch (Step)
        {
            case TourStep.TrainVoice:
                // Once the step has succeeded, further polls must not overwrite its body or
                // message.
                if (CanContinue)
                {
                    return;
                }

                if (_host.IsTrainingVoice)
                {
                    Body = _host.VoiceTrainingStatus + "\n“" + TrainingScript + "”";
                    return;
                }

                if (_host.HasVoiceProfile && _trainingStarted)
                {
                    Body = "Trained. From now on your lines are marked as you.";
                    Succeed("Voice trained");
                    return;
                }

                // Training has stopped without a profile.
                if (_trainingStarted)
                {
                    // Training just ended without a profile: say so and let them try again, rather than
                    // leaving them stranded on a dialog that no longer exists.
                    _trainingStarted = false;
                    Problem = string.IsNullOrWhiteSpace(_host.VoiceTrainingStatus)
                        ? "Training didn't finish. Try again, a little closer to the microphone."
                        : _host.VoiceTrainingStatus!;
                    PrimaryLabel = "Try again";
                    CanPrimary = true;
                }

                break;

            case TourStep.SayHello:
                if (CanContinue)
                {
                    return;
                }

                var lines = _host.LinesSince(_stepStarted);
                if (lines.Any(l => l.IsMe))
                {
                    Problem = string.Empty;
                    Succeed("Labelled You");
                    return;
                }

                // Six seconds after the first line arrived with none labelled as the user, the
                // tour stops waiting and offers a way on; for example, a line starting at 10:00:00
                // is judged at the first poll after 10:00:06.
                if (lines.Count > 0 && _host.Now - lines[0].Start > TimeSpan.FromSeconds(6))
                {
                    Problem = _host.HasVoiceProfile
                        ? "That landed under the other side, not you. If it keeps happening, retrain your voice from the audio menu at your normal speaking volume."
                        : "Without voice training Solvitro can't tell which voice is yours — go back a step to train it, or carry on.";
                    CanContinue = true;
                    return;
                }

                if (lines.Count == 0 && _host.Now - _stepStarted > SilenceHint)
                {
                    Problem = "Not hearing anything yet — check the microphone and its level in the audio menu at the top.";
                }

                break;

            case TourStep.PlayOther:
                // Before the voice has played there is nothing to judge, unless speech was
                // unavailable and the user may play a video instead; then any heard line still
                // counts.
                if (CanContinue || _spokeAt is null && !_speechUnavailable)
                {
                    return;
                }

                var heard = _host.LinesSince(_stepStarted);
                if (heard.Any(l => !l.IsMe))
                {
                    Problem = string.Empty;
                    PrimaryLabel = string.Empty;
                    CanPrimary = false;
                    Succeed("Labelled as the other side");
                    return;
                }

                // The window is measured from the end of playback, so with an eight second window
                // a voice that ends at 10:00:00 is given until about 10:00:08 to show up.
                if (_spokeAt is { } at && _host.Now - at > HearingWindow)
                {
                    // Played the voice and heard nothing, or heard it as the wrong voice: say what is
                    // actually wrong and leave a way out, instead of sitting waiting on a step that cannot
                    // succeed in this configuration.
                    _spokeAt = null;
                    CanPrimary = true;
                    // Lines arrived but none as the other side, so all of them were labelled as
                    // the user.
                    if (heard.Count > 0)
                    {
                        Problem = "It heard that voice as you. Your voice training may have picked up the room — retrain it from the audio menu at your normal volume, then play the voice again.";
                        PrimaryLabel = "Play it again";
                    }
                    else if (!_host.PracticeUsesDeviceAudio)
                    {
                        // On speakers the test voice often never reaches the microphone at all: laptops
                        // cancel what their own speakers play, so practice should capture device audio.
                        _offerDeviceAudio = true;
                        Problem = "Nothing came through. Many laptops cancel their own speakers' sound (echo cancellation), so a voice played by this PC can't reach its microphone — a call on another device would. Hear it through device audio instead, which is how Solvitro hears a call running on this PC.";
                        PrimaryLabel = "Use device audio and play again";
                    }
                    else
                    {
                        Problem = "It didn't hear the voice. Check that sound is playing from this PC, then play it again.";
                        PrimaryLabel = "Play it again";
                    }
                }

                break;

            case TourStep.TryAssistant:
                if (!_askedAssistant || CanContinue || _host.IsAssistantBusy)
                {
                    return;
                }

                // An empty answer inside two seconds of asking may only mean the request has not
                // started yet, so the tour waits rather than reporting failure.
                if (string.IsNullOrWhiteSpace(_host.AssistantAnswer) && _host.Now - _askedAt < TimeSpan.FromSeconds(2))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_host.AssistantAnswer))
                {
                    Problem = string.Empty;
                    PrimaryLabel = string.Empty;
                    CanPrimary = false;
                    Succeed("Answer drafted");
                }
                else
                {
                    // Clearing the request flag stops later polls from repeating the failure
                    // message until the user asks again.
                    _askedAssistant = false;
                    Problem = "The assistant didn't answer — the message in the corner says why. Fix it in Settings, or skip this step.";
                    PrimaryLabel = "Try again";
                    CanPrimary = true;
                }

                break;
        }
    }

    /// <summary>
    /// Success always unlocks Next; problems alone unlock it only where Poll sets CanContinue.
    /// </summary>
    private void Succeed(string message)
    {
        Success = message;
        CanContinue = true;
    }
}
