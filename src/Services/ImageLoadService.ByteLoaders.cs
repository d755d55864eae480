/*
 * Decodes in-memory image bytes into frozen WPF bitmaps through three backends: WPF's WIC decoder
 * for common still images, NetVips for ORA/KRA composites and for animated GIF, WebP and AVIF
 * frame strips, and Magick.NET for other multi-frame collections. Preview loaders return the
 * decoded bitmap together with the source's pixel size and report progress from 0 to 1.
 * Full-resolution loaders return only the bitmap. Most loaders record colour-pipeline debug info
 * through CaptureColorPipelineDebugInfo. The nested TiledSourceLevels opens TIFF pyramid levels on
 * demand for a zoom scale and owns every image it opens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Ember.Infrastructure;
using Ember.Models;
using ImageMagick;
using NetVips;

namespace Ember.Services;

public static partial class ImageLoadService
{
    private static readonly string ByteDecodeTempRoot = Path.Combine(AppPaths.CacheRoot, "bytedecode");
    private static readonly string MagickTempRoot = Path.Combine(AppPaths.CacheRoot, "magicktmp");
    private static readonly object GhostscriptSync = new();
    /// <summary>
    /// AsyncLocal values flow with the async context, so concurrent loads running on different
    /// flows each see their own pending info rather than one shared slot.
    /// </summary>
    private static readonly AsyncLocal<ColorPipelineDebugInfo?> PendingColorPipelineDebugInfo = new();
    private static readonly AsyncLocal<RawRenderInfo?> PendingRawRenderInfo = new();
    /// <summary>
    /// Keys match case-insensitively; the concurrent dictionary lets overrides be read and written
    /// from several threads without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RawDecodeMode> RawDecodeOverrides = new(StringComparer.OrdinalIgnoreCase);
    public static RawDecodeMode RawDecodeMode { get; set; } = RawDecodeMode.EmbeddedPreview;
    /// <summary>
    /// Includes .gif, which TiledVipsFormats leaves out, so GIF can be decoded by NetVips but is
    /// not in the tiled set.
    /// </summary>
    private static readonly HashSet<string> VipsFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".avif", ".png", ".tiff", ".tif", ".webp", ".gif"
    };

    /// <summary>VIPS formats that support tile-based sub-region loading.</summary>
    private static readonly HashSet<string> TiledVipsFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".avif", ".png", ".tiff", ".tif", ".webp"
    };

    /// <summary>
    /// .eps and .ps appear here and also in GhostscriptFormats, so those extensions match both
    /// sets.
    /// </summary>
    private static readonly HashSet<string> MagickFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jp2", ".j2k", ".jpc", ".jxl", ".exr", ".dpx", ".cin", ".psd", ".psb", ".tga", ".dds", ".hdr",
        ".dcm", ".dcx", ".mng", ".pcd", ".pfm", ".ras", ".rla", ".rle", ".sgi", ".qoi", ".pcx",
        ".pbm", ".pgm", ".ppm", ".pnm", ".wbmp", ".wpg", ".xbm", ".xpm", ".mac", ".dib",
        ".xcf", ".emf", ".cur", ".wmf", ".pam", ".eps", ".ps"
    };

    private static readonly HashSet<string> HeifFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif", ".hif"
    };

    private static readonly HashSet<string> SvgFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".svg", ".svgz"
    };

    /// <summary>
    /// Only JPEG and TIFF containers are listed here.
    /// </summary>
    private static readonly HashSet<string> WicExifFriendlyFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jfif", ".tif", ".tiff"
    };

    private static readonly HashSet<string> RawFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".dng", ".raf", ".orf", ".rw2",
        ".pef", ".x3f", ".rwl", ".3fr", ".fff", ".iiq", ".mos", ".mef", ".mfw", ".ptx",
        ".gpr", ".srw", ".sr2", ".srf", ".kdc", ".dcr", ".k25", ".raw", ".mrw", ".erf"
    };

    /// <summary>
    /// Subset of RawFormats; both Nikon extensions also appear there.
    /// </summary>
    private static readonly HashSet<string> NikonRawFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".nef", ".nrw"
    };

    private static readonly HashSet<string> GhostscriptFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".eps", ".ps"
    };

    // EXIF/TIFF tag pairs carrying an embedded camera preview JPEG: (offset tag, length tag).
    private static readonly (int offsetTag, int lengthTag)[] EmbeddedTiffPreviewTagPairs =
    {
        (513, 514), // preview offset/length
        (273, 279)  // thumbnail strip offset/length
    };

    /// <summary>
    /// Filled once during static initialization, so every lookup reuses the same array.
    /// </summary>
    private static readonly double[] PqToLinearLut = BuildPqToLinearLut();

    /// <summary>
    /// Reads the size and EXIF orientation first, then decodes with a size hint. The returned size
    /// is the oriented original. Example: a 4000x3000 JPEG with orientation 6 returns 3000x4000
    /// whatever maxWidth is.
    /// </summary>
    private static (BitmapSource Bitmap, int OriginalWidth, int OriginalHeight) LoadPreviewWicFromBytes(
        byte[] fileBytes, int maxWidth,
        IProgress<double>? progress = null,
        string? extension = null)
    {
        // With no extension the orientation stays 1 and no EXIF read happens.
        var orientation = string.IsNullOrWhiteSpace(extension)
            ? 1 : ReadExifOrientation(fileBytes, extension);

        int originalW, originalH;
        try
        {
            using var memStream = new MemoryStream(fileBytes);
            // This decoder only supplies the first frame's pixel size; the colour profile is
            // ignored because no pixels are kept from it.
            var headerDecoder = BitmapDecoder.Create(memStream,
                BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            originalW = headerDecoder.Frames[0].PixelWidth;
            originalH = headerDecoder.Frames[0].PixelHeight;
            // EXIF orientations 5 to 8 involve a quarter turn, so width and height trade places.
            if (orientation >= 5 && orientation <= 8)
                (originalW, originalH) = (originalH, originalW);
        }
        catch
        {
            // A header failure leaves both sizes at zero; the check after orientation then fills
            // them in.
            originalW = 0;
            originalH = 0;
        }

        progress?.Report(0.3);

        var bitmap = new BitmapImage();
        using (var memStream = new MemoryStream(fileBytes))
        {
            bitmap.BeginInit();
            // OnLoad makes EndInit decode everything while the stream is still open, so disposing
            // the stream afterwards is fine, and Freeze lets the bitmap cross threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Must run between BeginInit and EndInit. It gets the oriented size, which may be 0x0
            // if the header read failed.
            ApplyPreviewDecodeHint(bitmap, originalW, originalH, maxWidth, orientation);
            bitmap.StreamSource = memStream;
            bitmap.EndInit();
            bitmap.Freeze();
        }

        var transformed = ApplyExifOrientation(bitmap, orientation);
        // Fallback size comes from the decoded, oriented bitmap, which may already be reduced by
        // the decode hint, so it is then the decoded size rather than the file's.
        if (originalW == 0)
        {
            originalW = transformed.PixelWidth;
            originalH = transformed.PixelHeight;
        }

        // No file path exists on this byte-based path, so null is passed.
        CaptureColorPipelineDebugInfo(CreateWicColorPipelineDebugInfo(filePath: null, fileBytes));
        progress?.Report(1.0);
        return (transformed, originalW, originalH);
    }

    /// <summary>
    /// Decodes at full size with no decode hint. Debug info is captured before orientation is
    /// applied, and orientation is applied only when an extension is given.
    /// </summary>
    private static BitmapSource LoadFullResWicFromBytes(byte[] fileBytes, string? extension = null)
    {
        var bitmap = new BitmapImage();
        using (var memStream = new MemoryStream(fileBytes))
        {
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memStream;
            bitmap.EndInit();
            bitmap.Freeze();
        }

        CaptureColorPipelineDebugInfo(CreateWicColorPipelineDebugInfo(filePath: null, fileBytes));
        return string.IsNullOrWhiteSpace(extension)
            ? bitmap
            : ApplyExifOrientation(bitmap, ReadExifOrientation(fileBytes, extension));
    }

    // --- VIPS loaders ---

    private static (BitmapSource image, int originalW, int originalH) LoadPreviewOraFromBytes(
        byte[] fileBytes, string ext, int maxWidth, IProgress<double>? progress = null)
    {
        var compositeBytes = ExtractOraCompositeFromBytes(fileBytes, ext);

        progress?.Report(0.3);

        // Opened only to read the composite's size; it is used for output only when no downscale
        // is needed.
        using var image = Image.NewFromBuffer(compositeBytes);
        var originalW = image.Width;
        var originalH = image.Height;

        progress?.Report(0.5);

        // The longer side decides. Example: a 6000x4000 composite with maxWidth 2000 becomes a
        // 2000x1333 thumbnail, while 6000x4000 is still returned as the original size.
        if (Math.Max(originalW, originalH) > maxWidth)
        {
            // Both width and height are bounded by maxWidth, and Size.Down means the thumbnail can
            // shrink but never grow.
            using var thumb = Image.ThumbnailBuffer(compositeBytes, maxWidth, height: maxWidth, size: Enums.Size.Down, noRotate: false);
            var previewSource = VipsToBitmapSourceWithIcc(thumb);
            progress?.Report(1.0);
            return (previewSource, originalW, originalH);
        }

        var source = VipsToBitmapSourceWithIcc(image);
        progress?.Report(1.0);
        return (source, originalW, originalH);
    }

    private static BitmapSource LoadFullResOraFromBytes(byte[] fileBytes, string ext)
    {
        // No size limit applies here; the whole composite is decoded.
        var compositeBytes = ExtractOraCompositeFromBytes(fileBytes, ext);
        using var image = Image.NewFromBuffer(compositeBytes);
        return VipsToBitmapSourceWithIcc(image);
    }

    /// <summary>Extracts the merged/composite PNG from an ORA or KRA ZIP archive.</summary>
    private static byte[] ExtractOraCompositeFromBytes(byte[] fileBytes, string ext)
    {
        using var ms = new MemoryStream(fileBytes);
        using var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read);

        // ORA: "mergedimage.png", KRA: "preview.png"
        var entry = zip.GetEntry("mergedimage.png")
                    ?? (ext == ".kra" ? zip.GetEntry("preview.png") : null)
                    ?? throw new InvalidOperationException("Archive missing merged image");

        using var entryStream = entry.Open();
        using var entryMs = new MemoryStream();
        // The entry is copied into its own array because the archive and its stream are disposed
        // when the method returns.
        entryStream.CopyTo(entryMs);
        return entryMs.ToArray();
    }

    // --- Animated image loaders ---

    private static AnimatedImageData? LoadAnimatedVipsFromBytes(byte[] fileBytes, string ext, int maxWidth)
    {
        try
        {
            Image image;
            // n: -1 loads every page stacked vertically into one tall strip. Any extension other
            // than these three exact lowercase strings returns null.
            if (ext == ".gif")
                image = Image.GifloadBuffer(fileBytes, n: -1, memory: true);
            else if (ext == ".webp")
                image = Image.WebploadBuffer(fileBytes, n: -1, memory: true);
            else if (ext == ".avif")
                image = Image.HeifloadBuffer(fileBytes, n: -1, memory: true);
            else
                return null;

            using (image)
            {
                bool hasPages = image.Contains("n-pages");
                int nPages = hasPages ? (int)image.Get("n-pages") : 0;
                // Single-page images return null, the same result as a decode failure.
                if (!hasPages || nPages <= 1)
                    return null;

                if (!image.Contains("page-height"))
                    return null;
                int pageHeight = (int)image.Get("page-height");

                int[] delays;
                if (image.Contains("delay"))
                {
                    // A missing, non-array or empty delay list becomes zeros, and every
                    // non-positive delay becomes 100 ms.
                    delays = image.Get("delay") as int[] ?? new int[nPages];
                    if (delays.Length == 0)
                        delays = new int[nPages];
                    for (int i = 0; i < delays.Length; i++)
                        if (delays[i] <= 0)
                            delays[i] = 100;
                }
                else
                {
                    delays = new int[nPages];
                    Array.Fill(delays, 100);
                }

                // Short delay lists are padded with 100 ms; longer ones are kept as they are.
                // Example: 5 pages with delays [40, 0] gives [40, 100, 100, 100, 100].
                if (delays.Length < nPages)
                {
                    var padded = new int[nPages];
                    Array.Copy(delays, padded, delays.Length);
                    Array.Fill(padded, 100, delays.Length, nPages - delays.Length);
                    delays = padded;
                }

                // Stays 0 when the file has no loop field.
                int loopCount = 0;
                if (image.Contains("loop"))
                    loopCount = (int)image.Get("loop");

                // Strips with more than 1000 pages return null.
                if (nPages > 1000) return null;

                var useImage = image;
                bool hasEmbeddedIcc = image.Contains("icc-profile-data");
                bool usedAnimatedIccTransform = false;
                // Converts the whole strip to sRGB once. If that fails, the untransformed strip is
                // used and the debug info records why.
                if (hasEmbeddedIcc)
                {
                    try
                    {
                        useImage = image.IccTransform("srgb");
                        usedAnimatedIccTransform = true;
                    }
                    catch
                    {
                        useImage = image;
                    }
                }

                CaptureColorPipelineDebugInfo(CreateVipsColorPipelineDebugInfo(
                    hasEmbeddedIcc,
                    usedAnimatedIccTransform,
                    usedAnimatedIccTransform ? null : hasEmbeddedIcc ? "Animated NetVips frame strip had embedded ICC data, but the transform to sRGB failed." : null));

                int frameStripWidth = useImage.Width;
                int frameH = pageHeight;
                // Scale uses the strip width and one frame's height, not the full strip height.
                // Example: an 800-wide strip with 600-pixel pages and maxWidth 400 gives scale 0.5
                // and 400x300 frames.
                if (Math.Max(frameStripWidth, frameH) > maxWidth)
                {
                    double scale = (double)maxWidth / Math.Max(frameStripWidth, frameH);
                    var transformed = useImage;
                    useImage = useImage.Resize(scale);
                    // The colour-converted strip is replaced here, so it is released now.
                    if (!ReferenceEquals(transformed, image))
                        transformed.Dispose();
                    frameStripWidth = useImage.Width;
                    frameH = (int)Math.Round(pageHeight * scale);
                }

                // Frame rows come from the strip's actual height after any resize, split across
                // nPages.
                var frameBounds = ComputeAnimatedFrameBounds(useImage.Height, nPages);
                var frames = new BitmapSource[nPages];
                for (int i = 0; i < nPages; i++)
                {
                    using var strip = useImage.Crop(0, frameBounds[i].Top, frameStripWidth, frameBounds[i].Height);
                    // Plain conversion without ICC handling, since any sRGB transform was already
                    // applied to the whole strip.
                    frames[i] = VipsToBitmapSource(strip);
                }

                // Only derived images are disposed here; the original is released by the enclosing
                // using block.
                if (!ReferenceEquals(useImage, image))
                    useImage.Dispose();

                return new AnimatedImageData
                {
                    Frames = frames,
                    DelaysMs = delays,
                    LoopCount = loopCount,
                    FrameWidth = frameStripWidth,
                    FrameHeight = frameH
                };
            }
        }
        catch
        {
            // Any decode or conversion error returns null rather than throwing.
            return null;
        }
    }

    private static AnimatedImageData? LoadAnimatedMagickFromBytes(byte[] fileBytes, int maxWidth,
        MagickFormat format = MagickFormat.Unknown)
    {
        try
        {
            // A format hint is passed only when one is given; otherwise Magick detects the format
            // from the bytes.
            MagickReadSettings? settings = format != MagickFormat.Unknown
                ? new MagickReadSettings { Format = format }
                : null;
            using var col = settings != null
                ? new MagickImageCollection(fileBytes, settings)
                : new MagickImageCollection(fileBytes);
            // Single-frame input returns null, the same as failure.
            if (col.Count <= 1) return null;

            // Coalesce turns each frame into a full composited image, so the frames can be shown
            // one after another without applying disposal rules.
            col.Coalesce();
            var frames = new BitmapSource[col.Count];
            var delays = new int[col.Count];

            for (int i = 0; i < col.Count; i++)
            {
                var magickImage = (MagickImage)col[i];
                // Each frame is resized and converted to sRGB in place before conversion, so
                // frames can differ in size only if the source frames do.
                ApplyPreviewResize(magickImage, maxWidth);
                MagickIccToSrgb(magickImage);
                frames[i] = MagickToBitmapSource(magickImage);
                delays[i] = ConvertMagickAnimationDelayToMilliseconds(magickImage.AnimationDelay, magickImage.AnimationTicksPerSecond);
            }

            return new AnimatedImageData
            {
                Frames = frames,
                DelaysMs = delays,
                LoopCount = (int)col[0].AnimationIterations,
                FrameWidth = frames[0].PixelWidth,
                FrameHeight = frames[0].PixelHeight
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts Magick delay ticks to milliseconds. Example: a delay of 7 at 100 ticks per second
    /// gives 70 ms, and a delay of 1 at 10000 ticks per second rounds to 0 and is raised to the
    /// minimum of 1 ms.
    /// </summary>
    private static int ConvertMagickAnimationDelayToMilliseconds(long animationDelay, long ticksPerSecond)
    {
        if (animationDelay <= 0)
            return 100;

        // A non-positive tick rate is treated as 100 ticks per second.
        var safeTicksPerSecond = ticksPerSecond > 0 ? ticksPerSecond : 100d;
        var milliseconds = animationDelay * 1000d / safeTicksPerSecond;
        return double.IsFinite(milliseconds) && milliseconds > 0d
            ? Math.Max(1, (int)Math.Round(milliseconds, MidpointRounding.AwayFromZero))
            : 100;
    }

    /// <summary>
    /// Holds a source image and its lazily opened pyramid sub-IFD levels. Lets one
    /// tiled-decode fetch read from the right pyramid level for its zoom instead of
    /// re-reading the baseline IFD. Owns every image it returns; dispose with it.
    /// </summary>
    private sealed class TiledSourceLevels : IDisposable
    {
        private readonly string _filePath;
        private readonly int _page;
        private readonly Image _full;
        private readonly int _subifdCount;
        /// <summary>
        /// Keyed by level number. A null value caches a failed or rejected level so that it is not
        /// opened again.
        /// </summary>
        private readonly Dictionary<int, (Image im, double sx, double sy)?> _levels = new();

        public TiledSourceLevels(string filePath, string extension, int page)
        {
            _filePath = filePath;
            _page = page;
            _full = LoadTiledSourceImage(filePath, extension, page);
            // Only exact lowercase .tif or .tiff reads a subifd count; any other extension gets 0,
            // so GetLevelFor then always returns the baseline image.
            _subifdCount = (extension == ".tif" || extension == ".tiff") ? ReadSubifdCount(_full) : 0;
        }

        /// <summary>
        /// Coarsest pyramid level whose scale is not below the needed scale (pyramid levels,
        /// attempted coarsest-first, falling back to full resolution), along with the crop's
        /// (x, y) offset scale into that level's coordinates.
        /// </summary>
        public (Image image, double scaleX, double scaleY) GetLevelFor(double neededScale)
        {
            // Level k has nominal scale 1/2^k. Example: with 3 subifds and neededScale 0.3, level
            // 1 (0.5) qualifies and level 2 (0.25) does not, so the target is 1.
            int target = 0; // 0 = baseline, K = subifd K
            for (int k = 1; k <= _subifdCount; k++)
            {
                if (1.0 / (1 << k) < neededScale) break;
                target = k;
            }

            // If the target level fails to open or is rejected, finer levels are tried, down to
            // the baseline.
            for (int k = target; k >= 1; k--)
            {
                var opened = OpenLevel(k);
                if (opened.HasValue) return opened.Value;
            }
            return (_full, 1.0, 1.0);
        }

        private (Image im, double sx, double sy)? OpenLevel(int level)
        {
            if (_levels.TryGetValue(level, out var cached)) return cached;

            (Image im, double sx, double sy)? opened = null;
            try
            {
                // Level 1 maps to subifd 0. revalidate: true makes libvips reopen the file rather
                // than reuse a cached image.
                var reduced = Image.Tiffload(_filePath, _page, subifd: level - 1, access: Enums.Access.Random, revalidate: true);
                // Sanity check: a genuine subifd sits roughly at its nominal pyramid
                // scale; if it's notably off, fall back.
                int expectedW = _full.Width >> level, expectedH = _full.Height >> level;
                // A level is accepted within 2 pixels of the expected size and only with the same
                // band count. Example: a 10000-wide baseline at level 2 expects 2500, so 2499
                // passes. The returned scales are the measured ratios, not the nominal 1/2^k.
                if (Math.Abs(reduced.Width - expectedW) <= 2
                    && Math.Abs(reduced.Height - expectedH) <= 2
                    && reduced.Bands == _full.Bands)
                    opened = (reduced, (double)reduced.Width / _full.Width, (double)reduced.Height / _full.Height);
                else
                    reduced.Dispose();
            }
            catch
            {
                opened = null;
            }

            // Success and failure are cached alike, so each level is opened at most once.
            _levels[level] = opened;
            return opened;
        }

        /// <summary>Read the subifd count from a TIFF image, if present.</summary>
        private static int ReadSubifdCount(Image image)
        {
            try
            {
                // A type of 0 means the field is absent, which gives 0 subifds; any read error
                // also gives 0.
                return image.GetTypeOf("n-subifds") != 0 ? (int)image.Get("n-subifds") : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Disposes every cached level and then the baseline, so any image returned by GetLevelFor
        /// is invalid after this call.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _levels.Values)
                entry?.im.Dispose();
            _levels.Clear();
            _full.Dispose();
        }
    }

    private enum BitmapContainerKind
    {
        /// <summary>
        /// Unknown is 0, the value an unset field of this type takes.
        /// </summary>
        Unknown = 0,
        Jpeg = 1,
        Png = 2,
        Gif = 3,
        Bmp = 4,
        Tiff = 5,
        Icon = 6
    }

    private sealed record ProxySourceMapping(string OriginalPath, string ProxyPath);

    private readonly record struct GhostscriptInstallation(string BinDirectory, string FontDirectory);
}
