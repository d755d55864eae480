/*
 * Finds and decodes the JPEG or other bitmap previews that RAW and TIFF-shaped files embed, so a
 * viewer can skip a slow full RAW decode when a good-enough preview exists. Candidates come from
 * several sources: the Magick.NET "dng:thumbnail" profile, Exif preview offset/length tag pairs,
 * the IFD1 Exif thumbnail and WIC frame thumbnails. Raw bytes from every source go through one
 * shared path: signature sniffing, a WIC decode, Exif orientation, then a square bound resize.
 * Nikon files whose makernote reports a high-efficiency compression marker prefer the embedded
 * preview over LibRaw, which also stays as a corruption fallback. In-memory byte loads are routed
 * through uniquely named temporary files that are deleted after each call.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Ember.Models;
using ImageMagick;
using ImageMagick.Formats;
using LibRaw = Sdcb.LibRaw;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;

namespace Ember.Services;

public static partial class ImageLoadService
{
    private static (BitmapSource image, int width, int height)? TryLoadPreviewRawEmbedded(
        string filePath, int maxWidth, int orientation, IProgress<double>? progress)
    {
        // The preview is read at full size here so its real pixel dimensions can be recorded and
        // returned before it is shrunk to maxWidth.
        var embedded = TryLoadEmbeddedRawPreviewForViewer(filePath, int.MaxValue);
        if (embedded == null)
            return null;

        var previewW = embedded.PixelWidth;
        var previewH = embedded.PixelHeight;
        // This runs before the resize, so the captured render info describes the embedded preview
        // at its stored size.
        CaptureCameraPreviewRenderInfo(filePath, previewW, previewH, false);
        // The returned width and height stay the unresized preview size, not the size of the
        // bitmap actually shown.
        var resized = ResizeBitmapToBounds(embedded, maxWidth);
        return FinishRawEmbeddedPreview(resized, previewW, previewH, orientation, progress);
    }

    private static (BitmapSource image, int width, int height) FinishRawEmbeddedPreview(
        BitmapSource displayBitmap, int previewWidth, int previewHeight, int orientation, IProgress<double>? progress)
    {
        progress?.Report(1.0);
        return EnsureQuarterTurnExifOrientation(displayBitmap, previewWidth, previewHeight, orientation);
    }

    public static bool IsRawFormat(string filePath)
    {
        return RawFormats.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Skips slow LibRaw full demosaic when an embedded RAW preview already matches the sensor.
    /// </summary>
    private static BitmapSource? TryLoadRawEmbeddedPreviewInsteadOfDecode(string filePath, out bool cameraKnown)
    {
        // The return value rests on two inputs. A known camera in FullDecode mode always returns
        // null so the caller does the demosaic. FastDecode accepts the preview if its long edge
        // reaches MinEmbeddedPreviewLongEdgePx. In any other mode the preview must cover a share
        // of the sensor's long side, unless the sensor size cannot be probed, in which case the
        // preview is accepted.
        cameraKnown = LibRawKnowsCamera(filePath);
        var mode = GetEffectiveRawDecodeMode(filePath);
        if (cameraKnown && mode == RawDecodeMode.FullDecode)
            return null;

        var embedded = TryLoadEmbeddedRawPreviewForViewer(filePath, int.MaxValue);
        if (embedded == null)
            return null;

        var largestSide = Math.Max(embedded.PixelWidth, embedded.PixelHeight);
        if (mode == RawDecodeMode.FastDecode)
        {
            if (largestSide < MinEmbeddedPreviewLongEdgePx)
                return null;
            return embedded;
        }

        // A failed probe or a zero sensor size leaves nothing to compare against, so the preview
        // is used as is.
        if (!TryProbeNativeSizeMagick(filePath, out var sensorW, out var sensorH) || sensorW <= 0 || sensorH <= 0)
            return embedded;

        // Example: with a 6000x4000 sensor, the preview's longest side must be at least 6000 times
        // MinUnknownCameraPreviewCoverage.
        if (largestSide < Math.Max(sensorW, sensorH) * MinUnknownCameraPreviewCoverage)
            return null;

        return embedded;
    }

    private static bool LibRawKnowsCamera(string filePath)
    {
        try
        {
            using var ctx = LibRaw.RawContext.OpenFile(filePath);
            var mult = ctx.CameraMultipler;
            // A camera counts as known only when LibRaw reports at least three multipliers and the
            // first three are all positive.
            return mult.Count >= 3 && mult[0] > 0f && mult[1] > 0f && mult[2] > 0f;
        }
        catch
        {
            // If LibRaw cannot open the file, the camera is treated as known. In FullDecode mode
            // that sends the caller to the regular decode path instead of the preview.
            return true;
        }
    }

    private static BitmapSource? TryLoadEmbeddedRawPreviewForViewer(string filePath, int maxSize)
    {
        // The Magick DNG thumbnail is tried first with no minimum size. The Exif tag-pair scan
        // runs only when that yields nothing.
        var magick = TryLoadEmbeddedRawPreviewMagick(filePath, maxSize, requireMinSize: false, captureColorPipelineDebugInfo: true);
        if (magick != null)
            return magick;
        return TryLoadEmbeddedTiffPreview(filePath, maxSize);
    }

    /// <summary>
    /// Walks the Exif directories of a TIFF-shaped file for known preview offset/length tag pairs and
    /// decodes the largest payload that starts with a JPEG SOI marker. Covers files whose embedded
    /// preview <see cref="TryLoadEmbeddedRawPreviewMagick"/> can't see.
    /// </summary>
    private static BitmapSource? TryLoadEmbeddedTiffPreview(string filePath, int maxSize)
    {
        try
        {
            var directories = ReadMetadataDirectoriesForExif(filePath);
            var fileLength = new FileInfo(filePath).Length;
            // Only the single largest in-bounds candidate is kept. A later pair replaces it only
            // with a strictly larger length.
            long chosenOffset = 0;
            long chosenLength = 0;

            foreach (var dir in directories.OfType<ExifDirectoryBase>())
            {
                foreach (var (offsetTag, lengthTag) in EmbeddedTiffPreviewTagPairs)
                {
                    // Either tag of a pair being absent, zero, negative or multi-valued skips that
                    // pair.
                    if (!TryGetFirstUInt32(dir, offsetTag, out var offset)) continue;
                    if (!TryGetFirstUInt32(dir, lengthTag, out var length)) continue;
                    if (length <= chosenLength) continue;
                    // Sanity floor: skip degenerate previews that would just upscale to noise.
                    if (length < 4096) continue;
                    // Offset zero and payloads that would run past the end of the file are
                    // rejected before any read, so ReadExactly below cannot hit end of stream for
                    // a valid file.
                    if (offset == 0 || offset + length > fileLength) continue;
                    chosenOffset = offset;
                    chosenLength = length;
                }
            }

            if (chosenLength <= 0)
                return null;

            var bytes = new byte[chosenLength];
            using (var stream = File.OpenRead(filePath))
            {
                stream.Seek(chosenOffset, SeekOrigin.Begin);
                stream.ReadExactly(bytes);
            }

            // Only the chosen payload is checked for the JPEG start bytes. If it fails, null is
            // returned without falling back to a smaller candidate.
            if (bytes.Length < 3 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF)
                return null;

            return DecodeEmbeddedThumbnail(bytes, filePath, maxSize,
                requireMinSize: false, preserveColorProfile: false, captureColorPipelineDebugInfo: false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Succeeds only for a tag that holds a single value readable as a positive Int32. A
    /// one-element array still qualifies, but longer arrays are refused, so offset/length pairs
    /// with several strips are ignored.
    /// </summary>
    private static bool TryGetFirstUInt32(MetadataExtractor.Directory directory, int tagType, out long value)
    {
        value = 0;
        if (!directory.ContainsTag(tagType))
            return false;

        var obj = directory.GetObject(tagType);
        if (obj is null or Array { Length: not 1 })
            return false;

        if (!directory.TryGetInt32(tagType, out var intValue) || intValue <= 0)
            return false;

        value = intValue;
        return true;
    }

    private static BitmapSource? TryLoadEmbeddedRawPreviewMagick(
        string filePath, int maxSize, bool requireMinSize = true, bool captureColorPipelineDebugInfo = false,
        bool includeEmbeddedExifThumbnail = false, bool preferLargeCameraPreview = true)
    {
        // Without a preference for the large camera preview, the small EXIF (IFD1) thumbnail is
        // tried first; it is used when it already reaches maxSize.
        if (includeEmbeddedExifThumbnail && !preferLargeCameraPreview && TryLoadEmbeddedExifThumbnail(filePath, maxSize) is { } exifThumbnail)
            return exifThumbnail;
        try
        {
            // Ping with ReadThumbnail set reads the file's metadata and exposes the embedded
            // thumbnail as the "dng:thumbnail" profile, without demosaicing the sensor data.
            using var image = new MagickImage();
            var defines = new DngReadDefines { ReadThumbnail = true };
            image.Settings.SetDefines(defines);
            image.Ping(filePath);
            var thumbnailProfile = image.GetProfile("dng:thumbnail");
            // A missing or empty profile returns null. Any Magick exception is also swallowed into
            // null, so callers only ever see a bitmap or null.
            if (thumbnailProfile?.ToByteArray() is not { Length: > 0 } bytes)
                return null;
            // preserveColorProfile follows the debug flag: viewer loads keep the preview's
            // embedded color profile, while plain thumbnail loads ignore it.
            return DecodeEmbeddedThumbnail(
                bytes,
                filePath,
                maxSize,
                requireMinSize,
                preserveColorProfile: captureColorPipelineDebugInfo,
                captureColorPipelineDebugInfo: captureColorPipelineDebugInfo);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource? TryLoadEmbeddedWicThumbnail(string filePath, int maxSize)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);
            if (decoder.Frames.Count == 0)
                return null;

            // The first frame's thumbnail is preferred over the container-level one. Unlike
            // DecodeEmbeddedThumbnail, this path refuses any thumbnail whose long side is below
            // maxSize.
            var thumbnail = decoder.Frames[0].Thumbnail ?? decoder.Thumbnail;
            if (thumbnail == null || Math.Max(thumbnail.PixelWidth, thumbnail.PixelHeight) < maxSize)
                return null;

            // CachedBitmap with OnLoad copies the pixels now, so the bitmap stays valid after the
            // using block closes the file stream; Freeze then lets it cross threads.
            var detached = new CachedBitmap(thumbnail, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            detached.Freeze();
            return ApplyExifOrientation(detached, ReadDisplayOrientation(filePath));
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource? TryLoadEmbeddedExifThumbnail(string filePath, int maxSize)
    {
        try
        {
            var directories = ReadMetadataDirectoriesForExif(filePath);
            var thumb = directories.OfType<ExifThumbnailDirectory>().FirstOrDefault();
            if (thumb == null || !thumb.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength))
                return null;

            var lengthObj = thumb.GetObject(ExifThumbnailDirectory.TagThumbnailLength);
            // The length tag can arrive as several integer types. The checked casts throw on
            // overflow, and the catch below turns that into null.
            var byteCount = lengthObj switch
            {
                int i => i,
                long l => checked((int)l),
                uint u => checked((int)u),
                ushort s => s,
                _ => 0
            };
            if (byteCount <= 0)
                return null;

            using var fs = File.OpenRead(filePath);
            // Only the first 64 KiB is scanned for the Exif header. A JPEG whose "Exif\0\0" marker
            // lies beyond that yields no offset and no thumbnail.
            var head = new byte[(int)Math.Min(fs.Length, 65536)];
            fs.ReadExactly(head);
            var offset = GetThumbnailFileOffset(thumb, head);
            if (offset == null || offset < 0)
                return null;

            // Checking offset plus length against the file length keeps the following ReadExactly
            // from reading past end of file on a corrupt tag.
            if ((long)offset + byteCount > fs.Length)
                return null;

            fs.Position = offset.Value;
            var buffer = new byte[byteCount];
            fs.ReadExactly(buffer);
            return DecodeEmbeddedThumbnail(buffer, filePath, maxSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same IFD1 extraction as the path overload, but it works on an in-memory copy of the whole
    /// file and reads orientation from those bytes using the given extension.
    /// </summary>
    private static BitmapSource? TryLoadEmbeddedExifThumbnail(byte[] fileBytes, string extension, int maxSize)
    {
        try
        {
            using var stream = new MemoryStream(fileBytes);
            var directories = ImageMetadataReader.ReadMetadata(stream);
            var thumb = directories.OfType<ExifThumbnailDirectory>().FirstOrDefault();
            if (thumb == null || !thumb.ContainsTag(ExifThumbnailDirectory.TagThumbnailLength))
                return null;

            var lengthObj = thumb.GetObject(ExifThumbnailDirectory.TagThumbnailLength);
            var len = lengthObj switch
            {
                int i => i,
                long l => checked((int)l),
                uint u => checked((int)u),
                ushort s => s,
                _ => 0
            };
            if (len <= 0)
                return null;

            var offset = GetThumbnailFileOffset(thumb, fileBytes);
            if (offset == null || offset < 0 || (long)offset + len > fileBytes.Length)
                return null;

            var buffer = new byte[len];
            Buffer.BlockCopy(fileBytes, offset.Value, buffer, 0, len);
            return DecodeEmbeddedThumbnail(buffer, ReadExifOrientation(fileBytes, extension), maxSize);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The IFD1 thumbnail offset is stored relative to the TIFF header, which starts a TIFF file and
    /// follows "Exif\0\0" in a JPEG's APP1 segment.
    /// </summary>
    private static int? GetThumbnailFileOffset(ExifThumbnailDirectory thumb, ReadOnlySpan<byte> head)
    {
        // A missing offset tag gives null. For any file not starting with the JPEG start bytes,
        // such as a TIFF-based RAW, the tag value is returned unchanged as the file offset.
        if (!thumb.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out var offset))
            return null;
        if (head.Length < 2 || head[0] != 0xFF || head[1] != 0xD8)
            return offset;
        var exifHeader = head.IndexOf("Exif\0\0"u8);
        // Example: a tag offset of 8 with "Exif\0\0" found at index 24 gives a file offset of 8 +
        // 24 + 6 = 38, because the TIFF header follows the six-byte marker.
        return exifHeader < 0 ? null : offset + exifHeader + 6;
    }

    private static BitmapSource? DecodeEmbeddedThumbnail(
        byte[] bytes, string filePath, int maxSize, bool requireMinSize = true, bool preserveColorProfile = false,
        bool captureColorPipelineDebugInfo = false)
    {
        // The path overload only resolves the display orientation from the file and then delegates
        // everything else.
        return DecodeEmbeddedThumbnail(
            bytes,
            ReadDisplayOrientation(filePath),
            maxSize,
            requireMinSize,
            preserveColorProfile,
            captureColorPipelineDebugInfo);
    }

    private static BitmapSource? DecodeEmbeddedThumbnail(
        byte[] bytes, int orientation, int maxSize, bool requireMinSize = true, bool preserveColorProfile = false,
        bool captureColorPipelineDebugInfo = false)
    {
        try
        {
            // Bytes with no recognised signature return null before any WIC decoder is created.
            if (!TryDetectBitmapContainer(bytes, out var container))
                return null;

            var decoded = LoadEmbeddedThumbnailBitmap(bytes, container, preserveColorProfile);
            // The minimum-size test uses the long side, which a quarter-turn rotation does not
            // change, so it is valid before orientation is applied.
            if (requireMinSize && Math.Max(decoded.PixelWidth, decoded.PixelHeight) < maxSize)
                return null;

            if (captureColorPipelineDebugInfo)
                CaptureColorPipelineDebugInfo(CreateEmbeddedRawPreviewColorPipelineDebugInfo(bytes));

            // Orientation is applied before the resize. The bound is a square of maxSize, so a
            // rotated bitmap gets the same scale either way.
            return ResizeBitmapToBounds(ApplyExifOrientation(decoded, orientation), maxSize);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapSource LoadEmbeddedThumbnailBitmap(byte[] bytes, BitmapContainerKind container, bool preserveColorProfile)
    {
        // Bmp and Icon pass this guard too. Only bytes that TryDetectBitmapContainer could not
        // classify are refused here.
        if (container == BitmapContainerKind.Unknown)
            throw new NotSupportedException("Unsupported embedded thumbnail container");

        using var stream = new MemoryStream(bytes);
        var createOptions = preserveColorProfile
            ? BitmapCreateOptions.PreservePixelFormat
            : BitmapCreateOptions.IgnoreColorProfile;
        // OnLoad decodes the pixels immediately, which is required because the MemoryStream is
        // disposed when this method returns.
        var decoder = BitmapDecoder.Create(stream, createOptions, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
            throw new InvalidOperationException("Embedded thumbnail has no frames.");

        var frame = decoder.Frames[0];
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Bmp, Icon and Unknown map to null, so only the four listed containers get a file extension.
    /// </summary>
    private static string? MapEmbeddedThumbnailContainerToExtension(BitmapContainerKind container)
    {
        return container switch
        {
            BitmapContainerKind.Jpeg => ".jpg",
            BitmapContainerKind.Png => ".png",
            BitmapContainerKind.Gif => ".gif",
            BitmapContainerKind.Tiff => ".tiff",
            _ => null
        };
    }

    /// <summary>
    /// Signatures are tested in order: JPEG, PNG, GIF (both 87a and 89a), BMP, TIFF in either byte
    /// order, then icon/cursor. Inputs shorter than four bytes always return false.
    /// </summary>
    private static bool TryDetectBitmapContainer(byte[] bytes, out BitmapContainerKind container)
    {
        container = BitmapContainerKind.Unknown;
        if (bytes.Length < 4)
            return false;

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            container = BitmapContainerKind.Jpeg;
            return true;
        }

        if (bytes.Length >= 8
            && bytes[0] == 0x89
            && bytes[1] == 0x50
            && bytes[2] == 0x4E
            && bytes[3] == 0x47
            && bytes[4] == 0x0D
            && bytes[5] == 0x0A
            && bytes[6] == 0x1A
            && bytes[7] == 0x0A)
        {
            container = BitmapContainerKind.Png;
            return true;
        }

        if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38
            && (bytes[4] == 0x37 || bytes[4] == 0x39) && bytes[5] == 0x61)
        {
            container = BitmapContainerKind.Gif;
            return true;
        }

        if (bytes[0] == 0x42 && bytes[1] == 0x4D)
        {
            container = BitmapContainerKind.Bmp;
            return true;
        }

        if ((bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0x00)
            || (bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0x00 && bytes[3] == 0x2A))
        {
            container = BitmapContainerKind.Tiff;
            return true;
        }

        if (bytes[0] == 0x00 && bytes[1] == 0x00 && (bytes[2] == 0x01 || bytes[2] == 0x02) && bytes[3] == 0x00)
        {
            container = BitmapContainerKind.Icon;
            return true;
        }

        return false;
    }

    private static BitmapSource ResizeBitmapToBounds(BitmapSource bitmap, int maxSize)
    {
        // A bitmap already inside the bound is returned as the same instance, frozen in place if
        // it was not already.
        if (bitmap.PixelWidth <= maxSize && bitmap.PixelHeight <= maxSize)
        {
            if (!bitmap.IsFrozen)
                bitmap.Freeze();
            return bitmap;
        }

        // One factor keeps the aspect ratio. Example: 6000x4000 with maxSize 1600 gives scale
        // 0.2667, so 1600x1067, with 1066.67 rounded up.
        var scale = Math.Min(
            maxSize / (double)bitmap.PixelWidth,
            maxSize / (double)bitmap.PixelHeight);
        // Each side is clamped to at least one pixel, so very thin images never scale to zero
        // width or height.
        var scaledWidth = Math.Max(1, (int)Math.Round(bitmap.PixelWidth * scale));
        var scaledHeight = Math.Max(1, (int)Math.Round(bitmap.PixelHeight * scale));
        return MaterializeResizedBitmap(bitmap, scaledWidth, scaledHeight);
    }

    private static (BitmapSource image, int width, int height) LoadPreviewNikonRaw(
        string filePath, int maxWidth, IProgress<double>? progress = null)
    {
        // The native size may stay zero or negative if the probe fails. Each return path then
        // fills it from whichever bitmap it actually produced.
        TryProbeNativeSizeMagick(filePath, out var nw, out var nh);
        progress?.Report(0.1);

        var preferEmbeddedNikonPreview = ShouldPreferEmbeddedNikonPreview(filePath);

        BitmapSource? embeddedPreview = null;
        // For high-efficiency NEF files the embedded preview is taken before any LibRaw work.
        // LibRaw runs only when no preview can be extracted.
        if (preferEmbeddedNikonPreview)
        {
            embeddedPreview = TryLoadEmbeddedRawPreviewMagick(filePath, maxWidth, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null)
            {
                progress?.Report(1.0);
                if (nw <= 0 || nh <= 0)
                {
                    nw = embeddedPreview.PixelWidth;
                    nh = embeddedPreview.PixelHeight;
                }

                return (embeddedPreview, nw, nh);
            }
        }

        try
        {
            var (decoded, loadedW, loadedH) = LoadPreviewLibRaw(filePath, maxWidth, progress);
            if (nw <= 0 || nh <= 0)
            {
                nw = loadedW;
                nh = loadedH;
            }

            // The preview is loaded here only when the earlier branch did not load it. It serves
            // as a reference for detecting a corrupt LibRaw result.
            embeddedPreview ??= TryLoadEmbeddedRawPreviewMagick(filePath, maxWidth, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null && IsLikelyCorruptedNikonDecode(decoded, embeddedPreview))
            {
                progress?.Report(1.0);
                return (embeddedPreview, nw, nh);
            }

            return (decoded, nw, nh);
        }
        catch
        {
            // When LibRaw throws, the embedded preview is the next choice, and the full Magick/WIC
            // byte fallback runs only if no preview exists.
            embeddedPreview ??= TryLoadEmbeddedRawPreviewMagick(filePath, maxWidth, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null)
            {
                progress?.Report(1.0);
                if (nw <= 0 || nh <= 0)
                {
                    nw = embeddedPreview.PixelWidth;
                    nh = embeddedPreview.PixelHeight;
                }

                return (embeddedPreview, nw, nh);
            }

            return LoadPreviewRawFallbackFromBytes(filePath, maxWidth, progress);
        }
    }

    /// <summary>
    /// Same preference and corruption checks as LoadPreviewNikonRaw, at full resolution and with no
    /// size or progress reporting.
    /// </summary>
    private static BitmapSource LoadFullResNikonRaw(string filePath)
    {
        var preferEmbeddedNikonPreview = ShouldPreferEmbeddedNikonPreview(filePath);

        BitmapSource? embeddedPreview = null;
        if (preferEmbeddedNikonPreview)
        {
            embeddedPreview = TryLoadEmbeddedRawPreviewMagick(filePath, int.MaxValue, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null)
                return embeddedPreview;
        }

        try
        {
            var decoded = LoadFullResLibRaw(filePath);
            embeddedPreview ??= TryLoadEmbeddedRawPreviewMagick(filePath, int.MaxValue, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null && IsLikelyCorruptedNikonDecode(decoded, embeddedPreview))
                return embeddedPreview;

            return decoded;
        }
        catch
        {
            embeddedPreview ??= TryLoadEmbeddedRawPreviewMagick(filePath, int.MaxValue, requireMinSize: false, captureColorPipelineDebugInfo: true);
            if (embeddedPreview != null)
                return embeddedPreview;

            return LoadFullResRawFallbackFromBytes(filePath);
        }
    }

    private static bool TryGetNikonNefCompressionMarker(string filePath, out ushort marker)
    {
        marker = 0;

        try
        {
            var directories = ImageMetadataReader.ReadMetadata(filePath);
            var nikon = directories.OfType<NikonType2MakernoteDirectory>().FirstOrDefault();
            if (nikon is null)
                return false;

            // The dedicated compression tag is tried first. The raw compression-info byte block is
            // read only when that tag is absent or cannot be converted.
            var directCompression = nikon.GetObject(NikonType2MakernoteDirectory.TagNefCompression);
            if (TryConvertToUInt16(directCompression, out marker))
                return true;

            if (nikon.GetObject(NikonMakerNoteCompressionInfoTag) is byte[] compressionInfo
                && TryReadNikonMakerNoteCompressionInfo(compressionInfo, out marker))
            {
                return true;
            }
        }
        catch
        {
            // Fall back to the regular decode path when metadata inspection fails.
        }

        return false;
    }

    private static bool TryReadNikonMakerNoteCompressionInfo(byte[] compressionInfo, out ushort marker)
    {
        marker = 0;
        if (compressionInfo.Length < 12)
            return false;

        // The same two bytes are read in both byte orders. Little-endian wins unless only the
        // big-endian reading is a known marker.
        var littleEndian = BinaryPrimitives.ReadUInt16LittleEndian(compressionInfo.AsSpan(NikonMakerNoteCompressionOffset, 2));
        var bigEndian = BinaryPrimitives.ReadUInt16BigEndian(compressionInfo.AsSpan(NikonMakerNoteCompressionOffset, 2));
        marker = littleEndian;
        if (!IsKnownNikonNefCompressionMarker(littleEndian) && IsKnownNikonNefCompressionMarker(bigEndian))
            marker = bigEndian;

        // Returns true whenever the block is long enough, even if neither reading is a known
        // marker. Callers then compare the marker against specific values.
        return true;
    }

    private static bool TryConvertToUInt16(object? value, out ushort result)
    {
        result = 0;
        // Scalars must fit the 0 to 65535 range. For arrays only the first element is used, under
        // the same rule, and a ushort array of any length is accepted.
        switch (value)
        {
            case ushort ushortValue:
                result = ushortValue;
                return true;
            case short shortValue when shortValue >= 0:
                result = (ushort)shortValue;
                return true;
            case byte byteValue:
                result = byteValue;
                return true;
            case int intValue when intValue is >= 0 and <= ushort.MaxValue:
                result = (ushort)intValue;
                return true;
            case uint uintValue when uintValue <= ushort.MaxValue:
                result = (ushort)uintValue;
                return true;
            case long longValue when longValue is >= 0 and <= ushort.MaxValue:
                result = (ushort)longValue;
                return true;
            case ulong ulongValue when ulongValue <= ushort.MaxValue:
                result = (ushort)ulongValue;
                return true;
            case ushort[] { Length: > 0 } ushortArray:
                result = ushortArray[0];
                return true;
            case short[] shortArray when shortArray.Length > 0 && shortArray[0] >= 0:
                result = (ushort)shortArray[0];
                return true;
            case int[] intArray when intArray.Length > 0 && intArray[0] is >= 0 and <= ushort.MaxValue:
                result = (ushort)intArray[0];
                return true;
            case uint[] uintArray when uintArray.Length > 0 && uintArray[0] <= ushort.MaxValue:
                result = (ushort)uintArray[0];
                return true;
            default:
                return false;
        }
    }

    private static bool IsKnownNikonNefCompressionMarker(ushort marker)
        => marker is >= 1 and <= 14;

    /// <summary>
    /// Any metadata failure or missing Nikon makernote returns false, which sends the file to the
    /// regular LibRaw decode first.
    /// </summary>
    private static bool ShouldPreferEmbeddedNikonPreview(string filePath)
        => TryGetNikonNefCompressionMarker(filePath, out var marker) && marker is NikonNefCompressionHighEfficiency or NikonNefCompressionHighEfficiencyStar;

    private static (BitmapSource image, int width, int height) LoadPreviewRawFallbackFromBytes(
        string filePath, int maxWidth, IProgress<double>? progress = null)
    {
        // The whole file is read into memory once and shared by both decoders.
        var bytes = File.ReadAllBytes(filePath);

        try
        {
            // Any Magick failure is swallowed so the WIC decoder gets a chance. A WIC failure then
            // propagates to the caller.
            return LoadPreviewMagickFromBytes(bytes, maxWidth, progress);
        }
        catch
        {
        }

        var (preview, width, height) = LoadPreviewWicFromBytes(bytes, maxWidth, progress);
        var orientation = ReadDisplayOrientation(filePath);
        // On the WIC path, orientation is applied to both the bitmap and the reported dimensions,
        // so a quarter turn swaps width and height.
        var oriented = ApplyExifOrientation(preview, orientation);
        ApplyExifOrientationToDimensions(filePath, ref width, ref height);
        return (oriented, width, height);
    }

    private static BitmapSource LoadFullResRawFallbackFromBytes(string filePath)
    {
        var bytes = File.ReadAllBytes(filePath);

        try
        {
            return LoadFullResMagickFromBytes(bytes);
        }
        catch
        {
        }

        // If WIC also fails, its exception propagates, since nothing catches it here.
        return ApplyExifOrientation(LoadFullResWicFromBytes(bytes), ReadDisplayOrientation(filePath));
    }

    private static BitmapSource LoadThumbnailFromBytesViaTempFile(byte[] fileBytes, string extension, int maxSize)
    {
        return UseTemporaryDecodeFile(fileBytes, extension, path => LoadThumbnail(path, maxSize));
    }

    private static (BitmapSource Bitmap, int OriginalWidth, int OriginalHeight) LoadPreviewRawFromBytesViaTempFile(
        byte[] fileBytes, string extension, int maxWidth, IProgress<double>? progress = null)
    {
        return UseTemporaryDecodeFile(fileBytes, extension, path => LoadPreview(path, maxWidth, progress));
    }

    private static BitmapSource LoadFullResRawFromBytesViaTempFile(byte[] fileBytes, string extension)
    {
        return UseTemporaryDecodeFile(fileBytes, extension, LoadFullRes);
    }

    private static (BitmapSource image, int width, int height) LoadPreviewTiffFromBytesViaTempFile(
        byte[] fileBytes, int maxWidth, IProgress<double>? progress = null, int page = 0)
    {
        return UseTemporaryDecodeFile(
            fileBytes,
            ".tiff",
            path => LoadPreviewTiffFile(path, maxWidth, progress, page, RasterLoadReason.Initial));
    }

    private static BitmapSource LoadFullResTiffFromBytesViaTempFile(byte[] fileBytes, int page = 0)
    {
        return UseTemporaryDecodeFile(fileBytes, ".tiff", path => LoadFullRes(path, page));
    }

    /// <summary>
    /// The temporary file is deleted in the finally block, so it is removed whether the decode
    /// returns or throws.
    /// </summary>
    private static T UseTemporaryDecodeFile<T>(byte[] fileBytes, string extension, Func<string, T> action)
    {
        var tempPath = CreateTemporaryDecodePath(extension);
        try
        {
            File.WriteAllBytes(tempPath, fileBytes);
            return action(tempPath);
        }
        finally
        {
            TryDeleteTemporaryDecodeFile(tempPath);
        }
    }

    private static string CreateTemporaryDecodePath(string extension)
    {
        // The directory is created on every call. The stale-file sweep is invoked here too, and
        // its method name marks it as a once-only pass.
        System.IO.Directory.CreateDirectory(ByteDecodeTempRoot);
        CleanupStaleTemporaryDecodeFilesOnce();

        // Extensions are normalised to start with a dot. Example: "tiff" becomes ".tiff", and an
        // empty string becomes "." and then ".bin".
        var normalizedExtension = extension.StartsWith('.') ? extension : "." + extension;
        if (string.IsNullOrWhiteSpace(normalizedExtension) || normalizedExtension == ".")
            normalizedExtension = ".bin";

        // A GUID in "N" format, 32 hex digits with no hyphens, keeps concurrent decodes from
        // colliding on one path.
        return Path.Combine(ByteDecodeTempRoot, Guid.NewGuid().ToString("N") + normalizedExtension);
    }
}
