namespace Ember.Models
{
    // Decode request contract; this record carries only decode inputs.
    public readonly record struct RasterLoadRequest(
        int TargetLongestEdgePx,
        int NativeLongestEdgePx,
        int Page = 0,
        RasterLoadReason Reason = RasterLoadReason.Initial,
        bool PreferStreamingFilePath = false);
}
