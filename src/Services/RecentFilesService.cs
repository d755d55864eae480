/*
 * Keeps three JSON-backed stores: a most-recent-first list of opened files, a map from archive
 * path to the last viewed page index, and a map from folder path to the last viewed file. Each
 * public method reloads the store it needs from disk, changes that in-memory copy and writes it
 * back, so the caches hold whatever was last loaded or saved. An archive position is returned only
 * while the archive's size, write time and creation time still match what was recorded; a position
 * that fails this check is deleted during the read. The injected predicate decides per call
 * whether the recent list is read or written.
 */
using System.IO;
using System.Text.Json;
using Ember.Infrastructure;
using Ember.Models;

namespace Ember.Services;

public class RecentFilesService
{
    private readonly string _recentFile;
    private readonly string _archiveResumeFile;
    private readonly string _folderResumeFile;
    /// <summary>
    /// Checked on every call rather than once, so a settings change takes effect without rebuilding
    /// the service.
    /// </summary>
    private readonly Func<bool> _isRecentTrackingEnabled;
    /// <summary>
    /// Add trims the list to this many entries after inserting, dropping the oldest from the end.
    /// </summary>
    private const int MaxEntries = 100;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Allowed gap when matching a recent entry's local LastModified against the archive's UTC
    /// write time, which only happens for positions saved without a file identity.
    /// </summary>
    private static readonly TimeSpan LegacyTimestampTolerance = TimeSpan.FromSeconds(2);
    /// <summary>
    /// These caches are replaced on every forced reload and on every save, so callers always get
    /// the current backing object.
    /// </summary>
    private List<RecentFileEntry>? _cache;
    private Dictionary<string, ArchiveResumeEntry>? _archiveResumeCache;
    private Dictionary<string, string>? _folderResumeCache;

    public RecentFilesService()
        : this(
            AppPaths.RecentFile,
            AppPaths.ArchiveResumeFile,
            AppPaths.FolderResumeFile,
            IsRecentTrackingEnabledFromSettings)
    {
    }

    /// <summary>
    /// Paths are taken as given; missing files are treated as empty stores.
    /// </summary>
    public RecentFilesService(
        string recentFile,
        string archiveResumeFile,
        string folderResumeFile,
        Func<bool>? isRecentTrackingEnabled = null)
    {
        _recentFile = recentFile;
        _archiveResumeFile = archiveResumeFile;
        _folderResumeFile = folderResumeFile;
        _isRecentTrackingEnabled = isRecentTrackingEnabled ?? IsRecentTrackingEnabledFromSettings;
    }

    /// <summary>
    /// Builds a fresh SettingsService on each call; its preferences cache is static, so repeated
    /// calls do not reread an unchanged file.
    /// </summary>
    private static bool IsRecentTrackingEnabledFromSettings()
    {
        try
        {
            return new SettingsService().LoadPreferences().ShowRecentFiles;
        }
        catch
        {
            // Any failure reading settings leaves tracking switched on.
            return true;
        }
    }

    /// <summary>
    /// Returns the cached list itself, not a copy, so callers that change it change the cache.
    /// </summary>
    public List<RecentFileEntry> GetAll(bool forceReload = false)
    {
        if (forceReload || _cache == null)
        {
            _cache = Load();
        }
        return _cache;
    }

