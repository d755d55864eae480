/*
 * Decodes images into frozen WPF bitmaps or vector drawings through several back ends: LibRaw for
 * camera RAW, SharpVectors or Magick.NET for SVG, Magick.NET for general formats, NetVips for the
 * composite inside ORA archives, and WIC through BitmapImage. Magick output is made ready for sRGB
 * display in one of three ways: PQ-encoded HEIF is tone-mapped, images with an embedded ICC
 * profile are transformed, and Ghostscript output is normalized. The HEIF helpers search raw byte
 * windows from the start and end of the file for ISOBMFF boxes, and use them to tell HDR PQ
 * content and 8-bit luma apart. Sensor-border helpers measure the noise between adjacent lines in
 * a packed 3-byte-per-pixel buffer and limit the trim by the RAW frame size stored in EXIF. Most
 * loaders record a color-pipeline debug entry, and many record the pre-resize size along with the
 * bitmap.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;
using MetadataExtractor.Formats.Iptc;
using NetVips;

namespace Ember.Services;

public static partial class ImageLoadService
{
    // --- Detect sensor border rows/columns from actual pixel data ---
    // Works on any resolution (thumbnail or full-res).
    // Returns (cropX, cropY, cropW, cropH) relative to current dimensions.
    // A border is a run of adjacent rows/columns with low inter-line noise (< 2 levels).
    // When an allowed crop (derived from EXIF DefaultCropSize) is given, borders larger
    //   than it are discarded.
    // Scans up to 15% of image (at least 300 px) from each edge.
    // Uses a row/column stride of the image dimension / 60.
    // Borders > 12% of image in either dimension are ignored (probable legit image content).
    private static (int x, int y, int w, int h) DetectSensorBorders(byte[] pixels, int width, int height, (int width, int height)? allowedCrop = null)
    {
        // Example: a 6000x4000 buffer samples every 66th row when measuring column noise and every
        // 100th column when measuring row noise; maxVertScan = min(5999, max(300, 900)) = 900 and
        // maxHorScan = min(3999, max(300, 600)) = 600.
        int rowStep = Math.Max(1, height / 60);
        int colStep = Math.Max(1, width / 60);   // column stride, same logic

        // Max distance from image edge to even START a scan.
        // Checks across the full allowed border range with no artificial caps.
        int maxVertScan = Math.Min(Math.Max(0, width - 1), Math.Max(300, width * 15 / 100));
        int maxHorScan = Math.Min(Math.Max(0, height - 1), Math.Max(300, height * 15 / 100));

        // --- Right edge ---
        int crRight = width;
        // Scanning moves outward from the interior toward the edge, and the first quiet run found
        // sets the border, so a quiet band nearer the centre wins over one at the very edge.
        for (int x = width - maxVertScan; x < width; x++)
        {
            if (InterColumnNoise(pixels, width, height, 3, x, rowStep) >= 2.0) continue;
            int bc = 0;
            // The window holds the candidate column plus up to five more (clipped at width), and
            // at least four of those six must be quiet; one flat column alone is not enough.
            for (int y = x; y < Math.Min(x + 4 + 2, width); y++)
                if (InterColumnNoise(pixels, width, height, 3, y, rowStep) < 2.0) bc++;
            // A column's noise compares it with its left neighbour, so crRight is the first column
            // that differs little from the one before it, and the kept width ends just before it.
            if (bc >= 4) { crRight = x; break; }
        }

        // --- Bottom edge ---
        int crBottom = height;
        for (int y = height - maxHorScan; y < height; y++)
        {
            if (InterRowNoise(pixels, width, height, 3, y, colStep) >= 2.0) continue;
            int br = 0;
            for (int x = y; x < Math.Min(y + 4 + 2, height); x++)
                if (InterRowNoise(pixels, width, height, 3, x, colStep) < 2.0) br++;
            if (br >= 4) { crBottom = y; break; }
        }

        // --- Left edge ---
        int crLeft = 0;
        // This mirrors the right-edge scan: it runs inward-to-outward from maxVertScan down to
        // column 1 and checks up to six columns going left, stopping at column 1.
        for (int x = maxVertScan; x >= 1; x--)
        {
            if (InterColumnNoise(pixels, width, height, 3, x, rowStep) >= 2.0) continue;
            int bc = 0;
            for (int y = x; y >= Math.Max(x - 4 - 1, 1); y--)
                if (InterColumnNoise(pixels, width, height, 3, y, rowStep) < 2.0) bc++;
            // Column x is quiet relative to column x-1, so the first kept column is x + 1; a run
            // found at x = 9 crops 10 columns.
            if (bc >= 4) { crLeft = x + 1; break; }
        }

        // --- Top edge ---
        int crTop = 0;
        for (int y = maxHorScan; y >= 1; y--)
        {
            if (InterRowNoise(pixels, width, height, 3, y, colStep) >= 2.0) continue;
            int br = 0;
            for (int x = y; x >= Math.Max(y - 4 - 1, 1); x--)
                if (InterRowNoise(pixels, width, height, 3, x, colStep) < 2.0) br++;
            if (br >= 4) { crTop = y + 1; break; }
        }

        // --- Composition noise filter ---
        // >12% from any edge = probable legit image content; ignore that edge
        int maxV = width * 12 / 100;
        // Example: with width 6000, maxV = 720, so a right border of 800 columns is dropped while
        // one of 700 is kept; each edge is judged on its own.
        int maxH = height * 12 / 100;
        if (width - crRight > maxV) crRight = width;
        if (crLeft > maxV) crLeft = 0;
        if (height - crBottom > maxH) crBottom = height;
        if (crTop > maxH) crTop = 0;

        // Enforce EXIF DefaultCropSize as authority when available
        if (allowedCrop.HasValue)
        {
            var (allowW, allowH) = allowedCrop.Value;
            // The allowed trim caps the combined left and right border; with allowW 24, borders of
            // 10 and 20 (total 30) reset both sides, not just one.
            if (crLeft + (width - crRight) > allowW) { crLeft = 0; crRight = width; }
            if (crTop + (height - crBottom) > allowH) { crTop = 0; crBottom = height; }
        }

        // The result is a rectangle in the buffer's own pixel space; with no borders found it is
        // (0, 0, width, height).
        return (crLeft, crTop, crRight - crLeft, crBottom - crTop);
    }

    /// <summary>
    /// Uses the intended RAW frame size (EXIF DefaultCropSize 0xC620, else the EXIF image size)
    /// to determine how many extra pixels the decoded image may be trimmed by.
    /// Returns (width, height) of the allowed trim, or null if the frame size is unknown or does not match.
    /// </summary>
    private static (int width, int height)? AllowedSensorBorderCrop(
        string filePath,
        int decodedWidth,
        int decodedHeight,
        int decodeDivisor)
    {
        // Without a readable frame size, no EXIF-based limit exists and null is returned.
        if (!TryReadIntendedRawFrameSize(filePath, out int frameWidth, out int frameHeight))
            return null;

        // Integer division scales the EXIF frame to the decoded size; 6000x4000 with divisor 2
        // gives 3000 and 2000.
        int expectedLongEdge = Math.Max(frameWidth, frameHeight) / decodeDivisor;
        int expectedShortEdge = Math.Min(frameWidth, frameHeight) / decodeDivisor;
        int actualLongEdge = Math.Max(decodedWidth, decodedHeight);
        int actualShortEdge = Math.Min(decodedWidth, decodedHeight);

        // The intended frame must explain the decoded dimensions before we allow
        // any trimming at all. This protects legitimate non-crop RAW variants
        // from being trimmed just because they happen to contain dark rows/columns.
        if (expectedLongEdge > actualLongEdge ||
            expectedShortEdge > actualShortEdge ||
            expectedLongEdge < actualLongEdge * 0.80 ||
            expectedShortEdge < actualShortEdge * 0.80)
        {
            return null;
        }

        // Example: expected 3000x2000 against a decoded 3024x2016 passes both checks (3000 ≥
        // 2419.2), leaving 24 and 16 extra pixels; a decoded 3000x2000 gives zero allowed trim.
        int extraLongEdge = actualLongEdge - expectedLongEdge;
        int extraShortEdge = actualShortEdge - expectedShortEdge;

        // Extras are worked out on long/short edges, so orientation does not matter; a portrait
        // decode of 2016x3024 gets (16, 24) back.
        return decodedWidth >= decodedHeight
            ? (extraLongEdge, extraShortEdge)
            : (extraShortEdge, extraLongEdge);
    }

    /// <summary>
    /// Reads a frame size from EXIF sub-IFD directories in two passes: DefaultCropSize in any
    /// directory takes precedence, and the EXIF pixel dimension tags are used only if no directory
    /// yields a positive crop size. A true result always comes with both outputs above zero.
    /// </summary>
    private static bool TryReadIntendedRawFrameSize(string filePath, out int width, out int height)
    {
        width = 0;
        height = 0;

        try
        {
            // Materialized once because it is walked twice, first for the DNG tag and then for the
            // fallback.
            var exifDirs = ReadMetadataDirectoriesForExif(filePath)
                .OfType<ExifSubIfdDirectory>()
                .ToList();
            foreach (var dir in exifDirs)
            {
                if (!dir.ContainsTag(TagDngDefaultCropSize))
                    continue;

                // The DNG specification allows SHORT, LONG or RATIONAL values here.
                var cropSize = dir.GetObject(TagDngDefaultCropSize) switch
                {
                    MetadataExtractor.Rational[] rationals => rationals.Select(r => r.ToDouble()).ToArray(),
                    ushort[] shorts => shorts.Select(v => (double)v).ToArray(),
                    uint[] longs => longs.Select(v => (double)v).ToArray(),
                    _ => null
                };
                // Unknown value types map to null, and single-value arrays are skipped, so such
                // directories fall through to the next one.
                if (cropSize is not { Length: >= 2 })
                    continue;

                // Casting truncates rational values, so 5999.7 becomes 5999; a zero or negative
                // result moves on to the next directory instead of returning.
                width = (int)cropSize[0];
                height = (int)cropSize[1];
                if (width > 0 && height > 0)
                    return true;
            }

            // Fallback pass, reached only when no directory gave a usable DefaultCropSize.
            foreach (var dir in exifDirs)
            {
                if (dir.TryGetInt32(0xA002, out int exifWidth) &&
                    dir.TryGetInt32(0xA003, out int exifHeight) &&
                    exifWidth > 0 &&
                    exifHeight > 0)
                {
                    width = exifWidth;
                    height = exifHeight;
                    return true;
                }
            }
        }
        catch
        {
            // Metadata may be absent or malformed. Fail open in the caller only.
        }

        // Reached when no tag matched or an exception was caught; the out values may still hold
        // partly read numbers, so callers should rely only on the return value.
        return false;
    }

    // --- Noise pattern: avg absolute diff between each pixel and its left neighbor ---
    private static double InterColumnNoise(byte[] pixels, int width, int height, int bpp, int col, int rowStep)
    {
        // Column 0 has no left neighbour and reports 0, which counts as quiet under the < 2.0
        // threshold used by the scans.
        if (col <= 0) return 0;
        double sum = 0;
        int count = 0;
        for (int r = 0; r < height; r += rowStep)
        {
            // Indexing assumes a tightly packed buffer, row stride width * bpp, with no padding.
            int i1 = (r * width + (col - 1)) * bpp;
            int i2 = (r * width + col) * bpp;
            for (int c = 0; c < bpp; c++)
                sum += Math.Abs(pixels[i1 + c] - pixels[i2 + c]);
            count++;
        }
        // Averages over sampled rows and channels, so the result is in 0..255 levels per channel;
        // for example, a constant difference of 3 on every channel yields 3.0.
        return count > 0 ? sum / (count * bpp) : 0;
    }

    private static double InterRowNoise(byte[] pixels, int width, int height, int bpp, int row, int colStep)
    {
        if (row <= 0) return 0;
        double sum = 0;
        int count = 0;
        for (int c = 0; c < width; c += colStep)
        {
            int i1 = ((row - 1) * width + c) * bpp;
            int i2 = (row * width + c) * bpp;
            for (int b = 0; b < bpp; b++)
                sum += Math.Abs(pixels[i1 + b] - pixels[i2 + b]);
            count++;
        }
        return count > 0 ? sum / (count * bpp) : 0;
    }
    /// <summary>
    /// Copies LibRaw's processed buffer into managed memory as a 96 DPI Bgr24 bitmap; it expects
    /// three 8-bit channels with no row padding.
    /// </summary>
    private static BitmapSource LibRawToBitmapSource(Sdcb.LibRaw.ProcessedImage image)
    {
        int w = image.Width, h = image.Height;
        int stride = w * 3;
        int bufSize = stride * h;
        byte[] pixels = new byte[bufSize];
        // The copy makes the bitmap independent of the native image, which callers dispose through
        // using.
        Marshal.Copy(image.DataPointer, pixels, 0, bufSize);
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, pixels, stride);
        bmp.Freeze();
        return bmp;
    }

    private static BitmapSource LoadFullResLibRaw(string filePath)
    {
        CaptureColorPipelineDebugInfo(CreateLibRawColorPipelineDebugInfo());
        // Orientation is read from metadata before decoding so it can be applied to the processed
        // frame afterwards.
        int exifOrientation = ReadDisplayOrientation(filePath);
        using var ctx = Sdcb.LibRaw.RawContext.OpenFile(filePath);
        ctx.Unpack();
        // Camera white balance is used and HalfSize is off, so demosaicing runs at full sensor
        // resolution.
        ctx.DcrawProcess(p => { p.UseCameraWb = true; p.HalfSize = false; });
        using var image = ctx.MakeDcrawMemoryImage();

        // LibRaw produces RGB order; swapping R and B makes the bytes match the Bgr24 layout used
        // for the WPF bitmap.
        image.SwapRGB();
        // 1 is passed as the divisor because this decode is full size, and only the bitmap from
        // the returned tuple is kept before orientation is applied.
        return EnsureQuarterTurnExifOrientation(LibRawToBitmapSourceCropped(image, filePath, 1).Item1, exifOrientation);
    }

    // --- SVG load ---
    public static (ImageSource Image, int NativeWidth, int NativeHeight) LoadSvgVector(string filePath)
    {
        // Cheap path: SVG is usually vector. Parse it into a WPF DrawingImage and
        // let WPF rasterize only what is needed for the currently visible window.
        // For normal SVGs this keeps zoom crisp without generating or holding a
        // giant raster render. Files with unsupported features fall back to a
        // Magick.NET raster render so we do not regress exotic SVG documents.
        ResetPendingLoadDiagnostics();
        try
        {
            // Text is turned into geometry and external references are ignored, so the drawing
            // depends only on the SVG file's own content.
            var settings = new SharpVectors.Renderers.Wpf.WpfDrawingSettings
            {
                IncludeRuntime = false,
                TextAsGeometry = true,
                ExternalResourcesAccessMode = SharpVectors.Dom.ExternalResourcesAccessModes.Ignore,
            };
            using var reader = new SharpVectors.Converters.FileSvgReader(settings);
            // The vector path is taken only when the reader returns a DrawingGroup and a positive
            // pixel size can be derived; anything else, including exceptions, goes to the raster
            // fallback.
            if (reader.Read(filePath) is System.Windows.Media.DrawingGroup drawing &&
                TryGetSvgVectorSize(drawing, out int vecW, out int vecH))
            {
                var vectorImage = new System.Windows.Media.DrawingImage(drawing);
                vectorImage.Freeze();
                CaptureColorPipelineDebugInfo(CreateSvgVectorColorPipelineDebugInfo());
                return (vectorImage, vecW, vecH);
            }
        }
        catch
        {
            // Fall through to legacy raster handling for unsupported SVG features.
        }

        // The raster fallback renders at the default 192 DPI and reports the rendered size as the
        // native size.
        var fallback = LoadSvgRaster(filePath);
        return (fallback.Source, fallback.OriginalWidth, fallback.OriginalHeight);
    }

    /// <summary>
    /// Derives integer pixel dimensions from the drawing bounds, rounding up so fractional edges
    /// are not clipped.
    /// </summary>
    private static bool TryGetSvgVectorSize(System.Windows.Media.DrawingGroup drawing, out int width, out int height)
    {
        width = 0;
        height = 0;

        var bounds = drawing.Bounds;
        if (bounds.IsEmpty ||
            double.IsNaN(bounds.Right) || double.IsInfinity(bounds.Right) ||
            double.IsNaN(bounds.Bottom) || double.IsInfinity(bounds.Bottom))
        {
            return false;
        }

        // Right and Bottom include the offset of the bounds; bounds at x=10 with width 100.2 give
        // svgWidth 111.
        int svgWidth = (int)Math.Ceiling(bounds.Right);
        int svgHeight = (int)Math.Ceiling(bounds.Bottom);

        // SharpVectors can report weird viewBox offsets on some SVGs. Prefer
        // width/height when last-edge bounds are zero or clearly invalid.
        if (svgWidth <= 0 || svgHeight <= 0)
        {
            // Used only when the far edge is at or below zero, for example content placed entirely
            // at negative coordinates.
            svgWidth = (int)Math.Ceiling(bounds.Width);
            svgHeight = (int)Math.Ceiling(bounds.Height);
        }

        if (svgWidth <= 0 || svgHeight <= 0)
            return false;

        width = svgWidth;
        height = svgHeight;
        return true;
    }

    /// <summary>
    /// Magick.NET raster path for SVG, rendered at the given DPI with a transparent background so
    /// uncovered areas keep alpha.
    /// </summary>
    private static (BitmapSource Source, int OriginalWidth, int OriginalHeight) LoadSvgRaster(string filePath, int density = 192)
    {
        // Raster renderer for SVGs that cannot be used as a DrawingImage.
        // Density controls render quality.
        var settings = new MagickReadSettings
        {
            Density = new Density(density, density),
            BackgroundColor = MagickColors.Transparent,
        };

        using MagickImage img = new(filePath, settings);
        // Width and height are read after AutoOrient, so the returned size is already
        // display-oriented.
        img.AutoOrient();
        int renderW = (int)img.Width;
        int renderH = (int)img.Height;

        using MemoryStream ms = new(img.ToByteArray(MagickFormat.Png32));
        // A PNG32 round trip keeps the alpha channel, and OnLoad decodes immediately so the
        // MemoryStream can be disposed once this method returns.
        BitmapImage bmp = new();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return (bmp, renderW, renderH);
    }
    private static (BitmapSource Source, int OriginalWidth, int OriginalHeight) LoadPreviewMagick(string filePath, int maxWidth, IProgress<double>? progress = null, int page = 0)
    {
        // Called before any MagickImage is constructed, so formats handled by Ghostscript have it
        // ready before reading starts.
        EnsureGhostscriptAvailable(Path.GetExtension(filePath).ToLowerInvariant());
        // A page above zero loads only that frame; page 0 uses the default constructor.
        using var img = page > 0 ? new MagickImage(filePath, CreateSingleFrameReadSettings(page)) : new MagickImage(filePath);
        progress?.Report(0.5);
        img.AutoOrient();
        MagickIccToSrgb(img, filePath);
        // Original dimensions are taken after orientation and color handling but before resizing,
        // so callers get the oriented full-size extent.
        int origW = (int)img.Width;
        int origH = (int)img.Height;
        ApplyPreviewResize(img, maxWidth);
        var source = MagickToBitmapSource(img);
        progress?.Report(1);
        return (source, origW, origH);
    }

    /// <summary>
    /// Same read, orient and color steps as the preview loader, without resizing or progress
    /// reporting.
    /// </summary>
    private static BitmapSource LoadFullResMagick(string filePath, int page = 0)
    {
        EnsureGhostscriptAvailable(Path.GetExtension(filePath).ToLowerInvariant());
        using var img = page > 0 ? new MagickImage(filePath, CreateSingleFrameReadSettings(page)) : new MagickImage(filePath);
        img.AutoOrient();
        MagickIccToSrgb(img, filePath);
        return MagickToBitmapSource(img);
    }

    /// <summary>
    /// Prepares an image for sRGB display: tone-maps HDR PQ HEIF, converts images with an
    /// embedded ICC profile to sRGB, and normalizes Ghostscript output.
    /// Otherwise leaves the image untouched.
    /// </summary>
    private static void MagickIccToSrgb(MagickImage image, string? filePath = null, string? sourceExtension = null)
    {
        try
        {
            // A file path takes priority over sourceExtension; the extension is lower-cased so set
            // lookups ignore case.
            string? extension = !string.IsNullOrWhiteSpace(filePath)
                ? Path.GetExtension(filePath).ToLowerInvariant()
                : sourceExtension?.ToLowerInvariant();

            // The PQ check reads the file itself, so it needs a path; an image built from bytes
            // with only sourceExtension skips tone mapping. This branch comes before the ICC check
            // and returns early, so a PQ HEIF is not also transformed through its profile.
            if (filePath is not null && extension is not null && HeifFormats.Contains(extension) && IsHeifHdrPq(filePath))
            {
                ApplyPqToSdrToneMapping(image);
                CaptureColorPipelineDebugInfo(CreateMagickColorPipelineDebugInfo(
                    manualSrgbConversion: false,
                    hasEmbeddedProfile: true,
                    usesHdrToneMapping: true,
                    notes: "HDR PQ HEIF detected from container metadata and tone-mapped to SDR before WPF presentation."));
                return;
            }

            // Single check: get profile, transform if present.
            // AutoOrient() already handles rotation; do not auto-correct brightness
            // or levels. Embedded color management belongs in the ICC transform.
            if (image.GetColorProfile() is not null)
            {
                // Only the pixels are converted to sRGB; when no profile is present, the image
                // keeps its stored colorspace unless it matches a Ghostscript extension.
                image.TransformColorSpace(ColorProfiles.SRGB);
                CaptureColorPipelineDebugInfo(CreateMagickColorPipelineDebugInfo(
                    manualSrgbConversion: true,
                    hasEmbeddedProfile: true,
                    usesHdrToneMapping: false));
            }
            else if (extension is not null && GhostscriptFormats.Contains(extension))
            {
                NormalizeGhostscriptColorSpaceForDisplay(image);
                CaptureColorPipelineDebugInfo(CreateMagickColorPipelineDebugInfo(
                    manualSrgbConversion: false,
                    hasEmbeddedProfile: false,
                    usesHdrToneMapping: false,
                    notes: "Ghostscript/PostScript raster output was normalized for display without an embedded ICC profile."));
            }
            else
            {
                CaptureColorPipelineDebugInfo(CreateMagickColorPipelineDebugInfo(
                    manualSrgbConversion: false,
                    hasEmbeddedProfile: false,
                    usesHdrToneMapping: false));
            }
        }
        catch
        {
            // ICC transform is best-effort — swallow errors silently.
        }
    }

    private static void NormalizeGhostscriptColorSpaceForDisplay(MagickImage image)
    {
        var colorSpace = image.ColorSpace;
        // RGB-like, transparent and undefined colorspaces are left unchanged; anything else, for
        // example CMYK, is set to sRGB.
        if (colorSpace is ColorSpace.sRGB or ColorSpace.RGB or ColorSpace.Transparent or ColorSpace.Undefined)
            return;

        // Ghostscript output can carry a non-RGB colorspace without a usable ICC
        // profile. Normalize it to sRGB so the pixel export for WPF matches the
        // EPS/PS/PDF preview colors.
        image.ColorSpace = ColorSpace.sRGB;
    }

    /// <summary>
    /// Converts a MagickImage to a frozen WPF BitmapSource.
    /// </summary>
    private static BitmapSource MagickToBitmapSource(MagickImage image)
    {
        int w = (int)image.Width, h = (int)image.Height;
        bool hasAlpha = image.HasAlpha;
        // The alpha channel decides both the WPF format and the Magick byte order, so buffer
        // layout and pixel format always agree.
        var pixelFormat = hasAlpha ? PixelFormats.Bgra32 : PixelFormats.Bgr24;
        var mapping = hasAlpha ? PixelMapping.BGRA : PixelMapping.BGR;
        int channels = hasAlpha ? 4 : 3;
        int stride = w * channels;

        using var pixels = image.GetPixelsUnsafe();
        // The stride is width * channels because ToByteArray gives one byte per channel with no
        // row padding.
        byte[] buffer = pixels.ToByteArray(mapping)
            ?? throw new InvalidOperationException("Failed to read Magick.NET pixel data.");

        // Frozen so the bitmap can move across threads to the UI.
        var bmp = BitmapSource.Create(w, h, 96, 96, pixelFormat, null, buffer, stride);
        bmp.Freeze();
        return bmp;
    }

    // --- ORA preview ---
    private static (BitmapSource, int origW, int origH) LoadPreviewOra(string filePath, int maxWidth,
                                                                        IProgress<double>? progress = null)
    {
        // Extract mergedimage.png from the ORA zip
        byte[] pngBytes = ExtractOraComposite(filePath);
        progress?.Report(0.3);

        // Load without thumbnail options — check dimensions first
        using var fullImg = Image.NewFromBuffer(pngBytes);
        // NetVips reads lazily, so the header is enough for the width and height without decoding
        // all pixels.
        int origW = fullImg.Width, origH = fullImg.Height;
        progress?.Report(0.5);

        // The longest edge is compared with maxWidth, so tall images are limited by height as
        // well.
        if (Math.Max(origW, origH) > maxWidth)
        {
            // Size.Down only ever shrinks; for example, 4000x3000 with maxWidth 2000 becomes
            // 2000x1500, and the original size is still returned.
            using var thImg = Image.ThumbnailBuffer(pngBytes,
                width: maxWidth, height: maxWidth,
                size: NetVips.Enums.Size.Down, noRotate: false);
            var source = VipsToBitmapSourceWithIcc(thImg);
            progress?.Report(1);
            return (source, origW, origH);
        }

        // Already small enough — use the full image directly
        {
            // The full image is converted unscaled, and both reported and actual sizes equal the
            // original.
            var source = VipsToBitmapSourceWithIcc(fullImg);
            progress?.Report(1);
            return (source, origW, origH);
        }
    }

    private static BitmapSource LoadFullResOra(string filePath)
    {
        byte[] png = ExtractOraComposite(filePath);
        using var img = Image.NewFromBuffer(png);
        return VipsToBitmapSourceWithIcc(img);
    }

    /// <summary>Extracts mergedimage.png composite from ORA zip archive.</summary>
    private static byte[] ExtractOraComposite(string filePath)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(filePath);
        // The entry name must match exactly; an archive without it throws rather than returning
        // empty data.
        var entry = zip.GetEntry("mergedimage.png")
            ?? throw new InvalidOperationException("ORA file missing mergedimage.png");
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        // The whole composite PNG is buffered in memory because the NetVips buffer APIs need a
        // byte array.
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Builds a 256-entry table mapping 8-bit PQ code values to linear light in cd/m² using the
    /// SMPTE ST 2084 inverse EOTF; code 0 maps to 0.
    /// </summary>
    private static double[] BuildPqToLinearLut()
    {
        var lut = new double[256];
        for (int i = 0; i < 256; i++)
        {
            double e = Math.Pow(i / 255d, 1d / PQ_m2);
            double q = Math.Max(e - PQ_c1, 0d);
            double d = PQ_c2 - PQ_c3 * e;
            // The 1e-10 floor keeps the denominator positive so the division never divides by zero
            // or turns negative.
            double l = Math.Max(d, 1e-10);
            lut[i] = 10000d * Math.Pow(q / l, 1d / PQ_m1);
        }

        return lut;
    }

    /// <summary>
    /// Looks in a byte window for the first colr box of type nclx and reports whether its transfer
    /// characteristics value is 16, the PQ code.
    /// </summary>
    private static bool IsHeifHdrPq(byte[] headerBytes, int length)
    {
        // The bound keeps start + 3 (i + 11) within length, so the 16-bit read never goes past the
        // valid data.
        for (int i = 0; i <= length - 12; i++)
        {
            if (headerBytes[i] != (byte)'c' ||
                headerBytes[i + 1] != (byte)'o' ||
                headerBytes[i + 2] != (byte)'l' ||
                headerBytes[i + 3] != (byte)'r' ||
                headerBytes[i + 4] != (byte)'n' ||
                headerBytes[i + 5] != (byte)'c' ||
                headerBytes[i + 6] != (byte)'l' ||
                headerBytes[i + 7] != (byte)'x')
            {
                continue;
            }

            int start = i + 8;
            // After the 8-byte "colrnclx" marker come two big-endian bytes of colour primaries and
            // then two of transfer characteristics.
            int transferCharacteristics = (headerBytes[start + 2] << 8) | headerBytes[start + 3];
            // Only the first colr/nclx match decides; later matches in the same window are not
            // checked.
            return transferCharacteristics == 16;
        }

        return false;
    }

    private static bool IsHeifHdrPq(string filePath)
    {
        // The file's first window is checked and then its last, so a colr box near either end is
        // found.
        foreach (var (header, length) in ReadHeifProbeWindows(filePath))
        {
            if (IsHeifHdrPq(header, length))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Yields at most two windows, the first 64 KiB and, for larger files, up to 64 KiB ending at
    /// end of file. Reading happens lazily when enumeration begins, and I/O errors are swallowed so
    /// that only what was read is yielded.
    /// </summary>
    private static IEnumerable<(byte[] Buffer, int Length)> ReadHeifProbeWindows(string filePath)
    {
        byte[]? header = null;
        int headerLength = 0;
        byte[]? tail = null;
        int tailLength = 0;

        try
        {
            using var stream = File.OpenRead(filePath);
            header = new byte[65536];
            headerLength = stream.Read(header, 0, 65536);

            if (stream.Length > 65536)
            {
                // The seek skips bytes already read into the header; for a 100,000-byte file it
                // seeks back 34,464 bytes, so the two windows do not overlap.
                stream.Seek(-Math.Min(65536, stream.Length - headerLength), SeekOrigin.End);
                tail = new byte[65536];
                tailLength = stream.Read(tail, 0, 65536);
            }
        }
        catch
        {
        }

        // The yields sit outside the try block because C# iterators cannot yield inside a try that
        // has a catch.
        if (header is not null && headerLength > 0)
            yield return (header, headerLength);

        if (tail is not null && tailLength > 0)
            yield return (tail, tailLength);
    }

    /// <summary>
    /// For in-memory data only the first 64 KiB are checked; the end of the buffer is not.
    /// </summary>
    private static bool IsHeifHdrPq(byte[] fileBytes) => IsHeifHdrPq(fileBytes, Math.Min(fileBytes.Length, 65536));

    /// <summary>
    /// Picks WIC for HEIF only if the file is 8-bit SDR and WIC can halve the native size and still
    /// reach the target. Any probing failure returns false so Magick.NET is used.
    /// </summary>
    private static bool PrefersWicHeifDecode(string filePath, string extension, int targetLongestEdgePx)
    {
        if (!HeifFormats.Contains(extension) || targetLongestEdgePx <= 0)
            return false;

        try
        {
            if (!IsHeifEligibleForWicDecode(filePath))
                return false;

            // The probe's result is ignored; a failed probe leaves dimensions at 0, which
            // AllowsHalvedHeifDecode rejects.
            TryProbeNativeSizeWic(filePath, out int nativeWidth, out int nativeHeight);
            return AllowsHalvedHeifDecode(Math.Max(nativeWidth, nativeHeight), targetLongestEdgePx);
        }
        catch
        {
            // If WIC probing fails, Magick.NET remains the conservative fallback.
        }

        return false;
    }

    private static bool IsHeifEligibleForWicDecode(string filePath)
    {
        bool foundLumaBitDepth = false;
        bool isEightBitLuma = false;

        // Every window must be free of PQ signalling, and a PQ hit in the tail window still
        // rejects the file.
        foreach (var (header, length) in ReadHeifProbeWindows(filePath))
        {
            if (IsHeifHdrPq(header, length))
                return false;

            // The first hvcC found decides the bit depth; a tail hvcC is used only when the header
            // has none.
            if (!foundLumaBitDepth && TryReadHeifLumaBitDepth(header, length, out int bitDepth))
            {
                foundLumaBitDepth = true;
                isEightBitLuma = bitDepth == 8;
            }
        }

        return foundLumaBitDepth && isEightBitLuma;
    }

    /// <summary>
    /// Byte-array version of the file-based check; eligibility looks only at the first 64 KiB of
    /// the buffer.
    /// </summary>
    private static bool PrefersWicHeifDecode(byte[] fileBytes, string extension, int targetLongestEdgePx)
    {
        if (!HeifFormats.Contains(extension) || targetLongestEdgePx <= 0)
            return false;

        try
        {
            if (!IsHeifEligibleForWicDecode(fileBytes, Math.Min(fileBytes.Length, 65536)))
                return false;

            TryProbeNativeSize(fileBytes, extension, out int nativeWidth, out int nativeHeight);
            return AllowsHalvedHeifDecode(Math.Max(nativeWidth, nativeHeight), targetLongestEdgePx);
        }
        catch
        {
            // If WIC probing fails, Magick.NET remains the conservative fallback.
        }

        return false;
    }

    private static bool IsHeifEligibleForWicDecode(byte[] header, int length)
    {
        // Unlike the file version, this looks at a single window and requires an hvcC box within
        // it.
        return !IsHeifHdrPq(header, length) &&
            TryReadHeifLumaBitDepth(header, length, out int bitDepth) &&
            bitDepth == 8;
    }

    /// <summary>
    /// True when the native longest edge is at least twice the target; native 4032 allows targets
    /// up to 2016 and rejects 2017. The long cast prevents overflow when doubling large targets.
    /// </summary>
    private static bool AllowsHalvedHeifDecode(int nativeLongestEdgePx, int targetLongestEdgePx) =>
        nativeLongestEdgePx > 0 && !((long)targetLongestEdgePx * 2 > nativeLongestEdgePx);

    /// <summary>
    /// Reads the luma bit depth from the HEVC decoder configuration: the low three bits of the 18th
    /// payload byte plus 8, so 0xF8 gives 8 and 0xFA gives 10. The loop bound keeps i + 21 within
    /// the window.
    /// </summary>
    private static bool TryReadHeifLumaBitDepth(byte[] header, int length, out int bitDepth)
    {
        bitDepth = 0;
        int end = Math.Min(length, header.Length);
        // ISOBMFF boxes are big-endian. The luma bit depth is read from the
        // first hvcC box found in the probe window.
        for (int i = 0; i < end - 22; i++)
        {
            if (header[i] != (byte)'h' ||
                header[i + 1] != (byte)'v' ||
                header[i + 2] != (byte)'c' ||
                header[i + 3] != (byte)'C')
            {
                continue;
            }

            bitDepth = (header[i + 4 + 17] & 0x07) + 8;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tone-maps PQ-coded 8-bit RGB in place: each channel goes to linear light through the lookup
    /// table, is mixed by a fixed 3x3 matrix, scaled and compressed with x/(1+x), then encoded as
    /// sRGB and written back. Alpha bytes are skipped.
    /// </summary>
    private static void ApplyPqToSdrToneMapping(MagickImage image)
    {
        int w = (int)image.Width;
        int h = (int)image.Height;
        bool hasAlpha = image.HasAlpha;
        int bands = hasAlpha ? 4 : 3;
        var mapping = hasAlpha ? PixelMapping.RGBA : PixelMapping.RGB;

        using var pixelsUnsafe = image.GetPixelsUnsafe();
        byte[] data = pixelsUnsafe.ToByteArray(mapping)
            ?? throw new InvalidOperationException("Failed to read Magick.NET pixel data.");

        int stride = w * bands;
        // The row count comes from the buffer length, so a short buffer limits processing rather
        // than overrunning it.
        int rows = stride > 0 ? data.Length / stride : 0;

        // Each iteration writes only the bytes of its own row, so parallel rows never touch the
        // same bytes.
        Parallel.For(0, rows, y =>
        {
            int rowEnd = (y + 1) * stride;
            for (int idx = y * stride; idx < rowEnd; idx += bands)
            {
                double rr = PqToLinearLut[data[idx]];
                double gg = PqToLinearLut[data[idx + 1]];
                double bb = PqToLinearLut[data[idx + 2]];

                // The matrix can produce negative values for saturated colors; these are clamped
                // to 0 in the next step.
                double r2020 = 1.6605d * rr + -0.5877d * gg + -0.0728d * bb;
                double g2020 = -0.1246d * rr + 1.1329d * gg + -0.0083d * bb;
                double b2020 = -0.0182d * rr + -0.1006d * gg + 1.1187d * bb;

                // Example: linear 203 scales to 1.0, compresses to 0.5, and ToSrgb turns it into
                // byte 188; results stay below 1, so the peak never clips.
                r2020 = Math.Max(r2020, 0d) / 203d;
                r2020 /= 1d + r2020;
                g2020 = Math.Max(g2020, 0d) / 203d;
                g2020 /= 1d + g2020;
                b2020 = Math.Max(b2020, 0d) / 203d;
                b2020 /= 1d + b2020;

                data[idx] = ToSrgb(r2020);
                data[idx + 1] = ToSrgb(g2020);
                data[idx + 2] = ToSrgb(b2020);
            }
        });

        // The buffer keeps the RGB or RGBA order it was read in, and is written back over the full
        // image area.
        using var writablePixels = image.GetPixels();
        writablePixels.SetArea(0, 0, (uint)w, (uint)h, data);
    }

    private static byte ToSrgb(double linear)
    {
        // Standard sRGB transfer: a linear segment below 0.0031308, a 1/2.4 power curve above it;
        // linear 0.002 encodes to byte 7.
        double encoded = linear <= 0.0031308d
            ? 12.92d * linear
            : 1.055d * Math.Pow(linear, 1d / 2.4d) - 0.055d;
        // Adding 0.5 rounds to nearest, and the clamp keeps out-of-range inputs within byte
        // limits.
        return (byte)Math.Clamp(encoded * 255d + 0.5d, 0d, 255d);
    }

    // --- WIC preview (fallback) ---
    private static (BitmapSource Bitmap, int origW, int origH) LoadPreviewWic(string filePath, int maxWidth,
                                                                        IProgress<double>? progress = null)
    {
        int origW = 0, origH = 0;
        int orientation = 1;
        try
        {
            // Peek decoder for native (unrotated) dimensions
            using var peekStream = File.OpenRead(filePath);
            // The peek decoder skips color profiles and caching to read frame size cheaply; any
            // failure leaves the size at 0.
            var peek = BitmapDecoder.Create(peekStream,
                BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            var frame = peek.Frames[0];
            origW = frame.PixelWidth;
            origH = frame.PixelHeight;
        }
        catch { }
        progress?.Report(0.3);

        {
            orientation = ReadDisplayOrientation(filePath);

            // Orientations 5 to 8 transpose the image, so width and height are swapped to give the
            // displayed size.
            if (orientation >= 5 && orientation <= 8)
                (origW, origH) = (origH, origW);

            var bmp = new BitmapImage();
            using var fs = File.OpenRead(filePath);
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // The hint gets the oriented size and orientation, and is set before StreamSource
            // within the BeginInit/EndInit block, where BitmapImage properties must be set.
            ApplyPreviewDecodeHint(bmp, origW, origH, maxWidth, orientation);
            bmp.StreamSource = fs;
            bmp.EndInit();
            bmp.Freeze();
            // If peeking failed, the decoded bitmap's own size is used, so zeros never reach the
            // caller.
            if (origW == 0) { origW = bmp.PixelWidth; origH = bmp.PixelHeight; }
            var wpfResult = ApplyExifOrientation(bmp, orientation);
            CaptureColorPipelineDebugInfo(CreateWicColorPipelineDebugInfo(filePath, null));
            progress?.Report(1);
            return (wpfResult, origW, origH);
        }
    }

    private static BitmapSource LoadFullResWic(string filePath)
    {
        // No decode hint is given, so WIC decodes at full resolution; OnLoad lets the file stream
        // close once this method returns.
        var bmp = new BitmapImage();
        using var fs = File.OpenRead(filePath);
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = fs;
        bmp.EndInit();
        bmp.Freeze();
        CaptureColorPipelineDebugInfo(CreateWicColorPipelineDebugInfo(filePath, null));
        // Orientation is read from the file's metadata again and applied to the decoded frame.
        return ApplyExifOrientation(bmp, filePath);
    }

    // --- EXIF auto-orient for WIC (flips to match EXIF for WIC renders) ---
    private static BitmapSource ApplyExifOrientation(BitmapSource bitmap, string filePath) =>
        ApplyExifOrientation(bitmap, ReadDisplayOrientation(filePath));

    /// <summary>
    /// Applies an already-normalized display rotation correction in WPF. Used
    /// internally by callers needing both the oriented bitmap and oriented dimensions.
    /// </summary>
    internal static (BitmapSource Bitmap, int Width, int Height) ApplyExifOrientationToBitmapAndDimensions(
        BitmapSource bitmap,
        int nativeWidth,
        int nativeHeight,
        int orientation)
    {
        // Dimensions are swapped for orientations 5 to 8 so they match the rotated bitmap.
        var orientedBitmap = ApplyExifOrientation(bitmap, orientation);

        if (orientation is >= 5 and <= 8)
            (nativeWidth, nativeHeight) = (nativeHeight, nativeWidth);

        // When the native size is unknown, the size of the oriented bitmap is used, which already
        // includes any rotation.
        if (nativeWidth <= 0 || nativeHeight <= 0)
        {
            nativeWidth = orientedBitmap.PixelWidth;
            nativeHeight = orientedBitmap.PixelHeight;
        }

        return (orientedBitmap, nativeWidth, nativeHeight);
    }
}
