namespace Ember.Models;

/// <summary>
/// One row of the recent-files list.
/// </summary>
public sealed class RecentFileEntry
{
    public string Path { get; set; } = string.Empty;
    public DateTime LastOpened { get; set; }
    public bool IsArchive { get; set; }
    public int? LastViewedIndex { get; set; }
    public long FileSize { get; set; }
    public DateTime LastModified { get; set; }
}
