/*
 * Chooses a decoder for an image by its lowercase extension and its source, a file path or
 * in-memory bytes, and tries libvips, WIC, ImageMagick, LibRaw or the Shell preview in a fixed
 * fallback order for each format. Each public entry point first resets pending load diagnostics,
 * so diagnostics from an earlier load don't mix with the new one. The paged overloads handle TIFF,
 * PDF and DCX themselves and hand every other format to the non-paged overloads. For RAW files the
 * display orientation is read before decoding and applied to whichever bitmap wins. Byte overloads
 * serve archive entries, and some of them decode through a temporary file.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ImageMagick;
using NetVips;
using Sdcb.LibRaw;
using Windows.Storage;

namespace Ember.Services;

/// <summary>
/// Loads display previews and full-resolution bitmaps for the supported image formats.
/// </summary>
public static partial class ImageLoadService
{
    /// <summary>
    /// Opens a libvips source image for the given extension with EXIF orientation applied.
    /// </summary>
    private static NetVips.Image LoadTiledSourceImage(string filePath, string extension, int page)
    {
        // Matching is case-sensitive, so an uppercase ".JPG" goes to the default branch rather
        // than the JPEG loader.
        switch (extension)
        {
            case ".jpg" or ".jpeg" or ".jfif":
                // The JPEG and TIFF loaders rotate during the load itself. Random access lets
                // later region reads jump around the image, and revalidate makes libvips re-read
                // the file instead of reusing a cached result for the same path.
                return NetVips.Image.Jpegload(filePath, autorotate: true, access: NetVips.Enums.Access.Random, revalidate: true);
            case ".tif" or ".tiff":
                // page selects the TIFF directory to load. Every other branch ignores page.
                return NetVips.Image.Tiffload(filePath, page: page, autorotate: true, access: NetVips.Enums.Access.Random, revalidate: true);
            case ".png":
            {
                // These loaders are called without autorotate, so Autorot makes a new rotated
                // image. The loaded image is disposed when the block ends, and the caller owns and
                // must dispose the returned image.
                using var image = NetVips.Image.Pngload(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
                return image.Autorot();
            }
            case ".webp":
            {
                using var image = NetVips.Image.Webpload(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
                return image.Autorot();
            }
            case ".avif":
            {
                using var image = NetVips.Image.Heifload(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
                return image.Autorot();
            }
            default:
                // NewFromFile picks the loader from the file contents, so formats not listed above
                // can still open here.
                return LoadTiledSourceImageFallback(filePath);
        }
    }

    private static NetVips.Image LoadTiledSourceImageFallback(string filePath)
    {
        // The same Random access, revalidate and Autorot steps as the explicit branches, so the
        // fallback returns an image oriented the same way.
        using var image = NetVips.Image.NewFromFile(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
        return image.Autorot();
    }

    /// <summary>
    /// The fallback order depends on the case. A TIFF at page 0 tries libvips streaming, then
    /// Magick, then WIC. Any other file tries libvips, then WIC, then Magick. For example ".png"
    /// goes libvips → WIC → Magick, while ".tif" with page 2 skips the first block, and if libvips
    /// fails it rethrows. An exception from the last fallback reaches the caller.
    /// </summary>
    private static (System.Windows.Media.Imaging.BitmapSource Bitmap, int NativeWidth, int NativeHeight) LoadStreamingPreviewWithFallback(
        string filePath,
        string ext,
        int maxWidth,
        IProgress<double>? progress = null,
        int page = 0)
    {
        // ext must already be lowercase with its leading dot, because the comparison is exact.
        bool isTiff = ext is ".tif" or ".tiff";
        if (isTiff && page == 0)
        {
            try
            {
                return LoadPreviewVipsStreaming(filePath, maxWidth, progress, page);
            }
            catch
            {
                try
                {
                    // The Magick fallback always asks for page 0, which is only correct because
                    // this block runs just for page 0.
                    return LoadPreviewMagick(filePath, maxWidth, progress, 0);
                }
                catch
                {
                    return LoadPreviewWic(filePath, maxWidth, progress);
                }
            }
        }

        try
        {
            // TIFF pages above 0 also arrive here, so a failing TIFF page other than page 0
            // rethrows instead of decoding the wrong page.
            return LoadPreviewVipsStreaming(filePath, maxWidth, progress, page);
        }
        catch
        {
            // A specific page was requested — don't silently return page 0 instead
            if (page > 0) throw;
            try
            {
                // WIC and Magick here take no page selection, which is why the rethrow above stops
                // page requests from reaching them.
                return LoadPreviewWic(filePath, maxWidth, progress);
            }
            catch
            {
                return LoadPreviewMagick(filePath, maxWidth, progress, 0);
            }
        }
    }

    /// <summary>
    /// Works in stages. It probes the native size and classes the file as very large or not. A
    /// proxy path streams through libvips. On an initial load of page 0, a very large file uses a
    /// plausible Shell preview. Otherwise page 0 decodes with WIC and falls back through Magick and
    /// smaller widths, and later pages use libvips and then WIC. The returned width and height are
    /// the native size when the probe succeeded.
    /// </summary>
    private static (System.Windows.Media.Imaging.BitmapSource Bitmap, int OriginalWidth, int OriginalHeight) LoadPreviewTiffFile(
        string filePath,
        int maxWidth,
        IProgress<double>? progress = null,
        int page = 0,
        Ember.Models.RasterLoadReason reason = Ember.Models.RasterLoadReason.Initial)
    {
        progress?.Report(0.12);
        // The probe's success flag is ignored. On failure nativeW and nativeH can stay 0, which
        // the later "> 0" checks replace with the Shell bitmap's size.
        TryProbeNativeSizeTiff(filePath, page, out var nativeW, out var nativeH);
        bool veryLarge = IsVeryLargeTiff(filePath, nativeW, nativeH);

        // Proxy path: stream the preview through libvips.
        if (IsActiveProxyPath(filePath))
        {
            // The proxy check comes before every size-based branch, so a proxy file never uses the
            // Shell preview or WIC in this method.
            return LoadPreviewVipsStreaming(filePath, maxWidth, progress, page);
        }

        // Very large TIFF on initial load: prefer the Shell preview bitmap when it is plausible.
        if (page == 0 && veryLarge && reason == Ember.Models.RasterLoadReason.Initial)
        {
            // The Shell preview is requested at least 256 pixels wide and then shrunk to maxWidth.
            // For example, maxWidth 100 asks for 256 pixels and resizes the result down to 100.
            var shellPreview = ShellItemService.TryGetPreviewBitmap(filePath, System.Math.Max(256, maxWidth), true, false);
            // A preview whose size doesn't match the probed native size is dropped, so the real
            // decode below runs instead.
            if (shellPreview != null && !IsPlausiblePreviewForNative(shellPreview, nativeW, nativeH))
                shellPreview = null;
            if (shellPreview != null)
            {
                CaptureColorPipelineDebugInfo(CreateShellPreviewColorPipelineDebugInfo(true));
                progress?.Report(1.0);
                // If the probe gave 0 for a dimension, the Shell bitmap's own pixel size stands in
                // as the native dimension.
                return (ResizeBitmapToBounds(shellPreview, maxWidth),
                    nativeW > 0 ? nativeW : shellPreview.PixelWidth,
                    nativeH > 0 ? nativeH : shellPreview.PixelHeight);
            }
        }

        // Primary decode for the first page: WIC.
        if (page == 0)
        {
            try
            {
                return LoadPreviewWic(filePath, maxWidth, progress);
            }
            catch
            {
                // Only very large files get the extended chain: Magick at full width, then a retry
                // at 12288 pixels, then the Shell preview, then a rethrow.
                if (veryLarge)
                {
                    try { return LoadPreviewMagick(filePath, maxWidth, progress, 0); }
                    catch { }

                    // Retry at a bounded width before falling back to the Shell preview.
                    if (maxWidth > 12288)
                    {
                        int boundedWidth = 12288;
                        try
                        {
                            return LoadPreviewWic(filePath, boundedWidth, progress);
                        }
                        catch
                        {
                            try
                            {
                                return LoadPreviewMagick(filePath, boundedWidth, progress, 0);
                            }
                            catch { /* shell preview below */ }
                        }
                    }

                    // This second Shell lookup passes false where the initial-load lookup passed
                    // true, and it runs even when reason is not Initial.
                    var shellPreview = ShellItemService.TryGetPreviewBitmap(filePath, System.Math.Max(256, maxWidth), false, false);
                    if (shellPreview != null && !IsPlausiblePreviewForNative(shellPreview, nativeW, nativeH))
                        shellPreview = null;
                    if (shellPreview != null)
                    {
                        CaptureColorPipelineDebugInfo(CreateShellPreviewColorPipelineDebugInfo(false));
                        progress?.Report(1.0);
                        return (ResizeBitmapToBounds(shellPreview, maxWidth),
                            nativeW > 0 ? nativeW : shellPreview.PixelWidth,
                            nativeH > 0 ? nativeH : shellPreview.PixelHeight);
                    }
                    // All fallbacks failed; surface the original failure.
                    throw;
                }

                // Files that are not very large fall back to Magick and then to libvips streaming,
                // and the streaming decoder's exception propagates.
                try
                {
                    return LoadPreviewMagick(filePath, maxWidth, progress, 0);
                }
                catch
                {
                    return LoadPreviewVipsStreaming(filePath, maxWidth, progress, page);
                }
            }
        }

        // Pages above 0 go to libvips with the page number. The WIC fallback gets no page
        // argument.
        try
        {
            return LoadPreviewVips(filePath, maxWidth, progress, page);
        }
        catch
        {
            return LoadPreviewWic(filePath, maxWidth, progress);
        }
    }

    /// <summary>Get the number of pages/layers in a multi-page image file.</summary>
    public static int GetPageCount(string filePath)
    {
        // Every failure and every unhandled extension ends in the final "return 1". Max with 1
        // keeps the count at least 1 even when a decoder reports zero frames.
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        try
        {
            if (ext == ".dcx")
            {
                // The DCX header count is tried first. MagickImageCollection, which reads the
                // whole file, runs only when that fails.
                if (TryGetDcxPageCount(filePath, out var pages))
                    return pages;
                using var coll = new MagickImageCollection(filePath);
                return System.Math.Max(coll.Count, 1);
            }
            if (ext is ".tiff" or ".tif")
            {
                using var fs = File.OpenRead(filePath);
                // Each TIFF directory is one WIC frame. Frames.Count is read inside the using,
                // before the stream it depends on is disposed.
                var dec = System.Windows.Media.Imaging.BitmapDecoder.Create(fs,
                    System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                    System.Windows.Media.Imaging.BitmapCacheOption.None);
                return System.Math.Max(dec.Frames.Count, 1);
            }
            if (ext == ".pdf")
            {
                // Blocks the calling thread on the WinRT async calls. The PDF page count is
                // unsigned and is cast to int.
                var file = global::Windows.Storage.StorageFile.GetFileFromPathAsync(filePath).GetAwaiter().GetResult();
                return (int)global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file).GetAwaiter().GetResult().PageCount;
            }
        }
        catch { }
        return 1;
    }

    /// <summary>Get page count from in-memory bytes (for compressed archive entries).</summary>
    public static int GetPageCount(byte[] fileBytes, string extension)
    {
        // The byte overload has no PDF branch, so PDF bytes count as one page.
        var ext = extension.ToLowerInvariant();
        try
        {
            if (ext == ".dcx")
            {
                if (TryGetDcxPageCount(fileBytes, out var pages))
                    return pages;
                try
                {
                    // The bytes go through UseTemporaryDecodeFile with GetPageCount as the
                    // callback. If that throws, ImageMagick reads the bytes directly.
                    return UseTemporaryDecodeFile(fileBytes, ext, GetPageCount);
                }
                catch
                {
                    using var coll = new MagickImageCollection(fileBytes);
                    return System.Math.Max(coll.Count, 1);
                }
            }
            if (ext is ".tiff" or ".tif")
            {
                try
                {
                    return UseTemporaryDecodeFile(fileBytes, ext, GetPageCount);
                }
                catch
                {
                    using var image = NetVips.Image.NewFromBuffer(fileBytes);
                    // libvips exposes the total number of pages as "n-pages" metadata. When that
                    // field is missing, the count is 1.
                    return image.Contains("n-pages") ? (int)image.Get("n-pages") : 1;
                }
            }
        }
        catch { }
        return 1;
    }

    /// <summary>Load preview for a specific page (multi-page TIFF).</summary>
    public static (System.Windows.Media.Imaging.BitmapSource Bitmap, int NativeWidth, int NativeHeight) LoadPreview(
        string filePath, int maxWidth, int page, IProgress<double>? progress = null)
    {
        // The page-aware path overload does not call MapSourcePath, unlike the full-resolution
        // overload below.
        ResetPendingLoadDiagnostics();
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is ".tiff" or ".tif") return LoadPreviewTiffFile(filePath, maxWidth, progress, page, Ember.Models.RasterLoadReason.Initial);
        if (ext == ".pdf") return LoadPreviewPdf(filePath, maxWidth, progress, page);
        if (ext == ".dcx")
        {
            try { return LoadPreviewMagick(filePath, maxWidth, progress, page); }
            catch { return LoadPreviewWic(filePath, maxWidth, progress); }
        }
        // Fall back to the non-paged behavior for other formats.
        return LoadPreview(filePath, maxWidth, progress);
    }

    /// <summary>Load full quality at native resolution without downscaling.</summary>
    public static BitmapSource LoadFullRes(string filePath, int page)
    {
        ResetPendingLoadDiagnostics();
        // The path is mapped before its extension is read, so the mapped file's extension chooses
        // the decoder.
        filePath = MapSourcePath(filePath);
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is ".tiff" or ".tif")
        {
            // If libvips fails, WIC decodes without a page argument.
            try { return LoadFullResVips(filePath, page); }
            catch { return LoadFullResWic(filePath); }
        }
        if (ext == ".pdf") return LoadFullResPdf(filePath, page);
        if (ext == ".dcx")
        {
            try { return LoadFullResMagick(filePath, page); }
            catch { return LoadFullResWic(filePath); }
        }
        return LoadFullRes(filePath);
    }

    /// <summary>Load preview from in-memory bytes (for compressed archive entries).</summary>
    public static (BitmapSource Bitmap, int NativeWidth, int NativeHeight) LoadPreview(
        byte[] fileBytes, string extension, int maxWidth = 3840, IProgress<double>? progress = null)
    {
        ResetPendingLoadDiagnostics();
        var ext = extension.ToLowerInvariant();
        // Reports 0 progress before any format branch, so every path starts the progress at zero.
        progress?.Report(0);

        // SVG has no fallback: an ImageMagick failure reaches the caller.
        if (SvgFormats.Contains(ext))
            return LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress);

        if (RawFormats.Contains(ext))
        {
            // The orientation comes from the original bytes once, and each of the three decode
            // attempts applies it to its own result.
            var orient = ReadDisplayOrientation(fileBytes, ext);
            try
            {
                // The order is the temp-file RAW decode, then ImageMagick on the bytes, then WIC.
                // An exception from WIC propagates.
                var result = LoadPreviewRawFromBytesViaTempFile(fileBytes, ext, maxWidth, progress);
                return EnsureQuarterTurnExifOrientation(result.Bitmap, result.OriginalWidth, result.OriginalHeight, orient);
            }
            catch
            {
                try
                {
                    var result = LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress);
                    return EnsureQuarterTurnExifOrientation(result.Bitmap, result.OriginalWidth, result.OriginalHeight, orient);
                }
                catch
                {
                    var result = LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext);
                    return EnsureQuarterTurnExifOrientation(result.Bitmap, result.OriginalWidth, result.OriginalHeight, orient);
                }
            }
        }

        if (ext is ".ora" or ".kra")
            return LoadPreviewOraFromBytes(fileBytes, ext, maxWidth, progress);

        if (ext is ".tiff" or ".tif")
        {
            // The temp-file TIFF decode is tried first, and WIC on the bytes is the fallback.
            try { return LoadPreviewTiffFromBytesViaTempFile(fileBytes, maxWidth, progress); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        if (HeifFormats.Contains(ext))
        {
            // PrefersWicHeifDecode only decides which of WIC and ImageMagick goes first; the other
            // becomes the fallback.
            if (PrefersWicHeifDecode(fileBytes, ext, maxWidth))
            {
                try { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
                catch { return LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress, true, 0, ext); }
            }

            try { return LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress, true, 0, ext); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        if (MagickFormats.Contains(ext))
        {
            // EnsureGhostscriptAvailable runs outside the try, so an exception from it skips the
            // WIC fallback.
            EnsureGhostscriptAvailable(ext);
            try { return LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress, false, 0, ext); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        if (VipsFormats.Contains(ext))
        {
            try { return LoadPreviewVipsFromBytes(fileBytes, maxWidth, progress); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        // Extensions in no list go straight to WIC, with no fallback.
        return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext);
    }

    /// <summary>Load full-resolution bitmap from in-memory bytes.</summary>
    public static BitmapSource LoadFullRes(byte[] fileBytes, string extension)
    {
        ResetPendingLoadDiagnostics();
        var ext = extension.ToLowerInvariant();

        if (SvgFormats.Contains(ext))
            return LoadPreviewMagickFromBytes(fileBytes, 3840, null).Bitmap;

        if (RawFormats.Contains(ext))
        {
            var orient = ReadDisplayOrientation(fileBytes, ext);
            try
            {
                // Same three-stage order as the RAW preview: temp-file decode, then ImageMagick,
                // then WIC, each oriented the same way.
                return EnsureQuarterTurnExifOrientation(LoadFullResRawFromBytesViaTempFile(fileBytes, ext), orient);
            }
            catch
            {
                try
                {
                    return EnsureQuarterTurnExifOrientation(LoadFullResMagickFromBytes(fileBytes), orient);
                }
                catch
                {
                    return EnsureQuarterTurnExifOrientation(LoadFullResWicFromBytes(fileBytes, ext), orient);
                }
            }
        }

        if (ext is ".ora" or ".kra")
            return LoadFullResOraFromBytes(fileBytes, ext);

        if (ext is ".tiff" or ".tif")
        {
            try { return LoadFullResTiffFromBytesViaTempFile(fileBytes); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        if (HeifFormats.Contains(ext))
        {
            // Unlike the preview overload, full resolution for HEIF always tries ImageMagick
            // first.
            try { return LoadFullResMagickFromBytes(fileBytes, true, 0, ext); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        if (MagickFormats.Contains(ext))
        {
            EnsureGhostscriptAvailable(ext);
            try { return LoadFullResMagickFromBytes(fileBytes, false, 0, ext); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        if (VipsFormats.Contains(ext))
        {
            try { return LoadFullResVipsFromBytes(fileBytes); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        return LoadFullResWicFromBytes(fileBytes, ext);
    }

    /// <summary>Load preview with page support from in-memory bytes.</summary>
    public static (BitmapSource Bitmap, int NativeWidth, int NativeHeight) LoadPreview(
        byte[] fileBytes, string extension, int maxWidth, int page, IProgress<double>? progress = null)
    {
        ResetPendingLoadDiagnostics();
        var ext = extension.ToLowerInvariant();

        if (ext is ".tiff" or ".tif")
        {
            // The page reaches only the temp-file decoder; the WIC fallback decodes without a
            // page.
            try { return LoadPreviewTiffFromBytesViaTempFile(fileBytes, maxWidth, progress, page); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        if (ext == ".dcx")
        {
            try { return LoadPreviewMagickFromBytes(fileBytes, maxWidth, progress, false, page, ext); }
            catch { return LoadPreviewWicFromBytes(fileBytes, maxWidth, progress, ext); }
        }

        // Non-paged formats: ignore page and use default behavior
        return LoadPreview(fileBytes, extension, maxWidth, progress);
    }

    /// <summary>Load full-res with page support from in-memory bytes.</summary>
    public static BitmapSource LoadFullRes(byte[] fileBytes, string extension, int page)
    {
        ResetPendingLoadDiagnostics();
        var ext = extension.ToLowerInvariant();

        if (ext is ".tiff" or ".tif")
        {
            try { return LoadFullResTiffFromBytesViaTempFile(fileBytes, page); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        if (ext == ".dcx")
        {
            try { return LoadFullResMagickFromBytes(fileBytes, false, page, ext); }
            catch { return LoadFullResWicFromBytes(fileBytes, ext); }
        }

        // Formats other than TIFF and DCX drop the page and use the non-paged byte overload.
        return LoadFullRes(fileBytes, extension);
    }

    /// <summary>Load all frames of an animated image from in-memory bytes.</summary>
    public static Ember.Models.AnimatedImageData? LoadAnimatedImage(byte[] fileBytes, string extension, int maxWidth = 3840)
    {
        // Returns whatever the loader gives, which can be null for libvips-decoded formats.
        ResetPendingLoadDiagnostics();
        var ext = extension.ToLowerInvariant();
        // APNG, JXL and MNG animations are read through ImageMagick.
        if (ext == ".png")
            return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedMagickFromBytes(fileBytes, maxWidth, MagickFormat.APng));
        if (ext == ".jxl")
            return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedMagickFromBytes(fileBytes, maxWidth, MagickFormat.Jxl));
        if (ext == ".mng")
            return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedMagickFromBytes(fileBytes, maxWidth, MagickFormat.Unknown));
        if (ext == ".avif")
            return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedVipsFromBytes(fileBytes, ext, maxWidth)
                ?? LoadAnimatedMagickFromBytes(fileBytes, maxWidth, MagickFormat.Avif));
        // GIF, WebP and every other extension use libvips only.
        return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedVipsFromBytes(fileBytes, ext, maxWidth));
    }

    /// <summary>Check if a format supports animation.</summary>
    public static bool IsAnimatedImage(byte[] fileBytes, string extension)
    {
        var ext = extension.ToLowerInvariant();
        try
        {
            if (ext == ".png")
            {
                using var collection = new ImageMagick.MagickImageCollection();
                var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.APng };
                // Ping reads only the frame headers, not the pixels. More than one frame means the
                // image is animated.
                collection.Ping(fileBytes, settings);
                return collection.Count > 1;
            }
            if (ext == ".jxl")
            {
                var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.Jxl };
                using var collection = new ImageMagick.MagickImageCollection();
                collection.Ping(fileBytes, settings);
                return collection.Count > 1;
            }
            if (ext == ".mng")
            {
                using var collection = new ImageMagick.MagickImageCollection();
                collection.Ping(fileBytes);
                return collection.Count > 1;
            }
            NetVips.Image? image = null;
            if (ext == ".gif")
            {
                // n: 1 decodes a single page, but "n-pages" still reports the file's total page
                // count, which is what the check below reads.
                image = NetVips.Image.GifloadBuffer(fileBytes, n: 1, memory: true);
            }
            else if (ext == ".webp")
            {
                image = NetVips.Image.WebploadBuffer(fileBytes, n: 1, memory: true);
            }
            else if (ext == ".avif")
            {
                image = NetVips.Image.HeifloadBuffer(fileBytes, n: 1, memory: true);
                // libvips is asked first. If it reports one page or none, an ImageMagick ping
                // gives a second count. For example, n-pages 1 leads to the Magick ping, and if
                // Magick counts 3 frames the result is true.
                if (image.Contains("n-pages") && (int)image.Get("n-pages") > 1)
                {
                    image.Dispose();
                    return true;
                }
                image.Dispose();
                var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.Avif };
                using var collection = new ImageMagick.MagickImageCollection();
                collection.Ping(fileBytes, settings);
                return collection.Count > 1;
            }
            // Extensions such as ".jpg" load nothing here and return false. Any decoder exception
            // also returns false.
            if (image == null) return false;
            using (image)
                return image.Contains("n-pages") && (int)image.Get("n-pages") > 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Load full quality at native resolution without downscaling.
    /// </summary>
    public static BitmapSource LoadFullRes(string filePath)
    {
        ResetPendingLoadDiagnostics();
        filePath = MapSourcePath(filePath);
        var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

        if (SvgFormats.Contains(ext))
            return LoadSvgRaster(filePath, 384).Source;

        if (RawFormats.Contains(ext))
        {
            // Read once before any backend runs, so the embedded preview, every decoder and the
            // last-resort preview are all rotated the same way.
            var orient = ReadDisplayOrientation(filePath);

            // Prefer the embedded camera preview when one is suitable.
            var embedded = TryLoadRawEmbeddedPreviewInsteadOfDecode(filePath, out var cameraKnown);
            if (embedded != null)
            {
                CaptureCameraPreviewRenderInfo(filePath, embedded.PixelWidth, embedded.PixelHeight, cameraKnown);
                return EnsureQuarterTurnExifOrientation(embedded, orient);
            }

            // The lambdas capture filePath and run only inside the loop, in this order: the Nikon
            // decoder (Nikon formats only), then LibRaw, then ImageMagick, then WIC.
            var backends = new List<Func<BitmapSource>>();
            if (NikonRawFormats.Contains(ext))
                backends.Add(() => LoadFullResNikonRaw(filePath));
            backends.Add(() => LoadFullResLibRaw(filePath));
            backends.Add(() => LoadFullResMagick(filePath));
            backends.Add(() => LoadFullResWic(filePath));
            Exception? rawBackendFailure = null;

            foreach (var createBitmap in backends)
            {
                try
                {
                    var b = createBitmap();
                    // A bitmap below the size minimum is skipped without being recorded as a
                    // failure. If every backend is only too small, rawBackendFailure stays null.
                    if (!IsUsableRawDecode(b))
                        continue;

                    CaptureFullRawRenderInfo(filePath, b.PixelWidth, b.PixelHeight);
                    return EnsureQuarterTurnExifOrientation(b, orient);
                }
                catch (Exception ex)
                {
                    // Only the most recent exception is kept, so an earlier backend's error is
                    // replaced by a later one's.
                    rawBackendFailure = ex;
                }
            }

            // Every decoder failed; fall back to the embedded preview if there is one.
            var lastResort = TryLoadEmbeddedRawPreviewForViewer(filePath, int.MaxValue);
            if (lastResort != null)
            {
                CaptureCameraPreviewRenderInfo(filePath, lastResort.PixelWidth, lastResort.PixelHeight, false);
                return EnsureQuarterTurnExifOrientation(lastResort, orient);
            }

            // Throws the last backend exception, or a NotSupportedException when backends only
            // returned undersized bitmaps.
            throw rawBackendFailure ?? new NotSupportedException("No backend could decode RAW file: " + filePath);
        }

        if (ext is ".ora" or ".kra")
            return LoadFullResOra(filePath);

        if (HeifFormats.Contains(ext))
        {
            try { return LoadFullResMagick(filePath); }
            catch { return LoadFullResWic(filePath); }
        }

        if (MagickFormats.Contains(ext))
        {
            EnsureGhostscriptAvailable(ext);
            try { return LoadFullResMagick(filePath); }
            catch { return LoadFullResWic(filePath); }
        }

        if (VipsFormats.Contains(ext))
        {
            try { return LoadFullResVips(filePath); }
            catch { return LoadFullResWic(filePath); }
        }

        if (ext == ".pdf") return LoadFullResPdf(filePath);
        return LoadFullResWic(filePath);
    }

    /// <summary>
    /// Unpacks the camera thumbnail through LibRaw and copies its bytes into an array for
    /// DecodeEmbeddedThumbnail. An empty thumbnail or any exception returns null instead of
    /// throwing.
    /// </summary>
    private static BitmapSource? TryLoadEmbeddedRawThumbnail(string filePath, int maxSize)
    {
        try
        {
            using var ctx = RawContext.OpenFile(filePath);
            ctx.UnpackThumbnail();
            using var thumb = ctx.MakeDcrawMemoryThumbnail();
            if (thumb.DataSize <= 0)
                return null;

            return DecodeEmbeddedThumbnail(thumb.AsSpan<byte>().ToArray(), filePath, maxSize, true, false, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Both dimensions must reach MinUsableRawDecodePx. A bitmap that is wide enough but too short
    /// is rejected too.
    /// </summary>
    private static bool IsUsableRawDecode(BitmapSource bitmap)
    {
        // Reject implausibly small decodes so the next backend is tried.
        return bitmap.PixelWidth >= MinUsableRawDecodePx && bitmap.PixelHeight >= MinUsableRawDecodePx;
    }
}
