/*
 * Tests the persisted stores: recent files and archive positions, user preferences, the
 * file-association refresh marker, and crash logs. Separate service instances pointed at the same
 * files stand in for separate app windows, so each assertion reads through a fresh instance and
 * checks what reached disk, not what one object holds in memory.
 */
using Ember.Models;
using Ember.Services;
using Xunit;

namespace Ember.Tests;

public class StorageServicesTests
{
    /// <summary>
    /// Every instance over the same folder shares the three JSON files; the delegate is the
    /// tracking switch, read by Add.
    /// </summary>
    private static RecentFilesService Recent(string dir, bool tracking = true) => new(
        Path.Combine(dir, "recent.json"), Path.Combine(dir, "archive.json"), Path.Combine(dir, "folder.json"), () => tracking);

    [Fact]
    public void RecentFilesDedupeNewestFirstAndKeepOtherInstancesEntries()
    {
        var dir = TestSupport.NewTempDir();
        var first = Recent(dir);
        var second = Recent(dir);
        first.Add(@"C:\a.jpg");
        first.Add(@"C:\b.jpg");
        // A path that differs only in case replaces the earlier entry and moves to the front with
        // the newest casing, leaving two entries, not three.
        first.Add(@"C:\A.JPG");
        Assert.Equal([@"C:\A.JPG", @"C:\b.jpg"], first.GetAll().Select(e => e.Path));

        // The second instance adds after the first read; Remove on the first must not drop it.
        second.Add(@"C:\c.jpg");
        first.Remove(@"C:\b.jpg");
        // A fresh instance is used so the result comes from the file.
        Assert.Equal([@"C:\c.jpg", @"C:\A.JPG"], Recent(dir).GetAll().Select(e => e.Path));

        // With tracking off, Add writes nothing, so the count stays at 2.
        Recent(dir, tracking: false).Add(@"C:\d.jpg");
        Assert.Equal(2, Recent(dir).GetAll().Count);
    }

    [Fact]
    public void ArchiveResumeHoldsOnlyWhileTheArchiveIsUnchanged()
    {
        var dir = TestSupport.NewTempDir();
        var archive = Path.Combine(dir, "book.cbz");
        // The content is not a real zip; the file only has to exist and change later.
        File.WriteAllText(archive, "zip");
        var recent = Recent(dir);
        recent.Add(archive, isArchive: true);
        recent.UpdateArchivePosition(archive, 5);
        Assert.Equal(5, Recent(dir).GetArchivePosition(archive));
        // The stored position also shows as LastViewedIndex on the recent entry.
        Assert.Equal(5, Recent(dir).GetAll().Single().LastViewedIndex);

        // Once the file changes, the saved position no longer applies, so none is returned.
        File.AppendAllText(archive, "more");
        Assert.Null(Recent(dir).GetArchivePosition(archive));
    }

    [Fact]
    public void SettingsRoundTripThroughTheFile()
    {
        // The preferences file lives under AppPaths, which the test setup roots in a temp folder.
        var settings = new SettingsService();
        settings.SavePreferences(new UserPreferences { SlideshowIntervalSeconds = 9, ChromeMode = ChromeMode.Pinned, ShowRecentFiles = false });
        settings.SaveWindowBounds(10, 20, 800, 600);

        var json = File.ReadAllText(Infrastructure.AppPaths.UserPreferencesFile);
        // Property names are camelCase and the JSON is indented, hence the space after the colon.
        Assert.Contains("\"slideshowIntervalSeconds\": 9", json);
        var loaded = settings.LoadPreferences();
        // SaveWindowBounds fills WindowWidth (800) beside the preferences saved before it.
        Assert.Equal((9, ChromeMode.Pinned, false, 800.0), (loaded.SlideshowIntervalSeconds, loaded.ChromeMode, loaded.ShowRecentFiles, loaded.WindowWidth));

        // A torn file is not read as a missing one: the bounds go in beside the other settings.
        File.WriteAllText(Infrastructure.AppPaths.UserPreferencesFile, "{ \"slideshowInterval");
        settings.SaveWindowBounds(1, 2, 300, 400);
        loaded = new SettingsService().LoadPreferences();
        Assert.Equal((9, ChromeMode.Pinned, 300.0), (loaded.SlideshowIntervalSeconds, loaded.ChromeMode, loaded.WindowWidth));
    }

    [Fact]
    public void FileAssociationRefreshIsRequiredUntilMarkedComplete()
    {
        // The "state" subfolder does not exist yet, so marking complete must work without it being
        // made first.
        var state = Path.Combine(TestSupport.NewTempDir(), "state", "fa.state");
        Assert.True(FileAssociationService.IsExistingProgIdMetadataRefreshRequired(state));
        FileAssociationService.MarkExistingProgIdMetadataRefreshComplete(state);
        Assert.False(FileAssociationService.IsExistingProgIdMetadataRefreshRequired(state));
        // Any other content in the marker file makes the refresh required again.
        File.WriteAllText(state, "stale");
        Assert.True(FileAssociationService.IsExistingProgIdMetadataRefreshRequired(state));
    }

    [Fact]
    public void CrashReportWritesALogWithTheException()
    {
        // A non-terminating capture writes a log under the crash folder but no dump.
        var report = CrashReporter.Capture("dispatcher", new InvalidOperationException("boom"), isTerminating: false);
        Assert.True(report.HasLog);
        Assert.False(report.HasDump);
        Assert.StartsWith(CrashReporter.CrashDirectoryPath, report.LogPath);
        var log = File.ReadAllText(report.LogPath!);
        Assert.Contains("Source: dispatcher", log);
        Assert.Contains("InvalidOperationException: boom", log);
    }
}
