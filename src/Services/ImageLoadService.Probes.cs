/*
 * Works out an image's display size cheaply, before any full decode, by trying format-specific
 * probes in turn: PDF page size, LibRaw or ImageMagick for camera raw, WIC for TIFF with a libvips
 * fallback, an XML scan for SVG, the Photoshop header, ImageMagick, WIC and libvips. Each probe
 * reports 0×0 on failure so that the next one can try. Most probes also swap width and height for
 * vertical orientations, so callers get display dimensions. The same partial class also compares a
 * Nikon raw decode against its embedded preview, computes preview downscale hints, detects and
 * loads animations, and deletes temporary decode files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using global::Windows.Data.Pdf;
using global::Windows.Storage;

namespace Ember.Services
{
    public static partial class ImageLoadService
    {
        /// <summary>
        /// Runs at most once per process: the first caller flips _byteDecodeStaleCleanupDone from 0
        /// to 1, and every later caller sees 1 and returns. The flag stays set even if the cleanup
        /// throws partway through.
        /// </summary>
        private static void CleanupStaleTemporaryDecodeFilesOnce()
        {
            if (Interlocked.Exchange(ref _byteDecodeStaleCleanupDone, 1) != 0)
                return;

            try
            {
                if (!Directory.Exists(ByteDecodeTempRoot))
                    return;

                // Files written more than 12 hours before now count as stale. Only the top level
                // of ByteDecodeTempRoot is scanned, not subfolders.
                var cutoff = DateTime.UtcNow - TimeSpan.FromHours(12);
                foreach (var path in Directory.EnumerateFiles(ByteDecodeTempRoot))
                {
                    // Each file is tried on its own, so a locked or vanished file is skipped and
                    // does not stop the loop.
                    try
                    {
                        if (File.GetLastWriteTimeUtc(path) < cutoff)
                            File.Delete(path);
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
        /// Best-effort removal of one temporary decode file; a missing file or any IO error is
        /// ignored.
        /// </summary>
        private static void TryDeleteTemporaryDecodeFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats the full decode as corrupt when its edge structure does not match the embedded
        /// preview. Both images are reduced to gradient fingerprints of the same size and compared
        /// by Pearson correlation. Any failure returns false, so the decode is kept rather than
        /// rejected.
        /// </summary>
        private static bool IsLikelyCorruptedNikonDecode(BitmapSource decodedBitmap, BitmapSource embeddedPreview)
        {
            try
            {
                var decodedFingerprint = CreateBitmapGradientFingerprint(decodedBitmap, NikonDecodeComparisonSize, out var decodedEnergy);
                var embeddedFingerprint = CreateBitmapGradientFingerprint(embeddedPreview, NikonDecodeComparisonSize, out var embeddedEnergy);

                // Flat or out-of-focus previews do not provide stable structural evidence.
                if (decodedEnergy < NikonDecodeMinEdgeEnergy || embeddedEnergy < NikonDecodeMinEdgeEnergy)
                    return false;

                // The correlation runs from -1 to 1; only a value below
                // NikonDecodeCorrelationThreshold marks the decode as corrupt.
                var correlation = ComputeCorrelation(decodedFingerprint, embeddedFingerprint);
                return correlation < NikonDecodeCorrelationThreshold;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stretches the bitmap to size×size, ignoring aspect ratio, and converts it to 8-bit gray.
        /// It then records, for each pixel except those in the first row and first column, the sum
        /// of absolute differences to its left and upper neighbours. For example, size 4 yields 3×3
        /// = 9 values, each between 0 and 510.
        /// </summary>
        private static double[] CreateBitmapGradientFingerprint(BitmapSource bitmap, int size, out double meanEdgeEnergy)
        {
            var sized = MaterializeResizedBitmap(bitmap, size, size);
            var gray = new FormatConvertedBitmap(sized, PixelFormats.Gray8, null, 0);
            gray.Freeze();

            var pixels = new byte[size * size];
            // The stride equals size because Gray8 uses one byte per pixel.
            gray.CopyPixels(pixels, size, 0);

            var gradients = new double[(size - 1) * (size - 1)];
            double edgeSum = 0;
            var gradientIndex = 0;
            // Starting x and y at 1 guarantees that the left and upper neighbours exist, which is
            // why the array holds (size-1)² entries.
            for (var y = 1; y < size; y++)
            {
                for (var x = 1; x < size; x++)
                {
                    var index = y * size + x;
                    var left = pixels[index - 1];
                    var up = pixels[index - size];
                    var current = pixels[index];
                    var energy = Math.Abs(current - left) + Math.Abs(current - up);
                    gradients[gradientIndex++] = energy;
                    edgeSum += energy;
                }
            }

            // A size of 1 or less leaves no gradients; the mean energy is then reported as 0
            // instead of dividing by zero.
            meanEdgeEnergy = gradients.Length > 0 ? edgeSum / gradients.Length : 0;
            return gradients;
        }

        /// <summary>
        /// Pearson correlation of two equal-length series. It returns 1.0, meaning full agreement,
        /// when either series is empty, when the lengths differ, or when either series has no
        /// variance.
        /// </summary>
        private static double ComputeCorrelation(IReadOnlyList<double> left, IReadOnlyList<double> right)
        {
            if (left.Count == 0 || left.Count != right.Count)
                return 1.0;

            double meanLeft = 0;
            double meanRight = 0;
            for (var i = 0; i < left.Count; i++)
            {
                meanLeft += left[i];
                meanRight += right[i];
            }

            meanLeft /= left.Count;
            meanRight /= right.Count;

            double numerator = 0;
            double denominatorLeft = 0;
            double denominatorRight = 0;
            for (var i = 0; i < left.Count; i++)
            {
                var dl = left[i] - meanLeft;
                var dr = right[i] - meanRight;
                numerator += dl * dr;
                denominatorLeft += dl * dl;
                denominatorRight += dr * dr;
            }

            // A constant series, such as an all-black image with zero gradients everywhere, would
            // otherwise divide by zero.
            if (denominatorLeft <= double.Epsilon || denominatorRight <= double.Epsilon)
                return 1.0;

            return numerator / Math.Sqrt(denominatorLeft * denominatorRight);
        }

        /// <summary>
        /// Uses ImageMagick's Ping, which reads the header without decoding pixels. Vertical
        /// orientations swap width and height. When Magick reports no orientation, the EXIF
        /// orientation read from the file decides the swap instead.
        /// </summary>
        private static bool TryProbeNativeSizeMagick(string filePath, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                // Disposal through using releases the native Magick resources even when Ping
                // throws.
                using var image = new ImageMagick.MagickImage();
                image.Ping(filePath);
                nativeW = (int)image.Width;
                nativeH = (int)image.Height;

                if (IsVerticalMagickOrientation(image.Orientation))
                {
                    (nativeW, nativeH) = (nativeH, nativeW);
                }
                else if (image.Orientation == ImageMagick.OrientationType.Undefined)
                {
                    ApplyExifOrientationToDimensions(filePath, ref nativeW, ref nativeH);
                }

                return nativeW > 0 && nativeH > 0;
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// Byte-array variant of the Magick probe. A non-blank extension first ensures Ghostscript
        /// is available for that format. With no file path, an Undefined orientation has no EXIF
        /// fallback here and the dimensions stay unswapped.
        /// </summary>
        private static bool TryProbeNativeSizeMagick(byte[] fileBytes, out int nativeW, out int nativeH, string? extension = null)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(extension))
                    EnsureGhostscriptAvailable(extension.ToLowerInvariant());

                using var image = new ImageMagick.MagickImage();
                image.Ping(fileBytes);
                nativeW = (int)image.Width;
                nativeH = (int)image.Height;
                if (IsVerticalMagickOrientation(image.Orientation))
                    (nativeW, nativeH) = (nativeH, nativeW);
                return nativeW > 0 && nativeH > 0;
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// These four Magick orientations are the transposing ones, matching EXIF values 5 to 8, in
        /// which the stored width becomes the displayed height.
        /// </summary>
        private static bool IsVerticalMagickOrientation(ImageMagick.OrientationType orientation)
        {
            return orientation is ImageMagick.OrientationType.LeftTop
                or ImageMagick.OrientationType.RightTop
                or ImageMagick.OrientationType.RightBottom
                or ImageMagick.OrientationType.LeftBottom;
        }

        /// <summary>
        /// EXIF orientations 5 to 8 rotate or transpose by 90 degrees, so stored 6000×4000 becomes
        /// displayed 4000×6000. Other values, including whatever ReadDisplayOrientation returns
        /// when it finds no tag, leave the size as it is.
        /// </summary>
        private static void ApplyExifOrientationToDimensions(string filePath, ref int width, ref int height)
        {
            var displayOrientation = ReadDisplayOrientation(filePath);
            if (displayOrientation >= 5 && displayOrientation <= 8)
                (width, height) = (height, width);
        }

        /// <summary>
        /// Returns a frozen bitmap of exactly the target size. A non-positive target returns the
        /// input untouched and possibly unfrozen. A bitmap already at the target size is frozen in
        /// place and returned as the same instance.
        /// </summary>
        private static BitmapSource MaterializeResizedBitmap(BitmapSource bitmap, int targetWidth, int targetHeight)
        {
            if (targetWidth <= 0 || targetHeight <= 0)
                return bitmap;

            if (bitmap.PixelWidth == targetWidth && bitmap.PixelHeight == targetHeight)
            {
                if (!bitmap.IsFrozen)
                    bitmap.Freeze();
                return bitmap;
            }

            var drawing = new DrawingVisual();
            // The scaling mode is set on the visual before the draw is recorded, so the resize
            // uses high-quality filtering.
            using (var dc = drawing.RenderOpen())
            {
                RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);
                dc.DrawImage(bitmap, new Rect(0, 0, targetWidth, targetHeight));
            }

            // At 96 DPI one device-independent unit equals one pixel, so the Rect drawn above
            // fills the target exactly.
            var target = new RenderTargetBitmap(
                targetWidth,
                targetHeight,
                96,
                96,
                PixelFormats.Pbgra32);
            target.Render(drawing);
            target.Freeze();
            return target;
        }

        /// <summary>
        /// True when either the pixel count or the file size reaches its threshold. Unknown
        /// dimensions count as 0 pixels, so only file size decides, and an unreadable file counts
        /// as size 0.
        /// </summary>
        private static bool IsVeryLargeTiff(string filePath, int nativeWidth, int nativeHeight)
        {
            // The product is computed as long because 50000×50000 = 2.5 billion overflows int.
            var pixelCount = nativeWidth > 0 && nativeHeight > 0
                ? (long)nativeWidth * nativeHeight
                : 0L;

            long fileSize;
            try
            {
                fileSize = new FileInfo(filePath).Length;
            }
            catch
            {
                fileSize = 0L;
            }

            return pixelCount >= VeryLargePixelThreshold || fileSize >= VeryLargeFileSizeThresholdBytes;
        }

        /// <summary>
        /// Asks libvips to drop cached results for this image. Null input and any error are
        /// ignored.
        /// </summary>
        private static void TryInvalidateVipsImage(NetVips.Image? image)
        {
            if (image == null)
                return;

            try
            {
                image.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses WIC to read only the first frame's pixel size, without caching pixel data. It then
        /// applies the EXIF orientation swap.
        /// </summary>
        private static bool TryProbeNativeSizeWic(string filePath, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                using var stream = File.OpenRead(filePath);
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);

                if (decoder.Frames.Count == 0)
                    return false;

                // The frame size is read inside the using block, while the stream is still open.
                nativeW = decoder.Frames[0].PixelWidth;
                nativeH = decoder.Frames[0].PixelHeight;

                // Swap probed dims for vertical EXIF orientations.
                var displayOrientation = ReadDisplayOrientation(filePath);
                if (displayOrientation >= 5 && displayOrientation <= 8)
                    (nativeW, nativeH) = (nativeH, nativeW);

                return nativeW > 0 && nativeH > 0;
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// Reads the size of the requested TIFF page; a page index outside the frame range falls
        /// back to page 0. If WIC fails or reports an empty size, libvips retries, but only for
        /// files that LargeImageProxyCacheService recognises as proxy paths.
        /// </summary>
        private static void TryProbeNativeSizeTiff(string filePath, int page, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                using var stream = File.OpenRead(filePath);
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);

                if (decoder.Frames.Count == 0)
                    return;

                // For example, page 5 of a 3-page file reads frame 0.
                var frameIndex = page >= 0 && page < decoder.Frames.Count ? page : 0;
                var frame = decoder.Frames[frameIndex];
                nativeW = frame.PixelWidth;
                nativeH = frame.PixelHeight;

                // Swap for vertical EXIF orientations only for the first page.
                if (frameIndex == 0)
                {
                    var displayOrientation = ReadDisplayOrientation(filePath);
                    if (displayOrientation >= 5 && displayOrientation <= 8)
                        (nativeW, nativeH) = (nativeH, nativeW);
                }
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
            }

            if (nativeW > 0 && nativeH > 0)
                return;

            // Non-proxy files end here, keeping the 0×0 result from the WIC attempt.
            if (!LargeImageProxyCacheService.IsProxyPath(filePath))
                return;

            try
            {
                // Sequential access lets libvips read the header without random seeks. Only the
                // width and height are used.
                using var image = NetVips.Image.Tiffload(
                    filePath,
                    access: NetVips.Enums.Access.Sequential,
                    revalidate: true);
                nativeW = image.Width;
                nativeH = image.Height;
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
            }
        }

        /// <summary>
        /// Opens the file and delegates to the stream overload. Open failures and XML parse errors
        /// both become a false result with 0×0.
        /// </summary>
        private static bool TryProbeNativeSizeSvg(string filePath, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;

            try
            {
                using var stream = File.OpenRead(filePath);
                return TryProbeNativeSizeSvg(stream, extension, out nativeW, out nativeH);
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// Wraps the bytes in a read-only stream and delegates to the stream overload, converting
        /// any exception into false.
        /// </summary>
        private static bool TryProbeNativeSizeSvg(byte[] fileBytes, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;

            try
            {
                using var stream = new MemoryStream(fileBytes, writable: false);
                return TryProbeNativeSizeSvg(stream, extension, out nativeW, out nativeH);
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// Inspects only the first element of the document, which must be svg. It prefers explicit
        /// width and height attributes and falls back to the viewBox size. Both results are rounded
        /// up with a minimum of 1. .svgz input is gunzipped first. Exceptions propagate to the
        /// calling overloads.
        /// </summary>
        private static bool TryProbeNativeSizeSvg(Stream input, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;

            // leaveOpen keeps the caller's stream alive after the GZip wrapper is disposed,
            // because the caller's own using block disposes it.
            using var decompressed = string.Equals(extension, ".svgz", StringComparison.OrdinalIgnoreCase)
                ? new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true)
                : null;
            Stream xmlStream = decompressed ?? input;

            // DTDs are ignored rather than processed. CloseInput false leaves the stream's
            // lifetime with the caller.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                CloseInput = false
            };

            using var reader = System.Xml.XmlReader.Create(xmlStream, settings);
            while (reader.Read())
            {
                if (reader.NodeType != System.Xml.XmlNodeType.Element)
                    continue;

                // A first element with any other name means the input is not SVG, so scanning
                // stops there.
                if (!string.Equals(reader.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Both attributes must parse. A width of "10em" fails to parse, so the viewBox is
                // tried instead. Because of short-circuiting, height is not read when width fails.
                if (TryParseSvgLength(reader.GetAttribute("width"), out var width) &&
                    TryParseSvgLength(reader.GetAttribute("height"), out var height))
                {
                    // For example, width "10mm" is 37.795 px, which rounds up to 38.
                    nativeW = Math.Max(1, (int)Math.Ceiling(width));
                    nativeH = Math.Max(1, (int)Math.Ceiling(height));
                    return true;
                }

                if (TryParseSvgViewBox(reader.GetAttribute("viewBox"), out var vbWidth, out var vbHeight))
                {
                    nativeW = Math.Max(1, (int)Math.Ceiling(vbWidth));
                    nativeH = Math.Max(1, (int)Math.Ceiling(vbHeight));
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Converts an absolute SVG length to pixels at 96 per inch. For example, "2.5in" is 240,
        /// "12pt" is 16 and "3pc" is 48. Percentages, unknown units, non-numbers, zero and negative
        /// values all return false.
        /// </summary>
        private static bool TryParseSvgLength(string? value, out double pixels)
        {
            pixels = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            if (trimmed.EndsWith('%'))
                return false;

            double unitMultiplier = 1;
            (string Suffix, double Multiplier)[] units =
            [
                ("px", 1),
                ("in", 96),
                ("cm", 96 / 2.54),
                ("mm", 96 / 25.4),
                ("pt", 96 / 72.0),
                ("pc", 16)
            ];

            // No suffix in the table ends with another suffix from it, so the first match is the
            // only possible one. Values with no suffix keep a multiplier of 1, which treats them
            // as px.
            foreach (var (suffix, multiplier) in units)
            {
                if (!trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    continue;

                unitMultiplier = multiplier;
                trimmed = trimmed[..^suffix.Length].Trim();
                break;
            }

            // Invariant culture makes "1.5" parse the same under every locale, and Float style
            // accepts exponents such as "1e3".
            if (!double.TryParse(
                    trimmed,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var number) || number <= 0)
            {
                return false;
            }

            pixels = number * unitMultiplier;
            return true;
        }

        /// <summary>
        /// Reads the width and height of a viewBox made of four numbers separated by whitespace or
        /// commas. "0 0 800 600" and "0,0,800,600" both give 800×600. Only the third and fourth
        /// numbers are parsed, so the min-x and min-y values are never checked.
        /// </summary>
        private static bool TryParseSvgViewBox(string? viewBox, out double width, out double height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrWhiteSpace(viewBox))
                return false;

            var parts = viewBox.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
                return false;

            if (!double.TryParse(
                    parts[2],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out width) ||
                !double.TryParse(
                    parts[3],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out height))
            {
                width = 0;
                height = 0;
                return false;
            }

            // A zero or negative viewBox size counts as failure, although the parsed values stay
            // in the out parameters.
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Chooses the size probe by extension and stops at the first that yields a positive size;
        /// any exception leaves 0×0. Raw files that fail every raw probe, and TIFFs that WIC cannot
        /// read, fall through to the later branches. SVG returns whatever its parser found, with no
        /// fallback.
        /// </summary>
        private static void TryProbeNativeSize(string filePath, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                // Blocks synchronously on the WinRT calls and reports the size of the first page
                // multiplied by 3.
                if (extension == ".pdf")
                {
                    var file = StorageFile.GetFileFromPathAsync(filePath).GetAwaiter().GetResult();
                    var doc = PdfDocument.LoadFromFileAsync(file).GetAwaiter().GetResult();
                    using var page = doc.GetPage(0);
                    nativeW = (int)(page.Size.Width * 3.0);
                    nativeH = (int)(page.Size.Height * 3.0);
                    return;
                }

                if (RawFormats.Contains(extension))
                {
                    // Nikon raw files try Magick before LibRaw.
                    if (NikonRawFormats.Contains(extension) &&
                        TryProbeNativeSizeMagick(filePath, out nativeW, out nativeH))
                    {
                        return;
                    }

                    try
                    {
                        // LibRaw reports the stored sensor-image size, so the EXIF orientation is
                        // applied afterwards to get the display size.
                        using var rawContext = Sdcb.LibRaw.RawContext.OpenFile(filePath);
                        nativeW = rawContext.Width;
                        nativeH = rawContext.Height;
                        ApplyExifOrientationToDimensions(filePath, ref nativeW, ref nativeH);
                        if (nativeW > 0 && nativeH > 0)
                            return;
                    }
                    catch
                    {
                        nativeW = 0;
                        nativeH = 0;
                    }

                    if (TryProbeNativeSizeMagick(filePath, out nativeW, out nativeH))
                        return;

                    // The out values are reset so that a failed raw probe leaves no partial size
                    // for the branches below.
                    nativeW = 0;
                    nativeH = 0;
                }

                if (extension == ".tiff" || extension == ".tif")
                {
                    TryProbeNativeSizeTiff(filePath, 0, out nativeW, out nativeH);
                    if (nativeW > 0 && nativeH > 0)
                        return;
                }

                if (SvgFormats.Contains(extension))
                {
                    TryProbeNativeSizeSvg(filePath, extension, out nativeW, out nativeH);
                    return;
                }

                if (MagickFormats.Contains(extension))
                {
                    // Photoshop files try their own header reader before Magick.
                    if (PhotoshopFileReader.IsPhotoshopExtension(extension) &&
                        PhotoshopFileReader.TryReadDimensions(filePath, out nativeW, out nativeH))
                    {
                        return;
                    }

                    // Ghostscript must be configured before Magick pings a format that depends on
                    // it.
                    if (RequiresGhostscript(extension))
                        EnsureGhostscriptConfigured();

                    if (TryProbeNativeSizeMagick(filePath, out nativeW, out nativeH))
                        return;
                }

                // JPEG and PNG go straight to WIC, ahead of the libvips probe.
                if (extension == ".jpg" || extension == ".jpeg" ||
                    extension == ".jfif" || extension == ".png")
                {
                    if (TryProbeNativeSizeWic(filePath, out nativeW, out nativeH))
                        return;
                }

                if (VipsFormats.Contains(extension))
                {
                    // libvips probes from memory here, so the whole file is read first.
                    var bytes = File.ReadAllBytes(filePath);
                    if (TryProbeNativeSizeVips(bytes, extension, out nativeW, out nativeH))
                        return;
                }

                // Last resort for every other extension, and for earlier probes that produced no
                // size.
                TryProbeNativeSizeWic(filePath, out nativeW, out nativeH);
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
            }
        }

        /// <summary>
        /// Byte-array counterpart of the path-based probe. Raw, TIFF and .dcx data is written to a
        /// temporary file and measured with the path overload. Unlike the path version, the final
        /// WIC fallback here applies no orientation swap.
        /// </summary>
        private static void TryProbeNativeSize(byte[] fileBytes, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                if (RawFormats.Contains(extension) ||
                    extension is ".tiff" or ".tif" or ".dcx")
                {
                    // UseTemporaryDecodeFile supplies a path to the lambda and returns its (width,
                    // height) tuple. The path overload catches its own errors, so a failure comes
                    // back as (0, 0).
                    var probe = UseTemporaryDecodeFile(fileBytes, extension, path =>
                    {
                        TryProbeNativeSize(path, extension, out var width, out var height);
                        return (width, height);
                    });
                    nativeW = probe.width;
                    nativeH = probe.height;
                    return;
                }

                if (SvgFormats.Contains(extension))
                {
                    TryProbeNativeSizeSvg(fileBytes, extension, out nativeW, out nativeH);
                    return;
                }

                if (MagickFormats.Contains(extension))
                {
                    if (RequiresGhostscript(extension))
                        EnsureGhostscriptConfigured();

                    if (TryProbeNativeSizeMagick(fileBytes, out nativeW, out nativeH, extension))
                        return;
                }

                if (VipsFormats.Contains(extension))
                {
                    if (TryProbeNativeSizeVips(fileBytes, extension, out nativeW, out nativeH))
                        return;
                }

                // The final fallback reads only frame 0's size and leaves 0×0 when the decoder
                // finds no frames.
                using var stream = new MemoryStream(fileBytes);
                var decoder = BitmapDecoder.Create(
                    stream,
                    BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);

                if (decoder.Frames.Count == 0) return;
                nativeW = decoder.Frames[0].PixelWidth;
                nativeH = decoder.Frames[0].PixelHeight;
            }
            catch { nativeW = 0; nativeH = 0; }
        }

        /// <summary>
        /// Loads only page 0 of GIF, WebP and AVIF with sequential access; other formats are
        /// sniffed from the buffer. Autorot applies the EXIF orientation, so the reported size is
        /// the displayed one.
        /// </summary>
        private static bool TryProbeNativeSizeVips(byte[] fileBytes, string extension, out int nativeW, out int nativeH)
        {
            nativeW = 0;
            nativeH = 0;
            try
            {
                NetVips.Image? raw = extension switch
                {
                    ".gif" => NetVips.Image.GifloadBuffer(fileBytes, page: 0, access: NetVips.Enums.Access.Sequential),
                    ".webp" => NetVips.Image.WebploadBuffer(fileBytes, page: 0, access: NetVips.Enums.Access.Sequential),
                    ".avif" => NetVips.Image.HeifloadBuffer(fileBytes, page: 0, access: NetVips.Enums.Access.Sequential, unlimited: true),
                    _ => NetVips.Image.NewFromBuffer(fileBytes)
                };
                using (raw)
                using (var oriented = raw.Autorot())
                {
                    nativeW = oriented.Width;
                    nativeH = oriented.Height;
                    return nativeW > 0 && nativeH > 0;
                }
            }
            catch
            {
                nativeW = 0;
                nativeH = 0;
                return false;
            }
        }

        /// <summary>
        /// True only when the image's longer side exceeds a positive maxSize; scale is then maxSize
        /// divided by that side. For example, 6000×4000 with maxSize 2000 gives 0.333. Sizes that
        /// fit, and non-positive inputs, give scale 1.0 and false.
        /// </summary>
        private static bool TryGetPreviewScale(int nativeWidth, int nativeHeight, int maxSize, out double scale)
        {
            var nativeMax = Math.Max(nativeWidth, nativeHeight);
            if (maxSize <= 0 || nativeMax <= 0 || nativeMax <= maxSize)
            {
                scale = 1.0;
                return false;
            }

            scale = (double)maxSize / nativeMax;
            return scale < 1.0;
        }

        /// <summary>
        /// Returns the DecodePixelWidth / DecodePixelHeight hint that caps a preview at
        /// maxSize, taking vertical EXIF orientations (5 to 8) into account.
        /// Returns (0, 0) when no downscaling is needed.
        /// </summary>
        internal static (int width, int height) ComputePreviewDecodeHint(
            int displayWidth, int displayHeight, int maxSize, int orientation)
        {
            if (!TryGetPreviewScale(displayWidth, displayHeight, maxSize, out _))
                return (0, 0);

            // For example, 4000×3000 at orientation 1 gives a long edge of 4000 and returns
            // (maxSize, 0), a width cap. At orientation 6 the roles swap, so it returns (0,
            // maxSize). Only one axis is set, so the decoder keeps the aspect ratio.
            bool swapped = orientation is >= 5 and <= 8;
            var longEdge = swapped ? displayHeight : displayWidth;
            var shortEdge = swapped ? displayWidth : displayHeight;
            if (longEdge < shortEdge)
                return (0, maxSize);
            return (maxSize, 0);
        }

        /// <summary>
        /// Sets at most one of DecodePixelWidth and DecodePixelHeight on the BitmapImage. It passes
        /// the native size to the hint computation, with orientation 1 unless told otherwise. It
        /// must run while the BitmapImage is still being initialised, before decoding.
        /// </summary>
        private static void ApplyPreviewDecodeHint(
            BitmapImage bitmap, int nativeWidth, int nativeHeight, int maxSize, int orientation = 1)
        {
            var (hintW, hintH) = ComputePreviewDecodeHint(nativeWidth, nativeHeight, maxSize, orientation);
            if (hintW > 0) bitmap.DecodePixelWidth = hintW;
            if (hintH > 0) bitmap.DecodePixelHeight = hintH;
        }

        /// <summary>
        /// With IgnoreAspectRatio false, Magick fits the image inside a maxSize square, so
        /// 6000×4000 at maxSize 2000 becomes about 2000×1333. Images already within the limit are
        /// left untouched.
        /// </summary>
        private static void ApplyPreviewResize(ImageMagick.MagickImage image, int maxSize)
        {
            if (Math.Max((int)image.Width, (int)image.Height) <= maxSize)
                return;
            var size = new ImageMagick.MagickGeometry((uint)maxSize, (uint)maxSize)
            {
                IgnoreAspectRatio = false
            };
            image.Resize(size);
        }

        /// <summary>
        /// Returns true if the given image file contains multiple frames (animation).
        /// Uses libvips or ImageMagick frame counts depending on the format.
        /// </summary>
        public static bool IsAnimatedImage(string filePath)
        {
            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            try
            {
                // PNG is pinged with the APNG reader forced, so a file with extra frames reports
                // more than one frame; a plain PNG reports one.
                if (ext == ".png")
                {
                    var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.APng };
                    using var collection = new ImageMagick.MagickImageCollection();
                    collection.Ping(filePath, settings);
                    return collection.Count > 1;
                }

                if (ext == ".jxl")
                {
                    var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.Jxl };
                    using var collection = new ImageMagick.MagickImageCollection();
                    collection.Ping(filePath, settings);
                    return collection.Count > 1;
                }

                // MNG uses Magick's own format detection and counts the pinged frames.
                if (ext == ".mng")
                {
                    using var collection = new ImageMagick.MagickImageCollection();
                    collection.Ping(filePath);
                    return collection.Count > 1;
                }

                NetVips.Image? animated = null;
                if (ext == ".gif")
                {
                    // Loading with n: 1 still reads the "n-pages" metadata, which holds the file's
                    // total frame count.
                    animated = NetVips.Image.GifloadBuffer(File.ReadAllBytes(filePath), n: 1, memory: true);
                }
                else if (ext == ".webp")
                {
                    animated = NetVips.Image.WebploadBuffer(File.ReadAllBytes(filePath), n: 1, memory: true);
                }
                else if (ext == ".avif")
                {
                    // AVIF checks libvips' page count first and falls back to a Magick frame count
                    // when libvips reports a single page.
                    animated = NetVips.Image.HeifloadBuffer(File.ReadAllBytes(filePath), n: 1, memory: true);
                    var isAnimatedAvif = animated.Contains("n-pages") && (int)animated.Get("n-pages") > 1;
                    animated?.Dispose();
                    if (isAnimatedAvif)
                        return true;

                    var settings = new ImageMagick.MagickReadSettings { Format = ImageMagick.MagickFormat.Avif };
                    using var collection = new ImageMagick.MagickImageCollection();
                    collection.Ping(filePath, settings);
                    return collection.Count > 1;
                }

                // Extensions not handled above have no loader, so they count as not animated.
                if (animated == null)
                    return false;

                using (animated)
                    return animated.Contains("n-pages") && (int)animated.Get("n-pages") > 1;
            }
            catch
            {
                // Any read or parse error means not animated, so the caller treats the file as a
                // still image.
                return false;
            }
        }

        /// <summary>
        /// Decodes all frames of an animated image via libvips or ImageMagick.
        /// </summary>
        public static Ember.Models.AnimatedImageData? LoadAnimatedImage(string filePath, int maxWidth = 3840)
        {
            // Pending diagnostics are cleared before each load so that results from an earlier
            // file do not carry over.
            ResetPendingLoadDiagnostics();

            var ext = Path.GetExtension(filePath).ToLowerInvariant();

            if (ext == ".png")
            {
                return AttachAnimatedColorPipelineDebugInfo(
                    LoadAnimatedMagick(filePath, maxWidth, ImageMagick.MagickFormat.APng));
            }

            if (ext == ".jxl")
            {
                return AttachAnimatedColorPipelineDebugInfo(
                    LoadAnimatedMagick(filePath, maxWidth, ImageMagick.MagickFormat.Jxl));
            }

            if (ext == ".mng")
            {
                return AttachAnimatedColorPipelineDebugInfo(
                    LoadAnimatedMagick(filePath, maxWidth, ImageMagick.MagickFormat.Unknown));
            }

            // AVIF tries libvips first and uses Magick only when libvips returns null.
            if (ext == ".avif")
            {
                return AttachAnimatedColorPipelineDebugInfo(
                    LoadAnimatedVips(filePath, ext, maxWidth)
                    ?? LoadAnimatedMagick(filePath, maxWidth, ImageMagick.MagickFormat.Avif));
            }

            // Every other extension, including GIF and WebP, goes to libvips. A null result is
            // passed through for AttachAnimatedColorPipelineDebugInfo to handle.
            return AttachAnimatedColorPipelineDebugInfo(LoadAnimatedVips(filePath, ext, maxWidth));
        }

    }
}
