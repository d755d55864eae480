namespace Ember.Models;

/// <summary>
/// GPano data (or the size heuristic, or the user's override) for the panorama viewer.
/// </summary>
public sealed class PanoramaMetadata
{
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public bool IsHeuristic { get; set; }
    public bool IsManualOverride { get; set; }
    public string ProjectionType { get; set; } = "equirectangular";
    public int? FullWidth { get; set; }
    public int? FullHeight { get; set; }
    public int? CroppedWidth { get; set; }
    public int? CroppedHeight { get; set; }
    public int? CroppedX { get; set; }
    public int? CroppedY { get; set; }
    public double? PoseHeadingDegrees { get; set; }
    public double? PosePitchDegrees { get; set; }
    public double? PoseRollDegrees { get; set; }
}
