using Ember.Models;
using MetadataExtractor.Formats.Exif;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ember.Services;

/// <summary>
/// Manages the image file list for navigation.
/// Handles folder scanning, sorting, and next/previous navigation.
/// </summary>
public class ImageNavigationService : IDisposable
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif",
        ".png", ".tiff", ".tif", ".webp", ".gif", ".avif", ".bmp", ".ico",
        ".jxr", ".hdp", ".wdp", ".heic", ".heif", ".hif",
        ".jp2", ".j2k", ".jpc", ".jxl",
        ".exr", ".dpx", ".cin",
        ".psd", ".psb", ".tga", ".dds", ".hdr", ".dcm", ".dcx",
        ".mng",
        ".pcd", ".pfm", ".ras", ".rla", ".rle", ".sgi", ".qoi", ".pcx", ".pbm", ".pgm", ".ppm", ".pnm", ".wbmp", ".wpg", ".xbm", ".xpm", ".mac", ".xcf", ".emf", ".cur", ".wmf",
        ".pam", ".dib",
        ".eps", ".ps", ".ora",
        ".kra",
        ".svg", ".svgz",
        ".pdf",
        // RAW
        ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".dng", ".raf", ".orf", ".rw2", ".pef", ".x3f", ".rwl", ".3fr",
        ".fff", ".iiq", ".mos", ".mef", ".mfw", ".ptx", ".gpr", ".srw", ".sr2", ".srf", ".kdc", ".dcr", ".k25", ".raw", ".mrw", ".erf"
    };

    private string _folder;
    private List<string> _files = new();
    private readonly object _lock = new();

    // Current position and sort
    private int _currentIndex = -1;
    private ImageSortOrder _sortOrder = ImageSortOrder.Date;
    private SortDirection _sortDirection;
    private volatile bool _isDirty = true;

    private FileSystemWatcher? _watcher;
    private DateTime _lastWatcherEvent = DateTime.MinValue;
    private DateTime _lastContentEvent = DateTime.MinValue;
    private bool _isExplicitList;
    private bool _preserveOrder;
    private int _fileListVersion = 1;

    public ImageNavigationService(string folder)
    {
        _folder = folder;
        SetupWatcher();
    }

    // ---- Properties ----

    /// <summary>
    /// True when the file list was set via SetExplicitFiles (e.g. dropped files) rather than folder scan.
    /// </summary>
    public bool IsExplicitList => _isExplicitList;

    public bool PreserveOrder
    {
        get { lock (_lock) return _preserveOrder; }
    }

    public string? CurrentFile
    {
        get { lock (_lock) return (_currentIndex >= 0 && _currentIndex < _files.Count) ? _files[_currentIndex] : null; }
    }

    public int CurrentIndex
    {
        get { lock (_lock) return _currentIndex; }
    }

    public int TotalCount
    {
        get { lock (_lock) return _files.Count; }
    }

    public string Folder => _folder;

    public int FileListVersion
    {
        get { lock (_lock) return _fileListVersion; }
    }

    public List<string> GetFileList()
    {
        // Returns a copy without loading, so it may reflect a list that is marked dirty.
        lock (_lock) return _files.ToList();
    }

    /// <summary>
    /// Returns a page of file paths, in sort order.
    /// </summary>
    public List<string> GetFileRange(int startIndex, int count)
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (count <= 0 || startIndex < 0 || startIndex >= _files.Count)
                return new List<string>();
            var take = Math.Min(count, _files.Count - startIndex);
            return _files.GetRange(startIndex, take);
        }
    }

    private string? CurrentFileUnsafe =>
        (_currentIndex >= 0 && _currentIndex < _files.Count) ? _files[_currentIndex] : null;

    private void BumpFileListVersionUnsafe()
    {
        // The version wraps to 1 instead of overflowing and never becomes 0 or negative. Callers
        // should compare it for inequality only.
        _fileListVersion = (_fileListVersion == int.MaxValue) ? 1 : _fileListVersion + 1;
    }

    // ---- Sort ----

    public ImageSortOrder SortOrder
    {
        get => _sortOrder;
        // Changing sort order ends a preserved order, and the next access re-sorts.
        set { _sortOrder = value; _isDirty = true; _preserveOrder = false; }
    }

    public SortDirection SortDirection
    {
        get => _sortDirection;
        set { _sortDirection = value; _isDirty = true; _preserveOrder = false; }
    }

    /// <summary>
    /// Fired when the file list changes externally (file added/deleted/renamed).
    /// </summary>
    public event Action? FileListChanged;

    /// <summary>
    /// Fired when the current image's file content changes externally (e.g. edited by another app).
    /// The argument is the full path of the changed file.
    /// </summary>
    public event Action<string>? FileContentChanged;

    /// <summary>
    /// Fired when the file currently being displayed is deleted by an external process.
    /// Argument is the next file to navigate to, or null if the list is now empty.
    /// </summary>
    public event Action<string?>? CurrentFileDeletedExternally;

    // ---- Properties (lock-protected) ----

    public IReadOnlyList<string> Files
    {
        get
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _files.ToList().AsReadOnly();
            }
        }
    }

    // ---- Navigation ----

    /// <summary>
    /// Navigate to a specific file (e.g. when user clicks an image in grid/filmstrip).
    /// Returns false if the file is not in the current list.
    /// </summary>
    public bool NavigateTo(string filePath)
    {
        lock (_lock)
        {
            EnsureLoaded();
            // Matching is case-insensitive, as Windows paths are.
            var newIndex = _files.FindIndex(f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
            if (newIndex < 0)
                return false;

            _currentIndex = newIndex;
            return true;
        }
    }

    public string? Next()
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (_files.Count == 0) return null;

            // Navigation wraps around: the last index moves to 0. From -1 the next index is 0.
            _currentIndex = (_currentIndex + 1) % _files.Count;
            return CurrentFileUnsafe;
        }
    }

    public string? Previous()
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (_files.Count == 0) return null;

            // Adding Count keeps the value non-negative. For example, index 0 of 5 becomes (0 - 1
            // + 5) % 5 = 4.
            _currentIndex = (_currentIndex - 1 + _files.Count) % _files.Count;
            return CurrentFileUnsafe;
        }
    }

    public string? NavigateToIndex(int index)
    {
        lock (_lock)
        {
            EnsureLoaded();
            if (index < 0 || index >= _files.Count) return null;

            _currentIndex = index;
            return CurrentFileUnsafe;
        }
    }

    /// <summary>
    /// Force re-scan on next access (e.g. after file rename).
    /// </summary>
    public void Invalidate()
    {
        _isDirty = true;
    }

    /// <summary>
    /// Ensure the file list is loaded with the current sort, re-scanning if it was invalidated.
    /// </summary>
    public void EnsureSorted()
    {
        lock (_lock) EnsureLoaded();
    }

    // ---- Watcher lifecycle (used by operations that rename/delete files via Shell) ----

    /// <summary>
    /// Temporarily disable the FileSystemWatcher. The caller must call ResumeWatcher
    /// when done (use a try/finally). Does nothing if the watcher is already absent.
    /// </summary>
    public void SuspendWatcher()
    {
        if (_watcher != null)
            _watcher.EnableRaisingEvents = false;
    }

    public void ResumeWatcher()
    {
        if (_watcher != null)
            _watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Removes the current file from the list (e.g. after deletion) and adjusts current index.
    /// </summary>
    public (string? nextFile, int previousIndex) RemoveCurrentWithIndex()
    {
        lock (_lock)
        {
            if (_currentIndex < 0 || _currentIndex >= _files.Count)
                return (null, -1);

            var previousIndex = _currentIndex;
            // The index is left where it was, so the following file slides into it. Removing the
            // last entry wraps to 0.
            _files.RemoveAt(_currentIndex);
            BumpFileListVersionUnsafe();

            // The index is left pointing past the empty list, where CurrentFile reads as null.
            if (_files.Count == 0)
                return (null, previousIndex);

            if (_currentIndex >= _files.Count)
                _currentIndex = 0;

            return (CurrentFileUnsafe, previousIndex);
        }
    }

    /// <summary>
    /// Inserts a file at the specified index and makes it the current file.
    /// </summary>
    public void InsertAndNavigate(int index, string filePath)
    {
        lock (_lock)
        {
            EnsureLoaded();

            // An out-of-range index is clamped, so -3 inserts at the front and anything above
            // Count appends.
            if (index < 0) index = 0;
            if (index > _files.Count) index = _files.Count;

            _files.Insert(index, filePath);
            _currentIndex = index;
            BumpFileListVersionUnsafe();
        }
    }

    // ---- Internal ----

    private void EnsureLoaded()
    {
        // Rebuilding is lazy: callers only mark the list dirty, and the work runs on the next
        // access under the lock.
        if (!_isDirty) return;

        // The current path is captured before reloading, so the position can be restored to the
        // same file after the list changes.
        var currentFile = CurrentFileUnsafe;
        _files = LoadAndSort();
        _isDirty = false;
        BumpFileListVersionUnsafe();

        // Restore position after re-sort
        if (currentFile != null)
        {
            var newIndex = _files.FindIndex(f => string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase));
            // If the file is gone, the old index is clamped to the new list, for example index 7
            // in a list of 5 becomes 4. An empty list gives -1.
            _currentIndex = newIndex >= 0 ? newIndex : Math.Min(_currentIndex, _files.Count - 1);
        }
        else if (_files.Count > 0)
        {
            _currentIndex = 0;
        }
    }

    private List<string> LoadAndSort()
    {
        List<string> files;

        if (_isExplicitList)
        {
            // In explicit mode the list is rebuilt from its own entries, so files that no longer
            // exist drop out and no new ones are found.
            files = _files.Where(f => File.Exists(f)).ToList();
            // A preserved order is never re-sorted; it is only filtered.
            if (_preserveOrder)
                return files;
        }
        else
        {
            // Folder mode
            return GetSortedFilesInFolder(_folder, _sortOrder, _sortDirection);
        }

        // Explicit mode re-sort
        var desc = _sortDirection == SortDirection.Descending;

        return _sortOrder switch
        {
            ImageSortOrder.Date => desc
                ? files.OrderByDescending(f => GetFileDateFast(f)).ToList()
                : files.OrderBy(f => GetFileDateFast(f)).ToList(),
            ImageSortOrder.Alphabetical => desc
                ? files.OrderByDescending(f => Path.GetFileName(f), NaturalStringComparer.Instance).ToList()
                : files.OrderBy(f => Path.GetFileName(f), NaturalStringComparer.Instance).ToList(),
            ImageSortOrder.Random => files.OrderBy(f => Path.GetFileName(f), NaturalStringComparer.Instance).ToList(),
            _ => files
        };
    }

    /// <summary>
    /// Enumerates and sorts supported-extension files in <paramref name="folderPath"/> on the
    /// calling thread. Does no file-list or watcher work and accesses no ImageNavigationService
    /// instance state, so it is safe to run on a background task.
    /// </summary>
    public static List<string> GetSortedFilesInFolder(string folderPath, ImageSortOrder sortOrder, SortDirection sortDirection)
    {
        return GetSortedFilesInFolder(folderPath, sortOrder, sortDirection, null, CancellationToken.None);
    }

    /// <summary>
    /// Enumerates and sorts supported-extension files in <paramref name="folderPath"/>.
    /// Safe to run on a background task and does not access ImageNavigationService state.
    /// </summary>
    public static List<string> GetSortedFilesInFolder(
        string folderPath,
        ImageSortOrder sortOrder,
        SortDirection sortDirection,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folderPath)) return new List<string>();

        // Hidden files follow the current user's Explorer setting and are shown only when the
        // value is exactly 1.
        var showHidden = ExplorerShowsHiddenFiles();
        var desc = sortDirection == SortDirection.Descending;
        progress?.Report(0.05);

        var candidates = new List<string>();
        var scannedCount = 0;
        foreach (var filePath in Directory.EnumerateFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            scannedCount++;
            if (ShouldIncludeFolderFile(filePath, showHidden))
                candidates.Add(filePath);

            // Progress is reported on the first file and every 16th after it to limit update
            // traffic.
            if (scannedCount == 1 || scannedCount % 16 == 0)
                progress?.Report(GetFolderEnumerationProgress(scannedCount));
        }

        // Enumeration covers 0.05 to 0.70, date reading covers 0.72 to 0.94, and 1.0 marks the
        // end.
        progress?.Report(0.72);
        var sorted = SortFiles(candidates, sortOrder, desc, progress, cancellationToken);

        progress?.Report(1.0);
        return sorted;
    }

    internal static List<string> SortFiles(
        List<string> candidates,
        ImageSortOrder sortOrder,
        bool desc,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        return sortOrder switch
        {
            ImageSortOrder.Date => SortFilesByDate(candidates, desc, progress, cancellationToken),
            ImageSortOrder.Alphabetical => SortFilesByName(candidates, desc),
            ImageSortOrder.Random => SortFilesByName(candidates, false),
            _ => candidates,
        };
    }

    private static bool ShouldIncludeFolderFile(string filePath, bool showHidden)
    {
        var ext = Path.GetExtension(filePath);
        if (!SupportedExtensions.Contains(ext)) return false;

        if (!showHidden)
        {
            try
            {
                var attrs = File.GetAttributes(filePath);
                if (attrs.HasFlag(FileAttributes.Hidden)) return false;
            }
            catch
            {
                // A file whose attributes cannot be read is excluded rather than risking a hidden
                // file being shown.
                return false;
            }
        }

        return true;
    }

    private static List<string> SortFilesByDate(
        List<string> files,
        bool desc,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (files.Count == 0) return files;

        // Each timestamp is read once, with a file-system call, instead of on every comparison
        // during sorting.
        var keyed = new List<(string Path, DateTime SortableDate)>(files.Count);
        for (var i = 0; i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            keyed.Add((files[i], GetFileDateFast(files[i])));
            if ((i == 0 || (i + 1) % 16 == 0 || i == files.Count - 1) && progress != null)
            {
                var ratio = (double)(i + 1) / files.Count;
                // Maps item progress onto 0.72 to 0.94. For example, 50 of 100 files gives 0.72 +
                // 0.22 × 0.5 = 0.83.
                progress.Report(0.72 + 0.22 * ratio);
            }
        }

        progress?.Report(0.96);
        if (!desc)
            return keyed.OrderBy(f => f.SortableDate).Select(f => f.Path).ToList();

        return keyed.OrderByDescending(f => f.SortableDate).Select(f => f.Path).ToList();
    }

    private static List<string> SortFilesByName(List<string> files, bool desc)
    {
        if (!desc)
            return files.OrderBy(f => Path.GetFileName(f), NaturalStringComparer.Instance).ToList();

        return files.OrderByDescending(f => Path.GetFileName(f), NaturalStringComparer.Instance).ToList();
    }

    private static double GetFolderEnumerationProgress(int scannedCount)
    {
        // Smooth early feedback: approaches 70% of the bar as the scanned count grows.
        var normalized = 1.0 - Math.Exp(-scannedCount / 180.0);
        // Scaled from 0.05 to 0.70. For example, 180 files gives 1 - e^-1 ≈ 0.632, so 0.05 + 0.65
        // × 0.632 ≈ 0.46. The value never reaches 0.70, however many files there are.
        return 0.05 + (0.70 - 0.05) * normalized;
    }

    public static string? GetFirstFileInFolder(string folderPath, ImageSortOrder sortOrder, SortDirection sortDirection)
    {
        return GetSortedFilesInFolder(folderPath, sortOrder, sortDirection).FirstOrDefault();
    }

    private static DateTime GetFileDateFast(string filePath)
    {
        try
        {
            return File.GetLastWriteTimeUtc(filePath);
        }
        catch
        {
            // Unreadable files get the minimum date and sort to the start in ascending order.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Refines a previously loaded Date-sorted list by replacing filesystem timestamps
    /// with EXIF/metadata-aware dates. EXIF reads run without _lock; the result is
    /// published under _lock only when the snapshot's sort state still matches, and the
    /// watcher may have mutated _files meanwhile (file added/renamed/deleted).
    /// </summary>
    public void RefineSortWithExif(CancellationToken token)
    {
        ImageSortOrder sortSnapshot;
        SortDirection dirSnapshot;
        List<string> pathsSnapshot;

        lock (_lock)
        {
            if (_sortOrder != ImageSortOrder.Date || _preserveOrder)
                return;
            sortSnapshot = _sortOrder;
            dirSnapshot = _sortDirection;
            // A copy is taken so the slow metadata reads below can run without holding the lock.
            pathsSnapshot = _files.ToList();
        }

        // Keys match case-insensitively, the same way every path lookup in this class compares.
        var dateMap = new Dictionary<string, DateTime>(pathsSnapshot.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var path in pathsSnapshot)
        {
            if (token.IsCancellationRequested) return;
            dateMap[path] = GetSmartDate(path);
        }

        if (token.IsCancellationRequested) return;

        // Paths whose date could not be read sort as DateTime.MinValue, so they go first in
        // ascending order and last in descending order.
        var refined = dirSnapshot == SortDirection.Descending
            ? pathsSnapshot.OrderByDescending(f => dateMap.GetValueOrDefault(f, DateTime.MinValue)).ToList()
            : pathsSnapshot.OrderBy(f => dateMap.GetValueOrDefault(f, DateTime.MinValue)).ToList();

        lock (_lock)
        {
            // Sort state is checked again under the lock because it may have changed while dates
            // were read; a stale order is dropped rather than published.
            if (token.IsCancellationRequested
                || _sortOrder != sortSnapshot
                || _sortDirection != dirSnapshot
                || _preserveOrder)
            {
                return;
            }

            var currentFile = CurrentFileUnsafe;
            // The watcher may have added, removed or renamed entries since the snapshot, so the
            // refined order is merged with the live list instead of replacing it.
            _files = ReconcileRefinedOrder(refined, _files);
            BumpFileListVersionUnsafe();

            if (currentFile != null)
            {
                var newIndex = _files.FindIndex(f => string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase));
                _currentIndex = newIndex >= 0 ? newIndex : Math.Min(_currentIndex, _files.Count - 1);
            }
        }

        // Raised outside the lock so handlers can call back into this service without deadlocking.
        FileListChanged?.Invoke();
    }

    /// <summary>
    /// Builds the published file list after a background re-sort while _files may have been
    /// mutated by the FileSystemWatcher (renamed/added/removed). Keeps paths present in
    /// both sides; appends any current path missing from the refined order. Paths dropped
    /// by the watcher are not resurrected.
    /// </summary>
    internal static List<string> ReconcileRefinedOrder(
        IReadOnlyList<string> refinedOrder,
        IReadOnlyList<string> currentFiles)
    {
        var currentSet = new HashSet<string>(currentFiles, StringComparer.OrdinalIgnoreCase);
        var refinedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>(currentFiles.Count);

        // Only paths still in the current list are kept, in refined order; the refined set also
        // drops duplicates. For example, refined [b, a, c] with current [a, b, d] gives [b, a, d].
        foreach (var path in refinedOrder)
        {
            if (currentSet.Contains(path) && refinedSet.Add(path))
                result.Add(path);
        }

        // Paths added since the snapshot have no refined date, so they are appended at the end in
        // their current relative order.
        foreach (var path in currentFiles)
        {
            if (refinedSet.Add(path))
                result.Add(path);
        }

        return result;
    }

    internal static DateTime GetSmartDate(string filePath)
    {
        if (ImageMetadataService.SupportsStructuredMetadata(Path.GetExtension(filePath)))
        {
            try
            {
                var directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(filePath);
                var exifDir = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();

                // The EXIF date has no time zone and is compared with the local file times used
                // as the fallback.
                if (exifDir != null && MetadataExtractor.DirectoryExtensions.TryGetDateTime(exifDir, ExifDirectoryBase.TagDateTimeOriginal, out var parsed))
                {
                    return parsed;
                }
            }
            catch { }
        }

        try
        {
            var fileInfo = new FileInfo(filePath);
            // The earlier of the write and creation times is used, because a copied file gets a
            // new creation time but keeps its write time.
            return fileInfo.LastWriteTime < fileInfo.CreationTime ? fileInfo.LastWriteTime : fileInfo.CreationTime;
        }
        catch { }

        return DateTime.MinValue;
    }

    private void SetupWatcher()
    {
        // With no usable folder there is no watcher, and Suspend or Resume calls do nothing.
        if (string.IsNullOrWhiteSpace(_folder) || !Directory.Exists(_folder))
        {
            _watcher = null;
            return;
        }

        try
        {
            _watcher = new FileSystemWatcher(_folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            _watcher.Created += OnFileSystemChanged;
            _watcher.Deleted += OnFileSystemChanged;
            _watcher.Renamed += OnFileSystemChanged;
            // Content changes go through a separate handler because they do not change the list.
            _watcher.Changed += OnFileContentChanged;
        }
        catch
        {
            // Watcher setup can fail on network drives, etc.
        }
    }

    private void OnFileContentChanged(object? sender, FileSystemEventArgs e)
    {
        var ext = Path.GetExtension(e.FullPath);
        if (!SupportedExtensions.Contains(ext)) return;

        // Debounce: some apps fire multiple Changed events in rapid succession
        var now = DateTime.UtcNow;
        // Content events closer together than 300 ms are collapsed into one. This shared timestamp
        // covers all files, so a second file changed within the window is skipped too.
        if ((now - _lastContentEvent).TotalMilliseconds < 300) return;
        _lastContentEvent = now;

        // The handler receives the changed path, so the caller doesn't need to
        // re-read CurrentFile — which could have advanced while queued on the UI thread.
        FileContentChanged?.Invoke(e.FullPath);
    }

    private void OnFileSystemChanged(object? sender, FileSystemEventArgs e)
    {
        if (e is RenamedEventArgs renamed)
        {
            // Renames are handled before the extension filter because the old or new name may be
            // the only one with a supported extension.
            if (_preserveOrder)
            {
                // A rename within an explicit list updates that entry in place.
                if (ApplyPreserveOrderRename(renamed.OldFullPath, renamed.FullPath))
                    FileListChanged?.Invoke();
            }
            else
            {
                // Any rename invalidates the cached folder list, because its paths become stale.
                _isDirty = true;
                FileListChanged?.Invoke();
            }
            return;
        }

        var ext = Path.GetExtension(e.FullPath);
        if (!SupportedExtensions.Contains(ext)) return;

        if (e.ChangeType == WatcherChangeTypes.Deleted)
        {
            var deletedPath = e.FullPath;
            // Wait briefly before deciding the change is real deletion. Some editors remove the
            // old file first and recreate it moments later with the same path.
            _ = Task.Delay(500).ContinueWith(_ =>
            {
                if (File.Exists(deletedPath))
                {
                    FileContentChanged?.Invoke(deletedPath);
                    return;
                }

                // Mutate _files and read _currentIndex under _lock; the
                // navigation methods and EnsureLoaded all take this lock.
                bool wasCurrent = false;
                string? fileToLoad = null;

                if (_preserveOrder)
                {
                    // This runs on a thread-pool continuation, so every read and write of the list
                    // and index must hold the lock.
                    lock (_lock)
                    {
                        var removedIndex = _files.FindIndex(f => string.Equals(f, deletedPath, StringComparison.OrdinalIgnoreCase));
                        if (removedIndex >= 0)
                        {
                            wasCurrent = removedIndex == _currentIndex;
                            _files.RemoveAt(removedIndex);
                            BumpFileListVersionUnsafe();

                            // Index rules after removal: an empty list gives -1; a current index
                            // past the end is clamped to the last entry; an index after the
                            // removed one moves down by one so it keeps the same file.
                            if (_files.Count == 0)
                                _currentIndex = -1;
                            else if (wasCurrent)
                            {
                                if (_currentIndex >= _files.Count)
                                    _currentIndex = _files.Count - 1;
                                fileToLoad = CurrentFileUnsafe;
                            }
                            else
                            {
                                if (_currentIndex >= _files.Count)
                                    _currentIndex = _files.Count - 1;
                                else if (_currentIndex > removedIndex)
                                    _currentIndex--;
                            }
                        }
                    }

                    FileListChanged?.Invoke();
                }
                else
                {
                    // Only whether the deleted file was current is checked here. A reload is
                    // forced at once only in that case, so the replacement file can be reported in
                    // the event.
                    lock (_lock)
                    {
                        wasCurrent = string.Equals(CurrentFileUnsafe, deletedPath, StringComparison.OrdinalIgnoreCase);
                    }

                    _isDirty = true;
                    if (wasCurrent)
                    {
                        lock (_lock)
                        {
                            EnsureLoaded();  // refresh list and position
                            fileToLoad = _files.Count > 0 ? CurrentFileUnsafe : null;
                        }
                    }

                    FileListChanged?.Invoke();
                }

                if (wasCurrent)
                    CurrentFileDeletedExternally?.Invoke(fileToLoad);
            });
        }
        else if (_preserveOrder)
        {
            if (e.ChangeType == WatcherChangeTypes.Created && ApplyPreserveOrderCreate(e.FullPath))
                FileListChanged?.Invoke();
        }
        else
        {
            // Debounce: some apps fire multiple events in rapid succession (e.g. delete+create, Affinity/Photoshop)
            var now = DateTime.UtcNow;
            // Add and create events share a 200 ms window, so a burst causes one reload signal.
            if ((now - _lastWatcherEvent).TotalMilliseconds < 200) return;
            _lastWatcherEvent = now;

            _isDirty = true;
            FileListChanged?.Invoke();
        }
    }

    internal bool ApplyPreserveOrderCreate(string fullPath)
    {
        lock (_lock)
        {
            // Created events for paths already listed are ignored, so repeated events add no
            // duplicates.
            if (_files.Contains(fullPath, StringComparer.OrdinalIgnoreCase))
                return false;

            _files.Add(fullPath);
            BumpFileListVersionUnsafe();
            return true;
        }
    }

    internal bool ApplyPreserveOrderRename(string oldFullPath, string newFullPath)
    {
        var isSupported = SupportedExtensions.Contains(Path.GetExtension(newFullPath));

        lock (_lock)
        {
            var idx = _files.FindIndex(f => string.Equals(f, oldFullPath, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // When the new name is still supported, the entry is replaced in place, so its
                // position and the current index stay the same.
                if (isSupported)
                {
                    _files[idx] = newFullPath;
                    BumpFileListVersionUnsafe();
                    return true;
                }

                // When the new name is not supported, the entry is removed and the current index
                // is adjusted the same way as for a deletion.
                _files.RemoveAt(idx);
                BumpFileListVersionUnsafe();

                if (_files.Count == 0)
                    _currentIndex = -1;
                else if (_currentIndex >= _files.Count)
                    _currentIndex = _files.Count - 1;
                else if (_currentIndex > idx)
                    _currentIndex--;

                return true;
            }

            // A file renamed into a supported extension is appended, unless it is already listed.
            if (isSupported && !_files.Contains(newFullPath, StringComparer.OrdinalIgnoreCase))
            {
                _files.Add(newFullPath);
                BumpFileListVersionUnsafe();
                return true;
            }
        }

        return false;
    }

    public void ChangeFolder(string newFolder)
    {
        lock (_lock)
        {
            _isExplicitList = false;
            _preserveOrder = false;
            _folder = newFolder;
            _files.Clear();
            _currentIndex = -1;
            _isDirty = true;
            BumpFileListVersionUnsafe();
        }

        // The old watcher is disposed first, so events from the previous folder cannot modify the
        // new list.
        _watcher?.Dispose();
        SetupWatcher();
    }

    /// <summary>
    /// Sets the file list from a known folder with pre-resolved files and starting file.
    /// </summary>
    public void SetFolderFiles(string folder, List<string> files, string startFile)
    {
        lock (_lock)
        {
            _isExplicitList = false;
            _preserveOrder = false;
            _folder = folder;
            _files = files.ToList();
            // The list given is trusted as already sorted, and no scan runs until something
            // invalidates it.
            _isDirty = false;
            BumpFileListVersionUnsafe();
            var idx = _files.FindIndex(f => string.Equals(f, startFile, StringComparison.OrdinalIgnoreCase));
            // A start file that is not in the list falls back to the first entry, or -1 when the
            // list is empty.
            _currentIndex = idx >= 0 ? idx : (_files.Count > 0 ? 0 : -1);
        }

        _watcher?.Dispose();
        SetupWatcher();
    }

    /// <summary>
    /// Sets the file list from an explicit list (e.g. dropped files),
    /// bypassing folder scan and sort. If the user changes sort order,
    /// the explicit list is re-sorted.
    /// </summary>
    public void SetExplicitFiles(List<string> files, string startFile, bool preserveOrder = false, bool preFiltered = false)
    {
        lock (_lock)
        {
            _isExplicitList = true;
            _preserveOrder = preserveOrder;
            _folder = Path.GetDirectoryName(startFile) ?? "";
            // A preserved order skips the existence check, and preFiltered skips all filtering.
            _files = preFiltered
                ? files.ToList()
                : preserveOrder
                    ? files.Where(f => IsSupportedFile(f)).ToList()
                    : files.Where(f => File.Exists(f) && IsSupportedFile(f)).ToList();
            _isDirty = false;
            BumpFileListVersionUnsafe();
            var idx = _files.FindIndex(f => string.Equals(f, startFile, StringComparison.OrdinalIgnoreCase));
            // A missing start file gives 0 even when the list is empty, where CurrentFile reads as
            // null.
            _currentIndex = idx >= 0 ? idx : 0;
        }

        if (preserveOrder)
        {
            // Re-arm the watcher so the preserved list tracks folder changes too.
            _watcher?.Dispose();
            SetupWatcher();
        }
        else
        {
            // Without a preserved order there is no watcher, so an explicit list changes only
            // through re-sorting, which drops missing files.
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }

    public static bool IsSupportedFile(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        return SupportedExtensions.Contains(ext);
    }

    private static bool ExplorerShowsHiddenFiles()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced");
            return key?.GetValue("Hidden") is int v && v == 1;
        }
        catch
        {
            return false;
        }
    }

    // ---- Natural string comparison (1.9 sorts before 1.10) ----

    private class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new();

        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string x, string y);

        public int Compare(string? x, string? y)
        {
            // Null sorts before any string.
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            // Uses the Windows shell's logical ordering, where digit runs compare as numbers.
            return StrCmpLogicalW(x, y);
        }
    }
}
