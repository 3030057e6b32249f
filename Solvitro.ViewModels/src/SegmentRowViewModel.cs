using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvitro.Core.Llm;
using Solvitro.Core.Models;
using Solvitro.Core.Speech;

namespace Solvitro.ViewModels;

/// <summary>
/// One transcript card: a speaker's segment and the continuations <see cref="TranscriptViewModel"/>
/// folds into it. A long card is capped until expanded.
/// </summary>
public sealed partial class SegmentRowViewModel : ObservableObject, IDisposable
{
    /// <summary>Past this many characters the card is capped until the reader expands it.</summary>
    private const int CapChars = 2 * TranscriptDisplay.ParagraphTargetChars;

    private readonly SpeakerRegistry _registry;
    private readonly List<TranscriptSegment> _segments = new();
    private readonly SpeakerProfile? _speaker;

    public SegmentRowViewModel(TranscriptSegment segment, SpeakerRegistry registry, SpeakerLabelStyle labelStyle, TranscriptViewModel owner)
    {
        Segment = segment;
        Owner = owner;
        _registry = registry;
        _labelStyle = labelStyle;
        _speaker = registry.FindById(segment.SpeakerId);
        if (_speaker is not null) _speaker.PropertyChanged += OnSpeakerChanged;
        Fold(segment);
    }

    /// <summary>The owner's commands take this row as their parameter.</summary>
    public TranscriptViewModel Owner { get; }

    /// <summary>The card's first segment; its speaker and start time stand for the card.</summary>
    public TranscriptSegment Segment { get; }

    public TranscriptSegment LastSegment => _segments[^1];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReplayAvailable))] private bool _hasAudio;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _isLatest;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private bool _isHighlighted;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCapped))] private bool _isExpanded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpeakerName), nameof(HasSpeaker))] private SpeakerLabelStyle _labelStyle;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpeakerName), nameof(HasSpeaker))] private string _othersLabel = "Other";

    /// <summary>The folded segments' text, as spoken.</summary>
    public string Text => string.Join(" ", _segments.Select(s => s.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>The text as readable paragraphs, shouting repaired.</summary>
    public IEnumerable<string> Segments => TranscriptDisplay.ToParagraphs(TranscriptDisplay.FixShouting(Text));

    public bool HasFullContent => Text.Length > CapChars;
    public bool IsCapped => HasFullContent && !IsExpanded;

    /// <summary>A backchannel or fragment: shown without its speaker header.</summary>
    public bool IsMinor => TranscriptDisplay.IsMinorFragment(Text);

    public string? SpeakerId => Segment.SpeakerId;
    public int SpeakerIndex => _speaker is null ? -1 : _registry.Speakers.IndexOf(_speaker);
    public bool IsMe => _speaker?.IsMe ?? false;

    /// <summary>The label the mode's style gives the speaker; null when the style shows none.</summary>
    public string? SpeakerName => SpeakerLabel.For(Segment, SpeakerLabel.Index(_registry.Speakers), LabelStyle, OthersLabel);
    public bool HasSpeaker => SpeakerName is not null;

    /// <summary>The same clock stamp the assistant cites.</summary>
    public string TimeText => Citations.Stamp(Segment.StartTime);

    public bool ReplayAvailable => HasAudio;

    /// <summary>The assistant answered a line of this card hands-free.</summary>
    public bool IsUsedAsPrompt => _segments.Any(s => s.AutoAnswered);

    public bool Contains(Guid segmentId) => _segments.Any(s => s.Id == segmentId);

    /// <summary>Appends a continuation of the same speaker's sentence.</summary>
    public void Fold(TranscriptSegment segment)
    {
        _segments.Add(segment);
        segment.PropertyChanged += OnSegmentChanged;
        OnTextChanged();
        OnPropertyChanged(nameof(IsUsedAsPrompt));
    }

    /// <summary>Re-reads the speaker accent after a palette change.</summary>
    public void RefreshColor()
    {
        OnPropertyChanged(nameof(SpeakerId));
        OnPropertyChanged(nameof(SpeakerIndex));
        OnPropertyChanged(nameof(IsMe));
    }

    [RelayCommand]
    private void ToggleContent() => IsExpanded = !IsExpanded;

    private void OnTextChanged()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Segments));
        OnPropertyChanged(nameof(HasFullContent));
        OnPropertyChanged(nameof(IsCapped));
        OnPropertyChanged(nameof(IsMinor));
    }

    private void OnSegmentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TranscriptSegment.Text)) OnTextChanged();
        else if (e.PropertyName == nameof(TranscriptSegment.AutoAnswered)) OnPropertyChanged(nameof(IsUsedAsPrompt));
    }

    private void OnSpeakerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SpeakerProfile.ColorHex)) RefreshColor();
        else if (e.PropertyName is nameof(SpeakerProfile.Name) or nameof(SpeakerProfile.IsMe))
        {
            OnPropertyChanged(nameof(IsMe));
            OnPropertyChanged(nameof(SpeakerName));
        }
    }

    public void Dispose()
    {
        foreach (var segment in _segments) segment.PropertyChanged -= OnSegmentChanged;
        if (_speaker is not null) _speaker.PropertyChanged -= OnSpeakerChanged;
    }
}
