/*
 * Renders very large images as a grid of decoded tiles matched to the current zoom, pan and DPI,
 * so only the visible part is ever decoded at screen resolution. A session first picks a readable
 * working file: either the mapped path returned by ImageLoadService.MapSourcePath, or a private
 * temp copy of the source that Reset deletes. Each viewport request is turned into a tile plan by
 * BuildTilePlan; RenderAsync decodes the plan's missing tiles, ResolveCached returns only tiles
 * already in memory, and PrefetchAroundAsync decodes one extra ring of tiles. Decoded bitmaps
 * share one least-recently-used cache capped by estimated byte size, and that cache's lock also
 * guards the session fields.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Ember.Models;

namespace Ember.Services;

public sealed class LargeImageTileService : IDisposable
{
    /// <summary>
    /// Extra factor applied only to RequestedLevelPx, so the reported level is 15% above the
    /// on-screen pixel size, capped at the native size.
    /// </summary>
    private const double ResolutionOverscanRatio = 1.15;
    /// <summary>
    /// Bounds for the tile edge in DIPs; BuildTilePlan clamps 1024 / (dpi * zoom) into this range.
    /// </summary>
    private const double MinTileSizeDip = 8;
    private const double MaxTileSizeDip = 384;
    /// <summary>
    /// Upper limit for a decoded tile's width or height in device pixels.
    /// </summary>
    private const int MaxTileOutputPx = 1024;
    /// <summary>
    /// Leading part of every cache key; changing it makes all earlier keys differ.
    /// </summary>
    private const int TileCacheVersion = 2;
    /// <summary>
    /// Ring widths passed to BuildTilePlan: 0 plans just the tiles touching the visible area, 1
    /// adds one tile on every side for prefetch.
    /// </summary>
    private const int OverscanTileRing = 0;
    private const int PrefetchTileRing = 1;
    /// <summary>
    /// Cap of 256 MiB on the summed EstimateBitmapSize of cached tiles; TrimCacheIfNeeded evicts
    /// down to it.
    /// </summary>
    private const long MaxCachedTileBytes = 256L * 1024 * 1024;
    private const int CopyBufferSize = 1024 * 1024;
    private const string WorkingFileExtension = ".embtile";
    private const string WorkingFilePrefix = "emb-tile-";
    private const string WorkingRootFolderName = "largeimagetiles";
    /// <summary>
    /// Parent folder that EnsureCanonicalWorkingRoot searches for a tile folder whose name differs
    /// only in letter case.
    /// </summary>
    private static readonly string WorkingParentRoot = Infrastructure.AppPaths.CacheRoot;
    private static readonly string WorkingRoot = Infrastructure.AppPaths.LargeImageTileRoot;
    /// <summary>
    /// Process-wide 0/1 flag set by Interlocked.Exchange, so the stale-file sweep runs at most once
    /// per process.
    /// </summary>
    private static int _staleCleanupDone;

    /// <summary>
    /// Maps plan keys to decoded tiles; also used as the lock object for the cache, the byte and
    /// usage counters, and the session fields.
    /// </summary>
    private readonly Dictionary<string, CachedTile> _tileCache = new(StringComparer.Ordinal);

    private long _cacheBytes;
    /// <summary>
    /// Counter that stamps LastUsed on each hit or insert; lower stamps are evicted first. Reset
    /// sets it back to 0.
    /// </summary>
    private long _usageCounter;
    private string? _sourcePath;
    private string? _sourceExtension;
    private string? _workingCopyPath;
    /// <summary>
    /// True only for temp copies this service created, which Reset must delete; false for mapped
    /// paths it does not own.
    /// </summary>
    private bool _ownsWorkingCopy;

    /// <summary>
    /// Ready requires a working path that still exists on disk, so a deleted working file turns
    /// every public call into an empty, complete result.
    /// </summary>
    public bool IsReady => !string.IsNullOrEmpty(_workingCopyPath) && File.Exists(_workingCopyPath);
    public string? CurrentSourcePath => _sourcePath;

    /// <summary>
    /// Keeps the current session when the same source is asked for again and its working file is
    /// still usable; otherwise clears everything and opens a new session. Source paths compare
    /// case-insensitively.
    /// </summary>
    public async Task EnsureSessionAsync(string sourcePath, CancellationToken token)
    {
        var mappedPath = ImageLoadService.MapSourcePath(sourcePath);
        var sourceChanged = !string.Equals(_sourcePath, sourcePath, StringComparison.OrdinalIgnoreCase);
        // Treats the session as reusable when the working file is the mapped path itself, or when
        // it is an owned copy and mapping left the path unchanged.
        var usingCandidateSession = string.Equals(_workingCopyPath, mappedPath, StringComparison.OrdinalIgnoreCase)
            || (_ownsWorkingCopy && string.Equals(mappedPath, sourcePath, StringComparison.OrdinalIgnoreCase));
        if (!sourceChanged && usingCandidateSession && IsReady)
        {
            return;
        }

        // Clears cached tiles and deletes any owned copy before the new session begins. If the
        // copy below fails, the fields stay cleared and IsReady is false.
        Reset();

        // A mapped path that differs from the source is used in place, without copying, and is not
        // owned, so Reset leaves it on disk.
        if (!string.Equals(mappedPath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            _sourcePath = sourcePath;
            _sourceExtension = Path.GetExtension(mappedPath);
            _workingCopyPath = mappedPath;
            _ownsWorkingCopy = false;
            return;
        }

        EnsureCanonicalWorkingRoot();
        CleanupStaleWorkingFilesOnce();
        Directory.CreateDirectory(WorkingRoot);

        // Process id plus a GUID keeps names unique across processes and calls; the prefix lets
        // the stale sweep find these files.
        var tempPath = Path.Combine(
            WorkingRoot,
            $"{WorkingFilePrefix}{Environment.ProcessId}-{Guid.NewGuid():N}{WorkingFileExtension}");

        try
        {
            // Session fields are set only after the copy finishes, so a cancelled or failed copy
            // never leaves a half-written file as the working copy.
            await CopyFileAsync(sourcePath, tempPath, token);
            _sourcePath = sourcePath;
            _sourceExtension = Path.GetExtension(sourcePath);
            _workingCopyPath = tempPath;
            _ownsWorkingCopy = true;
        }
        catch (OperationCanceledException)
        {
            TryDeleteFile(tempPath);
            throw;
        }
        catch
        {
            TryDeleteFile(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Returns at once, without decoding, whichever planned tiles are already cached. IsComplete is
    /// false when any planned tile is missing, which tells the caller a RenderAsync is still
    /// needed. Each hit refreshes that tile's LRU stamp.
    /// </summary>
    public LargeImageTileBatch ResolveCached(LargeImageViewportRequest request)
    {
        if (!IsReady || string.IsNullOrEmpty(_workingCopyPath))
        {
            return new LargeImageTileBatch { IsComplete = true };
        }

        var plan = BuildTilePlan(request, OverscanTileRing);
        var ready = new List<LargeImageTileRenderInfo>(plan.Count);
        var complete = true;

        lock (_tileCache)
        {
            foreach (var tile in plan.Items)
            {
                if (_tileCache.TryGetValue(tile.Key, out var cached))
                {
                    cached.LastUsed = ++_usageCounter;
                    ready.Add(new LargeImageTileRenderInfo(
                        tile.Key,
                        cached.Bitmap,
                        tile.LeftDip,
                        tile.TopDip,
                        tile.WidthDip,
                        tile.HeightDip));
                }
                else
                {
                    complete = false;
                }
            }
        }

        return new LargeImageTileBatch
        {
            PresentedWidthDip = Math.Max(0, request.PresentedWidthDip),
            PresentedHeightDip = Math.Max(0, request.PresentedHeightDip),
            RequestedLevelPx = plan.RequestedLevelPx,
            Tiles = ready,
            IsComplete = complete
        };
    }

    /// <summary>
    /// Decodes the ring of tiles just outside the visible plan that are not yet cached, nearest and
    /// pan-facing first, so later ResolveCached calls can hit them.
    /// </summary>
    public async Task PrefetchAroundAsync(
        LargeImageViewportRequest request,
        double panDirectionX,
        double panDirectionY,
        CancellationToken token)
    {
        if (!IsReady || string.IsNullOrEmpty(_workingCopyPath))
        {
            return;
        }

        var visiblePlan = BuildTilePlan(request, OverscanTileRing);
        var prefetchPlan = BuildTilePlan(request, PrefetchTileRing);

        // The ring adds nothing when the visible tiles already reach every edge of the image grid.
        if (prefetchPlan.Count <= visiblePlan.Count)
        {
            return;
        }

        var visibleKeys = new HashSet<string>(visiblePlan.Items.Select(tile => tile.Key), StringComparer.Ordinal);
        var candidates = new List<TilePlanItem>(prefetchPlan.Count - visiblePlan.Count);

        lock (_tileCache)
        {
            foreach (var tile in prefetchPlan.Items)
            {
                if (!visibleKeys.Contains(tile.Key) && !_tileCache.ContainsKey(tile.Key))
                {
                    candidates.Add(tile);
                }
            }
        }

        if (candidates.Count == 0)
        {
            return;
        }

        // Center of the visible area in image-local DIPs, used as the origin for ranking
        // candidates.
        var visibleRect = GetVisibleRectInHostDip(request);
        var centerX = visibleRect.Left + visibleRect.Width * 0.5 - request.ImageLeftDip;
        var centerY = visibleRect.Top + visibleRect.Height * 0.5 - request.ImageTopDip;

        // Normalizes the pan vector; a near-zero vector gives direction (0,0), so ranking falls
        // back to plain distance.
        var panLength = Math.Sqrt(panDirectionX * panDirectionX + panDirectionY * panDirectionY);
        var dirX = panLength > 0.001 ? panDirectionX / panLength : 0;
        var dirY = panLength > 0.001 ? panDirectionY / panLength : 0;

        // Lower score decodes sooner. Tiles whose offset from the center points against the pan
        // vector get a bonus of 0.75 times that projection. With direction (1,0), a tile at dx =
        // -100 scores 100 - 75 = 25, while one at dx = +100 scores 175.
        double ScoreTile(TilePlanItem tile)
        {
            var dx = tile.LeftDip + tile.WidthDip * 0.5 - centerX;
            var dy = tile.TopDip + tile.HeightDip * 0.5 - centerY;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            var forward = -(dx * dirX + dy * dirY);
            return dist - forward * 0.75;
        }

        candidates.Sort((a, b) => ScoreTile(a).CompareTo(ScoreTile(b)));

        // Decodes four tiles per thread-pool call and checks cancellation between chunks, so
        // cancelling stops after the chunk in progress. Each chunk's tiles are cached as soon as
        // it finishes.
        const int DecodeChunkSize = 4;
        for (var start = 0; start < candidates.Count; start += DecodeChunkSize)
        {
            token.ThrowIfCancellationRequested();
            var chunk = candidates.Skip(start).Take(DecodeChunkSize).ToList();
            await Task.Run(() =>
                GetOrCreateTiles(_workingCopyPath!, chunk, token), token)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decodes every tile of the visible plan that is missing from the cache, on the thread pool,
    /// and returns the full set with IsComplete true.
    /// </summary>
    public async Task<LargeImageTileBatch> RenderAsync(LargeImageViewportRequest request, CancellationToken token)
    {
        if (!IsReady || string.IsNullOrEmpty(_workingCopyPath))
        {
            return new LargeImageTileBatch { IsComplete = true };
        }

        var plan = BuildTilePlan(request, OverscanTileRing);
        if (plan.Count == 0)
        {
            return new LargeImageTileBatch
            {
                PresentedWidthDip = Math.Max(0, request.PresentedWidthDip),
                PresentedHeightDip = Math.Max(0, request.PresentedHeightDip),
                RequestedLevelPx = plan.RequestedLevelPx,
                IsComplete = true
            };
        }

        // The working path is captured here. If a Reset or a new session happens during the
        // decode, GetOrCreateTiles sees the mismatch and does not cache the results.
        var bitmaps = await Task.Run(() => GetOrCreateTiles(_workingCopyPath!, plan.Items, token), token).ConfigureAwait(false);
        // Indexed by each item's Index, so tiles keep plan order (row-major). A slot whose tile
        // has no decoded bitmap stays null.
        var rendered = new LargeImageTileRenderInfo[plan.Count];

        foreach (var tile in plan.Items)
        {
            token.ThrowIfCancellationRequested();
            if (bitmaps.TryGetValue(tile.Key, out var bitmap))
            {
                rendered[tile.Index] = new LargeImageTileRenderInfo(
                    tile.Key, bitmap, tile.LeftDip, tile.TopDip, tile.WidthDip, tile.HeightDip);
            }
        }

        // Writes nothing unless debug logging is switched on by the flag file or the environment
        // variable.
        WriteTileDebugLog(request, plan.Items, bitmaps);

        return new LargeImageTileBatch
        {
            PresentedWidthDip = request.PresentedWidthDip,
            PresentedHeightDip = request.PresentedHeightDip,
            RequestedLevelPx = plan.RequestedLevelPx,
            Tiles = rendered,
            IsComplete = true
        };
    }

    /// <summary>
    /// Clears the cache and session under the lock, then deletes an owned working copy outside it.
    /// Calling it again is harmless because the fields are already null.
    /// </summary>
    public void Reset()
    {
        string? workingPathToDelete;

        lock (_tileCache)
        {
            _tileCache.Clear();
            _cacheBytes = 0;
            _usageCounter = 0;
            workingPathToDelete = _ownsWorkingCopy ? _workingCopyPath : null;

            _sourcePath = null;
            _sourceExtension = null;
            _workingCopyPath = null;
            _ownsWorkingCopy = false;
        }

        if (!string.IsNullOrEmpty(workingPathToDelete))
        {
            TryDeleteFile(workingPathToDelete);
        }
    }

    public void Dispose()
    {
        Reset();
    }

    /// <summary>
    /// Returns bitmaps for the given tiles, taking hits from the cache and decoding the rest in a
    /// single ImageLoadService.LoadTiledRegions call. The decode runs outside the lock so other
    /// callers can keep reading the cache meanwhile.
    /// </summary>
    private Dictionary<string, BitmapSource> GetOrCreateTiles(
        string workingCopyPath,
        IReadOnlyList<TilePlanItem> tiles,
        CancellationToken token)
    {
        var result = new Dictionary<string, BitmapSource>(tiles.Count, StringComparer.Ordinal);
        var missing = new List<TilePlanItem>();
        lock (_tileCache)
        {
            foreach (var tile in tiles)
            {
                if (_tileCache.TryGetValue(tile.Key, out var cached))
                {
                    cached.LastUsed = ++_usageCounter;
                    result[tile.Key] = cached.Bitmap;
                }
                else
                {
                    missing.Add(tile);
                }
            }
        }

        if (missing.Count == 0)
        {
            return result;
        }

        token.ThrowIfCancellationRequested();
        // All items from one plan share the request's page, so the first missing item supplies the
        // page for the whole batch.
        var decoded = ImageLoadService.LoadTiledRegions(
            workingCopyPath,
            _sourceExtension ?? Path.GetExtension(_sourcePath ?? string.Empty),
            missing[0].Page,
            missing.Select(tile => (tile.Key, tile.SourceRectPx, tile.OutputWidthPx, tile.OutputHeightPx)).ToArray(),
            token);

        lock (_tileCache)
        {
            // A Reset or a new session since the decode began means these tiles belong to the old
            // image. Keys do not name the source, so they are returned but not cached.
            var sameSession = string.Equals(workingCopyPath, _workingCopyPath, StringComparison.Ordinal);
            // Checks the cache again, because a concurrent call may have cached the same key
            // during this decode; its bitmap is used and no duplicate entry or byte count is
            // added.
            foreach (var tile in missing)
            {
                if (_tileCache.TryGetValue(tile.Key, out var cached))
                {
                    cached.LastUsed = ++_usageCounter;
                    result[tile.Key] = cached.Bitmap;
                    continue;
                }

                if (decoded.TryGetValue(tile.Key, out var bitmap))
                {
                    result[tile.Key] = bitmap;
                    if (!sameSession)
                        continue;

                    var entry = new CachedTile
                    {
                        Bitmap = bitmap,
                        SizeBytes = EstimateBitmapSize(bitmap),
                        LastUsed = Interlocked.Increment(ref _usageCounter)
                    };
                    _tileCache[tile.Key] = entry;
                    _cacheBytes += entry.SizeBytes;
                }
            }

            // Trimming runs while the lock is still held, so the byte count and dictionary stay
            // consistent.
            TrimCacheIfNeeded();
        }

        token.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Evicts the least recently used entries, lowest LastUsed first, until the total is within the
    /// cap. Tiles just decoded carry the highest stamps, so they go last.
    /// </summary>
    private void TrimCacheIfNeeded()
    {
        if (_cacheBytes <= MaxCachedTileBytes)
        {
            return;
        }

        foreach (var kvp in _tileCache.OrderBy(kvp => kvp.Value.LastUsed).ToList())
        {
            if (_cacheBytes <= MaxCachedTileBytes)
            {
                break;
            }

            if (_tileCache.Remove(kvp.Key, out var evicted))
            {
                _cacheBytes -= evicted.SizeBytes;
            }
        }
    }

    /// <summary>
    /// Bytes per pixel is rounded up to whole bytes with a minimum of 1. A 32-bit 1024x1024 tile
    /// gives 4 * 1024 * 1024 = 4 MiB, so the cap holds about 64 such tiles.
    /// </summary>
    private static long EstimateBitmapSize(BitmapSource bitmap)
    {
        var bytesPerPixel = Math.Max(1, (bitmap.Format.BitsPerPixel + 7) / 8);
        return (long)bitmap.PixelWidth * bitmap.PixelHeight * bytesPerPixel;
    }

    /// <summary>
    /// Streams the source into the temp file using 1 MiB buffers with async, sequential-scan IO.
    /// FileMode.Create overwrites an existing destination, and FileShare.None blocks other opens
    /// while writing.
    /// </summary>
    private static async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken token)
    {
        await using var input = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            CopyBufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        await input.CopyToAsync(output, CopyBufferSize, token);
        await output.FlushAsync(token);
    }

    /// <summary>
    /// Makes sure the tile folder under the cache root has exactly the expected name, renaming a
    /// folder whose name differs only in case. Any failure falls back to creating the expected
    /// path.
    /// </summary>
    private static void EnsureCanonicalWorkingRoot()
    {
        try
        {
            Directory.CreateDirectory(WorkingParentRoot);
            var oldRoot = Directory.EnumerateDirectories(WorkingParentRoot)
                .FirstOrDefault(path => string.Equals(
                    Path.GetFileName(path),
                    WorkingRootFolderName,
                    StringComparison.OrdinalIgnoreCase));

            if (oldRoot is null)
            {
                Directory.CreateDirectory(WorkingRoot);
                return;
            }

            // An exact-case match needs no change.
            if (string.Equals(Path.GetFileName(oldRoot), WorkingRootFolderName, StringComparison.Ordinal))
            {
                return;
            }

            // Moving through a temporary name turns a case-only rename into two moves between
            // distinct names.
            var tempRoot = Path.Combine(WorkingParentRoot, $"largeimagetiles_tmp_{Guid.NewGuid():N}");
            Directory.Move(oldRoot, tempRoot);
            Directory.Move(tempRoot, WorkingRoot);
        }
        catch
        {
            Directory.CreateDirectory(WorkingRoot);
        }
    }

    /// <summary>
    /// Deletes prefixed working files last written more than 12 hours ago, whichever process
    /// created them. A file that cannot be read or deleted is skipped, and errors never reach the
    /// caller.
    /// </summary>
    private static void CleanupStaleWorkingFilesOnce()
    {
        if (Interlocked.Exchange(ref _staleCleanupDone, 1) != 0)
        {
            return;
        }

        try
        {
            if (!Directory.Exists(WorkingRoot))
            {
                return;
            }

            var cutoffUtc = DateTime.UtcNow - TimeSpan.FromHours(12);
            foreach (var path in Directory.EnumerateFiles(WorkingRoot, $"{WorkingFilePrefix}*"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                    {
                        File.Delete(path);
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best-effort delete: empty paths, missing files and IO errors are all ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts a viewport request into the grid cells that overlap the visible area, widened by
    /// the ring, each with its source pixel rect, DIP placement, output size and cache key. Any
    /// non-positive size, or no overlap, gives an empty plan with level 0.
    /// </summary>
    private static TilePlan BuildTilePlan(LargeImageViewportRequest request, int overscanTileRing)
    {
        if (request.NativeWidth <= 0
            || request.NativeHeight <= 0
            || request.PresentedWidthDip <= 0
            || request.PresentedHeightDip <= 0
            || request.ViewportWidthDip <= 0
            || request.ViewportHeightDip <= 0)
        {
            return new TilePlan(Array.Empty<TilePlanItem>(), 0);
        }

        // Zoom and DPI below 1 are raised to 1, so zooming out never shrinks tiles below their 1x
        // layout. At dpi 1.5 and zoom 2 the tile edge is 1024 / 3 = 341.3 DIP; at dpi 1 and zoom 1
        // it is 1024, clamped to 384.
        var zoom = Math.Max(request.Zoom, 1.0);
        var dpiX = Math.Max(request.DpiScaleX, 1.0);
        var dpiY = Math.Max(request.DpiScaleY, 1.0);
        var tileSizeDip = Math.Clamp(MaxTileOutputPx / (Math.Max(dpiX, dpiY) * zoom), MinTileSizeDip, MaxTileSizeDip);

        var visibleRect = GetVisibleRectInHostDip(request);
        var imageRect = new Rect(request.ImageLeftDip, request.ImageTopDip, request.PresentedWidthDip, request.PresentedHeightDip);
        if (visibleRect.IsEmpty || imageRect.IsEmpty)
        {
            return new TilePlan(Array.Empty<TilePlanItem>(), 0);
        }

        var overlapRect = Rect.Intersect(visibleRect, imageRect);
        if (overlapRect.IsEmpty)
        {
            return new TilePlan(Array.Empty<TilePlanItem>(), 0);
        }

        // The overlap is shifted to image-local DIPs, with the image's top-left at 0,0, to match
        // the grid.
        overlapRect.Offset(-imageRect.Left, -imageRect.Top);

        // Example: a presented width of 1000 DIP with 384-DIP tiles gives 3 columns at DIP edges
        // 0, 384, 768, 1000. With a native width of 4000 these become pixel edges 0, 1536, 3072,
        // 4000.
        var columns = (int)Math.Ceiling(request.PresentedWidthDip / tileSizeDip);
        var rows = (int)Math.Ceiling(request.PresentedHeightDip / tileSizeDip);
        var dipBoundariesX = BuildDipBoundaries(columns, request.PresentedWidthDip, tileSizeDip);
        var dipBoundariesY = BuildDipBoundaries(rows, request.PresentedHeightDip, tileSizeDip);
        var pixelBoundariesX = BuildPixelBoundaries(dipBoundariesX, request.PresentedWidthDip, request.NativeWidth);
        var pixelBoundariesY = BuildPixelBoundaries(dipBoundariesY, request.PresentedHeightDip, request.NativeHeight);

        var firstColumn = Math.Max(0, (int)Math.Floor(overlapRect.Left / tileSizeDip) - overscanTileRing);
        // The 1e-6 keeps an edge lying exactly on a boundary from pulling in the next cell: Right
        // = 768 gives ceil(767.999999 / 384) - 1 = column 1.
        var lastColumn = Math.Min(columns - 1, (int)Math.Ceiling(Math.Max(0, overlapRect.Right - 1e-6) / tileSizeDip) - 1 + overscanTileRing);
        var firstRow = Math.Max(0, (int)Math.Floor(overlapRect.Top / tileSizeDip) - overscanTileRing);
        var lastRow = Math.Min(rows - 1, (int)Math.Ceiling(Math.Max(0, overlapRect.Bottom - 1e-6) / tileSizeDip) - 1 + overscanTileRing);

        // Guards against a last index below the first when the overlap is very thin at the image
        // edge.
        lastColumn = Math.Max(lastColumn, firstColumn);
        lastRow = Math.Max(lastRow, firstRow);

        var maxNativeDimension = Math.Max(request.NativeWidth, request.NativeHeight);
        var logicalWidthPx = (int)Math.Ceiling(request.PresentedWidthDip * dpiX);
        var logicalHeightPx = (int)Math.Ceiling(request.PresentedHeightDip * dpiY);
        // Example: 1000x800 DIP at dpi 1.5 gives 1500 px; times zoom 2 and 1.15 gives 3450, capped
        // at the larger native dimension.
        var requestedLevelPx = Math.Clamp(
            (int)Math.Ceiling(Math.Max(logicalWidthPx, logicalHeightPx) * zoom * ResolutionOverscanRatio),
            1,
            maxNativeDimension);

        var items = new List<TilePlanItem>((lastColumn - firstColumn + 1) * (lastRow - firstRow + 1));
        var itemIndex = 0;
        // Presented size enters the key in tenths of a DIP, so changes smaller than that rounding
        // reuse the same keys.
        var presentedWidthDip10 = (int)Math.Round(request.PresentedWidthDip * 10);
        var presentedHeightDip10 = (int)Math.Round(request.PresentedHeightDip * 10);

        var scaleX = request.PresentedWidthDip / request.NativeWidth;
        var scaleY = request.PresentedHeightDip / request.NativeHeight;

        for (var row = firstRow; row <= lastRow; row++)
        {
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                var sourceX = pixelBoundariesX[column];
                var sourceY = pixelBoundariesY[row];
                var sourceW = pixelBoundariesX[column + 1] - sourceX;
                var sourceH = pixelBoundariesY[row + 1] - sourceY;
                if (sourceW <= 0 || sourceH <= 0)
                {
                    continue;
                }

                // Placement comes back from the shared pixel edges, so neighbouring tiles meet
                // exactly. In the example above, column 1 starts at 1536 * 0.25 = 384 DIP.
                var leftDip = sourceX * scaleX;
                var topDip = sourceY * scaleY;
                var widthDip = sourceW * scaleX;
                var heightDip = sourceH * scaleY;
                if (widthDip <= 0 || heightDip <= 0)
                {
                    continue;
                }

                var outputWidthPx = Math.Clamp((int)Math.Ceiling(widthDip * dpiX * zoom), 1, MaxTileOutputPx);
                var outputHeightPx = Math.Clamp((int)Math.Ceiling(heightDip * dpiY * zoom), 1, MaxTileOutputPx);
                // The key holds version, page, presented size, cell, source rect and output size,
                // so any change of zoom, DPI or layout produces new keys rather than reusing stale
                // bitmaps.
                var key = $"v{TileCacheVersion}:{request.Page}:{presentedWidthDip10}x{presentedHeightDip10}:{column}:{row}:{sourceX},{sourceY},{sourceW},{sourceH}:{outputWidthPx}x{outputHeightPx}";

                items.Add(new TilePlanItem(
                    itemIndex++,
                    key,
                    request.Page,
                    row,
                    column,
                    leftDip,
                    topDip,
                    widthDip,
                    heightDip,
                    new Int32Rect(sourceX, sourceY, sourceW, sourceH),
                    outputWidthPx,
                    outputHeightPx));
            }
        }

        return new TilePlan(items, requestedLevelPx);
    }

    /// <summary>
    /// Boundaries run every tileSizeDip, and the last one is pinned to the exact total, so the
    /// final cell may be narrower.
    /// </summary>
    private static double[] BuildDipBoundaries(int segments, double totalDip, double tileSizeDip)
    {
        var values = new double[segments + 1];
        values[0] = 0;
        for (var index = 1; index < segments; index++)
        {
            values[index] = Math.Min(totalDip, index * tileSizeDip);
        }
        values[segments] = totalDip;
        return values;
    }

    /// <summary>
    /// Scales each DIP edge to native pixels and rounds it, pinning the ends to 0 and totalPx.
    /// Adjacent tiles share these integer edges, so their source rects neither overlap nor leave
    /// gaps.
    /// </summary>
    private static int[] BuildPixelBoundaries(double[] dipBoundaries, double totalDip, int totalPx)
    {
        var values = new int[dipBoundaries.Length];
        values[0] = 0;
        values[^1] = totalPx;

        if (totalDip <= 0 || totalPx <= 0)
        {
            return values;
        }

        for (var index = 1; index < dipBoundaries.Length - 1; index++)
        {
            values[index] = Math.Clamp(
                (int)Math.Round(dipBoundaries[index] / totalDip * totalPx),
                0,
                totalPx);
        }

        return values;
    }

    /// <summary>
    /// Maps the viewport corners back through the zoom-about-center and translate transform to host
    /// DIPs. Min and Abs keep the rect valid, and zoom is floored at 0.01 to avoid dividing by
    /// zero.
    /// </summary>
    private static Rect GetVisibleRectInHostDip(LargeImageViewportRequest request)
    {
        var zoom = Math.Max(request.Zoom, 0.01);
        var viewportCenterX = request.ViewportWidthDip * 0.5;
        var viewportCenterY = request.ViewportHeightDip * 0.5;

        var left = InverseTransformAxis(0, request.TranslateXDip, viewportCenterX, zoom);
        var right = InverseTransformAxis(request.ViewportWidthDip, request.TranslateXDip, viewportCenterX, zoom);
        var top = InverseTransformAxis(0, request.TranslateYDip, viewportCenterY, zoom);
        var bottom = InverseTransformAxis(request.ViewportHeightDip, request.TranslateYDip, viewportCenterY, zoom);

        return new Rect(
            Math.Min(left, right),
            Math.Min(top, bottom),
            Math.Abs(right - left),
            Math.Abs(bottom - top));
    }

    /// <summary>
    /// Inverse of TransformAxis: screen = center + translate + (v - center) * zoom, solved for v.
    /// </summary>
    private static double InverseTransformAxis(double screenValue, double translate, double center, double zoom)
    {
        return (screenValue - translate - center) / zoom + center;
    }

    private sealed record TilePlan(IReadOnlyList<TilePlanItem> Items, int RequestedLevelPx)
    {
        public int Count => Items.Count;

        /// <summary>
        /// Lets foreach run over a plan directly, yielding its items.
        /// </summary>
        public IEnumerator<TilePlanItem> GetEnumerator() => Items.GetEnumerator();
    }

    private sealed record TilePlanItem(
        int Index,
        string Key,
        int Page,
        int Row,
        int Column,
        double LeftDip,
        double TopDip,
        double WidthDip,
        double HeightDip,
        Int32Rect SourceRectPx,
        int OutputWidthPx,
        int OutputHeightPx);

    /// <summary>
    /// LastUsed is the only mutable member and changes only under the cache lock.
    /// </summary>
    private sealed class CachedTile
    {
        public required BitmapSource Bitmap { get; init; }
        public required long SizeBytes { get; init; }
        public long LastUsed { get; set; }
    }

    /// <summary>
    /// Appends one block per render: the request's geometry, one line per seam between a tile and
    /// its right or lower neighbour that shows a nonzero gap or size mismatch, and details of up to
    /// 12 tiles. Errors are swallowed.
    /// </summary>
    private void WriteTileDebugLog(
        LargeImageViewportRequest request,
        IReadOnlyList<TilePlanItem> tiles,
        IReadOnlyDictionary<string, BitmapSource> tileBitmaps)
    {
        if (!IsTileDebugLoggingEnabled() || tiles.Count == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Infrastructure.AppPaths.LogRoot);
            TrimDebugLogIfNeeded();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] source={_sourcePath ?? "(null)"}");
            sb.AppendLine(
                $"  viewport={request.ViewportWidthDip:F3}x{request.ViewportHeightDip:F3} dip " +
                $"imageRect=({request.ImageLeftDip:F3},{request.ImageTopDip:F3},{request.PresentedWidthDip:F3},{request.PresentedHeightDip:F3}) " +
                $"zoom={request.Zoom:F5} translate=({request.TranslateXDip:F5},{request.TranslateYDip:F5}) " +
                $"dpi=({request.DpiScaleX:F4},{request.DpiScaleY:F4}) native={request.NativeWidth}x{request.NativeHeight} page={request.Page}");

            // Row and column are unique within a plan, so ToDictionary does not meet duplicate
            // keys.
            var tileMap = tiles.ToDictionary(tile => (tile.Row, tile.Column));
            var anomalies = 0;
            foreach (var tile in tiles.OrderBy(tile => tile.Row).ThenBy(tile => tile.Column))
            {
                if (tileMap.TryGetValue((tile.Row, tile.Column + 1), out var right))
                {
                    anomalies += AppendAdjacencyLog(sb, request, tile, right, horizontal: true, tileBitmaps);
                }

                if (tileMap.TryGetValue((tile.Row + 1, tile.Column), out var bottom))
                {
                    anomalies += AppendAdjacencyLog(sb, request, tile, bottom, horizontal: false, tileBitmaps);
                }
            }

            sb.AppendLine($"  tiles={tiles.Count} anomalies={anomalies}");
            foreach (var tile in tiles.OrderBy(tile => tile.Row).ThenBy(tile => tile.Column).Take(12))
            {
                tileBitmaps.TryGetValue(tile.Key, out var bitmap);
                var screen = GetTileScreenRectPx(request, tile);
                sb.AppendLine(
                    $"    tile r{tile.Row} c{tile.Column} src={tile.SourceRectPx.X},{tile.SourceRectPx.Y},{tile.SourceRectPx.Width},{tile.SourceRectPx.Height} " +
                    $"out={tile.OutputWidthPx}x{tile.OutputHeightPx} bmp={(bitmap is null ? "null" : $"{bitmap.PixelWidth}x{bitmap.PixelHeight}")} " +
                    $"screen={screen.X},{screen.Y},{screen.Width},{screen.Height}");
            }

            sb.AppendLine();
            File.AppendAllText(Infrastructure.AppPaths.LargeImageTileDebugLogPath, sb.ToString());
        }
        catch
        {
        }
    }

    public static bool IsTileDebugLoggingEnabled()
    {
        try
        {
            return File.Exists(Infrastructure.AppPaths.LargeImageTileDebugFlagPath)
                || string.Equals(Environment.GetEnvironmentVariable("EMBER_TILE_DEBUG"), "1", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the whole log once it grows past 4 MiB, so the next append starts a new file.
    /// </summary>
    private static void TrimDebugLogIfNeeded()
    {
        const long MaxDebugLogSize = 4L * 1024 * 1024;

        try
        {
            var file = new FileInfo(Infrastructure.AppPaths.LargeImageTileDebugLogPath);
            if (file.Exists && file.Length > MaxDebugLogSize)
            {
                File.Delete(file.FullName);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares a tile with its neighbour along one axis and returns 1 if any measure is nonzero.
    /// sourceGap is the pixel distance between source rects, screenGap is the same in rounded
    /// screen pixels, outputMismatch is requested output minus screen size, and bitmapMismatch is
    /// decoded size minus requested output, where a missing bitmap counts as -1.
    /// </summary>
    private static int AppendAdjacencyLog(
        System.Text.StringBuilder sb,
        LargeImageViewportRequest request,
        TilePlanItem first,
        TilePlanItem second,
        bool horizontal,
        IReadOnlyDictionary<string, BitmapSource> tileBitmaps)
    {
        var firstScreen = GetTileScreenRectPx(request, first);
        var secondScreen = GetTileScreenRectPx(request, second);
        var sourceGap = horizontal
            ? second.SourceRectPx.X - (first.SourceRectPx.X + first.SourceRectPx.Width)
            : second.SourceRectPx.Y - (first.SourceRectPx.Y + first.SourceRectPx.Height);
        var screenGap = horizontal
            ? secondScreen.X - (firstScreen.X + firstScreen.Width)
            : secondScreen.Y - (firstScreen.Y + firstScreen.Height);
        var outputMismatch = horizontal
            ? first.OutputWidthPx - firstScreen.Width
            : first.OutputHeightPx - firstScreen.Height;
        tileBitmaps.TryGetValue(first.Key, out var firstBitmap);
        tileBitmaps.TryGetValue(second.Key, out var secondBitmap);
        var bitmapMismatch = horizontal
            ? (firstBitmap?.PixelWidth ?? -1) - first.OutputWidthPx
            : (firstBitmap?.PixelHeight ?? -1) - first.OutputHeightPx;

        if (sourceGap == 0 && screenGap == 0 && outputMismatch == 0 && bitmapMismatch == 0)
        {
            return 0;
        }

        sb.AppendLine(
            $"    {(horizontal ? "H" : "V")} seam r{first.Row} c{first.Column} -> r{second.Row} c{second.Column}: " +
            $"sourceGap={sourceGap} screenGap={screenGap} outputMismatch={outputMismatch} bitmapMismatch={bitmapMismatch} " +
            $"firstOut={first.OutputWidthPx}x{first.OutputHeightPx} secondOut={second.OutputWidthPx}x{second.OutputHeightPx} " +
            $"firstBmp={(firstBitmap is null ? "null" : $"{firstBitmap.PixelWidth}x{firstBitmap.PixelHeight}")} " +
            $"secondBmp={(secondBitmap is null ? "null" : $"{secondBitmap.PixelWidth}x{secondBitmap.PixelHeight}")}");
        return 1;
    }

    /// <summary>
    /// Applies the forward view transform and DPI scale, rounding each edge on its own and deriving
    /// size from the rounded edges. Two tiles sharing an edge therefore land on the same screen
    /// pixel.
    /// </summary>
    private static (int X, int Y, int Width, int Height) GetTileScreenRectPx(LargeImageViewportRequest request, TilePlanItem tile)
    {
        var viewportCenterX = request.ViewportWidthDip * 0.5;
        var viewportCenterY = request.ViewportHeightDip * 0.5;

        var leftDip = request.ImageLeftDip + tile.LeftDip;
        var topDip = request.ImageTopDip + tile.TopDip;
        var rightDip = leftDip + tile.WidthDip;
        var bottomDip = topDip + tile.HeightDip;

        var x = (int)Math.Round(TransformAxis(leftDip, viewportCenterX, request.TranslateXDip, request.Zoom) * request.DpiScaleX);
        var y = (int)Math.Round(TransformAxis(topDip, viewportCenterY, request.TranslateYDip, request.Zoom) * request.DpiScaleY);
        var right = (int)Math.Round(TransformAxis(rightDip, viewportCenterX, request.TranslateXDip, request.Zoom) * request.DpiScaleX);
        var bottom = (int)Math.Round(TransformAxis(bottomDip, viewportCenterY, request.TranslateYDip, request.Zoom) * request.DpiScaleY);
        return (x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Zooms about the viewport center, then adds the translation; GetVisibleRectInHostDip uses the
    /// inverse.
    /// </summary>
    private static double TransformAxis(double valueDip, double centerDip, double translateDip, double zoom)
    {
        return centerDip + translateDip + (valueDip - centerDip) * zoom;
    }
}
