/*
 * Reloads the image currently shown from a local file, and decides where archive entries are
 * loaded from and how their metadata is filled in. ReloadCurrentImage cancels earlier loads and
 * probes the file. It then takes one of three paths (SVG vector, animated decode or raster level)
 * before it publishes ImageSource and refreshes the image info, rating and neighbour preloads. An
 * archive entry is held either as a byte array in _archiveCurrentBytes or as an extracted temp
 * file in _archiveCurrentTempPath, and either is reused only while _currentFilePath equals that
 * entry's key. Image info is filled in two steps: a quick ImageInfo from known dimensions and file
 * stats, then a background detailed read that is merged in only while the EXIF panel is visible
 * and the request is still current. Cancellation tokens and _detailedMetadataRequestId make late
 * results from earlier requests get dropped.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ember.Models;
using Ember.Services;
using static Ember.Services.ArchiveService;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Velopack;
namespace Ember.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns without doing anything when there is no current path or the file no longer
        /// exists. As an async void method, it catches every failure inside itself and turns it
        /// into a spinner reset and, for a load that is still current, an error toast.
        /// </summary>
        private async void ReloadCurrentImage()
        {
            // The path is read once, so every step after an await works on the same file even if
            // _currentFilePath changes meanwhile.
            var filePath = _currentFilePath;
            if (filePath == null || !File.Exists(filePath)) return;
            ImageLoadService.ReleaseCachedFileHandles();
            // This is evaluated before ResetResolutionState runs, so it describes the image as it
            // was shown before this reload, and it later chooses the requested level and the load
            // reason.
            bool wasNativeRaster = HasNativeRaster();
            // Cancelling the previous load and full-resolution tokens makes those operations drop
            // their results when they next check their tokens.
            _loadCts?.Cancel();
            _fullResCts?.Cancel();
            StopAnimation();
            var cts = new CancellationTokenSource();
            // Storing the new source in _loadCts lets the next reload cancel this one in the same
            // way.
            _loadCts = cts;
            var token = cts.Token;
            ResetResolutionState();
            // The spinner callback reads this flag through its closure. Every exit path, including
            // both catch blocks, sets it to true.
            bool loaded = false;
            try
            {
                StartDelayedSpinner(() => loaded, token);
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                RefreshProxyMappingForLocalFile(filePath);
                _currentProbeInfo = await ProbeImageAsync(filePath, token);
                // Large image mode is first chosen from the probe result; the animated branch
                // below turns it off again.
                IsLargeImageMode = ShouldUseLargeImageMode(filePath, _currentProbeInfo);

                if (ext is ".svg" or ".svgz")
                {
                    ColorPipelineDebugInfo? svgColorInfo = null;
                    // The colour pipeline debug info is taken inside the same task, right after
                    // the SVG decode. It is assigned to the captured local and published only
                    // after the await.
                    var (vectorSource, vectorWidth, vectorHeight) = await Task.Run(() =>
                    {
                        // The token passed to Task.Run only stops a task that has not yet started,
                        // so the body checks it again before and after the decode.
                        token.ThrowIfCancellationRequested();
                        var (src, width, height) = ImageLoadService.LoadSvgVector(filePath);
                        svgColorInfo = ImageLoadService.TakePendingColorPipelineDebugInfo();
                        token.ThrowIfCancellationRequested();
                        return (src, width, height);
                    }, token);
                    UpdateCurrentColorPipelineDebugInfo(svgColorInfo);
                    // A vector source is recorded as native and full resolution, with its longest
                    // edge as the larger side; 800 by 600 gives 800.
                    _nativePixelWidth = vectorWidth;
                    _nativePixelHeight = vectorHeight;
                    CurrentRasterLongestEdgePx = Math.Max(vectorWidth, vectorHeight);
                    CurrentResolutionMode = RasterResolutionMode.Native;
                    _hasFullRes = true;
                    loaded = true;
                    // If the load was cancelled after decoding, the resolution fields are already
                    // updated but the new source is not shown; only the spinner is hidden.
                    if (token.IsCancellationRequested)
                    {
                        SpinnerRequested?.Invoke(false);
                        return;
                    }
                    ImageSource = vectorSource;
                    ApplyViewMode();
                    SpinnerRequested?.Invoke(false);
                }
                else
                {
                    AnimatedImageData? anim = null;
                    // The animated decode runs only for extensions that
                    // ShouldAttemptAnimatedDecode accepts. A null result, or a skipped attempt,
                    // falls through to the still raster path.
                    if (ShouldAttemptAnimatedDecode(ext))
                    {
                        anim = await Task.Run(() =>
                        {
                            token.ThrowIfCancellationRequested();
                            var a = ImageLoadService.LoadAnimatedImage(filePath, GetPreviewTargetPx());
                            token.ThrowIfCancellationRequested();
                            return a;
                        }, token);
                    }

                    if (anim != null)
                    {
                        // Animated images always leave large image mode, whatever the probe
                        // decided.
                        IsLargeImageMode = false;
                        IsAnimated = true;
                        UpdateCurrentColorPipelineDebugInfo(anim.ColorPipelineDebugInfo);
                        _nativePixelWidth = anim.FrameWidth;
                        _nativePixelHeight = anim.FrameHeight;
                        CurrentRasterLongestEdgePx = Math.Max(anim.FrameWidth, anim.FrameHeight);
                        CurrentResolutionMode = RasterResolutionMode.Native;
                        _hasFullRes = true;
                        loaded = true;
                        if (token.IsCancellationRequested)
                        {
                            SpinnerRequested?.Invoke(false);
                            return;
                        }
                        // The first frame is shown and the view mode applied before StartAnimation
                        // begins cycling the frames with their delays.
                        ImageSource = anim.Frames[0];
                        ApplyViewMode();
                        SpinnerRequested?.Invoke(false);
                        StartAnimation(anim.Frames, anim.DelaysMs);
                    }
                    else
                    {
                        IsAnimated = false;
                        // The current page is captured so that a multi-page file reloads the page
                        // that was on screen.
                        int reloadPage = _currentPage;
                        bool usesTiledPipeline = UsesTiledLargeImagePipeline();
                        // The level is chosen in this order: the preview target for the tiled
                        // pipeline, then the native longest edge if native pixels were shown, then
                        // the level for the zoom when it is above 1.01, and otherwise the
                        // effective preview target. For example, a previously native 4000 by 3000
                        // image outside the tiled pipeline requests 4000 with the NativeUpgrade
                        // reason.
                        int requestedLevel = usesTiledPipeline
                            ? GetPreviewTargetPx()
                            : wasNativeRaster
                                ? Math.Max(_nativePixelWidth, _nativePixelHeight)
                                : _zoomLevel > 1.01
                                    ? GetRequiredRasterLevelPx(_zoomLevel)
                                    : GetEffectivePreviewTargetPx();
                        // Progress<T> captures the synchronization context when it is created, so
                        // reports from the worker are posted back to the thread that started this
                        // reload.
                        var progress = new Progress<double>(p => LoadProgressChanged?.Invoke(p));
                        var rasterResult = await Task.Run(() =>
                        {
                            token.ThrowIfCancellationRequested();
                            // Streaming from the file path is asked for only when the tiled
                            // pipeline is used.
                            var request = new RasterLoadRequest(
                                requestedLevel,
                                GetKnownNativeLongestEdgePx(),
                                reloadPage,
                                wasNativeRaster && !usesTiledPipeline ? RasterLoadReason.NativeUpgrade : RasterLoadReason.Initial,
                                PreferStreamingFilePath: usesTiledPipeline);
                            var result = ImageLoadService.LoadRasterLevel(filePath, request, progress);
                            token.ThrowIfCancellationRequested();
                            return result;
                        }, token);
                        // As in the other branches, the result's state is applied before the
                        // cancellation check, while the bitmap is assigned only when the load is
                        // still current.
                        ApplyRasterLoadResult(rasterResult);
                        loaded = true;
                        if (token.IsCancellationRequested)
                        {
                            SpinnerRequested?.Invoke(false);
                            return;
                        }
                        ImageSource = rasterResult.Bitmap;
                        ApplyViewMode();
                        SpinnerRequested?.Invoke(false);
                    }
                }
                // A null message clears any earlier error toast once the new image is in place.
                ErrorToastRequested?.Invoke(null);
                _hasValidImage = true;
                RefreshRatingAvailability();
                RefreshViewerOverrideAvailability(false);
                RequestManagedPreviewUpgradeIfNeeded();
                UpdateWindowTitle();
                // A reload always reads a local file, so the info has no bytes or archive
                // metadata, and a frame count is given only for animated images.
                ApplyImmediateImageInfo(
                    filePath,
                    Path.GetFileName(filePath),
                    sourceBytes: null,
                    sourcePath: null,
                    archiveMetadata: null,
                    frameCount: _isAnimated ? _animationFrames?.Length : null);
                // Neighbour preloading is skipped in large image mode.
                if (!IsLargeImageMode)
                {
                    PreloadAdjacentImages();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation only hides the spinner and leaves the current ImageSource and the
                // valid-image state as they were.
                loaded = true;
                SpinnerRequested?.Invoke(false);
            }
            catch (Exception ex)
            {
                loaded = true;
                _hasValidImage = false;
                RefreshRatingAvailability();
                RefreshViewerOverrideAvailability(false);
                SpinnerRequested?.Invoke(false);
                // The image is cleared and the toast shown only when this load was not superseded;
                // a cancelled load fails quietly.
                if (!token.IsCancellationRequested)
                {
                    ImageSource = null;
                    ShowLoadErrorToast(ex, "Failed to reload");
                }
            }
        }

        /// <summary>
        /// Raw, MagickStatic, PDF and TIFF entries get the risky preload extract limit, and every
        /// other format gets the normal one. The extension is lowercased first, so ".TIF" also
        /// matches.
        /// </summary>
        private static long GetArchivePreloadExtractLimit(string extension)
        {
            extension = extension.ToLowerInvariant();
            return ImageLoadService.GetCapabilityInfo(extension).FormatFamily switch
            {
                ImageFormatFamily.Raw => ArchivePreloadRiskyExtractMaxBytes,
                ImageFormatFamily.MagickStatic => ArchivePreloadRiskyExtractMaxBytes,
                ImageFormatFamily.Pdf => ArchivePreloadRiskyExtractMaxBytes,
                _ when extension is ".tif" or ".tiff" => ArchivePreloadRiskyExtractMaxBytes,
                _ => ArchivePreloadExtractMaxBytes
            };
        }

        /// <summary>
        /// This is the same family split as the preload limit, applied to the two thumbnail extract
        /// limits.
        /// </summary>
        private static long GetArchiveThumbnailExtractLimit(string extension)
        {
            extension = extension.ToLowerInvariant();
            return ImageLoadService.GetCapabilityInfo(extension).FormatFamily switch
            {
                ImageFormatFamily.Raw => ArchiveThumbnailRiskyExtractMaxBytes,
                ImageFormatFamily.MagickStatic => ArchiveThumbnailRiskyExtractMaxBytes,
                ImageFormatFamily.Pdf => ArchiveThumbnailRiskyExtractMaxBytes,
                _ when extension is ".tif" or ".tiff" => ArchiveThumbnailRiskyExtractMaxBytes,
                _ => ArchiveThumbnailExtractMaxBytes
            };
        }

        /// <summary>
        /// The directory is created on each call. A missing leading dot is added, so "png" becomes
        /// ".png", and an empty extension becomes "." and then ".bin". The "N" GUID format gives 32
        /// hex digits without hyphens, so every call returns a new name.
        /// </summary>
        private static string CreateArchiveCurrentTempPath(string extension)
        {
            var tempRoot = Path.Combine(Ember.Infrastructure.AppPaths.CacheRoot, "archivecurrenttmp");
            Directory.CreateDirectory(tempRoot);
            var safeExtension = extension.StartsWith('.') ? extension : "." + extension;
            if (string.IsNullOrWhiteSpace(safeExtension) || safeExtension == ".")
                safeExtension = ".bin";
            return Path.Combine(tempRoot, Guid.NewGuid().ToString("N") + safeExtension);
        }

        /// <summary>
        /// Best-effort delete: null or blank paths are ignored and any IO exception is swallowed.
        /// </summary>
        private static void TryDeleteArchiveCurrentTempPath(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The field is cleared before the delete is tried, so it never keeps pointing at a file
        /// even when the delete fails. Cached bytes are dropped in every case.
        /// </summary>
        private void ClearArchiveCurrentSourceCache()
        {
            _archiveCurrentBytes = null;
            if (string.IsNullOrWhiteSpace(_archiveCurrentTempPath))
                return;

            var existingTempPath = _archiveCurrentTempPath;
            _archiveCurrentTempPath = null;
            TryDeleteArchiveCurrentTempPath(existingTempPath);
        }

        /// <summary>
        /// A temp file is used only in archive mode when the entry's metadata is known and its size
        /// reaches the threshold. The compressed size stands in when Size is zero or below. An
        /// entry without metadata is extracted to memory.
        /// </summary>
        private bool ShouldUseArchiveTempFileSource(string sourceKey)
        {
            if (!_isArchiveMode)
                return false;

            return _archiveMetadata?.TryGetValue(sourceKey, out var info) == true &&
                   (info.Size > 0 ? info.Size : info.CompressedSize) >= LargeArchiveEntryTempFileThresholdBytes;
        }

        /// <summary>
        /// The temp file counts only in archive mode, when it belongs to the current entry
        /// (compared case-insensitively) and it still exists on disk.
        /// </summary>
        private string? GetCurrentArchiveTempPath(string sourceKey)
        {
            if (!_isArchiveMode ||
                string.IsNullOrWhiteSpace(_archiveCurrentTempPath) ||
                !string.Equals(_currentFilePath, sourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return File.Exists(_archiveCurrentTempPath) ? _archiveCurrentTempPath : null;
        }

        /// <summary>
        /// The source is resolved in this order: caller-supplied bytes, then the cached source of
        /// the current entry when reuse is allowed, then a fresh extraction to a temp file or to
        /// memory. The result is (null, null) when extraction fails or there is no archive session.
        /// </summary>
        private async Task<(byte[]? SourceBytes, string? SourcePath)> GetArchiveLoadSourceAsync(
            string sourceKey,
            string extension,
            bool preferExistingCurrentSource,
            byte[]? preferredBytes,
            CancellationToken token)
        {
            if (preferredBytes is not null)
            {
                // Caller bytes replace any cached source, and any earlier temp file is deleted.
                ClearArchiveCurrentSourceCache();
                _archiveCurrentBytes = preferredBytes;
                return (preferredBytes, null);
            }

            if (preferExistingCurrentSource)
            {
                // A cached temp file is preferred over cached bytes; both need the key to match
                // the current file.
                var cachedTempPath = GetCurrentArchiveTempPath(sourceKey);
                if (!string.IsNullOrWhiteSpace(cachedTempPath))
                    return (null, cachedTempPath);

                if (_archiveCurrentBytes is not null &&
                    string.Equals(_currentFilePath, sourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return (_archiveCurrentBytes, null);
                }
            }

            // Any older source is dropped before extracting, so at most one entry's source is
            // cached at a time.
            ClearArchiveCurrentSourceCache();

            var entryIndex = ArchiveService.ParseEntryIndex(sourceKey);
            if (ShouldUseArchiveTempFileSource(sourceKey))
            {
                var tempPath = CreateArchiveCurrentTempPath(extension);
                var extracted = false;
                try
                {
                    token.ThrowIfCancellationRequested();
                    // long.MaxValue is passed as the size cap, so large entries are not cut off. A
                    // missing session counts as a failed extraction.
                    extracted = await Task.Run(() => _archiveSession?.ExtractEntryToFile(entryIndex, tempPath, long.MaxValue) ?? false, token);
                    token.ThrowIfCancellationRequested();

                    if (!extracted)
                    {
                        // A failed extraction deletes whatever partial file was left behind.
                        TryDeleteArchiveCurrentTempPath(tempPath);
                        return (null, null);
                    }

                    // The temp path becomes the current source only after a successful extraction.
                    _archiveCurrentTempPath = tempPath;
                    return (null, tempPath);
                }
                catch
                {
                    // The file is deleted unless it was kept as the current source, including
                    // after an extract that finished just before a cancellation. The failure is
                    // rethrown as is.
                    if (!string.Equals(_archiveCurrentTempPath, tempPath, StringComparison.Ordinal))
                        TryDeleteArchiveCurrentTempPath(tempPath);
                    throw;
                }
            }

            token.ThrowIfCancellationRequested();
            // With no archive session this yields null, which becomes the (null, null) result
            // below.
            var extractedBytes = await Task.Run(() => _archiveSession?.ExtractEntry(entryIndex, long.MaxValue), token);
            token.ThrowIfCancellationRequested();

            if (extractedBytes is null)
                return (null, null);

            _archiveCurrentBytes = extractedBytes;
            return (extractedBytes, null);
        }

        /// <summary>
        /// Bytes take priority, then a non-blank temp path, and otherwise the source key itself is
        /// loaded as a file path.
        /// </summary>
        private static RasterLoadResult LoadRasterLevelFromSource(
            string sourceKey,
            string extension,
            RasterLoadRequest request,
            byte[]? sourceBytes,
            string? sourcePath,
            IProgress<double>? progress = null)
        {
            if (sourceBytes is not null)
                return ImageLoadService.LoadRasterLevel(sourceBytes, extension, request, progress);

            if (!string.IsNullOrWhiteSpace(sourcePath))
                return ImageLoadService.LoadRasterLevel(sourcePath, request, progress);

            return ImageLoadService.LoadRasterLevel(sourceKey, request, progress);
        }

        /// <summary>
        /// Both probe overloads run on the thread pool; the token only stops a task that has not
        /// yet started.
        /// </summary>
        private static Task<ImageProbeInfo?> ProbeImageAsync(string filePath, CancellationToken token) =>
            Task.Run(() => ImageProbeService.Probe(filePath), token);

        private static Task<ImageProbeInfo?> ProbeImageAsync(byte[] fileBytes, string extension, CancellationToken token) =>
            Task.Run(() => ImageProbeService.Probe(fileBytes, extension), token);

        /// <summary>
        /// The detailed and AI metadata states are reset first, so loads still running for the
        /// previous image are cancelled before the quick info replaces it. The detailed read starts
        /// here only when the EXIF panel is visible.
        /// </summary>
        private void ApplyImmediateImageInfo(
            string sourceKey,
            string displayName,
            byte[]? sourceBytes,
            string? sourcePath,
            ArchiveEntryInfo? archiveMetadata,
            int? frameCount = null)
        {
            ResetDetailedMetadataState();
            ResetAiMetadataState();
            CurrentImageInfo = CreateImmediateImageInfo(sourceKey, displayName, sourceBytes, sourcePath, archiveMetadata, frameCount);
            StartCurrentRatingRead();
            EnsureAiMetadataLoaded();

            if (IsExifPanelVisible)
                EnsureDetailedMetadataLoaded();
        }

        private void ResetDetailedMetadataState()
        {
            // Incrementing the request id makes any detailed load still in flight fail its id
            // check. Clearing the key lets the next EnsureDetailedMetadataLoaded call start again
            // for the same source.
            _detailedMetadataRequestId++;
            var cts = _detailedMetadataCts;
            _detailedMetadataCts = null;
            if (cts is not null)
            {
                cts.Cancel();
                cts.Dispose();
            }

            _detailedMetadataKey = null;
            IsDetailedMetadataLoading = false;
        }

        /// <summary>
        /// Returns false in clipboard mode, or when the source is not available for the current
        /// mode: MTP needs cached bytes, archive mode needs bytes or a temp file, and a local file
        /// must exist. The key falls back to the navigation's current file when no path is set.
        /// </summary>
        private bool TryCreateCurrentDetailedMetadataRequest(out DetailedMetadataRequest request)
        {
            request = default;
            if (_isClipboardMode)
                return false;

            var sourceKey = _currentFilePath ?? _navigation.CurrentFile;
            if (string.IsNullOrWhiteSpace(sourceKey))
                return false;

            string displayName;
            byte[]? sourceBytes = null;
            string? sourcePath = null;
            ArchiveEntryInfo? archiveMetadata = null;

            if (_isMtpMode)
            {
                displayName = GetMtpDisplayName(sourceKey);
                sourceBytes = _mtpCurrentBytes;
                if (sourceBytes is null)
                    return false;
            }
            else if (_isArchiveMode)
            {
                displayName = GetArchiveDisplayName(sourceKey);
                sourceBytes = GetCurrentArchiveEntryBytes(sourceKey);
                sourcePath = GetCurrentArchiveTempPath(sourceKey);
                if (_archiveMetadata?.TryGetValue(sourceKey, out var info) == true)
                    archiveMetadata = info;

                if (sourceBytes is null && string.IsNullOrWhiteSpace(sourcePath))
                    return false;
            }
            else
            {
                if (!File.Exists(sourceKey))
                    return false;

                // For local files the full path doubles as the display name.
                displayName = sourceKey;
            }

            request = new DetailedMetadataRequest(sourceKey, displayName, sourceBytes, sourcePath, archiveMetadata);
            return true;
        }

        /// <summary>
        /// Does nothing when the panel is hidden, no quick info exists, or the same source key is
        /// already loaded or loading.
        /// </summary>
        private async void EnsureDetailedMetadataLoaded()
        {
            if (!IsExifPanelVisible || CurrentImageInfo is null)
                return;

            if (!TryCreateCurrentDetailedMetadataRequest(out var request))
                return;

            if (string.Equals(_detailedMetadataKey, request.SourceKey, StringComparison.OrdinalIgnoreCase))
                return;

            ResetDetailedMetadataState();
            var cts = new CancellationTokenSource();
            _detailedMetadataCts = cts;
            var token = cts.Token;
            // The id is captured after the reset, so it stays equal to the field until a later
            // reset supersedes this request.
            var requestId = _detailedMetadataRequestId;
            var completedSuccessfully = false;
            // The key is set before the work starts, so repeated calls for the same source return
            // early while it is loading.
            _detailedMetadataKey = request.SourceKey;
            IsDetailedMetadataLoading = true;

            try
            {
                var detailedInfo = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    var info = GetImageInfoFromSource(request.SourceKey, request.DisplayName, request.SourceBytes, request.SourcePath, request.ArchiveMetadata);
                    token.ThrowIfCancellationRequested();
                    return info;
                }, token);

                // The result is discarded if it was cancelled or superseded, if navigation moved
                // to another file, or if the quick info was cleared.
                if (token.IsCancellationRequested || requestId != _detailedMetadataRequestId ||
                    !string.Equals(_currentFilePath, request.SourceKey, StringComparison.OrdinalIgnoreCase) ||
                    CurrentImageInfo is null)
                {
                    return;
                }

                CurrentImageInfo = MergeDetailedMetadata(CurrentImageInfo, detailedInfo);

                // If fast AI section was empty, fill it from the detailed result
                if (CurrentAiInfo is null && detailedInfo.Ai is not null)
                    CurrentAiInfo = detailedInfo.Ai;

                IsDetailedMetadataLoading = false;
                completedSuccessfully = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // The field is cleared only if it still holds this request's source, so a newer
                // request's source is left alone.
                if (ReferenceEquals(_detailedMetadataCts, cts))
                    _detailedMetadataCts = null;

                // After a failure or an early discard, the key and loading flag are cleared only
                // when no newer request has taken over, which lets a later call retry. On success
                // the key stays set, so the same source is not read again.
                if (!completedSuccessfully &&
                    requestId == _detailedMetadataRequestId &&
                    string.Equals(_detailedMetadataKey, request.SourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    _detailedMetadataKey = null;
                    IsDetailedMetadataLoading = false;
                }

                cts.Dispose();
            }
        }

        /// <summary>
        /// File identity always comes from the current info. Size, dates and dimensions come from
        /// it unless they are zero or default; for example a PixelWidth of 0 against a detailed
        /// 1920 gives 1920. Camera and EXIF fields prefer the detailed result, while rating, AI,
        /// frame count and page count prefer the current info.
        /// </summary>
        private static ImageInfo MergeDetailedMetadata(ImageInfo currentInfo, ImageInfo detailedInfo) => new()
        {
            FilePath = currentInfo.FilePath,
            FileName = currentInfo.FileName,
            Extension = currentInfo.Extension,
            FileSize = currentInfo.FileSize > 0 ? currentInfo.FileSize : detailedInfo.FileSize,
            CompressedSize = currentInfo.CompressedSize ?? detailedInfo.CompressedSize,
            DateCreated = currentInfo.DateCreated != default ? currentInfo.DateCreated : detailedInfo.DateCreated,
            DateModified = currentInfo.DateModified != default ? currentInfo.DateModified : detailedInfo.DateModified,
            PixelWidth = currentInfo.PixelWidth > 0 ? currentInfo.PixelWidth : detailedInfo.PixelWidth,
            PixelHeight = currentInfo.PixelHeight > 0 ? currentInfo.PixelHeight : detailedInfo.PixelHeight,
            CameraModel = detailedInfo.CameraModel ?? currentInfo.CameraModel,
            CameraMake = detailedInfo.CameraMake ?? currentInfo.CameraMake,
            LensModel = detailedInfo.LensModel ?? currentInfo.LensModel,
            ExposureTime = detailedInfo.ExposureTime ?? currentInfo.ExposureTime,
            FNumber = detailedInfo.FNumber ?? currentInfo.FNumber,
            IsoSpeed = detailedInfo.IsoSpeed ?? currentInfo.IsoSpeed,
            FocalLength = detailedInfo.FocalLength ?? currentInfo.FocalLength,
            DateTaken = detailedInfo.DateTaken ?? currentInfo.DateTaken,
            Orientation = detailedInfo.Orientation ?? currentInfo.Orientation,
            GpsLatitude = detailedInfo.GpsLatitude ?? currentInfo.GpsLatitude,
            GpsLongitude = detailedInfo.GpsLongitude ?? currentInfo.GpsLongitude,
            ColorProfile = detailedInfo.ColorProfile ?? currentInfo.ColorProfile,
            Rating = currentInfo.Rating ?? detailedInfo.Rating,
            Ai = currentInfo.Ai ?? detailedInfo.Ai,
            FrameCount = currentInfo.FrameCount ?? detailedInfo.FrameCount,
            PageCount = currentInfo.PageCount ?? detailedInfo.PageCount
        };

        /// <summary>
        /// Bytes are read directly, together with the archive date and compressed size. A temp file
        /// is read from disk and then given the entry's name, path and extension in place of the
        /// GUID temp name. Otherwise the key is read as a local file.
        /// </summary>
        private static ImageInfo GetImageInfoFromSource(
            string sourceKey,
            string displayName,
            byte[]? sourceBytes,
            string? sourcePath,
            ArchiveEntryInfo? archiveMetadata)
        {
            if (sourceBytes is not null)
            {
                return ImageMetadataService.GetImageInfo(
                    sourceBytes,
                    displayName,
                    archiveMetadata?.LastModified,
                    archiveMetadata?.CompressedSize);
            }

            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                var info = ImageMetadataService.GetImageInfo(sourcePath, false);
                info.FilePath = displayName;
                info.FileName = Path.GetFileName(displayName);
                // The extension is uppercased, as in CreateImmediateImageInfo.
                info.Extension = Path.GetExtension(displayName).ToUpperInvariant();
                if (archiveMetadata?.LastModified is { } lastModified)
                    info.DateModified = lastModified;
                if (archiveMetadata?.CompressedSize is { } compressedSize)
                    info.CompressedSize = compressedSize;
                return info;
            }

            return ImageMetadataService.GetImageInfo(sourceKey, false);
        }

        /// <summary>
        /// Builds info without reading any image metadata. Byte sources take their size from the
        /// archive metadata, or from the byte length when there is none. Other sources use FileInfo
        /// on the temp path or the key, giving 0 and default dates when the file is missing.
        /// </summary>
        private ImageInfo CreateImmediateImageInfo(
            string sourceKey,
            string displayName,
            byte[]? sourceBytes,
            string? sourcePath,
            ArchiveEntryInfo? archiveMetadata,
            int? frameCount = null)
        {
            ImageInfo info;

            if (sourceBytes is not null)
            {
                info = new ImageInfo
                {
                    FilePath = displayName,
                    FileName = Path.GetFileName(displayName),
                    Extension = Path.GetExtension(displayName).ToUpperInvariant(),
                    FileSize = archiveMetadata?.Size ?? sourceBytes.Length,
                    CompressedSize = archiveMetadata?.CompressedSize
                };
                if (archiveMetadata?.LastModified is { } archiveLastModified)
                    info.DateModified = archiveLastModified;
            }
            else
            {
                var fileInfo = new FileInfo(string.IsNullOrWhiteSpace(sourcePath) ? sourceKey : sourcePath);
                // The display name replaces the real path for temp files and temporary cache
                // locations, so the generated file location is not shown as the image path.
                var useDisplayPath = !string.IsNullOrWhiteSpace(sourcePath) || IsTemporaryCacheLocation(sourceKey);
                info = new ImageInfo
                {
                    FilePath = useDisplayPath ? displayName : sourceKey,
                    FileName = Path.GetFileName(displayName),
                    Extension = Path.GetExtension(displayName).ToUpperInvariant(),
                    FileSize = fileInfo.Exists ? fileInfo.Length : 0,
                    DateCreated = fileInfo.Exists ? fileInfo.CreationTime : default,
                    DateModified = fileInfo.Exists ? fileInfo.LastWriteTime : default
                };

                if (archiveMetadata?.LastModified is { } lastModified)
                    info.DateModified = lastModified;
                if (archiveMetadata?.CompressedSize is { } compressedSize)
                    info.CompressedSize = compressedSize;
            }

            // The dimensions come from the native sizes set by the load that just ran, and a page
            // count is set only when the file has more than one page.
            info.PixelWidth = _nativePixelWidth;
            info.PixelHeight = _nativePixelHeight;
            info.FrameCount = frameCount;
            if (_totalPages > 1)
                info.PageCount = _totalPages;
            return info;
        }

        /// <summary>
        /// Bytes are returned only in archive mode and only for the entry that is currently shown.
        /// </summary>
        private byte[]? GetCurrentArchiveEntryBytes(string sourceKey)
        {
            if (!_isArchiveMode ||
                _archiveCurrentBytes is null ||
                !string.Equals(_currentFilePath, sourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return _archiveCurrentBytes;
        }

        /// <summary>
        /// The key combines the archive path and the entry's full path, plus size, compressed size
        /// and modification ticks when metadata is known; a missing modification time gives 0
        /// ticks. For example "a.zip::img/1.png::1024::512::0". A change in any of these values
        /// produces a different key.
        /// </summary>
        private string GetArchiveThumbnailCacheIdentity(string sourceKey)
        {
            var archiveIdentity = _currentArchivePath ?? string.Empty;
            var fullPath = GetArchiveFullPath(sourceKey);
            if (_archiveMetadata?.TryGetValue(sourceKey, out var info) == true)
            {
                var lastModifiedTicks = info.LastModified?.Ticks ?? 0;
                return $"{archiveIdentity}::{fullPath}::{info.Size}::{info.CompressedSize}::{lastModifiedTicks}";
            }

            return $"{archiveIdentity}::{fullPath}";
        }
    }
}
