/*
 * Loads the image at the current navigation position and later swaps in higher-resolution decodes.
 * LoadCurrentImage cancels all earlier work and gets the image source: a local path, bytes read
 * from an MTP device, or an archive entry's bytes or temp path. It then chooses an SVG,
 * preload-cache, animated or raster decode, publishes the ImageSource, and starts follow-up work:
 * page counting, a preview upgrade and preloading of neighbouring images.
 * RequestHigherResolutionInBackground reuses the cached MTP or archive bytes, runs under its own
 * cancellation source, and drops any result once the file or page has changed. File-watcher
 * callbacks run on the dispatcher and either reload the image or close the window.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ember.Infrastructure;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    // ─────────────────────────────────────────────
    // Image loading
    // ─────────────────────────────────────────────

    private async void LoadCurrentImage()
    {
        // A null file means navigation has nothing left to show, so the window closes instead of
        // staying empty.
        var filePath = _navigation.CurrentFile;
        if (filePath == null)
        {
            // No file to display — close the window
            CloseRequested?.Invoke();
            return;
        }

        // These values are captured before _currentFilePath, _currentStatusName and
        // _currentProbeInfo are overwritten below. The switch and protected-reset checks can then
        // compare the old image with the new one. Paths that differ only in case count as a reload
        // of the same file, not a switch.
        var previousFilePath = _currentFilePath;
        var previousStatusName = _currentStatusName;
        var hadDisplayedImage = _imageSource != null;
        var isFileSwitch = !string.Equals(filePath, previousFilePath, StringComparison.OrdinalIgnoreCase);
        var wasProtectedResetImage = RequiresProtectedPresentationReset(previousStatusName, _currentProbeInfo);

        // Cancel any previous load (including full-res upgrade)
        _loadCts?.Cancel();
        // Cancelling both sources makes the previous initial load and any running resolution
        // upgrade see a cancelled token, so they drop their results.
        _fullResCts?.Cancel();
        CancelPreloadTask();
        StopAnimation();
        // Each call gets a fresh source. Every lambda and continuation below captures this token,
        // so the next call's Cancel stops all of them together.
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        // The predicate passed to StartDelayedSpinner closes over these locals, so it sees every
        // later assignment that marks the load as shown.
        var loaded = false;
        var showedInstantPreview = false;
        // This is set before any await. An upgrade that is still running compares its captured
        // path against it and discards its result once this load has started.
        _currentFilePath = filePath;
        RefreshRatingAvailability();
        RefreshViewerOverrideAvailability(false);
        ResetResolutionState();
        // Paging restarts at the first page. The multi-page continuation further down may raise
        // _totalPages again.
        _currentPage = 0;
        _totalPages = 1;
        IsMultiPage = false;

        try
        {
            // Start delayed spinner
            StartDelayedSpinner(() => loaded || showedInstantPreview, token);

            // Detect file type early
            var displayName = _isMtpMode ? GetMtpDisplayName(filePath)
                            : _isArchiveMode ? GetArchiveDisplayName(filePath)
                            : Path.GetFileName(filePath);
            // The extension comes from the display name. For MTP and archive entries, that name is
            // resolved through their name lookups rather than taken from the key.
            var ext = Path.GetExtension(displayName).ToLowerInvariant();

            // Only local files are probed here. MTP and archive entries are probed later, once
            // their bytes or temp path are available.
            _currentProbeInfo = (_isMtpMode || _isArchiveMode)
                ? null
                : await ProbeImageAsync(filePath, token);
            // Without probe info, large-image mode is always off.
            IsLargeImageMode = _currentProbeInfo != null && ShouldUseLargeImageMode(filePath, _currentProbeInfo);
            var isProtectedResetImage = RequiresProtectedPresentationReset(displayName, _currentProbeInfo);
            _isSvg = ext is ".svg" or ".svgz";
            VectorModeChanged?.Invoke(_isSvg);

            // The reset is only needed when a different file replaces an image that is already
            // shown, and either the old or the new image needs the protected reset.
            if (isFileSwitch && hadDisplayedImage && (wasProtectedResetImage || isProtectedResetImage))
            {
                PrepareImagePresentationResetRequested?.Invoke();
                await ReleaseCurrentImageBeforeHeavyLoadAsync();
            }

            // Public API properties
            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            _currentStatusName = displayName;

            // Window title
            _currentTitleName = displayName;
            // Long names are cut to 57 characters plus "...", so the title name never exceeds 60.
            // A 75-character name keeps its first 57 characters.
            if (_currentTitleName.Length > 60)
                _currentTitleName = string.Concat(_currentTitleName.AsSpan(0, 57), "...");
            UpdateWindowTitle();

            // Update nav buttons and status bar
            RefreshNavigationChromeState(false);

            // Check preload cache
            var cached = _isMtpMode ? null : TryTakePreloadCacheEntry(filePath);

            string? archiveSourcePath = null;
            byte[]? sourceBytes = null;
            ImageSource? displaySource = null;

            // A cache entry that carries source bytes replaces archive extraction. The bytes are
            // also kept in _archiveCurrentBytes so resolution upgrades can decode from them. An
            // entry without bytes falls through to extraction, but its bitmap is still used below.
            if (_isArchiveMode && cached?.SourceBytes != null)
            {
                ClearArchiveCurrentSourceCache();
                _archiveCurrentBytes = cached.SourceBytes;
                sourceBytes = cached.SourceBytes;
                _currentProbeInfo = await ProbeImageAsync(cached.SourceBytes, ext, token);
                IsLargeImageMode = false;
            }
            else if (_isMtpMode)
            {
                // Cleared first so a failed read cannot leave the previous file's bytes for the
                // upgrade path to reuse.
                _mtpCurrentBytes = null;
                var mtpKey = filePath;
                // Must read on STA thread (Shell COM requirement)
                sourceBytes = await Task.Run(() => ReadMtpFileOnStaThread(mtpKey));
                // A missing read and a cancellation both end this load. The toast appears only
                // when not cancelled, because a cancellation means a newer load has taken over.
                if (sourceBytes == null || token.IsCancellationRequested)
                {
                    loaded = true;
                    _hasValidImage = false;
                    RefreshRatingAvailability();
                    RefreshViewerOverrideAvailability(false);
                    SpinnerRequested?.Invoke(false);
                    if (!token.IsCancellationRequested)
                        ErrorToastRequested?.Invoke("Failed to read from device");
                    return;
                }
                _mtpCurrentBytes = sourceBytes;
                _currentProbeInfo = await ProbeImageAsync(sourceBytes, ext, token);
                IsLargeImageMode = false;
            }
            else if (_isArchiveMode)
            {
                string? destRoot = null;
                // The archive destination root is only populated when the same file is reloaded,
                // not on a switch.
                bool shouldPopulateArchiveDestRoot = !isFileSwitch;

                var (src, path) = await GetArchiveLoadSourceAsync(filePath, ext, shouldPopulateArchiveDestRoot, null, token);
                sourceBytes = src;
                archiveSourcePath = path;

                // The load fails only when extraction produced neither bytes nor a temp path.
                if ((sourceBytes == null && archiveSourcePath == null) || token.IsCancellationRequested)
                {
                    loaded = true;
                    _hasValidImage = false;
                    RefreshRatingAvailability();
                    RefreshViewerOverrideAvailability(false);
                    SpinnerRequested?.Invoke(false);
                    if (!token.IsCancellationRequested)
                        ErrorToastRequested?.Invoke("Failed to extract from archive");
                    return;
                }

                // A temp path is probed in preference to in-memory bytes when both could exist.
                if (archiveSourcePath != null)
                {
                    _currentProbeInfo = await ProbeImageAsync(archiveSourcePath, token);
                }
                else
                {
                    _currentProbeInfo = await ProbeImageAsync(sourceBytes!, ext, token);
                }
                IsLargeImageMode = false;
            }

            // SVG gets vector rendering only for local files; SVGs from a device or an archive
            // fall through to the raster paths. A vector result counts as native size, so
            // _hasFullRes blocks later upgrades.
            if (_isSvg && !_isMtpMode && !_isArchiveMode)
            {
                IsAnimated = false;
                // SVG: vector rendering instead of preview
                ColorPipelineDebugInfo? svgColorInfo = null;
                // The color-pipeline info is read in the same background delegate right after the
                // SVG load, before control leaves that thread.
                var (svgSource, svgW, svgH) = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    var result = ImageLoadService.LoadSvgVector(filePath);
                    svgColorInfo = ImageLoadService.TakePendingColorPipelineDebugInfo();
                    token.ThrowIfCancellationRequested();
                    return result;
                }, token);
                UpdateCurrentColorPipelineDebugInfo(svgColorInfo);
                displaySource = svgSource;
                _nativePixelWidth = svgW;
                _nativePixelHeight = svgH;
                CurrentRasterLongestEdgePx = Math.Max(svgW, svgH);
                CurrentResolutionMode = RasterResolutionMode.Native;
                _hasFullRes = true;
                loaded = true;
            }
            else if (cached != null)
            {
                IsAnimated = false;
                // Preload cache hit
                displaySource = cached.Bitmap;
                // Zero or negative cached native sizes fall back to the bitmap's own size. For
                // example, 0×0 with a 1600×1200 bitmap gives native 1600×1200 and a longest edge
                // of 1600. Preview mode leaves room for a later upgrade.
                ApplyRasterLoadResult(new RasterLoadResult(
                    cached.Bitmap,
                    cached.NativeWidth > 0 ? cached.NativeWidth : cached.Bitmap.PixelWidth,
                    cached.NativeHeight > 0 ? cached.NativeHeight : cached.Bitmap.PixelHeight,
                    Math.Max(cached.Bitmap.PixelWidth, cached.Bitmap.PixelHeight),
                    RasterResolutionMode.Preview) { ColorPipelineDebugInfo = cached.ColorPipelineDebugInfo, RawRenderInfo = cached.RawRenderInfo });
                loaded = true;
            }
            else
            {
                // The instant preview is only tried when switching between local files; reloading
                // the same file skips it.
                if (isFileSwitch && !_isMtpMode && !_isArchiveMode)
                    showedInstantPreview = TryShowInstantPreview(filePath, ext, token);

                AnimatedImageData? animData = null;
                if (ShouldAttemptAnimatedDecode(ext))
                {
                    // Decode animated image on background thread (prefer preview target).
                    animData = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var result = sourceBytes != null
                            ? ImageLoadService.LoadAnimatedImage(sourceBytes, ext, GetPreviewTargetPx())
                            : !string.IsNullOrWhiteSpace(archiveSourcePath)
                                ? ImageLoadService.LoadAnimatedImage(archiveSourcePath!, GetPreviewTargetPx())
                                : ImageLoadService.LoadAnimatedImage(filePath, GetPreviewTargetPx());
                        token.ThrowIfCancellationRequested();
                        return result;
                    }, token);
                }

                // A null result means the image is not animated or was not tried as animated, so
                // the static raster path runs.
                if (animData != null)
                {
                    IsLargeImageMode = false;
                    IsAnimated = true;
                    UpdateCurrentColorPipelineDebugInfo(animData.ColorPipelineDebugInfo);
                    _nativePixelWidth = animData.FrameWidth;
                    _nativePixelHeight = animData.FrameHeight;
                    CurrentRasterLongestEdgePx = Math.Max(animData.FrameWidth, animData.FrameHeight);
                    CurrentResolutionMode = RasterResolutionMode.Native;
                    _hasFullRes = true;
                    // The first frame is shown now; StartAnimation below receives every frame and
                    // its delay.
                    displaySource = animData.Frames[0];
                    loaded = true;
                    // Cancellation is checked after the decode and before ImageSource is touched,
                    // so a superseded load never replaces a newer image.
                    if (token.IsCancellationRequested)
                    {
                        SpinnerRequested?.Invoke(false);
                        ErrorToastRequested?.Invoke(null);
                        return;
                    }

                    // The animated path publishes its own frame here. The shared tail below
                    // assigns ImageSource only when _isAnimated is false.
                    ImageSource = displaySource;
                    ApplyViewMode();
                    SpinnerRequested?.Invoke(false);
                    ErrorToastRequested?.Invoke(null);
                    StartAnimation(animData.Frames, animData.DelaysMs);
                }
                else
                {
                    IsAnimated = false;

                    // HEIF/HEIC: probe for embedded intermediate-size HEVC thumbnail.
                    // If found, display it immediately to avoid the gap during
                    // the full decode. Only for HEIF and only when the final target
                    // is large enough to benefit.
                    Task<BitmapSource?>? intermediateTask = null;
                    // The HEIF intermediate preview is skipped when an instant preview is already
                    // on screen.
                    if (!showedInstantPreview
                        && ImageLoadService.GetCapabilityInfo(ext).FormatFamily == ImageFormatFamily.Heif
                        && GetEffectivePreviewTargetPx() >= IntermediatePreviewMinFinalTargetPx)
                    {
                        var interimPath = filePath;
                        var interimExt = ext;
                        intermediateTask = Task.Run(() =>
                            ImageLoadService.TryLoadIntermediatePreview(interimPath, interimExt, IntermediatePreviewTargetPx), token);

                        // This continuation runs on the captured UI context and only when the task
                        // ran to completion. Checking loaded stops a late thumbnail from
                        // overwriting the full decode once that has been applied.
                        _ = intermediateTask.ContinueWith(t =>
                        {
                            if (t.IsCompletedSuccessfully && t.Result != null && !token.IsCancellationRequested && !loaded)
                            {
                                ImageSource = t.Result;
                                ApplyViewMode();
                            }
                        }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion,
                        TaskScheduler.FromCurrentSynchronizationContext());
                    }

                    // After an instant or intermediate preview, the load pauses for
                    // InstantPreviewSettleMs before the full decode. Cancelling during the pause
                    // throws into the OperationCanceledException handler.
                    if (showedInstantPreview || intermediateTask != null)
                        await Task.Delay(InstantPreviewSettleMs, token);

                    // Progress<double> captures the UI synchronization context at construction, so
                    // progress from the background decode is reported on the UI thread.
                    var progress = new Progress<double>(p => LoadProgressChanged?.Invoke(p));
                    var result = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        var request = CreateCurrentLoadRequest(RasterLoadReason.Initial);
                        var rasterResult = LoadRasterLevelFromSource(filePath, ext, request, sourceBytes, archiveSourcePath, progress);
                        token.ThrowIfCancellationRequested();
                        return rasterResult;
                    }, token);
                    displaySource = result.Bitmap;
                    ApplyRasterLoadResult(result);
                    loaded = true;
                }
            }

            // Fallback — if no path above set loaded=true, ensure spinner hides
            if (!loaded)
                loaded = true;


            // A last cancellation check before the shared publish step. The toast is cleared by
            // passing null.
            if (token.IsCancellationRequested)
            {
                SpinnerRequested?.Invoke(false);
                ErrorToastRequested?.Invoke(null);
                return;
            }

            if (!_isAnimated)
            {
                ImageSource = displaySource;
                ApplyViewMode();
            }
            SpinnerRequested?.Invoke(false);
            ErrorToastRequested?.Invoke(null);

            // Window title
            UpdateWindowTitle();

            // A frame count is only reported for animated images.
            var frameCount = _isAnimated ? _animationFrames?.Length : null;
            var capturedSourceBytes = sourceBytes;
            var capturedArchivePath = archiveSourcePath;
            // MTP and archive entries show their display name in the image info instead of their
            // key.
            var displayNameForInfo = (_isMtpMode || _isArchiveMode) ? displayName : filePath;
            ArchiveService.ArchiveEntryInfo? archiveEntry = null;
            if (_isArchiveMode && _archiveMetadata?.TryGetValue(filePath, out var entry) == true)
                archiveEntry = entry;
            ApplyImmediateImageInfo(filePath, displayNameForInfo, capturedSourceBytes, capturedArchivePath, archiveEntry, frameCount);
            _hasValidImage = true;
            RefreshRatingAvailability();
            RefreshViewerOverrideAvailability(false);
            // This runs after _hasValidImage is set; the resolution-upgrade method returns early
            // while that flag is false.
            RequestManagedPreviewUpgradeIfNeeded();

            // Only these formats are checked for multiple pages. The count reads the same bytes or
            // path the decode used.
            if (ext is ".tiff" or ".tif" or ".pdf" or ".dcx")
            {
                // Detect multi-page: use already decoded bytes to avoid UI thread file read
                var pageBytes = capturedSourceBytes;
                var pageArchivePath = capturedArchivePath;
                var pageExt = ext;
                _ = Task.Run(() => pageBytes != null
                    ? ImageLoadService.GetPageCount(pageBytes, pageExt)
                    : !string.IsNullOrWhiteSpace(pageArchivePath)
                        ? ImageLoadService.GetPageCount(pageArchivePath!)
                        : ImageLoadService.GetPageCount(filePath)).ContinueWith(t =>
                {
                    // Once a newer load cancels this token, the page count is not applied to its
                    // image.
                    if (t.IsCompletedSuccessfully && !token.IsCancellationRequested)
                    {
                        var pageCount = t.Result;
                        _totalPages = pageCount;
                        _currentPage = 0;
                        IsMultiPage = pageCount > 1;
                        if (pageCount > 1)
                        {
                            UpdateWindowTitle();

                            // Add PageCount to info popup if already visible
                            if (CurrentImageInfo != null)
                            {
                                CurrentImageInfo.PageCount = pageCount;
                                OnPropertyChanged(nameof(CurrentImageInfo));
                            }
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
            }

            // Notify that the first image has been rendered
            if (!_hasNavigated)
                InitialImageReady?.Invoke();

            // Restore zoom state (after image is ready)
            RestoreZoomStateRequested?.Invoke();

            // Preload adjacent images (skip for MTP due to slow device I/O, and for tiled large images)
            if (!_isMtpMode && !IsLargeImageMode)
                PreloadAdjacentImages();
        }
        catch (OperationCanceledException)
        {
            // Cancelled by navigation — mark as loaded so spinner hides
            loaded = true;
            // On cancellation the current ImageSource is left alone; the newer load owns the
            // display.
            SpinnerRequested?.Invoke(false);
        }
        catch (Exception ex)
        {
            // The image is cleared and an error shown only when the load was not cancelled. A
            // cancelled load leaves the display to the newer one.
            loaded = true;
            _hasValidImage = false;
            RefreshRatingAvailability();
            RefreshViewerOverrideAvailability(false);
            SpinnerRequested?.Invoke(false);
            if (!token.IsCancellationRequested)
            {
                ImageSource = null;
                ShowLoadErrorToast(ex, "Failed to open");
            }
        }
    }

    // ─────────────────────────────────────────────
    // Resolution upgrade
    // ─────────────────────────────────────────────

    private async void RequestHigherResolutionInBackground(int requestedLevelPx, RasterLoadReason reason, bool showSpinner = true)
    {
        // Returns with no work when there is no file, when the image is SVG or animated (both
        // already native size), when no valid image is shown, or when the tiled pipeline is in
        // use.
        if (_currentFilePath == null || _isSvg || _isAnimated || !_hasValidImage || UsesTiledLargeImagePipeline())
            return;

        // Clamp the request to a level valid for the current image.
        requestedLevelPx = ClampRequestedLevelPxForCurrentImage(requestedLevelPx);

        // Expensive decodes: skip while a proxy build is running, and only upgrade
        // when the request clearly exceeds what is shown, then straight to native size.
        if (CurrentImageHasExpensiveDecode())
        {
            // While a proxy build is running for this file, expensive upgrades wait.
            if (LargeImageProxyCacheService.IsBuildRunningFor(_currentFilePath))
                return;

            // The request must exceed 1.3 times what is shown, computed in long to avoid overflow.
            // If 2000 px is shown, a 2500 px request is ignored and a 3000 px request goes ahead.
            // A known native edge of 6000 then raises that request to the clamped native size.
            var presentedLongestEdge = Math.Max(CurrentRasterLongestEdgePx, GetEffectivePreviewTargetPx());
            if (requestedLevelPx <= presentedLongestEdge * 13L / 10L)
                return;

            var nativeLongestEdge = GetKnownNativeLongestEdgePx();
            if (nativeLongestEdge > 0)
                requestedLevelPx = Math.Max(requestedLevelPx, ClampRequestedLevelPxForCurrentImage(nativeLongestEdge));
        }

        // Native and managed-preview upgrades proceed even when NeedsHigherResolution reports no
        // need.
        var requiresHigherTier = reason is RasterLoadReason.NativeUpgrade or RasterLoadReason.ManagedPreviewUpgrade;
        if (!NeedsHigherResolution(requestedLevelPx) && !requiresHigherTier)
            return;

        // The pending level only grows here. The finally block resets it, but only after a
        // ManagedPreviewUpgrade.
        PendingRequestedLevelPx = Math.Max(PendingRequestedLevelPx, requestedLevelPx);

        // Each call supersedes the previous upgrade. The spinner is hidden in finally only while
        // this source is still the current one, so an older call cannot hide its replacement's
        // spinner.
        _fullResCts?.Cancel();
        var cts = new CancellationTokenSource();
        _fullResCts = cts;

        var token = cts.Token;
        // The file and page are captured so the result can be checked for staleness after the
        // await.
        var filePath = _currentFilePath;
        var page = _currentPage;
        // Local files use the full path; only its extension matters here.
        var displayName = _isMtpMode ? GetMtpDisplayName(filePath)
                        : _isArchiveMode ? GetArchiveDisplayName(filePath)
                        : filePath;
        var ext = Path.GetExtension(displayName).ToLowerInvariant();
        // Reuses the bytes that LoadCurrentImage kept for MTP and archive entries, so nothing is
        // re-read from the device.
        var cachedSourceBytes = _isMtpMode ? _mtpCurrentBytes
                              : _isArchiveMode ? _archiveCurrentBytes
                              : null;
        string? archiveSourcePath = _isArchiveMode ? GetCurrentArchiveTempPath(filePath) : null;

        if (showSpinner)
            SpinnerRequested?.Invoke(true);

        try
        {
            // For archives the backing bytes/path may not exist yet; fetch them first.
            if (_isArchiveMode && cachedSourceBytes == null && archiveSourcePath == null)
            {
                var (src, path) = await GetArchiveLoadSourceAsync(filePath, ext, false, null, token);
                cachedSourceBytes = src;
                archiveSourcePath = path;
                // Returning from inside the try still runs finally, which hides the spinner.
                if (cachedSourceBytes == null && archiveSourcePath == null)
                    return;
            }

            var request = new RasterLoadRequest(requestedLevelPx, GetKnownNativeLongestEdgePx(), page, reason, false);
            var refineProgress = new Progress<double>(p =>
            {
                if (!token.IsCancellationRequested)
                    LoadProgressChanged?.Invoke(p);
            });
            var result = await Task.Run(() => LoadRasterLevelFromSource(
                filePath, ext, request, cachedSourceBytes, archiveSourcePath, refineProgress), token);

            // The result is dropped when a newer upgrade, a different file or a page change has
            // happened meanwhile.
            if (token.IsCancellationRequested
                || !string.Equals(_currentFilePath, filePath, StringComparison.OrdinalIgnoreCase)
                || _currentPage != page)
                return;

            // An upgrade never replaces the shown raster with a smaller one.
            if (result.DecodedLongestEdgePx < CurrentRasterLongestEdgePx)
                return;

            // A managed preview upgrade that only produced the shell thumbnail is not applied.
            if (reason == RasterLoadReason.ManagedPreviewUpgrade
                && string.Equals(result.ColorPipelineDebugInfo?.Decoder, "Windows Shell", StringComparison.Ordinal))
                return;

            // The result state is applied before ImageSource is swapped, and the title is then
            // refreshed from it.
            ApplyRasterLoadResult(result);
            ImageSource = result.Bitmap;
            UpdateWindowTitle();
        }
        catch (OperationCanceledException)
        {
            // Interrupted by user navigation — silently ignore
        }
        catch
        {
            // Other exceptions silently ignored — existing image is kept as is
        }
        finally
        {
            if (reason == RasterLoadReason.ManagedPreviewUpgrade)
                PendingRequestedLevelPx = 0;
            if (ReferenceEquals(_fullResCts, cts))
                SpinnerRequested?.Invoke(false);
        }
    }

    // ─────────────────────────────────────────────
    // MTP helpers
    // ─────────────────────────────────────────────

    private string GetMtpDisplayName(string key)
    {
        // Keys without a recorded display name fall back to the key's file-name part.
        return _mtpDisplayNames != null && _mtpDisplayNames.TryGetValue(key, out var name) ? name : Path.GetFileName(key);
    }

    private static string StripCacheSuffix(string fileName)
    {
        // Removes a trailing bracketed number from the base name and keeps the extension.
        // "photo[2].jpg" becomes "photo.jpg", while "a[1]b.jpg" is left unchanged.
        return Regex.Replace(Path.GetFileNameWithoutExtension(fileName), @"\[\d+\]$", "") + Path.GetExtension(fileName);
    }

    private byte[]? ReadMtpFileOnStaThread(string mtpKey)
    {
        // An unknown key returns null, which LoadCurrentImage reports as a device read failure.
        if (_mtpPidls == null || !_mtpPidls.TryGetValue(mtpKey, out var pidlData))
            return null;

        byte[]? result = null;
        // A dedicated thread is needed because the apartment state must be STA before Start. Join
        // blocks until the read ends, and it makes the closure's write to result visible to this
        // thread.
        var thread = new Thread(() =>
        {
            result = ShellItemService.ReadFileBytesFromPidl(pidlData);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    private void WriteMtpDebugLog(string targetFile)
    {
        try
        {
            // The whole diagnostic is best effort; the empty catch swallows any directory, probe
            // or write failure.
            var debugDir = Path.GetDirectoryName(AppPaths.MtpDebugLogPath);
            if (!string.IsNullOrEmpty(debugDir))
                Directory.CreateDirectory(debugDir);

            var debugLogPath = AppPaths.MtpDebugLogPath;
            var sb = new StringBuilder();
            // Each run appends one timestamped block ending in a blank line, so the log
            // accumulates across calls.
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]");
            sb.AppendLine($"  OS: {Environment.OSVersion}");
            sb.AppendLine($"  file: {targetFile}");
            sb.AppendLine($"  inetCache: {Environment.GetFolderPath(Environment.SpecialFolder.InternetCache)}");
            sb.AppendLine($"  tempPath: {Path.GetTempPath()}");
            sb.AppendLine($"  isCache: {IsTemporaryCacheLocation(targetFile)}");
            var cleanName = StripCacheSuffix(Path.GetFileName(targetFile));
            sb.AppendLine($"  cleanName: {cleanName}");

            // Real-time window and file list probing
            var summary = ExplorerSortService.DebugGetAllWindowsSummary();
            sb.AppendLine($"  windows: {summary}");
            // The Explorer file-list lookup runs only for files under the internet cache or temp
            // folder.
            if (IsTemporaryCacheLocation(targetFile))
            {
                var mtpResult = ExplorerSortService.FindExplorerFileListByFileName(cleanName);
                // At most ten display names are written, along with the full count.
                sb.AppendLine($"  mtpResult: {(mtpResult == null ? "null" : $"{mtpResult.Value.pidls.Count} files: {string.Join(", ", mtpResult.Value.displayNames.Take(10))}")}");
            }

            sb.AppendLine();
            File.AppendAllText(debugLogPath, sb.ToString());
        }
        catch { }
    }

    private static bool IsTemporaryCacheLocation(string filePath)
    {
        var temporaryInternetFiles = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
        // The prefix match ignores case. The internet-cache check is skipped when that folder path
        // is empty.
        if (!string.IsNullOrEmpty(temporaryInternetFiles) &&
            filePath.StartsWith(temporaryInternetFiles, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var tempPath = Path.GetTempPath();
        if (filePath.StartsWith(tempPath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    // ─────────────────────────────────────────────
    // File watcher callback
    // ─────────────────────────────────────────────

    private void OnCurrentFileDeletedExternally(string? nextFile)
    {
        // BeginInvoke queues the work on the UI dispatcher, so the caller returns at once and
        // view-model state is changed on the UI thread.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Folder contents changed: preloaded bitmaps may be stale.
            InvalidatePreloadCache();
            if (nextFile == null)
            {
                // No images remain in the folder — close
                CloseRequested?.Invoke();
                return;
            }

            // Navigation has already moved to nextFile, so the counters and chrome are refreshed
            // before the reload.
            CurrentIndex = _navigation.CurrentIndex;
            TotalCount = _navigation.TotalCount;
            RefreshNavigationChromeState(true);
            LoadCurrentImage();
        });
    }

    /// <summary>
    /// The cache entry is removed for every changed file before the current-file filter, so only
    /// the current file goes on to reload.
    /// </summary>
    private void OnFileContentChanged(string fullPath)
    {
        // Drop the preload cache entry first so a later load can't serve stale bytes.
        _preloadCache.TryRemove(fullPath, out _);

        if (!string.Equals(fullPath, _currentFilePath, StringComparison.OrdinalIgnoreCase))
            return;

        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Each change stops the earlier timer and starts a new one, so the reload fires 500 ms
            // after the last change. Three writes 100 ms apart give one reload, 500 ms after the
            // third.
            _reloadDebounceTimer?.Stop();
            _reloadDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _reloadDebounceTimer.Tick += (_, _) =>
            {
                _reloadDebounceTimer.Stop();
                ReloadCurrentImage();
            };
            _reloadDebounceTimer.Start();
        });
    }
}
