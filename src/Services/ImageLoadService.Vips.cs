/*
 * Decodes image files into frozen WPF BitmapSource objects with libvips (NetVips), Magick.NET or
 * LibRaw. Animated GIF, WebP and AVIF are read either as one libvips vertical strip cut into
 * frames by ComputeAnimatedFrameBounds, or as a coalesced Magick collection. Both animated paths
 * return AnimatedImageData, or null when the input has one frame or anything throws. Still images
 * load as a preview or at full resolution, from a byte buffer or straight from the path, with page
 * > 0 choosing a TIFF page. Every libvips path ends in VipsToBitmapSource, which reduces colour
 * space, bit depth and band count to 8-bit BGR or BGRA.
 */
using Ember.Models;
using ImageMagick;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Sdcb.LibRaw;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using System.Buffers;
using System.IO;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;

namespace Ember.Services;

public static partial class ImageLoadService
{
    /// <summary>
    /// Splits a decoded animated strip height into per-frame VIPS crop rectangles.
    /// </summary>
    /// <param name="stripHeight">Total decoded strip height in pixels; values below 1 are clamped to 1.</param>
    /// <param name="nPages">Number of animation pages to split into; values below 1 return an empty array.</param>
    /// <returns>An array of (Top, Height) pairs, one per animation page, computed via rounded boundary rounding.</returns>
    /// <remarks>
    /// Rounded boundaries distribute any integer remainder without discarding pixels: for example,
    /// 5px split across 2 frames produces heights 3 and 2 instead of two 2px frames with a missing tail.
    /// Each returned height is at least 1 pixel, and the Top + Height range is clamped within the decoded strip.
    /// Callers (LoadAnimatedVips) apply this after optional scaling so crops match the final decoded height.
    /// </remarks>
    internal static (int Top, int Height)[] ComputeAnimatedFrameBounds(int stripHeight, int nPages)
    {
        if (nPages <= 0)
            return [];

        if (stripHeight < 1)
            stripHeight = 1;

        var bounds = new (int Top, int Height)[nPages];
        for (var i = 0; i < nPages; i++)
        {
            // Neighbouring frames share a rounded boundary, so frame i ends where frame i + 1
            // starts and no rows are lost. With stripHeight 5 and nPages 2, Math.Round sends 2.5
            // to the even value 2, giving (0, 2) and (2, 3).
            var top = (int)Math.Round(i * (double)stripHeight / nPages);
            var bottom = (int)Math.Round((i + 1) * (double)stripHeight / nPages);
            // Only a strip shorter than the page count reaches this. With stripHeight 1 and nPages
            // 3, the last top rounds to 1 and is pulled back to row 0.
            if (top > stripHeight - 1)
                top = stripHeight - 1;

            if (bottom > stripHeight)
                bottom = stripHeight;

            var height = bottom - top;
            // A strip shorter than nPages gives zero-height slices here. Forcing 1 pixel means
            // those frames overlap rather than come out empty.
            if (height < 1)
                height = 1;

            // Keeps the whole crop inside the strip once a 1-pixel height has been forced on the
            // last row.
            if (top + height > stripHeight)
                top = stripHeight - height;

            if (top < 0)
                top = 0;

            bounds[i] = (top, height);
        }

        return bounds;
    }

