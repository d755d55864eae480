/*
 * RotateFile and FlipHorizontal normalize the request and both funnel into RewriteFile.
 * RewriteFile rejects by extension. For JPEG and TIFF it then tries to combine the stored
 * orientation value with the requested change and write it back in place. Otherwise it re-encodes
 * every frame through ImageMagick into a sibling temp file that replaces the original. Orientation
 * values are modeled as integer 2x2 matrices, so combining a change with an existing orientation
 * is a matrix product looked back up into one of eight codes. Results come back as strings: null
 * for success or a no-op, a message otherwise.
 */
using ImageMagick;
using System.Windows.Media.Imaging;

namespace Ember.Services;

// Rotates/flips images on disk.
//
// - Metadata path: JPEG/JFIF and TIFF first try to update only the EXIF
//   orientation tag via InPlaceBitmapMetadataWriter.
//
// - ImageMagick path: every other format (and the fallback when the metadata
//   update fails) is auto-oriented, rotated / flipped, written to a temp file
//   and swapped in over the original.
//
// Rejections: RAW files, SVG, PSD/PSB, XCF, ORA/KRA, EMF/WMF, and PDF.
public static class ImageRotationService
{
    /// <summary>
    /// Integer 2x2 matrix whose entries are only -1, 0 or 1; each of the eight orientation codes
    /// maps to one such matrix in GetOrientationTransform.
    /// </summary>
    private readonly record struct OrientationTransform(int M11, int M12, int M21, int M22);

    /// <summary>
    /// Each value is the orientation code whose matrix is the delta for that change; it is cast to
    /// ushort and fed to GetOrientationTransform, so these numbers must stay in step with that
    /// table.
    /// </summary>
    private enum OrientationChange : ushort
    {
        FlipHorizontal = 2,
        Rotate180 = 3,
        Rotate90Clockwise = 6,
        Rotate270Clockwise = 8,
    }

