namespace Solvitro.Core.Models;

/// <summary>
/// What the identification service decided about one segment, surfaced to the
/// "why did this get that speaker?" panel so the rule is inspectable rather
/// than reverse-engineered from the result.
/// </summary>
public sealed record SpeakerAssignmentInfo(
    double DurationSeconds,
    double BestSimilarity,
    bool CreatedNew,
    string SpeakerName,
    int SpeakerCount);
