/*
 * Opens the current navigation file, tracks a per-folder resume position, and exposes the bound
 * state the main window reads. LoadInitialImageAsync cancels any earlier load and records the file
 * in _currentFilePath. It then takes one of four paths: SVG vector, animated frames, deferred
 * proxy or full raster. A staleness check runs before the result is shown, and afterwards the
 * method refreshes navigation chrome, image info, preloading and page counts. The two Explorer
 * background methods build a list off the UI thread and apply it through Dispatcher.Invoke, where
 * CanApplyDeferredStartupNavigation is consulted first. BeginFolderResumeSession must run before
 * TryPromptFolderResume or SaveFolderPosition do anything. _isPlayingAnimation decides whether
 * replacing ImageSource triggers a forced collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
    /// The file path falls back in order: the argument, then the navigation's current file, then
    /// _currentFilePath, then an empty string.
    /// </summary>
    public ViewerLaunchRequest CreateViewerLaunchRequest(
        ViewerKind? forcedViewerKind = null,
        string? filePath = null)
    {
        var effectiveFilePath = filePath ?? _navigation.CurrentFile ?? _currentFilePath ?? string.Empty;

        IReadOnlyList<string>? explicitFiles = null;
        IReadOnlyList<string>? directoryList = null;

        // At most one list is filled: an explicit list goes out as explicitFiles, and a non-empty
        // directory listing as directoryList. An empty directory navigation leaves both null.
        if (_navigation.IsExplicitList)
            explicitFiles = _navigation.GetFileList();
        else if (_navigation.TotalCount > 0)
            directoryList = _navigation.GetFileList();

        return new ViewerLaunchRequest(
            effectiveFilePath,
            IsArchiveMode,
            forcedViewerKind,
            explicitFiles,
            _navigation.PreserveOrder,
            SortOrder,
            SortDirection,
            _folderResumeSessionPath,
            directoryList: directoryList);
    }

    /// <summary>
    /// The folder is stored as a full path because SaveFolderPosition compares it with the
    /// directory of the current file's path.
    /// </summary>
    private void BeginFolderResumeSession(string folderPath, bool allowPrompt)
    {
        _folderResumeSessionPath = Path.GetFullPath(folderPath);
        _allowFolderResumePrompt = allowPrompt;
    }

    /// <summary>
    /// Clearing the path makes later SaveFolderPosition and TryPromptFolderResume calls return at
    /// once.
    /// </summary>
    private void EndFolderResumeSession()
    {
        _folderResumeSessionPath = null;
        _allowFolderResumePrompt = false;
    }

    private void TryPromptFolderResume()
    {
        // Returns if prompting is off or no session is active.
        if (!_allowFolderResumePrompt || string.IsNullOrWhiteSpace(_folderResumeSessionPath))
            return;

        // Prompt at most once per folder session.
        _allowFolderResumePrompt = false;

        // Archive, MTP and clipboard views are never prompted, and neither are folders under 100
        // items.
        if (_isArchiveMode || _isMtpMode || _isClipboardMode || _navigation.TotalCount < 100)
            return;

        var savedFilePath = _recentService.GetFolderPosition(_folderResumeSessionPath);
        if (string.IsNullOrWhiteSpace(savedFilePath))
            return;

        // Verify the saved file still exists in the current navigation list.
        var fileList = _navigation.GetFileList();
        // Matching is case-insensitive, so a saved path that differs only in letter case still
        // counts as found.
        var index = fileList.FindIndex(f => string.Equals(f, savedFilePath, StringComparison.OrdinalIgnoreCase));
        // A missing file gives -1 from FindIndex and is rejected here together with saved
        // positions near the start. For example, index 42 prompts and index 5 does not.
        if (index < 10)
            return;

        // Don't prompt if the user is already at that position.
        var currentFile = _navigation.CurrentFile;
        if (!string.IsNullOrWhiteSpace(currentFile) &&
            string.Equals(currentFile, savedFilePath, StringComparison.OrdinalIgnoreCase))
            return;

        // Subscribers receive the zero-based index and the saved path.
        ResumeToastRequested?.Invoke(index, savedFilePath);
    }

    /// <summary>
    /// Writes the current file as the folder's resume position, or passes null when it does not
    /// qualify. It uses the same thresholds as TryPromptFolderResume: at least 100 items and index
    /// 10 or later.
    /// </summary>
    private void SaveFolderPosition()
    {
        if (string.IsNullOrWhiteSpace(_folderResumeSessionPath))
            return;

        var currentFile = _navigation.CurrentFile;
        // The current file must sit directly in the session folder. A file from another folder or
        // a subfolder fails the directory comparison.
        var shouldSave = !_isArchiveMode
                          && !_isMtpMode
                          && !_isClipboardMode
                          && !string.IsNullOrWhiteSpace(currentFile)
                          && _navigation.TotalCount >= 100
                          && _navigation.CurrentIndex >= 10
                          && string.Equals(Path.GetDirectoryName(currentFile) ?? string.Empty,
                                           _folderResumeSessionPath,
                                           StringComparison.OrdinalIgnoreCase);

        var filePathToSave = shouldSave ? currentFile : null;

        // The service is always called while a session is active, even when the value is null.
        _recentService.UpdateFolderPosition(_folderResumeSessionPath, filePathToSave);
    }

    private void ApplyFolderSortOrder(string folder)
    {
        // The sort is reset to the preference default and always ascending. The folder argument is
        // not consulted.
        _sortOrder = _preferences.DefaultSortOrder;
        _sortDirection = SortDirection.Ascending;
        // The backing fields are written directly, so navigation is updated and the change
        // notifications are raised here instead of through the property setters.
        _navigation.SortOrder = _sortOrder;
        _navigation.SortDirection = _sortDirection;
        OnPropertyChanged(nameof(SortOrder));
        OnPropertyChanged(nameof(SortDirection));
    }

    private void EnableMtpMode()
    {
        // Repeated calls do nothing, so dependent state is refreshed only on the first switch.
        if (_isMtpMode)
            return;

        _isMtpMode = true;
        OnPropertyChanged(nameof(IsMtpMode));
        OnPropertyChanged(nameof(CanSort));
        RefreshRatingAvailability();
        UpdateFilmstripEligibilityProperties();
        RefreshViewerOverrideAvailability(false);
    }

    private void ExitMtpMode()
    {
        if (!_isMtpMode)
            return;

        // The MTP buffers are cleared before the refresh calls so that availability checks no
        // longer see device data.
        _isMtpMode = false;
        _mtpCurrentBytes = null;
        _mtpDisplayNames = null;
        _mtpPidls = null;
        OnPropertyChanged(nameof(IsMtpMode));
        OnPropertyChanged(nameof(CanSort));
        RefreshRatingAvailability();
        UpdateFilmstripEligibilityProperties();
        RefreshViewerOverrideAvailability(false);
    }

    /// <summary>
    /// After a multi-file drag-drop that requires arranging in sorted order,
    /// reorder the selection to match Explorer's sort on a background thread.
    /// Replaces the navigation list with Explorer-ordered paths once ready.
    /// </summary>
    private void ReorderSelectionFromExplorerBackground(List<string> selectedFiles)
    {
        List<string>? ordered;
        try
        {
            // Runs off the UI thread. A null or empty result leaves the existing selection order
            // untouched.
            ordered = ExplorerSortService.GetExplorerOrderedSelection(selectedFiles);

            if (ordered == null || ordered.Count == 0)
                return;

            // Invoke blocks this background thread until the UI thread has applied the new order.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Preserve current position — do NOT force index 0.
                var currentFile = _navigation.CurrentFile;
                // If navigation has no current file, the first dropped file becomes the position.
                _navigation.SetExplicitFiles(ordered, currentFile ?? selectedFiles[0], true, false);
                // The list now follows Explorer's order, so the sort is marked as Folder and the
                // change is announced by hand.
                _sortOrder         = ImageSortOrder.Folder;
                OnPropertyChanged(nameof(SortOrder));
                // Copying the navigation counters into the bound properties runs their setters,
                // which refresh the chrome, the slideshow state and the filmstrip.
                CurrentIndex = _navigation.CurrentIndex;
                TotalCount   = _navigation.TotalCount;
                RefreshNavigationChromeState(forceFilmstripRebuild: true);
            });
        }
        catch { /* best effort — sorted selection is good enough */ }
    }

    /// <summary>
    /// First asks Explorer for the listing around targetFile. Only if that returns nothing and the
    /// file is a temporary cached copy does it fall back to an MTP listing found through an
    /// Explorer window that shows the same file name. The captured sort values let
    /// CanApplyDeferredStartupNavigation decide on the UI thread whether the result still applies.
    /// Every failure is swallowed.
    /// </summary>
    private void LoadExplorerFileListBackground(string targetFile, ImageSortOrder capturedSortOrder, SortDirection capturedSortDirection)
    {
        try
        {
            // Use Explorer's sort mechanism rather than .NET string comparison.
            var explorerList = ExplorerSortService.GetExplorerFileList(targetFile);

            if (explorerList != null && explorerList.Count > 0)
            {
                // Filter out unsupported formats.
                var filtered = explorerList
                    .Where(f => ImageNavigationService.IsSupportedFile(f))
                    .ToList();

                // A listing with no supported files ends the method here without trying the cache
                // fallback.
                if (filtered.Count == 0)
                    return;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The check runs on the UI thread, after the background work, so that state
                    // changed in the meantime is taken into account.
                    if (!CanApplyDeferredStartupNavigation(targetFile, capturedSortOrder, capturedSortDirection, true))
                        return;

                    _navigation.SetExplicitFiles(filtered, targetFile, true, false);
                    _sortOrder = ImageSortOrder.Folder;
                    OnPropertyChanged(nameof(SortOrder));
                    ApplyDeferredStartupNavigationResult(forceFilmstripRebuild: true);
                });

                return;
            }

            // The MTP fallback is reached only when Explorer returned a null or empty list.
            if (!IsTemporaryCacheLocation(targetFile))
                return;

            // A cached copy: look for the Explorer window that lists a file of the same name.
            var cachedFileName = StripCacheSuffix(Path.GetFileName(targetFile));
            // The cache suffix is stripped so the name can be compared with the names Explorer
            // shows.
            var match = ExplorerSortService.FindExplorerFileListByFileName(cachedFileName);
            if (!match.HasValue)
                return;

            var (pidls, names) = match.Value;
            var fallbackExtension = Path.GetExtension(cachedFileName);
            var mtpKeys = new List<string>();
            var nameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pidlMap = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            string? currentMtpKey = null;

            // For example, names "IMG_1", "notes.txt" and "IMG_2" with cached name "IMG_2.jpg"
            // become "IMG_1.jpg" and "IMG_2.jpg". The ".jpg" is added only where the name has no
            // extension. "notes.txt" is dropped if IsSupportedFile rejects it. The keys become
            // mtp_0 and mtp_2, and the current key is mtp_2.
            for (var i = 0; i < pidls.Count; i++)
            {
                var name = names[i];
                if (!string.IsNullOrEmpty(fallbackExtension) && string.IsNullOrEmpty(Path.GetExtension(name)))
                    name += fallbackExtension;

                if (!ImageNavigationService.IsSupportedFile(name))
                    continue;

                // The key carries the position in the unfiltered Explorer list, so keys can have
                // gaps after filtering.
                var key = $"mtp_{i}";
                mtpKeys.Add(key);
                nameMap[key] = name;
                pidlMap[key] = pidls[i];

                // A name matches on the full name or on the name without its extension. When
                // several entries match, the last one wins.
                if (string.Equals(name, cachedFileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(name),
                                  Path.GetFileNameWithoutExtension(cachedFileName),
                                  StringComparison.OrdinalIgnoreCase))
                    currentMtpKey = key;
            }

            // Nothing is applied unless the cached file itself was found in the listing.
            if (mtpKeys.Count == 0 || currentMtpKey == null)
                return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!CanApplyDeferredStartupNavigation(targetFile, capturedSortOrder, capturedSortDirection, true))
                    return;

                // MTP mode is switched on before the maps are stored, because ExitMtpMode is what
                // clears them.
                EnableMtpMode();
                _mtpDisplayNames = nameMap;
                _mtpPidls = pidlMap;
                // The key, not a disk path, becomes the current path, so later IsLoadStale
                // comparisons use the key.
                _currentFilePath = currentMtpKey;
                RefreshRatingAvailability();
                _navigation.SetExplicitFiles(mtpKeys, currentMtpKey, true, true);
                _sortOrder = ImageSortOrder.Folder;
                OnPropertyChanged(nameof(SortOrder));
                CurrentIndex = _navigation.CurrentIndex;
                TotalCount = _navigation.TotalCount;

                var mtpDisplayName = GetMtpDisplayName(currentMtpKey);
                _currentStatusName = mtpDisplayName;
                // The title is capped at 80 characters: a 100-character name keeps its first 77
                // characters plus "...". The status name stays whole.
                if (mtpDisplayName.Length > 80)
                    mtpDisplayName = string.Concat(mtpDisplayName.AsSpan(0, 77), "...");
                _currentTitleName = mtpDisplayName;
                UpdateWindowTitle();
                RefreshNavigationChromeState(forceFilmstripRebuild: true);
                CommandManager.InvalidateRequerySuggested();

                if (_currentImageInfo != null)
                {
                    // The info panel takes the full name; only the title is shortened.
                    _currentImageInfo.FileName = _currentStatusName;
                    _currentImageInfo.FilePath = _currentStatusName;
                    _currentImageInfo.Extension = Path.GetExtension(_currentStatusName).ToUpperInvariant();
                    var info = _currentImageInfo;
                    // The same instance is reassigned through null so that SetProperty sees a
                    // change and the bindings re-read the edited fields.
                    CurrentImageInfo = null;
                    CurrentImageInfo = info;
                }

                CommandManager.InvalidateRequerySuggested();
            });
        }
        catch
        {
            // Best effort — silently ignore failures
        }
    }

    /// <summary>
    /// This method is async void, so both catch blocks are needed to keep exceptions inside it.
    /// Each early return or failure also turns the spinner off.
    /// </summary>
    private async void LoadInitialImageAsync()
    {
        var filePath = _navigation.CurrentFile;
        if (filePath == null)
            return;

        // When this file is the startup target, the deferred navigation bootstrap replaces
        // adjacent preloading and EXIF refinement.
        var shouldBootstrapNavigation = string.Equals(
            _startupNavigationTargetFile, filePath, StringComparison.OrdinalIgnoreCase);

        // Cancelling the previous token stops an earlier load that is still running. Its own later
        // checks then treat it as stale.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var token = cts.Token;

        // This is set before any await because IsLoadStale compares against it. A newer load that
        // sets another path makes this one stale.
        _currentFilePath = filePath;
        RefreshRatingAvailability();
        RefreshViewerOverrideAvailability(false);

        // Reset resolution state for the new file (before any early return)
        ResetResolutionState();

        var loaded = false;
        // A cached copy shows its name without the cache suffix.
        var displayName = IsTemporaryCacheLocation(filePath)
            ? StripCacheSuffix(Path.GetFileName(filePath))
            : Path.GetFileName(filePath);
        var titleDisplayName = displayName;
        if (titleDisplayName.Length > 80)
            titleDisplayName = string.Concat(
                titleDisplayName.AsSpan(0, 77), "...");
        _currentStatusName   = displayName;
        _currentTitleName    = titleDisplayName;
        // This gives a plain title at once. UpdateWindowTitle adds the page and archive parts
        // after the load.
        WindowTitle = titleDisplayName + " - Ember";

        try
        {
            // Start delayed spinner — only shown if loading is slow
            StartDelayedSpinner(() => loaded, token);

            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            _isShowingProxyPlaceholder = false;

            RefreshProxyMappingForLocalFile(filePath);
            _currentProbeInfo = await ProbeImageAsync(filePath, token);
            // The probe result is kept in _currentProbeInfo and decides large-image mode before
            // decoding starts.
            IsLargeImageMode = ShouldUseLargeImageMode(filePath, _currentProbeInfo);

            ImageSource imageSource;
            int? frameCount = null;

            // The extension was lowercased, so ".SVG" also takes the vector path.
            _isSvg = ext is ".svg" or ".svgz";
            VectorModeChanged?.Invoke(_isSvg);
            if (_isSvg)
            {
                // SVG: load as native vector
                IsAnimated = false;
                ColorPipelineDebugInfo? svgColorInfo = null;
                var svgResult = await Task.Run(() =>
                {
                    // Checking the token before and after the load turns a cancellation into
                    // OperationCanceledException, which the catch below handles quietly.
                    token.ThrowIfCancellationRequested();
                    var result = ImageLoadService.LoadSvgVector(filePath);
                    // The pending colour info is read inside the same task, right after the load
                    // it belongs to.
                    svgColorInfo = ImageLoadService.TakePendingColorPipelineDebugInfo();
                    token.ThrowIfCancellationRequested();
                    return result;
                }, token);
                UpdateCurrentColorPipelineDebugInfo(svgColorInfo);

                // A vector image counts as native full resolution, so no resolution upgrade is
                // needed.
                _nativePixelWidth  = svgResult.NativeWidth;
                _nativePixelHeight = svgResult.NativeHeight;
                CurrentRasterLongestEdgePx = Math.Max(svgResult.NativeWidth, svgResult.NativeHeight);
                CurrentResolutionMode = RasterResolutionMode.Native;
                _hasFullRes        = true;

                imageSource = svgResult.Image;
            }
            else
            {
            AnimatedImageData? animData = null;
            if (ShouldAttemptAnimatedDecode(ext))
            {
                // A null result means the file is not animated, and the load continues on the
                // static path below.
                animData = await Task.Run(() =>
                {
                    return ImageLoadService.LoadAnimatedImage(filePath, GetPreviewTargetPx());
                }, token);
            }

            if (animData != null)
            {
                // Animated frames are decoded whole, so large-image mode is turned off.
                IsLargeImageMode = false;
                IsAnimated = true;
                UpdateCurrentColorPipelineDebugInfo(animData.ColorPipelineDebugInfo);
                _nativePixelWidth = animData.FrameWidth;
                _nativePixelHeight = animData.FrameHeight;
                CurrentRasterLongestEdgePx = Math.Max(animData.FrameWidth, animData.FrameHeight);
                CurrentResolutionMode = RasterResolutionMode.Native;
                _hasFullRes = true;
                imageSource = animData.Frames[0];

                // The staleness check comes before the first frame is shown, so a superseded load
                // never replaces the newer image.
                if (IsLoadStale(token, filePath))
                {
                    SpinnerRequested?.Invoke(false);
                    return;
                }

                // Set image immediately so the flip is seamless.
                loaded = true;
                ImageSource = imageSource;
                ApplyViewMode();
                SpinnerRequested?.Invoke(false);

                StartAnimation(animData.Frames, animData.DelaysMs);
            }
            else
            {
                IsAnimated = false;
                // A non-null result is a proxy bitmap to show at once. Null falls through to a
                // full raster decode.
                var proxyBitmap = TryBeginDeferredProxyLoad(filePath, token);
                if (proxyBitmap is not null)
                {
                    imageSource = proxyBitmap;
                }
                else
                {
                // Progress<double> is created on the UI thread, so its callbacks raise
                // LoadProgressChanged on that thread.
                var progress = new Progress<double>(p => LoadProgressChanged?.Invoke(p));
                // The request is built on the UI thread before moving to the thread pool.
                var request = CreateCurrentLoadRequest(RasterLoadReason.Initial);

                var rasterResult = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    var result = ImageLoadService.LoadRasterLevel(filePath, request, progress);
                    token.ThrowIfCancellationRequested();
                    return result;
                }, token);

                ApplyRasterLoadResult(rasterResult);
                imageSource = rasterResult.Bitmap;
                }
            }
            } // end else (non-SVG path)

            // One staleness check covers the SVG, proxy and raster paths.
            if (IsLoadStale(token, filePath))
            {
                SpinnerRequested?.Invoke(false);
                return;
            }

            if (!loaded)
            {
                loaded = true;
                ImageSource = imageSource;
                ApplyViewMode();
                SpinnerRequested?.Invoke(false);
            }

            // Index and count are copied only after the image is shown, so their setters refresh
            // the chrome for the new file.
            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            RefreshNavigationChromeState(forceFilmstripRebuild: false);
            UpdateWindowTitle();

            // Immediate image info from file system (before EXIF extraction).
            frameCount = _isAnimated ? _animationFrames?.Length : null;
            ApplyImmediateImageInfo(filePath, displayName, null, null, null, frameCount: frameCount);

            _hasValidImage = true;
            RefreshRatingAvailability();
            RefreshViewerOverrideAvailability(false);
            // The file is marked valid before the preview upgrade and rating refresh that depend
            // on it.
            RequestManagedPreviewUpgradeIfNeeded();

            // Signal that the first image is displayed
            InitialImageReady?.Invoke();

            // Runs only after the first image is on screen.
            MaybeStartLargeImageProxyBuild(filePath);

            if (shouldBootstrapNavigation)
                StartDeferredStartupNavigationBootstrap(filePath);
            else if (!IsLargeImageMode)
                PreloadAdjacentImages();

            // For TIFF/PDF files, load page count in background
            if (ext is ".tiff" or ".tif" or ".pdf" or ".dcx")
            {
                // This task is not awaited, so its failures never reach the catch blocks. A
                // faulted task is ignored through IsCompletedSuccessfully. The continuation runs
                // on the UI thread and checks again that this file is still current. For example,
                // a 12-page TIFF sets IsMultiPage, and the title shows "[1/12]".
                Task.Run(() => ImageLoadService.GetPageCount(filePath))
                    .ContinueWith(t =>
                    {
                        if (t.IsCompletedSuccessfully && !IsLoadStale(token, filePath))
                        {
                            var pageCount = t.Result;
                            _totalPages = pageCount;
                            _currentPage = 0;
                            IsMultiPage = pageCount > 1;

                            // Update window title with page indicator
                            if (pageCount > 1)
                            {
                                UpdateWindowTitle();
                                if (CurrentImageInfo != null)
                                {
                                    CurrentImageInfo.PageCount = pageCount;
                                    OnPropertyChanged(nameof(CurrentImageInfo));
                                }
                            }
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
            }

            // EXIF refinement starts only for Date sorting, and never during the startup
            // bootstrap.
            if (!shouldBootstrapNavigation && _sortOrder == ImageSortOrder.Date)
                StartExifRefinement();
        }
        catch (OperationCanceledException)
        {
            loaded = true; // prevent spinner showing on cancelled loads
            SpinnerRequested?.Invoke(false);
        }
        catch (Exception ex)
        {
            // Errors still mark the load finished and fire InitialImageReady, so waiting startup
            // code continues.
            loaded = true;
            _hasValidImage = false;
            RefreshRatingAvailability();
            RefreshViewerOverrideAvailability(false);
            SpinnerRequested?.Invoke(false);
            InitialImageReady?.Invoke(); // fire even on error
            ShowLoadErrorToast(ex, "Failed to open");
        }
    }

    /// <summary>
    /// A load is stale if its token was cancelled or another file has become current. Paths are
    /// compared without regard to case.
    /// </summary>
    private bool IsLoadStale(CancellationToken token, string filePath)
        => token.IsCancellationRequested
           || !string.Equals(_currentFilePath, filePath, StringComparison.OrdinalIgnoreCase);

    private void StartAnimation(BitmapSource[] frames, int[] delays)
    {
        // Any running animation is stopped first so that only one timer drives ImageSource.
        StopAnimation();
        _animationFrames = frames;
        _frameDelays = delays;
        _currentFrameIndex = 0;
        _isPlayingAnimation = true;

        _animationTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(delays[0], 10))
        };
        _animationTimer.Tick += AnimationTimer_Tick;
        _animationTimer.Start();
    }

    /// <summary>
    /// Advances one frame and wraps to 0 after the last. Each frame's own delay is then applied.
    /// </summary>
    private void AnimationTimer_Tick(object? sender, EventArgs e)
    {
        if (_animationFrames == null || _animationFrames.Length == 0)
            return;

        _currentFrameIndex = (_currentFrameIndex + 1) % _animationFrames.Length;
        _isPlayingAnimation = true; // frame swap, not a user image change
        // The field is written directly and the change raised by hand, which bypasses the
        // ImageSource setter and its forced collection on every frame.
        _imageSource = _animationFrames[_currentFrameIndex];
        OnPropertyChanged(nameof(ImageSource));

        if (_frameDelays != null && _animationTimer != null)
        {
            // The modulo keeps a delay array shorter than the frame array in range.
            var delay = _frameDelays[_currentFrameIndex % _frameDelays.Length];
            _animationTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(delay, 10));
        }
    }

    private void StopAnimation()
    {
        _animationTimer?.Stop();
        _animationTimer = null;
        // A forced collection runs only when frames were actually released, and it runs on the
        // thread pool.
        var hadFrames = _animationFrames != null;
        _animationFrames = null;
        _frameDelays = null;
        _currentFrameIndex = 0;
        _isPlayingAnimation = false;

        // Force an immediate full collection so unreferenced animated frame bitmaps
        // are freed now.
        if (hadFrames)
            Task.Run(() =>
            {
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            });
    }

    /// <summary>
    /// Primary image source.
    /// </summary>
    public ImageSource? ImageSource
    {
        get => _imageSource;
        set
        {
            var oldValue = _imageSource;
            // A collection runs only when the value really changed, an old bitmap existed, and the
            // change is not an animation frame swap.
            if (SetProperty(ref _imageSource, value) && oldValue != null && !_isPlayingAnimation)
            {
                // Release the old bitmap promptly. Animation frame swaps set _isPlayingAnimation
                // so we skip the GC in that case (frames are still live in the animation).
                Task.Run(() =>
                {
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                });
            }
        }
    }

    public string WindowTitle
    {
        get => _windowTitle;
        set => SetProperty(ref _windowTitle, value);
    }

    /// <summary>
    /// Builds the title parts: the name, with an optional page suffix, then the archive's inner
    /// folder and the archive file name. For example: "a.jpg [3/12]", "x/y", "c.zip". An empty name
    /// gives an empty list.
    /// </summary>
    private List<string> BuildChromeLocationParts(string primaryName, bool includePageSuffix)
    {
        var locationParts = new List<string>();
        if (string.IsNullOrWhiteSpace(primaryName))
            return locationParts;

        locationParts.Add(includePageSuffix && _isMultiPage
            ? $"{primaryName} [{_currentPage + 1}/{_totalPages}]"
            : primaryName);

        if (!_isArchiveMode || string.IsNullOrWhiteSpace(_currentArchivePath))
            return locationParts;

        var archiveParentDir = GetArchiveChromeParentDir();
        if (!string.IsNullOrWhiteSpace(archiveParentDir))
            locationParts.Add(archiveParentDir);

        var archiveFileName = Path.GetFileName(_currentArchivePath);
        if (!string.IsNullOrWhiteSpace(archiveFileName))
            locationParts.Add(archiveFileName);

        return locationParts;
    }

    private string? GetArchiveChromeParentDir()
    {
        // Returns null unless an archive with folders is open and a current entry exists.
        if (!_isArchiveMode || !_archiveHasFolders || string.IsNullOrWhiteSpace(_currentArchivePath))
            return null;

        var currentFile = _navigation.CurrentFile;
        if (string.IsNullOrWhiteSpace(currentFile))
            return null;

        var currentFullPath = GetArchiveFullPath(currentFile);
        // Backslashes become forward slashes so that splitting on '/' below sees every segment.
        var parentDir = Path.GetDirectoryName(currentFullPath)?.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(parentDir))
            return null;

        var archiveStem = Path.GetFileNameWithoutExtension(_currentArchivePath);
        // A parent folder named like the archive itself adds nothing and is hidden.
        if (string.Equals(parentDir, archiveStem, StringComparison.OrdinalIgnoreCase))
            return null;

        // Paths over 40 characters are shortened. With more than two segments, "Comics/Series/Vol
        // 01/Extras/Chapter 12" becomes "Comics/…/Chapter 12". Otherwise the first 37 characters
        // plus "..." are kept.
        if (parentDir.Length > 40)
        {
            var segs = parentDir.Split('/');
            parentDir = segs.Length > 2
                ? segs[0] + "/" + "…" + "/" + segs[^1]
                : string.Concat(parentDir.AsSpan(0, 37), "...");
        }

        return parentDir;
    }

    /// <summary>Rebuilds the window title from the current filename + page state.</summary>
    private void UpdateWindowTitle()
    {
        // With no title name yet, the title that is already set stays in place.
        if (_currentTitleName.Length == 0) return;

        var locationParts = BuildChromeLocationParts(_currentTitleName, includePageSuffix: true);
        // The parts are joined with "  ·  ", for example "a.jpg [3/12]  ·  x/y  ·  c.zip - Ember".
        WindowTitle = string.Join("  ·  ", locationParts) + " - Ember";
    }

    /// <summary>
    /// Image metadata for the current file.
    /// </summary>
    public ImageInfo? CurrentImageInfo
    {
        get => _currentImageInfo;
        set
        {
            // Only a real change refreshes the rating, the status text and rating availability.
            if (SetProperty(ref _currentImageInfo, value))
            {
                OnPropertyChanged(nameof(CurrentRating));
                UpdateChromeStatus();
                RefreshRatingAvailability();
            }
        }
    }

    public ColorPipelineDebugInfo? CurrentColorPipelineDebugInfo
    {
        get => _currentColorPipelineDebugInfo;
        private set => SetProperty(ref _currentColorPipelineDebugInfo, value);
    }

    public bool IsExifPanelVisible
    {
        get => _isExifPanelVisible;
        set
        {
            if (!SetProperty(ref _isExifPanelVisible, value))
                return;

            // The bottom chrome's info panel follows this flag whenever that chrome exists.
            if (BottomChrome is { } chrome)
                chrome.IsInfoPanelVisible = value;

            // Detailed metadata is loaded only when the panel is shown, never on hide.
            if (value)
                EnsureDetailedMetadataLoaded();
        }
    }

    public bool IsDetailedMetadataLoading
    {
        get => _isDetailedMetadataLoading;
        private set => SetProperty(ref _isDetailedMetadataLoading, value);
    }

    public bool IsSlideshowRunning
    {
        get => _isSlideshowRunning;
        set
        {
            if (!SetProperty(ref _isSlideshowRunning, value))
                return;

            OnPropertyChanged(nameof(SlideshowMenuHeader));
            OnPropertyChanged(nameof(SlideshowTooltipText));
        }
    }

    public int SlideshowInterval
    {
        get => _slideshowInterval;
        set
        {
            // Values are clamped before comparing: 45 becomes 30 and 0 becomes 1. An unchanged
            // result stores nothing.
            var normalized = Math.Clamp(value, 1, 30);
            if (!SetProperty(ref _slideshowInterval, normalized))
                return;

            _preferences.SlideshowIntervalSeconds = normalized;
            // A running slideshow picks up the new interval at once.
            if (_slideshowTimer != null)
                _slideshowTimer.Interval = TimeSpan.FromSeconds(normalized);
        }
    }

    /// <summary>
    /// A slideshow needs more than one image and is never offered for clipboard content.
    /// </summary>
    public bool CanStartSlideshow => !_isClipboardMode && _totalCount > 1;

    public string SlideshowMenuHeader => IsSlideshowRunning ? "Stop Slideshow" : "Slideshow";

    public string SlideshowTooltipText => IsSlideshowRunning
        ? "Stop slideshow (S)"
        : CanStartSlideshow
            ? "Start slideshow (S)"
            : "Slideshow needs more than one image";

    /// <summary>
    /// Current sort order.
    /// </summary>
    public ImageSortOrder SortOrder
    {
        get => _sortOrder;
        // The setter only stores and notifies. It does not push the order to _navigation.
        set => SetProperty(ref _sortOrder, value);
    }

    public SortDirection SortDirection
    {
        get => _sortDirection;
        set => SetProperty(ref _sortDirection, value);
    }

    /// <summary>
    /// Current view mode.
    /// </summary>
    public ViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            // A real change saves the preference, re-applies the layout and resets zoom.
            if (SetProperty(ref _viewMode, value))
            {
                _preferences.ViewMode = value;
                OnPropertyChanged(nameof(ViewModeLabel));
                ApplyViewMode();
                ResetZoomRequested?.Invoke();
            }
        }
    }

    /// <summary>
    /// The index is zero-based. DisplayIndex adds one for display.
    /// </summary>
    public int CurrentIndex
    {
        get => _currentIndex;
        set
        {
            if (SetProperty(ref _currentIndex, value))
            {
                BottomChrome?.Navigation.Refresh();
                OnPropertyChanged(nameof(DisplayIndex));
                UpdateChromeStatus();
                UpdateContextSegment();
                UpdateFilmstripCurrentItem();
            }
        }
    }

    public int DisplayIndex => _currentIndex + 1;

    public int TotalCount
    {
        get => _totalCount;
        set
        {
            if (SetProperty(ref _totalCount, value))
            {
                BottomChrome?.Navigation.Refresh();
                // Dropping to one image or fewer stops a running slideshow without a toast.
                if (_totalCount <= 1 && IsSlideshowRunning)
                    StopSlideshow(showToast: false);
                OnPropertyChanged(nameof(CanStartSlideshow));
                OnPropertyChanged(nameof(SlideshowTooltipText));
                OnPropertyChanged(nameof(ShowGoToImage));
                UpdateChromeStatus();
                UpdateContextSegment();
                UpdateFilmstripEligibilityProperties();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>Go-to-image is only shown for large folders — hidden otherwise.</summary>
    public bool ShowGoToImage => _totalCount >= 50;

    /// <summary>Folder navigation picker is only shown for large multi-folder archives.</summary>
    public bool ShowFolderNavigation =>
        _isArchiveMode &&
        _archiveHasFolders &&
        _totalCount >= 50 &&
        _archiveDistinctFolderCount > 1;

    public double ZoomLevel
    {
        get => _zoomLevel;
        set
        {
            // Zoom changes ask for a resolution upgrade only outside Fill mode.
            if (SetProperty(ref _zoomLevel, value))
            {
                OnPropertyChanged(nameof(ZoomPercentText));
                if (_viewMode != ViewMode.Fill)
                    DebounceResolutionUpgrade();
            }
        }
    }

    /// <summary>
    /// Zoom reset is never offered while an animation is shown.
    /// </summary>
    public bool CanResetZoom => _canResetZoom && !_isAnimated;

    public Stretch ImageStretch
    {
        get => _imageStretch;
        set => SetProperty(ref _imageStretch, value);
    }

    public double ImageMaxWidth
    {
        get => _imageMaxWidth;
        set => SetProperty(ref _imageMaxWidth, value);
    }

    public double ImageMaxHeight
    {
        get => _imageMaxHeight;
        set => SetProperty(ref _imageMaxHeight, value);
    }

    public bool IsAnimated
    {
        get => _isAnimated;
        set
        {
            if (SetProperty(ref _isAnimated, value))
            {
                OnPropertyChanged(nameof(CanZoom));
                OnPropertyChanged(nameof(CanResetZoom));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Zooming is disabled for animations.
    /// </summary>
    public bool CanZoom => !_isAnimated;

    public bool IsStatusDetailsVisible
    {
        get => _isStatusDetailsVisible;
        set
        {
            if (SetProperty(ref _isStatusDetailsVisible, value))
                UpdateChromeStatus();
        }
    }

    /// <summary>
    /// Whether the current image has multiple pages (TIFF, PDF).
    /// </summary>
    public bool IsMultiPage
    {
        // Only this class sets it, from the background page count.
        get => _isMultiPage;
        private set
        {
            if (SetProperty(ref _isMultiPage, value))
            {
                OnPropertyChanged(nameof(PageIndicatorText));
                UpdateContextSegment();
                UpdateChromeStatus();
            }
        }
    }

    /// <summary>
    /// Page indicator text shown in title bar and status bar, e.g., "  ·  Page 3 / 12".
    /// </summary>
    public string PageIndicatorText => _isMultiPage
        ? $"  ·  Page {_currentPage + 1} / {_totalPages}"
        : "";

    /// <summary>
    /// Current file path exposed as a public read-only property for command access.
    /// Returns the current file path from navigation service.
    /// </summary>
    public string CurrentFilePath => _navigation.CurrentFile ?? string.Empty;
    /// <summary>
    /// Null when no archive path is recorded.
    /// </summary>
    public string? CurrentArchivePath => _currentArchivePath;
    public bool IsMtpMode => _isMtpMode;

    /// <summary>
    /// Current page index (0-based).
    /// </summary>
    public int CurrentPageIndex => _currentPage;

    public bool CanOpenAsPanorama => _canOpenAsPanorama;
    public bool ShowPanoramaPrompt => _showPanoramaPrompt;
}
