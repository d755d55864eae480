using System.Windows.Media.Imaging;

namespace Ember.Models
{
    // Decode result contract, carrying the decoded bitmap with its native
    // and decoded sizes.
    public readonly record struct RasterLoadResult(
        BitmapSource Bitmap,
        int NativeWidth,
        int NativeHeight,
        int DecodedLongestEdgePx,
        RasterResolutionMode ResolutionMode)
    {
        /// <summary>
        /// Optional init-only extras stay null unless set. Record equality still compares them
        /// along with the positional members.
        /// </summary>
        public ColorPipelineDebugInfo? ColorPipelineDebugInfo { get; init; }
        public RawRenderInfo? RawRenderInfo { get; init; }
    }
}
