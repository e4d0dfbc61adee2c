/*
 * AddRange writes items straight into the inner list, which skips per-item change events. It then
 * raises Count, the indexer and one Reset, so a bound view rebuilds once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DalveTro.Helpers;

/// <summary>An ObservableCollection that adds many items with one Reset notification.</summary>
public class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public ObservableRangeCollection() { }

    public ObservableRangeCollection(IEnumerable<T> items) : base(items) { }

    public void AddRange(IEnumerable<T> items)
    {
        // Throws if a CollectionChanged handler is already changing this collection.
        CheckReentrancy();
        var added = false;
        foreach (var item in items)
        {
            Items.Add(item);
            added = true;
        }

        // An empty batch raises nothing, so views do not rebuild needlessly.
        if (!added) return;
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
