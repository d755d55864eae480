using System.Runtime.CompilerServices;
using System.Windows.Input;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

/// <summary>
/// State of the settings window. Each preference is saved as soon as it changes, and
/// PreferencesChanged tells an open viewer which one to apply.
/// </summary>
public sealed class SettingsWindowViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService = new();
    private readonly UserPreferences _preferences;
    private IReadOnlyList<FileAssociationGroup>? _fileAssociationGroups;
    private string _updateStatus = string.Empty;
    private bool _isCheckingForUpdates;

    public SettingsWindowViewModel()
    {
        _preferences = _settingsService.LoadPreferences();
        ClearCacheCommand = new RelayCommand(ClearLargeImageCache);
        OpenDefaultAppsCommand = new RelayCommand(() => FileAssociationService.OpenWindowsDefaultAppsSettings());
        // While a check is running the command is disabled, so a second click cannot start an
        // overlapping check.
        CheckForUpdatesCommand = new RelayCommand(CheckForUpdates, () => !_isCheckingForUpdates);
    }

    /// <summary>
    /// Raised after a change is saved, with the name of the UserPreferences property that changed
    /// and the preferences as saved.
    /// </summary>
    public event Action<string, UserPreferences>? PreferencesChanged;

    public ICommand ClearCacheCommand { get; }
    public ICommand OpenDefaultAppsCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }

    public ViewMode[] ViewModes => Enum.GetValues<ViewMode>();
    // Archive order only applies inside an archive, so it is no default.
    public ImageSortOrder[] SortOrders { get; } = [ImageSortOrder.Date, ImageSortOrder.Alphabetical, ImageSortOrder.Random, ImageSortOrder.Folder];
    public AnimationMode[] AnimationModes => Enum.GetValues<AnimationMode>();
    public ChromeMode[] ChromeModes => Enum.GetValues<ChromeMode>();
    public ImageCacheMode[] ImageCacheModes => Enum.GetValues<ImageCacheMode>();
    public MouseWheelMode[] MouseWheelModes => Enum.GetValues<MouseWheelMode>();
    public RawDecodeMode[] RawDecodeModes => Enum.GetValues<RawDecodeMode>();
    public AppUpdateMode[] AppUpdateModes => Enum.GetValues<AppUpdateMode>();

    public ViewMode ViewMode
    {
        get => _preferences.ViewMode;
        set => Update(_preferences.ViewMode, value, p => p.ViewMode = value);
    }

    public ImageSortOrder DefaultSortOrder
    {
        get => _preferences.DefaultSortOrder;
        set => Update(_preferences.DefaultSortOrder, value, p => p.DefaultSortOrder = value);
    }

    public AnimationMode AnimationMode
    {
        get => _preferences.AnimationMode;
        set => Update(_preferences.AnimationMode, value, p => p.AnimationMode = value);
    }

    public ChromeMode ChromeMode
    {
        get => _preferences.ChromeMode;
        set => Update(_preferences.ChromeMode, value, p => p.ChromeMode = value);
    }

    public ImageCacheMode ImageCacheMode
    {
        get => _preferences.ImageCacheMode;
        set => Update(_preferences.ImageCacheMode, value, p => p.ImageCacheMode = value);
    }

    public MouseWheelMode MouseWheelMode
    {
        get => _preferences.MouseWheelMode;
        set => Update(_preferences.MouseWheelMode, value, p => p.MouseWheelMode = value);
    }

    public RawDecodeMode RawDecodeMode
    {
        get => _preferences.RawDecodeMode;
        set => Update(_preferences.RawDecodeMode, value, p => p.RawDecodeMode = value);
    }

    /// <summary>
    /// Clamped to 1–30 seconds, the range the viewer accepts.
    /// </summary>
    public int SlideshowIntervalSeconds
    {
        get => _preferences.SlideshowIntervalSeconds;
        set
        {
            // For example, 0 is stored as 1 and 45 as 30.
            var seconds = Math.Clamp(value, 1, 30);
            Update(_preferences.SlideshowIntervalSeconds, seconds, p => p.SlideshowIntervalSeconds = seconds);
        }
    }

    public bool ShowRecentFiles
    {
        get => _preferences.ShowRecentFiles;
        set => Update(_preferences.ShowRecentFiles, value, p => p.ShowRecentFiles = value);
    }

    public bool OpenInFullscreen
    {
        get => _preferences.OpenInFullscreen;
        set => Update(_preferences.OpenInFullscreen, value, p => p.OpenInFullscreen = value);
    }

    public bool AlwaysOnTop
    {
        get => _preferences.AlwaysOnTop;
        set => Update(_preferences.AlwaysOnTop, value, p => p.AlwaysOnTop = value);
    }

    public AppUpdateMode AppUpdateMode
    {
        get => _preferences.AppUpdateMode;
        set => Update(_preferences.AppUpdateMode, value, p => p.AppUpdateMode = value);
    }

    /// <summary>
    /// This is recomputed on every read. For example, 5,767,168 bytes / 1,048,576 gives "5.5 MB".
    /// ClearLargeImageCache raises PropertyChanged for it so the binding reads it again.
    /// </summary>
    public string LargeImageCacheSizeText
        => $"{LargeImageProxyCacheService.GetCacheSizeBytes() / (1024.0 * 1024.0):0.#} MB";

    /// <summary>
    /// Read from the registry on first use, which is when the File Associations page opens.
    /// </summary>
    public IReadOnlyList<FileAssociationGroup> FileAssociationGroups
        => _fileAssociationGroups ??= FileAssociationService.GetSettingsExtensionGroups()
            .Select(g => new FileAssociationGroup(g.GroupName, g.Extensions.Select(e => new FileAssociationItem(e.Extension, e.Label)).ToList()))
            .ToList();

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    public string VersionText => $"Version {AppVersionInfo.DisplayVersion}";
    public string Copyright => AppVersionInfo.Copyright;

    private void Update<T>(T current, T value, Action<UserPreferences> apply, [CallerMemberName] string? propertyName = null)
    {
        // This catches a binding writing back the value it already shows, or a clamp that lands on
        // the stored number. In that case nothing is saved and no event is raised.
        if (EqualityComparer<T>.Default.Equals(current, value))
            return;

        // The window's own copy changes first, because the getters read from it. The same delegate
        // is then applied to the freshly loaded copy.
        apply(_preferences);
        // The stored preferences are loaded again, so fields another window saved meanwhile are
        // not written back with the values this window opened with.
        var stored = _settingsService.LoadPreferences();
        apply(stored);
        _settingsService.SavePreferences(stored);
        // propertyName is the name of this view model's property, and PreferencesChanged passes it
        // on as a UserPreferences property name. Each property here must therefore keep the name
        // of the preference it wraps.
        OnPropertyChanged(propertyName);
        PreferencesChanged?.Invoke(propertyName!, stored);
    }

    private void ClearLargeImageCache()
    {
        LargeImageProxyCacheService.ClearCache();
        OnPropertyChanged(nameof(LargeImageCacheSizeText));
    }

    private async void CheckForUpdates()
    {
        _isCheckingForUpdates = true;
        // This text shows while the await below is pending.
        UpdateStatus = "Checking for updates…";
        try
        {
            UpdateStatus = await AppUpdateService.Instance.CheckNowAsync();
        }
        finally
        {
            // The flag is reset even when the check throws. InvalidateRequerySuggested makes WPF
            // ask CanExecute again at once rather than at the next input, so the button comes back
            // enabled.
            _isCheckingForUpdates = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

public sealed record FileAssociationGroup(string GroupName, IReadOnlyList<FileAssociationItem> Extensions);

/// <summary>
/// One extension on the File Associations page; ticking it registers Ember for it.
/// </summary>
public sealed class FileAssociationItem : ViewModelBase
{
    private bool _isRegistered;
    private string _currentDefaultApp;

    public FileAssociationItem(string extension, string label)
    {
        Extension = extension;
        Label = label;
        _isRegistered = FileAssociationService.IsRegistered(extension);
        _currentDefaultApp = FileAssociationService.GetCurrentDefaultApp(extension);
    }

    public string Extension { get; }
    public string Label { get; }

    public bool IsRegistered
    {
        get => _isRegistered;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same state again
            // touches no registration.
            if (!SetProperty(ref _isRegistered, value))
                return;

            if (value)
                FileAssociationService.Register(Extension);
            else
                FileAssociationService.Unregister(Extension);
            FileAssociationService.NotifyAssociationsChanged();
            // The default app is read again because registering or unregistering can change which
            // app opens the extension.
            CurrentDefaultApp = FileAssociationService.GetCurrentDefaultApp(Extension);
        }
    }

    public string CurrentDefaultApp
    {
        get => _currentDefaultApp;
        private set => SetProperty(ref _currentDefaultApp, value);
    }
}
