using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Solvitro.Core.Persistence;

namespace Solvitro.ViewModels;

/// <summary>One day group of the sessions list: Today, Yesterday, This week or Earlier.</summary>
public sealed class SessionGroup(string header, IReadOnlyList<SessionListItem> items)
{
    public string Header { get; } = header;
    public IReadOnlyList<SessionListItem> GroupedItems { get; } = items;
}

/// <summary>
/// The sessions list grouped by <see cref="SessionListItem.Group"/>, newest first in each group.
/// Regrouping is posted, so a burst of changes regroups once.
/// </summary>
public sealed class SessionLibraryGrouping
{
    private static readonly string[] Order =
        [SessionSummary.GroupToday, SessionSummary.GroupYesterday, SessionSummary.GroupThisWeek, SessionSummary.GroupEarlier];

    private readonly ObservableCollection<SessionListItem> _items;
    private readonly Action<Action> _post;
    private bool _queued;

    public ObservableCollection<SessionGroup> Groups { get; } = [];

    public SessionLibraryGrouping(ObservableCollection<SessionListItem> items, Action<Action> post)
    {
        _items = items;
        _post = post;
        foreach (var item in items) item.PropertyChanged += OnItemChanged;
        items.CollectionChanged += OnItemsChanged;
        Regroup();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (SessionListItem item in e.OldItems ?? Array.Empty<SessionListItem>()) item.PropertyChanged -= OnItemChanged;
        foreach (SessionListItem item in e.NewItems ?? Array.Empty<SessionListItem>()) item.PropertyChanged += OnItemChanged;
        Queue();
    }

    // A new UpdatedAt moves a session to the top, or into another group.
    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionListItem.UpdatedAt)) Queue();
    }

    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        _post(() =>
        {
            _queued = false;
            Regroup();
        });
    }

    private void Regroup()
    {
        Groups.Clear();
        foreach (var group in _items.GroupBy(i => i.Group).OrderBy(g => Array.IndexOf(Order, g.Key)))
            Groups.Add(new SessionGroup(group.Key, group.OrderByDescending(i => i.UpdatedAt).ToList()));
    }
}
