using System.Windows.Media.Imaging;

namespace Ember.Models;

/// <summary>
/// A struct, so unrendered slots of a tile array hold a default whose Bitmap is null.
/// </summary>
public readonly record struct LargeImageTileRenderInfo(
    string Key,
    BitmapSource? Bitmap,
    double LeftDip,
    double TopDip,
    double WidthDip,
    double HeightDip);

public sealed class LargeImageTileBatch
{
    public double PresentedWidthDip { get; init; }
    public double PresentedHeightDip { get; init; }
    public int RequestedLevelPx { get; init; }
    public bool IsComplete { get; init; }
    public IReadOnlyList<LargeImageTileRenderInfo> Tiles { get; init; } = [];
}
