/*
 * Ranks command-palette entries against a typed query and holds the palette's open, selection and
 * run state. On Open and on each query change, CommandPaletteViewModel asks its source function
 * for candidates for the current query. It passes them through PaletteFilter.Rank, refills Results
 * and selects the first entry. Rank scores non-fallback entries on title, keywords and subtitle,
 * keeps positive scores from highest to lowest with ties in source order, and appends fallback
 * entries after the cut. Running an entry closes the palette before invoking the entry's action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solvitro.ViewModels;

public sealed record PaletteEntry(
    string Title,
    string Group,
    Action Run,
    string? Subtitle = null,
    string? Shortcut = null,
    string Keywords = "",
    bool IsFallback = false)
{
    public override string ToString()
    {
        return Subtitle is null ? Title : $"{Title}, {Subtitle}";
    }
}

public static class PaletteFilter
{
    public static IReadOnlyList<PaletteEntry> Rank(IEnumerable<PaletteEntry> entries, string query, int max = 12)
    {
        var all = entries.ToList();
        // A blank query skips scoring and returns the first max entries in source order, so
        // fallback entries appear only where the source placed them and may be cut.
        if (string.IsNullOrWhiteSpace(query))
        {
            return all.Take(max).ToList();
        }

        var q = query.Trim();
        // Fallback entries score 0 and drop out of the scored list; their slots are reserved
        // before the cut and they are appended last.
        var pinned = all.Where(static entry => entry.IsFallback).ToList();
        // Fallback slots come off the limit before the cut: with max 12 and 2 fallbacks, the top
        // 10 scored entries are kept. Math.Max stops a negative Take when fallbacks outnumber max,
        // and the result then holds only the fallbacks.
        return all
            .Select((entry, index) => (entry, index, score: entry.IsFallback ? 0 : Score(entry, q)))
            .Where(static x => x.score > 0)
            .OrderByDescending(static x => x.score)
            .ThenBy(static x => x.index)
            .Take(Math.Max(0, max - pinned.Count))
            .Select(static x => x.entry)
            .Concat(pinned)
            .ToList();
    }

    /// <summary>
    /// Best of the title score, the keywords score less 5 and half the subtitle score.
    /// Text hits: prefix (100) / word-boundary (80) / contains (60) / acronym or compact
    /// subsequence (30). With several words, the weakest word counts unless the whole
    /// query scores higher.
    /// </summary>
    public static int Score(PaletteEntry entry, string query)
    {
        // A null separator array splits on whitespace. For "new fi" against "New file", "new"
        // scores 100 and "fi" scores 80 after the space, so the weakest is 80. The whole query is
        // a prefix at 100, so the score is 100.
        var words = query.Split((string?[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length <= 1 ? ScoreWord(entry, query.Trim()) : Math.Max(words.Min(w => ScoreWord(entry, w)), ScoreWord(entry, query.Trim()));
    }

    private static int ScoreWord(PaletteEntry entry, string query)
    {
        var title = ScoreText(entry.Title, query);
        var keywords = ScoreText(entry.Keywords, query);
        // Halving caps a subtitle hit at 50, so a prefix match in the subtitle ranks below a
        // contains match in the title.
        var subtitle = entry.Subtitle is null ? 0 : ScoreText(entry.Subtitle, query) / 2;
        // The 5-point deduction makes a title hit beat the same kind of keyword hit, so a keyword
        // prefix scores 95.
        return Math.Max(title, Math.Max(keywords - 5, subtitle));
    }

    private static int ScoreText(string text, string query)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        var comparison = StringComparison.OrdinalIgnoreCase;
        if (text.StartsWith(query, comparison))
        {
            return 100;
        }

        var index = text.IndexOf(query, comparison);
        // Index 0 was already handled by StartsWith, and -1 means no literal match, so only later
        // hits are tested for a preceding separator.
        if (index > 0 && !char.IsLetterOrDigit(text[index - 1]))
        {
            return 80;
        }

        if (index > 0)
        {
            return 60;
        }

        // A query with no letters or digits that failed the literal checks scores 0, so it never
        // reaches the fuzzy matchers.
        if (!query.Any(char.IsLetterOrDigit))
        {
            return 0;
        }

        // Acronym = word-initial subsequence; compact = ordered letters within twice the
        // query's length inside one word. Both rank below a literal match.
        if (!IsAcronym(text, query) && !HasCompactSubsequence(text, query))
        {
            return 0;
        }

        return 30;
    }

    private static bool IsAcronym(string text, string query)
    {
        var matched = 0;
        // Greedy scan over word starts: "ns" against "New Session" matches N at 0 and S at 4.
        for (var index = 0; index < text.Length && matched < query.Length; index += 1)
        {
            if ((index == 0 || !char.IsLetterOrDigit(text[index - 1])) && SameLetter(text[index], query[matched]))
            {
                matched += 1;
            }
        }

        return matched == query.Length;
    }

    private static bool HasCompactSubsequence(string text, string query)
    {
        // The window spans twice the query length and ends at the first non-alphanumeric
        // character. For "flt" in "Filter", f at 0, l at 2 and t at 3 all fall inside the window
        // of 6.
        var subSpan = query.Length * 2;
        for (var start = 0; start < text.Length; start += 1)
        {
            if (!SameLetter(text[start], query[0]))
            {
                continue;
            }

            var matched = 1;
            for (var index = start + 1; matched < query.Length && index < text.Length && index - start < subSpan; index += 1)
            {
                if (!char.IsLetterOrDigit(text[index]))
                {
                    break;
                }

                if (SameLetter(text[index], query[matched]))
                {
                    matched += 1;
                }
            }

            if (matched == query.Length)
            {
                return true;
            }
        }

        return false;
    }

    private static bool SameLetter(char a, char b)
    {
        return char.ToLowerInvariant(a) == char.ToLowerInvariant(b);
    }
}

public sealed partial class CommandPaletteViewModel : ObservableObject
{
    private readonly Func<string, IEnumerable<PaletteEntry>> _source;
    [ObservableProperty]
    private bool _isOpen;
    [ObservableProperty]
    private string _query = string.Empty;
    [ObservableProperty]
    private PaletteEntry? _selected;

    public ObservableCollection<PaletteEntry> Results { get; } = [];

    public CommandPaletteViewModel(Func<string, IEnumerable<PaletteEntry>> source)
    {
        _source = source;
    }

    public void Open()
    {
        // Refresh is called explicitly because assigning an unchanged empty query does not raise
        // OnQueryChanged, and reopening must still reload the source.
        Query = string.Empty;
        Refresh();
        IsOpen = true;
    }

    [RelayCommand]
    public void Close()
    {
        IsOpen = false;
    }

    public void MoveSelection(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }

        // A Selected entry that is missing from Results yields -1, the same as having no
        // selection.
        var index = Selected is null ? -1 : Results.IndexOf(Selected);
        // The double modulo wraps negative indexes. With 5 results, moving by -1 from index 0
        // gives (-1 % 5 + 5) % 5 = 4, the last entry, and moving by +1 with nothing selected gives
        // 0.
        index = ((index + delta) % Results.Count + Results.Count) % Results.Count;
        Selected = Results[index];
    }

    [RelayCommand]
    public void RunSelected()
    {
        Run(Selected);
    }

    [RelayCommand]
    public void Run(PaletteEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        // The palette closes first, so an action that reopens it leaves IsOpen true.
        Close();
        entry.Run();
    }

    partial void OnQueryChanged(string value)
    {
        Refresh();
    }

    private void Refresh()
    {
        Results.Clear();
        foreach (var entry in PaletteFilter.Rank(_source(Query), Query))
        {
            Results.Add(entry);
        }

        // With no results, Selected becomes null and RunSelected does nothing.
        Selected = Results.FirstOrDefault();
    }
}
