/*
 * Builds an ImageInfo for an image, either from a path on disk or from a byte buffer with a
 * supplied name, filling in file facts first and metadata second. Both entry points pass the
 * parsed MetadataExtractor directories to one shared reader, which copies camera, exposure, size,
 * colour profile, AI and GPS fields. Metadata parsing is skipped for extensions in the unsupported
 * set. Exceptions from parsing or from the rating lookup are swallowed, so fields assigned before
 * the failure stay set. The path overload also asks WindowsPropertyRatingService for a rating
 * unless includeRating is false.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Icc;
using Ember.Models;
using System;
using System.Text.Json;
using System.IO;
using System.Text.Json.Nodes;
using System.Linq;
using System.Collections.Generic;

namespace Ember.Services;

public static class ImageMetadataService
{
    /// <summary>
    /// The set is case-insensitive, so ".SVG" and ".svg" both match and are kept away from metadata
    /// parsing.
    /// </summary>
    private static readonly HashSet<string> UnsupportedStructuredMetadataExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".svg",
        ".svgz"
    };

    /// <summary>
    /// Takes the extension with its leading dot, as FileInfo.Extension and Path.GetExtension return
    /// it; any extension not in the set, including an unknown one, counts as supported.
    /// </summary>
    internal static bool SupportsStructuredMetadata(string extension)
    {
        return !UnsupportedStructuredMetadataExtensions.Contains(extension);
    }

    public static ImageInfo GetImageInfo(string filePath, bool includeRating = true)
    {
        var fi = new FileInfo(filePath);
        var info = new ImageInfo
        {
            FilePath = filePath,
            FileName = fi.Name,
            Extension = fi.Extension.ToUpperInvariant(),
            FileSize = fi.Length,
            DateCreated = fi.CreationTime,
            DateModified = fi.LastWriteTime
        };

        if (SupportsStructuredMetadata(fi.Extension))
        {
            // Swallowing the exception keeps the file-level fields usable when the file cannot be
            // parsed as an image.
            try { ReadExif(filePath, info); } catch { }
        }

        if (!includeRating)
        {
            return info;
        }

        try
        {
            // The rating is read after the metadata and independently of it, so a metadata failure
            // does not prevent a rating.
            info.Rating = WindowsPropertyRatingService.TryGetRating(filePath);
        }
        catch { }

        return info;
    }

    /// <summary>
    /// Reads image metadata from a byte buffer using in-memory streams.
    /// </summary>
    public static ImageInfo GetImageInfo(byte[] fileBytes, string fileName, DateTime? dateModified = null, long? compressedSize = null)
    {
        // FileSize is the buffer length, and CompressedSize is stored exactly as the caller passed
        // it. DateCreated is never set here, and DateModified is set only when a value is
        // supplied.
        var info = new ImageInfo
        {
            FilePath = fileName,
            FileName = Path.GetFileName(fileName),
            Extension = Path.GetExtension(fileName).ToUpperInvariant(),
            FileSize = fileBytes.Length,
            CompressedSize = compressedSize
        };
        if (dateModified.HasValue) info.DateModified = dateModified.Value;

        if (SupportsStructuredMetadata(Path.GetExtension(fileName)))
        {
            try
            {
                // The stream only wraps the buffer and is disposed when the try block ends.
                using var ms = new MemoryStream(fileBytes);
                var directories = ImageMetadataReader.ReadMetadata(ms);
                ReadExifFromDirectories(directories, info);
            }
            catch { }
        }

        return info;
    }

    private static void ReadExif(string filePath, ImageInfo info)
    {
        var directories = ImageMetadataReader.ReadMetadata(filePath);
        ReadExifFromDirectories(directories, info);
    }

    private static void ReadExifFromDirectories(IReadOnlyList<MetadataExtractor.Directory> directories, ImageInfo info)
    {
        // Only the first IFD0 directory is read, and an absent tag leaves its field unchanged.
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        if (ifd0 != null)
        {
            // The null-conditional Trim keeps the field null when the tag is missing.
            info.CameraMake = ifd0.GetDescription(ExifDirectoryBase.TagMake)?.Trim();
            info.CameraModel = ifd0.GetDescription(ExifDirectoryBase.TagModel)?.Trim();
            if (ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out int orient))
                info.Orientation = orient;
            if (ifd0.TryGetInt32(ExifDirectoryBase.TagImageWidth, out int w)) info.PixelWidth = w;
            if (ifd0.TryGetInt32(ExifDirectoryBase.TagImageHeight, out int h)) info.PixelHeight = h;
        }

        var subIfd = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
        if (subIfd != null)
        {
            info.ExposureTime = subIfd.GetDescription(ExifDirectoryBase.TagExposureTime);
            info.FNumber = subIfd.GetDescription(ExifDirectoryBase.TagFNumber);
            info.FocalLength = subIfd.GetDescription(ExifDirectoryBase.TagFocalLength);
            if (subIfd.TryGetInt32(ExifDirectoryBase.TagIsoEquivalent, out int iso))
                info.IsoSpeed = iso;
            if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var dt))
                info.DateTaken = dt;
            info.LensModel = subIfd.GetDescription(ExifDirectoryBase.TagLensModel);
            // The SubIFD dimensions act only as a fallback: if IFD0 left PixelWidth at 0 and the
            // SubIFD reports 6000, PixelWidth becomes 6000.
            if (info.PixelWidth == 0 && subIfd.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out int sw))
                info.PixelWidth = sw;
            if (info.PixelHeight == 0 && subIfd.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out int sh))
                info.PixelHeight = sh;
        }

        var icc = directories.OfType<IccDirectory>().FirstOrDefault();
        if (icc != null)
        {
            // The profile description is preferred, and the colour space is used when there is no
            // description.
            info.ColorProfile = icc.GetDescription(IccDirectory.TagTagDesc)
                                ?? icc.GetDescription(IccDirectory.TagColorSpace);
        }

        // The ??= operator assigns only while Ai is still null.
        info.Ai ??= AiMetadataService.TryParse(directories);

        var gps = directories.OfType<GpsDirectory>().FirstOrDefault();
        if (gps != null)
        {
            var latRef = gps.GetDescription(GpsDirectory.TagLatitudeRef);
            var lonRef = gps.GetDescription(GpsDirectory.TagLongitudeRef);
            var latRationals = gps.GetRationalArray(GpsDirectory.TagLatitude);
            var lonRationals = gps.GetRationalArray(GpsDirectory.TagLongitude);
            // All four tags must be present, because the conversion reads elements 0 to 2 as
            // degrees, minutes and seconds.
            if (latRationals != null && lonRationals != null && latRef != null && lonRef != null)
            {
                // A southern or western reference makes the value negative, for example 51°30'0"
                // with reference S gives -51.5.
                var lat = GeoLocation.DegreesMinutesSecondsToDecimal(latRationals[0], latRationals[1], latRationals[2],
                    latRef.Equals("S", StringComparison.OrdinalIgnoreCase));
                var lon = GeoLocation.DegreesMinutesSecondsToDecimal(lonRationals[0], lonRationals[1], lonRationals[2],
                    lonRef.Equals("W", StringComparison.OrdinalIgnoreCase));
                // Both coordinates are assigned together or not at all, so a half-set position
                // cannot occur.
                if (lat.HasValue && lon.HasValue)
                {
                    info.GpsLatitude = lat.Value;
                    info.GpsLongitude = lon.Value;
                }
            }
        }
    }
}
