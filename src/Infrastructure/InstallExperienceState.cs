namespace Ember.Infrastructure;

/// <summary>
/// Remembers, through a marker file, that the first-run file-type prompt was shown.
/// </summary>
public static class InstallExperienceState
{
    public static bool ShouldPromptForInitialSetup() => !File.Exists(AppPaths.InitialSetupPromptFlagPath);

    public static void MarkInitialSetupPromptShown()
    {
        try
        {
            File.WriteAllText(AppPaths.InitialSetupPromptFlagPath, DateTime.UtcNow.ToString("o"));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
