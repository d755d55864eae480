/*
 * Describes a probed image's native dimensions and file size, with what its format family supports
 * held in a nested init-only capability object.
 */
namespace Ember.Models
{
    public sealed class ImageCapabilityInfo
    {
        public ImageFormatFamily FormatFamily { get; init; }
        public bool SupportsTiledRegion { get; init; }
        public bool SupportsCheapPreview { get; init; }
    }

    public sealed class ImageProbeInfo
    {
        public int NativeWidth { get; init; }
        public int NativeHeight { get; init; }
        public long FileSizeBytes { get; init; }

        /// <summary>
        /// Larger of the two native dimensions, e.g. 6000×4000 gives 6000.
        /// </summary>
        public int NativeLongestEdgePx => System.Math.Max(NativeWidth, NativeHeight);

        public bool IsVeryLargeByPixels { get; init; }
        public bool IsVeryLargeByFileSize { get; init; }

        /// <summary>
        /// Defaults to a new capability object, so reading it needs no null check when the
        /// initializer omits it.
        /// </summary>
        public ImageCapabilityInfo Capability { get; init; } = new();
    }
}
