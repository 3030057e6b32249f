using System.Collections.Specialized;
using System.ComponentModel;

namespace Solvitro.Core.Persistence;

/// <summary>Listens to a session's observable collections (transcript segments, Q&A answers)
/// and reports that the session is dirty. Session payloads are plain models today, but the
/// recursive item subscription keeps the autosave contract intact if the same collections grow
/// live property-changed cards later.</summary>
public sealed class SessionDirtyTracker : IDisposable
{
    /// <summary>
    /// Keyed by the collection instance, so each watched collection keeps its own list of item
    /// subscriptions.
    /// </summary>
    private readonly Dictionary<object, List<INotifyPropertyChanged>> _trackedItems = [];
    private readonly List<INotifyCollectionChanged> _collections = [];
    public event Action? Changed;

    public void Watch(INotifyCollectionChanged collection)
    {
        collection.CollectionChanged += OnCollectionChanged;
        _collections.Add(collection);
        // Items already in the collection are hooked up as if they had just been added.
        if (collection is System.Collections.IEnumerable items)
            foreach (INotifyPropertyChanged item in _trackedItems[collection] = [.. items.OfType<INotifyPropertyChanged>()])
                item.PropertyChanged += OnItemChanged;
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Listeners are notified before the subscriptions are updated, so a handler runs before
        // new items are hooked up.
        Changed?.Invoke();
        // Without a sender there is no key under which to track items, so only the notification
        // happens.
        if (sender is null) return;
        if (!_trackedItems.TryGetValue(sender, out List<INotifyPropertyChanged>? tracked))
            _trackedItems[sender] = tracked = [];
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            // A full reset means every tracked item may already be gone from the collection;
            // keep this container's own bookkeeping exact so Dispose() has no stale references.
            foreach (INotifyPropertyChanged item in tracked)
                item.PropertyChanged -= OnItemChanged;
            tracked.Clear();
        }
        // Replace and Move actions supply both OldItems and NewItems, so the removal runs before
        // the add and no item is left subscribed twice.
        if (e.OldItems is not null)
            foreach (INotifyPropertyChanged item in e.OldItems.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged -= OnItemChanged;
                tracked.Remove(item);
            }
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged item in e.NewItems.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged += OnItemChanged;
                tracked.Add(item);
            }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e) => Changed?.Invoke();

    /// <summary>
    /// Item handlers are removed as well as collection handlers, so watched items do not keep this
    /// tracker alive after disposal.
    /// </summary>
    public void Dispose()
    {
        foreach (INotifyCollectionChanged c in _collections)
            c.CollectionChanged -= OnCollectionChanged;
        _collections.Clear();
        foreach (List<INotifyPropertyChanged> tracked in _trackedItems.Values)
            foreach (INotifyPropertyChanged item in tracked)
                item.PropertyChanged -= OnItemChanged;
        _trackedItems.Clear();
    }
}
