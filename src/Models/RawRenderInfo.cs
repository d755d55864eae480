namespace Ember.Models
{
    // Capability metadata for a source selected during decode, used after decode
    // to report how much of the source the rendered output represents.
    public sealed class RawRenderInfo
    {
        public RawRendering Rendering { get; init; }
        public int PreviewWidth { get; init; }
        public int PreviewHeight { get; init; }
        /// <summary>
        /// Zero sensor dimensions make IsPartialPreview false. Example: a 6000×4000 sensor gives a
        /// threshold of 5400, so a 1620×1080 preview is partial.
        /// </summary>
        public int SensorWidth { get; init; }
        public int SensorHeight { get; init; }
        /// <summary>
        /// Both availability flags default to true, so an initializer that omits them still allows
        /// a full raw upgrade.
        /// </summary>
        public bool FullRawAvailable { get; init; } = true;
        public bool CameraPreviewAvailable { get; init; } = true;
        public bool IsComputationalRaw { get; init; }

        // Fraction of the sensor's longest edge the preview must reach to be
        // treated as fully representative of the raw file.
        public const double PartialPreviewCoverage = 0.9;

        // A Preview rendering that decoded materially below the sensor size.
        public bool IsPartialPreview =>
            Rendering == RawRendering.CameraPreview &&
            SensorWidth > 0 && SensorHeight > 0 &&
            System.Math.Max(PreviewWidth, PreviewHeight)
                < System.Math.Max(SensorWidth, SensorHeight) * PartialPreviewCoverage;

        // True when a partial preview can be replaced by a full sensor decode.
        public bool PrefersFullRawUpgrade =>
            IsPartialPreview && FullRawAvailable && !IsComputationalRaw;
    }
}
