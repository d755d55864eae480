/*
 * Chooses a decode backend for each file and builds preview bitmaps, thumbnails and tiled region
 * crops from it, and records which color pipeline each backend used. LoadPreview dispatches on the
 * lowercased extension into ordered fallback chains, and the thumbnail loaders try cheap embedded
 * thumbnails before calling LoadPreview. The TIFF raster path decides between a native
 * full-resolution load and a sized preview. Tiled region loading opens a TiledSourceLevels pyramid
 * once, picks a level from the requested scale, and crops and resamples it through NetVips. The
 * Create*ColorPipelineDebugInfo factories build ColorPipelineDebugInfo records that describe each
 * decoder path for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using Ember.Models;
using NetVips;

namespace Ember.Services;

public static partial class ImageLoadService
{
    /// <summary>
    /// Builds the Magick.NET diagnostic record. HDR tone mapping takes precedence over manual sRGB
    /// conversion when PathSummary is chosen, and either flag makes the output count as sRGB. For
    /// example, (hasEmbeddedProfile: true, manualSrgbConversion: true, usesHdrToneMapping: false)
    /// gives the "transformed to sRGB" summary with OutputIsSrgb true. With both flags false, the
    /// output is reported as unmanaged decoder output.
    /// </summary>
    private static ColorPipelineDebugInfo CreateMagickColorPipelineDebugInfo(
        bool hasEmbeddedProfile,
        bool manualSrgbConversion,
        bool usesHdrToneMapping,
        string? notes = null)
    {
        return new ColorPipelineDebugInfo
        {
            Decoder = "Magick.NET",
            PathSummary = usesHdrToneMapping
                ? "Magick.NET decode -> HDR PQ tone map -> SDR sRGB -> WPF bitmap"
                : manualSrgbConversion
                ? "Magick.NET decode -> embedded color profile transformed to sRGB -> WPF bitmap"
                : "Magick.NET decode -> WPF bitmap",
            OutputColorSpace = usesHdrToneMapping || manualSrgbConversion ? "sRGB" : "Unmanaged/decoder output",
            OutputIsSrgb = usesHdrToneMapping || manualSrgbConversion,
            HasEmbeddedColorProfile = hasEmbeddedProfile,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = manualSrgbConversion,
            UsesHdrToneMapping = usesHdrToneMapping,
            EmbeddedColorProfileSummary = hasEmbeddedProfile ? "Magick image color profile present" : null,
            Notes = notes,
        };
    }

    /// <summary>
    /// Returns a fixed record for LibRaw decodes. OutputIsSrgb is set to true without inspecting
    /// the file, because the path depends on LibRaw's default output rather than on a conversion
    /// done here.
    /// </summary>
    private static ColorPipelineDebugInfo CreateLibRawColorPipelineDebugInfo()
    {
        return new ColorPipelineDebugInfo
        {
            Decoder = "LibRaw",
            PathSummary = "LibRaw decode -> camera white balance -> WPF bitmap",
            OutputColorSpace = "LibRaw default output (expected sRGB)",
            OutputIsSrgb = true,
            HasEmbeddedColorProfile = false,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = false,
            Notes = "Ember relies on LibRaw's default sRGB-oriented output path here.",
        };
    }

    /// <summary>
    /// Probes the preview bytes with WIC and treats any color context count above zero as an
    /// embedded profile. That inverts OutputIsSrgb and marks WPF embedded color management as in
    /// use. A probe that fails yields 0, so an unreadable preview is reported as assumed sRGB.
    /// </summary>
    private static ColorPipelineDebugInfo CreateEmbeddedRawPreviewColorPipelineDebugInfo(byte[] previewBytes)
    {
        // TryGetWicColorContextCount never throws, so building the record cannot fail on malformed
        // preview bytes.
        int colorContexts = TryGetWicColorContextCount(previewBytes);
        bool hasEmbeddedProfile = colorContexts > 0;
        return new ColorPipelineDebugInfo
        {
            Decoder = "Embedded RAW Preview",
            PathSummary = hasEmbeddedProfile
                ? "Embedded RAW preview -> WIC decode -> WPF bitmap (embedded ICC preserved)"
                : "Embedded RAW preview -> WIC decode -> WPF bitmap (assumed sRGB)",
            OutputColorSpace = hasEmbeddedProfile ? "WPF-managed from embedded preview profile" : "sRGB-assumed",
            OutputIsSrgb = !hasEmbeddedProfile,
            HasEmbeddedColorProfile = hasEmbeddedProfile,
            UsesWpfEmbeddedColorManagement = hasEmbeddedProfile,
            UsesManualSrgbConversion = false,
            EmbeddedColorProfileSummary = hasEmbeddedProfile ? $"WIC ColorContexts: {colorContexts}" : null,
            Notes = hasEmbeddedProfile
                ? "Embedded camera preview preserved its own ICC profile."
                : "Embedded camera preview had no ICC profile; Ember treats the decoded preview as sRGB for presentation.",
        };
    }

    /// <summary>
    /// Returns a fixed record for PDF pages rasterized by Windows.Data.Pdf. OutputIsSrgb is false
    /// because no conversion is applied on this path.
    /// </summary>
    private static ColorPipelineDebugInfo CreatePdfColorPipelineDebugInfo()
    {
        return new ColorPipelineDebugInfo
        {
            Decoder = "Windows.Data.Pdf",
            PathSummary = "Windows.Data.Pdf raster render -> BitmapImage -> WPF bitmap",
            OutputColorSpace = "Renderer output",
            OutputIsSrgb = false,
            HasEmbeddedColorProfile = false,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = false,
            Notes = "PDF pages are rasterized by the WinRT PDF renderer before WPF presentation.",
        };
    }

    /// <summary>
    /// thumbnailOnly changes only the PathSummary and Notes text; every color flag stays the same
    /// for both shell paths.
    /// </summary>
    private static ColorPipelineDebugInfo CreateShellPreviewColorPipelineDebugInfo(bool thumbnailOnly)
    {
        return new ColorPipelineDebugInfo
        {
            Decoder = "Windows Shell",
            PathSummary = thumbnailOnly
                ? "Windows Shell thumbnail provider -> HBITMAP -> WPF bitmap"
                : "Windows Shell preview provider -> HBITMAP -> WPF bitmap",
            OutputColorSpace = "Shell provider output",
            OutputIsSrgb = false,
            HasEmbeddedColorProfile = false,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = false,
            Notes = thumbnailOnly
                ? "Used as the first preview path for very large TIFF files. Any file-level color management happened before Ember received this bitmap."
                : "Used as a fallback preview path when direct TIFF decode is too heavy or fails. Any file-level color management happened before Ember received this bitmap.",
        };
    }

    /// <summary>
    /// Returns a fixed record for SVG files that stay vector content instead of being rasterized.
    /// </summary>
    private static ColorPipelineDebugInfo CreateSvgVectorColorPipelineDebugInfo()
    {
        return new ColorPipelineDebugInfo
        {
            Decoder = "SharpVectors",
            PathSummary = "SharpVectors SVG parse -> WPF DrawingImage",
            OutputColorSpace = "Vector/WPF",
            OutputIsSrgb = false,
            HasEmbeddedColorProfile = false,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = false,
            Notes = "SVG is presented as vector content on this path.",
        };
    }

    /// <summary>
    /// Passes null through untouched. For non-null data it stores whatever
    /// TakePendingColorPipelineDebugInfoCore returns, and skips that call when no animation was
    /// produced.
    /// </summary>
    private static AnimatedImageData? AttachAnimatedColorPipelineDebugInfo(AnimatedImageData? data)
    {
        if (data != null)
        {
            data.ColorPipelineDebugInfo = TakePendingColorPipelineDebugInfoCore();
        }

        return data;
    }

    /// <summary>
    /// Counts ICC color contexts on the first frame of a file. A blank path, a missing file, zero
    /// frames, null ColorContexts or any exception all give 0, so callers can read 0 as "no usable
    /// profile" without further checks.
    /// </summary>
    private static int TryGetWicColorContextCount(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return 0;
        }

        try
        {
            using var stream = File.OpenRead(filePath);
            // BitmapCacheOption.OnLoad reads the content during creation, so the decoder stays
            // usable after the using block disposes the stream.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            return decoder.Frames.Count > 0 ? decoder.Frames[0].ColorContexts?.Count ?? 0 : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Byte-buffer form of the color context probe. A null or malformed buffer makes MemoryStream
    /// or the decoder throw inside the try, so the result is 0.
    /// </summary>
    private static int TryGetWicColorContextCount(byte[] fileBytes)
    {
        try
        {
            using var stream = new MemoryStream(fileBytes);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            return decoder.Frames.Count > 0 ? decoder.Frames[0].ColorContexts?.Count ?? 0 : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Loads one raster level of a TIFF page. It takes the native size from the request, or from a
    /// probe of the file when the request has none, and caps the target at that size. It loads
    /// native pixels only when streaming is not requested, the file is not very large, and
    /// ShouldLoadNative accepts the ratio. Otherwise it loads a preview sized to the capped target.
    /// </summary>
    private static RasterLoadResult LoadTiffRasterLevel(
        string filePath,
        RasterLoadRequest request,
        IProgress<double>? progress)
    {
        // The probe's bool result is ignored. A zero native size is handled by the fallbacks just
        // below.
        TryProbeNativeSizeTiff(filePath, request.Page, out var tiffNativeWidth, out var tiffNativeHeight);
        var isVeryLargeTiff = IsVeryLargeTiff(filePath, tiffNativeWidth, tiffNativeHeight);

        // The native edge from the request wins when it is positive. Otherwise the larger probed
        // dimension is used, so a 6000x4000 probe gives 6000.
        var nativeLongestEdgePx = request.NativeLongestEdgePx > 0
            ? request.NativeLongestEdgePx
            : Math.Max(tiffNativeWidth, tiffNativeHeight);
        // When no native size is known at all, the requested target stands in for it, so the cap
        // below leaves the target unchanged.
        var displayedNativeLongestEdgePx = nativeLongestEdgePx > 0
            ? nativeLongestEdgePx
            : request.TargetLongestEdgePx;
        var renderCeilingPx = displayedNativeLongestEdgePx;
        // The target can never exceed the native edge. A request for 8000 px on a 6000 px image
        // becomes 6000.
        var effectiveTargetLongestEdgePx = Math.Min(request.TargetLongestEdgePx, renderCeilingPx);
        var effectivePreferNative = !request.PreferStreamingFilePath
            && !isVeryLargeTiff
            && ShouldLoadNative(effectiveTargetLongestEdgePx, displayedNativeLongestEdgePx);

        // Pages above zero use the page-aware LoadFullRes overload, and page 0 uses the plain one.
        // Otherwise the two branches match.
        if (request.Page > 0)
        {
            if (effectivePreferNative)
            {
                var nativePage = LoadFullRes(filePath, request.Page);
                return CreateRasterLoadResult(nativePage, nativePage.PixelWidth, nativePage.PixelHeight, RasterResolutionMode.Native);
            }

            // A ZoomRefine request labels its result Level rather than Preview, so callers can
            // tell a zoom-driven refinement from an initial preview.
            var previewPage = LoadPreviewTiffFile(filePath, effectiveTargetLongestEdgePx, progress, request.Page, request.Reason);
            return CreateRasterLoadResult(
                previewPage.Item1,
                previewPage.Item2,
                previewPage.Item3,
                request.Reason == RasterLoadReason.ZoomRefine
                    ? RasterResolutionMode.Level
                    : RasterResolutionMode.Preview);
        }

        if (effectivePreferNative)
        {
            var native = LoadFullRes(filePath);
            return CreateRasterLoadResult(native, native.PixelWidth, native.PixelHeight, RasterResolutionMode.Native);
        }

        var preview = LoadPreviewTiffFile(filePath, effectiveTargetLongestEdgePx, progress, 0, request.Reason);
        return CreateRasterLoadResult(
            preview.Item1,
            preview.Item2,
            preview.Item3,
            request.Reason == RasterLoadReason.ZoomRefine
                ? RasterResolutionMode.Level
                : RasterResolutionMode.Preview);
    }

    /// <summary>
    /// Returns true only when both edges are positive and the target reaches the native edge scaled
    /// by NativeLoadThresholdRatio, rounded to the nearest int. A zero or negative size on either
    /// side always gives false, so an unknown size never forces a native load.
    /// </summary>
    private static bool ShouldLoadNative(int targetLongestEdgePx, int nativeLongestEdgePx)
    {
        return nativeLongestEdgePx > 0
            && targetLongestEdgePx > 0
            && targetLongestEdgePx >= (int)Math.Round(nativeLongestEdgePx * NativeLoadThresholdRatio);
    }

    /// <summary>
    /// Sets are checked in a fixed order: SVG, RAW, Vips, HEIF, Magick, then PDF. An extension that
    /// appears in more than one set maps to the first family that matches. The ".pdf" test is an
    /// exact string comparison, so only a lowercase extension with its dot matches it.
    /// </summary>
    private static ImageFormatFamily GetFormatFamily(string extension)
    {
        if (SvgFormats.Contains(extension))
        {
            return ImageFormatFamily.Svg;
        }

        if (RawFormats.Contains(extension))
        {
            return ImageFormatFamily.Raw;
        }

        if (VipsFormats.Contains(extension))
        {
            return ImageFormatFamily.VipsStatic;
        }

        if (HeifFormats.Contains(extension))
        {
            return ImageFormatFamily.Heif;
        }

        if (MagickFormats.Contains(extension))
        {
            return ImageFormatFamily.MagickStatic;
        }

        if (extension == ".pdf")
        {
            return ImageFormatFamily.Pdf;
        }

        return ImageFormatFamily.Unknown;
    }

    /// <summary>
    /// Decodes a preview no wider than maxWidth and also returns the native dimensions. Pending
    /// load diagnostics are reset first, so later recording belongs to this call. The branches are
    /// tried in order and the first matching extension set wins. Most branches fall back to WIC
    /// when their primary decoder throws, so a failure comes only from the last decoder tried.
    /// </summary>
    public static (BitmapSource Bitmap, int NativeWidth, int NativeHeight) LoadPreview(string filePath, int maxWidth = 3840, IProgress<double>? progress = null)
    {
        ResetPendingLoadDiagnostics();
        filePath = MapSourcePath(filePath);
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Progress starts at 0 before any decoder runs, and every backend then reports its own
        // progress from there.
        progress?.Report(0);

        if (SvgFormats.Contains(extension))
        {
            return LoadSvgRaster(filePath);
        }

        if (RawFormats.Contains(extension))
        {
            // Orientation is read once, before any decode, and applied on both the
            // embedded-preview path and the full-decode path.
            var rawOrientation = ReadDisplayOrientation(filePath);

            // An embedded camera preview is preferred over a full RAW decode. cameraKnown from
            // this call is passed on to the render info capture.
            var embeddedBitmap = TryLoadRawEmbeddedPreviewInsteadOfDecode(filePath, out var cameraKnown);
            if (embeddedBitmap != null)
            {
                var embeddedRenderInfo = CaptureCameraPreviewRenderInfo(filePath, embeddedBitmap.PixelWidth, embeddedBitmap.PixelHeight, cameraKnown);
                var embeddedTargetSize = ReportedCameraPreviewSize(filePath, embeddedRenderInfo);
                var embeddedTargetWidth = embeddedTargetSize.Width;
                var embeddedTargetHeight = embeddedTargetSize.Height;

                // The bitmap is resized to maxWidth, but the reported native size comes from the
                // camera preview render info. The returned NativeWidth and NativeHeight therefore
                // need not match the bitmap's pixel size.
                return FinishRawEmbeddedPreview(
                    ResizeBitmapToBounds(embeddedBitmap, maxWidth),
                    embeddedTargetWidth,
                    embeddedTargetHeight,
                    rawOrientation,
                    progress);
            }

            // Decoder chain order: the Nikon-specific decoder is added only for Nikon extensions,
            // then LibRaw, Magick.NET and WIC. Each one is tried only after the previous one
            // failed or produced an unusable bitmap.
            var decoders = new List<Func<(BitmapSource Bitmap, int NativeWidth, int NativeHeight)>>();

            if (NikonRawFormats.Contains(extension))
            {
                decoders.Add(() => LoadPreviewNikonRaw(filePath, maxWidth, progress));
            }

            decoders.Add(() => LoadPreviewLibRaw(filePath, maxWidth, progress));
            decoders.Add(() => LoadPreviewMagick(filePath, maxWidth, progress));
            decoders.Add(() => LoadPreviewWic(filePath, maxWidth, progress));

            Exception? lastError = null;

            foreach (var decoder in decoders)
            {
                try
                {
                    var result = decoder();
                    // An unusable result moves on to the next decoder without recording an error.
                    // If every decoder gives unusable output, lastError can stay null.
                    if (!IsUsableRawDecode(result.Bitmap))
                    {
                        continue;
                    }

                    // Full RAW render info is captured only for the decoder that succeeded, using
                    // that decoder's own native dimensions.
                    CaptureFullRawRenderInfo(filePath, result.NativeWidth, result.NativeHeight);
                    return EnsureQuarterTurnExifOrientation(
                        result.Bitmap,
                        result.NativeWidth,
                        result.NativeHeight,
                        rawOrientation);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            // The embedded-preview fallback runs only after every decoder in the chain has failed.
            // It returns null when it has nothing to offer, which falls through to the throw.
            var rawFallback = TryLoadPreviewRawEmbedded(filePath, maxWidth, rawOrientation, progress);
            if (rawFallback != null)
            {
                return rawFallback.Value;
            }

            // The last decoder exception is rethrown when there was one. Otherwise a
            // NotSupportedException names the file.
            throw lastError ?? new NotSupportedException($"No backend could decode RAW file: {filePath}");
        }

        // OpenRaster and Krita files go through their dedicated loader.
        if (extension == ".ora" || extension == ".kra")
        {
            return LoadPreviewOra(filePath, maxWidth, progress);
        }

        if (HeifFormats.Contains(extension))
        {
            // PrefersWicHeifDecode decides which backend goes first, and the other one is the
            // fallback. An exception from the fallback is not caught and reaches the caller.
            if (PrefersWicHeifDecode(filePath, extension, maxWidth))
            {
                try
                {
                    return LoadPreviewWic(filePath, maxWidth, progress);
                }
                catch
                {
                    return LoadPreviewMagick(filePath, maxWidth, progress);
                }
            }
            else
            {
                try
                {
                    return LoadPreviewMagick(filePath, maxWidth, progress);
                }
                catch
                {
                    return LoadPreviewWic(filePath, maxWidth, progress);
                }
            }
        }

        if (MagickFormats.Contains(extension))
        {
            // The Ghostscript check sits outside the try, so an exception from it escapes instead
            // of triggering the WIC fallback.
            EnsureGhostscriptAvailable(extension);

            try
            {
                return LoadPreviewMagick(filePath, maxWidth, progress);
            }
            catch
            {
                return LoadPreviewWic(filePath, maxWidth, progress);
            }
        }

        // TIFF reaches this dedicated loader only when its extension is in none of the RAW, HEIF
        // or Magick sets checked above.
        if (extension == ".tiff" || extension == ".tif")
        {
            return LoadPreviewTiffFile(filePath, maxWidth, progress);
        }

        // Vips formats fall back to WIC when NetVips throws.
        if (VipsFormats.Contains(extension))
        {
            try
            {
                return LoadPreviewVips(filePath, maxWidth, progress);
            }
            catch
            {
                return LoadPreviewWic(filePath, maxWidth, progress);
            }
        }

        if (extension == ".pdf")
        {
            return LoadPreviewPdf(filePath, maxWidth, progress);
        }

        // Any extension not matched above goes straight to WIC, with no fallback.
        return LoadPreviewWic(filePath, maxWidth, progress);
    }

    /// <summary>
    /// Loads a downsized preview intended as instant feedback while the full decode is
    /// still running. <b>Only</b> attempted for HEIF containers (HEIC/HEIF).
    ///
    /// <para>Returns whatever the best available preview is, in order:
    /// <list type="number">
    ///   <item>The Windows Shell preview bitmap, if it is plausible and at least 1024 px.</item>
    ///   <item>Otherwise the larger of the shell bitmap and the smallest embedded WIC thumbnail.</item>
    /// </list></para>
    /// </summary>
    public static BitmapSource? TryLoadInstantPreview(string filePath, string extension, int nativeWidth, int nativeHeight)
    {
        // The extension is filtered before any path mapping or file access, so non-HEIF calls
        // return quickly.
        var extLower = extension.ToLowerInvariant();
        if (!HeifFormats.Contains(extLower))
        {
            return null;
        }

        try
        {
            filePath = MapSourcePath(filePath);
            // HEIF files that IsHeifHdrPq flags are excluded, as are paths that do not exist after
            // mapping.
            if (!File.Exists(filePath) || !IsHeifEligibleForInstantPreview(filePath))
            {
                return null;
            }

            // Priority 1: shell preview bitmap.
            var shellBitmap = Services.ShellItemService.TryGetPreviewBitmap(
                filePath,
                ShellInstantPreviewRequestPx,
                thumbnailOnly: false,
                skipExpensiveJpegExtraction: true);
            // A shell bitmap whose size or aspect ratio does not fit the native dimensions is
            // discarded before size comparison, so it cannot win either priority.
            if (!IsPlausiblePreviewFor(shellBitmap, nativeWidth, nativeHeight))
            {
                shellBitmap = null;
            }

            if (shellBitmap != null && (Math.Max(shellBitmap.PixelWidth, shellBitmap.PixelHeight) >= GoodInstantPreviewEdgePx))
            {
                return shellBitmap;
            }

            // Priority 2: smallest embedded WIC thumbnail.
            var wicThumb = TryLoadEmbeddedWicThumbnail(filePath, maxSize: 0);
            if (!IsPlausiblePreviewFor(wicThumb, nativeWidth, nativeHeight))
            {
                wicThumb = null;
            }

            // Return the larger of the two if both succeeded; otherwise whichever
            // succeeded.
            if (shellBitmap != null && wicThumb != null)
            {
                // A strictly larger WIC thumbnail replaces the shell bitmap. On a tie of longest
                // edges, the shell bitmap is kept.
                return Math.Max(wicThumb.PixelWidth, wicThumb.PixelHeight) >
                       Math.Max(shellBitmap.PixelWidth, shellBitmap.PixelHeight)
                    ? wicThumb
                    : shellBitmap;
            }

            return shellBitmap ?? wicThumb;
        }
        catch
        {
            // Best-effort fast path. Fall through to the regular async preview load.
        }

        return null;
    }

    /// <summary>
    /// Decodes a HEIF file through WIC at the requested longest edge without reporting progress.
    /// Non-HEIF extensions, non-positive targets, missing files, files WIC is not eligible for, and
    /// any exception all return null.
    /// </summary>
    public static BitmapSource? TryLoadIntermediatePreview(
        string filePath,
        string extension,
        int targetLongestEdgePx)
    {
        var extLower = extension.ToLowerInvariant();
        if (!HeifFormats.Contains(extLower) || targetLongestEdgePx <= 0)
        {
            return null;
        }

        try
        {
            filePath = MapSourcePath(filePath);
            if (!File.Exists(filePath) || !IsHeifEligibleForWicDecode(filePath))
            {
                return null;
            }

            return LoadPreviewWic(filePath, targetLongestEdgePx, progress: null).Bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Instant previews are allowed for every HEIF file except those IsHeifHdrPq reports as HDR PQ.
    /// </summary>
    private static bool IsHeifEligibleForInstantPreview(string filePath)
    {
        return !IsHeifHdrPq(filePath);
    }

    /// <summary>
    /// Rejects null or zero-sized bitmaps and anything whose longest edge is under
    /// MinInstantPreviewEdgePx. It then requires the aspect ratio to be within 6 percent (relative)
    /// of the native ratio. Example: native 4000x3000 gives 1.333 with a tolerance of 0.08. A
    /// 1024x768 preview passes, but 1024x1024 (ratio 1.0) fails. Because width and height are not
    /// swapped here, a preview stored in the other orientation also fails.
    /// </summary>
    private static bool IsPlausiblePreviewFor(BitmapSource? preview, int nativeWidth, int nativeHeight)
    {
        if (preview is null || preview.PixelWidth <= 0 || preview.PixelHeight <= 0)
        {
            return false;
        }

        var longest = Math.Max(preview.PixelWidth, preview.PixelHeight);
        if (longest < MinInstantPreviewEdgePx)
        {
            return false;
        }

        // If the caller didn't have reliable native dims to compare against, accept
        // what we got.
        if (nativeWidth <= 0 || nativeHeight <= 0)
        {
            return true;
        }

        var expectedRatio = (double)nativeWidth / nativeHeight;
        var previewRatio = (double)preview.PixelWidth / preview.PixelHeight;
        // The tolerance scales with the expected ratio, so wide panoramas get a proportionally
        // wider band than square images.
        return Math.Abs(previewRatio - expectedRatio) <= expectedRatio * 0.06;
    }

    /// <summary>
    /// Tries cheap sources first, in this order: embedded RAW previews, embedded Photoshop
    /// thumbnails, HEIF WIC thumbnails, and EXIF thumbnails for JPEG and TIFF. The first hit is
    /// resized to maxSize. Next comes a Photoshop composite, then a cost guard, and only then a
    /// full LoadPreview. Any failure on the last step returns null.
    /// </summary>
    public static BitmapSource? LoadThumbnail(string filePath, int maxSize = 96)
    {
        if (maxSize <= 0 || !File.Exists(filePath))
        {
            return null;
        }

        // File.Exists above checks the caller's path, and a fresh proxy from the cache is then
        // preferred over the mapped source path. Every later step reads the proxy when one exists.
        filePath = LargeImageProxyCacheService.TryGetFreshProxy(filePath) ?? MapSourcePath(filePath);
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        BitmapSource? thumbnail = null;

        if (RawFormats.Contains(extension))
        {
            thumbnail = TryLoadEmbeddedRawPreviewMagick(filePath, maxSize, includeEmbeddedExifThumbnail: true, preferLargeCameraPreview: false)
                ?? TryLoadEmbeddedRawThumbnail(filePath, maxSize);
        }

        if (thumbnail is null && PhotoshopFileReader.IsPhotoshopExtension(extension))
        {
            // Fast path for files that already carry an embedded Photoshop thumbnail.
            thumbnail = PhotoshopFileReader.TryReadEmbeddedThumbnail(filePath);
        }

        if (thumbnail is null && PrefersWicHeifDecode(filePath, extension, maxSize))
        {
            thumbnail = TryLoadEmbeddedWicThumbnail(filePath, maxSize);
        }

        // The "or" here is a pattern combinator on extension, so the null check applies to the
        // whole group of five extensions.
        if (thumbnail is null && extension is ".jpg" or ".jpeg" or ".jfif" or ".tif" or ".tiff")
        {
            thumbnail = TryLoadEmbeddedExifThumbnail(filePath, maxSize);
        }

        if (thumbnail is not null)
        {
            return ResizeBitmapToBounds(thumbnail, maxSize);
        }

        // Composite fallback for Photoshop files without an embedded thumbnail: read a
        // downsampled composite directly instead of decoding the full layer stack.
        if (PhotoshopFileReader.IsPhotoshopExtension(extension)
            && PhotoshopFileReader.TryReadCompositeInfo(filePath, out var psCompositeInfo)
            && psCompositeInfo is not null
            && psCompositeInfo.CanStreamComposite)
        {
            var compositeThumb = PhotoshopFileReader.TryReadDownsampledComposite(filePath, psCompositeInfo, maxSize);
            if (compositeThumb is not null)
            {
                return ResizeBitmapToBounds(compositeThumb, maxSize);
            }
        }

        // Files judged too expensive return null instead of triggering a full decode just to make
        // a small thumbnail.
        if (IsTooExpensiveForThumbnail(filePath, extension))
        {
            return null;
        }

        try
        {
            // maxSize is passed as LoadPreview's maxWidth. LoadPreview resets the pending load
            // diagnostics when it starts.
            return ResizeBitmapToBounds(LoadPreview(filePath, maxSize).Bitmap, maxSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Formats with a cheap preview capability are never too expensive. For the rest, a size of 200
    /// million pixels or more, or a file of 1 GiB or more, counts as too expensive. Any exception
    /// gives false, so the thumbnail decode is still attempted. The probe's bool result is ignored.
    /// </summary>
    private static bool IsTooExpensiveForThumbnail(string filePath, string extension)
    {
        var capability = GetCapabilityInfo(extension);
        if (capability.SupportsCheapPreview)
        {
            return false;
        }

        try
        {
            TryProbeNativeSize(filePath, extension, out var width, out var height);
            // The multiplication is done in long so that large sizes cannot overflow int. For
            // example, 50000x50000 is 2.5 billion, above int.MaxValue.
            if ((long)width * height >= 200000000)
            {
                return true;
            }

            var fileInfo = new FileInfo(filePath);
            return fileInfo.Length >= 1024L * 1024L * 1024L;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes a thumbnail-quality <see cref="BitmapSource"/> from an in-memory byte buffer.
    /// RAW formats go through a temporary file, then the embedded EXIF thumbnail is tried,
    /// then WIC frame decode for common formats, and finally the regular byte-level
    /// preview loader.
    /// </summary>
    public static BitmapSource? LoadThumbnail(byte[] fileBytes, string extension, int maxSize = 96)
    {
        // A null buffer is not guarded and would throw on Length.
        if (maxSize <= 0 || fileBytes.Length == 0)
        {
            return null;
        }

        var ext = extension.ToLowerInvariant();

        if (RawFormats.Contains(ext))
        {
            try
            {
                // RAW bytes return null when the temp-file path throws, and none of the later
                // tiers are tried for them.
                return LoadThumbnailFromBytesViaTempFile(fileBytes, ext, maxSize);
            }
            catch
            {
                return null;
            }
        }

        // Tier 1: embedded EXIF thumbnail.
        BitmapSource? exifThumb = null;
        if (ext is ".jpg" or ".jpeg" or ".jfif" or ".tif" or ".tiff")
        {
            exifThumb = TryLoadEmbeddedExifThumbnail(fileBytes, ext, maxSize);
        }
        // The EXIF thumbnail is returned as is, without the ResizeBitmapToBounds pass the other
        // tiers apply.
        if (exifThumb != null)
        {
            return exifThumb;
        }

        // Tier 2: WIC frame decode for the standard set.
        if (ext is ".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".jfif" or ".tiff")
        {
            try
            {
                return ResizeBitmapToBounds(
                    LoadPreviewWicFromBytes(fileBytes, maxWidth: maxSize, progress: null, extension: ext).Bitmap,
                    maxSize);
            }
            catch
            {
                // TIFF decode failures skip the general preview fallback below.
                if (ext == ".tif" || ext == ".tiff")
                {
                    return null;
                }
            }
        }

        // Tier 3: general preview fallback.
        try
        {
            return ResizeBitmapToBounds(LoadPreview(fileBytes, ext, maxSize).Bitmap, maxSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Crops one region of a tiled-capable image at the requested output size. It validates the
    /// extension, configures the NetVips runtime, and opens a TiledSourceLevels pyramid for the
    /// page. The pyramid is disposed when the method returns.
    /// </summary>
    public static BitmapSource LoadTiledRegion(
        string filePath,
        string sourceExtension,
        int page,
        Int32Rect sourceRect,
        int outputWidthPx,
        int outputHeightPx)
    {
        var mappedPath = MapSourcePath(filePath);
        // The extension is re-derived only when mapping returned a different string instance.
        // Otherwise the caller's extension is kept, even if it differs in case from the path.
        if (!ReferenceEquals(mappedPath, filePath))
        {
            filePath = mappedPath;
            sourceExtension = Path.GetExtension(mappedPath);
        }

        var extension = sourceExtension.ToLowerInvariant();
        if (!TiledVipsFormats.Contains(extension))
        {
            // Unsupported extensions throw before the NetVips runtime is configured or any file is
            // opened.
            throw new NotSupportedException($"Tiled region loading is not supported for {extension}.");
        }

        ConfigureVipsRuntime();

        using var source = new TiledSourceLevels(filePath, extension, page);
        return CropTiledRegionFromLevels(source, sourceRect, outputWidthPx, outputHeightPx);
    }

    /// <summary>
    /// Batch form of <see cref="LoadTiledRegion"/>: opens the pyramid once and extracts every
    /// region in <paramref name="requests"/> from it, keyed by each request's Id.
    /// </summary>
    internal static Dictionary<string, BitmapSource?> LoadTiledRegions(
        string filePath,
        string sourceExtension,
        int page,
        IReadOnlyList<(string Id, Int32Rect SourceRect, int OutputWidthPx, int OutputHeightPx)> requests,
        CancellationToken token = default)
    {
        var mappedPath = MapSourcePath(filePath);
        if (!ReferenceEquals(mappedPath, filePath))
        {
            filePath = mappedPath;
            sourceExtension = Path.GetExtension(mappedPath);
        }

        var extension = sourceExtension.ToLowerInvariant();
        if (!TiledVipsFormats.Contains(extension))
        {
            throw new NotSupportedException($"Tiled region loading is not supported for {extension}.");
        }

        // Extension validation and runtime configuration run even when the request list is empty.
        ConfigureVipsRuntime();

        var results = new Dictionary<string, BitmapSource?>(requests.Count, StringComparer.Ordinal);
        if (requests.Count == 0)
        {
            // An empty request list returns before the pyramid is opened, so no file is read.
            return results;
        }

        using var source = new TiledSourceLevels(filePath, extension, page);
        foreach (var request in requests)
        {
            // Cancellation is checked only between regions. A cancelled call returns a partial
            // dictionary, and regions not yet reached are absent rather than null.
            if (token.IsCancellationRequested)
            {
                break;
            }

            results[request.Id] = CropTiledRegionFromLevels(
                source,
                request.SourceRect,
                request.OutputWidthPx,
                request.OutputHeightPx);
        }

        return results;
    }

    /// <summary>
    /// Picks the pyramid level that matches the output-to-source scale and crops from it. The scale
    /// is the larger of the two axis ratios, so the level is detailed enough for the more demanding
    /// axis. Example: a 4000x2000 source rectangle drawn at 1000x400 gives max(0.25, 0.2) = 0.25. A
    /// rectangle with zero width or height uses scale 1.0.
    /// </summary>
    private static BitmapSource CropTiledRegionFromLevels(
        TiledSourceLevels source,
        Int32Rect sourceRect,
        int outputWidthPx,
        int outputHeightPx)
    {
        var linearScale = sourceRect.Width > 0 && sourceRect.Height > 0
            ? Math.Max((double)outputWidthPx / sourceRect.Width, (double)outputHeightPx / sourceRect.Height)
            : 1.0;

        var (level, levelScaleX, levelScaleY) = source.GetLevelFor(linearScale);

        // Load from the coarser level and crop there - skips a large full-resolution resize and
        // allocation when the current zoom only needs a downsampled view.
        if (levelScaleX >= 0.9999 && levelScaleY >= 0.9999)
        {
            // The chosen level is still full resolution, so crop directly from source coordinates.
            return CropTiledImage(level, sourceRect, outputWidthPx, outputHeightPx);
        }

        // The selected level is coarser, so remap the requested rectangle into the level's own
        // coordinate space before cropping and resizing down to the final output size.
        var levelX = (int)Math.Round(sourceRect.X * levelScaleX);
        // Each edge is rounded on its own rather than by rounding a width, so adjacent tiles that
        // share a boundary map to the same level column. Example at 0.25: X 1001 and width 2000
        // give left round(250.25)=250 and right round(750.25)=750, so the width is 500.
        var levelY = (int)Math.Round(sourceRect.Y * levelScaleY);
        var levelRight = (int)Math.Round((sourceRect.X + sourceRect.Width) * levelScaleX);
        var levelBottom = (int)Math.Round((sourceRect.Y + sourceRect.Height) * levelScaleY);
        // Max(1, ...) keeps a very small rectangle from collapsing to zero size when its edges
        // round to the same level pixel.
        var levelRect = new Int32Rect(
            levelX,
            levelY,
            Math.Max(1, levelRight - levelX),
            Math.Max(1, levelBottom - levelY));

        return CropTiledImage(level, levelRect, outputWidthPx, outputHeightPx);
    }

    /// <summary>
    /// Clamps the rectangle into the image, adds a one-pixel border where the image extends past
    /// the rectangle, and resamples to the output size. It sharpens after a downscale, then trims
    /// the scaled border off. Intermediate images are disposed in finally, and the padded crop is
    /// disposed by its using at method exit.
    /// </summary>
    private static BitmapSource CropTiledImage(
        Image image,
        Int32Rect sourceRect,
        int outputWidthPx,
        int outputHeightPx)
    {
        // Source rects are produced by callers in image-level coordinates. Clamp them once more
        // here so the final VipsToBitmapSource call never sees an out-of-range crop.
        var x = Math.Clamp(sourceRect.X, 0, Math.Max(0, image.Width - 1));
        var y = Math.Clamp(sourceRect.Y, 0, Math.Max(0, image.Height - 1));
        // x is at most Width-1, so Width-x is at least 1. The clamp bounds therefore stay ordered
        // for any non-empty image.
        var width = Math.Clamp(sourceRect.Width, 1, image.Width - x);
        var height = Math.Clamp(sourceRect.Height, 1, image.Height - y);

        // Add a small anti-bleed ring before resampling. The ring shrinks at image
        // edges to match the clamped source rect.
        var padLeft = x > 0 ? 1 : 0;
        var padTop = y > 0 ? 1 : 0;
        // A pad is added only on sides where pixels exist beyond the rectangle, so the padded crop
        // never leaves the image.
        var padRight = x + width < image.Width ? 1 : 0;
        var padBottom = y + height < image.Height ? 1 : 0;

        using var padded = image.Crop(x - padLeft, y - padTop, width + padLeft + padRight, height + padTop + padBottom);

        Image working = padded;
        Image? resized = null;
        Image? sharpened = null;
        Image? paddedCrop = null;

        try
        {
            // If the requested output does not match the final crop size, resize the
            // padded source first.
            var scaleX = outputWidthPx > 0 ? (double)outputWidthPx / width : 1.0;
            var scaleY = outputHeightPx > 0 ? (double)outputHeightPx / height : 1.0;

            if (outputWidthPx > 0
                && outputHeightPx > 0
                && (Math.Abs(scaleX - 1.0) > 0.001 || Math.Abs(scaleY - 1.0) > 0.001))
            {
                resized = working.Resize(scaleX, vscale: scaleY);
                working = resized;

                // Sharpening runs only on downscales, with sigma 0.5. An upscale returns the
                // resized image unsharpened.
                if (scaleX < 0.999 || scaleY < 0.999)
                {
                    sharpened = working.Sharpen(sigma: 0.5, m1: 0.0, m2: 3.0);
                    working = sharpened;
                }
            }

            // The scaled pad offset is rounded and then clamped so the output-sized window fits.
            // Example: a one-pixel pad at scale 0.25 rounds to offset 0, while at scale 4 it
            // becomes 4.
            var paddedCropX = Math.Clamp((int)Math.Round(padLeft * scaleX), 0, Math.Max(0, working.Width - Math.Max(1, outputWidthPx)));
            var paddedCropY = Math.Clamp((int)Math.Round(padTop * scaleY), 0, Math.Max(0, working.Height - Math.Max(1, outputHeightPx)));
            // Width and height are the requested output size, limited to what remains of the
            // working image past the offset, and never less than 1.
            var paddedCropWidth = Math.Clamp(Math.Max(1, outputWidthPx), 1, Math.Max(1, working.Width - paddedCropX));
            var paddedCropHeight = Math.Clamp(Math.Max(1, outputHeightPx), 1, Math.Max(1, working.Height - paddedCropY));

            // The trim crop is skipped when the window already covers the whole working image.
            if (paddedCropX > 0 || paddedCropY > 0 || paddedCropWidth != working.Width || paddedCropHeight != working.Height)
            {
                paddedCrop = working.Crop(paddedCropX, paddedCropY, paddedCropWidth, paddedCropHeight);
                working = paddedCrop;
            }

            // The conversion runs before finally disposes the intermediate images and before the
            // using disposes the padded crop.
            return VipsToBitmapSourceWithIcc(working);
        }
        finally
        {
            paddedCrop?.Dispose();
            sharpened?.Dispose();
            resized?.Dispose();
        }
    }
}
