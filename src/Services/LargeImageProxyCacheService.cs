using System;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Ember.Infrastructure;
using Ember.Models;
using ImageMagick;
using NetVips;
using static NetVips.Enums;

namespace Ember.Services;

public static class LargeImageProxyCacheService
{
    private const string ProxyExtension = ".tif";
    private const string BuildingSuffix = ".building";
    private static readonly string CacheRootDir = Path.Combine(AppPaths.CacheRoot, "proxycache");
    private static readonly TimeSpan MaxProxyAge = TimeSpan.FromDays(30);
    private const long MaxCacheSizeBytes = 40L * 1024 * 1024 * 1024;
    private static readonly object BuildSync = new();
    private static string? _buildingSourcePath;
    private static CancellationTokenSource? _buildCts;
    private static bool _maintenanceDone;

    /// <summary>Largest preview we write around the final build: small enough that the interim
    /// save is quick, large enough that fit-to-window and early zoom steps look right.</summary>
    private const int InterimPreviewMaxEdgePx = 2048;

    /// <summary>Share of the progress bar given to reading the source before the tiled-pyramid
    /// write phase, for builds that decompose the source to a raw plane first.</summary>
    private const double ReadPhaseShare = 0.5;

    /// <summary>Estimated peak bytes per pixel of VIPS' tiled-pyramid writer. The budget below
    /// keeps that peak inside available RAM.</summary>
    private const double PyramidWriteBytesPerPixel = 1.30;

    /// <summary>Share of RAM the build's transient work is allowed to claim.</summary>
    private const double PyramidWriteMemoryShare = 0.4;

    /// <summary>
    /// Files at or above this pixel count are transcoded into a tiled BigTIFF proxy in the cache
    /// so preview, zoom and edit work off one bounded, tiled working set instead of the (possibly
    /// 350+ megapixel, non-tiled) original. Below it the original streams fine on its own.
    /// </summary>
    public const long MinSourcePixels = 200_000_000;

    /// <summary>
    /// Whether this file is large enough to warrant the proxy cache at all.
    /// </summary>
    public static bool NeedsProxy(string filePath, ImageProbeInfo probe)
    {
        if (probe == null) return false;
        // The product is computed as long because int would overflow. 50000 × 50000 is 2.5
        // billion.
        if ((long)probe.NativeWidth * probe.NativeHeight < MinSourcePixels) return false;
        // No cheap streaming preview → always transcode.
        if (!probe.Capability.SupportsCheapPreview) return true;

        // Probe said streamable — only a tiled TIFF still needs the proxy.
        return TiffStructureReader.IsTiffExtension(Path.GetExtension(filePath))
            && TiffStructureReader.TryRead(filePath, out var info)
            && info.NeedsTiledProxy;
    }

    /// <summary>
    /// Raised when an interim preview is ready, before the full proxy finishes, so the viewer
    /// has something to show during a long build. Fires on the build thread.
    /// </summary>
    public static event Action<string, BitmapSource>? ProxyPreviewReady;

    public static string? TryGetFreshProxy(string filePath)
    {
        try
        {
            var source = new FileInfo(filePath);
            if (!source.Exists)
                return null;

            var proxyPath = GetProxyPath(source);
            if (!File.Exists(proxyPath))
                return null;

            try
            {
                // Last access time drives both age expiry and least-recently-used eviction. A
                // failure to update it only makes the proxy look older.
                File.SetLastAccessTimeUtc(proxyPath, DateTime.UtcNow);
            }
            catch
            {
            }

            return proxyPath;
        }
        catch
        {
            return null;
        }
    }

    public static event Action<string, string>? ProxyReady;
    public static event Action<string, string>? ProxyBuildFailed;

    /// <summary>
    /// Fraction (0..1) of the current transcode done, raised throughout a build so the viewer can
    /// drive a determinate overlay/progress bar instead of a static message while the inputs load.
    /// </summary>
    public static event Action<string, double>? ProxyBuildProgress;

    public static bool IsBuildRunning
    {
        get { lock (BuildSync) return _buildingSourcePath != null; }
    }

    public static bool IsProxyPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        try
        {
            // Only files sitting directly in the cache folder count as proxies. The comparison
            // ignores case.
            return string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(path)),
                CacheRootDir,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static long GetCacheSizeBytes()
    {
        try
        {
            if (!Directory.Exists(CacheRootDir))
                return 0;
            // An unreadable file counts as 0 bytes rather than aborting the total.
            return Directory.EnumerateFiles(CacheRootDir).Sum(path =>
            {
                try { return new FileInfo(path).Length; }
                catch { return 0L; }
            });
        }
        catch
        {
            return 0;
        }
    }

