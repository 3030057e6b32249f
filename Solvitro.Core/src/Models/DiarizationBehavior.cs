namespace Solvitro.Core.Models;

/// <summary>
/// What the speaker attribution layer is asked to do: tell every voice apart, tell the user apart
/// from everyone else, or treat the audio as one speaker.
/// </summary>
public enum DiarizationBehavior
{
    Full,
    MeVsOthers,
    /// <summary>
    /// All audio is attributed to one speaker with no attribution attempted.
    /// </summary>
    SingleSpeaker,
}
