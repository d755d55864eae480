using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ember.Models;
using ImageMagick;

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
        internal const string OpenFlat = "openFlat";
    }

    /// <summary>
    /// Virtual host the window maps to the image's folder; the page loads the image from it.
    /// </summary>
    internal const string ImageHostName = "ember-image.local";

    /// <summary>
    /// The page's image element cannot decode TIFF, so a TIFF panorama is shown from a JPEG copy
    /// written once to the cache folder; any other file is served as it is. A copy that cannot be
    /// written leaves the original, which the page then reports as not loaded.
    /// </summary>
    internal static string GetPageImagePath(string filePath)
    {
        if (Path.GetExtension(filePath).ToLowerInvariant() is not ".tif" and not ".tiff")
            return filePath;

        try
        {
            var file = new FileInfo(filePath);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{file.FullName.ToLowerInvariant()}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"));
            var pagePath = Path.Combine(AppPaths.CacheRoot, "panorama", Convert.ToHexString(hash, 0, 16).ToLowerInvariant() + ".jpg");
            if (!File.Exists(pagePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(pagePath)!);
                var tempPath = pagePath + ".tmp";
                using (var image = new MagickImage(file))
                    image.Write(tempPath, MagickFormat.Jpeg);
                File.Move(tempPath, pagePath, overwrite: true);
            }
            return pagePath;
        }
        catch
        {
            return filePath;
        }
    }

    /// <summary>
    /// camelCase on the wire, both ways; the page reads and writes the same property names.
    /// </summary>
    internal static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Written with the runtime type, so a load command carries its own properties and not only
    /// Type.
    /// </summary>
    internal static string SerializeCommand(IPanoramaHostCommand command)
        => JsonSerializer.Serialize(command, command.GetType(), SerializerOptions);

    /// <summary>
    /// Null for text that is not a message object.
    /// </summary>
    internal static PanoramaHostMessageEnvelope? ParseMessage(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<PanoramaHostMessageEnvelope>(json, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// GPano values the file leaves out fall back to the whole image as a full 2:1 panorama, with
    /// the image centred vertically when it is shorter than that.
    /// </summary>
    internal static PanoramaHostLoadCommand CreateLoadCommand(string filePath, PanoramaMetadata metadata, long version)
    {
        var fullWidth = metadata.FullWidth ?? metadata.ImageWidth;
        var fullHeight = metadata.FullHeight ?? fullWidth / 2;
        var croppedHeight = metadata.CroppedHeight ?? metadata.ImageHeight;
        var panoData = new PanoramaHostPanoData(
            fullWidth,
            fullHeight,
            metadata.CroppedWidth ?? metadata.ImageWidth,
            croppedHeight,
            metadata.CroppedX ?? 0,
            metadata.CroppedY ?? Math.Max(0, (fullHeight - croppedHeight) / 2));

        var fileName = Path.GetFileName(filePath);
        // The version in the query keeps the page from reusing a cached copy of an earlier load.
        var imageUrl = $"https://{ImageHostName}/{Uri.EscapeDataString(fileName)}?v={version}";
        return new PanoramaHostLoadCommand(imageUrl, fileName, 150, "0deg", "0deg", panoData, version);
    }
}
