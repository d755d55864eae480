namespace Ember.Models;

/// <summary>
/// What a viewer window opens: the file, its list and order, and the start options from the
/// command line.
/// </summary>
public sealed class ViewerLaunchRequest(
    string filePath,
    bool isArchive,
    ViewerKind? forcedViewerKind,
    IReadOnlyList<string>? explicitFiles,
    bool preserveOrder,
    ImageSortOrder sortOrder,
    SortDirection sortDirection,
    string? folderResumePath,
    bool allowFolderResume = false,
    int? overrideSlideshowInterval = null,
    bool autoStartSlideshow = false,
    bool startFullscreen = false,
    bool? forceWindowed = null,
    IReadOnlyList<string>? directoryList = null)
{
    public string FilePath { get; } = filePath;
    public bool IsArchive { get; } = isArchive;
    public ViewerKind? ForcedViewerKind { get; } = forcedViewerKind;
    public IReadOnlyList<string>? ExplicitFiles { get; } = explicitFiles;
    public bool PreserveOrder { get; } = preserveOrder;
    public ImageSortOrder SortOrder { get; } = sortOrder;
    public SortDirection SortDirection { get; } = sortDirection;
    public string? FolderResumePath { get; } = folderResumePath;
    public bool AllowFolderResume { get; } = allowFolderResume;
    public int? OverrideSlideshowInterval { get; } = overrideSlideshowInterval;
    public bool AutoStartSlideshow { get; } = autoStartSlideshow;
    public bool StartFullscreen { get; } = startFullscreen;
    /// <summary>
    /// True for --windowed; null when the command line did not say.
    /// </summary>
    public bool? ForceWindowed { get; } = forceWindowed;
    /// <summary>
    /// The folder's files, already sorted, when the caller listed them.
    /// </summary>
    public IReadOnlyList<string>? FolderFiles { get; } = directoryList;
}
