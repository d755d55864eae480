/*
 * Tracks how much of the current image has been decoded and decides when a sharper decode is worth
 * requesting. It also chooses between the tiled large-image path and the ordinary raster path, and
 * keeps a preload cache bounded by evicting entries far from the current position.
 * ApplyRasterLoadResult, ResetResolutionState and the tiled set/clear methods write shared state:
 * _hasFullRes, CurrentResolutionMode, CurrentRasterLongestEdgePx and PendingRequestedLevelPx.
 * NeedsHigherResolution, HasNativeRaster and the debounced upgrade timer read that state. The
 * constructor loads preferences, seeds navigation from the launch request and wires commands, and
 * StartInitialLoad starts the first load unless the flag set at construction says it has already
 * started.
 */
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Inserts or overwrites sourceKey, first evicting other keys until Count drops below
    /// preloadCacheMaxSize. Priority is the distance in the navigation list from the current index.
    /// For example, with current index 10 and cached keys at 8, 11 and 20, the key at 20 (distance
    /// 10) goes first. With a max of zero or less, every other key is evicted.
    /// </summary>
    private void AddPreloadCacheEntry(string sourceKey, PreloadCacheEntry entry, int preloadCacheMaxSize)
    {
        if (_preloadCache.Count >= preloadCacheMaxSize)
        {
            // Evict the key farthest from the current image to keep nearby preloads available.
            var navFiles = _navigation.GetFileList();
            // File list and index are read once, so every pass of the loop ranks keys against the
            // same position.
            var currentIdx = _navigation.CurrentIndex;

            while (_preloadCache.Count >= preloadCacheMaxSize)
            {
                string? farthestKey = null;
                // Starting below zero lets even the current image (distance 0) be picked when it
                // is the only other key.
                var bestPriority = -1;

                foreach (var key in _preloadCache.Keys)
                {
                    // The incoming key is never evicted, so replacing an existing entry keeps it
                    // in the cache.
                    if (key == sourceKey)
                        continue;

                    // Linear, case-insensitive search per key, so each eviction pass costs cache
                    // size times list length.
                    var idx = navFiles.FindIndex(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
                    // Keys no longer in the navigation list get int.MaxValue and are evicted
                    // before any listed key.
                    var priority = idx < 0 ? int.MaxValue : Math.Abs(idx - currentIdx);

                    // Strict comparison keeps the first key found among ties, in dictionary
                    // enumeration order.
                    if (priority > bestPriority)
                    {
                        bestPriority = priority;
                        farthestKey = key;
                    }
                }

                // Only sourceKey or nothing is left, so the cache may stay at or above the limit
                // when the new entry is written.
                if (farthestKey == null)
                    break;

                _preloadCache.TryRemove(farthestKey, out _);
            }
        }

        _preloadCache[sourceKey] = entry;
    }

    private PreloadPlan? GetPreloadPlan()
    {
        // Caching disabled yields null; every other cache mode yields the same plan.
        if (_preferences.ImageCacheMode == ImageCacheMode.NoCache)
            return null;

        // Only the adjacent images are preloaded.
        return new PreloadPlan(1);
    }

    /// <summary>
    /// Starts a delayed spinner that only activates if the work takes longer than SpinnerDelayMs.
    /// Fast loads (cache hits, small images) stay dead silent.
    /// </summary>
    private async void StartDelayedSpinner(Func<bool> isLoadComplete, CancellationToken token = default)
    {
        // Runs as async void, so the caller does not wait for it; a cancelled delay returns
        // quietly without raising the spinner.
        try
        {
            await Task.Delay(SpinnerDelayMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The token can be cancelled after the delay has completed, so it is checked again.
        if (token.IsCancellationRequested)
            return;

        // The load is polled once after the delay; this method only ever turns the spinner on,
        // never off.
        if (!isLoadComplete())
            SpinnerRequested?.Invoke(true);
    }

    /// <summary>
    /// Returns to a preview state with nothing known about the image. Stopping the timer and
    /// zeroing PendingRequestedLevelPx makes any queued upgrade tick a no-op.
    /// </summary>
    private void ResetResolutionState()
    {
        _hasFullRes = false;
        CurrentResolutionMode = RasterResolutionMode.Preview;
        CurrentRasterLongestEdgePx = 0;
        PendingRequestedLevelPx = 0;
        _currentProbeInfo = null;
        IsLargeImageMode = false;
        CurrentColorPipelineDebugInfo = null;
        _resolutionSettleTimer?.Stop();
    }

    private void ApplyRasterLoadResult(RasterLoadResult result)
    {
        // Zero native sizes fall back to the bitmap. A result with NativeWidth 0 and a 2000x1500
        // bitmap gives native 2000x1500 and a longest edge of 2000.
        _nativePixelWidth = result.NativeWidth > 0 ? result.NativeWidth : result.Bitmap.PixelWidth;
        _nativePixelHeight = result.NativeHeight > 0 ? result.NativeHeight : result.Bitmap.PixelHeight;
        CurrentRasterLongestEdgePx = result.DecodedLongestEdgePx > 0
            ? result.DecodedLongestEdgePx
            : Math.Max(result.Bitmap.PixelWidth, result.Bitmap.PixelHeight);
        CurrentResolutionMode = result.ResolutionMode;
        // Only Native and Tiled count as full resolution. Any other mode leaves room for a later
        // upgrade.
        _hasFullRes = result.ResolutionMode is RasterResolutionMode.Native or RasterResolutionMode.Tiled;
        // The load has satisfied whatever level was pending, so a later settle tick does nothing.
        PendingRequestedLevelPx = 0;
        UpdateCurrentColorPipelineDebugInfo(result.ColorPipelineDebugInfo);

        // Carry forward any pending RAW render override
        ApplyRawRenderInfo(result.RawRenderInfo);
    }

    private void UpdateCurrentColorPipelineDebugInfo(ColorPipelineDebugInfo? info)
    {
        CurrentColorPipelineDebugInfo = info;
    }

    private static ColorPipelineDebugInfo CreateClipboardColorPipelineDebugInfo()
    {
        // Fixed description for clipboard images, which carry no file-based decoder information.
        return new ColorPipelineDebugInfo
        {
            Decoder = "Clipboard",
            PathSummary = "Clipboard bitmap -> WPF Image",
            OutputColorSpace = "Unknown clipboard source space",
            HasEmbeddedColorProfile = false,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = false,
            Notes = "Clipboard images do not currently preserve a separate color-profile pipeline inside Ember."
        };
    }

    /// <summary>
    /// Marks the image as full resolution so HasNativeRaster reports true. A non-positive level
    /// falls back to the native longest edge.
    /// </summary>
    public void SetTiledResolutionState(int requestedLevelPx)
    {
        CurrentResolutionMode = RasterResolutionMode.Tiled;
        CurrentRasterLongestEdgePx = requestedLevelPx > 0
            ? requestedLevelPx
            : Math.Max(_nativePixelWidth, _nativePixelHeight);
        _hasFullRes = true;
        PendingRequestedLevelPx = 0;
    }

    public void ClearTiledResolutionState()
    {
        // Only a tiled state is cleared, so a Native or Preview state from an ordinary load is
        // left intact.
        if (CurrentResolutionMode != RasterResolutionMode.Tiled)
            return;

        CurrentResolutionMode = RasterResolutionMode.Preview;
        CurrentRasterLongestEdgePx = 0;
        _hasFullRes = false;
        PendingRequestedLevelPx = 0;
    }

    private bool HasNativeRaster()
    {
        // Outside Native/Tiled mode, a decode within 5% of native counts. For native 4000x3000, an
        // edge of 3800 passes (4000 × 0.95) but 3799 does not.
        return CurrentResolutionMode is RasterResolutionMode.Native or RasterResolutionMode.Tiled
               || (_nativePixelWidth > 0 && CurrentRasterLongestEdgePx >= Math.Max(_nativePixelWidth, _nativePixelHeight) * 0.95);
    }

    private int GetViewportWidthPx()
    {
        // The fields start at 3840 and fall back to the preview target only when set to zero or
        // less.
        if (_viewportWidthPx > 0)
            return _viewportWidthPx;

        return GetPreviewTargetPx();
    }

    private int GetViewportHeightPx()
    {
        if (_viewportHeightPx > 0)
            return _viewportHeightPx;

        return GetPreviewTargetPx();
    }

    /// <summary>
    /// Longest edge in screen pixels at the fit scale. Native 6000x4000 in a 1920x1080 viewport
    /// gives scales 0.32 and 0.27; taking 0.27 yields 6000 × 0.27 = 1620.
    /// </summary>
    private int GetBaseDisplayedLongestEdgePx()
    {
        if (_nativePixelWidth <= 0 || _nativePixelHeight <= 0)
            return GetPreviewTargetPx();

        var viewportWidth = GetViewportWidthPx();
        var viewportHeight = GetViewportHeightPx();
        if (viewportWidth <= 0 || viewportHeight <= 0)
            return GetPreviewTargetPx();

        var fitScale = Math.Min(
            (double)viewportWidth / _nativePixelWidth,
            (double)viewportHeight / _nativePixelHeight);

        // Only ShrinkToFit caps the scale at 1.0, so an 800x600 image stays at 800; other modes
        // may enlarge it.
        if (_viewMode == ViewMode.ShrinkToFit)
            fitScale = Math.Min(fitScale, 1.0);

        if (fitScale <= 0)
            return GetPreviewTargetPx();

        return (int)Math.Ceiling(Math.Max(_nativePixelWidth * fitScale, _nativePixelHeight * fitScale));
    }

    /// <summary>
    /// Target level for a zoom: fit size × zoom × overscan, clamped to [1, native edge], then
    /// capped per format. Zoom below 1 counts as 1, so zooming out never asks for less than the fit
    /// size. With base 1620 at zoom 2, that is 3240 × overscan, at most the native edge.
    /// </summary>
    private int GetRequiredRasterLevelPx(double zoom)
    {
        var nativeLongestEdge = Math.Max(_nativePixelWidth, _nativePixelHeight);
        if (nativeLongestEdge <= 0)
            return GetPreviewTargetPx();

        var clampedZoom = Math.Max(zoom, 1.0);
        var zoomAdjusted = (int)Math.Ceiling(GetBaseDisplayedLongestEdgePx() * clampedZoom * ResolutionOverscanRatio);
        return ClampRequestedLevelPxForCurrentImage(Math.Clamp(zoomAdjusted, 1, nativeLongestEdge));
    }

    private bool NeedsHigherResolution(int requestedLevelPx)
    {
        if (requestedLevelPx <= 0)
            return false;

        // An unknown current level is treated as the preview target.
        var currentLevel = CurrentRasterLongestEdgePx > 0
            ? CurrentRasterLongestEdgePx
            : GetPreviewTargetPx();

        if (requestedLevelPx <= currentLevel)
            return false;

        // Avoid spamming tiny upgrades between adjacent target sizes.
        var absoluteDelta = requestedLevelPx - currentLevel;
        // An upgrade qualifies on either an absolute or a relative gain.
        if (absoluteDelta >= ResolutionRequestThresholdPx)
            return true;

        // The relative gain is measured against the larger level, which here is always the
        // requested one. Going from 2000 to 2100 gives 100 / 2100 ≈ 0.048.
        var relativeDelta = (double)absoluteDelta / Math.Max(currentLevel, requestedLevelPx);
        return relativeDelta >= ResolutionRequestThresholdRatio;
    }

    private static bool ShouldUseLargeImageMode(string filePath, ImageProbeInfo? probe)
    {
        // Large-image mode requires a probe that supports tiled region reads.
        if (probe == null || !probe.Capability.SupportsTiledRegion)
            return false;

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // An active proxy for the file always selects large-image mode.
        if (ImageLoadService.HasActiveProxyFor(filePath))
            return true;

        var isTiffLike = extension is ".tif" or ".tiff";
        // TIFF files switch only on the probe's own very-large flags.
        if (isTiffLike)
            return probe.IsVeryLargeByPixels || probe.IsVeryLargeByFileSize;

        // The long multiplication avoids int overflow; for example, 50000 × 50000 is 2.5 billion.
        var estimatedPixels = probe.NativeWidth > 0 && probe.NativeHeight > 0
            ? (long)probe.NativeWidth * probe.NativeHeight
            : 0L;

        return estimatedPixels >= EarlyTiledStaticRasterPixelThreshold
               || probe.FileSizeBytes >= EarlyTiledStaticRasterFileSizeThresholdBytes
               || probe.IsVeryLargeByPixels
               || probe.IsVeryLargeByFileSize;
    }

    private bool UsesTiledLargeImagePipeline()
    {
        // MTP and archive sources never use the tiled pipeline.
        if (!IsLargeImageMode || _isMtpMode || _isArchiveMode)
            return false;

        var filePath = _currentFilePath ?? _navigation.CurrentFile;
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        // With an active proxy even a TIFF goes tiled; without one, TIFFs in large-image mode stay
        // on the ordinary raster path.
        if (ImageLoadService.HasActiveProxyFor(filePath))
            return true;

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension is not ".tif" and not ".tiff";
    }

    private static bool IsVeryLargeProbe(ImageProbeInfo? probe)
    {
        // A null probe matches neither pattern and yields false.
        return probe is { IsVeryLargeByPixels: true } or { IsVeryLargeByFileSize: true };
    }

    private static bool RequiresProtectedPresentationReset(string filePath, ImageProbeInfo? probe)
    {
        // Applies only to very large probes whose file has no active proxy.
        if (string.IsNullOrWhiteSpace(filePath) || !IsVeryLargeProbe(probe))
            return false;

        if (ImageLoadService.HasActiveProxyFor(filePath))
            return false;

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var isTiffLike = extension is ".tif" or ".tiff";
        // probe is non-null here because IsVeryLargeProbe returned true.
        return isTiffLike || !probe.Capability.SupportsTiledRegion;
    }

    private static void ForceManagedMemoryCompaction()
    {
        // CompactOnce applies to the next blocking full collection and then reverts, so the large
        // object heap is compacted just that once.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        // The second collection reclaims objects released by finalizers that ran after the first.
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    private async Task ReleaseCurrentImageBeforeHeavyLoadAsync()
    {
        // Drops every reference to the current image before a heavy load so the collection below
        // can reclaim its memory.
        StopAnimation();
        ResetDetailedMetadataState();
        ResetAiMetadataState();
        CancelPendingRatingRead();

        if (ImageSource != null)
            ImageSource = null;

        CurrentImageInfo = null;
        // Yielding lets queued dispatcher work run after ImageSource is cleared, before the
        // collection starts.
        await Task.Yield();
        // The blocking compaction runs on the thread pool rather than on the UI thread.
        await Task.Run(ForceManagedMemoryCompaction);
    }

    private int GetKnownNativeLongestEdgePx()
    {
        // A null probe makes the lifted comparison false, so it falls through to the decoded
        // native size.
        if (_currentProbeInfo?.NativeLongestEdgePx > 0)
            return _currentProbeInfo.NativeLongestEdgePx;

        return Math.Max(_nativePixelWidth, _nativePixelHeight);
    }

    /// <summary>
    /// Applies format-specific ceilings to a requested level; values of zero or less pass through
    /// unchanged.
    /// </summary>
    private int ClampRequestedLevelPxForCurrentImage(int requestedLevelPx)
    {
        if (requestedLevelPx <= 0)
            return requestedLevelPx;

        var filePath = _currentFilePath ?? _navigation.CurrentFile;
        if (string.IsNullOrWhiteSpace(filePath))
            return requestedLevelPx;

        // In MTP or archive mode the extension comes from the display name instead of filePath.
        var requestPath = _isMtpMode ? GetMtpDisplayName(filePath) : _isArchiveMode ? GetArchiveDisplayName(filePath) : filePath;
        var extension = Path.GetExtension(requestPath).ToLowerInvariant();
        var isTiffLike = extension is ".tif" or ".tiff";
        if (!isTiffLike)
        {
            // Expensive-decode formats get a hard cap on the requested level.
            if (CurrentImageHasExpensiveDecode())
            {
                var cap = GetExpensiveDecodeMaxLevelPx();
                // A non-positive cap means no cap.
                if (cap > 0)
                    return Math.Min(requestedLevelPx, cap);
            }
            return requestedLevelPx;
        }

        // TIFFs are clamped only when the probe is very large, and then to the known native edge.
        if (!IsVeryLargeProbe(_currentProbeInfo))
            return requestedLevelPx;

        var nativeLongestEdge = GetKnownNativeLongestEdgePx();
        return nativeLongestEdge > 0
            ? Math.Min(requestedLevelPx, nativeLongestEdge)
            : requestedLevelPx;
    }

    private RasterLoadRequest CreateCurrentLoadRequest(RasterLoadReason reason, int? targetLongestEdgePx = null)
    {
        // The tiled flag and native edge are read when the request is built, so they reflect the
        // image current at that moment.
        return new RasterLoadRequest(
            ClampRequestedLevelPxForCurrentImage(targetLongestEdgePx ?? GetEffectivePreviewTargetPx()),
            GetKnownNativeLongestEdgePx(),
            _currentPage,
            reason,
            UsesTiledLargeImagePipeline());
    }

    private bool ShouldAttemptAnimatedDecode(string ext)
    {
        // Outside large-image mode every format gets an animated decode attempt; inside it, only
        // these extensions do.
        return !IsLargeImageMode || ext is ".gif" or ".webp" or ".avif" or ".mng";
    }
    // ===== On-demand resolution upgrade =====

    private void DebounceResolutionUpgrade()
    {
        // Each qualifying call restarts the timer, so the upgrade fires ResolutionSettleDelayMs
        // after the last zoom change that needed one.
        if (_isAnimated || _isSvg || !_hasValidImage || _currentFilePath == null)
            return;

        if (UsesTiledLargeImagePipeline())
            return;

        var requestedLevelPx = GetRequiredRasterLevelPx(_zoomLevel);
        if (!NeedsHigherResolution(requestedLevelPx))
            return;

        // Stored here so the tick uses the latest requested level, not the level from its first
        // scheduling.
        PendingRequestedLevelPx = requestedLevelPx;

        _resolutionSettleTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(ResolutionSettleDelayMs)
        };
        _resolutionSettleTimer.Stop();
        // Removing before adding keeps exactly one handler attached however often this runs.
        _resolutionSettleTimer.Tick -= ResolutionSettleTimer_Tick;
        _resolutionSettleTimer.Tick += ResolutionSettleTimer_Tick;
        _resolutionSettleTimer.Start();
    }

    private void ResolutionSettleTimer_Tick(object? sender, EventArgs e)
    {
        // The timer acts as one-shot: each tick stops it until DebounceResolutionUpgrade restarts
        // it.
        _resolutionSettleTimer?.Stop();
        if (PendingRequestedLevelPx <= 0)
            return;

        RequestHigherResolutionInBackground(PendingRequestedLevelPx, RasterLoadReason.ZoomRefine, showSpinner: true);
    }

    private void RequestManagedPreviewUpgradeIfNeeded()
    {
        // Limited to page 0 of an existing local TIFF that the "Windows Shell" decoder produced.
        if (_currentFilePath == null || !_hasValidImage || _isSvg || _isAnimated || _isClipboardMode || _isMtpMode || _isArchiveMode)
            return;

        if (UsesTiledLargeImagePipeline())
            return;

        if (_currentPage != 0 || !File.Exists(_currentFilePath))
            return;

        var extension = Path.GetExtension(_currentFilePath).ToLowerInvariant();
        if (extension is not ".tif" and not ".tiff")
            return;

        if (!string.Equals(CurrentColorPipelineDebugInfo?.Decoder, "Windows Shell", StringComparison.Ordinal))
            return;

        // Requests the same level, not a higher one, so the image is decoded again by a different
        // path without a spinner.
        var targetLevel = CurrentRasterLongestEdgePx > 0
            ? CurrentRasterLongestEdgePx
            : GetPreviewTargetPx();

        RequestHigherResolutionInBackground(targetLevel, RasterLoadReason.ManagedPreviewUpgrade, showSpinner: false);
    }

    public event Action? ResetZoomRequested;
    public event Action? ActualSizeRequested;
    public event Action? RestoreZoomStateRequested;
    public event Action<bool>? ZoomStepRequested;
    public event Action? FillZoomRequested;
    public event Action<int>? RotationAnimationRequested;
    public event Action? HorizontalFlipAnimationRequested;
    public event Action? InitialImageReady;
    public event Action<string>? ToastRequested;
    /// <summary>
    /// Events are raised with ?. so they are silent when nothing is subscribed.
    /// </summary>
    public event Action<bool>? SpinnerRequested;
    public event Action<double>? LoadProgressChanged;
    public event Action<string?>? ErrorToastRequested;
    public event Action<string?, string, string>? ErrorToastActionRequested;
    public event Action? PrepareImagePresentationResetRequested;
    public event Action? OpenSettingsRequested;
    public event Action<bool>? VectorModeChanged;
    public event Action<string, int>? WallpaperWindowRequested;
    /// <summary>
    /// Invoking a Func-typed event returns only the last subscriber's result.
    /// </summary>
    public event Func<string, bool>? ConfirmPermanentDeleteRequested;
    public event Func<string, bool, string?>? PasswordWindowRequested;
    public event Action? CloseRequested;
    public event Action? OpenFileDialogRequested;
    public event Action? OpenFolderDialogRequested;
    public event Func<int, int, int?>? GoToImageRequested;
    public event Action<int, string?>? ResumeToastRequested;
    public event Func<ViewerLaunchRequest, bool>? ViewerSwitchRequested;

    private readonly ThumbnailCacheService _thumbnailCacheService = new();
    private readonly ObservableCollection<FilmstripItemViewModel> _filmstripItems = new();
    /// <summary>
    /// Initial and maximum count of 1 let only one filmstrip load proceed at a time.
    /// </summary>
    private readonly SemaphoreSlim _filmstripLoadGate = new(1, 1);
    private string _currentStatusName = string.Empty;
    private string _contextSegmentText = string.Empty;
    /// <summary>
    /// The filmstrip indices use -1 to mean no range or selection yet.
    /// </summary>
    private int _filmstripVisibleStart = -1;
    private int _filmstripVisibleEnd = -1;
    private int _filmstripPresentedStart = -1;
    private int _filmstripPresentedEnd = -1;
    private int _filmstripCurrentSelectionIndex = -1;
    private int _filmstripSourceVersion = -1;
    private string _lastFolderContextText = string.Empty;
    private readonly SettingsService _settingsService = new();
    private readonly RecentFilesService _recentService = new();
    private readonly ConcurrentDictionary<string, PreloadCacheEntry> _preloadCache = new();
    private int _totalPages = 1;
    private string _windowTitle = "Ember";
    private string _currentTitleName = "";
    private int _slideshowInterval = 3;
    private ImageSortOrder _sortOrder = ImageSortOrder.Date;
    private double _zoomLevel = 1.0;
    private Stretch _imageStretch = Stretch.Uniform;
    private double _imageMaxWidth = double.MaxValue;
    private double _imageMaxHeight = double.MaxValue;
    private double _dpiScale = 1.0;
    /// <summary>
    /// Placeholder viewport size until a real one is set; GetViewportWidthPx and
    /// GetViewportHeightPx return it while positive.
    /// </summary>
    private int _viewportWidthPx = 3840;
    private int _viewportHeightPx = 3840;
    private int _previewTargetPx = DefaultPreviewTargetPx;
    private readonly object _archivePreloadSessionLock = new();
    private int _lastDeletedIndex = -1;
    /// <summary>
    /// RAW overrides are keyed by path, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, RawDecodeMode> _rawRenderOverrides = new(StringComparer.OrdinalIgnoreCase);

    public MainWindowViewModel(string initialFilePath, bool deferImageLoad = false, ViewerLaunchRequest? launchRequest = null)
    {
        // A path with no directory part throws before any state is created.
        var directory = Path.GetDirectoryName(initialFilePath)
            ?? throw new ArgumentException("Invalid file path", nameof(initialFilePath));

        _navigation = new ImageNavigationService(directory);

        _preferences = _settingsService.LoadPreferences();
        // Folder resume applies only to non-archive launches that carry a resume path.
        if (launchRequest is not { IsArchive: true } && !string.IsNullOrWhiteSpace(launchRequest?.FolderResumePath))
        {
            _folderResumeSessionPath = Path.GetFullPath(launchRequest.FolderResumePath);
            _allowFolderResumePrompt = launchRequest.AllowFolderResume;
        }

        // Force standard cache mode unless caching is disabled.
        if (_preferences.ImageCacheMode != ImageCacheMode.NoCache)
        {
            // Every cache mode other than NoCache is collapsed to Standard.
            _preferences.ImageCacheMode = ImageCacheMode.Standard;
        }

        // Initialize RAW decode mode from preferences
        ImageLoadService.RawDecodeMode = _preferences.RawDecodeMode;

        // These are static events, so the handlers stay attached to this instance until removed.
        LargeImageProxyCacheService.ProxyReady += OnLargeImageProxyReady;
        LargeImageProxyCacheService.ProxyBuildFailed += OnLargeImageProxyBuildFailed;
        LargeImageProxyCacheService.ProxyBuildProgress += OnLargeImageProxyBuildProgress;
        LargeImageProxyCacheService.ProxyPreviewReady += OnLargeImageProxyPreviewReady;

        InitializeChromeAndFilmstripState();

        if (launchRequest?.ExplicitFiles is { Count: > 0 } explicitFiles)
        {
            // Preserving the given order forces Folder sort order.
            _sortOrder = launchRequest.PreserveOrder ? ImageSortOrder.Folder : launchRequest.SortOrder;
            _sortDirection = launchRequest.SortDirection;
            _navigation.SortOrder = _sortOrder;
            _navigation.SortDirection = _sortDirection;
            _navigation.SetExplicitFiles(explicitFiles.ToList(), launchRequest.FilePath, launchRequest.PreserveOrder);
        }
        else if (launchRequest?.FolderFiles is { Count: > 0 } folderFiles)
        {
            _sortOrder = launchRequest.SortOrder;
            _sortDirection = launchRequest.SortDirection;
            _navigation.SortOrder = _sortOrder;
            _navigation.SortDirection = _sortDirection;
            _navigation.SetFolderFiles(directory, folderFiles.ToList(), launchRequest.FilePath);
        }
        else
        {
            _sortOrder = _preferences.DefaultSortOrder;
            _navigation.SortOrder = _sortOrder;
            _navigation.SortDirection = _sortDirection;

            if (!deferImageLoad)
            {
                // Without deferral, navigation starts with only the opened file; the file is also
                // recorded as the startup target.
                var fullPath = Path.GetFullPath(initialFilePath);
                _navigation.SetFolderFiles(directory, [fullPath], fullPath);
                _startupNavigationTargetFile = fullPath;
            }
        }

        // View mode is applied after navigation is set up.
        _viewMode = _preferences.ViewMode;
        _slideshowInterval = _preferences.SlideshowIntervalSeconds;
        ApplyViewMode();

        // Wire commands
        NextCommand = new RelayCommand(NavigateNext, CanNavigateBetweenImages);
        PreviousCommand = new RelayCommand(NavigatePrevious, CanNavigateBetweenImages);
        RotateLeftCommand = new RelayCommand(() => { RotateFileOnDisk(-90); }, CanRotate);
        RotateRightCommand = new RelayCommand(() => { RotateFileOnDisk(90); }, CanRotate);
        FlipHorizontalCommand = new RelayCommand(FlipHorizontalOnDisk, CanFlipHorizontal);
        ZoomInCommand = new RelayCommand(() => { ZoomStepRequested?.Invoke(true); });
        ZoomOutCommand = new RelayCommand(() => { ZoomStepRequested?.Invoke(false); });
        ResetZoomCommand = new RelayCommand(() => { ResetZoomRequested?.Invoke(); }, () => CanResetZoom);
        ActualSizeCommand = new RelayCommand(() => { ActualSizeRequested?.Invoke(); });
        DeleteCommand = new RelayCommand(DeleteCurrent, CanDelete);
        PermanentDeleteCommand = new RelayCommand(PermanentDeleteCurrent, CanDelete);
        UndoDeleteCommand = new RelayCommand(UndoDelete);
        SendToDesktopCommand = new RelayCommand(SendToDesktop, CanFileOp);
        SetWallpaperCommand = new RelayCommand(SetAsWallpaper, CanSetAsWallpaper);
        SetLockScreenCommand = new RelayCommand(SetAsLockScreen, CanSetAsWallpaper);
        FindOnDiskCommand = new RelayCommand(FindOnDisk, CanFileOp);
        OpenWithCommand = new RelayCommand(OpenWith, CanFileOp);
        OpenAsPanoramaCommand = new RelayCommand(OpenAsPanorama, () => CanOpenAsPanorama);
        ToggleRawRenderCommand = new RelayCommand(ToggleRawRender, () => CanToggleRawRender);
        CopyToClipboardCommand = new RelayCommand(CopyToClipboard);
        CopyFilePathCommand = new RelayCommand(CopyFilePath, CanFileOp);
        PrintCommand = new RelayCommand(PrintImage, CanFileOp);
        ToggleExifPanelCommand = new RelayCommand(() => { IsExifPanelVisible = !IsExifPanelVisible; });
        ToggleSlideshowCommand = new RelayCommand(ToggleSlideshow, () => IsSlideshowRunning || CanStartSlideshow);
        ToggleInfoBarCommand = new RelayCommand(() => { IsStatusDetailsVisible = !IsStatusDetailsVisible; });
        CloseCommand = new RelayCommand(() => { Application.Current.MainWindow?.Close(); });
        MinimizeCommand = new RelayCommand(() => { if (Application.Current.MainWindow is { } w) w.WindowState = WindowState.Minimized; });
        SortByDateCommand = new RelayCommand(() => SetSortOrder(ImageSortOrder.Date), () => !_isMtpMode);
        SortByNameCommand = new RelayCommand(() => SetSortOrder(ImageSortOrder.Alphabetical), () => !_isMtpMode);
        SortByRandomCommand = new RelayCommand(() => SetSortOrder(ImageSortOrder.Random), () => !_isMtpMode);
        SortByArchiveOrderCommand = new RelayCommand(() => SetSortOrder(ImageSortOrder.Archive), () => _isArchiveMode);
        SortAscendingCommand = new RelayCommand(() => SetSortDirection(SortDirection.Ascending), () => !_isMtpMode);
        SortDescendingCommand = new RelayCommand(() => SetSortDirection(SortDirection.Descending), () => !_isMtpMode);
        ExtractToDesktopCommand = new RelayCommand(ExtractToDesktop, () => _isArchiveMode && _hasValidImage);
        ViewModeShrinkToFitCommand = new RelayCommand(() => SetViewMode(ViewMode.ShrinkToFit, showToast: true));
        ViewModeFitCommand = new RelayCommand(() => SetViewMode(ViewMode.Fit, showToast: true));
        ViewModeFillCommand = new RelayCommand(() => SetViewMode(ViewMode.Fill, showToast: true));
        NextPageCommand = new RelayCommand(NavigateNextPage, () => _isMultiPage && _currentPage < _totalPages - 1);
        PreviousPageCommand = new RelayCommand(NavigatePreviousPage, () => _isMultiPage && _currentPage > 0);
        PasteFromClipboardCommand = new RelayCommand(PasteFromClipboard, CanPasteFromClipboard);
        FirstCommand = new RelayCommand(NavigateFirst, CanNavigateBetweenImages);
        LastCommand = new RelayCommand(NavigateLast, CanNavigateBetweenImages);
        OpenSettingsCommand = new RelayCommand(() => OpenSettingsRequested?.Invoke());
        OpenFileCommand = new RelayCommand(() => OpenFileDialogRequested?.Invoke());
        OpenFolderCommand = new RelayCommand(() => OpenFolderDialogRequested?.Invoke());
        GoToImageCommand = new RelayCommand(GoToImage, () => _navigation.TotalCount > 1);
        NextFolderCommand = new RelayCommand(NavigateNextFolder, () => ShowFolderNavigation);
        PreviousFolderCommand = new RelayCommand(NavigatePreviousFolder, () => ShowFolderNavigation);
        InitializeRatingCommands();
        InitializeAiMetadataCommands();
        InitializeChromeAndFilmstripCommands();
        InitializeBottomChromeSurface();

        _navigation.FileContentChanged += OnFileContentChanged;
        _navigation.CurrentFileDeletedExternally += OnCurrentFileDeletedExternally;

        // A deferred launch already sets this flag, so StartInitialLoad returns without loading.
        _initialLoadStarted = deferImageLoad;
    }

    private void ShowLoadErrorToast(Exception ex, string failurePrefix)
    {
        // A missing Ghostscript dependency gets a toast with an action button and its download
        // URL; every other error shows "prefix: message".
        if (ex is GhostscriptDependencyException dependencyException)
        {
            ErrorToastActionRequested?.Invoke(dependencyException.Message, "Get Ghostscript", dependencyException.DownloadUrl);
            return;
        }

        ErrorToastRequested?.Invoke($"{failurePrefix}: {ex.Message}");
    }

    public void StartInitialLoad()
    {
        // Guards against starting the initial load more than once.
        if (_initialLoadStarted)
            return;

        _initialLoadStarted = true;
        // Called without awaiting, so the recent-files update and resume prompt run right after
        // the load begins.
        LoadInitialImageAsync();

        // Add to recent files list
        if (_navigation.CurrentFile is { } currentFile && !IsTemporaryCacheLocation(currentFile))
            _recentService.Add(currentFile);

        TryPromptFolderResume();
    }
}
