using System;

namespace Solvitro.Core.Speech;

/// <summary>
/// One finished delivery clip the host kept: what came back from the microphone,
/// reduced to the fields its consumers read. Deliberately not a
/// <see cref="DeliveryTurn"/>, so the whole turn record does not travel with it.
/// </summary>
/// <param name="FirstSegmentId">The first segment the clip consumed.</param>
/// <param name="Start">The clip's audio start.</param>
/// <param name="End">The clip's audio end.</param>
/// <param name="Words">Word-token count of the clip.</param>
/// <param name="Prompt">The delivery opening line the clip answered.</param>
public sealed record DeliveryAnswer(Guid FirstSegmentId, DateTimeOffset Start, DateTimeOffset End, int Words, string Prompt)
{
    /// <summary>End-start.</summary>
    public TimeSpan Duration => End - Start;
}
