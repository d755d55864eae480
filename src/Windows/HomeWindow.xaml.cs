using System.Windows;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using Microsoft.Win32;

namespace Ember.Windows;

/// <summary>
/// The start page: recent files grouped by day, open a file or folder, settings. It also hosts the
/// viewer windows: it opens them, hides while one shows, and comes back when one goes home.
/// </summary>
public partial class HomeWindow : Window
{
    private readonly RecentFilesService _recentFilesService = new();
    private readonly SettingsService _settingsService = new();
    private IViewerWindow? _currentViewer;
    private SettingsWindow? _settingsWindow;

    public HomeWindow()
    {
        InitializeComponent();
        RefreshRecentFiles();
    }

    public void OpenFile(string file, bool isArchive, CommandLineArgs args)
    {
        var prefs = _settingsService.LoadPreferences();
        OpenViewer(new ViewerLaunchRequest(
            file,
            isArchive,
            null,
            null,
            false,
            prefs.DefaultSortOrder,
            SortDirection.Ascending,
            null,
            overrideSlideshowInterval: args.SlideshowIntervalSeconds,
            autoStartSlideshow: args.StartSlideshow,
            startFullscreen: args.StartFullscreen,
            forceWindowed: App.ForceWindowedMode ? true : null));
        // The viewer adds the image or archive to the recent files itself once it has opened.
    }

    /// <summary>
    /// Opens the folder's sorted files at the first one, with the folder's resume prompt. An
    /// empty folder leaves the home window showing.
    /// </summary>
    public void OpenFolder(string folder)
    {
        var prefs = _settingsService.LoadPreferences();
        var files = ImageNavigationService.GetSortedFilesInFolder(folder, prefs.DefaultSortOrder, SortDirection.Ascending);
        if (files.Count == 0)
        {
            Show();
            return;
        }

        OpenViewer(new ViewerLaunchRequest(
            files[0],
            false,
            null,
            null,
            false,
            prefs.DefaultSortOrder,
            SortDirection.Ascending,
            folder,
            allowFolderResume: true,
            forceWindowed: App.ForceWindowedMode ? true : null,
            directoryList: files));
    }

    public IViewerWindow? GetCurrentViewer() => _currentViewer;

    public void HandleIncomingFile(string path)
    {
        var isArchive = ArchiveService.IsArchiveFile(path);
        if (!isArchive && !ImageNavigationService.IsSupportedFile(path))
            return;

        if (_currentViewer != null)
            _currentViewer.HandleIncomingFile(path);
        else
            OpenFile(path, isArchive, new CommandLineArgs());
    }

    public void OpenSettingsWindow(SettingsSection section)
    {
        if (_settingsWindow != null)
        {
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SettingsWindow(section) { Owner = this };
        // The list is read again because the settings may have turned recent files off.
        _settingsWindow.Closed += (_, _) => { _settingsWindow = null; RefreshRecentFiles(); };
        _settingsWindow.Show();
    }

    public void HideFromViewer() => Hide();

    public void ReturnFromViewer(IViewerWindow viewer)
    {
        viewer.CleanupAndClose();
        if (ReferenceEquals(_currentViewer, viewer))
            _currentViewer = null;

        RefreshRecentFiles();
        Show();
        Activate();
    }

    /// <summary>
    /// Replaces a viewer with the other kind (flat or panorama) for the same request.
    /// </summary>
    public void SwitchViewer(IViewerWindow oldViewer, ViewerLaunchRequest request)
    {
        oldViewer.CleanupAndClose();
        OpenViewer(request);
    }

    private void OpenViewer(ViewerLaunchRequest request)
    {
        IViewerWindow viewer = PanoramaDetectionService.ResolveViewerKind(request) == ViewerKind.Panorama
            ? new PanoramaWindow(request, this)
            : new MainWindow(request, this);
        _currentViewer = viewer;
        viewer.Show();

        // An archive viewer hides the home window itself once the archive has opened.
        if (!request.IsArchive)
            Hide();
    }

    private void RefreshRecentFiles()
    {
        RecentGroupsList.ItemsSource = _settingsService.LoadPreferences().ShowRecentFiles
            ? _recentFilesService.GetGrouped().Select(g => new { g.Header, g.Items }).ToList()
            : null;
    }

    private void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Open image or archive" };
        if (dialog.ShowDialog(this) == true)
            HandleIncomingFile(dialog.FileName);
    }

    private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Open folder" };
        if (dialog.ShowDialog(this) == true)
            OpenFolder(dialog.FolderName);
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => OpenSettingsWindow(SettingsSection.General);

    private void OpenRecentButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RecentFileEntry entry)
            return;

        // A file that is gone leaves the list instead of opening an empty viewer.
        if (!File.Exists(entry.Path))
        {
            _recentFilesService.Remove(entry.Path);
            RefreshRecentFiles();
            return;
        }

        OpenFile(entry.Path, entry.IsArchive, new CommandLineArgs());
    }

    private void RemoveRecentButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not RecentFileEntry entry)
            return;

        _recentFilesService.Remove(entry.Path);
        RefreshRecentFiles();
    }

    private void ClearRecentButton_Click(object sender, RoutedEventArgs e)
    {
        _recentFilesService.Clear();
        RefreshRecentFiles();
    }
}
