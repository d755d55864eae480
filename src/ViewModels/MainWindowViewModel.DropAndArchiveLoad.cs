/*
 * Routes paths dropped onto the window to one of four loaders: a lone folder, a mixed selection
 * that includes folders, the first archive, or one or more image files. It also opens archives
 * into an in-memory key list, re-sorts that list, and leaves archive mode. Two counters,
 * _pendingFolderLoadVersion and _archiveLoadVersion, let async loads detect that a newer drop or
 * archive load has replaced them; each await is followed by a version check before any state
 * changes. Folder and selection loads keep their current mode until they have files to show. They
 * pass spinner responsibility to LoadCurrentImage through a handoff flag checked in their finally
 * blocks.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using WpfSize = System.Windows.Size;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Sorts the dropped paths into three lists of full paths, deduplicated case-insensitively.
    /// Branches are tried in order: only one folder, then any folder, then archives and images. For
    /// example, dropping one folder together with a.jpg skips the first branch and goes to
    /// LoadDroppedSelectionAsync with every dropped path.
    /// </summary>
    public void HandleDrop(string[] files)
    {
        // Because of the case-insensitive Distinct, "C:\Pics" and "c:\pics" count as one folder,
        // so dropping the same folder twice still takes the single-folder branch.
        var folders = files.Where(Directory.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var archives = files.Where(f => File.Exists(f) && ArchiveService.IsArchiveFile(f))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var imageFiles = files.Where(f => File.Exists(f) && ImageNavigationService.IsSupportedFile(f))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only a pure single-folder drop gets the folder loader, with Explorer ordering and
        // resume; any extra file or archive rules it out.
        if (folders.Count == 1 && archives.Count == 0 && imageFiles.Count == 0)
        {
            // Bumping the archive version and the folder version makes any in-flight archive,
            // folder or selection load fail its next version check; the new value is what the
            // started load compares against later.
            CancelPendingArchiveLoad();
            var loadVersion = Interlocked.Increment(ref _pendingFolderLoadVersion);
            _ = LoadDroppedFolderAsync(folders[0], loadVersion);
            return;
        }

        if (folders.Count > 0)
        {
            CancelPendingArchiveLoad();
            var loadVersion = Interlocked.Increment(ref _pendingFolderLoadVersion);
            // The raw dropped array is passed rather than the filtered lists, so the expansion
            // service sees every path the user dropped.
            _ = LoadDroppedSelectionAsync(files, loadVersion);
            return;
        }

        // These checks look only at the names, unlike the lists above, which also require the file
        // to exist on disk.
        if (!files.Any(f => ArchiveService.IsArchiveFile(f)) &&
            !files.Any(f => ImageNavigationService.IsSupportedFile(f)))
            return; // unsupported file type - ignore

        // Clear any pending folder load and feedback
        Interlocked.Increment(ref _pendingFolderLoadVersion);
        CancelFolderLoadFeedback();
        CancelPendingArchiveLoad();

        // The current folder's position is saved and other modes are left synchronously here,
        // before anything new is loaded.
        SaveFolderPosition();
        EndFolderResumeSession();
        ExitMtpMode();
        // ExitArchiveMode also cancels any pending archive load and saves the archive position
        // before clearing archive state.
        if (_isArchiveMode)
            ExitArchiveMode();

        // Check if any of the dropped files is an archive file
        var archiveFile = files.FirstOrDefault(f => ArchiveService.IsArchiveFile(f));
        // Only the first archive in the drop is opened; other archives and image files in the same
        // drop are ignored.
        if (archiveFile != null)
        {
            // The returned task is discarded; LoadArchive catches its own failures and reports
            // them through ErrorToastRequested.
            _ = LoadArchive(Path.GetFullPath(archiveFile));
            return;
        }

        // This list keeps the order of the dropped array, which decides the start file when the
        // current image is not part of the selection.
        var imageFilesOnly = files.Where(f => ImageNavigationService.IsSupportedFile(f))
            .Select(f => Path.GetFullPath(f)).ToList();

        if (imageFilesOnly.Count == 0) return;

        if (_isClipboardMode)
            IsClipboardMode = false;

        // Start file rule: if the image already on screen is in the selection it stays current,
        // otherwise the first dropped file is used. For example, viewing b.jpg and dropping a.jpg
        // and b.jpg keeps b.jpg current.
        if (imageFilesOnly.Count > 1)
        {
            // Multiple files - use explicit file list to show only selected files
            var currentFile = _navigation.CurrentFile;
            var startFile = imageFilesOnly[0];

            if (currentFile != null &&
                imageFilesOnly.Any(f => string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase)))
            {
                startFile = currentFile;
            }

            _navigation.SetExplicitFiles(imageFilesOnly, startFile, false, preFiltered: false);
            InvalidatePreloadCache();

            // The counters are copied from the navigator after its list is replaced, so the bound
            // position and count reflect the new selection.
            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            RefreshNavigationChromeState(true);

            // The image is reloaded only when the start file differs from what is already
            // displayed, which avoids a redundant decode.
            if (!string.Equals(startFile, currentFile, StringComparison.OrdinalIgnoreCase))
                LoadCurrentImage();

            // Kick off the explorer ordering read in the background so it doesn't block the UI.
            // The Explorer order is read on an STA thread, as COM shell calls need that apartment.
            // It is a background thread so it cannot keep the process alive on exit.
            var sortThread = new Thread(() =>
                ReorderSelectionFromExplorerBackground(imageFilesOnly));
            sortThread.SetApartmentState(ApartmentState.STA);
            sortThread.IsBackground = true;
            // The selection is already navigable at this point; the Explorer-order read runs
            // separately and does not delay the return.
            sortThread.Start();
            return;
        }

        // Single file
        var file = imageFilesOnly[0];
        // GetDirectoryName yields null only for a root or null path, in which case there is no
        // folder to navigate.
        var folder = Path.GetDirectoryName(file);
        if (folder == null) return;

        // The folder is rescanned when the navigator holds an explicit list, such as one from an
        // earlier multi-file drop, even if the folder is the same, or when the folder differs.
        // Dropping another image from the folder already open only navigates to it.
        if (_navigation.IsExplicitList || !string.Equals(folder, _navigation.Folder, StringComparison.OrdinalIgnoreCase))
        {
            _navigation.ChangeFolder(folder);
            ApplyFolderSortOrder(folder);
            InvalidatePreloadCache();
        }
        _navigation.NavigateTo(file);
        // The file is recorded in the recent list as a non-archive entry before its image is
        // loaded.
        _recentService.Add(file, false);
        LoadCurrentImage();
        
        // Capture values before starting background thread
        // The sort settings are copied here because the background thread must not read fields the
        // UI thread may change meanwhile.
        var capturedSortOrder = _sortOrder;
        var capturedSortDirection = _sortDirection;
        
        // Uses the captured file path and sort settings, not the fields, inside the thread body.
        var thread = new Thread(() => LoadExplorerFileListBackground(file, capturedSortOrder, capturedSortDirection));
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Expands a mixed drop into an ordered image list on the thread pool, using the default sort
    /// order ascending. After the await it returns early if superseded or empty, and only then
    /// leaves the current mode. The spinner predicate and the finally block share the two local
    /// flags.
    /// </summary>
    private async Task LoadDroppedSelectionAsync(string[] paths, int loadVersion)
    {
        // selectionLoadCompleted is read by the delayed-spinner predicate. handoffToImageLoad
        // means LoadCurrentImage owns the spinner, so the finally block must not hide it.
        var selectionLoadCompleted = false;
        var handoffToImageLoad = false;

        CancelFolderLoadFeedback();
        using var feedbackCts = new CancellationTokenSource();
        // Registering this source lets a later CancelFolderLoadFeedback call cancel both the
        // spinner and the expansion of this load.
        _folderLoadFeedbackCts = feedbackCts;

        StartDelayedSpinner(() => selectionLoadCompleted, feedbackCts.Token);
        LoadProgressChanged?.Invoke(0);

        try
        {
            var orderedFiles = await Task.Run(
                () => DroppedPathSelectionService.ExpandToImageFiles(
                    paths,
                    _preferences.DefaultSortOrder,
                    SortDirection.Ascending,
                    feedbackCts.Token),
                feedbackCts.Token);
            // A superseded or empty result returns without touching the mode or the navigator; the
            // finally block still hides the spinner if this load is current.
            if (loadVersion != Volatile.Read(ref _pendingFolderLoadVersion) || orderedFiles.Count == 0)
                return;

            SaveFolderPosition();
            EndFolderResumeSession();
            ExitMtpMode();
            if (_isArchiveMode)
                ExitArchiveMode();
            if (_isClipboardMode)
                IsClipboardMode = false;

            var currentFile = _navigation.CurrentFile;
            var startFile = currentFile != null &&
                orderedFiles.Any(f => string.Equals(f, currentFile, StringComparison.OrdinalIgnoreCase))
                ? currentFile
                : orderedFiles[0];

            // The initial load is needed only when the start file is not the one already shown,
            // mirroring the synchronous multi-file branch.
            var needsInitialLoad = !string.Equals(startFile, currentFile, StringComparison.OrdinalIgnoreCase);
            selectionLoadCompleted = true;
            handoffToImageLoad = needsInitialLoad;

            _navigation.SetExplicitFiles(orderedFiles, startFile, false, preFiltered: false);
            InvalidatePreloadCache();

            // Selection list order is already computed; reflect that in the View menu.
            _sortOrder = ImageSortOrder.Folder;
            _sortDirection = SortDirection.Ascending;
            // The fields were written directly, so change notifications are raised by hand to
            // update the View menu.
            OnPropertyChanged(nameof(SortOrder));
            OnPropertyChanged(nameof(SortDirection));

            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            RefreshNavigationChromeState(true);

            if (needsInitialLoad)
                LoadCurrentImage();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // If loading fails, don't show any image
        }
        finally
        {
            // Marking completion first stops a spinner that has not appeared yet. The version
            // check keeps a newer load's spinner visible. For example, if load 4 finishes after
            // load 5 started, load 4 does not hide load 5's spinner.
            selectionLoadCompleted = true;
            if (ReferenceEquals(_folderLoadFeedbackCts, feedbackCts))
                _folderLoadFeedbackCts = null;
            feedbackCts.Cancel();
            if (!handoffToImageLoad && loadVersion == Volatile.Read(ref _pendingFolderLoadVersion))
                SpinnerRequested?.Invoke(false);
        }
    }

    /// <summary>
    /// Loads a single dropped folder by racing an Explorer sort-order query against a plain
    /// directory scan. The first usable answer wins, and an empty or failed Explorer result falls
    /// back to the scan. As in the selection loader, modes are left only once there are files, and
    /// the spinner is handed to LoadCurrentImage on success.
    /// </summary>
    private async Task LoadDroppedFolderAsync(string droppedFolder, int loadVersion)
    {
        var folderLoadCompleted = false;
        var handoffToImageLoad = false;

        CancelFolderLoadFeedback();
        using var feedbackCts = new CancellationTokenSource();
        _folderLoadFeedbackCts = feedbackCts;

        StartDelayedSpinner(() => folderLoadCompleted, feedbackCts.Token);
        LoadProgressChanged?.Invoke(0);

        // Progress<T> captures the synchronization context at construction, so reports reach
        // LoadProgressChanged on the UI thread; reports from a superseded or cancelled load are
        // dropped.
        var folderProgress = new Progress<double>(p =>
        {
            if (loadVersion != Volatile.Read(ref _pendingFolderLoadVersion) || feedbackCts.IsCancellationRequested)
                return;

            LoadProgressChanged?.Invoke(p);
        });

        // Linked to the feedback source so cancelling the feedback also stops the scan, while the
        // scan alone can be cancelled once Explorer wins.
        using var folderScanCts = CancellationTokenSource.CreateLinkedTokenSource(feedbackCts.Token);

        try
        {
            // Do both the Explorer sort-order query and the file scan in parallel and use
            // whichever finishes first. The folder scan serves as the fallback.
            var explorerOrderedTask = StaThreadTaskRunner.RunAsync(() =>
            {
                try
                {
                    // Any failure in the Explorer query, like an unsupported folder, becomes null
                    // through the catch below, which makes the scan the fallback.
                    var ordered = ExplorerSortService.GetExplorerFileListForFolder(droppedFolder);
                    return ordered?
                        .Where(ImageNavigationService.IsSupportedFile)
                        .Select(Path.GetFullPath)
                        .ToList();
                }
                catch { return null; }
            });

            var folderFilesTask = Task.Run(() =>
                ImageNavigationService.GetSortedFilesInFolder(
                    droppedFolder,
                    _preferences.DefaultSortOrder,
                    SortDirection.Ascending,
                    folderProgress,
                    folderScanCts.Token),
                folderScanCts.Token);

            // WhenAny does not throw for a faulted or cancelled task; failures surface only when
            // the chosen task is awaited.
            var completedFirst = await Task.WhenAny(explorerOrderedTask, folderFilesTask);

            // Guard: if we've been superseded, do nothing.
            if (loadVersion != Volatile.Read(ref _pendingFolderLoadVersion))
                return;

            // If Explorer answered first, use its order.
            if (completedFirst == explorerOrderedTask)
            {
                var explorerFiles = await explorerOrderedTask;
                if (loadVersion != Volatile.Read(ref _pendingFolderLoadVersion))
                    return;

                // A null or empty Explorer answer falls through to awaiting the scan instead of
                // showing nothing.
                if (explorerFiles != null && explorerFiles.Count > 0)
                {
                    // The current mode is left only once the folder has images to show.
                    SaveFolderPosition();
                    EndFolderResumeSession();
                    ExitMtpMode();
                    if (_isArchiveMode)
                        ExitArchiveMode();
                    if (_isClipboardMode)
                        IsClipboardMode = false;

                    folderLoadCompleted = true;
                    handoffToImageLoad = true;
                    // The scan is no longer needed once Explorer's list is used; cancelling it
                    // stops its work and its progress reports.
                    folderScanCts.Cancel();

                    _navigation.SetExplicitFiles(explorerFiles, explorerFiles[0], true, preFiltered: false);
                    InvalidatePreloadCache();
                    _sortOrder = ImageSortOrder.Folder;
                    _sortDirection = SortDirection.Ascending;
                    OnPropertyChanged(nameof(SortOrder));
                    OnPropertyChanged(nameof(SortDirection));
                    BeginFolderResumeSession(droppedFolder, allowPrompt: true);
                    LoadCurrentImage();
                    TryPromptFolderResume();
                    return;
                }
            }

            // Otherwise use the folder scan result.
            var files = await folderFilesTask;
            // Awaiting a cancelled or faulted scan throws, which lands in the catch blocks below
            // and leaves the current view unchanged.
            if (loadVersion != Volatile.Read(ref _pendingFolderLoadVersion) || files.Count == 0)
                return;

            SaveFolderPosition();
            EndFolderResumeSession();
            ExitMtpMode();
            if (_isArchiveMode)
                ExitArchiveMode();
            if (_isClipboardMode)
                IsClipboardMode = false;

            folderLoadCompleted = true;
            handoffToImageLoad = true;

            // The folder's sort order is applied before the files are handed to the navigator, and
            // the first scanned file becomes current.
            ApplyFolderSortOrder(droppedFolder);
            _navigation.SetFolderFiles(droppedFolder, files, files[0]);
            InvalidatePreloadCache();
            BeginFolderResumeSession(droppedFolder, allowPrompt: true);
            LoadCurrentImage();
            TryPromptFolderResume();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // If folder loading fails, don't show any image
        }
        finally
        {
            // Same spinner and ownership cleanup as in LoadDroppedSelectionAsync.
            folderLoadCompleted = true;
            if (ReferenceEquals(_folderLoadFeedbackCts, feedbackCts))
                _folderLoadFeedbackCts = null;
            feedbackCts.Cancel();
            if (!handoffToImageLoad && loadVersion == Volatile.Read(ref _pendingFolderLoadVersion))
                SpinnerRequested?.Invoke(false);
        }
    }

    /// <summary>
    /// Cancels the previous archive load's token, installs a fresh source and bumps the version.
    /// For example, opening A gets version 5; opening B then gets 6, and A's next
    /// IsArchiveLoadCurrent check fails on both token and version.
    /// </summary>
    private (int LoadVersion, CancellationTokenSource LoadCts) BeginArchiveLoad()
    {
        _archiveLoadCts?.Cancel();
        var archiveLoadCts = new CancellationTokenSource();
        _archiveLoadCts = archiveLoadCts;

        return (Interlocked.Increment(ref _archiveLoadVersion), archiveLoadCts);
    }

    /// <summary>
    /// Bumps the version without creating a new source, so any in-flight LoadArchive stops at its
    /// next check and no new load is started.
    /// </summary>
    private void CancelPendingArchiveLoad()
    {
        Interlocked.Increment(ref _archiveLoadVersion);
        _archiveLoadCts?.Cancel();
    }

    /// <summary>
    /// A load is current only if it was not cancelled and no newer Begin or Cancel call has bumped
    /// the version since.
    /// </summary>
    private bool IsArchiveLoadCurrent(int loadVersion, CancellationToken token) =>
        !token.IsCancellationRequested && loadVersion == Volatile.Read(ref _archiveLoadVersion);

    /// <summary>
    /// Opens an archive in stages on the thread pool. It checks whether listing needs a password,
    /// opens a session with retries on wrong passwords, and probes data encryption when no password
    /// was given. It then reopens the session with the accepted password if needed and switches the
    /// view into archive mode. Every await is followed by IsArchiveLoadCurrent, so a newer load or
    /// an exit stops this one.
    /// </summary>
    public async Task LoadArchive(string archivePath)
    {
        var (loadVersion, archiveLoadCts) = BeginArchiveLoad();
        var token = archiveLoadCts.Token;
        // The local session owns any opened session until it is moved into _archiveSession; the
        // finally block disposes it on every early return.
        ArchiveService.ArchiveSession? session = null;

        try
        {
            SaveFolderPosition();
            EndFolderResumeSession();
            ExitMtpMode();
            if (_isClipboardMode)
                IsClipboardMode = false;

            // Check if archive requires a password just to open (e.g. encrypted headers)
            string? password = null;
            bool showError = false;
            // Some archives cannot even list entries without a password; that case is detected
            // before any session is opened.
            var needsPassword = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                return ArchiveService.RequiresPasswordToListEntries(archivePath);
            }, token);
            if (!IsArchiveLoadCurrent(loadVersion, token)) return;

            if (needsPassword)
            {
                // Headers are encrypted, must ask for password first
                password = PasswordWindowRequested?.Invoke(archivePath, false);
                // A null result from the prompt means the user cancelled, or no handler is
                // attached, and the load stops.
                if (!IsArchiveLoadCurrent(loadVersion, token) || password == null) return; // User cancelled
            }

            // Open archive with password to enumerate entries
            List<ArchiveService.ArchiveEntryInfo> entries;
            // Retries opening until it succeeds. Cryptographic errors and "Data Error" messages
            // reprompt for a password, and any other error shows a toast and stops.
            while (true)
            {
                try
                {
                    (session, entries) = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var openedSession = ArchiveService.OpenSession(archivePath, password);
                        // If enumerating entries throws, the just-opened session is disposed here,
                        // because it never reaches the caller.
                        try
                        {
                            return (openedSession, openedSession.Entries.ToList());
                        }
                        catch
                        {
                            openedSession.Dispose();
                            throw;
                        }
                    }, token);
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                    break;
                }
                catch (SharpCompress.Common.CryptographicException)
                {
                    // Wrong password
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                    session?.Dispose();
                    session = null;
                    password = PasswordWindowRequested?.Invoke(archivePath, showError);
                    if (!IsArchiveLoadCurrent(loadVersion, token) || password == null) return;
                    // showError is false for the loop's first prompt and true for every later one,
                    // so repeat prompts can signal a wrong password.
                    showError = true;
                }
                catch (Exception ex) when (ex.Message.Contains("Data Error", StringComparison.OrdinalIgnoreCase))
                {
                    // Also catch Data Error which is returned for wrong passwords on encrypted headers
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                    session?.Dispose();
                    session = null;
                    password = PasswordWindowRequested?.Invoke(archivePath, showError);
                    if (!IsArchiveLoadCurrent(loadVersion, token) || password == null) return;
                    showError = true;
                }
                catch (Exception ex)
                {
                    if (IsArchiveLoadCurrent(loadVersion, token))
                        ErrorToastRequested?.Invoke($"Failed to open archive: {ex.Message}");
                    return;
                }
            }

            if (!IsArchiveLoadCurrent(loadVersion, token)) return;

            // An archive that opens but lists no image entries shows a toast and stays out of
            // archive mode.
            if (entries.Count == 0)
            {
                ToastRequested?.Invoke("No images in archive");
                return;
            }

            // If no password and archive is encrypted, verify by extracting first entry
            if (password == null)
            {
                try
                {
                    var isEncrypted = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        return ArchiveService.IsEncrypted(archivePath);
                    }, token);
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                    if (isEncrypted)
                    {
                        while (true)
                        {
                            password = PasswordWindowRequested?.Invoke(archivePath, showError);
                            if (!IsArchiveLoadCurrent(loadVersion, token) || password == null) return;
                            try
                            {
                                var testBytes = await Task.Run(() =>
                                {
                                    token.ThrowIfCancellationRequested();
                                    return ArchiveService.ExtractEntry(archivePath, 0, password);
                                }, token);
                                if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                                // A null extraction result counts as a wrong password, just like
                                // an exception from the extraction.
                                if (testBytes != null)
                                    break;
                                showError = true;
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown so the outer handlers end the load
                                // quietly; other extraction errors reprompt.
                                throw;
                            }
                            catch
                            {
                                if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                                showError = true;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // If the encryption check itself fails, the archive continues to open with no
                    // password.
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                }
            }

            // Re-open session with the password that succeeded
            if (password != null)
            {
                // The session is reopened only when its password differs from the accepted one.
                // For example, a data-only encrypted archive was opened with null and needs
                // reopening, while a header-encrypted one already holds the right password.
                if (!string.Equals(session?.Password, password, StringComparison.Ordinal))
                {
                    session?.Dispose();
                    session = null;
                    (session, entries) = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var openedSession = ArchiveService.OpenSession(archivePath, password);
                        try
                        {
                            return (openedSession, openedSession.Entries.ToList());
                        }
                        catch
                        {
                            openedSession.Dispose();
                            throw;
                        }
                    }, token);
                    if (!IsArchiveLoadCurrent(loadVersion, token)) return;
                }
            }

            if (!IsArchiveLoadCurrent(loadVersion, token)) return;

            // Successfully have a session - now set up archive mode
            _archiveSession?.Dispose();
            DisposeArchivePreloadSession();
            IsArchiveMode = true;
            _archiveSession = session;
            session = null; // Ownership transferred to the field
            _currentArchivePath = archivePath;
            _archivePassword = password;
            ClearArchiveCurrentSourceCache();

            // Build display names and full paths
            _archiveDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _archiveFullPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _archiveMetadata = new Dictionary<string, ArchiveService.ArchiveEntryInfo>(StringComparer.OrdinalIgnoreCase);
            var archiveInMemoryKeys = new List<string>();
            foreach (var entry in entries)
            {
                archiveInMemoryKeys.Add(entry.Key);
                _archiveDisplayNames[entry.Key] = entry.DisplayName;
                _archiveFullPaths[entry.Key] = entry.EntryPath;
                _archiveMetadata[entry.Key] = entry;
            }
            // Counts distinct directories with separators normalised to '/'. For example,
            // "a/1.jpg", "a/2.jpg" and "3.jpg" give "a", "a" and "", so the count is 2.
            _archiveHasFolders = entries.Any(e => e.EntryPath.Contains('/'));
            _archiveDistinctFolderCount = entries
                .Select(e => Path.GetDirectoryName(e.EntryPath)?.Replace('\\', '/') ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // Store original order for reset, then sort alphabetically by full path
            _archiveOriginalOrder = archiveInMemoryKeys.ToList();
            // The original order is saved before sorting so the "as in archive" sort can restore
            // it. For example, "b/1.jpg" and "a/9.jpg" become "a/9.jpg", "b/1.jpg".
            archiveInMemoryKeys.Sort((a, b) => string.Compare(
                GetArchiveFullPath(a), GetArchiveFullPath(b),
                StringComparison.OrdinalIgnoreCase));

            // Set up navigation with in-memory keys
            _navigation.SetExplicitFiles(archiveInMemoryKeys, archiveInMemoryKeys[0], true,
                preFiltered: true);
            // The key list is not empty here because of the entry-count check above. Only the
            // order is reset to Alphabetical; the sort direction is left as it was.
            _sortOrder = ImageSortOrder.Alphabetical;
            OnPropertyChanged(nameof(SortOrder));
            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            OnPropertyChanged(nameof(ShowFolderNavigation));
            RefreshNavigationChromeState(true);
            InvalidatePreloadCache();

            // Check for saved position (skip for temporary cache locations)
            int? savedPosition = null;
            // Temporary cache locations are neither resumed nor added to the recent list.
            if (!IsTemporaryCacheLocation(archivePath))
            {
                savedPosition = _recentService.GetArchivePosition(archivePath);
                _recentService.Add(archivePath, isArchive: true);
            }

            // Forces WPF to re-query CanExecute, since commands depend on the new archive mode.
            CommandManager.InvalidateRequerySuggested();

            // Load the first/saved image only after archive mode and preload state are ready.
            LoadCurrentImage();

            // The resume toast is offered only if the saved index fits the entry list; for
            // example, a saved 12 with 10 entries is ignored.
            if (savedPosition.HasValue)
            {
                var pos = savedPosition.Value;
                if (pos < _navigation.TotalCount)
                {
                    ResumeToastRequested?.Invoke(pos, null);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsArchiveLoadCurrent(loadVersion, token))
                ErrorToastRequested?.Invoke($"Failed to open archive: {ex.Message}");
        }
        finally
        {
            // Session is still non-null only when ownership was not transferred, so this releases
            // it on any early return or failure.
            session?.Dispose();
            if (ReferenceEquals(_archiveLoadCts, archiveLoadCts))
                _archiveLoadCts = null;
            archiveLoadCts.Dispose();
        }
    }

    /// <summary>
    /// Fallback chain: the full path falls back to the display name, which falls back to the key
    /// itself, so a key with no recorded data is still shown.
    /// </summary>
    private string GetArchiveDisplayName(string key) =>
        _archiveDisplayNames != null && _archiveDisplayNames.TryGetValue(key, out var d) ? d : key;

    private string GetArchiveFullPath(string key) =>
        _archiveFullPaths != null && _archiveFullPaths.TryGetValue(key, out var p) ? p : GetArchiveDisplayName(key);

    /// <summary>
    /// Flat archives show just the display name; archives containing folders show the full entry
    /// path so same-named files stay distinct.
    /// </summary>
    private string GetArchiveTitleName(string key) =>
        !_archiveHasFolders ? GetArchiveDisplayName(key) : GetArchiveFullPath(key);

    /// <summary>
    /// Rebuilds the order from _archiveOriginalOrder each time, so successive sorts do not
    /// compound. It then points the navigator at the same current entry and shows a toast naming
    /// the sort.
    /// </summary>
    private void ApplyArchiveSort()
    {
        if (_archiveDisplayNames == null || _archiveOriginalOrder == null) return;

        var currentFile = _navigation.CurrentFile;
        var desc = _sortDirection == SortDirection.Descending;
        var sortedList = _archiveOriginalOrder.ToList();

        switch (_sortOrder)
        {
            case ImageSortOrder.Date:
                sortedList.Sort((a, b) =>
                {
                    // Missing metadata or dates give null, and Nullable.Compare orders null before
                    // any date; descending negates the result.
                    var dateA = _archiveMetadata?.TryGetValue(a, out var metaA) == true ? metaA.LastModified : null;
                    var dateB = _archiveMetadata?.TryGetValue(b, out var metaB) == true ? metaB.LastModified : null;
                    var result = Nullable.Compare(dateA, dateB);
                    return desc ? -result : result;
                });
                break;

            case ImageSortOrder.Random:
                // This case sorts by full path ascending regardless of direction.
                sortedList.Sort((a, b) => string.Compare(
                    GetArchiveFullPath(a), GetArchiveFullPath(b),
                    StringComparison.OrdinalIgnoreCase));
                break;

            // The archive's own order, reversed when descending.
            case ImageSortOrder.Archive:
                // The archive's stored order, reversed in place when descending.
                if (desc)
                    sortedList.Reverse();
                break;

            default: // Alphabetical / Folder
                // Descending swaps the compared arguments instead of negating the result.
                if (desc)
                    sortedList.Sort((a, b) => string.Compare(
                        GetArchiveFullPath(b), GetArchiveFullPath(a),
                        StringComparison.OrdinalIgnoreCase));
                else
                    sortedList.Sort((a, b) => string.Compare(
                        GetArchiveFullPath(a), GetArchiveFullPath(b),
                        StringComparison.OrdinalIgnoreCase));
                break;
        }

        // The current entry is kept if there is one, so re-sorting does not jump to a different
        // image.
        _navigation.SetExplicitFiles(sortedList, currentFile ?? sortedList[0], true,
            preFiltered: true);
        OnPropertyChanged(nameof(SortOrder));

        CurrentIndex = _navigation.CurrentIndex;
        TotalCount = _navigation.TotalCount;
        RefreshNavigationChromeState(true);

        var sortName = _sortOrder switch
        {
            ImageSortOrder.Date => desc ? "Sort: By Date ↓" : "Sort: By Date ↑",
            ImageSortOrder.Random => "Sort: Random",
            ImageSortOrder.Archive => "Sort: As in Archive",
            _ => desc ? "Sort: By Name ↓" : "Sort: By Name ↑"
        };
        ToastRequested?.Invoke(sortName);
    }

    /// <summary>
    /// Clears archive state in order. Pending loads are cancelled first, and the position is saved
    /// while the archive path is still set. The preload cache is invalidated before the sessions
    /// are disposed, and the entry lookups are cleared last.
    /// </summary>
    private void ExitArchiveMode()
    {
        CancelPendingArchiveLoad();
        SaveArchivePosition();
        IsArchiveMode = false;
        InvalidatePreloadCache();
        _archiveSession?.Dispose();
        _archiveSession = null;
        DisposeArchivePreloadSession();
        _currentArchivePath = null;
        _archivePassword = null;
        ClearArchiveCurrentSourceCache();
        _archiveDisplayNames = null;
        _archiveFullPaths = null;
        _archiveMetadata = null;
        _archiveHasFolders = false;
        _archiveOriginalOrder = null;
    }
}
