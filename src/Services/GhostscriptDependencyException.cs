namespace Ember.Services;

/// <summary>
/// EPS/PS needs Ghostscript, which is not installed; DownloadUrl is where to get it.
/// </summary>
public sealed class GhostscriptDependencyException(string message, string downloadUrl) : Exception(message)
{
    public string DownloadUrl { get; } = downloadUrl;
}