    /// <summary>
    /// Loads animated GIF, WebP, or AVIF frames via NetVips (all frames decoded as one vertical strip).
    /// </summary>
    private static AnimatedImageData? LoadAnimatedVips(string filePath, string ext, int maxWidth)
    {
        try
        {
            NetVips.Image vipsImg;
            // The extension is compared exactly, so only lowercase ".gif", ".webp" and ".avif" are
            // decoded; anything else returns null below.
            if (ext == ".gif")
            {
                // n=-1 decodes every frame into one vertical strip; page-height is the per-frame height.
                var gifBuf = File.ReadAllBytes(filePath);
                vipsImg = NetVips.Image.GifloadBuffer(gifBuf, n: -1, memory: true);
            }
            else if (ext == ".webp")
            {
                var webpBuf = File.ReadAllBytes(filePath);
                // WebP uses the same n: -1 strip layout as GIF.
                vipsImg = NetVips.Image.WebploadBuffer(webpBuf, n: -1, memory: true);
            }
            else if (ext == ".avif")
            {
                var avifBuf = File.ReadAllBytes(filePath);
                // AVIF goes through the HEIF loader with the same strip layout.
                vipsImg = NetVips.Image.HeifloadBuffer(avifBuf, n: -1, memory: true);
            }
            else
            {
                return null;
            }

            using (vipsImg)
            {
                // Single-frame images return null here, which leaves them to the still-image
                // loaders.
                var hasPages = vipsImg.Contains("n-pages");
                var nPages = hasPages ? (int)vipsImg.Get("n-pages") : 0;
                if (!hasPages || nPages <= 1)
                    return null;

                // Without page-height the strip cannot be cut into frames, so the image is
                // rejected.
                if (!vipsImg.Contains("page-height"))
                    return null;

                var pageH = (int)vipsImg.Get("page-height");
                int[] delays;
                if (vipsImg.Contains("delay"))
                {
                    // A delay value that is not an int[], or an empty one, becomes nPages zeros.
                    // The loop then turns every non-positive entry into 100 ms.
                    delays = vipsImg.Get("delay") as int[] ?? [];
                    if (delays.Length == 0)
                        delays = new int[nPages];

                    for (var i = 0; i < delays.Length; i++)
                    {
                        if (delays[i] <= 0)
                            delays[i] = 100;
                    }
                }
                else
                {
                    delays = new int[nPages];
                    Array.Fill(delays, 100);
                }

                // A short delay list is padded with 100 ms; a longer one is kept as it is. For
                // example, 3 delays for 5 pages give [d0, d1, d2, 100, 100].
                if (delays.Length < nPages)
                {
                    var padded = new int[nPages];
                    Array.Copy(delays, padded, delays.Length);
                    Array.Fill(padded, 100, delays.Length, nPages - delays.Length);
                    delays = padded;
                }

                // A missing loop property leaves loopCount at 0.
                var loopCount = 0;
                if (vipsImg.Contains("loop"))
                    loopCount = (int)vipsImg.Get("loop");

                // Animations with more than 1000 pages are rejected before any colour or pixel
                // work starts.
                if (nPages > 1000)
                {
                    return null;
                }

                NetVips.Image working = vipsImg;
                // The whole strip is converted to sRGB in one call. If the transform throws, the
                // untransformed strip is used and the debug info records the failure.
                var hasIcc = vipsImg.Contains("icc-profile-data");
                var usedIccTransform = false;
                if (hasIcc)
                {
                    try
                    {
                        working = vipsImg.IccTransform("srgb", null, null, null, null, null, null);
                        usedIccTransform = true;
                    }
                    catch
                    {
                        working = vipsImg;
                    }
                }

                CaptureColorPipelineDebugInfo(CreateVipsColorPipelineDebugInfo(
                    hasIcc,
                    usedIccTransform,
                    usedIccTransform
                        ? null
                        : hasIcc
                            ? "Animated NetVips frame strip had embedded ICC data, but the transform to sRGB failed."
                            : null
                ));

                var frameW = working.Width;
                var frameH = pageH;
                // The limit applies to one frame's longest side (width or page height), but Resize
                // scales the whole strip. For example, 800×600 frames with maxWidth 400 give scale
                // 0.5 and 400×300 frames.
                if (Math.Max(frameW, frameH) > maxWidth)
                {
                    var scale = (double)maxWidth / Math.Max(frameW, frameH);
                    var transformed = working;
                    working = working.Resize(scale);
                    // The colour-transformed strip is replaced here, so it is released now.
                    if (!ReferenceEquals(transformed, vipsImg))
                        transformed.Dispose();
                    frameW = working.Width;
                    // FrameHeight is the rounded scaled page height, while the crops split the
                    // real resized strip height. The two can differ by a pixel.
                    frameH = (int)Math.Round(pageH * scale);
                }

                // Bounds come from the height of the strip after resizing, so the crops always
                // cover it exactly.
                var frameBounds = ComputeAnimatedFrameBounds(working.Height, nPages);
                var frames = new BitmapSource[nPages];
                for (var i = 0; i < nPages; i++)
                {
                    // Each crop is disposed right after conversion because VipsToBitmapSource
                    // copies its pixels into a managed array.
                    using var frameImg = working.Crop(0, frameBounds[i].Top, frameW, frameBounds[i].Height);
                    frames[i] = VipsToBitmapSource(frameImg);
                }

                // Only a derived strip is disposed here; the loaded strip is released by the
                // enclosing using.
                if (!ReferenceEquals(working, vipsImg))
                    working.Dispose();

                return new AnimatedImageData
                {
                    Frames = frames,
                    DelaysMs = delays,
                    LoopCount = loopCount,
                    FrameWidth = frameW,
                    FrameHeight = frameH,
                };
            }
        }
        catch
        {
            // Any decode, property or conversion error gives null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Loads animated GIF/WebP/AVIF via Magick.NET coalesced page collection.
    /// </summary>
    private static AnimatedImageData? LoadAnimatedMagick(string filePath, int maxWidth, MagickFormat format = MagickFormat.Unknown)
    {
        try
        {
            // A format hint is passed only when the caller names one; otherwise Magick.NET picks
            // the reader itself.
            MagickReadSettings? readSettings = format != MagickFormat.Unknown ? new MagickReadSettings { Format = format } : null;
            using var collection = readSettings != null
                ? new MagickImageCollection(filePath, readSettings)
                : new MagickImageCollection(filePath);
            // One frame or none returns null, just as the libvips path does.
            if (collection.Count <= 1)
                return null;

            // Coalesce turns every frame into a full canvas, so later frames no longer depend on
            // earlier ones.
            collection.Coalesce();

            var frames = new BitmapSource[collection.Count];
            var delays = new int[collection.Count];
            for (var i = 0; i < collection.Count; i++)
            {
                var frame = (MagickImage)collection[i];
                // Each frame is resized, colour-converted and then turned into a bitmap, in that
                // order.
                ApplyPreviewResize(frame, maxWidth);
                MagickIccToSrgb(frame, null, null);
                frames[i] = MagickToBitmapSource(frame);
                delays[i] = ConvertMagickAnimationDelayToMilliseconds(
                    frame.AnimationDelay,
                    frame.AnimationTicksPerSecond
                );
            }

            return new AnimatedImageData
            {
                Frames = frames,
                DelaysMs = delays,
                LoopCount = (int)collection[0].AnimationIterations,
                FrameWidth = frames[0].PixelWidth,
                FrameHeight = frames[0].PixelHeight,
            };
        }
        catch
        {
            return null;
        }
    }

    private static (BitmapSource bitmap, int originalWidth, int originalHeight) LoadPreviewVips(
        string filePath, int maxWidth, IProgress<double>? progress = null, int page = 0)
    {
        // The file is read once, and this buffer feeds the probe and the final decode.
        var buffer = File.ReadAllBytes(filePath);
        progress?.Report(0.3);

        int fullWidth, fullHeight;
        // The probe exists only to measure the image. Autorot applies the orientation first, so
        // the reported original size matches how the image is displayed.
        using (var probeImage = page > 0
            ? NetVips.Image.TiffloadBuffer(buffer, page: page)
            : NetVips.Image.NewFromBuffer(buffer))
        {
            using var oriented = probeImage.Autorot();
            fullWidth = oriented.Width;
            fullHeight = oriented.Height;
        }

        progress?.Report(0.5);

        BitmapSource result;
        if (Math.Max(fullWidth, fullHeight) > maxWidth)
        {
            // ThumbnailBuffer is not given a page here, so a TIFF page is autorotated and resized
            // explicitly.
            if (page > 0)
            {
                using var probeImage = NetVips.Image.TiffloadBuffer(buffer, page: page);
                using var oriented = probeImage.Autorot();
                // For example, a 6000×4000 page with maxWidth 1500 gives scale 0.25 and a
                // 1500×1000 result.
                var scale = (double)maxWidth / Math.Max(fullWidth, fullHeight);
                using var resized = oriented.Resize(scale);
                // A light sharpen follows every downscale in these loaders.
                using var sharpened = resized.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                result = VipsToBitmapSourceWithIcc(sharpened);
            }
            else
            {
                // With width and height both maxWidth and Size.Down, the thumbnail fits inside a
                // maxWidth square and is never enlarged.
                using var thumb = NetVips.Image.ThumbnailBuffer(buffer, maxWidth, height: maxWidth, size: NetVips.Enums.Size.Down);
                using var sharpened = thumb.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                result = VipsToBitmapSourceWithIcc(sharpened);
            }
        }
        else
        {
            // The image already fits, so it is decoded again and converted without resizing.
            using var source = page > 0
                ? NetVips.Image.TiffloadBuffer(buffer, page: page)
                : NetVips.Image.NewFromBuffer(buffer);
            using var oriented = source.Autorot();
            result = VipsToBitmapSourceWithIcc(oriented);
        }

        progress?.Report(1.0);
        return (result, fullWidth, fullHeight);
    }

    private static (BitmapSource bitmap, int originalWidth, int originalHeight) LoadPreviewVipsStreaming(
        string filePath, int maxWidth, IProgress<double>? progress = null, int page = 0)
    {
        // ConfigureVipsRuntime runs before the first libvips call in both streaming loaders.
        ConfigureVipsRuntime();
        progress?.Report(0.2);

        // page is honoured only for .tif and .tiff. Other files with page > 0 are opened with
        // NewFromFile and the page is ignored.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        int fullWidth, fullHeight;
        // Reading from the path with random access avoids holding the whole file as bytes.
        // revalidate stops libvips from reusing a cached result for this file.
        using (var probeImage = page > 0 && (ext == ".tiff" || ext == ".tif")
            ? NetVips.Image.Tiffload(filePath, page: page, access: NetVips.Enums.Access.Random, revalidate: true)
            : NetVips.Image.NewFromFile(filePath, access: NetVips.Enums.Access.Random, revalidate: true))
        {
            using var oriented = probeImage.Autorot();
            fullWidth = oriented.Width;
            fullHeight = oriented.Height;
            // The oriented probe is passed to TryInvalidateVipsImage before it is disposed.
            TryInvalidateVipsImage(oriented);
        }

        progress?.Report(0.45);

        BitmapSource result;
        if (Math.Max(fullWidth, fullHeight) > maxWidth)
        {
            if (page > 0 && (ext == ".tiff" || ext == ".tif"))
            {
                using var probeImage = NetVips.Image.Tiffload(filePath, page: page, access: NetVips.Enums.Access.Random, revalidate: true);
                using var oriented = probeImage.Autorot();
                var scale = (double)maxWidth / Math.Max(fullWidth, fullHeight);
                using var resized = oriented.Resize(scale);
                using var sharpened = resized.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                result = VipsToBitmapSourceWithIcc(sharpened);
            }
            else
            {
                // The thumbnail is read from the path and sharpened like the buffered variant.
                using var thumb = NetVips.Image.Thumbnail(filePath, maxWidth, height: maxWidth, size: NetVips.Enums.Size.Down);
                using var sharpenedThumb = thumb.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                result = VipsToBitmapSourceWithIcc(sharpenedThumb);
            }
        }
        else
        {
            using var source = page > 0 && (ext == ".tiff" || ext == ".tif")
                ? NetVips.Image.Tiffload(filePath, page: page, access: NetVips.Enums.Access.Random, revalidate: true)
                : NetVips.Image.NewFromFile(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
            using var full = source.Autorot();
            result = VipsToBitmapSourceWithIcc(full);
        }

        progress?.Report(1.0);
        return (result, fullWidth, fullHeight);
    }

    private static BitmapSource LoadFullResVips(string filePath, int page = 0)
    {
        // No size limit applies here: the whole oriented image is converted at its native size.
        var buffer = File.ReadAllBytes(filePath);
        using var source = page > 0
            ? NetVips.Image.TiffloadBuffer(buffer, page: page)
            : NetVips.Image.NewFromBuffer(buffer);
        using var oriented = source.Autorot();
        return VipsToBitmapSourceWithIcc(oriented);
    }

    private static BitmapSource LoadFullResVipsStreaming(string filePath, int page = 0)
    {
        ConfigureVipsRuntime();
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        // Page selection follows the same extension rule as the streaming preview.
        using var source = page > 0 && (ext == ".tiff" || ext == ".tif")
            ? NetVips.Image.Tiffload(filePath, page: page, access: NetVips.Enums.Access.Random, revalidate: true)
            : NetVips.Image.NewFromFile(filePath, access: NetVips.Enums.Access.Random, revalidate: true);
        using var oriented = source.Autorot();
        return VipsToBitmapSourceWithIcc(oriented);
    }

    /// <summary>
    /// Converts with an embedded-ICC → sRGB transform when libvips reports one.
    /// Falls back to the untransformed image if the transform fails.
    /// </summary>
    private static BitmapSource VipsToBitmapSourceWithIcc(NetVips.Image image)
    {
        // Three outcomes are recorded for debugging: transform succeeded, transform failed, or no
        // embedded profile.
        var hasIcc = image.Contains("icc-profile-data");
        if (hasIcc)
        {
            try
            {
                // The converted copy is disposed once VipsToBitmapSource has copied its pixels.
                using var converted = image.IccTransform("srgb");
                CaptureColorPipelineDebugInfo(CreateVipsColorPipelineDebugInfo(true, true));
                return VipsToBitmapSource(converted);
            }
            catch
            {
                CaptureColorPipelineDebugInfo(CreateVipsColorPipelineDebugInfo(
                    true,
                    false,
                    "Embedded ICC was present, but the libvips ICC transform failed and Ember fell back to the decoder output."
                ));
            }
        }
        // A failed transform was already recorded in the catch, so only the no-profile case is
        // recorded here before the decoder output is converted.
        if (!hasIcc)
        {
            CaptureColorPipelineDebugInfo(CreateVipsColorPipelineDebugInfo(false, false));
        }
        return VipsToBitmapSource(image);
    }

    private static BitmapSource VipsToBitmapSource(NetVips.Image image)
    {
        // Each image made here is released at the end; the caller's image stays its own.
        var stages = new List<NetVips.Image>();
        // Every image created below is registered through Stage, so the finally block can dispose
        // it while the caller's image is left alone.
        NetVips.Image Stage(NetVips.Image next)
        {
            stages.Add(next);
            return next;
        }

        try
        {
            // CMYK without an embedded profile has four bands too; it is converted first so K is
            // not read as alpha.
            if (image.Interpretation == NetVips.Enums.Interpretation.Cmyk)
                image = Stage(image.Colourspace(NetVips.Enums.Interpretation.Srgb));

            // 16-bit integer sources are normalised to 8-bit.
            if (image.Format != NetVips.Enums.BandFormat.Uchar)
            {
                if (image.Format == NetVips.Enums.BandFormat.Ushort)
                {
                    // Shifting right by 8 keeps the high byte of each 16-bit sample, so 65535
                    // becomes 255 and 32768 becomes 128.
                    image = Stage(Stage(image >> 8).Cast(NetVips.Enums.BandFormat.Uchar));
                }
                else
                {
                    // Other non-byte formats are cast straight to bytes with no rescaling.
                    image = Stage(image.Cast(NetVips.Enums.BandFormat.Uchar));
                }
            }

            // Size and band count are read after the conversions above, because those can change
            // the band count.
            int width = image.Width;
            int height = image.Height;
            int bands = image.Bands;

            if (bands == 1)
            {
                // Greyscale sources: lift to 3-band RGB before the BGR swap.
                image = Stage(image.Bandjoin(image, image));
                bands = 3;
            }
            else if (bands == 2)
            {
                // 2-band (grey + alpha): expand to RGBA.
                var gChannel = Stage(image[0]);
                var aChannel = Stage(image[1]);
                // Grey plus alpha becomes four bands: the grey copied into R, G and B, then the
                // alpha.
                image = Stage(gChannel.Bandjoin(gChannel, gChannel, aChannel));
                bands = 4;
            }

            // Swapping bytes 0 and 2 of every pixel turns RGB(A) into the BGR(A) order WPF
            // expects. For example, (10, 20, 30, 255) becomes (30, 20, 10, 255).
            var data = image.WriteToMemory<byte>();
            for (int i = 0; i < data.Length; i += bands)
            {
                (data[i], data[i + 2]) = (data[i + 2], data[i]);
            }

            // 3-band sources use Bgr24; 4-band sources keep Bgra32.
            var pixelFormat = bands == 4 ? PixelFormats.Bgra32 : PixelFormats.Bgr24;
            // Rows are tightly packed, so the stride is just width times bands.
            var rowBytes = width * bands;
            var bitmap = BitmapSource.Create(width, height, 96, 96, pixelFormat, null, data, rowBytes);
            // Freezing makes the bitmap read-only so it can be used from other threads.
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            // image may still be the caller's own object when no stage was created; it is handed
            // to TryInvalidateVipsImage but is not disposed.
            TryInvalidateVipsImage(image);
            foreach (var stage in stages)
                stage.Dispose();
        }
    }

    private static (BitmapSource bitmap, int originalWidth, int originalHeight) LoadPreviewLibRaw(string filePath, int maxWidth, IProgress<double>? progress = null)
    {
        // The LibRaw debug info is recorded before any decoding starts.
        CaptureColorPipelineDebugInfo(CreateLibRawColorPipelineDebugInfo());

        // Orientation is read from the file before LibRaw opens it and is applied to whichever
        // decode is returned.
        var displayOrientation = ReadDisplayOrientation(filePath);
        using (var raw = RawContext.OpenFile(filePath))
        {
            progress?.Report(0.15);
            raw.Unpack();
            progress?.Report(0.3);
            // A half-size decode with camera white balance is tried first because it is much less
            // work.
            raw.DcrawProcess((o) =>
            {
                o.UseCameraWb = true;
                o.HalfSize = true;
            });
            using var image = raw.MakeDcrawMemoryImage();
            progress?.Report(0.5);

            var halfWidth = image.Width;
            var halfHeight = image.Height;
            // The half-size result is used when it is already at least maxWidth on its longest
            // side. For example, a 6000×4000 sensor decodes to 3000×2000, which is enough for
            // maxWidth 2000.
            if (Math.Max(halfWidth, halfHeight) >= maxWidth)
            {
                // LibRaw output is RGB; swapping lets the bytes be used as Bgr24 unchanged.
                image.SwapRGB();
                // The divisor 2 goes to the border-crop limit, and the cropped size is doubled to
                // report full-resolution dimensions.
                var (halfFrameBitmap, halfCroppedWidth, halfCroppedHeight) = LibRawToBitmapSourceCropped(image, filePath, 2);
                var resized = ResizeBitmapToBounds(halfFrameBitmap, maxWidth);
                progress?.Report(1.0);
                return EnsureQuarterTurnExifOrientation(
                    resized,
                    halfCroppedWidth * 2,
                    halfCroppedHeight * 2,
                    displayOrientation
                );
            }
        }

        // Otherwise the file is opened again and decoded at full size, then resized to the bounds.
        using var rawFull = RawContext.OpenFile(filePath);
        progress?.Report(0.55);
        rawFull.Unpack();
        progress?.Report(0.7);
        rawFull.DcrawProcess((o) =>
        {
            o.UseCameraWb = true;
            o.HalfSize = false;
        });
        using var imageFull = rawFull.MakeDcrawMemoryImage();
        progress?.Report(0.9);
        imageFull.SwapRGB();
        var (fullFrameBitmap, croppedWidth, croppedHeight) = LibRawToBitmapSourceCropped(imageFull, filePath);
        var resizedFull = ResizeBitmapToBounds(fullFrameBitmap, maxWidth);
        progress?.Report(1.0);
        return EnsureQuarterTurnExifOrientation(resizedFull, croppedWidth, croppedHeight, displayOrientation);
    }

    private static (BitmapSource bitmap, int originalWidth, int originalHeight) LibRawToBitmapSourceCropped(
        ProcessedImage image,
        string filePath,
        int decodeDivisor = 1)
    {
        var width = image.Width;
        var height = image.Height;
        // The stride assumes packed 3-byte pixels with no row padding, matching the Bgr24 bitmap
        // below.
        var stride = width * 3;
        var dataLen = stride * height;
        var data = new byte[dataLen];
        // Copying into a managed array lets the bitmap outlive the native image that the caller
        // disposes.
        System.Runtime.InteropServices.Marshal.Copy(image.DataPointer, data, 0, dataLen);

        // Border detection is limited by an allowance computed from the file, the decoded size and
        // the divisor.
        var allowedBorderCrop = AllowedSensorBorderCrop(filePath, width, height, decodeDivisor);
        var (cropX, cropY, croppedW, croppedH) = DetectSensorBorders(data, width, height, allowedBorderCrop);
        var fullBitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr24, null, data, stride);
        fullBitmap.Freeze();
        // A CroppedBitmap is created only when detection actually removed rows or columns;
        // otherwise the full frame and its size are returned.
        if (croppedW < width || croppedH < height)
        {
            var cropped = new CroppedBitmap(fullBitmap, new Int32Rect(cropX, cropY, croppedW, croppedH));
            cropped.Freeze();
            return (cropped, croppedW, croppedH);
        }
        return (fullBitmap, width, height);
    }
}
