/*
 * Message records for a panorama host. A load command carries the image, the caption, the reveal
 * delay, the default yaw and pitch as strings, the crop geometry and a version. A simple command
 * carries only its type. The envelope has every member nullable, so a message can fill in any
 * subset of fields. Shared instances cover the four parameterless commands.
 */
namespace Ember.Infrastructure;

internal sealed record PanoramaHostLoadCommand(
    string ImageUrl,
    string Caption,
    int RevealDelayMs,
    string DefaultYaw,
    string DefaultPitch,
    PanoramaHostPanoData PanoData,
    long Version) : IPanoramaHostCommand
{
    /// <summary>
    /// Type is a computed property rather than a positional parameter, so callers cannot build a
    /// load command with any other type.
    /// </summary>
    public string Type => PanoramaHostContract.CommandTypes.Load;
}

internal sealed record PanoramaHostPanoData(
    int FullWidth,
    int FullHeight,
    int CroppedWidth,
    int CroppedHeight,
    int CroppedX,
    int CroppedY);

internal sealed record PanoramaHostMessageEnvelope
{
    public string? Type { get; init; }
    public double? HeadingDeg { get; init; }
    public double? ZoomLevel { get; init; }
    public bool? AutoRotate { get; init; }
    public bool? CanResetView { get; init; }
    public string? Action { get; init; }
    public string? Message { get; init; }
    public string? Details { get; init; }
    public long? Version { get; init; }
}

internal sealed record PanoramaHostSimpleCommand(string Type) : IPanoramaHostCommand;

internal static class PanoramaHostCommands
{
    /// <summary>
    /// Each instance is created once, during static initialization, and the same one is returned on
    /// every access; being records, they still compare equal to any new command with the same Type.
    /// </summary>
    internal static PanoramaHostSimpleCommand ZoomIn { get; } = new(PanoramaHostContract.CommandTypes.ZoomIn);
    internal static PanoramaHostSimpleCommand ZoomOut { get; } = new(PanoramaHostContract.CommandTypes.ZoomOut);
    internal static PanoramaHostSimpleCommand ResetView { get; } = new(PanoramaHostContract.CommandTypes.ResetView);
    internal static PanoramaHostSimpleCommand ToggleAutoRotate { get; } = new(PanoramaHostContract.CommandTypes.ToggleAutoRotate);
}
