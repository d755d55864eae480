using Ember.Models;
using Ember.Services;
using Xunit;

namespace Ember.Tests;

public class DroppedPathSelectionTests
{
    [Fact]
    public void DropExpandsFoldersKeepsImagesOnceAndSortsTheWholeList()
    {
        var dir = TestSupport.NewTempDir();
        var folder = Directory.CreateDirectory(Path.Combine(dir, "shots")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "nested"));
        string File(string path, int day)
        {
            System.IO.File.WriteAllText(path, "x");
            // Both timestamps get the same day, so the Date order holds whichever of the two the
            // sort reads.
            System.IO.File.SetLastWriteTime(path, new DateTime(2020, 1, day));
            System.IO.File.SetCreationTime(path, new DateTime(2020, 1, day));
            return path;
        }
        var b = File(Path.Combine(folder, "b.png"), 3);
        var a = File(Path.Combine(folder, "a.png"), 1);
        File(Path.Combine(folder, "notes.txt"), 2);
        File(Path.Combine(folder, "nested", "deep.png"), 2);
        var loose = File(Path.Combine(dir, "loose.png"), 2);

        var files = DroppedPathSelectionService.ExpandToImageFiles(
            [folder, b, loose, Path.Combine(dir, "missing.png")], ImageSortOrder.Date, SortDirection.Descending, CancellationToken.None);

        // Newest first: b (day 3), loose (day 2), a (day 1). b is dropped twice but kept once,
        // nested/deep.png and notes.txt are left out, and the missing path is skipped without an
        // error.
        Assert.Equal([b, loose, a], files);
    }
}
