namespace Solvitro.ViewModels;

/// <summary>Recorded audio behind a transcript, played back by time range.</summary>
public interface ITranscriptAudio
{
    /// <summary>
    /// Check this before PlayAsync; a range outside the recording has no audio to play.
    /// </summary>
    bool Covers(DateTimeOffset start, DateTimeOffset end);
    Task<bool> PlayAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken ct);
}
