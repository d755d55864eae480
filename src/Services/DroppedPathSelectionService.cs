using Ember.Models;

namespace Ember.Services;

/// <summary>
/// Turns a drop of folders and files into one list of supported images.
/// </summary>
public static class DroppedPathSelectionService
{
    /// <summary>
    /// Folders contribute their supported files (top level only, as a folder scan does); files
    /// that are not supported images are dropped. A path met twice is kept once, and the whole
    /// list is sorted by the given order.
    /// </summary>
    public static List<string> ExpandToImageFiles(
        string[] paths,
        ImageSortOrder sortOrder,
        SortDirection sortDirection,
        CancellationToken cancellationToken)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidates = Directory.Exists(path)
                ? ImageNavigationService.GetSortedFilesInFolder(path, ImageSortOrder.Folder, sortDirection, null, cancellationToken)
                : File.Exists(path) && ImageNavigationService.IsSupportedFile(path) ? [Path.GetFullPath(path)] : [];
            files.AddRange(candidates.Where(seen.Add));
        }

        return ImageNavigationService.SortFiles(files, sortOrder, sortDirection == SortDirection.Descending, null, cancellationToken);
    }
}
