using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solvitro.Core.Models;

public partial class TranscriptSegment : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Null means the segment has never been attributed; the speaker labels render that as
    /// "Unknown".
    /// </summary>
    [ObservableProperty]
    private string? _speakerId;

    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _startTime;

    [ObservableProperty]
    private DateTimeOffset _endTime;

    /// <summary>
    /// True when the user has settled this segment's speaker — naming the person,
    /// or merging them with one already named — and identification must not
    /// reassign it. Distinct from the speaker LOCK (<c>Locked</c> on
    /// <see cref="SpeakerProfile"/>), which protects a voice from accumulating
    /// evidence of its own accord.
    /// </summary>
    [ObservableProperty]
    private bool _speakerResolved;

    [ObservableProperty]
    private bool _autoAnswered;

    /// <summary>
    /// Excluded from JSON, so embeddings live only in memory and are gone after a reload.
    /// </summary>
    [JsonIgnore]
    public float[]? Embedding { get; set; }

    /// <summary>
    /// Negative when EndTime precedes StartTime; nothing here orders the two.
    /// </summary>
    public double DurationSeconds => (EndTime - StartTime).TotalSeconds;
}
