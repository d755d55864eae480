namespace Ember.Models;

/// <summary>
/// Saved as camelCase JSON by SettingsService. A property added here must also be copied in
/// SettingsService.ClonePreferences.
/// </summary>
public sealed class UserPreferences
{
    public int SlideshowIntervalSeconds { get; set; } = 3;
    public ViewMode ViewMode { get; set; }
    public ImageSortOrder DefaultSortOrder { get; set; } = ImageSortOrder.Date;
    public AnimationMode AnimationMode { get; set; }
    public ChromeMode ChromeMode { get; set; }
    public ImageCacheMode ImageCacheMode { get; set; }
    public MouseWheelMode MouseWheelMode { get; set; }
    public RawDecodeMode RawDecodeMode { get; set; } = RawDecodeMode.Auto;
    public AppUpdateMode AppUpdateMode { get; set; }
    /// <summary>
    /// The Velopack release feed: a URL or a local folder. Null or empty means no update source.
    /// </summary>
    public string? UpdateFeedUrl { get; set; }
    public bool ShowRecentFiles { get; set; } = true;
    public bool OpenInFullscreen { get; set; }
    public bool AlwaysOnTop { get; set; }
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
}

/// <summary>
/// Per-folder state, keyed by SettingsService.GetFolderKey.
/// </summary>
public sealed class FolderCache
{
    public Dictionary<string, string> Folders { get; set; } = new();
}
