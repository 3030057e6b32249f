namespace Solvitro.Core.Models;

/// <summary>How transcript speakers are labelled on screen.</summary>
public enum SpeakerLabelStyle
{
    Named,
    /// <summary>
    /// Shows only the user apart from everyone else.
    /// </summary>
    MeVsOthers,
    None,
}

/// <summary>
/// The interaction modes the app offers over one capture path.
/// </summary>
public enum AppMode
{
    /// <summary>
    /// Values are explicit so stored numbers keep their meaning if members are reordered.
    /// </summary>
    Interview = 0,
    MeetingNotes = 1,
    Lecture = 2,
    Dictation = 3
}
