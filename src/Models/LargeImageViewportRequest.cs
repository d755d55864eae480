namespace Ember.Models
{
    // Inputs for deriving a viewport-fitted raster extraction request.
    public readonly record struct LargeImageViewportRequest(
        int NativeWidth,
        int NativeHeight,
        int Page,
        double ViewportWidthDip,
        double ViewportHeightDip,
        double ImageLeftDip,
        double ImageTopDip,
        double PresentedWidthDip,
        double PresentedHeightDip,
        double Zoom,
        double TranslateXDip,
        double TranslateYDip,
        double DpiScaleX,
        double DpiScaleY);
}
