namespace Ember.Infrastructure;

/// <summary>
/// Reads the viewer's command line: <c>--fullscreen</c>, <c>--slideshow</c> and
/// <c>--interval &lt;seconds&gt;</c>, then paths. The first existing directory becomes the folder;
/// every other path is a file, the first one in FilePath. Paths are kept as given, and unknown
/// flags are ignored (App takes out <c>--windowed</c> before parsing).
/// </summary>
public static class CommandLineParser
{
    public static CommandLineArgs Parse(string[] args)
    {
        var result = new CommandLineArgs();
        var files = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase))
                result.StartFullscreen = true;
            else if (arg.Equals("--slideshow", StringComparison.OrdinalIgnoreCase))
                result.StartSlideshow = true;
            else if (arg.Equals("--interval", StringComparison.OrdinalIgnoreCase))
            {
                // The value is taken only when it is a positive number of seconds.
                if (i + 1 < args.Length && int.TryParse(args[i + 1], out var seconds) && seconds > 0)
                {
                    result.SlideshowIntervalSeconds = seconds;
                    i++;
                }
            }
            else if (arg.StartsWith("--", StringComparison.Ordinal))
                continue;
            else if (Directory.Exists(arg))
                result.FolderPath ??= arg;
            else
                files.Add(arg);
        }

        // A path that does not exist stays a file path; App opens the home window for it.
        result.FilePath = files.FirstOrDefault();
        result.AdditionalFiles = files.Skip(1).ToArray();
        return result;
    }
}
