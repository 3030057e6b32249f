namespace Solvitro.ViewModels;

/// <summary>What the status bar shows that no other member holds.</summary>
public sealed partial class MainViewModel
{
    private bool _wordCountWatched;

    /// <summary>Whether the status bar shows the word count: once the transcript has a word.</summary>
    public bool ShowWordCount => WordCount > 0;

    /// <summary>The transcript's word count, as "1 word" or "1,204 words".</summary>
    public string WordCountText => WordCount == 1 ? "1 word" : $"{WordCount:N0} words";

    private int WordCount
    {
        get
        {
            // Watched from the first read on: every segment added or removed recounts.
            if (!_wordCountWatched)
            {
                _wordCountWatched = true;
                _store.Segments.CollectionChanged += (_, _) =>
                {
                    OnPropertyChanged(nameof(ShowWordCount));
                    OnPropertyChanged(nameof(WordCountText));
                };
            }
            return _store.Segments.Sum(s => s.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        }
    }
}
