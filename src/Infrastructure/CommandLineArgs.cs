/*
 * Holds startup options from the command line. Null members mean the option was absent, and
 * AdditionalFiles defaults to empty.
 */
namespace Ember.Infrastructure;

public sealed class CommandLineArgs
{
    public bool StartFullscreen { get; set; }
    public bool StartSlideshow { get; set; }
    public int? SlideshowIntervalSeconds { get; set; }
    public string? FolderPath { get; set; }
    public string? FilePath { get; set; }
    public string[] AdditionalFiles { get; set; } = Array.Empty<string>();
}
