using System.Windows.Media.Imaging;

namespace Ember.Models;

public sealed class AnimatedImageData
{
    public BitmapSource[] Frames { get; init; } = [];
    /// <summary>
    /// Per-frame delays in milliseconds, parallel to Frames.
    /// </summary>
    public int[] DelaysMs { get; init; } = [];
    public int LoopCount { get; init; }
    public int FrameWidth { get; init; }
    public int FrameHeight { get; init; }
    public ColorPipelineDebugInfo? ColorPipelineDebugInfo { get; set; }
}