    /// <summary>
    /// Matched case-insensitively, though callers lowercase the extension before looking it up.
    /// </summary>
    private static readonly HashSet<string> NonRotatableRaw =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".dng",
            ".raf", ".orf", ".rw2", ".pef", ".x3f", ".rwl", ".3fr",
            ".fff", ".iiq", ".mos", ".mef", ".mfw", ".ptx", ".gpr",
            ".srw", ".sr2", ".srf", ".kdc", ".dcr", ".k25", ".raw",
            ".mrw", ".erf",
        };

    /// <summary>
    /// Only these extensions attempt the in-place metadata route; any failure there still falls
    /// through to a full re-encode.
    /// </summary>
    private static readonly HashSet<string> MetadataOnlyOrientationFormats =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".jfif",
            ".tif", ".tiff",
        };

    // True unless the file's format is one that is rejected for rotate/flip.
    public static bool CanTransform(string filePath) => GetUnsupportedTransformMessage(filePath) is null;

    /// <summary>
    /// Like CanTransform, both checks look only at the extension and never open the file, so a
    /// supported extension does not guarantee the rewrite will succeed.
    /// </summary>
    public static bool CanRotate(string filePath) => CanTransform(filePath);
    public static bool CanFlipHorizontal(string filePath) => CanTransform(filePath);

    // Returns null on success, an error message on failure.
    public static string? RotateFile(string filePath, int angleCw)
    {
        // Maps any integer into 0..359, e.g. -90 becomes (-90 + 360) % 360 = 270 and 450 becomes
        // 90; a full turn then becomes 0 and leaves the file untouched.
        angleCw = ((angleCw % 360) + 360) % 360;
        if (angleCw == 0)
            return null;

        // An angle that is not a multiple of 90 makes GetOrientationChangeForRotation throw while
        // the arguments are built, before any file is touched, rather than returning a message.
        return RewriteFile(
            filePath,
            "rotate",
            GetOrientationChangeForRotation(angleCw),
            image => image.Rotate(angleCw));
    }

    public static string? FlipHorizontal(string filePath)
    {
        return RewriteFile(
            filePath,
            "flip",
            OrientationChange.FlipHorizontal,
            image => image.Flop());
    }

    private static string? RewriteFile(
        string filePath,
        string operation,
        OrientationChange orientationChange,
        Action<MagickImage> transform)
    {
        // The operation word only shapes the returned message, e.g. "Cannot rotate PDF files".
        var unsupportedTransformMessage = GetUnsupportedTransformMessage(filePath, operation);
        if (unsupportedTransformMessage is not null)
            return unsupportedTransformMessage;

        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        // A false result from the metadata attempt (locked file, no room in place, unreadable
        // metadata) is not an error; control simply continues to the ImageMagick path.
        if (MetadataOnlyOrientationFormats.Contains(ext) &&
            TryApplyMetadataOnlyOrientationTransform(filePath, ext, orientationChange))
        {
            return null;
        }

        // The original is never written directly: a failed read, transform or encode throws before
        // the move, leaving the original file unchanged.
        string tempFile = filePath + ".tmp";
        try
        {
            // ImageMagick — auto-orient first so the rotation is applied to the
            // orientation the user sees.
            // Every frame is read and transformed, so animations and multi-page files keep them
            // all; ImageMagick moves each frame's page offset along with it.
            using (var images = new MagickImageCollection(filePath))
            {
                foreach (var image in images.Cast<MagickImage>())
                {
                    // AutoOrient bakes the stored orientation into the pixels and resets the tag,
                    // so the re-encoded file is not turned a second time by viewers.
                    image.AutoOrient();
                    transform(image);
                    ApplyLossyFormatQuality(image, ext);
                }
                images.Write(tempFile);
            }

            // Overwrite is enabled because the destination is the original file that the temp copy
            // replaces.
            File.Move(tempFile, filePath, true);
            return null;
        }
        catch (Exception ex)
        {
            // Cleanup errors are swallowed so the caller gets the original failure's message
            // rather than one from the delete.
            try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            return ex.Message;
        }
    }

    private static bool TryApplyMetadataOnlyOrientationTransform(
        string filePath, string ext, OrientationChange orientationChange)
    {
        try
        {
            // The exclusive share mode means a file open elsewhere fails here, which returns false
            // and hands the work to ImageMagick.
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);

            // BitmapCacheOption.None keeps the decoder reading from the open stream, which the
            // in-place writer below relies on.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.None);
            if (decoder.Frames.Count == 0)
                return false;

            // Only the first frame's metadata is read and rewritten.
            var frame = decoder.Frames[0];
            // A missing or out-of-range orientation is treated as 1, the identity, so the change
            // is applied as if the image were stored upright.
            ushort currentOrientation =
                TryReadOrientation(frame.Metadata as BitmapMetadata, ext, out var orientation)
                    ? orientation
                    : (ushort)1;
            ushort nextOrientation = ComposeOrientation(currentOrientation, orientationChange);
            if (nextOrientation == currentOrientation)
                return true;

            var writer = frame.CreateInPlaceBitmapMetadataWriter();
            if (!TryWriteOrientation(writer, ext, nextOrientation))
                return false;

            // TrySave reports false when the new value cannot be written in place, which sends
            // RewriteFile to the re-encode path.
            return writer.TrySave();
        }
        catch
        {
            return false;
        }
    }

    private static void ApplyLossyFormatQuality(MagickImage image, string ext)
    {
        // Lossy formats are saved at top quality to limit loss from decoding and re-encoding;
        // other formats keep ImageMagick's defaults.
        switch (ext)
        {
            case ".jpg" or ".jpeg" or ".jfif" or ".hif" or ".webp" or ".heic" or ".heif" or ".avif":
                image.Quality = 100;
                break;
        }
    }

    private static bool TryReadOrientation(
        BitmapMetadata? metadata, string ext, out ushort orientation)
    {
        orientation = 1;
        if (metadata is null)
            return false;

        // Paths are tried in order and the first one holding a ushort in 1..8 wins; a throwing
        // query or an out-of-range value just moves on to the next path.
        foreach (var query in GetOrientationQueryPaths(ext))
        {
            try
            {
                var value = metadata.GetQuery(query);
                if (value is ushort raw && raw is >= 1 and <= 8)
                {
                    orientation = raw;
                    return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    private static bool TryWriteOrientation(
        InPlaceBitmapMetadataWriter writer, string ext, ushort orientation)
    {
        bool wroteAny = false;
        // Every path is written, not just the first, so both locations agree; success means at
        // least one write did not throw.
        foreach (var query in GetOrientationQueryPaths(ext))
        {
            try
            {
                writer.SetQuery(query, orientation);
                wroteAny = true;
            }
            catch
            {
            }
        }
        return wroteAny;
    }

    /// <summary>
    /// Extensions outside JPEG and TIFF get no paths, which makes reading report false and writing
    /// report false.
    /// </summary>
    private static IReadOnlyList<string> GetOrientationQueryPaths(string ext) =>
        ext switch
        {
            ".jpg" or ".jpeg" or ".jfif" => ["/app1/ifd/{ushort=274}", "System.Photo.Orientation"],
            ".tif" or ".tiff" => ["/ifd/{ushort=274}", "System.Photo.Orientation"],
            _ => Array.Empty<string>(),
        };

    /// <summary>
    /// Composes the existing orientation with the requested change as 2x2 matrices, delta applied
    /// after current; the table maps display to stored, so the product is current × delta.
    /// Example: current 6 (0,1,-1,0) plus Rotate90Clockwise (0,1,-1,0) gives
    /// (-1,0,0,-1), which is orientation 3, so two quarter turns make a half turn.
    /// </summary>
    private static ushort ComposeOrientation(ushort currentOrientation, OrientationChange orientationChange)
    {
        var current = GetOrientationTransform(currentOrientation);
        var delta = GetOrientationTransform((ushort)orientationChange);

        // Worked example: current 6 (0,1,-1,0) with FlipHorizontal (-1,0,0,1) gives M11 = 0, M12 =
        // 1, M21 = 1, M22 = 0, i.e. (0,1,1,0), which the switch below maps to orientation 5.
        var composed = new OrientationTransform(
            current.M11 * delta.M11 + current.M12 * delta.M21,
            current.M11 * delta.M12 + current.M12 * delta.M22,
            current.M21 * delta.M11 + current.M22 * delta.M21,
            current.M21 * delta.M12 + current.M22 * delta.M22);

        // The reverse lookup of the table in GetOrientationTransform; any matrix not listed falls
        // back to 1.
        return composed switch
        {
            (1, 0, 0, 1) => 1,
            (-1, 0, 0, 1) => 2,
            (-1, 0, 0, -1) => 3,
            (1, 0, 0, -1) => 4,
            (0, 1, 1, 0) => 5,
            (0, 1, -1, 0) => 6,
            (0, -1, -1, 0) => 7,
            (0, -1, 1, 0) => 8,
            _ => 1,
        };
    }

    /// <summary>
    /// Any code outside 2..8, including 1 and 0, yields the identity matrix.
    /// </summary>
    private static OrientationTransform GetOrientationTransform(ushort orientation) =>
        orientation switch
        {
            2 => new OrientationTransform(-1, 0, 0, 1),
            3 => new OrientationTransform(-1, 0, 0, -1),
            4 => new OrientationTransform(1, 0, 0, -1),
            5 => new OrientationTransform(0, 1, 1, 0),
            6 => new OrientationTransform(0, 1, -1, 0),
            7 => new OrientationTransform(0, -1, -1, 0),
            8 => new OrientationTransform(0, -1, 1, 0),
            _ => new OrientationTransform(1, 0, 0, 1),
        };

    private static OrientationChange GetOrientationChangeForRotation(int angleCw) =>
        angleCw switch
        {
            90 => OrientationChange.Rotate90Clockwise,
            180 => OrientationChange.Rotate180,
            270 => OrientationChange.Rotate270Clockwise,
            _ => throw new ArgumentOutOfRangeException(nameof(angleCw)),
        };

    /// <summary>
    /// Decides purely on the lowercased extension; a path with no extension yields an empty string,
    /// matches nothing and is allowed. The default "modify" wording is used only by CanTransform,
    /// which discards the text.
    /// </summary>
    private static string? GetUnsupportedTransformMessage(string filePath, string operation = "modify") {
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (NonRotatableRaw.Contains(ext))
            return $"Cannot {operation} RAW files";
        if (ext is ".svg" or ".svgz")
            return $"Cannot {operation} SVG files";
        if (ext is ".psd" or ".psb")
            return $"Cannot {operation} PSD/PSB files";
        if (ext == ".xcf")
            return $"Cannot {operation} XCF files";
        if (ext is ".ora" or ".kra")
            return $"Cannot {operation} layered image files";
        if (ext is ".emf" or ".wmf")
            return $"Cannot {operation} metafile images";
        if (ext == ".pdf")
            return $"Cannot {operation} PDF files";

        return null;
    }
}
