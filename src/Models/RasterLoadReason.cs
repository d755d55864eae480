/*
 * Reasons for a raster load, each fixed to a number from 0 to 6.
 */
namespace Ember.Models;

public enum RasterLoadReason
{
    Initial = 0,
    ViewportRetarget = 1,
    ZoomRefine = 2,
    NativeUpgrade = 3,
    ManagedPreviewUpgrade = 4,
    Preload = 5,
    Tile = 6
}
