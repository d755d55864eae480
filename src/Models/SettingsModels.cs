using System.Text.Json.Serialization;

namespace Ember.Models;

/// <summary>
/// Serialized by name; renaming a member breaks stored settings.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ViewMode
{
    ShrinkToFit = 0,
    Fit = 1,
    Fill = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ImageCacheMode
{
    /// <summary>
    /// Value 1 is skipped, so numeric casts of 1 give no named mode.
    /// </summary>
    Standard = 0,
    NoCache = 2
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SettingsSection
{
    General = 0,
    FileAssociations = 1,
    Updates = 2,
    About = 3
}

/// <summary>
/// Serialized by name; renaming a member breaks stored settings.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RawRendering
{
    CameraPreview = 0,
    FullRaw = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MouseWheelMode
{
    Zoom = 0,
    Navigate = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ViewerKind
{
    Flat = 0,
    Panorama = 1
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RawDecodeMode
{
    EmbeddedPreview = 0,
    FullDecode = 1,
    /// <summary>
    /// Accepts any embedded preview of at least 1024 px.
    /// </summary>
    FastDecode = 2,
    /// <summary>
    /// The default: the embedded preview first, with a silent full-RAW upgrade.
    /// </summary>
    Auto = 3
}
