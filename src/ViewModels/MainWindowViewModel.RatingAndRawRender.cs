using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private async void ExtractToDesktop()
    {
    if (!_isArchiveMode || !_hasValidImage || _currentArchivePath == null) return;
    var archiveEntry = _navigation.CurrentFile;
    if (archiveEntry == null) return;

    var archiveDisplayName = GetArchiveDisplayName(archiveEntry);
    var desktopPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        archiveDisplayName);
    // An existing file with the same name is never overwritten; the user gets a toast instead.
    if (File.Exists(desktopPath))
    {
        ToastRequested?.Invoke("Already on Desktop");
        return;
    }

    // The session is captured on the UI thread, so the worker uses the archive that was open when
    // the user asked, even if the mode changes during the await.
    var session = _archiveSession;
    // Resolve the index once on the UI thread; the worker then extracts direct (no per-entry scan).
    var entryIndex = ArchiveService.ParseEntryIndex(archiveEntry);
    SpinnerRequested?.Invoke(true);
    try
    {
        var success = await Task.Run(() =>
        {
            // long.MaxValue puts no size cap on the extracted entry, so the whole entry is
            // buffered in memory before it is written.
            var bytes = session?.ExtractEntry(entryIndex, long.MaxValue);
            if (bytes == null) return false;
            File.WriteAllBytes(desktopPath, bytes);
            return true;
        });
        // A null result from the session and an exception in the worker both end in the same
        // "Failed to extract" toast. The spinner is always turned off.
        ToastRequested?.Invoke(success ? "Extracted to Desktop" : "Failed to extract");
    }
    catch
    {
        ToastRequested?.Invoke("Failed to extract");
    }
    finally
    {
        SpinnerRequested?.Invoke(false);
    }
    }
	    public bool IsArchiveMode
	    {
	        get => _isArchiveMode;
	        private set
	        {
	            if (SetProperty(ref _isArchiveMode, value))
	            {
	                OnPropertyChanged(nameof(CanSort));
	                OnPropertyChanged(nameof(ShowFolderNavigation));
	                RefreshRatingAvailability();
	                UpdateContextSegment();
	                UpdateFilmstripEligibilityProperties();
                    RefreshViewerOverrideAvailability();
	            }
	        }
	    }

    public bool CanSort => !_isMtpMode;

    public void SetAnimationMode(AnimationMode mode) => _preferences.AnimationMode = mode;

    private PanoramaAvailabilityRequest CapturePanoramaAvailabilityRequest()
    {
        return new PanoramaAvailabilityRequest(
            _navigation.CurrentFile ?? _currentFilePath,
            _isArchiveMode,
            _isClipboardMode,
            _isMtpMode);
    }

    private void CancelPanoramaAvailabilityRefresh()
    {
        _panoramaAvailabilityCts?.Cancel();
        _panoramaAvailabilityCts?.Dispose();
        _panoramaAvailabilityCts = default;
        _panoramaAvailabilityRequest = default;
    }

    private void ApplyPanoramaAvailability(PanoramaUiAvailability availability)
    {
        // The |= keeps all three setters running even after one of them reports a change; || would
        // skip the rest.
        var changed = SetProperty(ref _canOpenAsPanorama, availability.CanOpenAsPanorama, nameof(CanOpenAsPanorama));
        changed |= SetProperty(ref _showPanoramaPrompt, availability.ShowPanoramaPrompt, nameof(ShowPanoramaPrompt));
        changed |= SetProperty(
            ref _showBottomChromePanoramaChip,
            availability.ShowBottomChromePanoramaChip,
            nameof(ShowBottomChromePanoramaChip));

        if (changed)
            CommandManager.InvalidateRequerySuggested();
    }

    private async void RefreshViewerOverrideAvailability(bool force = false)
    {
        RefreshRawRenderState();

        var request = CapturePanoramaAvailabilityRequest();
        // Skips a duplicate refresh while one for the same file and mode is in flight. The request
        // is a value compared with ==, so a change to the path or to any mode flag starts a new
        // detection.
        if (!force && _panoramaAvailabilityCts != null && request == _panoramaAvailabilityRequest)
            return;

        // Cancel the older detection and reset all panorama flags to false before starting, so no
        // chip or prompt from the previous file shows while the new one is checked.
        CancelPanoramaAvailabilityRefresh();
        ApplyPanoramaAvailability(default);
        _panoramaAvailabilityRequest = request;

        // Panorama detection needs a local file path, so archive, clipboard and phone sources, or
        // a missing path, leave every flag off and keep no in-flight state.
        if (request.IsArchiveMode || request.IsClipboardMode || request.IsMtpMode || string.IsNullOrWhiteSpace(request.FilePath))
        {
            _panoramaAvailabilityRequest = default;
            return;
        }

        var cts = new CancellationTokenSource();
        _panoramaAvailabilityCts = cts;
        var token = cts.Token;
        var requestId = Interlocked.Increment(ref _panoramaAvailabilityRequestId);
        var availability = default(PanoramaUiAvailability);
        try
        {
            availability = await Task.Run(() =>
                PanoramaDetectionService.GetUiAvailability(request.FilePath!), token);
        }
        catch (OperationCanceledException)
        {
            // Only the refresh that still owns the field may dispose and clear it; a newer refresh
            // may already have replaced it, and clearing that one would let duplicate requests
            // through.
            if (ReferenceEquals(_panoramaAvailabilityCts, cts))
            {
                _panoramaAvailabilityCts.Dispose();
                _panoramaAvailabilityCts = default;
                _panoramaAvailabilityRequest = default;
            }
            return;
        }
        catch
        {
            // Any other detection failure is treated as "not a panorama" and all flags stay off.
            availability = default;
        }

        // Three checks guard the result: a cancelled token, a newer request id, or a changed
        // request each mean another refresh owns the panorama flags, so this stale result must not
        // be applied.
        if (token.IsCancellationRequested || requestId != _panoramaAvailabilityRequestId || _panoramaAvailabilityRequest != request)
        {
            if (ReferenceEquals(_panoramaAvailabilityCts, cts))
            {
                _panoramaAvailabilityCts.Dispose();
                _panoramaAvailabilityCts = default;
                _panoramaAvailabilityRequest = default;
            }
            return;
        }

        ApplyPanoramaAvailability(availability);
        // Clearing the request after a successful apply lets a later call for the same file run
        // detection again instead of being skipped as a duplicate.
        if (ReferenceEquals(_panoramaAvailabilityCts, cts))
        {
            _panoramaAvailabilityCts.Dispose();
            _panoramaAvailabilityCts = default;
            _panoramaAvailabilityRequest = default;
        }
    }

    public void SetCanResetZoom(bool canReset)
    {
        if (_canResetZoom == canReset) return;
        _canResetZoom = canReset;
        OnPropertyChanged(nameof(CanResetZoom));
        CommandManager.InvalidateRequerySuggested();
    }

    public void SetImageCacheMode(ImageCacheMode mode)
    {
        _preferences.ImageCacheMode = mode;
        InvalidatePreloadCache();
        // NoCache also drops the archive preload session. Other modes preload again at once,
        // except when there is no valid image, for phone sources, and in large-image mode.
        if (mode == ImageCacheMode.NoCache)
            DisposeArchivePreloadSession();
        else if (_hasValidImage && !_isMtpMode && !IsLargeImageMode)
            PreloadAdjacentImages();
    }

    public void SetDefaultSortOrder(ImageSortOrder order)
    {
        _preferences.DefaultSortOrder = order;
        // SetSortOrder flips the direction of the order already in use, and re-sorting needs an
        // image to show.
        if (order != _sortOrder && _hasValidImage)
            SetSortOrder(order);
    }

    public void SetRawDecodeMode(RawDecodeMode mode)
    {
        _preferences.RawDecodeMode = mode;
        ImageLoadService.RawDecodeMode = mode;
        // Clearing the overrides also drops any pending toggle and the auto-upgrade pin, so
        // nothing decided under the old default stays in force.
        ClearRawRenderOverrides();   // the new default supersedes any per-file toggles
        InvalidatePreloadCache();    // pre-decoded neighbours were sized for the old decode path
        if (_hasValidImage && _currentFilePath != null && ImageLoadService.IsRawFormat(_currentFilePath))
            ReloadCurrentImage();    // re-decode the file on show with the new setting
    }

    public void SaveAndCleanup()
    {
        StopAnimation();
        StopSlideshow(showToast: false);
        SaveArchivePosition();
        SaveFolderPosition();

        // Loads the stored preferences and copies over only the fields listed here, so every other
        // stored field keeps its value on disk. RawDecodeMode is not among the fields copied.
        var prefs = _settingsService.LoadPreferences();
        prefs.DefaultSortOrder = _preferences.DefaultSortOrder;
        prefs.ViewMode = _preferences.ViewMode;
        prefs.AnimationMode = _preferences.AnimationMode;
        prefs.ChromeMode = _preferences.ChromeMode;
        prefs.ImageCacheMode = _preferences.ImageCacheMode;
        prefs.SlideshowIntervalSeconds = _preferences.SlideshowIntervalSeconds;
        _settingsService.SavePreferences(prefs);
    }

    // ==================== Image Resource Release ====================

    /// <summary>
    /// Releases held image resources (animation buffers, bitmap sources, cancellation tokens)
    /// without full object disposal. Memory-pressure counterpart to <see cref="Dispose"/>;
    /// the ViewModel stays usable because InitializeFirstRunAsync transitions to the normal
    /// chrome state when no file is loaded.
    /// </summary>
    public void ReleaseImageResources()
    {
        // 1. Stop animation so player.Tick doesn't reference freed frames.
        StopAnimation();

        // 2. Cancel in-flight operations so they don't repopulate fields after we clear them.
        _loadCts?.Cancel();
        _fullResCts?.Cancel();
        CancelPendingArchiveLoad();
        ResetDetailedMetadataState();
        ResetAiMetadataState();
        CancelPendingRatingRead();
        CancelPanoramaAvailabilityRefresh();

        // 3. Stop debounce timer before nulling state it might fire against.
        _resolutionSettleTimer?.Stop();

        // 4. Preload cache: clear entries; DecodedBitmapPool reclaims backing memory.
        InvalidatePreloadCache();
        // The archive preload session is disposed as well, because its decoded entries can hold
        // large buffers.
        DisposeArchivePreloadSession();

        // 4b. MTP byte cache: only valid while viewing MTP content.
        _mtpCurrentBytes = null;

        // 4c. Archive current-source cache: stale bytes survive only until next display.
        ClearArchiveCurrentSourceCache();

        // 4d. Filmstrip thumbnails — rebuilt lazily when the filmstrip is shown again.
        CancelFilmstripThumbnailLoading(true);

        // 5. Animation buffers — the big one (multi-MB BitmapSource list).
        _animationFrames = null;
        _frameDelays = null;

        // 6. Probe + path state — lets later display callbacks bail on stale state.
        _currentProbeInfo = null;
        _currentFilePath = null;
        _currentStatusName = string.Empty;
        _currentTitleName = string.Empty;
        _hasValidImage = false;
        RefreshRatingAvailability();
        _panoramaAvailabilityRequest = default;
        ApplyPanoramaAvailability(default);
        _isAnimated = false;
        _isSvg = false;
        ResetResolutionState();
        CurrentImageInfo = null;

        // 7. Last — drop the WPF Image.Source ref. Setter wipes CropBounds + ViewState.
        ImageSource = null;
    }

    // ==================== Dispose ====================

    private void SaveArchivePosition()
    {
        // A position is saved only for a real archive with more than one entry. Archives in a
        // temporary cache location are skipped.
        if (_isArchiveMode && _currentArchivePath != null && !IsTemporaryCacheLocation(_currentArchivePath) && _navigation.TotalCount > 1)
            _recentService.UpdateArchivePosition(_currentArchivePath, _navigation.CurrentIndex);
    }

    public void Dispose()
    {
        LargeImageProxyCacheService.ProxyReady -= OnLargeImageProxyReady;
        LargeImageProxyCacheService.ProxyBuildFailed -= OnLargeImageProxyBuildFailed;
        LargeImageProxyCacheService.ProxyBuildProgress -= OnLargeImageProxyBuildProgress;
        LargeImageProxyCacheService.ProxyPreviewReady -= OnLargeImageProxyPreviewReady;

        // Cancel pending content loads first so their continuations can't fire
        // after we've torn down state.
        Interlocked.Increment(ref _pendingFolderLoadVersion);
        CancelPendingArchiveLoad();

        // ReleaseImageResources already cancels the load sources; they are cancelled again here
        // and then disposed.
        ReleaseImageResources();

        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _fullResCts?.Cancel();
        _fullResCts?.Dispose();
        _exifSortCts?.Cancel();
        _exifSortCts?.Dispose();
        CancelPanoramaAvailabilityRefresh();
        _slideshowTimer?.Stop();
        _reloadDebounceTimer?.Stop();
        CancelFilmstripThumbnailLoading(true);
        CancelFolderLoadFeedback();
        // Unsubscribe before disposing navigation, so no file event reaches this object during
        // teardown.
        _navigation.FileContentChanged -= OnFileContentChanged;
        _navigation.CurrentFileDeletedExternally -= OnCurrentFileDeletedExternally;
        _navigation.Dispose();

        InvalidatePreloadCache();

        _archiveSession?.Dispose();
        _archiveSession = null;
        DisposeArchivePreloadSession();
        ClearArchiveCurrentSourceCache();
        _archiveDisplayNames = null;
        _archiveFullPaths = null;
        _archiveMetadata = null;
    }

    public ICommand SetRatingCommand { get; private set; } = null!;

    /// <summary>
    /// A missing rating reads as 0. Stored values outside 0..5 are clamped for display.
    /// </summary>
    public int CurrentRating => Math.Clamp(_currentImageInfo?.Rating ?? 0, 0, 5);

    public bool CanRateCurrentFile => CanRateCurrentFileCore();

    private void InitializeRatingCommands()
    {
        SetRatingCommand = new RelayCommand<string>(SetRatingFromParameter, CanSetRatingFromParameter);
    }

    private bool CanSetRatingFromParameter(string? ratingText)
    {
        if (!TryParseRating(ratingText, out _))
            return false;

        return CanRateCurrentFileCore();
    }

    private bool CanRateCurrentFileCore()
    {
        // The rating UI is unavailable while a write is in progress, so a second click cannot
        // start a write alongside the first.
        return !_isSettingRating
            && CanFileOp()
            && !string.IsNullOrWhiteSpace(_currentFilePath)
            && WindowsPropertyRatingService.IsSupportedFormat(_currentFilePath);
    }

    private void CancelPendingRatingRead()
    {
        _ratingReadRequestId++;
        var cts = _ratingReadCts;
        _ratingReadCts = null;
        if (cts == null)
            return;

        cts.Cancel();
        cts.Dispose();
    }

    private async void StartCurrentRatingRead()
    {
        CancelPendingRatingRead();

        if (_isClipboardMode || _isMtpMode || _isArchiveMode || string.IsNullOrWhiteSpace(_currentFilePath) ||
            !WindowsPropertyRatingService.IsSupportedFormat(_currentFilePath))
        {
            return;
        }

        var filePath = _currentFilePath;
        var requestId = _ratingReadRequestId;
        var mutationVersion = _ratingMutationVersion;
        var cts = new CancellationTokenSource();
        _ratingReadCts = cts;
        var token = cts.Token;

        try
        {
            var rating = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var value = WindowsPropertyRatingService.TryGetRating(filePath);
                token.ThrowIfCancellationRequested();
                return value;
            }, token);

            // The read result is dropped if the file changed, a newer read started, or a rating
            // was written after this read began. That last case stops the value read from disk
            // from overwriting a rating the user just set.
            if (token.IsCancellationRequested || requestId != _ratingReadRequestId ||
                mutationVersion != _ratingMutationVersion ||
                !string.Equals(_currentFilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyLoadedRating(rating);
        }
        catch (OperationCanceledException)
        {
            // A newer file/rating operation owns the UI state now.
        }
        finally
        {
            // Clear the field only if it still holds this source. CancelPendingRatingRead may
            // already have swapped it out and disposed it.
            if (ReferenceEquals(_ratingReadCts, cts))
                _ratingReadCts = null;
            cts.Dispose();
        }
    }

    private void RefreshRatingAvailability()
    {
        OnPropertyChanged(nameof(CanRateCurrentFile));
        CommandManager.InvalidateRequerySuggested();
    }

    private async void SetRatingFromParameter(string? ratingText)
    {
        if (!TryParseRating(ratingText, out var rating))
            return;

        await SetCurrentFileRatingAsync(rating);
    }

    private async Task SetCurrentFileRatingAsync(int rating)
    {
        if (!CanRateCurrentFileCore() || _currentFilePath == null)
            return;

        var filePath = _currentFilePath;
        var completed = false;

        _isSettingRating = true;
        RefreshRatingAvailability();
        // The file watcher is suspended during the write, so our own property change is not
        // reported as an external content change. The finally block always resumes it.
        _navigation.SuspendWatcher();

        // The spinner shows only if the write takes longer than 150 ms. The continuation runs on
        // the UI thread, and the completed flag stops it from showing the spinner after the
        // finally block has run.
        _ = Task.Delay(150).ContinueWith(_ =>
        {
            if (!completed)
                SpinnerRequested?.Invoke(true);
        }, TaskScheduler.FromCurrentSynchronizationContext());

        try
        {
            var result = await WindowsPropertyRatingService.TrySetRatingAsync(filePath, rating, true);

            if (!result.Success)
            {
                ToastRequested?.Invoke(result.Error ?? "Failed to save rating");
                return;
            }

            // The user may have moved to another file during the await. In that case the rating
            // was still saved, but the current image info is left alone.
            if (string.Equals(_currentFilePath, filePath, StringComparison.OrdinalIgnoreCase))
                ApplyCurrentRating(rating);

            ToastRequested?.Invoke(rating > 0 ? $"Rating: {BuildRatingStars(rating)}" : "Rating cleared");
        }
        finally
        {
            completed = true;
            SpinnerRequested?.Invoke(false);
            _navigation.ResumeWatcher();
            _isSettingRating = false;
            RefreshRatingAvailability();
        }
    }

    private void ApplyCurrentRating(int rating)
    {
        rating = Math.Clamp(rating, 0, 5);
        // Bumping the mutation version makes any read already in flight discard its result, even
        // if it belongs to this same file.
        _ratingMutationVersion++;
        CancelPendingRatingRead();

        if (_currentImageInfo != null)
        {
            _currentImageInfo.Rating = rating;
            OnPropertyChanged(nameof(CurrentImageInfo));
        }

        OnPropertyChanged(nameof(CurrentRating));
        UpdateChromeStatus();
        CommandManager.InvalidateRequerySuggested();
    }

    private void ApplyLoadedRating(int? rating)
    {
        if (_currentImageInfo == null)
            return;

        // Unlike ApplyCurrentRating, a null rating is stored as is, and CurrentRating then shows
        // it as 0.
        _currentImageInfo.Rating = rating;
        OnPropertyChanged(nameof(CurrentImageInfo));
        OnPropertyChanged(nameof(CurrentRating));
        UpdateChromeStatus();
        CommandManager.InvalidateRequerySuggested();
    }

    private static bool TryParseRating(string? ratingText, out int rating)
    {
        // Only the whole numbers 0 to 5 are accepted; 0 clears the rating.
        if (int.TryParse(ratingText, out rating) && rating is >= 0 and <= 5)
            return true;

        rating = 0;
        return false;
    }

    private static string BuildRatingStars(int rating)
    {
        rating = Math.Clamp(rating, 0, 5);
        // Example: 3 gives "★★★☆☆". A rating of 0 gives an empty string.
        return rating <= 0
            ? string.Empty
            : new string('★', rating) + new string('☆', 5 - rating);
    }

    // ==================== RAW Render Toggle (Preview ⇄ Full) ====================

    public ICommand ToggleRawRenderCommand { get; }

    /// <summary>How the currently displayed file was rendered (preview/full RAW); null for non-RAW.</summary>
    public RawRenderInfo? CurrentRawRender => _currentRawRender;

    /// <summary>
    /// The RAW toggle applies only to a static RAW file opened from a local path. Clipboard,
    /// archive, phone and animated sources are excluded.
    /// </summary>
    private bool IsLocalRawFile =>
        _hasValidImage && !_isClipboardMode && !_isArchiveMode && !_isMtpMode && !_isAnimated &&
        _currentFilePath != null && ImageLoadService.IsRawFormat(_currentFilePath);

    /// <summary>The mode the file would decode to with no per-file override.</summary>
    private RawRendering DefaultRawRendering =>
        _preferences.RawDecodeMode == RawDecodeMode.FullDecode ? RawRendering.FullRaw : RawRendering.CameraPreview;

    public bool IsShowingFullRaw => _currentRawRender?.Rendering == RawRendering.FullRaw;

    /// <summary>
    /// A toggle needs a different rendering to switch to. From Full RAW that means a camera preview
    /// must exist; from any other rendering, a full decode must be possible.
    /// </summary>
    public bool CanToggleRawRender =>
        IsLocalRawFile && _currentRawRender is { } info &&
        (info.Rendering != RawRendering.FullRaw ? info.FullRawAvailable : info.CameraPreviewAvailable);

    /// <summary>Context-menu "Toggle RAW View": there is an alternative to switch to (see <see cref="CanToggleRawRender"/>).</summary>
    public bool ShowRawRenderMenuItem => CanToggleRawRender;

    /// <summary>Viewer-chrome pill: only when there's a real choice (a preview exists, or a partial full decode
    /// can be upgraded — otherwise it would just echo the sensor badge).</summary>
    public bool ShowRawRenderToggle =>
        CanToggleRawRender && (_currentRawRender!.IsPartialPreview || _currentRawRender.Rendering != DefaultRawRendering);

    /// <summary>
    /// Any rendering other than FullRaw is labelled "Preview". A missing render state gives an
    /// empty string.
    /// </summary>
    public string RawRenderToggleText => _currentRawRender switch
    {
        { Rendering: RawRendering.FullRaw } => "Full RAW",
        { } => "Preview",
        _ => string.Empty,
    };

    public string RawRenderToggleToolTip => _currentRawRender switch
    {
        null => string.Empty,
        { Rendering: RawRendering.FullRaw } => "Click or press R to show the camera preview",
        { FullRawAvailable: false } => "The full RAW can't be rendered for this camera yet",
        // Computational mode: the raw is scene-referred (black stars, no tone curve); the preview maps tone — name the difference.
        { IsPartialPreview: true, IsComputationalRaw: true } => "Click or press R to show the full RAW (darker: no phone tone curve)",
        _ => "Click or press R to show the full RAW",
    };

    /// <summary>The truthful sensor size of a computational phone RAW's partial decode — for a half-resolution JPEG on
    /// a partially-decoded file, reporting the JPEG's pixels undersold what the decode actually captured.</summary>
    public string? RawSensorDimensionsText => _currentRawRender is { IsPartialPreview: true, SensorWidth: > 0, SensorHeight: > 0 } info
        ? $"{info.SensorWidth}×{info.SensorHeight}"
        : null;

    public bool ShowRawSensorDimensions => RawSensorDimensionsText != null;

    private void ToggleRawRender()
    {
        // A toggle is refused while another RAW reload is pending, so only one target is ever
        // tracked at a time.
        if (!CanToggleRawRender || _currentFilePath == null || _currentRawRender == null || _pendingRawRenderTarget != null)
            return;

        var filePath = _currentFilePath;
        // Toggling from Full RAW goes back to Auto rather than EmbeddedPreview. Any other
        // rendering asks for FullDecode.
        var target = _currentRawRender.Rendering == RawRendering.FullRaw ? RawDecodeMode.Auto : RawDecodeMode.FullDecode;
        // The per-file override is recorded before the reload. ApplyRawRenderInfo removes it again
        // if the requested rendering could not be produced.
        _rawRenderOverrides[filePath] = target;
        BeginRawRenderReload(filePath, target, auto: false);
    }

    /// <summary>
    /// On a default-mode open of a file that showed its preview only because a straight decode doesn't work for
    /// this camera (computational phone raw), quietly upgrade to the full RAW once. This is NOT a manual override
    /// (no toast, no remembered toggle) and does NOT apply in any other decode mode. A failed upgrade pins the
    /// preview for that file.
    /// </summary>
    private async void MaybeScheduleFullRawUpgrade()
    {
        if (_pendingRawRenderTarget != null || _currentFilePath == null) return;
        if (_preferences.RawDecodeMode != RawDecodeMode.Auto) return;  // honour the user's decode-mode choice
        if (_isClipboardMode || _isArchiveMode || _isMtpMode || _isAnimated || !ImageLoadService.IsRawFormat(_currentFilePath)) return;
        if (_currentRawRender is not { PrefersFullRawUpgrade: true }) return;
        var path = _currentFilePath;
        if (_rawRenderOverrides.ContainsKey(path)) return;  // explicit user pin — don't fight it

        // Uses the load token, so moving to another image cancels the settle delay. With no load
        // in progress, the delay cannot be cancelled.
        var token = _loadCts?.Token ?? CancellationToken.None;
        try { await Task.Delay(FullRawUpgradeSettleMs, token); }
        catch (OperationCanceledException) { return; }
        // Every condition is checked again after the delay, because the user may have navigated,
        // toggled, or changed the decode mode while it ran.
        if (token.IsCancellationRequested || _pendingRawRenderTarget != null || !string.Equals(_currentFilePath, path, StringComparison.OrdinalIgnoreCase)) return;
        if (_preferences.RawDecodeMode != RawDecodeMode.Auto || _rawRenderOverrides.ContainsKey(path)) return;  // re-check mode/pin
        if (_currentRawRender is not { PrefersFullRawUpgrade: true }) return;  // conditions went stale during the settle window
        // No toast: the sensor badge already tells the truth (full RAW vs partial), and the silent upgrade is the good result.
        BeginRawRenderReload(path, RawDecodeMode.FullDecode, auto: true);
    }

    private void BeginRawRenderReload(string path, RawDecodeMode target, bool auto)
    {
        ImageLoadService.SetRawDecodeOverride(path, target);
        if (auto) _autoUpgradedRawPath = path;
        _pendingRawRenderTarget = target;
        _pendingRawRenderTargetPath = path;
        _pendingRawRenderIsAuto = auto;
        // Drop the preloaded bitmap for this path; otherwise the reload could show the cached
        // decode made with the old mode.
        _preloadCache.TryRemove(path, out _);
        // Resolution state is reset to preview with no full-resolution bitmap, so the reload
        // starts at the preview stage.
        CurrentResolutionMode = RasterResolutionMode.Preview;
        _hasFullRes = false;
        CurrentRasterLongestEdgePx = 0;
        ReloadCurrentImage();
    }

    private void ApplyRawRenderInfo(RawRenderInfo? info)
    {
        var isRawFile = _currentFilePath != null && ImageLoadService.IsRawFormat(_currentFilePath);
        // A RAW file with no render info keeps its previous render info; only the bindings are
        // refreshed.
        if (info == null && isRawFile)
        {
            RefreshRawRenderState();
            return;
        }
        _currentRawRender = info;
        // A speculative pin for a file that is no longer shown must be released, otherwise it stays pinned for good.
        ReleaseStaleAutoUpgradePin();
        // The pending target is settled only when the result belongs to the path that was toggled.
        // A result for any other file leaves it waiting.
        if (_pendingRawRenderTarget is { } requestedTarget && string.Equals(_pendingRawRenderTargetPath, _currentFilePath, StringComparison.OrdinalIgnoreCase))
        {
            var wasAutoUpgrade = _pendingRawRenderIsAuto;
            _pendingRawRenderTarget = null;
            _pendingRawRenderTargetPath = null;
            _pendingRawRenderIsAuto = false;
            var expectedRendering = requestedTarget == RawDecodeMode.FullDecode ? RawRendering.FullRaw : RawRendering.CameraPreview;
            // The decode did not give the requested rendering. Manual requests drop the override
            // and show a toast. A failed silent upgrade pins EmbeddedPreview, so the upgrade is
            // not tried again.
            if (info != null && info.Rendering != expectedRendering && _currentFilePath != null)
            {
                if (wasAutoUpgrade)
                {
                    // The quiet upgrade failed: keep the preview for this file so it isn't retried.
                    _rawRenderOverrides[_currentFilePath] = RawDecodeMode.EmbeddedPreview;
                    ImageLoadService.SetRawDecodeOverride(_currentFilePath, RawDecodeMode.EmbeddedPreview);
                    _autoUpgradedRawPath = null;
                }
                else
                {
                    _rawRenderOverrides.Remove(_currentFilePath);
                    ImageLoadService.SetRawDecodeOverride(_currentFilePath, null);
                    ToastRequested?.Invoke(expectedRendering == RawRendering.FullRaw
                        ? "Full RAW isn't available for this file"
                        : "This RAW has no camera preview");
                }
            }
            else if (info != null && !wasAutoUpgrade)
            {
                ToastRequested?.Invoke(info.Rendering == RawRendering.FullRaw ? "Full RAW" : "Camera preview");
            }
        }
        // Order matters here. The stale pin is released before the pending target is settled, the
        // working pin is kept after, and the upgrade check comes last so it sees the final
        // override state.
        KeepAutoUpgradePinned();
        RefreshRawRenderState();
        MaybeScheduleFullRawUpgrade();
    }

    /// <summary>
    /// Drops an auto-upgrade pin once the current image is a different file. The current image's own successful
    /// vindication is handled by KeepAutoUpgradePinned; an upgrade that got stuck in flight past the
    /// current image would otherwise force a Full-RAW decode for that file until restart.
    /// </summary>
    private void ReleaseStaleAutoUpgradePin()
    {
        if (_autoUpgradedRawPath == null ||
            string.Equals(_autoUpgradedRawPath, _currentFilePath, StringComparison.OrdinalIgnoreCase))
            return;

        // The decode override is removed only when the user has no explicit toggle for that path;
        // either way, the auto-upgrade tracking is cleared.
        if (!_rawRenderOverrides.ContainsKey(_autoUpgradedRawPath))  // never strip an explicit user toggle
            ImageLoadService.SetRawDecodeOverride(_autoUpgradedRawPath, null);
        _autoUpgradedRawPath = null;
    }

    /// <summary>
    /// The Auto→Full-RAW pin is kept ONLY when it demonstrably works: currently displayed as Full RAW with a preview
    /// sibling available (the camera's own preview can always be toggled back — files that fail to decode don't get
    /// pinned and keep their preview). Only the current image is vindicated this way; a stale auto-decode pin
    /// is released by ReleaseStaleAutoUpgradePin instead.
    /// </summary>
    private void KeepAutoUpgradePinned()
    {
        // The pin serves only the Auto decode mode.
        if (_currentFilePath is not { } current || _preferences.RawDecodeMode != RawDecodeMode.Auto)
            return;
        if (_currentRawRender is not { Rendering: RawRendering.FullRaw, CameraPreviewAvailable: true })
            return;
        if (_rawRenderOverrides.ContainsKey(current))
            return;  // explicit user choice wins; the pin only serves the Auto case
        ImageLoadService.SetRawDecodeOverride(current, RawDecodeMode.FullDecode);
        _autoUpgradedRawPath = current;
    }

    /// <summary>
    /// Drops all per-file RAW mode toggles, any pending toggle, and the auto-upgrade pin (not a user toggle).
    /// </summary>
    private void ClearRawRenderOverrides()
    {
        _rawRenderOverrides.Clear();
        ImageLoadService.ClearRawDecodeOverrides();
        _pendingRawRenderTarget = null;
        _pendingRawRenderTargetPath = null;
        _pendingRawRenderIsAuto = false;
        _autoUpgradedRawPath = null;
    }

    private void RefreshRawRenderState()
    {
        OnPropertyChanged(nameof(CurrentRawRender));
        OnPropertyChanged(nameof(ShowRawRenderToggle));
        OnPropertyChanged(nameof(RawRenderToggleText));
        OnPropertyChanged(nameof(RawRenderToggleToolTip));
        OnPropertyChanged(nameof(IsShowingFullRaw));
        OnPropertyChanged(nameof(CanToggleRawRender));
        OnPropertyChanged(nameof(ShowRawRenderMenuItem));
        OnPropertyChanged(nameof(RawSensorDimensionsText));
        OnPropertyChanged(nameof(ShowRawSensorDimensions));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Files of these types are never preloaded as neighbours.
    /// </summary>
    private static readonly HashSet<string> NoPreloadFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".svg", ".svgz", ".exr", ".dpx", ".cin", ".psd", ".psb", ".eps", ".ps", ".pdf"
    };

    /// <summary>
    /// Extensions accepted for desktop wallpaper, matched without regard to case.
    /// </summary>
    private static readonly HashSet<string> WallpaperFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".tif", ".tiff", ".jxr", ".hdp", ".wdp"
    };

    private sealed partial record PreloadCacheEntry(
        BitmapSource Bitmap,
        int NativeWidth,
        int NativeHeight,
        int TargetPx,
        byte[]? SourceBytes = null,
        Ember.Models.ColorPipelineDebugInfo? ColorPipelineDebugInfo = null,
        Ember.Models.RawRenderInfo? RawRenderInfo = null);

    /// <summary>
    /// The neighbours to preload: offsets 1..radius on both sides. The cache holds them and the
    /// current image.
    /// </summary>
    private sealed class PreloadPlan(int radius)
    {
        public IEnumerable<int> Offsets => Enumerable.Range(1, radius).SelectMany(d => new[] { d, -d });
        public int CacheCapacity => 2 * radius + 1;
    }

    /// <summary>
    /// The source the detailed metadata is read from: entry bytes, a file path, or both.
    /// </summary>
    private readonly record struct DetailedMetadataRequest(
        string SourceKey,
        string DisplayName,
        byte[]? SourceBytes,
        string? SourcePath,
        ArchiveService.ArchiveEntryInfo? ArchiveMetadata);

    /// <summary>
    /// What panorama detection ran for; a refresh for an equal request is skipped.
    /// </summary>
    private readonly record struct PanoramaAvailabilityRequest(
        string? FilePath,
        bool IsArchiveMode,
        bool IsClipboardMode,
        bool IsMtpMode);
}
