/*
 * Builds every per-user storage path from one root under the local application data folder, and
 * moves the user's older roaming files into it. The paths are computed once, when the type is
 * first used, and nothing is created on disk until EnsureStorageDirectories runs or a migration
 * move happens. MigrateLegacyUserData creates DataRoot itself before it moves anything, so it does
 * not need EnsureStorageDirectories to run first.
 */
namespace Ember.Infrastructure;

/// <summary>
/// The per-user storage layout, under the local application data folder.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Static initializers run in textual order, so DataRoot is set before the properties below
    /// that combine onto it, and CacheRoot and LogRoot are set before the paths built from them.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ember");

    public static string CacheRoot { get; } = Path.Combine(DataRoot, "cache");
    public static string LargeImageTileRoot { get; } = Path.Combine(CacheRoot, "largeimagetiles");
    public static string LogRoot { get; } = Path.Combine(DataRoot, "logs");

    public static string UserPreferencesFile { get; } = Path.Combine(DataRoot, "settings.json");
    public static string UserFolderCacheFile { get; } = Path.Combine(DataRoot, "foldercache.json");
    public static string RecentFile { get; } = Path.Combine(DataRoot, "recent.json");
    public static string ArchiveResumeFile { get; } = Path.Combine(DataRoot, "archiveresume.json");
    public static string FolderResumeFile { get; } = Path.Combine(DataRoot, "folderresume.json");
    public static string FileAssociationMetadataStateFile { get; } = Path.Combine(DataRoot, "fileassociations.state");
    public static string ViewerOverridesFile { get; } = Path.Combine(DataRoot, "vieweroverrides.json");

    public static string MtpDebugLogPath { get; } = Path.Combine(LogRoot, "mtp-debug.log");
    public static string LargeImageTileDebugLogPath { get; } = Path.Combine(LogRoot, "largeimagetiles-debug.log");
    public static string LargeImageTileDebugFlagPath { get; } = Path.Combine(DataRoot, "largeimagetiles-debug.flag");
    public static string InitialSetupPromptFlagPath { get; } = Path.Combine(DataRoot, "initialsetup-prompted.flag");

    /// <summary>
    /// Older versions kept the user's files in the roaming profile. Each file moves once; a file
    /// that already exists in this layout wins.
    /// </summary>
    public static void MigrateLegacyUserData()
    {
        var legacyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ember");
        // Returns early when both roots resolve to the same folder, so a file is never moved onto
        // itself, and when no roaming folder exists, so there is nothing to migrate.
        if (string.Equals(legacyRoot, DataRoot, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(legacyRoot))
            return;

        // Only these five files are migrated; the other state, flag and overrides files, the cache
        // and the logs start fresh in the new layout.
        foreach (var target in new[] { UserPreferencesFile, UserFolderCacheFile, RecentFile, ArchiveResumeFile, FolderResumeFile })
        {
            // The source keeps the target's file name, so settings.json in the roaming folder
            // moves to settings.json under DataRoot.
            var source = Path.Combine(legacyRoot, Path.GetFileName(target));
            // A failed move is swallowed so the remaining files still migrate, and the failed file
            // stays where it was in the roaming folder.
            try
            {
                if (File.Exists(source) && !File.Exists(target))
                {
                    Directory.CreateDirectory(DataRoot);
                    File.Move(source, target);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public static void EnsureStorageDirectories()
    {
        // CreateDirectory does nothing for a folder that already exists, so this is safe to repeat
        // at each start; the large-image tile folder is not created here.
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(CacheRoot);
        Directory.CreateDirectory(LogRoot);
    }
}
