/*
 * Tests the command-line parser's split of flags, files and folders, and checks that the first-run
 * setup prompt is offered only until it is marked as shown. The files are created in one temp
 * folder shared by the class.
 */
using Ember.Infrastructure;
using Xunit;

namespace Ember.Tests;

public class StartupTests
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("ember-args-").FullName;

    private static string NewFile(string name)
    {
        var path = Path.Combine(Dir, name);
        // These are empty files; existence, not content, is what the parser sees.
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void FlagsAndFilesAreSplit()
    {
        var first = NewFile("a.jpg");
        var second = NewFile("b.jpg");

        // "--interval" takes the following "7" as its value, the unknown flag is dropped, the
        // first file becomes FilePath and later ones become AdditionalFiles.
        var args = CommandLineParser.Parse([first, "--fullscreen", "--slideshow", "--interval", "7", "--unknown", second]);

        Assert.True(args.StartFullscreen);
        Assert.True(args.StartSlideshow);
        Assert.Equal(7, args.SlideshowIntervalSeconds);
        Assert.Null(args.FolderPath);
        Assert.Equal(first, args.FilePath);
        Assert.Equal([second], args.AdditionalFiles);
    }

    [Fact]
    public void FolderIsTakenWhereverItStandsAndMissingPathsStayFiles()
    {
        var missing = Path.Combine(Dir, "gone.jpg");
        var other = Directory.CreateTempSubdirectory("ember-other-").FullName;

        // A folder is taken even when it comes after a file. The second folder is neither kept as
        // the folder nor added as a file, and a path that does not exist still counts as a file.
        var args = CommandLineParser.Parse([missing, Dir, other]);

        Assert.Equal(Dir, args.FolderPath);
        Assert.Equal(missing, args.FilePath);
        Assert.Empty(args.AdditionalFiles);
        Assert.Null(args.SlideshowIntervalSeconds);
    }

    [Fact]
    public void InitialSetupPromptIsOfferedOnce()
    {
        AppPaths.EnsureStorageDirectories();
        // Removing the flag puts the test in the first-run state whatever an earlier run left
        // behind.
        File.Delete(AppPaths.InitialSetupPromptFlagPath);

        Assert.True(InstallExperienceState.ShouldPromptForInitialSetup());
        InstallExperienceState.MarkInitialSetupPromptShown();
        Assert.False(InstallExperienceState.ShouldPromptForInitialSetup());
    }
}
