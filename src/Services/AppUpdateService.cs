using System.Diagnostics;
using System.Windows;
using Ember.Models;
using Velopack;

namespace Ember.Services;

/// <summary>
/// App updates through Velopack, from the feed in UserPreferences.UpdateFeedUrl (a URL or a local
/// folder). Automatic mode downloads in the background and installs when the app exits; NotifyOnly
/// only tells the user; Disabled skips the scheduled check. Only an installed copy can update.
/// </summary>
public sealed class AppUpdateService
{
    private static readonly TimeSpan AutomaticCheckDelay = TimeSpan.FromSeconds(20);
    private readonly SettingsService _settingsService = new();

    public static AppUpdateService Instance { get; } = new();

    public void ScheduleAutomaticCheck()
    {
        var mode = _settingsService.LoadPreferences().AppUpdateMode;
        if (mode == AppUpdateMode.Disabled)
            return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(AutomaticCheckDelay);
            try
            {
                var manager = CreateManager();
                if (manager == null || await manager.CheckForUpdatesAsync() is not { } update)
                    return;

                if (mode == AppUpdateMode.Automatic)
                {
                    await manager.DownloadUpdatesAsync(update);
                    return;
                }

                var version = update.TargetFullRelease.Version;
                Application.Current?.Dispatcher.BeginInvoke(() => MessageBox.Show(
                    $"Ember {version} is available. Settings › Updates › Check now installs it.",
                    "Ember Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information));
            }
            catch
            {
                // A failed background check stays silent; the next start tries again.
            }
        });
    }

    /// <summary>
    /// Hands a downloaded update to Velopack's updater, which waits for this process to exit and
    /// then installs it without a window or a restart. The updater stops every process of the
    /// install, so only the last Ember process to exit hands it on.
    /// </summary>
    public void TryScheduleSilentApplyOnExit()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)).Any(p =>
                    p.Id != Environment.ProcessId && string.Equals(TryGetPath(p), path, StringComparison.OrdinalIgnoreCase)))
                return;

            var manager = CreateManager();
            if (manager?.UpdatePendingRestart is { } pending)
                manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
        }
        catch { }
    }

    private static string? TryGetPath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch { return null; }
    }

    public async Task<string> CheckNowAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_settingsService.LoadPreferences().UpdateFeedUrl))
                return "No update feed is set (updateFeedUrl in settings.json).";

            var manager = CreateManager();
            if (manager == null)
                return "Updates work only in an installed copy of Ember.";

            if (await manager.CheckForUpdatesAsync() is not { } update)
                return $"Ember {manager.CurrentVersion} is up to date.";

            await manager.DownloadUpdatesAsync(update);
            return $"Ember {update.TargetFullRelease.Version} is downloaded and installs when Ember closes.";
        }
        catch (Exception ex)
        {
            return $"Update check failed: {ex.Message}";
        }
    }

    private UpdateManager? CreateManager()
    {
        var feed = _settingsService.LoadPreferences().UpdateFeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
            return null;

        var manager = new UpdateManager(feed);
        return manager.IsInstalled ? manager : null;
    }
}
