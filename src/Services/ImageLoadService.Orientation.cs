/*
 * Reads EXIF orientation, rotates bitmaps to match it, and decodes images and PDF pages into
 * frozen WPF bitmaps, returning native dimensions alongside preview-sized pixels. Orientation
 * comes from two readers, WIC metadata queries and MetadataExtractor, tried in an order chosen by
 * which extension set the file belongs to. When a value is found, quarter-turn bitmaps still in
 * landscape shape are re-stamped at 96 DPI and then rotated with WPF transforms. PDF pages are
 * rendered through Windows.Data.Pdf into a PNG stream that is copied into a BitmapImage. The
 * libvips and ImageMagick loaders take raw bytes and an optional page index, and a small parser
 * counts DCX pages from the header offset table.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Numerics;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Data.Pdf;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using NetVips;

namespace Ember.Services;

public static partial class ImageLoadService
{
    /// <summary>
    /// Rotates a bitmap whose EXIF orientation is a quarter turn (5–8) but whose pixels are still
    /// landscape-shaped, and keeps the native dimensions consistent with the resulting bitmap.
    /// Returns the bitmap possibly transformed, plus the nativeWidth/nativeHeight it now implies.
    /// </summary>
    internal static (BitmapSource bitmap, int nativeWidth, int nativeHeight) EnsureQuarterTurnExifOrientation(BitmapSource bitmap, int nativeWidth, int nativeHeight, int orientation)
    {
        // Starts as the input, so when no rotation is needed the same instance is returned.
        BitmapSource result = bitmap;

        // Quarter-turn orientations (5–8) with landscape-shaped pixels have not been rotated yet.
        if (orientation >= 5 && orientation <= 8 && bitmap.PixelWidth > bitmap.PixelHeight)
        {
            // Only landscape-shaped pixels count as unrotated. A 3000x4000 bitmap tagged 6 is
            // taken as already rotated by its decoder and is left alone, which avoids a double
            // rotation; square bitmaps also fail the width check.
            result = ApplyExifOrientation(bitmap, orientation);
        }

        // Without known native dimensions, fall back to the (possibly transformed) pixel dimensions.
        if (nativeWidth <= 0 || nativeHeight <= 0)
        {
            // Read after any rotation, so a 4000x3000 bitmap tagged 6 with unknown native size
            // falls back to 3000x4000.
            nativeWidth = result.PixelWidth;
            nativeHeight = result.PixelHeight;
        }

        // Native dimensions still in landscape order for a portrait bitmap are swapped so the
        // aspect ratio used by the UI, layout and fit-zoom math matches the displayed pixels.
        if (orientation >= 5 && orientation <= 8
            && result.PixelHeight > result.PixelWidth
            && nativeWidth > nativeHeight)
        {
            // Example: native 6000x4000 with a rotated 1500x2000 bitmap becomes 4000x6000. Values
            // that are already portrait fail the nativeWidth > nativeHeight test and are never
            // swapped back.
            int tmp = nativeHeight;
            nativeHeight = nativeWidth;
            nativeWidth = tmp;
        }

        return (result, nativeWidth, nativeHeight);
    }

    /// <summary>
    /// Same rotation test as the tuple overload but with no native dimensions; orientations outside
    /// 5–8, or pixels that are not landscape, return the input instance.
    /// </summary>
    internal static BitmapSource EnsureQuarterTurnExifOrientation(BitmapSource bitmap, int orientation)
    {
        // See the tuple-returning overload above for why this checks pixel dims when deciding
        // whether a quarter-turn-tagged file still needs a rotation.
        if (orientation >= 5 && orientation <= 8 && bitmap.PixelWidth > bitmap.PixelHeight)
        {
            return ApplyExifOrientation(bitmap, orientation);
        }

        return bitmap;
    }

    // Re-stamps a bitmap whose DPI is not 96 at the standard 96 DPI, keeping one image pixel per
    // device-independent pixel at fit zoom. Returns the original bitmap if copying fails.
    private static BitmapSource EnsureStandardDpi(BitmapSource bitmap)
    {
        // The 0.5 tolerance treats near-96 values such as 96.01 as standard and skips the pixel
        // copy.
        if (Math.Abs(bitmap.DpiX - 96.0) < 0.5 && Math.Abs(bitmap.DpiY - 96.0) < 0.5)
            return bitmap;

        try
        {
            // Rounds bits up to whole bytes per row: 101 pixels at 24 bpp gives (2424 + 7) / 8 =
            // 303.
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            // The size is multiplied as a long; an array that still cannot be allocated throws,
            // and the catch returns the original bitmap.
            var pixels = new byte[stride * (long)bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // Pixels, format and palette are carried over unchanged, so only the DPI differs from
            // the source.
            var stamped = BitmapSource.Create(
                bitmap.PixelWidth, bitmap.PixelHeight, 96, 96,
                bitmap.Format, bitmap.Palette, pixels, stride);
            // Frozen so the bitmap can be handed across threads, like every other bitmap this file
            // returns.
            stamped.Freeze();
            return stamped;
        }
        catch
        {
            // Any failure while copying or creating falls back to the unmodified bitmap, so DPI
            // handling never stops an image from loading.
            return bitmap;
        }
    }

    private static BitmapSource ApplyExifOrientation(BitmapSource bitmap, int orientation)
    {
        // Runs before the orientation check, so even the early returns give back the re-stamped
        // bitmap.
        bitmap = EnsureStandardDpi(bitmap);
        // Orientation 1 means no change; values outside 1–8 are treated the same way.
        if (orientation <= 1 || orientation > 8)
        {
            return bitmap;
        }

        // 2 mirrors horizontally, 3 turns 180, 4 flips vertically, 6 and 8 turn 90 and 270
        // clockwise, and 5 and 7 pair those quarter turns with a horizontal mirror. After the
        // range check only 2–8 reach here, so the default arm is not hit.
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => CombineTransforms(new RotateTransform(90), new ScaleTransform(-1, 1)),
            6 => new RotateTransform(90),
            7 => CombineTransforms(new RotateTransform(270), new ScaleTransform(-1, 1)),
            8 => new RotateTransform(270),
            _ => Transform.Identity
        };

        // A reference comparison with the shared identity instance, which only the default arm
        // yields.
        if (transform == Transform.Identity)
        {
            return bitmap;
        }

        // For a 90 or 270 degree rotation TransformedBitmap exchanges PixelWidth and PixelHeight,
        // which the portrait checks in EnsureQuarterTurnExifOrientation depend on.
        var transformed = new TransformedBitmap(bitmap, transform);
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Returns 1 when the file is missing, its extension is in neither set, or both readers fail.
    /// </summary>
    private static int ReadExifOrientation(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return 1;
        }

        string ext = Path.GetExtension(filePath).ToLowerInvariant();

        // WIC-friendly formats try WIC first and fall back to MetadataExtractor; raw formats use
        // the opposite order.
        if (WicExifFriendlyFormats.Contains(ext))
        {
            if (TryReadExifOrientationWic(filePath, out int orient)) return orient;
            if (TryReadExifOrientationMetadataExtractor(filePath, out int m)) return m;
            return 1;
        }
        else if (RawFormats.Contains(ext))
        {
            if (TryReadExifOrientationMetadataExtractor(filePath, out int m)) return m;
            if (TryReadExifOrientationWic(filePath, out int wic)) return wic;
            return 1;
        }

        return 1;
    }

    /// <summary>
    /// Both display-orientation overloads pass straight through to the EXIF readers without
    /// changing the value.
    /// </summary>
    private static int ReadDisplayOrientation(string filePath)
    {
        return ReadExifOrientation(filePath);
    }

    private static int ReadDisplayOrientation(byte[] fileBytes, string extension)
    {
        return ReadExifOrientation(fileBytes, extension);
    }

    /// <summary>
    /// Byte-array counterpart of the path version, with the same sets and reader order. The
    /// caller's extension is only lower-cased here, so it must otherwise match the form
    /// Path.GetExtension returns.
    /// </summary>
    private static int ReadExifOrientation(byte[] fileBytes, string extension)
    {
        string ext = extension.ToLowerInvariant();

        if (WicExifFriendlyFormats.Contains(ext))
        {
            if (TryReadExifOrientationWic(fileBytes, out int o)) return o;
            if (TryReadExifOrientationMetadataExtractor(fileBytes, out int m)) return m;
            return 1;
        }
        else if (RawFormats.Contains(ext))
        {
            if (TryReadExifOrientationMetadataExtractor(fileBytes, out int m)) return m;
            if (TryReadExifOrientationWic(fileBytes, out int wic)) return wic;
            return 1;
        }

        return 1;
    }

    /// <summary>
    /// Only the metadata of frame 0 is queried; the decoder is created without caching or
    /// colour-profile handling.
    /// </summary>
    private static bool TryReadExifOrientationWic(string filePath, out int orientation)
    {
        orientation = 1;
        try
        {
            using FileStream fs = File.OpenRead(filePath);
            BitmapDecoder decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            BitmapMetadata? metadata = (decoder.Frames.Count > 0)
                ? decoder.Frames[0].Metadata as BitmapMetadata
                : null;

            if (metadata != null)
            {
                // Tag 274 in the APP1 IFD is the EXIF orientation tag. A non-ushort result or one
                // outside 1–8 falls through to the System.Photo.Orientation property query.
                object? valObj = metadata.GetQuery("/app1/ifd/{ushort=274}");
                if (valObj is ushort val && val is >= 1 and <= 8)
                {
                    orientation = val;
                    return true;
                }

                valObj = metadata.GetQuery("System.Photo.Orientation");
                if (valObj is ushort val2 && val2 is >= 1 and <= 8)
                {
                    orientation = val2;
                    return true;
                }
            }
        }
        catch { }
        // Any exception, such as an unsupported format or an unreadable file, is swallowed and
        // reported as false, leaving orientation at 1.
        return false;
    }

    /// <summary>
    /// Takes the first IFD0 directory that the extension-specific reader produces and reads its
    /// orientation tag.
    /// </summary>
    private static bool TryReadExifOrientationMetadataExtractor(string filePath, out int orientation)
    {
        orientation = 1;
        try
        {
            ExifIfd0Directory? directory = ReadMetadataDirectoriesForExif(filePath)
                .OfType<ExifIfd0Directory>()
                .FirstOrDefault();

            if (directory != null)
            {
                var raw = directory.GetObject(ExifDirectoryBase.TagOrientation);
                // The tag may arrive as different numeric types, so each is widened to int. Null,
                // any other type, a uint above int.MaxValue or a long outside int range becomes 0,
                // which the range check rejects; a ushort 6 becomes 6 and is accepted.
                int val = raw switch
                {
                    int i => i,
                    short s => s,
                    ushort us => us,
                    uint u when u <= int.MaxValue => (int)u,
                    long l when l >= int.MinValue && l <= int.MaxValue => (int)l,
                    _ => 0
                };
                if (val is >= 1 and <= 8)
                {
                    orientation = val;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Same queries as the path overload, decoded from a MemoryStream over the bytes that is
    /// disposed when the method returns.
    /// </summary>
    private static bool TryReadExifOrientationWic(byte[] fileBytes, out int orientation)
    {
        orientation = 1;
        try
        {
            using var ms = new MemoryStream(fileBytes);
            BitmapDecoder decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            BitmapMetadata? metadata = (decoder.Frames.Count > 0)
                ? decoder.Frames[0].Metadata as BitmapMetadata
                : null;

            if (metadata != null)
            {
                object? valObj = metadata.GetQuery("/app1/ifd/{ushort=274}");
                if (valObj is ushort val && val is >= 1 and <= 8)
                {
                    orientation = val;
                    return true;
                }

                valObj = metadata.GetQuery("System.Photo.Orientation");
                if (valObj is ushort val2 && val2 is >= 1 and <= 8)
                {
                    orientation = val2;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// No extension is available here, so the generic ImageMetadataReader always detects the
    /// format.
    /// </summary>
    private static bool TryReadExifOrientationMetadataExtractor(byte[] fileBytes, out int orientation)
    {
        orientation = 1;
        try
        {
            using var ms = new MemoryStream(fileBytes);
            ExifIfd0Directory? directory = ImageMetadataReader.ReadMetadata(ms)
                .OfType<ExifIfd0Directory>()
                .FirstOrDefault();

            if (directory != null)
            {
                var raw = directory.GetObject(ExifDirectoryBase.TagOrientation);
                int val = raw switch
                {
                    int i => i,
                    short s => s,
                    ushort us => us,
                    uint u when u <= int.MaxValue => (int)u,
                    long l when l >= int.MinValue && l <= int.MaxValue => (int)l,
                    _ => 0
                };
                if (val is >= 1 and <= 8)
                {
                    orientation = val;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// JPEG files are parsed with only an ExifReader for their segments, TIFF files go straight to
    /// the TIFF reader, and every other extension uses generic format detection.
    /// </summary>
    private static IReadOnlyList<MetadataExtractor.Directory> ReadMetadataDirectoriesForExif(string filePath)
    {
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is ".jpg" or ".jpeg" or ".jfif")
        {
            return MetadataExtractor.Formats.Jpeg.JpegMetadataReader.ReadMetadata(filePath, new MetadataExtractor.Formats.Jpeg.IJpegSegmentMetadataReader[]
            {
                new ExifReader()
            });
        }

        if (ext is ".tif" or ".tiff")
        {
            return MetadataExtractor.Formats.Tiff.TiffMetadataReader.ReadMetadata(filePath);
        }

        return ImageMetadataReader.ReadMetadata(filePath);
    }

    /// <summary>
    /// Children are applied in the order added, so for orientation 5 the 90 degree rotation happens
    /// before the mirror.
    /// </summary>
    private static TransformGroup CombineTransforms(Transform t1, Transform t2)
    {
        var group = new TransformGroup();
        group.Children.Add(t1);
        group.Children.Add(t2);
        return group;
    }

    /// <summary>
    /// Load a PDF page as a quick preview image (native PDF render).
    /// Returns (bitmap, nativeWidth, nativeHeight) where nativeWidth/Height are three times the page size in points.
    /// </summary>
    private static (BitmapSource bitmap, int nativeWidth, int nativeHeight) LoadPreviewPdf(
        string filePath, int maxWidth, IProgress<double>? progress = null, int pageIndex = 0)
    {
        PdfDocument pdfDoc;
        try
        {
            // WinRT operations are blocked on with GetAwaiter().GetResult(), so the load runs
            // synchronously on the calling thread. Open or parse failures surface as
            // InvalidOperationException carrying the original as the inner exception.
            StorageFile storageFile = StorageFile.GetFileFromPathAsync(filePath).GetAwaiter().GetResult();
            progress?.Report(0.2);
            pdfDoc = PdfDocument.LoadFromFileAsync(storageFile).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Invalid or corrupt PDF
            throw new InvalidOperationException("Not a valid PDF file", ex);
        }

        progress?.Report(0.4);
        using PdfPage page = pdfDoc.GetPage((uint)pageIndex);
        // Native size is the page size times three, truncated; a 612x792 page gives 1836x2376.
        int width = (int)(page.Size.Width * 3);
        int height = (int)(page.Size.Height * 3);

        using var stream = new InMemoryRandomAccessStream();
        var renderOptions = new PdfPageRenderOptions();

        // Scale to maxWidth for quick preview
        if (Math.Max(width, height) > maxWidth)
        {
            // Only the longer side is set, and the renderer derives the other side from the page
            // aspect. Example: 1836x2376 with maxWidth 1024 is portrait, so DestinationHeight
            // becomes 1024.
            if (width >= height)
                renderOptions.DestinationWidth = (uint)maxWidth;  // Landscape
            else
                renderOptions.DestinationHeight = (uint)maxWidth;  // Portrait
        }
        else
        {
            // Pages that already fit are rendered at the full tripled width.
            renderOptions.DestinationWidth = (uint)width;
        }

        page.RenderToStreamAsync(stream, renderOptions).GetAwaiter().GetResult();
        progress?.Report(0.8);

        // The returned dimensions are the tripled page size, not the rendered size, so they match
        // what LoadFullResPdf produces.
        BitmapSource bitmap = WinRtStreamToBitmapSource(stream);
        // PDF colour-pipeline debug information is recorded after every render, in both preview
        // and full-resolution paths.
        CaptureColorPipelineDebugInfo(CreatePdfColorPipelineDebugInfo());
        progress?.Report(1.0);
        return (bitmap, width, height);
    }

    /// <summary>
    /// Load PDF page at 3x resolution (native PDF render for true vector quality).
    /// </summary>
    private static BitmapSource LoadFullResPdf(string filePath, int pageIndex = 0)
    {
        PdfDocument pdfDoc;
        try
        {
            StorageFile storageFile = StorageFile.GetFileFromPathAsync(filePath).GetAwaiter().GetResult();
            pdfDoc = PdfDocument.LoadFromFileAsync(storageFile).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Invalid or corrupt PDF
            throw new InvalidOperationException("Not a valid PDF file", ex);
        }

        using PdfPage page = pdfDoc.GetPage((uint)pageIndex);
        using var stream = new InMemoryRandomAccessStream();
        // Only the width is set; the height follows the page aspect ratio.
        var renderOptions = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)(page.Size.Width * 3)
        };

        page.RenderToStreamAsync(stream, renderOptions).GetAwaiter().GetResult();
        CaptureColorPipelineDebugInfo(CreatePdfColorPipelineDebugInfo());
        return WinRtStreamToBitmapSource(stream);
    }

    /// <summary>
    /// Convert a WinRT InMemoryRandomAccessStream to a WPF BitmapSource via PNG bytes.
    /// </summary>
    private static BitmapSource WinRtStreamToBitmapSource(InMemoryRandomAccessStream stream)
    {
        // Rendering leaves the stream position at the end, so it is rewound before the reader
        // loads the bytes.
        stream.Seek(0);
        var fileSize = (uint)stream.Size;
        using var reader = new DataReader(stream);
        reader.LoadAsync(fileSize).GetAwaiter().GetResult();
        var bytes = new byte[(int)fileSize];
        reader.ReadBytes(bytes);

        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes during EndInit, so disposing the MemoryStream at method end does not
        // affect the image; Freeze allows cross-thread use.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private static (BitmapSource bitmap, int nativeWidth, int nativeHeight) LoadPreviewVipsFromBytes(
        byte[] fileBytes, int maxWidth, IProgress<double>? progress = null, int page = 0)
    {
        progress?.Report(0.3);
        int rawWidth, rawHeight;
        // The first pass opens and autorotates the image only to learn its oriented width and
        // height, so quarter-turn images report swapped dimensions. A page above 0 uses the TIFF
        // loader with that page index.
        using (var img = page > 0
            ? Image.TiffloadBuffer(fileBytes, page: page)
            : Image.NewFromBuffer(fileBytes))
        using (var imgRot = img.Autorot())
        {
            rawWidth = imgRot.Width;
            rawHeight = imgRot.Height;
        }

        progress?.Report(0.5);
        // The longest oriented side decides whether any downscaling happens.
        if (Math.Max(rawWidth, rawHeight) > maxWidth)
        {
            if (page > 0)
            {
                using var tiffImg = Image.TiffloadBuffer(fileBytes, page: page);
                using var rot = tiffImg.Autorot();
                // Example: 6000x4000 with maxWidth 1500 gives scale 0.25 and a 1500x1000 result.
                double scale = (double)maxWidth / Math.Max(rawWidth, rawHeight);
                using var scaled = rot.Resize(scale);
                // Downscaled results in both branches get the same light sharpening; full-size
                // images are not sharpened.
                using var sharpened = scaled.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                var result = VipsToBitmapSourceWithIcc(sharpened);
                progress?.Report(1.0);
                return (result, rawWidth, rawHeight);
            }
            else
            {
                // Page 0 uses the thumbnail loader, which fits the image inside a maxWidth square,
                // only ever shrinks, and applies orientation itself.
                using var thumb = Image.ThumbnailBuffer(fileBytes, maxWidth, height: maxWidth, size: Enums.Size.Down, noRotate: false);
                using var sharpened = thumb.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                BitmapSource result = VipsToBitmapSourceWithIcc(sharpened);
                progress?.Report(1.0);
                return (result, rawWidth, rawHeight);
            }
        }
        else
        {
            // Images that already fit are reloaded at full size and autorotated, without
            // sharpening.
            using (var img = page > 0
                ? Image.TiffloadBuffer(fileBytes, page: page)
                : Image.NewFromBuffer(fileBytes))
            using (var imgRot = img.Autorot())
            {
                var result = VipsToBitmapSourceWithIcc(imgRot);
                progress?.Report(1.0);
                return (result, rawWidth, rawHeight);
            }
        }
    }

    /// <summary>
    /// Full-resolution load with the same page choice and autorotation as the preview path, and no
    /// resizing.
    /// </summary>
    private static BitmapSource LoadFullResVipsFromBytes(byte[] fileBytes, int page = 0)
    {
        using var img = page > 0
            ? Image.TiffloadBuffer(fileBytes, page: page)
            : Image.NewFromBuffer(fileBytes);
        using var imgRot = img.Autorot();
        return VipsToBitmapSourceWithIcc(imgRot);
    }

    /// <summary>
    /// Decode image from byte[] at reduced resolution using ImageMagick.
    /// </summary>
    private static (BitmapSource Bitmap, int OriginalWidth, int OriginalHeight) LoadPreviewMagickFromBytes(
        byte[] fileBytes, int maxWidth, IProgress<double>? progress = null, bool heif = false, int page = 0, string? extension = null)
    {
        // Check Ghostscript availability for the file's extension before decoding.
        if (!string.IsNullOrWhiteSpace(extension))
            EnsureGhostscriptAvailable(extension.ToLowerInvariant());
        using MagickImage image = page > 0
            ? new MagickImage(fileBytes, CreateSingleFrameReadSettings(page))
            : new MagickImage(fileBytes);
        // Reported once decoding has finished and before orientation and colour work begin.
        progress?.Report(0.5);

        // Apply EXIF orientation before colour conversion and downscaling.
        image.AutoOrient();

        // HEIF content with PQ HDR is tone-mapped to SDR instead of going through ICC conversion;
        // the two paths are exclusive.
        if (heif && IsHeifHdrPq(fileBytes))
        {
            ApplyPqToSdrToneMapping(image);
        }
        else
        {
            MagickIccToSrgb(image, sourceExtension: extension);
        }

        // Captured after orientation but before the resize, so these are the oriented full-size
        // dimensions, while only the returned bitmap is scaled.
        int nativeWidth = (int)image.Width;
        int nativeHeight = (int)image.Height;
        ApplyPreviewResize(image, maxWidth);
        BitmapSource bitmap = MagickToBitmapSource(image);
        progress?.Report(1.0);
        return (bitmap, nativeWidth, nativeHeight);
    }

    /// <summary>Fully load an image from byte[] using ImageMagick.</summary>
    private static BitmapSource LoadFullResMagickFromBytes(byte[] fileBytes, bool heif = false, int page = 0, string? extension = null)
    {
        // Same Ghostscript check, decode, orientation and colour steps as the preview path,
        // without the resize or progress reports.
        if (!string.IsNullOrWhiteSpace(extension))
            EnsureGhostscriptAvailable(extension.ToLowerInvariant());
        using MagickImage image = page > 0
            ? new MagickImage(fileBytes, CreateSingleFrameReadSettings(page))
            : new MagickImage(fileBytes);
        image.AutoOrient();

        if (heif && IsHeifHdrPq(fileBytes))
            ApplyPqToSdrToneMapping(image);
        else
            MagickIccToSrgb(image, sourceExtension: extension);

        return MagickToBitmapSource(image);
    }

    /// <summary>
    /// A negative page is clamped to frame 0, and FrameCount 1 limits decoding to that single
    /// frame.
    /// </summary>
    private static MagickReadSettings CreateSingleFrameReadSettings(int page) => new()
    {
        FrameIndex = (uint)Math.Max(page, 0),
        FrameCount = 1
    };

    /// <summary>
    /// Attempts to determine the number of pages in a multi-page PCX (DCX) file.
    /// DCX contains a header with page offsets.
    /// </summary>
    private static bool TryGetDcxPageCount(string filePath, out int pageCount)
    {
        // Reads at most DcxHeaderBytes bytes; a shorter file passes only what was read to the
        // parser.
        pageCount = 1;
        try
        {
            using FileStream fs = File.OpenRead(filePath);
            byte[] buffer = new byte[DcxHeaderBytes];
            int actualRead = fs.Read(buffer, 0, buffer.Length);
            // An empty file gives false with a count of 1.
            if (actualRead <= 0) return false;

            return TryParseDcxPageCount(buffer.AsSpan(0, actualRead), out pageCount);
        }
        catch
        {
            // On any exception the count is reported as 1 alongside false.
            pageCount = 1;
            return false;
        }
    }

    /// <summary>
    /// Passes the whole array; the parser still reads no more than the capped number of table
    /// entries.
    /// </summary>
    private static bool TryGetDcxPageCount(byte[] fileBytes, out int pageCount)
    {
        return TryParseDcxPageCount(fileBytes, out pageCount);
    }

    private static bool TryParseDcxPageCount(ReadOnlySpan<byte> bytes, out int pageCount)
    {
        pageCount = 1;
        // At least the magic value plus one table entry, 8 bytes, is required.
        if (bytes.Length < 8) return false;

        // The first four bytes, read little-endian, must equal DcxMagic.
        uint magic = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        if (magic != DcxMagic) return false;

        // Counts the whole 4-byte entries after the magic, capped at the table size: a 20-byte
        // span allows (20 - 4) / 4 = 4 entries.
        int maxOffsets = Math.Min((bytes.Length - 4) / 4, DcxOffsetTableEntries);
        int validCount = 0;
        for (int i = 0; i < maxOffsets; i++)
        {
            int offset = 4 + i * 4;
            uint entry = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
            // A zero entry ends the table, so only nonzero entries before the first zero are
            // counted.
            if (entry == 0) break;
            validCount++;
        }

        // A valid header whose first entry is zero still reports one page and returns true.
        pageCount = Math.Max(validCount, 1);
        return true;
    }
}
