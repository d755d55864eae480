/*
 * Moves the viewer between images, between directories inside an archive, and between pages of a
 * multi-page image, and shows a quick preview before a full load. Most image moves follow the same
 * order: leave clipboard mode if it is active, check that moving is allowed, set _hasNavigated,
 * move _navigation to an index, then call LoadCurrentImage. Page moves change _currentPage and
 * reload through LoadCurrentPage, which cancels earlier loads through the shared _loadCts and
 * _fullResCts. Resuming to a saved file can hand off to a panorama viewer through
 * ViewerSwitchRequested instead of loading here.
 */
using System.IO;
using System.Windows.Input;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel
{
    public bool ShowBottomChromePanoramaChip => _showBottomChromePanoramaChip;

    public ViewerBottomChromeSurface BottomChrome { get; private set; }

    public bool IsClipboardMode
    {
        get => _isClipboardMode;
        private set
        {
            // SetProperty returns false when the value is unchanged, so setting the same mode
            // twice skips all the refresh work below.
            if (!SetProperty(ref _isClipboardMode, value, nameof(IsClipboardMode)))
                return;

            // Entering clipboard mode stops a running slideshow; leaving it does not restart one.
            if (_isClipboardMode && IsSlideshowRunning)
                StopSlideshow(false);

            OnPropertyChanged(nameof(CanStartSlideshow));
            OnPropertyChanged(nameof(SlideshowTooltipText));
            UpdateChromeStatus();
            RefreshRatingAvailability();
            UpdateFilmstripEligibilityProperties();
            RefreshFilmstripCollection(true);
            RefreshViewerOverrideAvailability(false);
            // Asks WPF to re-query CanExecute on every command, because many command states depend
            // on clipboard mode.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }
    public ICommand RotateLeftCommand { get; }
    public ICommand RotateRightCommand { get; }
    public ICommand FlipHorizontalCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand ActualSizeCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PermanentDeleteCommand { get; }
    public ICommand UndoDeleteCommand { get; }
    public ICommand SendToDesktopCommand { get; }
    public ICommand SetWallpaperCommand { get; }
    public ICommand SetLockScreenCommand { get; }
    public ICommand FindOnDiskCommand { get; }
    public ICommand OpenWithCommand { get; }
    public ICommand OpenAsPanoramaCommand { get; }
    public ICommand CopyToClipboardCommand { get; }
    public ICommand CopyFilePathCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ToggleExifPanelCommand { get; }
    public ICommand ToggleSlideshowCommand { get; }
    public ICommand ToggleInfoBarCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand MinimizeCommand { get; }
    public ICommand SortByDateCommand { get; }
    public ICommand SortByNameCommand { get; }
    public ICommand SortByRandomCommand { get; }
    public ICommand SortByArchiveOrderCommand { get; }
    public ICommand SortAscendingCommand { get; }
    public ICommand SortDescendingCommand { get; }
    public ICommand ViewModeShrinkToFitCommand { get; }
    public ICommand ViewModeFitCommand { get; }
    public ICommand ViewModeFillCommand { get; }
    public ICommand PasteFromClipboardCommand { get; }
    public ICommand FirstCommand { get; }
    public ICommand LastCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand GoToImageCommand { get; }
    public ICommand NextFolderCommand { get; }
    public ICommand PreviousFolderCommand { get; }
    public ICommand ExtractToDesktopCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand ToggleViewModeCommand { get; private set; }
    public ICommand CycleChromeModeCommand { get; private set; }
    public ICommand SetChromeModeCommand { get; private set; }
    public ICommand JumpToFilmstripItemCommand { get; private set; }

    // ------------------------------------------------------------------ image navigation

    private bool CanNavigateBetweenImages() =>
        _isClipboardMode || _navigation.TotalCount > 1;

    private void NavigateNext()
    {
        // In clipboard mode "next" does not move in the list; it only leaves clipboard mode, and
        // the same holds for previous, first and last.
        if (_isClipboardMode)
        {
            ExitClipboardMode();
            return;
        }

        if (!CanNavigateBetweenImages())
            return;

        _hasNavigated = true;
        // Random sort ignores list order and jumps to a random index other than the current one.
        if (_sortOrder == ImageSortOrder.Random)
            NavigateRandom();
        else
            _navigation.Next();
        LoadCurrentImage();
    }

    private void NavigatePrevious()
    {
        if (_isClipboardMode)
        {
            ExitClipboardMode();
            return;
        }

        if (!CanNavigateBetweenImages())
            return;

        _hasNavigated = true;
        if (_sortOrder == ImageSortOrder.Random)
            NavigateRandom();
        else
            _navigation.Previous();
        LoadCurrentImage();
    }

    private void NavigateRandom()
    {
        // This guard stops the loop below from spinning forever: with one image the only roll is
        // 0, which always equals the current index 0.
        if (_navigation.TotalCount <= 1)
            return;

        var current = _navigation.CurrentIndex;
        int next;
        // Rerolls until a different index comes up; for example with 5 images and current index 2,
        // a roll of 2 is thrown away and rolled again.
        do
        {
            next = Random.Shared.Next(_navigation.TotalCount);
        } while (next == current);

        _navigation.NavigateToIndex(next);
    }

    private void NavigateFirst()
    {
        if (_isClipboardMode)
        {
            ExitClipboardMode();
            return;
        }

        if (!CanNavigateBetweenImages())
            return;

        _hasNavigated = true;
        // First and last ignore random sort and always go to the ends of the current list order.
        _navigation.NavigateToIndex(0);
        LoadCurrentImage();
    }

    private void NavigateLast()
    {
        if (_isClipboardMode)
        {
            ExitClipboardMode();
            return;
        }

        if (!CanNavigateBetweenImages())
            return;

        _hasNavigated = true;
        // CanNavigateBetweenImages has already required more than one image here, so this index is
        // at least 1.
        _navigation.NavigateToIndex(_navigation.TotalCount - 1);
        LoadCurrentImage();
    }

    private void GoToImage()
    {
        // Unlike the other moves, go-to does nothing in clipboard mode rather than leaving it.
        if (_isClipboardMode)
            return;

        // The handler gets the 1-based current position and the total; its int result goes to
        // NavigateToIndex unchanged, and a null result or no subscriber cancels the jump.
        if (GoToImageRequested?.Invoke(_navigation.CurrentIndex + 1, _navigation.TotalCount) is not int index)
            return;

        // In an archive, random order is first replaced by alphabetical order and re-sorted, so
        // the chosen index then refers to the alphabetical list.
        if (_isArchiveMode && _sortOrder == ImageSortOrder.Random)
        {
            _sortOrder = ImageSortOrder.Alphabetical;
            ApplyArchiveSort();
        }

        _hasNavigated = true;
        _navigation.NavigateToIndex(index);
        LoadCurrentImage();
    }

    public void ResumeToArchivePosition(int index) => ResumeToSavedPosition(index, null);

    public void ResumeToSavedPosition(int index, string? targetFilePath = null)
    {
        // Negative indexes are dropped before any mode is checked.
        if (index < 0)
            return;

        if (_isArchiveMode)
        {
            // Archive resume uses the stored index directly, only checking that it is within the
            // list.
            if (index >= _navigation.TotalCount)
                return;

            _hasNavigated = true;
            _navigation.NavigateToIndex(index);
            LoadCurrentImage();
            return;
        }

        if (!string.IsNullOrWhiteSpace(targetFilePath))
        {
            // With a target path, the passed index is replaced by a case-insensitive lookup of
            // that path in the current list, so a file that moved position is still found; a path
            // not in the list ends the resume.
            index = _navigation.GetFileList().FindIndex(
                f => string.Equals(f, targetFilePath, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return;

            var request = CreateViewerLaunchRequest(null, targetFilePath);
            if (PanoramaDetectionService.ResolveViewerKind(request) == ViewerKind.Panorama)
            {
                var panoramaRequest = new ViewerLaunchRequest(
                    targetFilePath,
                    false,
                    ViewerKind.Panorama,
                    request.ExplicitFiles,
                    request.PreserveOrder,
                    request.SortOrder,
                    request.SortDirection,
                    _folderResumeSessionPath,
                    false,
                    null,
                    false,
                    false,
                    null,
                    null);
                // The list position is moved before the switch request, so the navigation state
                // already points at the panorama file when the handler runs.
                _hasNavigated = true;
                _navigation.NavigateToIndex(index);
                // If the switch is refused or nobody handles it, control falls through and the
                // file is loaded here as a normal image.
                if (ViewerSwitchRequested?.Invoke(panoramaRequest) ?? false)
                    return;
            }
        }

        // Covers the plain-index case, where no path was given to recompute the index.
        if (index >= _navigation.TotalCount)
            return;

        _hasNavigated = true;
        _navigation.NavigateToIndex(index);
        LoadCurrentImage();
    }

    // ------------------------------------------------------------------ archive folder navigation

    private void NavigateNextFolder()
    {
        // Folder jumps apply only to archive mode with full entry paths available.
        if (!_isArchiveMode || _archiveFullPaths == null)
            return;

        var current = _navigation.CurrentFile;
        if (current == null)
            return;

        var currentDir = GetArchiveEntryDir(current);
        var files = _navigation.GetFileList();
        // Scans forward for the first entry whose directory differs; for entries a/1, a/2, b/1
        // with index 0 current, the jump is to index 2.
        for (var i = _navigation.CurrentIndex + 1; i < files.Count; i++)
        {
            if (!string.Equals(GetArchiveEntryDir(files[i]), currentDir, StringComparison.OrdinalIgnoreCase))
            {
                JumpToFolderEntry(i);
                return;
            }
        }

        // With no later folder, it wraps to the very first entry.
        if (files.Count > 0)
            JumpToFolderEntry(0);
    }

    /// <summary>
    /// Walks backward past the current folder's entries, then on through the folder just before it,
    /// and lands on that folder's first entry.
    /// </summary>
    private void NavigatePreviousFolder()
    {
        if (!_isArchiveMode || _archiveFullPaths == null)
            return;

        var current = _navigation.CurrentFile;
        if (current == null)
            return;

        var currentDir = GetArchiveEntryDir(current);
        var files = _navigation.GetFileList();
        string? previousDir = null;
        var target = -1;
        for (var i = _navigation.CurrentIndex - 1; i >= 0; i--)
        {
            var dir = GetArchiveEntryDir(files[i]);
            if (string.Equals(dir, currentDir, StringComparison.OrdinalIgnoreCase))
                continue;

            // The first different directory met going backward fixes which folder is the target.
            previousDir ??= dir;
            // For a/1, a/2, b/1, c/1 with index 3 current: index 2 sets b as the target folder,
            // index 1 (a) differs from b, so the target is 2, which is b/1.
            if (!string.Equals(dir, previousDir, StringComparison.OrdinalIgnoreCase))
            {
                target = i + 1;
                break;
            }

            target = i;
        }

        // target stays -1 only when no earlier entry has another directory; the code then wraps to
        // the last folder.
        if (target >= 0)
        {
            JumpToFolderEntry(target);
            return;
        }

        // Wrap around to the first entry of the last folder.
        var lastDir = GetArchiveEntryDir(files[files.Count - 1]);
        // Walks back from the end while the directory matches; for …, b/1, c/1, c/2 it stops on
        // c/1.
        target = files.Count - 1;
        for (var i = files.Count - 2; i >= 0; i--)
        {
            if (!string.Equals(GetArchiveEntryDir(files[i]), lastDir, StringComparison.OrdinalIgnoreCase))
            {
                target = i + 1;
                break;
            }

            target = i;
        }

        JumpToFolderEntry(target);
    }

    /// <summary>
    /// Backslashes become forward slashes so both separators compare equal, and a null directory
    /// becomes an empty string.
    /// </summary>
    private string GetArchiveEntryDir(string key) =>
        Path.GetDirectoryName(GetArchiveFullPath(key))?.Replace('\\', '/') ?? "";

    private void JumpToFolderEntry(int index)
    {
        // Folder jumps use the same steps as image moves, ignoring random sort.
        _hasNavigated = true;
        _navigation.NavigateToIndex(index);
        LoadCurrentImage();
    }

    // ------------------------------------------------------------------ multi-page navigation

    private void NavigateNextPage()
    {
        // Page moves stop at either end and do not wrap; _currentPage runs from 0 to _totalPages -
        // 1.
        if (!_isMultiPage || _currentPage >= _totalPages - 1)
            return;

        _currentPage++;
        LoadCurrentPage(true);
    }

    private void NavigatePreviousPage()
    {
        if (!_isMultiPage || _currentPage <= 0)
            return;

        _currentPage--;
        LoadCurrentPage(true);
    }

    /// <summary>
    /// async void, so its errors are caught below and shown as toasts rather than passed to a
    /// caller.
    /// </summary>
    private async void LoadCurrentPage(bool resetZoom = true)
    {
        var filePath = _currentFilePath;
        if (filePath == null)
            return;

        // Cancels any pending full-resolution and page load, then stores a new source so the next
        // call can cancel this one.
        _fullResCts?.Cancel();
        _loadCts?.Cancel();
        var thisCts = new CancellationTokenSource();
        _loadCts = thisCts;
        var token = thisCts.Token;

        ResetResolutionState();
        var loaded = false;

        try
        {
            // The spinner callback reads loaded, so setting loaded on each exit path tells it the
            // load has ended.
            StartDelayedSpinner(() => loaded, token);
            // The file extension is taken from the display name, because MTP and archive keys need
            // not end in the real extension.
            var fileName = _isMtpMode
                ? GetMtpDisplayName(filePath)
                : _isArchiveMode
                    ? GetArchiveDisplayName(filePath)
                    : Path.GetFileName(filePath);
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // Bytes already held for the current MTP or archive item are reused instead of being
            // read again.
            var cachedBytes = _isMtpMode ? _mtpCurrentBytes : _isArchiveMode ? _archiveCurrentBytes : null;
            var archiveSourcePath = _isArchiveMode ? GetCurrentArchiveTempPath(filePath) : null;

            // In an archive with neither cached bytes nor a temp file, the page source is
            // extracted first; if that yields nothing, an error toast is shown unless the load was
            // cancelled.
            if (_isArchiveMode && cachedBytes == null && archiveSourcePath == null)
            {
                (cachedBytes, archiveSourcePath) = await GetArchiveLoadSourceAsync(filePath, ext, false, null, token);
                if (cachedBytes == null && archiveSourcePath == null)
                {
                    loaded = true;
                    _hasValidImage = false;
                    SpinnerRequested?.Invoke(false);
                    if (!token.IsCancellationRequested)
                        ErrorToastRequested?.Invoke("Failed to extract page from archive");
                    return;
                }
            }

            var page = _currentPage;
            // The spinner is requested while progress is below 0.02 or at least 0.99 and hidden in
            // between; for example 0.5 hides it.
            var progress = new Progress<double>(f => SpinnerRequested?.Invoke(f < 0.02 || f >= 0.99));

            var request = CreateCurrentLoadRequest(RasterLoadReason.Initial);
            // The token only stops Task.Run from starting an already cancelled task; a decode that
            // has already begun runs to the end.
            RasterLoadResult result = await Task.Run(
                () => LoadRasterLevelFromSource(filePath, ext, request, cachedBytes, archiveSourcePath, progress),
                token);

            loaded = true;
            // The load result is applied before the cancellation check, and only the display steps
            // after the check are skipped.
            ApplyRasterLoadResult(result);

            if (token.IsCancellationRequested)
            {
                SpinnerRequested?.Invoke(false);
                ErrorToastRequested?.Invoke(null);
                return;
            }

            ImageSource = result.Bitmap;
            ApplyViewMode();

            SpinnerRequested?.Invoke(false);
            ErrorToastRequested?.Invoke(null);
            if (resetZoom) RestoreZoomStateRequested?.Invoke();
            OnPropertyChanged(nameof(PageIndicatorText));
            UpdateWindowTitle();
            UpdateContextSegment();
            UpdateChromeStatus();
            // Pages can differ in size, so the info shown is updated with this page's native
            // dimensions.
            if (CurrentImageInfo != null)
            {
                CurrentImageInfo.PixelWidth = _nativePixelWidth;
                CurrentImageInfo.PixelHeight = _nativePixelHeight;
                OnPropertyChanged(nameof(CurrentImageInfo));
                UpdateChromeStatus();
            }

            RequestManagedPreviewUpgradeIfNeeded();
        }
        catch (OperationCanceledException)
        {
            // A cancelled load only hides the spinner and shows no error.
            loaded = true;
            SpinnerRequested?.Invoke(false);
        }
        catch (Exception ex)
        {
            loaded = true;
            SpinnerRequested?.Invoke(false);
            if (!token.IsCancellationRequested)
                ShowLoadErrorToast(ex, "Failed to load page");
        }
    }

    // ------------------------------------------------------------------ instant preview

    private bool TryShowInstantPreview(string filePath, string ext, CancellationToken token)
    {
        // Reset first, so callers read 0 whenever no preview is shown.
        _instantPreviewEdgePx = 0;
        // No preview is tried for SVGs, in large image mode, or before probe data exists.
        if (_currentProbeInfo == null || _isSvg || IsLargeImageMode)
            return false;

        var preview = ImageLoadService.TryLoadInstantPreview(
            filePath,
            ext,
            _currentProbeInfo.NativeWidth,
            _currentProbeInfo.NativeHeight);
        if (preview is null || token.IsCancellationRequested)
            return false;

        // Probe sizes win; the preview's own size is used only when the probe reports 0.
        _nativePixelWidth = _currentProbeInfo.NativeWidth > 0 ? _currentProbeInfo.NativeWidth : preview.PixelWidth;
        _nativePixelHeight = _currentProbeInfo.NativeHeight > 0 ? _currentProbeInfo.NativeHeight : preview.PixelHeight;
        _instantPreviewEdgePx = Math.Max(preview.PixelWidth, preview.PixelHeight);
        // The native size and edge stay set even when the preview is rejected; for example, a
        // 160×120 preview gives an edge of 160, which is then compared with
        // CoarseInstantPreviewEdgePx.
        if (_instantPreviewEdgePx < CoarseInstantPreviewEdgePx)
            return false;

        ImageSource = preview;
        ApplyViewMode();
        return true;
    }
}
