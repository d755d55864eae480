/*
 * Bottom-chrome view-model state. The five navigation values are forwarded straight from
 * ViewerNavigationSurface, and all of them are re-announced whenever navigation raises any change.
 * Fullscreen, info panel, menu, status, mode and filmstrip flags are pushed in from outside,
 * through setters or UpdateChromeModeState. The fullscreen and more-menu commands start as a no-op
 * and are replaced once BindWindowActions runs.
 */
using System.ComponentModel;
using System.Windows.Input;
using Ember.Models;
using Ember.ViewModels;

namespace Ember.Infrastructure;

/// <summary>
/// Viewer bottom-chrome state and commands. It mirrors navigation state without changing
/// navigation ownership.
/// </summary>
public sealed class ViewerBottomChromeSurface : ViewModelBase
{
    /// <summary>
    /// One shared no-op command serves as the initial value and as the fallback for null actions,
    /// so the command properties never expose null to bindings.
    /// </summary>
    private static readonly ICommand EmptyCommand = new RelayCommand(static () => { });
    private bool _isFullscreen;
    private bool _isInfoPanelVisible;
    private bool _isMoreMenuOpen;
    private bool _isFilmstripEligible;
    private bool _canShowFilmstrip;
    private ICommand _toggleFullscreenCommand = EmptyCommand;
    private ICommand _toggleMoreMenuCommand = EmptyCommand;
    private string _statusText = string.Empty;
    /// <summary>
    /// The requested and effective modes both start Pinned, with controls and the overlay visible,
    /// until UpdateChromeModeState supplies real values.
    /// </summary>
    private ChromeMode _requestedMode = ChromeMode.Pinned;
    private ChromeMode _effectiveMode = ChromeMode.Pinned;
    private bool _showControls = true;
    private bool _isBottomOverlayVisible = true;

    /// <summary>
    /// Creates a bottom-chrome surface from the existing navigation model and commands.
    /// </summary>
    public ViewerBottomChromeSurface(
        ViewerNavigationSurface navigation,
        ICommand previousCommand,
        ICommand nextCommand,
        ICommand toggleInfoPanelCommand)
    {
        // Each dependency is checked here, so a null argument fails at construction rather than
        // later, when a command is invoked.
        Navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        PreviousCommand = previousCommand ?? throw new ArgumentNullException(nameof(previousCommand));
        NextCommand = nextCommand ?? throw new ArgumentNullException(nameof(nextCommand));
        ToggleInfoPanelCommand = toggleInfoPanelCommand ?? throw new ArgumentNullException(nameof(toggleInfoPanelCommand));
        // This subscription is the only source of change notifications for the forwarded
        // properties below.
        Navigation.PropertyChanged += OnNavigationPropertyChanged;
    }

    public ViewerNavigationSurface Navigation { get; }
    public ICommand PreviousCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand ToggleInfoPanelCommand { get; }

    public ICommand ToggleFullscreenCommand
    {
        get => _toggleFullscreenCommand;
        // The private setter still raises PropertyChanged, so bindings pick up the replacement
        // command after BindWindowActions.
        private set => SetProperty(ref _toggleFullscreenCommand, value);
    }

    public ICommand ToggleMoreMenuCommand
    {
        get => _toggleMoreMenuCommand;
        private set => SetProperty(ref _toggleMoreMenuCommand, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// These properties have no backing fields; they read Navigation on every access and rely on
    /// OnNavigationPropertyChanged for notification.
    /// </summary>
    public int CurrentIndex => Navigation.CurrentIndex;
    public int TotalCount => Navigation.TotalCount;
    public string PositionText => Navigation.CurrentPositionText;
    public string CurrentItemIdentity => Navigation.CurrentItemIdentity;
    public string CurrentDisplayName => Navigation.CurrentDisplayName;

    public bool IsFullscreen
    {
        get => _isFullscreen;
        set
        {
            // SetProperty returns false when the value is unchanged, so the derived glyph is
            // announced only on a real change.
            if (!SetProperty(ref _isFullscreen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FullscreenGlyph));
        }
    }

    /// <summary>
    /// The glyph has no setter, so its change notification comes only from the IsFullscreen setter.
    /// </summary>
    public string FullscreenGlyph => IsFullscreen ? "\uE923" : "\uE922";

    public bool IsInfoPanelVisible
    {
        get => _isInfoPanelVisible;
        set => SetProperty(ref _isInfoPanelVisible, value);
    }

    public bool IsMoreMenuOpen
    {
        get => _isMoreMenuOpen;
        set => SetProperty(ref _isMoreMenuOpen, value);
    }

    public ChromeMode RequestedMode
    {
        get => _requestedMode;
        private set => SetProperty(ref _requestedMode, value);
    }

    public ChromeMode EffectiveMode
    {
        get => _effectiveMode;
        private set
        {
            // The same early-return pattern applies here: IsRevealOnDemandMode is derived, and it
            // is announced only when EffectiveMode actually changes.
            if (!SetProperty(ref _effectiveMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsRevealOnDemandMode));
        }
    }

    public bool IsFilmstripEligible
    {
        get => _isFilmstripEligible;
        private set => SetProperty(ref _isFilmstripEligible, value);
    }

    public bool CanShowFilmstrip
    {
        get => _canShowFilmstrip;
        private set => SetProperty(ref _canShowFilmstrip, value);
    }

    public bool ShowControls
    {
        get => _showControls;
        private set => SetProperty(ref _showControls, value);
    }

    public bool IsBottomOverlayVisible
    {
        get => _isBottomOverlayVisible;
        set => SetProperty(ref _isBottomOverlayVisible, value);
    }

    /// <summary>
    /// This depends on the effective mode alone: a Pinned request with a ManualReveal effective
    /// mode yields true.
    /// </summary>
    public bool IsRevealOnDemandMode => EffectiveMode == ChromeMode.ManualReveal;

    /// <summary>
    /// Binds existing window actions while preserving a command-shaped public API.
    /// </summary>
    public void BindWindowActions(Action toggleFullscreenAction, Action toggleMoreMenuAction)
    {
        // A null action maps to EmptyCommand, and each call wraps a new RelayCommand, which raises
        // a change even when the same action is passed again.
        ToggleFullscreenCommand = toggleFullscreenAction is null ? EmptyCommand : new RelayCommand(toggleFullscreenAction);
        ToggleMoreMenuCommand = toggleMoreMenuAction is null ? EmptyCommand : new RelayCommand(toggleMoreMenuAction);
    }

    /// <summary>
    /// Applies already-selected mode/eligibility state without making preference changes.
    /// </summary>
    public void UpdateChromeModeState(
        ChromeMode requestedMode,
        ChromeMode effectiveMode,
        bool isFilmstripEligible,
        bool canShowFilmstrip,
        bool showControls)
    {
        // Each property raises its own notification in this order; the relationship between
        // requested and effective mode is not checked here.
        RequestedMode = requestedMode;
        EffectiveMode = effectiveMode;
        IsFilmstripEligible = isFilmstripEligible;
        CanShowFilmstrip = canShowFilmstrip;
        ShowControls = showControls;
    }

    /// <summary>
    /// Mirrors existing display status text without taking status ownership.
    /// </summary>
    public void UpdateStatusText(string statusText)
    {
        StatusText = statusText;
    }

    private void OnNavigationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // All five names are raised whatever e.PropertyName is, so any navigation change refreshes
        // every forwarded value.
        OnPropertyChanged(nameof(CurrentIndex));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(PositionText));
        OnPropertyChanged(nameof(CurrentItemIdentity));
        OnPropertyChanged(nameof(CurrentDisplayName));
    }
}