    /// <summary>
    /// Moves the path to the front of the recent list, replacing any entry with the same path
    /// ignoring case.
    /// </summary>
    public void Add(string filePath, bool isArchive = false)
    {
        if (!_isRecentTrackingEnabled())
        {
            return;
        }

        var entries = GetAll(forceReload: true);
        var existing = entries.FirstOrDefault(e => string.Equals(e.Path, filePath, StringComparison.OrdinalIgnoreCase));
        // Must run before the old entry is removed, because an archive position without a stored
        // identity is checked against the old entry's recorded size and write time.
        var lastViewedIndex = isArchive
            ? GetValidatedArchivePosition(filePath, existing)
            : null;
        // Removes every case-insensitive match, so duplicates left in the file are collapsed as
        // well.
        entries.RemoveAll(e => string.Equals(e.Path, filePath, StringComparison.OrdinalIgnoreCase));

        var entry = new RecentFileEntry
        {
            Path = filePath,
            LastOpened = DateTime.Now,
            IsArchive = isArchive,
            LastViewedIndex = lastViewedIndex
        };

        // Capture file metadata
        try
        {
            // Size and write time are recorded so a later open can check that an archive is still
            // the same file; if the file is missing or unreadable both stay at their defaults.
            var fi = new FileInfo(filePath);
            if (fi.Exists)
            {
                entry.FileSize = fi.Length;
                entry.LastModified = fi.LastWriteTime;
            }
        }
        catch { }

        // Newest first: index 0 is always the most recent open.
        entries.Insert(0, entry);

        // With 101 entries, RemoveRange(100, 1) drops the single oldest entry.
        if (entries.Count > MaxEntries)
            entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);

