using System.Threading;
using System.Windows;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfCursors = System.Windows.Input.Cursors;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    public RasterResolutionMode CurrentResolutionMode
    {
        get => _currentResolutionMode;
        private set => SetProperty(ref _currentResolutionMode, value);
    }

    public int CurrentRasterLongestEdgePx
    {
        get => _currentRasterLongestEdgePx;
        private set => SetProperty(ref _currentRasterLongestEdgePx, value);
    }

    /// <summary>
    /// Longest-edge length of a pending decode. 0 when nothing is pending.
    /// </summary>
    public int PendingRequestedLevelPx
    {
        get => _pendingRequestedLevelPx;
        private set => SetProperty(ref _pendingRequestedLevelPx, value);
    }

    public bool IsLargeImageMode
    {
        get => _isLargeImageMode;
        private set => SetProperty(ref _isLargeImageMode, value);
    }

    public void SetPreviewTargetPx(int targetPx, bool reloadCurrentImage = false)
    {
        // Small changes only record the new target; the cache is invalidated and a reload
        // considered only for a material change.
        var normalized = targetPx > 0 ? targetPx : DefaultPreviewTargetPx;
        var materialChange = IsMaterialPreviewTargetChange(_previewTargetPx, normalized);
        _previewTargetPx = normalized;
        if (!materialChange)
            return;

        InvalidatePreloadCache();

        if (!reloadCurrentImage || !_hasValidImage || _currentFilePath == null || _isClipboardMode || _isSvg)
            return;

        // A static image already at native resolution gains nothing from a larger preview target.
        if (!_isAnimated && HasNativeRaster())
            return;

        // For expensive-decode images, skip the reload when the effective
        // target isn't bigger than what is already shown.
        if (CurrentImageHasExpensiveDecode())
        {
            // The proxy placeholder never counts as already at target, so a reload can still
            // replace it.
            var alreadyAtMonitorTarget = !_isShowingProxyPlaceholder
                && CurrentRasterLongestEdgePx > 0
                && GetEffectivePreviewTargetPx() <= CurrentRasterLongestEdgePx;
            // Also skip when a proxy build is already running for this path.
            var buildRunningForCurrent =
                LargeImageProxyCacheService.IsBuildRunningFor(_currentFilePath);
            if (alreadyAtMonitorTarget || buildRunningForCurrent)
                return;
        }

        ReloadCurrentImage();
    }

    public int NativePixelWidth => _nativePixelWidth;
    public int NativePixelHeight => _nativePixelHeight;
    public int PreviewTargetPx => _previewTargetPx <= 0 ? DefaultPreviewTargetPx : _previewTargetPx;

    private int GetPreviewTargetPx()
    {
        return _previewTargetPx <= 0 ? DefaultPreviewTargetPx : _previewTargetPx;
    }

    private static bool IsMaterialPreviewTargetChange(int oldTargetPx, int newTargetPx)
    {
        if (oldTargetPx <= 0 || newTargetPx <= 0)
            return true;

        var delta = Math.Abs(newTargetPx - oldTargetPx);
        // A change counts when it meets either the absolute threshold or the ratio of the larger
        // value.
        if (delta >= PreviewTargetChangeThresholdPx)
            return true;

        return (double)delta / Math.Max(oldTargetPx, newTargetPx) >= PreviewTargetChangeThresholdRatio;
    }

    private void InvalidatePreloadCache()
    {
        CancelPreloadTask();
        // Bumping the generation lets preloads already running see their results are stale and
        // discard them.
        Interlocked.Increment(ref _preloadGeneration);
        _preloadCache.Clear();
    }

    private void CancelPreloadTask()
    {
        _preloadCts?.Cancel();
        _preloadCts?.Dispose();
        _preloadCts = null;
    }

    private void CancelFolderLoadFeedback()
    {
        _folderLoadFeedbackCts?.Cancel();
        _folderLoadFeedbackCts?.Dispose();
        _folderLoadFeedbackCts = null;
    }

    private void DisposeArchivePreloadSession()
    {
        lock (_archivePreloadSessionLock)
        {
            _archivePreloadSession?.Dispose();
            _archivePreloadSession = null;
        }
    }

    private ArchiveService.ArchiveSession GetOrCreateArchivePreloadSession(string archivePath, string password)
    {
        lock (_archivePreloadSessionLock)
        {
            // The session is reused only for the same archive (case-insensitive) and exactly the
            // same password; otherwise the old one is disposed first.
            if (_archivePreloadSession != null
                && string.Equals(_archivePreloadSession.ArchivePath, archivePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_archivePreloadSession.Password, password, StringComparison.Ordinal))
            {
                return _archivePreloadSession;
            }

            _archivePreloadSession?.Dispose();
            _archivePreloadSession = ArchiveService.OpenSession(archivePath, password);
            return _archivePreloadSession;
        }
    }

    private PreloadCacheEntry? TryTakePreloadCacheEntry(string sourceKey)
    {
        // The entry is removed even when its target size no longer matches, so a stale entry is
        // never used twice.
        if (_preloadCache.TryRemove(sourceKey, out var preloadEntry)
            && preloadEntry.TargetPx == GetPreviewTargetPx())
        {
            return preloadEntry;
        }

        return null;
    }

    private bool CurrentImageHasExpensiveDecode()
    {
        if (_currentProbeInfo?.Capability is { SupportsCheapPreview: false })
            return true;

        return false;
    }

    /// <summary>
    /// For images whose decoder is expensive, overshoot past the viewport by
    /// the monitor's longest edge so the user's next zoom-in has real pixels
    /// to render.
    ///
    /// Returns the larger of the preview target and the monitor edge when the
    /// current image has an expensive decode and a monitor edge is known;
    /// falls back to the normal preview target otherwise.
    /// </summary>
    private int GetEffectivePreviewTargetPx()
    {
        if (!CurrentImageHasExpensiveDecode() || _monitorTargetPx <= 0)
            return GetPreviewTargetPx();

        return Math.Max(GetPreviewTargetPx(), _monitorTargetPx);
    }

    private int GetExpensiveDecodeMaxLevelPx()
    {
        // Probe dimensions take priority; the stored native size is only the fallback.
        var sourceWidth = _currentProbeInfo?.NativeWidth > 0 ? _currentProbeInfo.NativeWidth : _nativePixelWidth;
        var sourceHeight = _currentProbeInfo?.NativeHeight > 0 ? _currentProbeInfo.NativeHeight : _nativePixelHeight;
        if (sourceWidth <= 0 || sourceHeight <= 0)
            return 0;

        var sourcePixelCount = sourceWidth * (long)sourceHeight;
        // Zero means no level cap: the source already fits the pixel budget.
        if (sourcePixelCount <= ExpensiveDecodeLevelPixelBudget)
            return 0;

        // Scaling both edges by the square root of budget/pixels keeps the area within budget;
        // e.g. budget 4M for a 16M 4000x4000 image gives scale 0.5 and 2000.
        var scale = Math.Sqrt((double)ExpensiveDecodeLevelPixelBudget / sourcePixelCount);
        return Math.Max(1, (int)Math.Floor(Math.Max(sourceWidth, sourceHeight) * scale));
    }

    private void RefreshProxyMappingForLocalFile(string filePath)
    {
        string? proxyPath = null;
        if (!_isMtpMode && !_isArchiveMode && !_isClipboardMode)
            proxyPath = LargeImageProxyCacheService.TryGetFreshProxy(filePath);

        // Clears the active proxy when none is fresh, so a proxy is never used for another file.
        ImageLoadService.SetActiveProxySource(
            proxyPath != null ? filePath : null,
            proxyPath);
    }

    /// <summary>
    /// Asks whether the current <paramref name="filePath"/> would benefit from
    /// a full-decode proxy build. Skips the check if a proxy is already
    /// active for this source.
    /// </summary>
    private bool ShouldBuildProxyFor(string filePath)
    {
        if (_isMtpMode || _isArchiveMode || _isClipboardMode)
            return false;

        // Already serving from a proxy cache file; nothing to do.
        if (ImageLoadService.HasActiveProxyFor(filePath))
            return false;

        return LargeImageProxyCacheService.NeedsProxy(filePath, _currentProbeInfo);
    }

    /// <summary>
    /// Loads the embedded placeholder synchronously and kicks off the
    /// async full-decode build. Returns the placeholder for direct
    /// display; null if the build couldn't start (a build already
    /// running, no embedded payload, etc.) so the caller
    /// falls through to the normal load path.
    /// </summary>
    private BitmapSource? TryBeginDeferredProxyLoad(string filePath, CancellationToken token)
    {
        if (!ShouldBuildProxyFor(filePath))
            return null;

        // Only one build at a time.
        if (LargeImageProxyCacheService.IsBuildRunning)
            return null;

        var embedded = ImageLoadService.TryLoadEmbeddedPlaceholder(filePath);
        if (embedded == null || token.IsCancellationRequested)
            return null;

        // The embedded placeholder is loaded before the build starts, so a file without one never
        // starts a build here.
        if (!LargeImageProxyCacheService.TryStartBuild(filePath))
            return null;

        _isShowingProxyPlaceholder = true;
        // The native size comes from the probe when known, not from the smaller placeholder.
        _nativePixelWidth = _currentProbeInfo?.NativeWidth > 0 ? _currentProbeInfo.NativeWidth : embedded.PixelWidth;
        _nativePixelHeight = _currentProbeInfo?.NativeHeight > 0 ? _currentProbeInfo.NativeHeight : embedded.PixelHeight;
        CurrentRasterLongestEdgePx = Math.Max(embedded.PixelWidth, embedded.PixelHeight);
        CurrentResolutionMode = RasterResolutionMode.Preview;
        _hasFullRes = false;
        PendingRequestedLevelPx = 0;
        UpdateCurrentColorPipelineDebugInfo(null);
        LoadProgressChanged?.Invoke(0.0);
        ToastRequested?.Invoke("Large image · preparing full quality…");

        // Fire-and-forget: sampled Photoshop preview swaps in as soon as it's ready.
        StartSampledPreviewLoad(filePath, token);

        return embedded;
    }

    /// <summary>
    /// async void is used for fire-and-forget, so every exception must be caught here or it would
    /// reach the dispatcher.
    /// </summary>
    private async void StartSampledPreviewLoad(string filePath, CancellationToken token)
    {
        try
        {
            var preview = await Task.Run<BitmapSource?>(() =>
            {
                if (!PhotoshopFileReader.TryReadCompositeInfo(filePath, out var info)
                    || info == null
                    || !info.CanStreamComposite)
                    return null;

                return PhotoshopFileReader.TryReadDownsampledComposite(
                    filePath, info, SampledPreviewMaxEdgePx, token);
            }, token);

            if (preview != null && !token.IsCancellationRequested)
                ApplyInterimProxyPreview(filePath, preview);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Silent — sampled preview is best-effort; full proxy is the real result.
        }
    }

    /// <summary>
    /// Starts a background proxy build for the current file when it needs one.
    /// </summary>
    private void MaybeStartLargeImageProxyBuild(string filePath)
    {
        // While a placeholder is shown the build was already started by the deferred path.
        if (_isShowingProxyPlaceholder || !_hasValidImage)
            return;
        if (!ShouldBuildProxyFor(filePath))
            return;

        // Only surface the "preparing" toast when this call actually
        // started the build.
        if (LargeImageProxyCacheService.TryStartBuild(filePath))
        {
            ToastRequested?.Invoke("Preparing high-quality zoom in background…");
        }
    }

    private void OnLargeImageProxyReady(string originalPath, string proxyPath)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(() =>
        {
            if (_isMtpMode || _isArchiveMode || _isClipboardMode)
                return;

            // The previewer may have advanced to a new file between the
            // proxy-build kickoff and now; only act on the file the
            // background job was actually building for.
            if (!string.Equals(_currentFilePath, originalPath, StringComparison.OrdinalIgnoreCase))
                return;

            ImageLoadService.SetActiveProxySource(originalPath, proxyPath);
            _isShowingProxyPlaceholder = false;
            HideProxyBuildSpinner();
            // Large-image mode is cleared before reloading so the reload uses the finished proxy
            // set just above.
            IsLargeImageMode = false;
            ToastRequested?.Invoke("Full quality ready");
            ReloadCurrentImage();
        });
    }

    private void OnLargeImageProxyBuildProgress(string originalPath, double fraction)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(() =>
        {
            if (!string.Equals(_currentFilePath, originalPath, StringComparison.OrdinalIgnoreCase))
                return;

            if (!_isProxyBuildSpinnerVisible)
            {
                _isProxyBuildSpinnerVisible = true;
                SpinnerRequested?.Invoke(true);
            }

            LoadProgressChanged?.Invoke(Math.Clamp(fraction, 0.0, 1.0));
        });
    }

    private void OnLargeImageProxyPreviewReady(string originalPath, BitmapSource preview)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(() => ApplyInterimProxyPreview(originalPath, preview));
    }

    private void ApplyInterimProxyPreview(string originalPath, BitmapSource preview)
    {
        if (!_isShowingProxyPlaceholder)
            return;
        if (!string.Equals(_currentFilePath, originalPath, StringComparison.OrdinalIgnoreCase))
            return;

        var previewEdge = Math.Max(preview.PixelWidth, preview.PixelHeight);
        // An interim preview only replaces what is shown when it has more pixels, so a later,
        // smaller preview cannot downgrade the image.
        if (previewEdge <= CurrentRasterLongestEdgePx)
            return;

        CurrentRasterLongestEdgePx = previewEdge;
        ImageSource = preview;
        ApplyViewMode();
    }

    private void HideProxyBuildSpinner()
    {
        if (!_isProxyBuildSpinnerVisible)
            return;

        _isProxyBuildSpinnerVisible = false;
        SpinnerRequested?.Invoke(false);
    }

    private void OnLargeImageProxyBuildFailed(string originalPath, string reason)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(() =>
        {
            if (!string.Equals(_currentFilePath, originalPath, StringComparison.OrdinalIgnoreCase))
                return;
            HideProxyBuildSpinner();
            // A failure only triggers a reload when the placeholder is still showing; a normally
            // loaded image stays as is.
            if (!_isShowingProxyPlaceholder)
                return;

            _isShowingProxyPlaceholder = false;
            ReloadCurrentImage();
        });
    }
}
