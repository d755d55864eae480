/*
 * Exposes a viewer's navigation state by caching one snapshot from a supplied provider and
 * deriving index, count, position text and current-item details from it. Refresh pulls a new
 * snapshot, and only when it differs by Equals does it replace the cache and raise change
 * notifications for every derived property. Item lists and thumbnail hints are not cached:
 * GetItems and TryGetThumbnailHint pass straight through to the range and hint delegates given at
 * construction.
 */
using System;
using System.Collections.Generic;
using Ember.ViewModels;

namespace Ember.Infrastructure;

public sealed class ViewerNavigationSurface : ViewModelBase
{
    private readonly Func<ViewerNavigationSnapshot> _snapshotProvider;
    private readonly Func<int, int, IReadOnlyList<ViewerNavigationItemDescriptor>> _rangeProvider;
    private readonly Func<ViewerNavigationItemDescriptor, ViewerNavigationThumbnailHint?>? _thumbnailHintProvider;
    private ViewerNavigationSnapshot _snapshot = ViewerNavigationSnapshot.Empty;

    public ViewerNavigationSurface(
        Func<ViewerNavigationSnapshot> snapshotProvider,
        Func<int, int, IReadOnlyList<ViewerNavigationItemDescriptor>> rangeProvider,
        Func<ViewerNavigationItemDescriptor, ViewerNavigationThumbnailHint?>? thumbnailHintProvider = null)
    {
        _snapshotProvider = snapshotProvider ?? throw new ArgumentNullException(nameof(snapshotProvider));
        _rangeProvider = rangeProvider ?? throw new ArgumentNullException(nameof(rangeProvider));
        _thumbnailHintProvider = thumbnailHintProvider;
        // Loads the first snapshot so the properties are valid right after construction; the cache
        // starts as Empty, so a provider that returns an equal snapshot raises nothing.
        Refresh();
    }

    public ViewerNavigationSnapshot Snapshot => _snapshot;

    public int CurrentIndex => _snapshot.CurrentIndex;

    public int TotalCount => _snapshot.TotalCount;

    /// <summary>
    /// One-based for display: CurrentIndex 4 of 10 gives 5; a negative index or an empty list gives
    /// 0.
    /// </summary>
    public int DisplayIndex => _snapshot.TotalCount > 0 && _snapshot.CurrentIndex >= 0
        ? _snapshot.CurrentIndex + 1
        : 0;

    public int OrderingVersion => _snapshot.OrderingVersion;

    public bool PreserveOrder => _snapshot.PreserveOrder;

    public bool HasCurrentItem => !string.IsNullOrWhiteSpace(_snapshot.CurrentSourceKey);

    public bool HasMultipleItems => _snapshot.TotalCount > 1;

    public string? CurrentSourceKey => _snapshot.CurrentSourceKey;

    public string? CurrentItemIdentity => _snapshot.CurrentItemIdentity;

    public string? CurrentDisplayName => _snapshot.CurrentDisplayName;

    /// <summary>
    /// For example "5 / 10"; empty when there are no items, while a negative index with items shows
    /// "0 / 10".
    /// </summary>
    public string CurrentPositionText => _snapshot.TotalCount > 0
        ? $"{DisplayIndex} / {_snapshot.TotalCount}"
        : string.Empty;

    public void Refresh()
    {
        var next = _snapshotProvider();
        // An equal snapshot leaves every property unchanged, so no notifications are raised.
        if (_snapshot.Equals(next))
        {
            return;
        }

        _snapshot = next;
        // Each property reads from _snapshot, so every name must be raised here; a derived
        // property left out of this list would show stale values in bindings.
        OnPropertyChanged(nameof(Snapshot));
        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(DisplayIndex));
        OnPropertyChanged(nameof(OrderingVersion));
        OnPropertyChanged(nameof(PreserveOrder));
        OnPropertyChanged(nameof(HasCurrentItem));
        OnPropertyChanged(nameof(HasMultipleItems));
        OnPropertyChanged(nameof(CurrentSourceKey));
        OnPropertyChanged(nameof(CurrentItemIdentity));
        OnPropertyChanged(nameof(CurrentDisplayName));
        OnPropertyChanged(nameof(CurrentPositionText));
    }

    public IReadOnlyList<ViewerNavigationItemDescriptor> GetItems(int startIndex, int count)
    {
        // A zero or negative count returns an empty list without calling the range provider;
        // startIndex is passed on unchecked.
        if (count <= 0)
        {
            return Array.Empty<ViewerNavigationItemDescriptor>();
        }

        return _rangeProvider(startIndex, count);
    }

    public ViewerNavigationThumbnailHint? TryGetThumbnailHint(ViewerNavigationItemDescriptor item)
    {
        // Null when no hint provider was supplied.
        return _thumbnailHintProvider?.Invoke(item);
    }
}
