namespace Solvitro.ViewModels;

/// <summary>What the status bar shows that no other member holds.</summary>
public sealed partial class MainViewModel
{
    /// <summary>Whether the status bar shows the word count: once the transcript has a word.</summary>
    public bool ShowWordCount => WordCount > 0;

    /// <summary>The transcript's word count, as "1 word" or "1,204 words".</summary>
    public string WordCountText => WordCount == 1 ? "1 word" : $"{WordCount:N0} words";

    private int WordCount =>
        _store.Segments.Sum(s => s.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);

    /// <summary>Raised when a segment is added, removed or merged into, and when a session loads.</summary>
    private void OnWordCountChanged()
    {
        OnPropertyChanged(nameof(ShowWordCount));
        OnPropertyChanged(nameof(WordCountText));
    }
}
