/*
 * Immutable values describing viewer navigation: a snapshot of position and ordering, per-item
 * descriptors, and thumbnail hints locating an item by file path or archive entry.
 */
namespace Ember.Infrastructure;

public readonly record struct ViewerNavigationSnapshot(
    int CurrentIndex,
    int TotalCount,
    int OrderingVersion,
    bool PreserveOrder,
    string? CurrentSourceKey,
    string? CurrentItemIdentity,
    string? CurrentDisplayName)
{
    /// <summary>
    /// Index -1 marks no current item, with zero total count and no keys.
    /// </summary>
    public static ViewerNavigationSnapshot Empty { get; } = new(-1, 0, 0, false, null, null, null);
}

public readonly record struct ViewerNavigationItemDescriptor(
    int Index,
    string SourceKey,
    string StableIdentity,
    string DisplayName,
    string Extension,
    bool IsCurrent);

public readonly record struct ViewerNavigationThumbnailHint(
    string StableIdentity,
    string DisplayName,
    string Extension,
    string? FileSystemPath,
    int? ArchiveEntryIndex,
    bool UsesSharedCache);