    public static void ClearCache()
    {
        try
        {
            if (!Directory.Exists(CacheRootDir))
                return;
            foreach (var file in Directory.EnumerateFiles(CacheRootDir))
                TryDelete(file);
        }
        catch
        {
        }
    }

    public static bool IsBuildRunningFor(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;
        lock (BuildSync)
            return _buildingSourcePath != null
                && string.Equals(_buildingSourcePath, filePath, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryStartBuild(string filePath)
    {
        CancellationToken token;
        lock (BuildSync)
        {
            // Only one build runs at a time. A second request returns false rather than queueing.
            if (_buildingSourcePath != null)
                return false;
            _buildingSourcePath = filePath;
            _buildCts = new CancellationTokenSource();
            token = _buildCts.Token;
        }

        _ = Task.Run(() => BuildCore(filePath, token));
        return true;
    }

    /// <summary>
    /// Requests cancellation of the in-flight build and waits (bounded) for its worker to unwind,
    /// so its intermediate temp files get released.
    /// </summary>
    public static void CancelActiveBuild(TimeSpan timeout)
    {
        CancellationTokenSource? cts;
        lock (BuildSync)
        {
            if (_buildingSourcePath == null)
                return;
            cts = _buildCts;
        }

        try
        {
            cts?.Cancel();
        }
        catch
        {
        }

        // Polls every 50 ms until the worker clears its state or the timeout passes. On timeout it
        // returns silently with the build still unwinding.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            lock (BuildSync)
            {
                if (_buildingSourcePath == null)
                    break;
            }

            Thread.Sleep(50);
        }
    }

    private static void BuildCore(string sourcePath, CancellationToken token)
    {
        try
        {
            RunMaintenanceOnce();

            token.ThrowIfCancellationRequested();
            var fileInfo = new FileInfo(sourcePath);
            if (!fileInfo.Exists) return;

            var proxyPath = GetProxyPath(fileInfo);
            // A proxy for the same path, size and mtime already exists, so it is reported as ready
            // without rebuilding.
            if (File.Exists(proxyPath))
            {
                ProxyReady?.Invoke(sourcePath, proxyPath);
                return;
            }

            Directory.CreateDirectory(CacheRootDir);
            // Eviction runs before the new proxy is written, so the budget check does not include
            // the file about to be built.
            EvictIfOverBudget();

            // Process id plus GUID keeps temp names unique across processes and concurrent builds.
            // Both temp names end in ".building", so startup maintenance sweeps either one if left
            // behind.
            var tempId = $".{Environment.ProcessId}-{Guid.NewGuid():N}";
            var rawTempPath = proxyPath + tempId + ".raw" + BuildingSuffix;
            var tempPath = proxyPath + tempId + BuildingSuffix;
            var succeeded = false;

            try
            {
                if (TiffStructureReader.IsTiffExtension(Path.GetExtension(sourcePath)))
                {
                    // TIFF decodes natively in libvips, so it needs no ImageMagick raw-plane
                    // decompose.
                    using var image = Image.Tiffload(sourcePath, unlimited: true, access: Access.Sequential);
                    using var displayReady = ToDisplayReadySrgb(image);
                    using var constrained = ConstrainToMemoryBudget(displayReady);
                    WriteTiledPyramid(constrained, tempPath, sourcePath, phaseStart: 0, token);
                }
                else
                {
                    // Everything else is decomposed to a raw RGB/RGBA plane first so VIPS works
                    // from a clean, uniform input.
                    if (!TryWriteRawPlane(sourcePath, rawTempPath, token, out var plane))
                        return;
                    token.ThrowIfCancellationRequested();

                    using var decoded = Image.Rawload(rawTempPath, plane.Width, plane.Height, plane.Bands,
                        access: Access.Sequential);
                    // Raw-loaded bands carry no interpretation. Tagging them sRGB gives the ICC
                    // transform a defined input space.
                    using var tagged = decoded.Copy(interpretation: Interpretation.Srgb);
                    using var displayReady = ApplyIccToSrgb(tagged, plane.IccProfile);
                    using var constrained = ConstrainToMemoryBudget(displayReady);
                    WriteTiledPyramid(constrained, tempPath, sourcePath,
                        phaseStart: ReadPhaseShare, token);
                }

                try
                {
                    // The finished file appears under its cache name only through this move.
                    // TryGetFreshProxy only tests for existence, so a partly written pyramid is
                    // never returned.
                    File.Move(tempPath, proxyPath);
                }
                catch (IOException) when (File.Exists(proxyPath))
                {
                    // Another build won the race; the cache entry is usable either way.
                }

                // This is set only after the move, so ProxyReady fires only when a proxy exists at
                // proxyPath.
                succeeded = true;
            }
            finally
            {
                // Reader handles are released before deleting, because a still-open handle would
                // make the scratch deletes fail and fall into retries.
                ReleaseScratchFileHandles();
                TryDelete(rawTempPath);
                TryDelete(tempPath);
            }

            if (succeeded)
                ProxyReady?.Invoke(sourcePath, proxyPath);
        }
        catch (Exception ex) when (ex is OperationCanceledException || token.IsCancellationRequested)
        {
            // Switched away mid-transcode (a cancelled save ends in a VIPS error); partial temp
            // files already cleaned up.
        }
        catch (Exception ex)
        {
            ProxyBuildFailed?.Invoke(sourcePath, ex.Message);
        }
        finally
        {
            // Clearing the build state here, on every exit path, is what lets the next
            // TryStartBuild succeed. CancelActiveBuild polls for this same change.
            lock (BuildSync)
            {
                _buildingSourcePath = null;
                _buildCts?.Dispose();
                _buildCts = null;
            }
        }
    }

    /// <summary>
    /// Downscales the image when its pyramid write would not fit the memory budget; otherwise
    /// returns a copy.
    /// </summary>
    private static NetVips.Image ConstrainToMemoryBudget(NetVips.Image image)
    {
        long available;
        double maxPixels;
        try
        {
            var info = GC.GetGCMemoryInfo();
            available = info.TotalAvailableMemoryBytes;
            // A zero or negative figure means available memory is unknown. In that case the image
            // passes through unscaled rather than being shrunk to nothing.
            if (available <= 0)
                return image.Copy();

            // Budget example: with 16 GiB available, 16 GiB × 0.4 / 1.3 gives about 5.29 billion
            // pixels. Anything larger than that is shrunk.
            maxPixels = available * PyramidWriteMemoryShare / PyramidWriteBytesPerPixel;
            var pixels = (long)image.Width * image.Height;
            if (pixels <= maxPixels || maxPixels <= 0)
                return image.Copy();

            // The scale is the square root of the pixel ratio because Resize applies it to both
            // edges. A source at twice the budget gets a scale of about 0.707 per edge, which
            // halves the pixel count.
            var scale = Math.Sqrt(maxPixels / pixels);
            // A scale outside (0, 1) would enlarge the image or be invalid, so the image is copied
            // unchanged instead.
            return scale >= 1.0 || scale <= 0
                ? image.Copy()
                : image.Resize(scale);
        }
        catch
        {
            return image.Copy();
        }
    }

    private static void WriteTiledPyramid(NetVips.Image image, string destinationPath, string sourcePath, double phaseStart,
        CancellationToken token)
    {
        var span = 1.0 - phaseStart;
        try
        {
            // Reported progress maps VIPS' 0..100 onto phaseStart..1. With phaseStart 0.5, VIPS at
            // 50 reports 0.75. TIFF builds start at 0 because they have no separate read phase.
            // The token stops the save itself once cancellation is requested.
            image.SetProgress(new Progress<int>(percent =>
                ProxyBuildProgress?.Invoke(sourcePath, phaseStart + span * Math.Clamp(percent, 0, 100) / 100.0)), token);
        }
        catch
        {
        }

        image.Tiffsave(destinationPath,
            compression: image.Bands == 4 ? ForeignTiffCompression.Deflate : ForeignTiffCompression.Jpeg,
            q: 90,
            pyramid: true,
            tile: true,
            tileWidth: 512,
            tileHeight: 512,
            bigtiff: true,
            subifd: true);

        // Always reports 1.0 at the end, even if the VIPS callback never reached 100.
        ProxyBuildProgress?.Invoke(sourcePath, 1.0);
    }

    /// <summary>
    /// Normalizes the image to the display-referred sRGB contract: embedded ICC profile → sRGB
    /// transform, otherwise a colourspace conversion to sRGB. The result is 8-bit, and an alpha
    /// channel is flattened away.
    /// </summary>
    private static NetVips.Image ToDisplayReadySrgb(NetVips.Image image)
    {
        NetVips.Image normalized;
        try
        {
            normalized = image.Contains("icc-profile-data")
                ? image.IccTransform("srgb", embedded: true)
                : image.Colourspace(Interpretation.Srgb);
        }
        catch
        {
            normalized = image.Colourspace(Interpretation.Srgb);
        }

        try
        {
            // Reduce 16-bit into the 8-bit display contract: the viewer default strips
            // to 8-bit ARGB32 before present anyway, and shipping 16-bit proxies only
            // doubled master size while forcing that conversion per decoded band.
            if (normalized.Format != BandFormat.Uchar)
            {
                // The `using` disposes the previous stage once the cast has produced its
                // replacement.
                using var source = normalized;
                normalized = source.Cast(BandFormat.Uchar);
            }

            if (normalized.Bands == 4)
            {
                // Straight-alpha RGBA: the UI pipeline wants scope ops on RGB, so a
                // source alpha channel must not ride through into the stored proxy.
                using var source = normalized;
                normalized = source.Flatten();
            }

            return normalized;
        }
        catch
        {
            // If casting or flattening fails, whichever stage was reached is returned, so the
            // result may still be 16-bit or have alpha.
            return normalized;
        }
    }

    /// <summary>
    /// Writes the decoded image as flat interleaved RGB or RGBA bytes. Streamable Photoshop
    /// composites are written section by section; everything else is decoded by ImageMagick and
    /// exported in row strips.
    /// </summary>
    private static bool TryWriteRawPlane(string sourcePath, string rawPath, CancellationToken token, out RawPlaneInfo plane)
    {
        plane = default;

        // Photoshop composites: stream the composite into the plane file so the whole
        // composite never has to be resident at once.
        if (PhotoshopFileReader.IsPhotoshopExtension(Path.GetExtension(sourcePath))
            && PhotoshopFileReader.TryReadCompositeInfo(sourcePath, out var compositeInfo)
            && compositeInfo is { CanStreamComposite: true })
        {
            // The streamed composite is written as 3 bytes per pixel.
            if (!HasRoomForPlane(sourcePath, (long)compositeInfo.Width * compositeInfo.Height * 3))
                return false;

            var progress = new Progress<double>(fraction =>
                ProxyBuildProgress?.Invoke(sourcePath, fraction * ReadPhaseShare));
            if (PhotoshopFileReader.TryStreamCompositeToRgbPlane(sourcePath, compositeInfo, rawPath,
                    out var interimPreview, InterimPreviewMaxEdgePx, progress, token))
            {
                // The preview is raised before the pyramid write starts, on this worker thread.
                if (interimPreview is not null)
                    ProxyPreviewReady?.Invoke(sourcePath, interimPreview);
                plane = new RawPlaneInfo(compositeInfo.Width, compositeInfo.Height, Bands: 3,
                    IccProfile: compositeInfo.IccProfile);
                return true;
            }

            // Streaming compose failed partway — drop the partial plane file and fall through
            // to the ImageMagick decompose.
            TryDelete(rawPath);
        }

        using var image = new MagickImage(sourcePath);
        // Orientation is applied before width and height are read, so the plane's dimensions match
        // the rotated image.
        image.AutoOrient();
        ImageLoadService.NormalizeMagickColorForProxy(image, sourcePath);

        var width = image.Width;
        var height = image.Height;
        var hasAlpha = image.HasAlpha;
        var bands = hasAlpha ? 4 : 3;
        if (!HasRoomForPlane(sourcePath, (long)width * height * bands))
            return false;

        var map = hasAlpha ? "RGBA" : "RGB";
        using var pixels = image.GetPixelsUnsafe();
        // Exporting in 48 MiB row strips keeps each byte[] bounded instead of allocating the
        // whole plane at once.
        var rowsPerStrip = (uint)Math.Clamp((48L * 1024 * 1024) / Math.Max(1, width * bands), 1, height);
        using (var output = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            for (uint y = 0; y < height; y += rowsPerStrip)
            {
                // The last strip may be shorter than rowsPerStrip so that it never reads past the
                // bottom row.
                var rows = Math.Min(rowsPerStrip, height - y);
                var strip = pixels.ToByteArray(0, (int)y, width, rows, map)
                    ?? throw new InvalidOperationException("Pixel export returned no data");
                output.Write(strip, 0, strip.Length);
            }
        }

        plane = new RawPlaneInfo((int)width, (int)height, bands, null);
        return true;
    }

    /// <summary>Refuses the decompose when the cache drive cannot hold 1.5x the RGB plane.</summary>
    private static bool HasRoomForPlane(string sourcePath, long rawBytes)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(CacheRootDir)!);
            // The check requires free space of 1.5× the plane. A 3 GB plane needs 4.5 GB free.
            if (drive.AvailableFreeSpace >= rawBytes + rawBytes / 2)
                return true;
        }
        catch
        {
            // If drive information cannot be read, the build goes ahead rather than being refused.
            return true;
        }

        ProxyBuildFailed?.Invoke(sourcePath, "Not enough free disk space");
        return false;
    }

    /// <summary>
    /// Embeds the source ICC profile and transforms the plane to sRGB; without a profile, or if
    /// the transform fails, returns an untouched copy.
    /// </summary>
    private static NetVips.Image ApplyIccToSrgb(NetVips.Image image, byte[]? iccProfile)
    {
        if (iccProfile is not { Length: > 0 })
            return image.Copy();

        try
        {
            // The profile is attached to a copy, and IccTransform reads it from there because
            // embedded is true.
            using var profiled = image.Mutate(mutable => mutable.Set(GValue.BlobType, "icc-profile-data", iccProfile));
            return profiled.IccTransform("srgb", embedded: true);
        }
        catch
        {
            return image.Copy();
        }
    }

    /// <param name="IccProfile">Embedded source ICC profile, if any.</param>
    private readonly record struct RawPlaneInfo(int Width, int Height, int Bands, byte[]? IccProfile);

    private static string GetProxyPath(FileInfo fileInfo)
    {
        // The cache is keyed by path + size + mtime: re-saving any file always yields a fresh
        // proxy, and reverting the file's mtime lets the older proxy resurface mid-list without
        // a rebuild.
        var key = $"{fileInfo.FullName.ToLowerInvariant()}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The first 16 bytes of the SHA-256 hash give a 32-character hex file name.
        return Path.Combine(CacheRootDir, Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant() + ProxyExtension);
    }

    /// <summary>
    /// Housekeeping for the proxy TIFFs, which otherwise accumulate. Run once at startup: clears
    /// interrupted builds, drops proxies not used for <see cref="MaxProxyAge"/>, and enforces the
    /// size budget, dropping least-recently-used proxies but never the one currently selected.
    /// </summary>
    public static void RunStartupMaintenance()
    {
        _ = Task.Run(RunMaintenanceOnce);
    }

    private static void RunMaintenanceOnce()
    {
        // The flag is set under the lock before any work is done. Startup and the first build
        // therefore cannot both run maintenance, and it is not retried after a failure.
        lock (BuildSync)
        {
            if (_maintenanceDone)
                return;
            _maintenanceDone = true;
        }

        try
        {
            if (!Directory.Exists(CacheRootDir))
                return;

            // Builds left over from an interrupted session are removed before age and size checks
            // run.
            foreach (var building in Directory.EnumerateFiles(CacheRootDir, "*" + BuildingSuffix))
                TryDelete(building);

            var cutoff = DateTime.UtcNow - MaxProxyAge;
            var proxies = new DirectoryInfo(CacheRootDir).GetFiles("*" + ProxyExtension);
            foreach (var proxy in proxies)
            {
                if (proxy.LastAccessTimeUtc < cutoff)
                    TryDelete(proxy.FullName);
            }

            EvictIfOverBudget();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the proxy cache under <see cref="MaxCacheSizeBytes"/>, sacrificing
    /// least-recently-used proxies first and never the one currently selected.
    /// </summary>
    private static void EvictIfOverBudget()
    {
        try
        {
            var folder = new DirectoryInfo(CacheRootDir);
            if (!folder.Exists)
                return;

            var proxies = folder.GetFiles("*" + ProxyExtension);
            var total = proxies.Sum(f => f.Length);
            if (total <= MaxCacheSizeBytes)
                return;

            var activeProxy = ImageLoadService.ActiveProxyPath;
            // Oldest access is evicted first. The proxy currently being viewed is skipped, even if
            // that leaves the cache over budget.
            foreach (var proxy in proxies.OrderBy(f => f.LastAccessTimeUtc))
            {
                if (total <= MaxCacheSizeBytes)
                    break;
                if (string.Equals(proxy.FullName, activeProxy, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var length = proxy.Length;
                    proxy.Delete();
                    // The total is reduced only after a successful delete, so a locked file does
                    // not count as freed.
                    total -= length;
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

    private static void ReleaseScratchFileHandles()
    {
        // Drop cached reader handles and finalize stray image objects so the scratch files
        // can be deleted.
        ImageLoadService.ReleaseCachedFileHandles();
        // The first collection queues finalizers, the wait runs them, and the second collection
        // reclaims what they freed. Handles are released again after the finalizers have run.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        ImageLoadService.ReleaseCachedFileHandles();
    }

    private static void TryDelete(string path)
    {
        // Retries up to 10 times at 200 ms intervals, roughly 2 s in all. After that it gives up
        // silently.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch when (attempt < 10)
            {
                // A locked file is retried briefly; leftovers are re-swept by maintenance on a
                // later startup anyway.
                Thread.Sleep(200);
                continue;
            }
            catch
            {
            }

            break;
        }
    }
}
