/*
 * Loads and saves user preferences and a folder cache as camel-case JSON. Preferences are cached
 * in static fields shared by every instance, keyed on the file's last-write time, so repeated
 * loads of an unchanged file skip parsing. Callers always get a copy, never the cached object, and
 * a save refreshes the cache only after the write succeeds.
 */
using System.IO;
using System.Text.Json;
using Ember.Infrastructure;
using Ember.Models;

namespace Ember.Services;

public class SettingsService
{
    private static readonly string PreferencesFile = AppPaths.UserPreferencesFile;
    private static readonly string FolderCacheFile = AppPaths.UserFolderCacheFile;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Guards the three cache fields below, which all instances share.
    /// </summary>
    private static readonly object PreferencesCacheLock = new();
    private static UserPreferences? _cachedPreferences;
    private static DateTime _cachedPreferencesLastWriteUtc;
    /// <summary>
    /// True when the last load or save found no file, so later loads return defaults without
    /// touching disk.
    /// </summary>
    private static bool _cachedPreferencesMissing;

    public UserPreferences LoadPreferences()
    {
        try
        {
            var exists = File.Exists(PreferencesFile);
            var lastWriteUtc = exists
                ? File.GetLastWriteTimeUtc(PreferencesFile)
                : DateTime.MinValue;

            lock (PreferencesCacheLock)
            {
                if (exists
                    && _cachedPreferences != null
                    && !_cachedPreferencesMissing
                    && lastWriteUtc == _cachedPreferencesLastWriteUtc)
                {
                    // Same timestamp as when cached, so the file is assumed unchanged; a copy is
                    // returned so caller edits cannot alter the cache.
                    return ClonePreferences(_cachedPreferences);
                }

                if (!exists && _cachedPreferencesMissing)
                {
                    return new UserPreferences();
                }
            }

            // The file is read outside the lock, so two threads may parse at once. The last one to
            // finish sets the cache. A file that exists but cannot be read or parsed throws here,
            // so it is never cached as missing.
            var loadedPreferences = (exists
                ? JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(PreferencesFile), JsonOptions)
                : null) ?? new UserPreferences();
            lock (PreferencesCacheLock)
            {
                _cachedPreferences = ClonePreferences(loadedPreferences);
                _cachedPreferencesLastWriteUtc = lastWriteUtc;
                _cachedPreferencesMissing = !exists;
            }

            return loadedPreferences;
        }
        catch
        {
            // The last preferences read or saved stand in for a file that is locked or torn, so
            // a save that follows (SaveWindowBounds) does not write defaults over it.
            lock (PreferencesCacheLock)
            {
                if (_cachedPreferences != null)
                    return ClonePreferences(_cachedPreferences);
            }
        }

        return new UserPreferences();
    }

    /// <summary>
    /// A missing, unreadable or invalid folder cache file gives a new empty FolderCache.
    /// </summary>
    public FolderCache LoadFolderCache()
    {
        return Load<FolderCache>(FolderCacheFile) ?? new FolderCache();
    }

    public void SavePreferences(UserPreferences prefs)
    {
        // A failed write leaves the cache unchanged, so it never holds values that are not on
        // disk.
        if (!Save(PreferencesFile, prefs))
        {
            return;
        }

        // Read after the write so the next LoadPreferences sees a matching timestamp and uses the
        // cache; if this read fails the cache is marked missing and the next load rereads the
        // file.
        var lastWriteUtc = DateTime.MinValue;
        var exists = false;
        try
        {
            exists = File.Exists(PreferencesFile);
            if (exists)
            {
                lastWriteUtc = File.GetLastWriteTimeUtc(PreferencesFile);
            }
        }
        catch
        {
        }

        lock (PreferencesCacheLock)
        {
            _cachedPreferences = ClonePreferences(prefs);
            _cachedPreferencesLastWriteUtc = lastWriteUtc;
            _cachedPreferencesMissing = !exists;
        }
    }

    public void SaveFolderCache(FolderCache cache)
    {
        Save(FolderCacheFile, cache);
    }

    /// <summary>
    /// Returns null on a missing file, a read or parse error, or a JSON null, leaving the default
    /// to the caller.
    /// </summary>
    private static T? Load<T>(string path) where T : class
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reports success so SavePreferences can decide whether to refresh its cache; any exception
    /// gives false.
    /// </summary>
    private static bool Save<T>(string path, T data)
    {
        try
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            AtomicFile.WriteAllText(path, json);
            return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Copies each listed property into a new instance, so the cache and callers never share one
    /// object.
    /// </summary>
    private static UserPreferences ClonePreferences(UserPreferences prefs)
    {
        return new UserPreferences
        {
            SlideshowIntervalSeconds = prefs.SlideshowIntervalSeconds,
            ViewMode = prefs.ViewMode,
            DefaultSortOrder = prefs.DefaultSortOrder,
            AnimationMode = prefs.AnimationMode,
            ChromeMode = prefs.ChromeMode,
            ImageCacheMode = prefs.ImageCacheMode,
            MouseWheelMode = prefs.MouseWheelMode,
            RawDecodeMode = prefs.RawDecodeMode,
            AppUpdateMode = prefs.AppUpdateMode,
            UpdateFeedUrl = prefs.UpdateFeedUrl,
            ShowRecentFiles = prefs.ShowRecentFiles,
            OpenInFullscreen = prefs.OpenInFullscreen,
            AlwaysOnTop = prefs.AlwaysOnTop,
            WindowLeft = prefs.WindowLeft,
            WindowTop = prefs.WindowTop,
            WindowWidth = prefs.WindowWidth,
            WindowHeight = prefs.WindowHeight
        };
    }

    /// <summary>
    /// Load, change and save, so window bounds replace only the four position and size fields and
    /// keep the other preferences.
    /// </summary>
    public void SaveWindowBounds(double left, double top, double width, double height)
    {
        var prefs = LoadPreferences();
        prefs.WindowLeft = left;
        prefs.WindowTop = top;
        prefs.WindowWidth = width;
        prefs.WindowHeight = height;
        SavePreferences(prefs);
    }

    /// <summary>
    /// Lower-cases the path before hashing, so paths that differ only in case share a key; the key
    /// is the first 16 hex characters, that is 8 bytes, of the SHA-256 digest.
    /// </summary>
    public static string GetFolderKey(string folderPath)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(folderPath.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..16];
    }
}
