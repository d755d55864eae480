/*
 * Runs the main window's commands on the current image. These commands preload neighbouring
 * previews, rotate or flip the file on disk and reload it, change the sort, size the image for the
 * view mode, delete with a one-step recycle-bin undo, run shell actions such as copy, print and
 * wallpaper, drive the slideshow and paste from the clipboard. Most commands read the current
 * entry from the navigation service, then check mode flags (clipboard, archive, MTP, multi-page,
 * animated) that decide whether the action applies. Slow work runs on Task.Run, and the outcome is
 * reported through events such as ToastRequested and SpinnerRequested. Background work is tied to
 * cancellation sources and to a preload generation number, so stale results are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Decodes previews of neighbouring entries in the background, at the offsets in the preload
    /// plan, and stores them in _preloadCache keyed by the navigation entry. Each neighbour gets
    /// its own fire-and-forget task.
    /// </summary>
    private void PreloadAdjacentImages()
    {
        var preloadPlan = GetPreloadPlan();
        // Nothing is preloaded without a plan, in large-image mode or in MTP mode.
        if (preloadPlan == null || IsLargeImageMode || _isMtpMode)
            return;

        var files = _navigation.Files;
        var baseIndex = _navigation.CurrentIndex;
        // A list of zero or one entries has no neighbours to preload.
        if (files.Count <= 1) return;

        var previewTargetPx = GetPreviewTargetPx();
        // Generation, mode and archive details are captured now, so each task works with the
        // values from when preloading started rather than ones changed by later navigation.
        var generation = _preloadGeneration;
        var isArchive = _isArchiveMode;
        var archivePath = _currentArchivePath;
        var archivePassword = _archivePassword;
        // Cancelling the previous batch before creating a new source leaves only the latest
        // batch's tasks able to continue.
        CancelPreloadTask();
        var cts = new CancellationTokenSource();
        _preloadCts = cts;
        var ct = cts.Token;
        foreach (var offset in preloadPlan.Offsets)
        {
            // Adding files.Count keeps the sum non-negative for backward offsets. For example,
            // index 0, offset -1 and 10 files give (0 - 1 + 10) % 10 = 9, the last entry.
            var idx = (baseIndex + offset + files.Count) % files.Count;
            var sourceKey = files[idx];
            // Entries already in the cache are not decoded again.
            if (_preloadCache.ContainsKey(sourceKey))
                continue;

            // In archive mode the key refers to an archive entry, so the extension is taken from
            // the entry's display name instead.
            var displayName = isArchive ? GetArchiveDisplayName(sourceKey) : sourceKey;
            var ext = Path.GetExtension(displayName);
            if (NoPreloadFormats.Contains(ext))
                continue;

            // HEIF-family neighbours first wait PreloadSettleMs. A cancellation during that wait
            // ends the task before any decoding starts.
            var neighbourIsSlowToDecode = ImageLoadService.GetCapabilityInfo(ext).FormatFamily == ImageFormatFamily.Heif;

            // Passing ct to Task.Run also keeps the task from starting if the batch is cancelled
            // before it is scheduled. Both catch blocks end the task quietly, so a failed preload
            // leaves only a cache miss.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (neighbourIsSlowToDecode)
                    {
                        await Task.Delay(PreloadSettleMs, ct);
                    }

                    ct.ThrowIfCancellationRequested();

                    PreloadCacheEntry entry;
                    if (isArchive)
                    {
                        // Without an archive path there is nothing to extract, so this neighbour
                        // is skipped.
                        if (string.IsNullOrWhiteSpace(archivePath))
                            return;

                        var entryIndex = ArchiveService.ParseEntryIndex(sourceKey);
                        var extractLimit = GetArchivePreloadExtractLimit(ext);
                        // Bytes come from a shared preload session for this archive, capped by an
                        // extension-dependent limit. A null session or null bytes ends the task
                        // without a cache entry.
                        var session = GetOrCreateArchivePreloadSession(archivePath, archivePassword);
                        var rawBytes = session?.ExtractEntry(entryIndex, extractLimit);
                        ct.ThrowIfCancellationRequested();

                        if (rawBytes == null)
                            return;

                        // Animated images are never put into the preview cache, in either branch.
                        if (ImageLoadService.IsAnimatedImage(rawBytes, ext))
                            return;

                        var (bitmap, nativeWidth, nativeHeight) =
                            ImageLoadService.LoadPreview(rawBytes, ext, previewTargetPx);
                        // These two calls come straight after the decode so that the info is
                        // collected together with this preview and stored in its entry.
                        var colorInfo = ImageLoadService.TakePendingColorPipelineDebugInfo();
                        var rawRenderInfo = ImageLoadService.TakePendingRawRenderInfo();
                        ct.ThrowIfCancellationRequested();
                        // Archive entries keep their raw bytes in the cache entry. File entries
                        // pass null instead, as in the other branch.
                        entry = new PreloadCacheEntry(bitmap, nativeWidth, nativeHeight, previewTargetPx, rawBytes, colorInfo, rawRenderInfo);
                    }
                    else
                    {
                        if (ImageLoadService.IsAnimatedImage(sourceKey))
                            return;

                        var (bitmap, nativeWidth, nativeHeight) = ImageLoadService.LoadPreview(sourceKey, previewTargetPx);
                        var colorInfo = ImageLoadService.TakePendingColorPipelineDebugInfo();
                        var rawRenderInfo = ImageLoadService.TakePendingRawRenderInfo();
                        ct.ThrowIfCancellationRequested();
                        entry = new PreloadCacheEntry(bitmap, nativeWidth, nativeHeight, previewTargetPx, null, colorInfo, rawRenderInfo);
                    }

                    // The result is discarded if the preload generation changed or the preview
                    // target size differs from the one decoded for. Either way the preview belongs
                    // to an outdated state.
                    if (generation != _preloadGeneration || previewTargetPx != GetPreviewTargetPx())
                        return;

                    // The plan's capacity is passed along so that adding this entry can be held to
                    // that size.
                    AddPreloadCacheEntry(sourceKey, entry, preloadPlan.CacheCapacity);
                }
                catch (OperationCanceledException) { }
                catch { }
            }, ct);
        }
    }

    /// <summary>
    /// The clockwise angle goes both to the file rotation and to the animation raised after a
    /// successful reload.
    /// </summary>
    private void RotateFileOnDisk(int angleCw)
    {
        ApplyOnDiskImageTransform(
            file => ImageRotationService.RotateFile(file, angleCw),
            () => RotationAnimationRequested?.Invoke(angleCw),
            "Rotation failed");
    }

    private void FlipHorizontalOnDisk()
    {
        ApplyOnDiskImageTransform(
            ImageRotationService.FlipHorizontal,
            () => HorizontalFlipAnimationRequested?.Invoke(),
            "Flip failed");
    }

    /// <summary>
    /// transformFile runs on a worker thread and returns null on success or an error message, which
    /// is shown as a toast. Because the method is async void, every exception is caught here and
    /// reported as failurePrefix plus the message.
    /// </summary>
    private async void ApplyOnDiskImageTransform(Func<string, string?> transformFile, Action? onSuccess, string failurePrefix)
    {
        var file = _navigation.CurrentFile;
        if (file == null || !CanTransformCurrentFile()) return;

        // The cached preview would show the old pixels, and pending loads of this file would be
        // out of date, so both are dropped before the file changes.
        _preloadCache.TryRemove(file, out _);
        _loadCts?.Cancel();
        _fullResCts?.Cancel();
        // The folder watcher is paused while the file is rewritten. The finally block resumes it
        // on every path, including the early return after an error message.
        _navigation.SuspendWatcher();
        SpinnerRequested?.Invoke(true);
        LoadProgressChanged?.Invoke(0);

        try
        {
            var error = await Task.Run(() => transformFile(file));

            if (error != null)
            {
                SpinnerRequested?.Invoke(false);
                ToastRequested?.Invoke(error);
                return;
            }

            // Cached file handles are released before the rewritten file is read back.
            ImageLoadService.ReleaseCachedFileHandles();
            LoadProgressChanged?.Invoke(0.4);

            // Progress is 0 at the start and 0.4 once the transform is done, and the reload is
            // mapped into the rest. For example, p = 0.5 gives 0.4 + 0.5 × 0.6 = 0.7.
            var progress = new Progress<double>(p => LoadProgressChanged?.Invoke(0.4 + p * 0.6));
            var request = new RasterLoadRequest(
                GetEffectivePreviewTargetPx(),
                GetKnownNativeLongestEdgePx(),
                0,
                RasterLoadReason.ViewportRetarget,
                UsesTiledLargeImagePipeline());
            var loadResult = await Task.Run(() => ImageLoadService.LoadRasterLevel(file, request, progress));

            SpinnerRequested?.Invoke(false);
            // The user may have moved to another image during the awaits. The reloaded bitmap is
            // only applied if the current path still matches, compared case-insensitively.
            if (!string.Equals(_currentFilePath, file, StringComparison.OrdinalIgnoreCase))
                return;

            ApplyRasterLoadResult(loadResult);
            ImageSource = loadResult.Bitmap;
            ApplyViewMode();
            // When zoomed in past 1.01, a higher-resolution reload is scheduled on a debounce.
            if (_zoomLevel > 1.01)
                DebounceResolutionUpgrade();

            // The success animation is raised only after the new bitmap and view mode are in
            // place.
            onSuccess?.Invoke();

            RefreshThumbnailForTransformedFile(file);
            // Neighbour preloading is started again for the current position.
            PreloadAdjacentImages();
        }
        catch (Exception ex)
        {
            SpinnerRequested?.Invoke(false);
            ToastRequested?.Invoke($"{failurePrefix}: {ex.Message}");
        }
        finally
        {
            _navigation.ResumeWatcher();
        }
    }

    /// <summary>
    /// Choosing the order that is already active flips the direction, while a new order always
    /// starts Ascending. MTP mode ignores sorting, and archive mode re-sorts its entries through
    /// ApplyArchiveSort without the folder path below.
    /// </summary>
    private void SetSortOrder(ImageSortOrder order)
    {
        if (_isMtpMode) return;
        if (_isArchiveMode)
        {
            if (order == _sortOrder)
                _sortDirection = _sortDirection == SortDirection.Descending ? SortDirection.Ascending : SortDirection.Descending;
            else
            {
                _sortOrder = order;
                _sortDirection = SortDirection.Ascending;
            }
            ApplyArchiveSort();
            return;
        }

        if (order == _sortOrder)
            _sortDirection = _sortDirection == SortDirection.Descending ? SortDirection.Ascending : SortDirection.Descending;
        else
        {
            _sortOrder = order;
            _sortDirection = SortDirection.Ascending;
        }

        ApplySortAndNotify();
    }

    /// <summary>
    /// A call with the direction already set does nothing, so it neither reloads nor shows a toast.
    /// </summary>
    private void SetSortDirection(SortDirection direction)
    {
        if (_isMtpMode) return;
        if (_sortDirection == direction) return;
        _sortDirection = direction;

        if (_isArchiveMode)
        {
            ApplyArchiveSort();
            return;
        }

        ApplySortAndNotify();
    }

    private void ApplySortAndNotify()
    {
        // Cancel any pending EXIF refinement from a previous Date sort.
        _exifSortCts?.Cancel();

        OnPropertyChanged(nameof(SortOrder));
        OnPropertyChanged(nameof(SortDirection));
        // The order matters here. Navigation gets the new order and direction, is invalidated and
        // re-sorted, the preload cache is cleared because the neighbours have changed, and only
        // then is the current image reloaded.
        _navigation.SortOrder = _sortOrder;
        _navigation.SortDirection = _sortDirection;
        _navigation.Invalidate();
        _navigation.EnsureSorted();
        InvalidatePreloadCache();
        LoadCurrentImage();

        // The arrow appears only in the Name and Date labels. Random, Folder and Archive ignore
        // the direction.
        var arrow = _sortDirection == SortDirection.Ascending ? "↑" : "↓";
        var label = _sortOrder switch
        {
            ImageSortOrder.Alphabetical => $"Sort: By Name {arrow}",
            ImageSortOrder.Date         => $"Sort: By Date {arrow}",
            ImageSortOrder.Random       => "Sort: Random",
            ImageSortOrder.Folder       => "Sort: Same as Folder",
            ImageSortOrder.Archive      => "Sort: As in Archive",
            _                           => "Sorted",
        };
        ToastRequested?.Invoke(label);

        // For Date sort, kick off EXIF date reads in the background and re-sort once finished.
        if (_sortOrder == ImageSortOrder.Date)
            StartExifRefinement();
    }

    /// <summary>
    /// RefineSortWithExif runs on a worker thread. Then, on the UI dispatcher, the index and count
    /// it produced are copied into the bound properties.
    /// </summary>
    private void StartExifRefinement()
    {
        _exifSortCts?.Cancel();
        var cts = new CancellationTokenSource();
        _exifSortCts = cts;
        var ct = cts.Token;

        _ = Task.Run(() =>
        {
            _navigation.RefineSortWithExif(ct);
            if (ct.IsCancellationRequested) return;

            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // The dispatcher callback checks again, because the sort may have been changed or
                // cancelled while the EXIF reads ran. Date must still be the active order.
                if (ct.IsCancellationRequested || _sortOrder != ImageSortOrder.Date) return;
                CurrentIndex = _navigation.CurrentIndex;
                TotalCount = _navigation.TotalCount;
                RefreshNavigationChromeState(false);
            });
        }, ct);
    }

    private void SetViewMode(ViewMode mode, bool showToast = true)
    {
        // Setting the mode that is already active raises no property change and no toast.
        if (_viewMode == mode) return;
        ViewMode = mode;
        if (showToast)
            ToastRequested?.Invoke(GetViewModeToastText());
    }

    private string GetViewModeToastText()
        => $"View mode: {ViewModeLabel}";

    private void ApplyViewMode()
    {
        ImageStretch = Stretch.Uniform;
        // ShrinkToFit caps the displayed size at native pixels divided by the DPI scale, so one
        // image pixel maps to one screen pixel. For example, 3000 px at 1.5 scale becomes 2000
        // units.
        if (_viewMode == ViewMode.ShrinkToFit && _nativePixelWidth > 0)
        {
            ImageMaxWidth = _nativePixelWidth / _dpiScale;
            ImageMaxHeight = _nativePixelHeight / _dpiScale;
        }
        else
        {
            // Every mode other than ShrinkToFit, and an image whose native width is still unknown
            // (0), removes the size cap.
            ImageMaxWidth = double.MaxValue;
            ImageMaxHeight = double.MaxValue;
        }

        // Fill mode asks for a fill zoom only once the native size is known.
        if (_viewMode == ViewMode.Fill && _nativePixelWidth > 0)
            FillZoomRequested?.Invoke();
    }

    /// <summary>
    /// Moves the file to the Recycle Bin, where a result of 0 means success. The file and its
    /// former list index are recorded for UndoDelete. MTP files take the confirmed permanent-delete
    /// path instead.
    /// </summary>
    private void DeleteCurrent()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isArchiveMode) return;
        if (_isMtpMode) { DeleteMtpFile(file); return; }

        // Handles this viewer keeps on the file are released before the move is attempted.
        ImageLoadService.ReleaseCachedFileHandles();
        var recycleError = ViewerFileShellService.TryMoveToRecycleBinEx(file);
        if (recycleError == 0)
        {
            _preloadCache.TryRemove(file, out _);
            var (next, removedIndex) = _navigation.RemoveCurrentWithIndex();
            _lastDeletedFile = file;
            _lastDeletedIndex = removedIndex;
            // When no entry remains after removal, the window is asked to close instead of loading
            // another image.
            if (next == null)
                CloseRequested?.Invoke();
            else
            {
                LoadCurrentImage();
                ToastRequested?.Invoke("Deleted · Ctrl+Z to undo");
            }
        }
        else
        {
            ToastRequested?.Invoke($"Failed to delete ({DescribeRecycleError(recycleError)})");
        }
    }

    /// <summary>
    /// Codes with a listed label get that label. Any other code is shown in hex, for example 2
    /// becomes "0x2".
    /// </summary>
    private static string DescribeRecycleError(int code)
        => code switch
        {
            -1 => "exception",
            5 => "0x05 access denied",
            32 => "0x20 file in use",
            120 => "0x78 blocked",
            124 => "0x7C invalid path",
            1026 => "0x402 not found",
            65536 => "0x10000 unknown error",
            _ => $"0x{code:X}",
        };

    private void PermanentDeleteCurrent()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isArchiveMode) return;
        if (_isMtpMode) { DeleteMtpFile(file); return; }

        // The user must confirm: only an explicit true from the handler proceeds, and a missing
        // handler also cancels.
        if (ConfirmPermanentDeleteRequested?.Invoke(file) != true) return;

        if (ViewerFileShellService.TryPermanentDelete(file))
        {
            _preloadCache.TryRemove(file, out _);
            var (next, _) = _navigation.RemoveCurrentWithIndex();
            // No Recycle Bin copy exists after this, so any pending undo is cleared.
            _lastDeletedFile = null;
            _lastDeletedIndex = -1;
            if (next == null)
                CloseRequested?.Invoke();
            else
            {
                LoadCurrentImage();
                ToastRequested?.Invoke("Permanently deleted");
            }
        }
        else
        {
            ToastRequested?.Invoke("Failed to permanently delete");
        }
    }

    /// <summary>
    /// Device files are deleted through their stored shell identifier after confirmation, with no
    /// undo. If no identifier is recorded for the key, the method returns without a message. On
    /// success the key is removed from both lookup maps.
    /// </summary>
    private void DeleteMtpFile(string mtpKey)
    {
        var displayName = GetMtpDisplayName(mtpKey);
        if (ConfirmPermanentDeleteRequested?.Invoke(displayName) != true) return;
        if (_mtpPidls == null || !_mtpPidls.TryGetValue(mtpKey, out var pidl)) return;

        if (ShellItemService.DeleteFileByPidl(pidl))
        {
            _mtpPidls?.Remove(mtpKey);
            _mtpDisplayNames?.Remove(mtpKey);
            var (next, _) = _navigation.RemoveCurrentWithIndex();
            if (next == null)
                CloseRequested?.Invoke();
            else
            {
                LoadCurrentImage();
                ToastRequested?.Invoke("Deleted from device");
            }
        }
        else
        {
            ToastRequested?.Invoke("Failed to delete from device");
        }
    }

    private void UndoDelete()
    {
        // Only one deletion can be undone. The recorded file and index are cleared before the
        // restore starts, so a repeated undo cannot restore the same file twice.
        if (_lastDeletedFile == null || _lastDeletedIndex < 0 || _isClipboardMode || _isArchiveMode || _isMtpMode)
            return;
        var fileToRestore = _lastDeletedFile;
        var indexToRestore = _lastDeletedIndex;
        _lastDeletedFile = null;
        _lastDeletedIndex = -1;

        _navigation.SuspendWatcher();
        SpinnerRequested?.Invoke(true);

        // The continuation runs on the synchronisation context captured here, so the navigation
        // and event calls happen back on the calling thread. The file must exist again before it
        // is reinserted at its old index.
        Task.Run(() => ViewerFileShellService.TryRestoreFromRecycleBin(fileToRestore))
            .ContinueWith(t =>
            {
                SpinnerRequested?.Invoke(false);
                if (t.Result && File.Exists(fileToRestore))
                {
                    _navigation.InsertAndNavigate(indexToRestore, fileToRestore);
                    _navigation.ResumeWatcher();
                    LoadCurrentImage();
                    ToastRequested?.Invoke("Restored");
                }
                else
                {
                    _navigation.ResumeWatcher();
                    ToastRequested?.Invoke("Failed to restore");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Copies the file to the Desktop under the same name. An existing file there is never
    /// overwritten; a toast reports it instead.
    /// </summary>
    private async void SendToDesktop()
    {
        var source = _navigation.CurrentFile;
        if (source == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var dest = Path.Combine(desktop, Path.GetFileName(source));

        if (File.Exists(dest))
        {
            ToastRequested?.Invoke("Already on Desktop");
            return;
        }

        SpinnerRequested?.Invoke(true);
        try
        {
            await Task.Run(() => File.Copy(source, dest));
            SpinnerRequested?.Invoke(false);
            ToastRequested?.Invoke("Copied to Desktop");
        }
        catch
        {
            SpinnerRequested?.Invoke(false);
            ToastRequested?.Invoke("Failed to copy");
        }
    }

    /// <summary>
    /// CanFileOp excludes MTP, while CanDelete allows it, because device files go through
    /// DeleteMtpFile.
    /// </summary>
    private bool CanFileOp() => _hasValidImage && !_isClipboardMode && !_isMtpMode && !_isArchiveMode;
    private bool CanDelete() => _hasValidImage && !_isClipboardMode && !_isArchiveMode;

    private bool CanRotate() => CanTransformCurrentFile();

    private bool CanFlipHorizontal() => CanTransformCurrentFile();

    /// <summary>
    /// These conditions gate both rotate and flip, and ApplyOnDiskImageTransform checks them again
    /// before changing the file.
    /// </summary>
    private bool CanTransformCurrentFile()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isAnimated || _isMtpMode || _isArchiveMode || _isMultiPage)
            return false;

        return ImageRotationService.CanTransform(file);
    }

    private bool CanSetAsWallpaper()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode || _isMultiPage)
            return false;

        // The extension must be in WallpaperFormats for the wallpaper commands to be enabled.
        return WallpaperFormats.Contains(Path.GetExtension(file));
    }

    private void SetAsWallpaper()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;
        // The second argument is 0 here and 1 in SetAsLockScreen, which is how the handler tells
        // the two requests apart.
        WallpaperWindowRequested?.Invoke(file, 0);
    }

    private void SetAsLockScreen()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;
        WallpaperWindowRequested?.Invoke(file, 1);
    }

    public void RaiseToast(string message) => ToastRequested?.Invoke(message);

    private void FindOnDisk()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;

        ViewerFileShellService.TryOpenFileLocation(file);
    }

    private void OpenWith()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;

        ViewerFileShellService.TryOpenWith(file);
    }

    private void OpenAsPanorama()
    {
        // Falls back to _currentFilePath when navigation has no current entry.
        var file = _navigation.CurrentFile ?? _currentFilePath;
        if (!CanOpenAsPanorama || string.IsNullOrWhiteSpace(file))
            return;

        // The panorama override is set before switching. It is cleared again, and availability
        // refreshed, if the switch handler does not return true.
        ViewerOverrideService.SetOverride(file, ViewerKind.Panorama);
        var launchRequest = CreateViewerLaunchRequest(ViewerKind.Panorama, file);
        if (ViewerSwitchRequested?.Invoke(launchRequest) != true)
        {
            ViewerOverrideService.ClearOverride(file);
            RefreshViewerOverrideAvailability(true);
        }
    }

    private async void CopyToClipboard()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode) return;

        try
        {
            // The displayed bitmap goes with the copy as a preview, when there is one.
            var preview = _imageSource as BitmapSource;
            if (!_isMtpMode && !_isArchiveMode)
            {
                if (!ViewerFileShellService.TryCopyToClipboard(file, preview))
                    throw new InvalidOperationException("Failed to copy to clipboard.");

                ToastRequested?.Invoke("Copied to clipboard");
                return;
            }

            string? tempPath = null;
            // Archive entries are first extracted to an Ember folder under the temp path, named by
            // their display name, so the clipboard can carry a real file path. For MTP, tempPath
            // stays null.
            if (_isArchiveMode)
            {
                var displayName = GetArchiveDisplayName(file);
                var tempDir = Path.Combine(Path.GetTempPath(), "Ember");
                tempPath = Path.Combine(tempDir, displayName);
                var entryIndex = ArchiveService.ParseEntryIndex(file);
                var archivePath = _currentArchivePath!;
                var password = _archivePassword;
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(tempDir);
                    ArchiveService.ExtractEntryToFile(archivePath, entryIndex, tempPath, password);
                });
            }

            // With copy set to true, the data is asked to stay available after this application
            // exits.
            Clipboard.SetDataObject(ViewerFileShellService.CreateClipboardData(tempPath, preview), copy: true);
            ToastRequested?.Invoke("Copied to clipboard");
        }
        catch
        {
            ToastRequested?.Invoke("Failed to copy");
        }
    }

    private void CopyFilePath()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;

        if (ViewerFileShellService.TryCopyPath(file))
            ToastRequested?.Invoke("Path copied");
        else
            ToastRequested?.Invoke("Failed to copy path");
    }

    private void PrintImage()
    {
        var file = _navigation.CurrentFile;
        if (file == null || !_hasValidImage || _isClipboardMode || _isMtpMode || _isArchiveMode) return;

        try
        {
            // The file is printed through the shell's "print" verb. Any failure to start it is
            // ignored.
            Process.Start(new ProcessStartInfo { FileName = file, Verb = "print", UseShellExecute = true });
        }
        catch { }
    }

    private void ToggleSlideshow()
    {
        if (IsSlideshowRunning) StopSlideshow(true); else StartSlideshow();
    }

    private void StartSlideshow()
    {
        if (IsSlideshowRunning || !CanStartSlideshow)
            return;
        // The interval is in seconds, and each tick moves to the next image.
        _slideshowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SlideshowInterval) };
        _slideshowTimer.Tick += (_, _) => NavigateNext();
        _slideshowTimer.Start();
        IsSlideshowRunning = true;
        ToastRequested?.Invoke($"Slideshow ▶ {SlideshowInterval}s");
    }

    private void StopSlideshow(bool showToast = true)
    {
        // Stopping is skipped only when there is neither a timer nor a running flag, so a leftover
        // timer or flag still gets reset.
        if (_slideshowTimer == null && !IsSlideshowRunning)
            return;
        _slideshowTimer?.Stop();
        _slideshowTimer = null;
        IsSlideshowRunning = false;
        if (showToast)
            ToastRequested?.Invoke("Slideshow ■");
    }

    // ── Clipboard ─────────────────────────────────────────────────────────────

    private static bool CanPasteFromClipboard()
    {
        // Any exception while reading the clipboard counts as nothing to paste.
        try
        {
            if (Clipboard.ContainsImage())
                return true;

            return Clipboard.ContainsFileDropList()
                && Clipboard.GetFileDropList().Cast<string>().Any(ImageNavigationService.IsSupportedFile);
        }
        catch { return false; }
    }

    private void PasteFromClipboard()
    {
        // All folder, archive and MTP state is left first, whichever kind of content is then
        // pasted.
        SaveFolderPosition();   // Save position of the folder we're leaving
        EndFolderResumeSession();
        // Cancel any in-progress background archive load.
        CancelPendingArchiveLoad();
        ExitMtpMode();
        if (_isArchiveMode)
            ExitArchiveMode();

        // CF_HDROP first — when a file is cut/copied in Explorer the clipboard carries both
        // a hidden screenshot bitmap AND the file path.  Prefer the real file so the viewer
        // opens in normal navigable folder mode instead of falling back to clipboard mode.
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                // The first supported file in the drop list is used, and the rest are ignored.
                var path = Clipboard.GetFileDropList().Cast<string>()
                    .FirstOrDefault(f => ImageNavigationService.IsSupportedFile(f));
                if (path != null)
                {
                    if (_isClipboardMode) IsClipboardMode = false;
                    var dir = Path.GetDirectoryName(path);
                    if (dir != null)
                    {
                        // The folder is changed, with its sort order applied and the preload cache
                        // cleared, only when the file lies in a different folder.
                        if (!string.Equals(dir, _navigation.Folder, StringComparison.OrdinalIgnoreCase))
                        {
                            _navigation.ChangeFolder(dir);
                            ApplyFolderSortOrder(dir);
                            InvalidatePreloadCache();
                        }
                        _navigation.NavigateTo(path);
                        LoadCurrentImage();
                    }
                    return;
                }
            }
        }
        catch { /* fall through to bitmap */ }

        // No file in clipboard — get pixel data.
        BitmapSource? bmp;
        try
        {
            if (!Clipboard.ContainsImage()) return;
            bmp = Clipboard.GetImage();
        }
        catch { return; }

        if (bmp == null) return;
        // A frozen bitmap can be used from other threads and can no longer be changed.
        if (bmp.CanFreeze) bmp.Freeze();

        // Loads still pending for the previous file are cancelled, so they cannot replace the
        // pasted bitmap.
        _loadCts?.Cancel();
        _fullResCts?.Cancel();

        if (IsSlideshowRunning) StopSlideshow(true);

        // Clipboard bitmap mode
        IsClipboardMode = true;
        IsLargeImageMode = false; // clipboard images are always in RAM
        // The pasted bitmap is treated as a single, fully loaded, native-resolution page with no
        // file path. This turns off the commands that need a file on disk.
        _currentPage = 0; _totalPages = 1;
        IsMultiPage = false;
        _isSvg = false;
        VectorModeChanged?.Invoke(false);

        _nativePixelWidth = bmp.PixelWidth;
        _nativePixelHeight = bmp.PixelHeight;
        CurrentRasterLongestEdgePx = Math.Max(bmp.PixelWidth, bmp.PixelHeight);
        CurrentResolutionMode = RasterResolutionMode.Native;
        _hasFullRes = true;
        _currentFilePath = null; // No actual file path
        _hasValidImage = true;
        RefreshRatingAvailability();
        RefreshViewerOverrideAvailability(false);
        UpdateCurrentColorPipelineDebugInfo(CreateClipboardColorPipelineDebugInfo());

        StopAnimation();
        IsAnimated = false;

        ImageSource = bmp;
        ApplyViewMode();

        ErrorToastRequested?.Invoke(null);
        SpinnerRequested?.Invoke(false);
        _currentStatusName = "Clipboard";
        _currentTitleName = "Clipboard";
        WindowTitle = "Clipboard - Ember";
        UpdateChromeStatus();
        UpdateContextSegment();

        ResetDetailedMetadataState();
        ResetAiMetadataState();
        CancelPendingRatingRead();
        // Image info is built from the bitmap alone, with "Clipboard" standing in for the name and
        // extension.
        CurrentImageInfo = new ImageInfo { FileName = "Clipboard", Extension = "Clipboard", PixelWidth = bmp.PixelWidth, PixelHeight = bmp.PixelHeight };
        ResetZoomRequested?.Invoke();
    }

    /// <summary>
    /// Returns to the navigation's current file, but only when it is an ordinary file that still
    /// exists, so archive, MTP and missing entries leave clipboard mode on.
    /// </summary>
    private void ExitClipboardMode()
    {
        var file = _navigation.CurrentFile;
        if (string.IsNullOrEmpty(file) || _isArchiveMode || _isMtpMode || !File.Exists(file)) return;
        IsClipboardMode = false;
        LoadCurrentImage();
    }
}
