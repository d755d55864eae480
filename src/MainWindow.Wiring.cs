/*
 * Builds the viewer window and connects it to its view model, the ZoomBorder and its helper
 * controllers, then answers their events with zoom, chrome, cursor, filmstrip, window-styling,
 * dialog and settings work. The constructor loads preferences, creates the view model, timers and
 * controllers, and places the window before it wires any events. ZoomBorder's TransformChanged
 * keeps the current zoom and translation in fields that the default-zoom test, reading-layout
 * scrolling and the large-image tile refresh all read. Zoom defaults depend on the laid-out image
 * size, so they are applied through a dispatcher call at Loaded priority, after layout.
 */
using System.ComponentModel;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using Ember.ViewModels;
using Ember.Windows;
using static Ember.Infrastructure.WindowConstants;

namespace Ember;

/// <summary>
/// Construction and wiring of the viewer window: view-model and ZoomBorder events, zoom defaults,
/// the chrome, cursor, side-arrow, filmstrip and info-panel controllers, dialogs and sizing.
/// </summary>
public partial class MainWindow : Window, IViewerWindow
{
    /// <summary>
    /// Added to the 220 ms open duration when the raster interaction cache is primed for the grow
    /// animation, so the cache covers 320 ms, which is 100 ms past the animation's end.
    /// </summary>
    private static readonly TimeSpan ScaleAnimationCachePadding = TimeSpan.FromMilliseconds(100);
    private static readonly Duration RotateDuration = new(TimeSpan.FromMilliseconds(300));
    private static readonly Duration FlipDuration = new(TimeSpan.FromMilliseconds(300));
    private static readonly Duration OpenDuration = new(TimeSpan.FromMilliseconds(220));
    private static readonly Duration ChromeFadeDuration = new(TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Given to the chrome auto-hide controller together with CanAutoHideChrome as its condition,
    /// and with SetChromeVisible(false) as its hide action; the cursor delay below is half a second
    /// shorter.
    /// </summary>
    private static readonly TimeSpan ChromeIdleDelay = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan CursorIdleDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Scales the on-screen size before it is compared with the preview in the tile threshold;
    /// 1 adds no oversampling.
    /// </summary>
    private const double FineZoomFactor = 1.0;
    /// <summary>
    /// In the hidden overlay mode the chrome comes back only while the pointer is this close to
    /// the bottom edge.
    /// </summary>
    private const double BottomRevealZoneHeightDip = 96;

    private readonly MainWindowViewModel _viewModel;
    private readonly HomeWindow? _homeWindow;
    private readonly ViewerLaunchRequest _launchRequest;
    /// <summary>
    /// True only when the home window handed over is visible, and it decides whether the
    /// constructor copies that window's bounds or uses the bounds saved from the last session.
    /// </summary>
    private readonly bool _launchedFromHome;
    private readonly bool _isArchiveStartup;
    private readonly string? _archivePath;
    /// <summary>
    /// Replaced whole by ApplySavedPreference when a setting changes, so UseAnyAnimations and
    /// UseFullAnimations follow a new animation mode at once.
    /// </summary>
    private UserPreferences _preferences;
    /// <summary>
    /// Holds the mode from before the latest ViewMode change, because PropertyChanged reports only
    /// the new value.
    /// </summary>
    private ViewMode _lastViewMode;
    private SettingsWindow? _settingsWindow;
    private readonly ContextMenu _contextMenu;
    private readonly List<string> _incomingFiles = new();
    /// <summary>
    /// Set once in OnInitialImageReady, so the first image's fade and grow play only once per
    /// window; later images only prime the cache.
    /// </summary>
    private bool _initialImageShown;
    private bool _chromeVisible = true;
    /// <summary>
    /// The zoom at which one image pixel meets one device pixel. RefreshOneToOneZoom updates it
    /// when MainImage resizes, and again just before ShowActualSize animates to it.
    /// </summary>
    private double _oneToOneZoom;

    private bool _isClosing;
    private bool _isVectorContent;
    private bool _isRasterInteractionActive;
    private bool _isActualSizeNativeClampActive;
    /// <summary>
    /// When true, the next SetDynamicWindowSize call leaves the window's bounds alone and clears
    /// the flag, so only that one call is skipped.
    /// </summary>
    private bool _savedBoundsApplied;
    private int _viewModeTransitionGeneration;
    /// <summary>
    /// The presented size and transform from before a view-mode change. While it is set,
    /// OnFillZoomRequested leaves the zoom alone and OnResetZoomRequested first tries to animate
    /// from it.
    /// </summary>
    private ViewModeTransitionState? _pendingViewModeTransition;
    /// <summary>
    /// The transform from ZoomBorder's last TransformChanged report, where 1, 0, 0 is the layout
    /// fit with no pan; the reading layout, the fit/actual-size toggle and the tile refresh read
    /// these values.
    /// </summary>
    private double _currentZoomTransform = 1;
    private double _currentTranslateX;
    private double _currentTranslateY;
    /// <summary>
    /// The translation change between the last two reports, in DIPs: a move from X 10 to X 25
    /// stores 15.
    /// </summary>
    private double _lastPanDeltaX;
    private double _lastPanDeltaY;
    private ScaleTransform? _rootScale;
    private RotateTransform? _rootRotate;
    private Effect? _mainImageDefaultEffect;
    private bool _exifPanelShown;
    private bool _autoStartSlideshowPending;

    private readonly ViewerSlidePanelController _exifPanelController;
    private readonly ViewerCursorAutoHideController _cursorAutoHideController;
    private readonly ViewerChromeAutoHideController _chromeAutoHideController;
    private readonly ViewerSideNavigationController _sideNavigationController;
    private readonly ViewerFilmstripInteractionController _filmstripController;

    private readonly DispatcherTimer _batchTimer;
    private readonly DispatcherTimer _tileRefreshTimer;
    private readonly DispatcherTimer _panTileRefreshTimer;
    private readonly DispatcherTimer _tileSpinnerDelayTimer;
    private DispatcherTimer? _progressDelayTimer;
    private DispatcherTimer? _toastHideTimer;
    private DispatcherTimer? _resumeToastHideTimer;

    private readonly DisplayColorProfileService _displayColorProfileService = new();
    private readonly LargeImageTileService _largeImageTileService = new();
    private CancellationTokenSource? _largeImageSessionCts;
    private CancellationTokenSource? _tileRenderCts;
    private CancellationTokenSource? _tilePrefetchCts;
    private string? _largeTileSourcePath;
    private bool _tiledPresenterReady;
    /// <summary>
    /// Set while the tiled presenter is shown; switching back to MainImage clears it in
    /// SetImagePresenterMode.
    /// </summary>
    private (double Left, double Top, double Width, double Height)? _tiledPresentationRect;

    private bool _loadingVisualStateActive;
    private bool _viewModelSpinnerVisible;
    private bool _tileSpinnerVisible;
    private bool _spinnerVisible;
    private bool _hasDeterminateProgress;
    private bool _creepAnimationActive;
    private bool _progressBarVisible;
    private Storyboard? _spinnerStoryboard;
    private double _pendingProgress;

    private string? _errorToastActionUrl;
    private int _resumeTargetIndex;
    private string? _resumeTargetFilePath;

    /// <summary>
    /// A snapshot taken when ViewMode changes, holding the old presented size and transform so that
    /// the next zoom reset can animate from where the image was.
    /// </summary>
    private sealed record ViewModeTransitionState(
        double PresentedWidth,
        double PresentedHeight,
        double Zoom,
        double TranslateX,
        double TranslateY);

    public MainWindow(ViewerLaunchRequest launchRequest, HomeWindow? homeWindow = null)
    {
        _launchRequest = launchRequest;
        _homeWindow = homeWindow;
        // A launch from the command line hands over a home window that has not been shown yet.
        _launchedFromHome = homeWindow is { IsVisible: true };
        _isArchiveStartup = launchRequest.IsArchive;
        _archivePath = launchRequest.IsArchive ? launchRequest.FilePath : null;
        // Preferences are read once here; later changes arrive through ApplySavedPreference, which
        // replaces this copy.
        _preferences = new SettingsService().LoadPreferences();
        // An archive is opened from OnLoaded, so the view model skips its own first load.
        _viewModel = new MainWindowViewModel(launchRequest.FilePath, _isArchiveStartup, launchRequest);
        // Seeded here so that the first ViewMode change has a previous mode to capture a
        // transition from.
        _lastViewMode = _viewModel.ViewMode;
        // DataContext is set before InitializeComponent, so the XAML bindings find the view model
        // as soon as they are created.
        DataContext = _viewModel;
        InitializeComponent();
        // An archive viewer stays unseen until the archive opens in it (OnLoaded).
        if (_isArchiveStartup)
            WindowChrome.Opacity = 0;
        // The menu is a resource of this window, so it can only be fetched after
        // InitializeComponent; it serves both the right-click and the More button.
        _contextMenu = (ContextMenu)Resources["ViewerContextMenu"];

        // Batches forwarded files: each HandleIncomingFile call restarts this 300 ms timer, so the
        // tick runs once, 300 ms after the last file arrives.
        _batchTimer = CreateTimer(300, OnBatchTimerTick);
        // One-shot: the tick stops its own timer before it refreshes, so each start gives a single
        // refresh 120 ms later.
        _tileRefreshTimer = CreateTimer(120, (_, _) =>
        {
            _tileRefreshTimer!.Stop();
            _ = RefreshLargeImageTilesAsync();
        });
        // While a pan or zoom runs, tiles follow at most every 250 ms.
        _panTileRefreshTimer = CreateTimer(250, (_, _) =>
        {
            _panTileRefreshTimer!.Stop();
            ScheduleLargeImageTileRefresh(true);
        });
        // The tile spinner appears only once this 400 ms delay runs out; the tick stops the timer,
        // so it fires once for each start.
        _tileSpinnerDelayTimer = CreateTimer(400, (_, _) =>
        {
            _tileSpinnerDelayTimer!.Stop();
            _tileSpinnerVisible = true;
            UpdateSpinnerVisibility();
        });

        // The info panel slides over 220 ms and is collapsed when hidden, without fading. Its
        // width is read through a delegate, so the slide distance always matches the panel's
        // current width.
        _exifPanelController = new ViewerSlidePanelController(
            ExifPanel, ExifPanelTranslate, new Duration(TimeSpan.FromMilliseconds(220)), EaseOut, EaseIn,
            () => ExifPanel.Width, collapseWhenHidden: true, fadeOpacity: false);
        _chromeAutoHideController = new ViewerChromeAutoHideController(ChromeIdleDelay, CanAutoHideChrome, () => SetChromeVisible(false));
        // The cursor hides only while the window is active and the context menu is closed. The
        // controller reports each pointer move back through OnPointerMoved, which drives the side
        // arrows and the chrome reveal.
        _cursorAutoHideController = new ViewerCursorAutoHideController(
            CursorIdleDelay, () => IsActive && !_contextMenu.IsOpen, () => IsActive, OnPointerMoved);
        // The side arrows skip their 150 ms slide when animations are disabled, and they are told
        // whether the full animation mode is on.
        _sideNavigationController = new ViewerSideNavigationController(
            LeftNavHost, RightNavHost, LeftNavButton, RightNavButton, new Duration(TimeSpan.FromMilliseconds(150)), EaseOut,
            () => !UseAnyAnimations, () => UseFullAnimations);
        // The filmstrip controller jumps through the view model's JumpToFilmstripItemCommand and
        // scrolls with this class's CancelFilmstripScrollAnimation and AnimateFilmstripToOffset.
        // It also receives the chrome controller's Stop and RestartIfNeeded.
        _filmstripController = new ViewerFilmstripInteractionController(
            FilmstripScrollViewer, FilmstripCenterHost, () => _viewModel.CanShowFilmstrip, UpdateFilmstripVisibleRange,
            index => _viewModel.JumpToFilmstripItemCommand.Execute(index),
            _chromeAutoHideController.Stop, _chromeAutoHideController.RestartIfNeeded,
            CancelFilmstripScrollAnimation, AnimateFilmstripToOffset);

        Topmost = _preferences.AlwaysOnTop;
        // The home window's bounds are copied only when it is visible and in its Normal state; a
        // maximized home window leaves the default bounds.
        if (_launchedFromHome && homeWindow is { WindowState: WindowState.Normal })
        {
            // The viewer takes the place of the home window it replaces.
            Left = homeWindow.Left;
            Top = homeWindow.Top;
            Width = homeWindow.Width;
            Height = homeWindow.Height;
        }
        else if (!_launchedFromHome && _preferences is { WindowLeft: double left, WindowTop: double top, WindowWidth: double width, WindowHeight: double height })
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            PositionOnPreviousMonitor();
        }

        // ForceWindowed wins over both other sources. For example, StartFullscreen with
        // ForceWindowed true gives Normal, and OpenInFullscreen alone gives Maximized, which is
        // this viewer's full-screen state.
        bool fullscreen = launchRequest.ForceWindowed != true && (launchRequest.StartFullscreen || _preferences.OpenInFullscreen);
        WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;

        // Events are wired after the initial WindowState is set, so OnWindowStateChanged does not
        // run for the initial state.
        WireViewModel();
        WireZoomBorder();
        WireWindowInput();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Timers are returned stopped. DispatcherTimer ticks on the UI thread, so the tick handlers
    /// can touch controls directly.
    /// </summary>
    private static DispatcherTimer CreateTimer(int intervalMs, EventHandler tick)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(intervalMs) };
        timer.Tick += tick;
        return timer;
    }

    private void WireViewModel()
    {
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.SpinnerRequested += OnViewModelSpinnerRequested;
        _viewModel.LoadProgressChanged += UpdateLoadProgress;
        _viewModel.ToastRequested += ShowToast;
        _viewModel.ErrorToastRequested += ShowErrorToast;
        // A null message becomes an empty string before it reaches the toast.
        _viewModel.ErrorToastActionRequested += (message, label, url) => ShowErrorToastAction(message ?? string.Empty, label, url);
        // A null target means an archive position, which the view model resolves itself.
        _viewModel.ResumeToastRequested += (index, targetFilePath) => ShowResumeToast(index, targetFilePath!);
        _viewModel.RotationAnimationRequested += PlayRotationAnimation;
        _viewModel.HorizontalFlipAnimationRequested += PlayHorizontalFlipAnimation;
        _viewModel.PrepareImagePresentationResetRequested += ResetImagePresentationForSwitch;
        _viewModel.ViewerSwitchRequested += HandleViewerSwitchRequested;
        _viewModel.CloseRequested += GoHome;
        _viewModel.ResetZoomRequested += OnResetZoomRequested;
        _viewModel.ActualSizeRequested += ShowActualSize;
        _viewModel.RestoreZoomStateRequested += OnRestoreZoomStateRequested;
        // Each request is one ZoomBorder zoom step, so its step size and animation apply.
        _viewModel.ZoomStepRequested += zoomIn =>
        {
            if (zoomIn) ZoomBorder.ZoomIn();
            else ZoomBorder.ZoomOut();
        };
        _viewModel.FillZoomRequested += OnFillZoomRequested;
        _viewModel.InitialImageReady += OnInitialImageReady;
        // Kept both here and on ZoomBorder, which is told whether the content is a vector image.
        _viewModel.VectorModeChanged += isVector =>
        {
            _isVectorContent = isVector;
            ZoomBorder.IsVectorContent = isVector;
        };
        _viewModel.OpenSettingsRequested += OpenSettings;
        _viewModel.OpenFileDialogRequested += ShowOpenFileDialog;
        _viewModel.OpenFolderDialogRequested += ShowOpenFolderDialog;
        _viewModel.GoToImageRequested += (position, total) => ViewerDialogs.AskGoToImage(this, position, total);
        _viewModel.PasswordWindowRequested += (archivePath, showError) => ViewerDialogs.AskArchivePassword(this, archivePath, showError);
        _viewModel.ConfirmPermanentDeleteRequested += name => ViewerDialogs.ConfirmPermanentDelete(this, name);
        _viewModel.WallpaperWindowRequested += OnWallpaperWindowRequested;
        // The bottom chrome's full-screen and More buttons call back into this window, because
        // both act on the window itself.
        _viewModel.BottomChrome.BindWindowActions(ToggleFullscreen, ToggleMoreMenu);
    }

    private void WireZoomBorder()
    {
        // The initial wheel mode comes from preferences; ApplySavedPreference updates it when the
        // setting changes.
        ZoomBorder.MouseWheelMode = _preferences.MouseWheelMode;
        ZoomBorder.TransformChanged += OnZoomTransformChanged;
        // Interaction start and end switch the scaling quality and gate tile refreshes; see
        // SetRasterInteractionActive.
        ZoomBorder.InteractionStarted += () => SetRasterInteractionActive(true);
        ZoomBorder.InteractionEnded += () => SetRasterInteractionActive(false);
        ZoomBorder.SwipeClose += GoHome;
        ZoomBorder.SwipeLeft += () => ExecuteIfPossible(_viewModel.NextCommand);
        ZoomBorder.SwipeRight += () => ExecuteIfPossible(_viewModel.PreviousCommand);
        ZoomBorder.DoubleClickToggle += ToggleFitAndActualSize;
        ZoomBorder.PreviewMouseWheel += OnZoomBorderPreviewMouseWheel;
        // ZoomBorder's own wheel handler runs first; a wheel it passes on (Alt, or the Navigate
        // wheel mode) changes the image.
        ZoomBorder.MouseWheel += (_, e) =>
        {
            if (e.Handled)
                return;
            // A positive delta (wheel up) goes to the previous image and a negative one to the
            // next, and the event is marked handled either way.
            ExecuteIfPossible(e.Delta > 0 ? _viewModel.PreviousCommand : _viewModel.NextCommand);
            e.Handled = true;
        };
        ZoomBorder.MouseRightButtonUp += (_, e) =>
        {
            // A right-click on the image opens the shared context menu at the pointer, not at the
            // More button.
            ViewerContextMenuPlacementHelper.OpenPointerMenu(_contextMenu);
            e.Handled = true;
        };
    }

    private void WireWindowInput()
    {
        // Only the windowed frame changes its border color with focus; ApplyWindowActiveState
        // ignores other states.
        Activated += (_, _) => ApplyWindowActiveState(true);
        Deactivated += (_, _) => ApplyWindowActiveState(false);
        StateChanged += OnWindowStateChanged;
        PreviewKeyDown += OnViewerPreviewKeyDown;
        // Pointer positions go to the cursor controller, which calls OnPointerMoved back.
        PreviewMouseMove += (_, e) => _cursorAutoHideController.HandlePointerMove(e.GetPosition(this));
        // Leaving the window hides the side arrows; the controller is told whether there is more
        // than one image and whether the info panel is open.
        MouseLeave += (_, _) => _sideNavigationController.Hide(true, _viewModel.TotalCount > 1, _exifPanelShown);
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                _viewModel.HandleDrop(files);
        };
        ImageSurfaceHost.SizeChanged += OnViewportSizeChanged;
        MainImage.SizeChanged += (_, _) => RefreshOneToOneZoom();

        // Hovering either bar tells the chrome controller, so the chrome does not auto-hide while
        // the pointer is on it.
        foreach (var bar in new FrameworkElement[] { TopBar, BottomBar })
        {
            bar.MouseEnter += (_, _) => _chromeAutoHideController.HandlePointerEnterChrome();
            bar.MouseLeave += (_, _) => _chromeAutoHideController.HandlePointerLeaveChrome();
        }

        FilmstripScrollViewer.ScrollChanged += (_, _) => _filmstripController.HandleScrollChanged();
        FilmstripScrollViewer.PreviewMouseLeftButtonDown += (_, e) => _filmstripController.HandlePreviewMouseLeftButtonDown(e);
        FilmstripScrollViewer.PreviewMouseMove += (_, e) => _filmstripController.HandlePreviewMouseMove(e);
        FilmstripScrollViewer.PreviewMouseLeftButtonUp += (_, e) => _filmstripController.HandlePreviewMouseLeftButtonUp(e);
        FilmstripScrollViewer.LostMouseCapture += (_, _) => _filmstripController.HandleLostMouseCapture();
        FilmstripScrollViewer.PreviewMouseWheel += (_, e) => _filmstripController.HandlePreviewMouseWheel(e);
        FilmstripScrollViewer.MouseEnter += (_, _) => _viewModel.SetFilmstripPointerOver(true);
        FilmstripScrollViewer.MouseLeave += (_, _) => _viewModel.SetFilmstripPointerOver(false);

        // IsMoreMenuOpen is true only when the menu was opened from the More button. Chrome and
        // cursor hiding are held while any menu is open and resumed on Closed.
        _contextMenu.Opened += (_, _) =>
        {
            _viewModel.BottomChrome.IsMoreMenuOpen = ViewerContextMenuPlacementHelper.IsOpenForPlacementTarget(_contextMenu, MoreButton);
            _chromeAutoHideController.Stop();
            _cursorAutoHideController.Suspend();
        };
        _contextMenu.Closed += (_, _) =>
        {
            _viewModel.BottomChrome.IsMoreMenuOpen = false;
            _cursorAutoHideController.Resume();
            _chromeAutoHideController.RestartIfNeeded();
        };
    }

    /// <summary>
    /// Disabled turns every animation off; Auto enables the full set, and any other mode enables
    /// the reduced set only.
    /// </summary>
    private bool UseAnyAnimations => _preferences.AnimationMode != AnimationMode.Disabled;

    private bool UseFullAnimations => _preferences.AnimationMode == AnimationMode.Auto;

    /// <summary>
    /// The image grows in on open where it shrinks on close: full animations, full screen.
    /// </summary>
    private bool UseOpenScaleAnimation => UseFullAnimations && WindowState != WindowState.Normal;

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.ImageSource):
                ApplyPresentedImageSource();
                // The tile presenter is started at Loaded priority, after the new source is laid
                // out. A non-large image with a tile session still open cleans that session up.
                if (_viewModel.IsLargeImageMode)
                    Dispatcher.BeginInvoke(new Action(() => _ = EnsureLargeImagePresenterAsync()), DispatcherPriority.Loaded);
                else if (_largeTileSourcePath != null)
                    CleanupLargeImagePresenter();
                break;
            case nameof(MainWindowViewModel.ViewMode):
                // Captures the transition from the mode before the change, then stores the new
                // mode as the previous one for the next change.
                CapturePendingViewModeTransition(_lastViewMode);
                _lastViewMode = _viewModel.ViewMode;
                break;
            case nameof(MainWindowViewModel.IsExifPanelVisible):
                AnimateExifPanel(_viewModel.IsExifPanelVisible);
                break;
            case nameof(MainWindowViewModel.CurrentIndex):
            case nameof(MainWindowViewModel.CanShowFilmstrip):
                CenterFilmstripOnCurrent();
                break;
            case nameof(MainWindowViewModel.EffectiveChromeMode):
                // ManualReveal starts with the chrome hidden; every other mode shows it, and the
                // auto-hide timer restarts.
                SetChromeVisible(_viewModel.EffectiveChromeMode != ChromeMode.ManualReveal);
                _chromeAutoHideController.RestartIfNeeded();
                break;
            case nameof(MainWindowViewModel.CanStartSlideshow):
                // A --slideshow start that found one image runs once the list holds more.
                if (_autoStartSlideshowPending && _viewModel.CanStartSlideshow)
                {
                    _autoStartSlideshowPending = false;
                    _viewModel.ToggleSlideshowCommand.Execute(null);
                }
                break;
        }
    }

    // --- Zoom ---

    private void OnZoomTransformChanged(double zoom, double translateX, double translateY)
    {
        // The deltas are computed before the current fields are overwritten, since they need the
        // previous values.
        _lastPanDeltaX = translateX - _currentTranslateX;
        _lastPanDeltaY = translateY - _currentTranslateY;
        _currentZoomTransform = zoom;
        _currentTranslateX = translateX;
        _currentTranslateY = translateY;
        _viewModel.ZoomLevel = zoom;
        UpdateResetZoomAvailability(zoom, translateX, translateY);
        // The tiled presenter draws the transform itself, so it receives every change.
        TiledPresenterHost.SetViewportTransform(zoom, translateX, translateY);

        if (!_viewModel.IsLargeImageMode)
            return;

        // When idle, a change schedules an ordinary refresh; during a pan or zoom, at most one 250
        // ms timer runs, and its tick schedules the next refresh.
        if (!_isRasterInteractionActive)
            ScheduleLargeImageTileRefresh(false);
        else if (!_panTileRefreshTimer.IsEnabled)
            _panTileRefreshTimer.Start();
    }

    private void SetRasterInteractionActive(bool active)
    {
        // Prefetch is dropped while the user interacts; when the interaction ends in large-image
        // mode, one refresh is scheduled for the final view.
        _isRasterInteractionActive = active;
        ApplyRasterInteractionQuality(active);
        if (active)
            CancelTilePrefetch();
        else if (_viewModel.IsLargeImageMode)
            ScheduleLargeImageTileRefresh(false);
    }

    private void ApplyRasterInteractionQuality(bool active)
    {
        // ZoomBorder sets the scaling of the surface it transforms; the tiled presenter draws the
        // transform itself, so it follows the interaction here. A value the flip or close
        // animation left on MainImage is dropped once the view is idle.
        TiledPresenterHost.SetInteractionQuality(active);
        if (!active)
            MainImage.ClearValue(RenderOptions.BitmapScalingModeProperty);
    }

    /// <summary>
    /// Zoom 1 is the fit the layout gives. Fill covers the viewport, and a tall image there starts
    /// at its top, ready to read down.
    /// </summary>
    private (double Zoom, double TranslateX, double TranslateY) GetDefaultZoomState()
    {
        // Example: an image the layout fits at 1000x750 DIP in a 1000x1000 viewport gives zoom
        // max(1, 1.333) = 1.333, so its height fills the viewport and its width overflows.
        var (width, height) = GetCurrentImagePresentationSizeDip();
        var viewport = GetCurrentViewportSizeDip();
        // Returns the plain layout fit (1, 0, 0) when there is no image, the mode is not Fill, or
        // any size is not yet positive.
        if (_viewModel.ImageSource == null || _viewModel.ViewMode != ViewMode.Fill
            || width <= 0 || height <= 0 || viewport.Width <= 0 || viewport.Height <= 0)
            return (1, 0, 0);

        double zoom = Math.Max(viewport.Width / width, viewport.Height / height);
        // A tall image is shifted so its top edge sits at the viewport's top; other images stay
        // centred at 0.
        double translateY = ViewerTallImageHeuristics.ShouldUseReadingFillBaseline(width, height, viewport.Width, viewport.Height)
            ? ViewerTallImageHeuristics.GetTopAlignedTranslateY(height * zoom, viewport.Height)
            : 0;
        return (zoom, 0, translateY);
    }

    /// <summary>
    /// A tall image in Fill mode is read like a page: the wheel, Space and the page keys scroll it.
    /// </summary>
    private bool IsReadingLayout()
    {
        // Uses the same size heuristic as GetDefaultZoomState, so paging by wheel and keys matches
        // the baseline that Fill chose.
        var (width, height) = GetCurrentImagePresentationSizeDip();
        var viewport = GetCurrentViewportSizeDip();
        return _viewModel.ViewMode == ViewMode.Fill
            && ViewerTallImageHeuristics.ShouldUseReadingFillBaseline(width, height, viewport.Width, viewport.Height);
    }

    /// <summary>
    /// Runs at Loaded priority because the defaults need the presented and viewport sizes from the
    /// finished layout.
    /// </summary>
    private void ApplyDefaultZoomStateAfterLayout(bool animate)
    {
        // The defaults depend on the presented size, which is known only after layout.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var defaults = GetDefaultZoomState();
            if (animate)
                ZoomBorder.AnimateToTransform(defaults.Zoom, defaults.TranslateX, defaults.TranslateY);
            else
                ZoomBorder.SetTransformInstant(defaults.Zoom, defaults.TranslateX, defaults.TranslateY);
            // The view model shows its reading-context segment only while the reading layout
            // applies.
            _viewModel.SetReadingContextSegmentVisible(IsReadingLayout());
        }), DispatcherPriority.Loaded);
    }

    private void OnResetZoomRequested()
    {
        // A view-mode change animates from the size the image had before.
        if (TryRunPendingViewModeTransition())
        {
            Dispatcher.BeginInvoke(new Action(() => _viewModel.SetReadingContextSegmentVisible(IsReadingLayout())), DispatcherPriority.Loaded);
            return;
        }

        // The actual-size clamp is removed before the fit defaults are computed, so they are based
        // on the unclamped layout.
        ApplyActualSizeNativeClamp(false);
        ApplyDefaultZoomStateAfterLayout(animate: true);
    }

    private void OnRestoreZoomStateRequested()
    {
        // A newly shown image starts from its defaults.
        CancelPendingViewModeTransition();
        // Without animation: a new image jumps straight to its defaults.
        ApplyActualSizeNativeClamp(false);
        ApplyDefaultZoomStateAfterLayout(animate: false);
    }

    private void OnFillZoomRequested()
    {
        // A view-mode change in progress brings the fill zoom with its own transition.
        if (_pendingViewModeTransition == null)
            ApplyDefaultZoomStateAfterLayout(animate: false);
    }

    private void ShowActualSize()
    {
        // A pending view-mode transition is dropped, so a later reset does not animate from an
        // outdated size.
        CancelPendingViewModeTransition();
        ApplyActualSizeNativeClamp(true);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Clamped, an image smaller than the viewport already shows one pixel per device
            // pixel at zoom 1; a larger one zooms to its 1:1.
            RefreshOneToOneZoom();
            // Example: with a 1:1 zoom of 0.8 (the image is smaller than the fit), Max gives 1, so
            // the clamped image stays at zoom 1; a 1:1 zoom of 2.5 animates to 2.5.
            ZoomBorder.AnimateToTransform(Math.Max(1, _oneToOneZoom), 0, 0);
        }), DispatcherPriority.Loaded);
    }

    private void ToggleFitAndActualSize()
    {
        if (!_viewModel.CanZoom)
            return;

        // At the defaults a double-click goes to actual size, and from any other zoom or pan it
        // returns to the defaults.
        if (IsDefaultZoomState(_currentZoomTransform, _currentTranslateX, _currentTranslateY))
            ShowActualSize();
        else
            OnResetZoomRequested();
    }

    private void ReapplyDefaultFillBaselineAfterViewportChange()
    {
        // A view still at its defaults follows the new viewport; one the user zoomed stays.
        if (_viewModel.ImageSource == null || _viewModel.CanResetZoom)
            return;

        // Re-applies the defaults without animation, so a resize does not animate the image.
        ApplyDefaultZoomStateAfterLayout(animate: false);
    }

    private bool TryGetReadingRange(out double topTranslateY, out double bottomTranslateY, out double viewportHeight)
    {
        // The out values are set before the check, so a caller has defined values even when the
        // method returns false.
        viewportHeight = GetCurrentViewportSizeDip().Height;
        topTranslateY = 0;
        bottomTranslateY = 0;
        return IsReadingLayout()
            && ViewerReadingNavigationHelper.TryGetVerticalReadingRange(
                GetCurrentImagePresentationSizeDip().Height, _currentZoomTransform, viewportHeight, out topTranslateY, out bottomTranslateY);
    }

    private void OnZoomBorderPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // In the reading layout the wheel scrolls; at either end it moves to the next or previous
        // image. Any modifier leaves the wheel to ZoomBorder.
        if (Keyboard.Modifiers != ModifierKeys.None || !TryGetReadingRange(out var top, out var bottom, out var viewportHeight))
            return;

        // Scrolls while there is room; only a wheel that hits the top or the bottom edge changes
        // the image, and the event is handled in both cases.
        if (ViewerReadingNavigationHelper.TryAdvanceWheel(_currentTranslateY, top, bottom, viewportHeight, e.Delta, out var targetY, out var hitBoundary))
            ZoomBorder.AnimateToTransform(_currentZoomTransform, _currentTranslateX, targetY);
        else if (hitBoundary)
            ExecuteIfPossible(e.Delta < 0 ? _viewModel.NextCommand : _viewModel.PreviousCommand);
        e.Handled = true;
    }

    private void OnViewerPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape goes home before any other key handling.
        if (e.Key == Key.Escape)
        {
            GoHome();
            e.Handled = true;
            return;
        }

        // Ctrl+N opens a duplicate viewer window.
        if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
        {
            DuplicateWindow();
            e.Handled = true;
            return;
        }

        // In the reading layout Space and the page keys page through the image before they reach
        // the page commands.
        if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Space or Key.PageDown or Key.PageUp
            && TryGetReadingRange(out var top, out var bottom, out var viewportHeight)
            && ViewerReadingNavigationHelper.TryAdvancePage(_currentTranslateY, top, bottom, viewportHeight, e.Key != Key.PageUp, out var targetY))
        {
            // Animates to the paged position with the zoom and X pan unchanged; a key that cannot
            // page is left to the normal key handling.
            ZoomBorder.AnimateToTransform(_currentZoomTransform, _currentTranslateX, targetY);
            e.Handled = true;
        }
    }

    private void OnInitialImageReady()
    {
        if (!_initialImageShown)
        {
            _initialImageShown = true;
            // The first image fades in and, where the open scale was set, grows to full size.
            ZoomBorder.Opacity = 1;
            // Opacity is set to 1 first, so without animations the image simply appears; with them
            // it fades in from 0.
            if (UseAnyAnimations)
                ZoomBorder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, OpenDuration) { EasingFunction = EaseOut });

            // A root scale below 1 was set before showing, so the image can grow. Its base values
            // are set to 1 first, so the scale ends full size when the animation is removed.
            if (_rootScale is { ScaleX: < 1 } rootScale)
            {
                rootScale.ScaleX = 1;
                rootScale.ScaleY = 1;
                // The shadow is turned off during the scale and turned back on when the animation
                // completes.
                DisableMainImageShadowForScaleAnimation();
                PrimeRasterInteractionCacheForScaleAnimation(OpenDuration.TimeSpan + ScaleAnimationCachePadding);
                var grow = new DoubleAnimation(0.85, 1, OpenDuration) { EasingFunction = EaseOut };
                grow.Completed += (_, _) => RestoreMainImageShadowAfterScaleAnimation();
                rootScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                rootScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }
        }

        // Runs for every image that becomes ready, not only the first.
        PrimeRasterInteractionCacheAfterImageReady();
    }

    // --- Presenter ---

    private void CacheMainImageEffect()
    {
        // Only a non-null effect is stored, so clearing the effect for an animation does not lose
        // the default shadow.
        if (MainImage.Effect != null)
            _mainImageDefaultEffect = MainImage.Effect;
    }

    private void SetImagePresenterMode(bool useTiledPresenter)
    {
        // MainImage is hidden, not collapsed, so its layout keeps giving the presented size.
        TiledPresenterHost.Visibility = useTiledPresenter ? Visibility.Visible : Visibility.Collapsed;
        MainImage.Visibility = useTiledPresenter ? Visibility.Hidden : Visibility.Visible;
        // While tiles are shown, ZoomBorder only reports its transform and the tiled presenter
        // applies it.
        ZoomBorder.UseExternalTransforms = useTiledPresenter;
        if (!useTiledPresenter)
            _tiledPresentationRect = null;
    }

    private void ShowLargeImagePreviewOnly()
    {
        // Tiles are hidden before the switch, so only the preview in MainImage shows.
        TiledPresenterHost.SetTilesVisible(false);
        SetImagePresenterMode(false);
    }

    // --- Chrome, cursor, side arrows, filmstrip ---

    private bool CanAutoHideChrome()
        => _viewModel.EffectiveChromeMode != ChromeMode.Pinned && !_contextMenu.IsOpen && !_viewModel.IsFilmstripPointerOver;

    private void SetChromeVisible(bool visible)
    {
        // Repeated calls with the same value return here, so a fade is not restarted on every
        // pointer move.
        if (_chromeVisible == visible)
            return;

        _chromeVisible = visible;
        // The bottom overlay flag in the view model follows the chrome state.
        _viewModel.BottomChrome.IsBottomOverlayVisible = visible;
        FadeChrome(BottomBar, visible);
        // Windowed, the top bar is the title bar and stays.
        FadeChrome(TopBar, visible || WindowState == WindowState.Normal);
    }

    private void FadeChrome(UIElement element, bool visible)
    {
        // Hit testing switches at once, so a bar that is fading out can no longer be clicked.
        element.IsHitTestVisible = visible;
        double target = visible ? 1 : 0;
        if (UseAnyAnimations)
        {
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(target, ChromeFadeDuration));
            return;
        }

        // Without animations, the running animation is removed first, because an animated value
        // overrides the local Opacity set next.
        element.BeginAnimation(OpacityProperty, null);
        element.Opacity = target;
    }

    private void OnPointerMoved(Point position)
    {
        // The side arrows get the current layout sizes and whether the pointer is off the chrome,
        // so they appear only over the image area.
        _sideNavigationController.Refresh(
            position, true, RootGrid.ActualWidth, RootGrid.ActualHeight, TopBar.ActualHeight, BottomBar.ActualHeight,
            _viewModel.TotalCount > 1, !_chromeAutoHideController.IsPointerOverChrome, _exifPanelShown);

        // In the hidden overlay mode only the bottom edge brings the chrome back.
        if (!_viewModel.BottomChrome.IsRevealOnDemandMode || position.Y >= RootGrid.ActualHeight - BottomRevealZoneHeightDip)
            SetChromeVisible(true);
        // Every pointer move restarts the chrome's idle countdown.
        _chromeAutoHideController.RestartIfNeeded();
    }

    private void RestoreCursorVisibility() => _cursorAutoHideController.RestoreCursorVisibility();

    private void InitializeChromeVisualStateAfterLoad()
    {
        // Runs after load, when TopBar and the window state are final, to apply styling, chrome,
        // cursor and filmstrip state that the constructor could not.
        ApplyWindowModeStyling();
        _viewModel.BottomChrome.IsFullscreen = WindowState != WindowState.Normal;
        SetChromeVisible(_viewModel.EffectiveChromeMode != ChromeMode.ManualReveal);
        _chromeAutoHideController.RestartIfNeeded();
        _cursorAutoHideController.StartIfNeeded();
        CenterFilmstripOnCurrent();
    }

    private void ToggleMoreMenu()
    {
        // The same button closes the menu when it was opened from the button, and opens it
        // otherwise.
        if (ViewerContextMenuPlacementHelper.IsOpenForPlacementTarget(_contextMenu, MoreButton))
            _contextMenu.IsOpen = false;
        else
            ViewerContextMenuPlacementHelper.OpenMoreMenu(_contextMenu, MoreButton);
    }

    private void UpdateFilmstripVisibleRange()
    {
        var range = ViewerFilmstripLayoutHelper.GetVisibleRangeFromScroll(
            FilmstripScrollViewer.HorizontalOffset, FilmstripScrollViewer.ViewportWidth, _viewModel.TotalCount);
        // An invalid range, such as one computed before the strip has a width, is not passed on.
        if (range.IsValid)
            _viewModel.UpdateFilmstripVisibleRange(range.Start, range.End);
    }

    private void CancelFilmstripScrollAnimation()
    {
        // The animated value is pinned to where the strip is first, so dropping the animation
        // does not scroll back to an older base value.
        ScrollAnimationHelper.SetAnimatedHorizontalOffset(FilmstripScrollViewer, FilmstripScrollViewer.HorizontalOffset);
        // Removing the animation now leaves the offset where it was pinned just above.
        FilmstripScrollViewer.BeginAnimation(ScrollAnimationHelper.AnimatedHorizontalOffsetProperty, null);
    }

    private void AnimateFilmstripToOffset(double offset)
    {
        // The helper animates from its own property's value, so that starts at the real offset.
        ScrollAnimationHelper.SetAnimatedHorizontalOffset(FilmstripScrollViewer, FilmstripScrollViewer.HorizontalOffset);
        // Animates over 250 ms with EaseOut.
        ScrollAnimationHelper.AnimateHorizontalOffset(FilmstripScrollViewer, offset, new Duration(TimeSpan.FromMilliseconds(250)), EaseOut);
    }

    private void CenterFilmstripOnCurrent()
    {
        if (!_viewModel.CanShowFilmstrip)
            return;

        // After layout, so the spacers already match the new window of items.
        Dispatcher.BeginInvoke(new Action(() => _filmstripController.CenterOnIndex(_viewModel.CurrentIndex, UseAnyAnimations)),
            DispatcherPriority.Loaded);
    }

    // --- Window ---

    private void ToggleFullscreen()
    {
        // Full screen is the Maximized state, so toggling switches between Normal and Maximized.
        WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Minimizing changes no styling, so the restored window keeps the chrome it had.
        if (WindowState == WindowState.Minimized)
            return;

        bool windowed = WindowState == WindowState.Normal;
        _viewModel.BottomChrome.IsFullscreen = !windowed;
        // Windowed, the content leaves room for the top bar; full screen, the bar overlays the
        // content.
        ViewerContentLayoutHelper.ApplyTopBarAwareMargin(ZoomBorder, ExifScrollViewer, windowed, TopBar.ActualHeight, TopBar.MinHeight);
        ApplyWindowModeStyling();
        // Windowed, the top bar stays visible even when the rest of the chrome is hidden.
        FadeChrome(TopBar, _chromeVisible || windowed);
    }

    private void ApplyWindowModeStyling()
    {
        if (WindowState == WindowState.Normal)
        {
            ApplyWindowedStyling();
            ApplyWindowActiveState(IsActive);
        }
        else
        {
            // Full screen uses the translucent backdrop, no corners, no border and no app icon.
            Backdrop.Background = CreateBackdropBrush(windowed: false);
            WindowChrome.CornerRadius = new CornerRadius(0);
            WindowChrome.BorderThickness = new Thickness(0);
            AppIcon.Visibility = Visibility.Collapsed;
        }

        UpdateWindowClip();
    }

    /// <summary>
    /// True gives the solid backdrop of the windowed styling, false the translucent full-screen
    /// one that lets the desktop show faintly.
    /// </summary>
    private static Brush CreateBackdropBrush(bool windowed)
        => new SolidColorBrush(windowed ? Color.FromRgb(24, 24, 24) : Color.FromArgb(230, 8, 8, 8));

    private void ApplyWindowActiveState(bool isActive)
    {
        if (WindowState != WindowState.Normal)
            return;

        // Brighter border when active, darker when not.
        WindowChrome.BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(58, 58, 58) : Color.FromRgb(38, 38, 38));
    }

    private void UpdateWindowClip()
    {
        // The windowed frame has 8 DIP corners; the content is cut to match.
        RootGrid.Clip = WindowState == WindowState.Normal
            ? new RectangleGeometry(new Rect(RootGrid.RenderSize), 8, 8)
            : null;
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Size changes during the initial layout are ignored; InitializeChromeVisualStateAfterLoad
        // applies the same state after load.
        if (!IsLoaded)
            return;

        RefreshPreviewTarget(false);
        ReapplyDefaultFillBaselineAfterViewportChange();
        UpdateWindowClip();
    }

    private void SetDynamicWindowSize()
    {
        // Bounds saved by the last session were applied in the constructor.
        if (_savedBoundsApplied)
        {
            _savedBoundsApplied = false;
            return;
        }

        // Uses the monitor nearest the window; failure leaves the current bounds unchanged.
        var monitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == 0 || !GetMonitorInfo(monitor, ref info))
            return;

        var dpi = VisualTreeHelper.GetDpi(this);
        // The work area is in physical pixels; dividing by the DPI scale gives DIPs, so at 150% a
        // 2880-pixel-wide area is 1920 DIP.
        double workLeft = info.rcWork.left / dpi.DpiScaleX;
        double workTop = info.rcWork.top / dpi.DpiScaleY;
        double workWidth = (info.rcWork.right - info.rcWork.left) / dpi.DpiScaleX;
        double workHeight = (info.rcWork.bottom - info.rcWork.top) / dpi.DpiScaleY;
        Width = workWidth * DefaultWindowSizeRatio;
        Height = workHeight * DefaultWindowSizeRatio;
        // Centered in the work area, for example Left = workLeft + (1920 - Width) / 2.
        Left = workLeft + (workWidth - Width) / 2;
        Top = workTop + (workHeight - Height) / 2;
    }

    private void ReleaseViewerVisualResources()
    {
        // The view model is unhooked first, so no property change reaches a window that is
        // releasing its resources.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _spinnerStoryboard?.Stop();
        _tileSpinnerDelayTimer.Stop();
        _progressDelayTimer?.Stop();
        _toastHideTimer?.Stop();
        _resumeToastHideTimer?.Stop();
        _chromeAutoHideController.Dispose();
        _cursorAutoHideController.Dispose();
        _filmstripController.Dispose();
        // SetCurrentValue clears the source without replacing a binding on it.
        MainImage.SetCurrentValue(Image.SourceProperty, null);
        TiledPresenterHost.Clear();
        _largeImageTileService.Dispose();
    }

    private static void TriggerMemoryCleanup()
    {
        // The large-object heap is compacted during the next full collection only; the second
        // Collect reclaims objects released by the finalizers that ran in between.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    // --- Files, dialogs, settings ---

    public void HandleIncomingFile(string filePath)
    {
        // Files forwarded close together, as from a multi-select Open in Explorer, are gathered
        // into one list. They arrive only in the first second after start, from the same selection
        // as the file this viewer opened, so that file leads the list and later batches add to it.
        if (_incomingFiles.Count == 0 && !_isArchiveStartup)
            _incomingFiles.Add(_launchRequest.FilePath);
        // Restarting the timer pushes the batch's tick back to 300 ms after this file.
        _incomingFiles.Add(filePath);
        _batchTimer.Stop();
        _batchTimer.Start();
    }

    public void HandleMultiFileArgs(string[] files)
    {
        // Several images become an explicit list that starts at the first name.
        _viewModel.HandleDrop(files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray());
        // Restores a minimized window and activates it so that the new list is visible.
        BringToFront();
    }

    private void OnBatchTimerTick(object? sender, EventArgs e)
    {
        _batchTimer.Stop();
        // Duplicates are removed case-insensitively. For example, the launch file forwarded again
        // alone gives one entry, which is opened as a single drop.
        var files = _incomingFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length > 1)
        {
            HandleMultiFileArgs(files);
        }
        else if (files.Length == 1)
        {
            _viewModel.HandleDrop(files);
            BringToFront();
        }
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void ShowOpenFileDialog()
    {
        var dialog = new OpenFileDialog { Title = "Open images", Multiselect = true };
        // A cancelled dialog changes nothing.
        if (dialog.ShowDialog(this) == true)
            _viewModel.HandleDrop(dialog.FileNames);
    }

    private void ShowOpenFolderDialog()
    {
        var dialog = new OpenFolderDialog { Title = "Open folder" };
        // The folder goes through the same drop path as files.
        if (dialog.ShowDialog(this) == true)
            _viewModel.HandleDrop([dialog.FolderName]);
    }

    private async void OnWallpaperWindowRequested(string filePath, int target)
    {
        // Target 0 is the desktop wallpaper and any other value is the lock screen; a null result
        // shows no toast.
        var applied = await ViewerDialogs.ConfirmAndApplyWallpaperAsync(this, filePath, target);
        if (applied == true)
            ShowToast(target == 0 ? "Set as wallpaper" : "Set as lock screen");
        else if (applied == false)
            ShowToast(target == 0 ? "Could not set the wallpaper" : "Could not set the lock screen");
    }

    private void OpenSettings()
    {
        // A settings window that is already open is activated instead of a new one being created.
        ViewerSettingsWindowHelper.ShowOrActivate(this, _settingsWindow, window => _settingsWindow = window,
            vm => vm.PreferencesChanged += ApplySavedPreference);
    }

    /// <summary>
    /// The settings window saves each change at once. The view model takes it too, since its own
    /// save on exit writes some of these fields back.
    /// </summary>
    private void ApplySavedPreference(string name, UserPreferences saved)
    {
        // The saved copy replaces the old one before dispatch, so the derived animation flags read
        // the new values.
        _preferences = saved;
        switch (name)
        {
            case nameof(UserPreferences.ViewMode): _viewModel.ViewMode = saved.ViewMode; break;
            case nameof(UserPreferences.AnimationMode):
                _viewModel.SetAnimationMode(saved.AnimationMode);
                // ZoomBorder's own animations follow the new mode as well.
                ZoomBorder.UseAnimations = UseAnyAnimations;
                break;
            case nameof(UserPreferences.ChromeMode): _viewModel.SetChromeModeFromSettings(saved.ChromeMode); break;
            case nameof(UserPreferences.ImageCacheMode): _viewModel.SetImageCacheMode(saved.ImageCacheMode); break;
            case nameof(UserPreferences.DefaultSortOrder): _viewModel.SetDefaultSortOrder(saved.DefaultSortOrder); break;
            case nameof(UserPreferences.RawDecodeMode): _viewModel.SetRawDecodeMode(saved.RawDecodeMode); break;
            case nameof(UserPreferences.SlideshowIntervalSeconds): _viewModel.SlideshowInterval = saved.SlideshowIntervalSeconds; break;
            case nameof(UserPreferences.MouseWheelMode): ZoomBorder.MouseWheelMode = saved.MouseWheelMode; break;
            case nameof(UserPreferences.AlwaysOnTop): Topmost = saved.AlwaysOnTop; break;
        }
    }

    private static void ExecuteIfPossible(ICommand command)
    {
        // Commands that cannot run are skipped silently.
        if (command.CanExecute(null))
            command.Execute(null);
    }

    // --- XAML handlers ---

    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the title area toggles full screen; a single press drags the window
        // only when windowed.
        if (e.ClickCount == 2)
            ToggleFullscreen();
        else if (WindowState == WindowState.Normal)
            DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void CloseMenuItem_Click(object sender, RoutedEventArgs e) => GoHome();

    private void DuplicateWindowMenuItem_Click(object sender, RoutedEventArgs e) => DuplicateWindow();

    // --- user32 ---

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// RECT and MONITORINFO follow the Win32 layout; cbSize must be set before GetMonitorInfo is
    /// called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
}
