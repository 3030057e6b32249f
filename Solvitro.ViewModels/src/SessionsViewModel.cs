/*
 * Backs a session sidebar that offers both browsing and a debounced search over sessions. Each
 * edit to SearchQuery restarts a 300 ms UI timer. When the timer ticks, it stops itself and runs
 * RunSearchAsync, which calls the host-supplied SearchExecutor on a worker thread and then fills
 * SearchResults and SearchStatus. User intents such as new, select, delete, configure and
 * reveal-line leave through settable delegate properties, so the host decides what each one does.
 * Two suppression flags let the view model change Selected and clear SelectedResult without its
 * own change handlers reacting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvitro.Core.Persistence;
using Solvitro.ViewModels.Platform;

namespace Solvitro.ViewModels;

public sealed partial class SessionsViewModel : ObservableObject
{
    private readonly IUiTimer _searchTimer;
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Holds the source for the search in flight. A newer search cancels it, and only the search
    /// that still owns it clears the field in finally.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// True only inside SelectQuietly, so that OnSelectedChanged skips raising SelectRequested.
    /// </summary>
    private bool _suppressSelect;
    /// <summary>
    /// Set while SelectedResult is reset to null after a hit has been opened.
    /// </summary>
    private bool _suppressResultOpen;

    public ObservableCollection<SessionListItem> Items { get; } = [];
    public SessionLibraryGrouping Library { get; }

    [ObservableProperty]
    private SessionListItem? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearchActive))]
    private string _searchQuery = string.Empty;

    public ObservableCollection<SessionSearchResultItem> SearchResults { get; } = [];

    [ObservableProperty]
    private string _searchStatus = string.Empty;

    [ObservableProperty]
    private SessionSearchResultItem? _selectedResult;

    public bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchQuery);

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;

    [RelayCommand]
    private void OpenResult(SessionSearchResultItem? result)
    {
        if (result is not null) SelectedResult = result;
    }

    private async Task RunSearchAsync()
    {
        var query = SearchQuery;

        // A blank query never searches and leaves the list on browse.

        if (string.IsNullOrWhiteSpace(query) || SearchExecutor is null) return;

        // Cancelling the earlier source makes a slower older search stop at its
        // IsCancellationRequested check, so it cannot overwrite the newer query's results.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            // The token goes to both the executor and Task.Run, so a search cancelled before it
            // starts never runs the executor at all.
            var hits = await Task.Run(() => SearchExecutor!(query, cts.Token), cts.Token);
            if (cts.Token.IsCancellationRequested) return;

            SearchResults.Clear();
            foreach (var hit in hits) SearchResults.Add(new SessionSearchResultItem(hit));

            // For example, 3 hits gives "3 sessions match", 1 hit gives the singular form, and 0
            // hits gives "No matches.".
            SearchStatus = hits.Count == 0 ? "No matches."
                : hits.Count == 1 ? "1 session matches"
                : $"{hits.Count} sessions match";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SearchStatus = $"Search failed: {ex.Message}";
        }
        finally
        {
            // A newer search may already have replaced the field, so it is cleared only if it
            // still points at this search's source; this source is disposed either way.
            if (ReferenceEquals(_searchCts, cts)) _searchCts = null;
            cts.Dispose();
        }
    }

    public Action? NewRequested { get; set; }
    public Action<SessionListItem>? SelectRequested { get; set; }
    public Action<SessionListItem>? DeleteRequested { get; set; }
    public Action<SessionListItem>? ConfigureRequested { get; set; }
    public Action<DateTimeOffset>? RevealLineRequested { get; set; }
    public Func<string, CancellationToken, IReadOnlyList<SessionSearchHit>>? SearchExecutor { get; set; }

    public SessionsViewModel(IUiTimerFactory timers, IUiDispatcher dispatcher)
    {
        _searchTimer = timers.Create(SearchDebounce);
        _searchTimer.Tick += () =>
        {
            _searchTimer.Stop();

            // The task is not awaited; RunSearchAsync catches its own failures and reports them
            // through SearchStatus.
            _ = RunSearchAsync();
        };
        Library = new SessionLibraryGrouping(Items, dispatcher.PostBackground);
    }

    /// <summary>
    /// Move the sidebar selection without firing Select.
    /// </summary>
    public void SelectQuietly(SessionListItem item)
    {
        _suppressSelect = true;
        Selected = item;
        _suppressSelect = false;
    }

    [RelayCommand]
    private void NewSession() => NewRequested?.Invoke();

    [RelayCommand]
    private void DeleteSession(SessionListItem? item)
    {
        if (item is not null) DeleteRequested?.Invoke(item);
    }

    [RelayCommand]
    private void ConfigureSession(SessionListItem? item)
    {
        if (item is not null) ConfigureRequested?.Invoke(item);
    }

    partial void OnSelectedChanged(SessionListItem? value)
    {
        if (_suppressSelect || value is null) return;
        SelectRequested?.Invoke(value);
    }

    partial void OnSearchQueryChanged(string value)
    {
        _searchTimer.Stop();

        // A whitespace-only query counts as cleared: any in-flight search is cancelled, results
        // and status are emptied, and the timer stays stopped.
        if (!IsSearchActive)
        {
            _searchCts?.Cancel();
            SearchResults.Clear();
            SearchStatus = string.Empty;
            return;
        }

        // The status shows at once, and since every change stops and restarts the timer, the
        // search runs only after 300 ms without another edit.
        SearchStatus = "Searching…";
        _searchTimer.Start();
    }

    partial void OnSelectedResultChanged(SessionSearchResultItem? value)
    {
        if (_suppressResultOpen || value is null) return;

        // Open the hit's session, then let it scroll/expand the exact row.

        var session = Items.FirstOrDefault(i => i.Id == value.Id);

        if (session is not null)
        {
            // Selection moves quietly and SelectRequested is then raised once by hand, so the
            // session opens even when it was already Selected and no change notification would
            // fire.
            SelectQuietly(session);
            SelectRequested?.Invoke(session);

            // Raised only when the hit carries a MatchStartTime, and only after its session has
            // been requested.
            if (value.MatchStartTime is { } start) RevealLineRequested?.Invoke(start);
        }

        // Resetting to null lets the same hit be picked again later, because setting an equal
        // value raises no change.
        _suppressResultOpen = true;
        SelectedResult = null;
        _suppressResultOpen = false;
    }
}
