using System.Text.Json.Serialization;

namespace Solvitro.Core.Audio;

/// <summary>
/// One WAV file captured in this session: its file name inside the session's audio folder, the
/// wall-clock instant its first sample was captured, and its length in seconds.
/// </summary>
public sealed record AudioClip(string File, DateTimeOffset StartedAt, double Seconds)
{
    /// <summary>
    /// Derived rather than stored, so it is left out of JSON and always agrees with StartedAt and
    /// Seconds; a clip at 10:00:00 lasting 90.5 seconds ends at 10:01:30.5.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset EndsAt => StartedAt + TimeSpan.FromSeconds(Seconds);

    /// <summary>True when the clip shares any time with the span from <paramref name="start"/> to
    /// <paramref name="end"/>; spans that only touch at an end point do not overlap.</summary>
    public bool Overlaps(DateTimeOffset start, DateTimeOffset end) => start < EndsAt && end > StartedAt;
}
