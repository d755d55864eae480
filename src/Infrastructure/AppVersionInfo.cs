using System.Linq;
using System.Reflection;

namespace Ember.Infrastructure;

public static class AppVersionInfo
{
    private const string FallbackVersion = "2.0.43";

    /// <summary>
    /// Release version from InformationalVersion without git metadata (e.g. 2.0.43).
    /// </summary>
    public static string ReleaseVersion { get; } = BuildReleaseVersion();

    /// <summary>
    /// Version string for display — always the release version.
    /// </summary>
    public static string DisplayVersion { get; } = ReleaseVersion;

    public static string BuildYear { get; } = GetBuildYear();

    public static string Copyright { get; } = $"© {BuildYear} Sample Author";

    private static string BuildReleaseVersion()
    {
        var informational = GetInformationalVersion();
        var plus = informational.IndexOf('+');
        var core = plus >= 0 ? informational[..plus] : informational;

        if (System.Version.TryParse(core, out var version))
            return version.ToString(3);

        return core;
    }

    private static string GetBuildYear()
    {
        var metadata = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, "BuildYear", StringComparison.Ordinal));

        // A metadata year is used only if it is an integer of at least 2024. Otherwise the current
        // local year is taken when the class is first used.
        if (metadata?.Value is { } yearText && int.TryParse(yearText, out var year) && year >= 2024)
            return year.ToString();

        return DateTime.Now.Year.ToString();
    }

    private static string GetInformationalVersion()
    {
        var attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();

        return attribute?.InformationalVersion ?? FallbackVersion;
    }
}
