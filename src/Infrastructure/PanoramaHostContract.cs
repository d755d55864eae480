namespace Ember.Infrastructure;

internal interface IPanoramaHostCommand
{
    string Type { get; }
}

/// <summary>
/// These strings are shared with the embedded panorama page, so a renamed value here and there must
/// change together or messages go unmatched.
/// </summary>
internal static class PanoramaHostContract
{
    /// <summary>
    /// Command names the host sends into the panorama viewer; each command object reports one of
    /// these as its Type.
    /// </summary>
    internal static class CommandTypes
    {
        internal const string Load = "load";
        internal const string ZoomIn = "zoomIn";
        internal const string ZoomOut = "zoomOut";
        internal const string ResetView = "resetView";
        internal const string ToggleAutoRotate = "toggleAutoRotate";
    }

    /// <summary>
    /// Message names the panorama page posts back to the host.
    /// </summary>
    internal static class MessageTypes
    {
        internal const string HostReady = "host-ready";
        internal const string Loaded = "loaded";
        internal const string State = "state";
        internal const string Shortcut = "shortcut";
        internal const string Error = "error";
    }

    /// <summary>
    /// Shortcut action names arriving with a shortcut message, letting host key actions run while
    /// the page has focus.
    /// </summary>
    internal static class ShortcutActions
    {
        internal const string ToggleInfo = "toggleInfo";
        internal const string GoHome = "goHome";
        internal const string OpenWith = "openWith";
        internal const string OpenFileLocation = "openFileLocation";
        internal const string OpenSettings = "openSettings";
        internal const string Copy = "copy";
        internal const string CopyPath = "copyPath";
        internal const string UndoDelete = "undoDelete";
        internal const string Delete = "delete";
        internal const string DeletePermanent = "deletePermanent";
        internal const string OpenContextMenu = "openContextMenu";
    }
}
