namespace Solvitro.ViewModels;

/// <summary>One step of the guided first run.</summary>
public enum TourStep
{
    /// <summary>
    /// The order of members follows the order the tour walks through.
    /// </summary>
    NotStarted,
    /// <summary>Train the voice now, or come back for it from the learn screen.</summary>
    TrainVoice,
    /// <summary>Start a practice session and say a sentence out loud.</summary>
    SayHello,
    /// <summary>Switch the source to play audio the way a lecture or a game would.</summary>
    PlayOther,
    /// <summary>Ask the assistant about what was just said.</summary>
    TryAssistant,
    Done,
}

/// <summary>The kind of a toast message.</summary>
public enum ToastKind
{
    /// <summary>
    /// The kind sets how the toast looks, from plain notice up to failure.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
}
