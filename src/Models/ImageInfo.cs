using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Shell;

namespace Ember.Models
{
    /// <summary>
    /// Represents metadata and EXIF data extracted from an image file.
    /// </summary>
    public class ImageInfo
    {
        // File information
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;
        public long FileSize { get; set; }

        // Compressed size of an archive entry (null for non-archive images)
        public long? CompressedSize { get; set; }

        // File dates
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }

        // Image properties
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }

        // EXIF information
        public string? CameraModel { get; set; }
        public string? CameraMake { get; set; }
        public string? LensModel { get; set; }
        public string? ExposureTime { get; set; }
        public string? FNumber { get; set; }
        public int? IsoSpeed { get; set; }
        public string? FocalLength { get; set; }
        public DateTime? DateTaken { get; set; }
        public int? Orientation { get; set; }
        public double? GpsLatitude { get; set; }
        public double? GpsLongitude { get; set; }
        public string? ColorProfile { get; set; }
        public int? Rating { get; set; }

        // AI generation metadata (null if not an AI image)
        public AiGenerationInfo? Ai { get; set; }

        // Frame count for multi-frame image formats; null for single-frame images
        public int? FrameCount { get; set; }
        /// <summary>
        /// A count of 1 is treated like null, so single-frame files show no frame count.
        /// </summary>
        public bool HasFrameCount => FrameCount.HasValue && FrameCount.Value > 1;

        // Page count for paged document formats; null for non-paged images
        public int? PageCount { get; set; }
        public bool HasPageCount => PageCount.HasValue && PageCount.Value > 1;

        // Indicates whether GPS coordinates are available
        public bool HasGps => GpsLatitude.HasValue && GpsLongitude.HasValue;

        // Indicates whether AI generation metadata was found
        public bool HasAiMetadata => Ai != null;

        // Formatted GPS coordinates for display
        public string GpsCoordinatesText
        {
            get
            {
                if (!HasGps)
                    return "";
                // InvariantCulture keeps '.' as the decimal separator, so the ", " between
                // latitude and longitude stays unambiguous in any locale.
                return $"{GpsLatitude!.Value.ToString("F5", CultureInfo.InvariantCulture)}, {GpsLongitude!.Value.ToString("F5", CultureInfo.InvariantCulture)}";
            }
        }

        // URI for Google Maps link
        public Uri? GpsMapUri
        {
            get
            {
                if (!HasGps) return null;
                // Invariant formatting is required here: a comma decimal separator would corrupt
                // the q=lat,lon query, which splits on the comma.
                var lat = GpsLatitude!.Value.ToString("F6", CultureInfo.InvariantCulture);
                var lon = GpsLongitude!.Value.ToString("F6", CultureInfo.InvariantCulture);
                return new Uri($"https://www.google.com/maps?q={lat},{lon}");
            }
        }

        // Indicates whether the file creation date is valid
        public bool HasDateCreated => DateCreated != default;

        // Indicates whether the file modification date is valid
        public bool HasDateModified => DateModified != default;

        // True when an explicit compressed size was provided (archive entries)
        public bool HasCompressedSize => CompressedSize.HasValue && CompressedSize.Value > 0;

        // True when a nonzero star rating was read from the file
        public bool HasRating => (Rating ?? 0) > 0;

        // Star rendering: filled ★ for set stars, hollow ☆ for the rest, 5 wide when rated
        public string RatingStars
        {
            get
            {
                // Out-of-range ratings are clamped to 0–5, e.g. 3 gives "★★★☆☆" and 7 gives five
                // filled stars. Null or non-positive ratings give an empty string.
                int r = Math.Clamp(Rating ?? 0, 0, 5);
                return r > 0 ? new string('★', r) + new string('☆', 5 - r) : "";
            }
        }

        // Formatted string showing compressed size and compression ratio
        public string CompressedSizeText
        {
            get
            {
                if (!HasCompressedSize) return "";
                long compressed = CompressedSize!.Value;
                // The ratio is relative to the uncompressed FileSize, e.g. 250 KB of 1000 KB shows
                // "25%". A zero FileSize yields 0% instead of an infinite or NaN percentage.
                double pct = FileSize > 0 ? (double)compressed / FileSize * 100.0 : 0;
                string sizeStr = compressed < 1024 ? $"{compressed} B"
                               : compressed < 1024 * 1024 ? $"{compressed / 1024.0:F1} KB"
                               : $"{compressed / (1024.0 * 1024.0):F1} MB";
                return $"{sizeStr} ({pct:F0}%)";
            }
        }

        // Formatted string showing width x height
        public string DimensionsText => $"{PixelWidth}×{PixelHeight}";

        // Formatted string for the file size
        public string FileSizeText
        {
            get
            {
                // Units step by 1024, e.g. 1536 bytes shows "1.5 KB". Sizes of a gigabyte and
                // above still show as MB.
                if (FileSize < 1024)
                    return $"{FileSize} B";
                if (FileSize < 1024 * 1024)
                    return $"{FileSize / 1024.0:F1} KB";
                return $"{FileSize / (1024.0 * 1024.0):F1} MB";
            }
        }
    }
}