        Save(entries);
    }

    public void Remove(string filePath)
    {
        var entries = GetAll(forceReload: true);
        entries.RemoveAll(e => string.Equals(e.Path, filePath, StringComparison.OrdinalIgnoreCase));
        Save(entries);
        // Runs regardless of the tracking setting, so a removed archive loses its resume position
        // too.
        RemoveArchiveResumePosition(filePath);
    }

    /// <summary>
    /// Wipes all three stores, including folder positions, whatever the tracking setting.
    /// </summary>
    public void Clear()
    {
        _cache = new List<RecentFileEntry>();
        Save(_cache);
        SaveArchiveResumePositions(new Dictionary<string, ArchiveResumeEntry>(StringComparer.OrdinalIgnoreCase));
        SaveFolderResumePositions(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stores the archive's current size, write time and creation time with the index so
    /// GetValidatedArchivePosition can tell whether the file has changed since.
    /// </summary>
    public void UpdateArchivePosition(string archivePath, int index)
    {
        var positions = GetArchiveResumePositions(forceReload: true);
        ArchiveFileIdentity identity = default;
        // An index of zero or less, or an archive that cannot be read, deletes the stored position
        // instead of saving it.
        var hasIdentity = index > 0 && TryGetArchiveFileIdentity(archivePath, out identity);
        if (!hasIdentity)
        {
            positions.Remove(archivePath);
        }
        else
        {
            positions[archivePath] = new ArchiveResumeEntry
            {
                Index = index,
                FileSize = identity.FileSize,
                LastModifiedUtcTicks = identity.LastModifiedUtcTicks,
                CreationTimeUtcTicks = identity.CreationTimeUtcTicks
            };
        }

        SaveArchiveResumePositions(positions);

        // The position store is already written above; only the recent entry's copy of the index
        // depends on tracking being on.
        if (!_isRecentTrackingEnabled())
        {
            return;
        }

        var entries = GetAll(forceReload: true);
        var entry = entries.FirstOrDefault(e => string.Equals(e.Path, archivePath, StringComparison.OrdinalIgnoreCase));
        if (entry == null) return;
        // Cleared to null in the same cases where the stored position was deleted, keeping both
        // copies in agreement.
        entry.LastViewedIndex = hasIdentity ? index : null;
        Save(entries);
    }

    public int? GetArchivePosition(string archivePath)
    {
        RecentFileEntry? entry = null;
        // With tracking off no recent entry is passed, so only positions that carry a full file
        // identity can be returned.
        if (_isRecentTrackingEnabled())
        {
            entry = GetAll(forceReload: true)
                .FirstOrDefault(e => string.Equals(e.Path, archivePath, StringComparison.OrdinalIgnoreCase));
        }

        return GetValidatedArchivePosition(archivePath, entry);
    }

    /// <summary>
    /// Returns a saved page index only if it still belongs to the same file; otherwise returns null
    /// and deletes the stale position. A missing or unreadable archive returns null but leaves
    /// stored data alone.
    /// </summary>
    private int? GetValidatedArchivePosition(string archivePath, RecentFileEntry? existingEntry)
    {
        if (!TryGetArchiveFileIdentity(archivePath, out var identity))
        {
            return null;
        }

        var positions = GetArchiveResumePositions(forceReload: true);
        if (positions.TryGetValue(archivePath, out var resume))
        {
            // A non-positive index is never valid; it is treated as no position and removed.
            if (resume.Index <= 0)
            {
                positions.Remove(archivePath);
                SaveArchiveResumePositions(positions);
                return null;
            }

            // A full identity must match all three values exactly; one changed tick makes it
            // stale.
            if (resume.HasFileIdentity)
            {
                if (resume.Matches(identity))
                {
                    return resume.Index;
                }

                positions.Remove(archivePath);
                SaveArchiveResumePositions(positions);
                return null;
            }

            // A position with no identity, read from a bare number in the file, is kept only if
            // the recent entry's size and write time confirm the archive, and is then upgraded
            // with the current identity.
            if (RecentEntryMatchesArchive(existingEntry, identity))
            {
                resume.FileSize = identity.FileSize;
                resume.LastModifiedUtcTicks = identity.LastModifiedUtcTicks;
                resume.CreationTimeUtcTicks = identity.CreationTimeUtcTicks;
                positions[archivePath] = resume;
                SaveArchiveResumePositions(positions);
                return resume.Index;
            }

            positions.Remove(archivePath);
            SaveArchiveResumePositions(positions);
            return null;
        }

        // No stored position: an index kept on the recent entry is copied into the position store
        // when the recent entry still matches the archive.
        var legacyIndex = existingEntry?.LastViewedIndex;
        if (legacyIndex is > 0 && RecentEntryMatchesArchive(existingEntry, identity))
        {
            var index = legacyIndex.Value;
            positions[archivePath] = new ArchiveResumeEntry
            {
                Index = index,
                FileSize = identity.FileSize,
                LastModifiedUtcTicks = identity.LastModifiedUtcTicks,
                CreationTimeUtcTicks = identity.CreationTimeUtcTicks
            };
            SaveArchiveResumePositions(positions);
            return index;
        }

        return null;
    }

    /// <summary>
    /// A blank folder path is ignored; a blank file path clears that folder's position.
    /// </summary>
    public void UpdateFolderPosition(string folderPath, string? filePath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        var positions = GetFolderResumePositions(forceReload: true);
        if (string.IsNullOrWhiteSpace(filePath))
            positions.Remove(folderPath);
        else
            positions[folderPath] = filePath;

        SaveFolderResumePositions(positions);
    }

    /// <summary>
    /// Blank folder paths and blank stored values both come back as null.
    /// </summary>
    public string? GetFolderPosition(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return null;

        var positions = GetFolderResumePositions(forceReload: true);
        return positions.TryGetValue(folderPath, out var filePath) && !string.IsNullOrWhiteSpace(filePath)
            ? filePath
            : null;
    }

    /// <summary>
    /// Size plus UTC write and creation ticks, read together from one FileInfo.
    /// </summary>
    private readonly record struct ArchiveFileIdentity(long FileSize, long LastModifiedUtcTicks, long CreationTimeUtcTicks);

    /// <summary>
    /// Serialized with camel-case names; a file may also hold a bare integer index, which loads
    /// with every identity field at zero.
    /// </summary>
    private sealed class ArchiveResumeEntry
    {
        public int Index { get; set; }
        public long FileSize { get; set; }
        public long LastModifiedUtcTicks { get; set; }
        public long CreationTimeUtcTicks { get; set; }

        /// <summary>
        /// Zero in any field means the identity was never recorded, as for the bare integer form.
        /// </summary>
        public bool HasFileIdentity => FileSize > 0 && LastModifiedUtcTicks > 0 && CreationTimeUtcTicks > 0;

        public bool Matches(ArchiveFileIdentity identity)
        {
            return FileSize == identity.FileSize
                && LastModifiedUtcTicks == identity.LastModifiedUtcTicks
                && CreationTimeUtcTicks == identity.CreationTimeUtcTicks;
        }
    }

    /// <summary>
    /// Deduplicates the recent list and sorts it into date buckets, returning only non-empty groups
    /// in order from Today to Older.
    /// </summary>
    public List<(string Header, List<RecentFileEntry> Items)> GetGrouped()
    {
        var all = GetAll(forceReload: true);

        // Deduplicate: same base filename + same directory = same file, keep most recent
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Because the list is newest first, the first entry seen for each file and folder pair is
        // kept and later ones are removed; this edits the cached list in place.
        all.RemoveAll(e =>
        {
            var key = Path.GetFileName(e.Path) + "|" + Path.GetDirectoryName(e.Path);
            return !seen.Add(key);
        });

        var now = DateTime.Now;
        var today = now.Date;
        var yesterday = today.AddDays(-1);
        // Moves back to Monday: on Wednesday, DayOfWeek 3 gives AddDays(-2).
        var startOfWeek = today.AddDays(-(int)today.DayOfWeek + 1); // Monday
        // Sunday has DayOfWeek 0, so the line above lands on tomorrow's Monday; subtracting 7
        // gives the Monday six days earlier.
        if (startOfWeek > today) startOfWeek = startOfWeek.AddDays(-7);
        var startOfMonth = new DateTime(today.Year, today.Month, 1);

        var groups = new List<RecentFileEntry>[5];
        for (int i = 0; i < 5; i++) groups[i] = new List<RecentFileEntry>();

        foreach (var entry in all)
        {
            // Tested in order, so an entry from earlier this week that also falls this month goes
            // under This Week, and yesterday wins over both.
            var d = entry.LastOpened.Date;
            if (d == today) groups[0].Add(entry);
            else if (d == yesterday) groups[1].Add(entry);
            else if (d >= startOfWeek) groups[2].Add(entry);
            else if (d >= startOfMonth) groups[3].Add(entry);
            else groups[4].Add(entry);
        }

        var result = new List<(string, List<RecentFileEntry>)>();
        if (groups[0].Count > 0) result.Add(("Today", groups[0]));
        if (groups[1].Count > 0) result.Add(("Yesterday", groups[1]));
        if (groups[2].Count > 0) result.Add(("This Week", groups[2]));
        if (groups[3].Count > 0) result.Add(("This Month", groups[3]));
        if (groups[4].Count > 0) result.Add(("Older", groups[4]));

        return result;
    }

    /// <summary>
    /// A missing, unreadable or invalid file, or a JSON null, yields an empty list.
    /// </summary>
    private List<RecentFileEntry> Load()
    {
        try
        {
            if (File.Exists(_recentFile))
            {
                var json = File.ReadAllText(_recentFile);
                return JsonSerializer.Deserialize<List<RecentFileEntry>>(json, JsonOptions) ?? new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>
    /// The cache is updated before writing, so memory reflects the change even if the write fails
    /// and the error is swallowed.
    /// </summary>
    private void Save(List<RecentFileEntry> entries)
    {
        _cache = entries;
        try
        {
            var json = JsonSerializer.Serialize(entries, JsonOptions);
            AtomicFile.WriteAllText(_recentFile, json);
        }
        catch { }
    }

    private Dictionary<string, ArchiveResumeEntry> GetArchiveResumePositions(bool forceReload = false)
    {
        if (forceReload || _archiveResumeCache == null)
        {
            _archiveResumeCache = LoadArchiveResumePositions();
        }

        return _archiveResumeCache;
    }

    /// <summary>
    /// Keys are compared ignoring case, matching the recent list's path comparison.
    /// </summary>
    private Dictionary<string, ArchiveResumeEntry> LoadArchiveResumePositions()
    {
        try
        {
            if (File.Exists(_archiveResumeFile))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(_archiveResumeFile));
                var positions = new Dictionary<string, ArchiveResumeEntry>(StringComparer.OrdinalIgnoreCase);

                // The root must be a JSON object; any other root throws and the catch returns an
                // empty map. Values that cannot be read are skipped one by one.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    var entry = ReadArchiveResumeEntry(property.Value);
                    if (entry != null)
                    {
                        positions[property.Name] = entry;
                    }
                }

                return positions;
            }
        }
        catch { }

        return new Dictionary<string, ArchiveResumeEntry>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As with Save, the cache takes the new map first; a failed write is swallowed.
    /// </summary>
    private void SaveArchiveResumePositions(Dictionary<string, ArchiveResumeEntry> positions)
    {
        _archiveResumeCache = positions;
        try
        {
            EnsureParentDirectory(_archiveResumeFile);
            var json = JsonSerializer.Serialize(positions, JsonOptions);
            File.WriteAllText(_archiveResumeFile, json);
        }
        catch { }
    }

    private Dictionary<string, string> GetFolderResumePositions(bool forceReload = false)
    {
        if (forceReload || _folderResumeCache == null)
        {
            _folderResumeCache = LoadFolderResumePositions();
        }

        return _folderResumeCache;
    }

    private Dictionary<string, string> LoadFolderResumePositions()
    {
        try
        {
            if (File.Exists(_folderResumeFile))
            {
                var json = File.ReadAllText(_folderResumeFile);
                var positions = JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions);
                if (positions != null)
                {
                    // Rewrapped so lookups ignore case like the other stores.
                    return new Dictionary<string, string>(positions, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch { }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private void SaveFolderResumePositions(Dictionary<string, string> positions)
    {
        _folderResumeCache = positions;
        try
        {
            EnsureParentDirectory(_folderResumeFile);
            var json = JsonSerializer.Serialize(positions, JsonOptions);
            File.WriteAllText(_folderResumeFile, json);
        }
        catch { }
    }

    /// <summary>
    /// Skips the write when there was nothing to remove.
    /// </summary>
    private void RemoveArchiveResumePosition(string filePath)
    {
        var positions = GetArchiveResumePositions(forceReload: true);
        if (!positions.Remove(filePath))
        {
            return;
        }

        SaveArchiveResumePositions(positions);
    }

    /// <summary>
    /// A bare file name has an empty directory part, so no directory is created.
    /// </summary>
    private static void EnsureParentDirectory(string filePath)
    {
        var parent = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }
    }

    /// <summary>
    /// Reads one stored position: an integer that fits in an int becomes an index with no identity,
    /// an object is deserialized, and anything else, including 1.5, gives null.
    /// </summary>
    private static ArchiveResumeEntry? ReadArchiveResumeEntry(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out var index))
        {
            return new ArchiveResumeEntry { Index = index };
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ArchiveResumeEntry>(element, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// FileInfo or its properties can throw on a bad path or access error; both that and a missing
    /// file give false with a default identity.
    /// </summary>
    private static bool TryGetArchiveFileIdentity(string archivePath, out ArchiveFileIdentity identity)
    {
        identity = default;
        try
        {
            var info = new FileInfo(archivePath);
            if (!info.Exists) return false;

            identity = new ArchiveFileIdentity(
                info.Length,
                info.LastWriteTimeUtc.Ticks,
                info.CreationTimeUtc.Ticks);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The recent entry's write time is local, so it is converted to UTC; with a tolerance of 2
    /// seconds, 10:00:01 against 10:00:02.5 matches, while a file size that differs never matches.
    /// </summary>
    private static bool RecentEntryMatchesArchive(RecentFileEntry? entry, ArchiveFileIdentity identity)
    {
        if (entry == null ||
            entry.FileSize != identity.FileSize ||
            entry.LastModified == default)
        {
            return false;
        }

        var entryUtc = entry.LastModified.ToUniversalTime();
        var identityUtc = new DateTime(identity.LastModifiedUtcTicks, DateTimeKind.Utc);
        return (entryUtc - identityUtc).Duration() <= LegacyTimestampTolerance;
    }
}
