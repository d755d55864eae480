/*
 * Runs the viewer window's image-sizing and image-presentation logic. It converts the image's
 * native pixel size and the window DPI into a presented size in DIPs, and from that derives the
 * 1:1 zoom, the zoom-reset state and the tile requests for large images. View-mode changes are
 * animated through a pending snapshot plus a generation counter, so that queued dispatcher work
 * from an older change drops out. OnLoaded wires the zoom surface, DPI-scaled chrome,
 * color-profile presentation and the first load; OnDpiChanged repeats the size-dependent steps.
 * Large images go through a tiled presenter whose session and render cancellation tokens are
 * replaced on each file change or refresh.
 */
using Ember.Infrastructure;
using static Ember.Infrastructure.WindowConstants;
using Ember.Models;
using Ember.Services;
using Ember.ViewModels;
using Ember.Windows;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ember
{
    public partial class MainWindow : Window, IViewerWindow
    {
        /// <summary>
        /// Caps MainImage's maximum size, either at the view model's limits or at the native pixel
        /// size divided by the DPI scale. For example, a 3000x2000 image at a DPI scale of 1.5 gets
        /// a cap of 2000x1333.3 DIP, which shows one image pixel per device pixel. The scale is
        /// floored at 1.0, so on displays below 100% the cap never exceeds the pixel count.
        /// </summary>
        private void ApplyActualSizeNativeClamp(bool useNativeClamp)
        {
            // The flag is stored before the null check, so the size and reset-state queries see
            // the requested clamp even when no view model exists yet.
            _isActualSizeNativeClampActive = useNativeClamp;
            if (_viewModel == null) return;

            double newMaxW = _viewModel.ImageMaxWidth;
            double newMaxH = _viewModel.ImageMaxHeight;

            if (useNativeClamp)
            {
                var (nativeW, nativeH) = _viewModel.GetNativePixelSize();
                var dpi = VisualTreeHelper.GetDpi(this);
                // If the native size is not known yet, the view model's limits stay in place.
                if (nativeW > 0 && nativeH > 0)
                {
                    newMaxW = nativeW / Math.Max(dpi.DpiScaleX, 1.0);
                    newMaxH = nativeH / Math.Max(dpi.DpiScaleY, 1.0);
                }
            }

            // SetCurrentValue changes the effective value without replacing any binding or style
            // setter on these properties.
            MainImage.SetCurrentValue(FrameworkElement.MaxWidthProperty, newMaxW);
            MainImage.SetCurrentValue(FrameworkElement.MaxHeightProperty, newMaxH);
        }

        /// <summary>
        /// Snapshots how the image looks now, before a view-mode switch relays it out. Later,
        /// TryRunPendingViewModeTransition can start the new layout at the same on-screen size. The
        /// laid-out size is preferred; before layout, the size is computed for the previous mode.
        /// </summary>
        private void CapturePendingViewModeTransition(ViewMode previousViewMode)
        {
            // Without an image or zoom support there is nothing to animate. Cancelling also bumps
            // the generation, which voids any transition already queued.
            if (_viewModel == null || _viewModel.ImageSource == null || !_viewModel.CanZoom)
            {
                CancelPendingViewModeTransition();
                return;
            }

            var presentedSize = (MainImage.ActualWidth > 0 && MainImage.ActualHeight > 0)
                ? (MainImage.ActualWidth, MainImage.ActualHeight)
                : GetImagePresentationSizeDipForMode(previousViewMode, _isActualSizeNativeClampActive);

            // A new generation makes any run queued from an earlier capture return without acting.
            _viewModeTransitionGeneration++;
            _pendingViewModeTransition = new ViewModeTransitionState(
                presentedSize.Item1,
                presentedSize.Item2,
                _currentZoomTransform,
                _currentTranslateX,
                _currentTranslateY);
        }

        /// <summary>
        /// Bumping the generation voids an already queued RunPendingViewModeTransition, and
        /// clearing the snapshot stops TryRunPendingViewModeTransition from starting another one.
        /// </summary>
        private void CancelPendingViewModeTransition()
        {
            _viewModeTransitionGeneration++;
            _pendingViewModeTransition = null;
        }

        /// <summary>
        /// The snapshot is consumed at most once. A true result means the animation was queued;
        /// with animations off, the snapshot is discarded and false is returned.
        /// </summary>
        private bool TryRunPendingViewModeTransition()
        {
            if (_pendingViewModeTransition is not { } transition)
                return false;

            _pendingViewModeTransition = null;

            if (!ZoomBorder.UseAnimations)
                return false;

            // The lambda compares this value with the current generation, so a cancel or recapture
            // made before it runs makes it do nothing.
            int generation = _viewModeTransitionGeneration;
            // The start transform is applied at once and the animation is queued at Render
            // priority, so it begins on a later dispatcher pass. Its result is ignored, so if it
            // fails the animation starts from whatever transform is current.
            TryApplyViewModeTransitionStartState(transition);
            Dispatcher.BeginInvoke(
                new Action(() => RunPendingViewModeTransition(generation)),
                DispatcherPriority.Render);
            return true;
        }

        /// <summary>
        /// Scales the old zoom by the ratio of old to new presented size, so the first frame
        /// matches the previous look. For example, an image shown 800 DIP wide at zoom 1 whose new
        /// mode presents it 1600 wide starts at zoom 0.5 and still covers 800 DIP. Translation
        /// carries over unchanged.
        /// </summary>
        private bool TryApplyViewModeTransitionStartState(ViewModeTransitionState transition)
        {
            if (_viewModel == null || _viewModel.ImageSource == null || !_viewModel.CanZoom)
                return false;

            var (destWidth, destHeight) = GetImagePresentationSizeDipForMode(_viewModel.ViewMode, _isActualSizeNativeClampActive);
            if (destWidth <= 0 || destHeight <= 0)
                return false;

            double compensationScale = GetViewModeTransitionCompensationScale(
                transition.PresentedWidth,
                transition.PresentedHeight,
                destWidth,
                destHeight);
            double startZoom = transition.Zoom * compensationScale;

            ZoomBorder.SetTransformInstant(
                startZoom,
                transition.TranslateX,
                transition.TranslateY);
            return true;
        }

        /// <summary>
        /// Releases the native clamp before reading the defaults, so the animation ends at the
        /// unclamped default layout.
        /// </summary>
        private void RunPendingViewModeTransition(int generation)
        {
            if (generation != _viewModeTransitionGeneration || _viewModel == null || _viewModel.ImageSource == null || !_viewModel.CanZoom)
                return;

            ApplyActualSizeNativeClamp(false);
            var defaults = GetDefaultZoomState();
            ZoomBorder.AnimateToTransform(defaults.Zoom, defaults.TranslateX, defaults.TranslateY);
        }

        /// <summary>
        /// Averages the width and height ratios. For example, old 800x600 and new 1000x750 give 0.8
        /// and 0.8, so the result is 0.8. If one axis has a zero size, the other axis's ratio is
        /// used alone; if both do, the result is 1.0, meaning no compensation.
        /// </summary>
        private static double GetViewModeTransitionCompensationScale(
            double oldWidth,
            double oldHeight,
            double newWidth,
            double newHeight)
        {
            double widthRatio = oldWidth > 0 && newWidth > 0 ? oldWidth / newWidth : 0;
            double heightRatio = oldHeight > 0 && newHeight > 0 ? oldHeight / newHeight : 0;

            if (widthRatio > 0 && heightRatio > 0)
                return (widthRatio + heightRatio) * 0.5;
            if (widthRatio > 0)
                return widthRatio;
            if (heightRatio > 0)
                return heightRatio;
            return 1.0;
        }

        /// <summary>
        /// The tolerances, 0.01 for zoom and 0.5 DIP for translation, absorb floating-point drift
        /// left by animations. While the native clamp is on, the state never counts as default, so
        /// reset stays available as the way out of actual size.
        /// </summary>
        private bool IsDefaultZoomState(double zoom, double translateX, double translateY)
        {
            if (_isActualSizeNativeClampActive)
                return false;

            var defaults = GetDefaultZoomState();
            return Math.Abs(zoom - defaults.Zoom) < 0.01
                && Math.Abs(translateX - defaults.TranslateX) < 0.5
                && Math.Abs(translateY - defaults.TranslateY) < 0.5;
        }

        private void UpdateResetZoomAvailability(double zoom, double translateX, double translateY)
        {
            if (_viewModel == null)
                return;

            // Reset is offered whenever the given transform differs from the default fill state.
            _viewModel.SetCanResetZoom(!IsDefaultZoomState(zoom, translateX, translateY));
        }

        /// <summary>
        /// Step order matters here. DPI scaling and the display color profile are set before any
        /// image is presented, and the root transforms exist before the open animation writes to
        /// _rootScale.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ZoomBorder.UseAnimations = UseAnyAnimations;
            // ZoomBorder asks this method for the image's presented size, so tiled, laid-out and
            // computed sizes all reach it.
            ZoomBorder.ContentSizeProvider = GetCurrentImagePresentationSizeDip;
            ApplyDpiScaling();
            RefreshDisplayColorProfileContext(false);

            // Scale and rotation share one group centered at (0.5, 0.5), so both pivot around the
            // middle of the zoom surface.
            _rootScale = new ScaleTransform(1.0, 1.0);
            _rootRotate = new RotateTransform(0);
            var rootGroup = new TransformGroup();
            rootGroup.Children.Add(_rootScale);
            rootGroup.Children.Add(_rootRotate);
            ZoomBorder.RenderTransform = rootGroup;
            ZoomBorder.RenderTransformOrigin = new Point(0.5, 0.5);

            // A window launched from home only gets its active-state look here; any other window
            // goes through SetDynamicWindowSize first.
            if (_launchedFromHome)
                ApplyWindowActiveState(IsActive);
            else
                SetDynamicWindowSize();
            if (_launchedFromHome || WindowState == WindowState.Normal)
            {
                // The margin is queued at Loaded priority, after this handler, so
                // TopBar.ActualHeight comes from a measured bar.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ViewerContentLayoutHelper.ApplyTopBarAwareMargin(
                        ZoomBorder, ExifScrollViewer, true,
                        TopBar.ActualHeight, TopBar.MinHeight);
                    UpdateWindowClip();
                }), DispatcherPriority.Loaded);
            }
            // Pushes the viewport, monitor and preview targets to the view model before the first
            // load starts, without reloading anything.
            RefreshPreviewTarget(false);

            // Archive startup skips the normal initial load; the archive is opened instead by the
            // Background-priority task below.
            if (!_isArchiveStartup)
            {
                _viewModel.StartInitialLoad();
            }
            if (_isArchiveStartup && _archivePath != null)
            {
                Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    await _viewModel.LoadArchive(_archivePath);
                    // A viewer closed or sent home while the archive opened must not hide the home
                    // window again.
                    if (_isClosing)
                        return;
                    // If the archive opened in archive mode, the chrome is made fully opaque and
                    // the home window is hidden. If it did not, the viewer returns home.
                    if (_viewModel.IsArchiveMode)
                    {
                        if (WindowChrome.Opacity < 1)
                            WindowChrome.Opacity = 1;

                        _homeWindow?.HideFromViewer();
                    }
                    else
                    {
                        GoHome();
                    }
                }), DispatcherPriority.Background);
            }

            // Outside the normal state, the margin is applied at once with the flag set to false
            // instead of being deferred.
            if (WindowState != WindowState.Normal)
            {
                ViewerContentLayoutHelper.ApplyTopBarAwareMargin(
                    ZoomBorder, ExifScrollViewer, false,
                    TopBar.ActualHeight, TopBar.MinHeight);
            }

            // Only a window not launched from home fades its backdrop in, from 0 to 1 over 150 ms.
            if (UseAnyAnimations && !_launchedFromHome)
            {
                Backdrop.Opacity = 0;
                var bgFade = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(150))) { EasingFunction = EaseOut };
                Backdrop.BeginAnimation(OpacityProperty, bgFade);
            }

            // ZoomBorder is left transparent and, with the scale-open option, at 0.85 scale;
            // nothing in this method restores either value.
            if (UseAnyAnimations)
            {
                if (UseOpenScaleAnimation)
                {
                    _rootScale.ScaleX = 0.85;
                    _rootScale.ScaleY = 0.85;
                }

                ZoomBorder.Opacity = 0;
            }

            // The image effect is cached before presenter mode and raster quality are set, and
            // then the current source is presented through the color profile service.
            CacheMainImageEffect();
            SetImagePresenterMode(false);
            ApplyRasterInteractionQuality(false);
            ApplyPresentedImageSource();
            InitializeChromeVisualStateAfterLoad();

            if (_launchRequest.AutoStartSlideshow || _launchRequest.OverrideSlideshowInterval.HasValue)
            {
                // Slideshow options run after the initial load starts; an auto start the view
                // model cannot run yet waits until the list holds more than one image.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The interval override is set before the toggle, so a slideshow started here
                    // uses it.
                    if (_launchRequest.OverrideSlideshowInterval.HasValue)
                        _viewModel.SlideshowInterval = _launchRequest.OverrideSlideshowInterval.Value;

                    // If the slideshow cannot start yet, the request is kept in
                    // _autoStartSlideshowPending. When AutoStartSlideshow is false, the flag is
                    // set to false, which clears any earlier request.
                    if (_launchRequest.AutoStartSlideshow && _viewModel.CanStartSlideshow)
                        _viewModel.ToggleSlideshowCommand.Execute(null);
                    else
                        _autoStartSlideshowPending = _launchRequest.AutoStartSlideshow;
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Caches the effect first, so the restore puts back the same instance.
        /// </summary>
        private void DisableMainImageShadowForScaleAnimation()
        {
            CacheMainImageEffect();
            if (MainImage.Effect != null)
                MainImage.Effect = null;
        }

        /// <summary>
        /// The effect is restored only when none is set and one was cached, so a second call, or a
        /// call with no prior disable, changes nothing.
        /// </summary>
        private void RestoreMainImageShadowAfterScaleAnimation()
        {
            if (MainImage.Effect == null && _mainImageDefaultEffect != null)
                MainImage.Effect = _mainImageDefaultEffect;
        }

        /// <summary>
        /// Vector content and large-image mode are skipped, since large images are drawn by the
        /// tiled presenter. ContextIdle defers priming until higher-priority work such as rendering
        /// and input is done.
        /// </summary>
        private void PrimeRasterInteractionCacheAfterImageReady()
        {
            if (_viewModel == null || _isVectorContent || _viewModel.IsLargeImageMode)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                ZoomBorder.PrimeRasterInteractionCache();
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Applies the same skip rules as the post-load priming, but primes at once, passing the
        /// hold duration through.
        /// </summary>
        private void PrimeRasterInteractionCacheForScaleAnimation(TimeSpan holdDuration)
        {
            if (_viewModel == null || _isVectorContent || _viewModel.IsLargeImageMode)
                return;

            ZoomBorder.PrimeRasterInteractionCache(holdDuration);
        }

        /// <summary>
        /// Chrome grows by 15% of the DPI scale above 1. At pixelsPerDip 1.5, topScale is 1 + 0.5 ×
        /// 0.15 = 1.075; at 1.25 it is 1.0375; at 1.0 it is exactly 1.0.
        /// </summary>
        private void ApplyDpiScaling()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            double pixelsPerDip = dpi.PixelsPerDip;

            double topScale = 1.0 + Math.Max(0, pixelsPerDip - 1.0) * 0.15;

            // The 1.01 threshold means scales at or near 1 use Transform.Identity instead of a
            // near-1 scale. One ScaleTransform instance is shared by both bars.
            if (topScale > 1.01)
            {
                var chromeScaleXform = new ScaleTransform(topScale, topScale);
                TopBar.LayoutTransform = chromeScaleXform;
                BottomBar.LayoutTransform = chromeScaleXform;
            }
            else
            {
                TopBar.LayoutTransform = Transform.Identity;
                BottomBar.LayoutTransform = Transform.Identity;
            }

            // The EXIF panel widens by 30 DIP per unit of extra scale, so at 1.5 it becomes 315. A
            // hidden panel is pushed out by exactly its new width.
            double exifWidth = 300.0 + Math.Max(0, (pixelsPerDip - 1.0) * 30.0);
            ExifPanel.Width = exifWidth;
            if (!_exifPanelShown)
                ExifPanelTranslate.X = exifWidth;
            _exifPanelController.UpdateHiddenOffset();

            if (topScale > 1.01)
                ExifContent.LayoutTransform = new ScaleTransform(topScale, topScale);
            else
                ExifContent.LayoutTransform = Transform.Identity;

            if (_viewModel != null)
                _viewModel.SetDpiScale(pixelsPerDip);
        }

        /// <summary>
        /// Reads the full monitor rectangle (rcMonitor, which includes the taskbar area) of the
        /// monitor nearest the window. cbSize must be set before GetMonitorInfo is called.
        /// </summary>
        private (int Width, int Height) GetCurrentMonitorSizePx()
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero)
                {
                    MONITORINFO mi = new MONITORINFO();
                    mi.cbSize = Marshal.SizeOf<MONITORINFO>();
                    GetMonitorInfo(monitor, ref mi);
                    int w = mi.rcMonitor.right - mi.rcMonitor.left;
                    int h = mi.rcMonitor.bottom - mi.rcMonitor.top;
                    return (w, h);
                }
            }

            // Before the window has a handle, the primary screen size in DIPs is scaled by this
            // window's DPI. For example, 1920x1080 at 1.25 gives 2400x1350.
            var dpi = VisualTreeHelper.GetDpi(this);
            return ((int)Math.Round(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX),
                    (int)Math.Round(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY));
        }

        /// <summary>
        /// A normal window targets its own larger side in device pixels; for example, 1200x800 DIP
        /// at 1.5 gives 1800. Maximized or minimized windows target the larger monitor side.
        /// </summary>
        private int GetCurrentPreviewTargetPx()
        {
            if (WindowState == WindowState.Normal)
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                double winW = ActualWidth > 0 ? ActualWidth : Width;
                double winH = ActualHeight > 0 ? ActualHeight : Height;
                return (int)Math.Round(Math.Max(winW * dpi.DpiScaleX, winH * dpi.DpiScaleY));
            }

            var (monitorWidth, monitorHeight) = GetCurrentMonitorSizePx();
            return Math.Max(monitorWidth, monitorHeight);
        }

        /// <summary>
        /// The viewport is pushed first and the 1:1 zoom recomputed next. The monitor target is set
        /// before the preview target, because the preview-target call may reload the current image
        /// when reloadCurrentImage is true.
        /// </summary>
        private void RefreshPreviewTarget(bool reloadCurrentImage)
        {
            if (_viewModel == null)
                return;

            var (viewportW, viewportH) = GetCurrentViewportSizePx();
            _viewModel.SetViewportSizePx(viewportW, viewportH);
            RefreshOneToOneZoom();

            var (monitorWidth, monitorHeight) = GetCurrentMonitorSizePx();
            _viewModel.SetMonitorTargetPx(Math.Max(monitorWidth, monitorHeight));
            _viewModel.SetPreviewTargetPx(GetCurrentPreviewTargetPx(), reloadCurrentImage);

            // Large images get a timed tile re-plan instead of an immediate one.
            if (_viewModel.IsLargeImageMode)
                ScheduleLargeImageTileRefresh(false);
        }

        /// <summary>
        /// Nothing runs before the window is loaded. The image is re-presented only when
        /// RefreshForWindow returns true, and tiles are rebuilt only when asked, deferred to
        /// Background priority.
        /// </summary>
        private void RefreshDisplayColorProfileContext(bool refreshLargeImageTiles)
        {
            if (!IsLoaded)
                return;

            if (!_displayColorProfileService.RefreshForWindow(this))
                return;

            ApplyPresentedImageSource();

            if (refreshLargeImageTiles && _viewModel != null && _viewModel.IsLargeImageMode)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ = EnsureLargeImagePresenterAsync(false);
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Bitmap sources are passed through PresentBitmap together with the current pipeline debug
        /// info; any other ImageSource is assigned unchanged.
        /// </summary>
        private void ApplyPresentedImageSource()
        {
            if (_viewModel == null)
                return;

            if (_viewModel.ImageSource is BitmapSource source)
            {
                MainImage.Source = _displayColorProfileService.PresentBitmap(
                    source,
                    _viewModel.CurrentColorPipelineDebugInfo);
                return;
            }

            MainImage.Source = _viewModel.ImageSource;
        }

        /// <summary>
        /// After chrome rescaling and the color profile refresh, the preview target is recomputed
        /// at Loaded priority with a reload, since pixel targets change with DPI.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            ApplyDpiScaling();

            RefreshDisplayColorProfileContext(true);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshPreviewTarget(true);
            }), DispatcherPriority.Loaded);
            ReapplyDefaultFillBaselineAfterViewportChange();
        }

        /// <summary>
        /// Measures the whole window rather than the image area, using Width and Height before
        /// layout. For example, 1000x700 DIP at 1.25 gives 1250x875 pixels.
        /// </summary>
        private (int Width, int Height) GetCurrentViewportSizePx()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            double width = ActualWidth > 0 ? ActualWidth : Width;
            double height = ActualHeight > 0 ? ActualHeight : Height;
            return ((int)Math.Round(width * dpi.DpiScaleX), (int)Math.Round(height * dpi.DpiScaleY));
        }

        /// <summary>
        /// Each axis falls back on its own, from ImageSurfaceHost to ZoomBorder to the window's
        /// actual size and then its set size.
        /// </summary>
        private (double Width, double Height) GetCurrentViewportSizeDip()
        {
            double width = ImageSurfaceHost.ActualWidth > 0
                ? ImageSurfaceHost.ActualWidth
                : ZoomBorder.ActualWidth > 0
                    ? ZoomBorder.ActualWidth
                    : ActualWidth > 0 ? ActualWidth : Width;
            double height = ImageSurfaceHost.ActualHeight > 0
                ? ImageSurfaceHost.ActualHeight
                : ZoomBorder.ActualHeight > 0
                    ? ZoomBorder.ActualHeight
                    : ActualHeight > 0 ? ActualHeight : Height;
            return (width, height);
        }

        /// <summary>
        /// Computes the zoom at which one image pixel fills one device pixel. For example, a
        /// 4000x3000 image presented at 1000x750 DIP at scale 2 gives 4000 / (1000 × 2) = 2. Taking
        /// the larger axis absorbs rounding differences between axes. The result is 0 when any size
        /// is unknown, and the 0.01 floor keeps the division defined.
        /// </summary>
        private void RefreshOneToOneZoom()
        {
            if (_viewModel == null)
                return;

            double oneToOneZoom = 0;
            var (nativeW, nativeH) = _viewModel.GetNativePixelSize();
            var (dispW, dispH) = GetCurrentImagePresentationSizeDip();
            if (nativeW > 0 && nativeH > 0 && dispW > 0 && dispH > 0)
            {
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                double oneToOneX = nativeW / (dispW * Math.Max(dpi.DpiScaleX, 0.01));
                double oneToOneY = nativeH / (dispH * Math.Max(dpi.DpiScaleY, 0.01));
                oneToOneZoom = Math.Max(oneToOneX, oneToOneY);
            }

            _oneToOneZoom = oneToOneZoom;
            ZoomBorder.SetOneToOneZoom(oneToOneZoom);
            _viewModel.SetOneToOneZoom(oneToOneZoom);
        }

        /// <summary>
        /// Resolution order: the tiled presenter's rectangle, then the laid-out MainImage, then a
        /// size computed for the current mode.
        /// </summary>
        private (double Width, double Height) GetCurrentImagePresentationSizeDip()
        {
            if (_tiledPresentationRect is { } tiledRect)
                return (tiledRect.Width, tiledRect.Height);

            if (MainImage.ActualWidth > 0 && MainImage.ActualHeight > 0)
                return (MainImage.ActualWidth, MainImage.ActualHeight);

            return GetImagePresentationSizeDipForMode(_viewModel.ViewMode, _isActualSizeNativeClampActive);
        }

        /// <summary>
        /// Fits the DPI-adjusted native size into the viewport. For example, 4000x3000 at scale 1
        /// in a 1600x900 viewport gives fitScale = min(0.4, 0.3) = 0.3, so 1200x900. A 400x300
        /// image there gets 3, which ShrinkToFit or the clamp caps at 1, leaving 400x300.
        /// </summary>
        private (double Width, double Height) GetImagePresentationSizeDipForMode(ViewMode viewMode, bool useNativeClamp)
        {
            if (_viewModel == null)
                return (0, 0);

            var (nativeW, nativeH) = _viewModel.GetNativePixelSize();
            if (nativeW <= 0 || nativeH <= 0)
                return (0, 0);

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            var viewportDip = GetCurrentViewportSizeDip();
            if (viewportDip.Width <= 0 || viewportDip.Height <= 0)
                return (0, 0);

            // The same 1.0 floor as in ApplyActualSizeNativeClamp keeps these sizes consistent
            // with the clamp caps.
            double unclampedNativeW = nativeW / Math.Max(dpi.DpiScaleX, 1.0);
            double unclampedNativeH = nativeH / Math.Max(dpi.DpiScaleY, 1.0);
            if (unclampedNativeW <= 0 || unclampedNativeH <= 0)
                return (0, 0);

            double fitScale = Math.Min(
                viewportDip.Width / unclampedNativeW,
                viewportDip.Height / unclampedNativeH);

            // In shrink-to-fit mode, or under the native clamp, small images are not enlarged past
            // their native size; other modes may upscale to fill.
            if (useNativeClamp || viewMode == ViewMode.ShrinkToFit)
            {
                fitScale = Math.Min(fitScale, 1.0);
            }

            if (fitScale <= 0)
                return (0, 0);

            return (unclampedNativeW * fitScale, unclampedNativeH * fitScale);
        }

        private (double Left, double Top, double Width, double Height) GetCurrentImagePresentationRectDip()
        {
            if (_tiledPresentationRect is { } tiledRect)
                return tiledRect;

            return ComputeCurrentImagePresentationRectDip();
        }

        /// <summary>
        /// Returns the rectangle relative to ImageSurfaceHost. TranslatePoint throws when the two
        /// elements share no visual ancestor; that case falls through to a centered rectangle. For
        /// example, 1200x900 presented in a 1600x900 viewport gives left 200 and top 0.
        /// </summary>
        private (double Left, double Top, double Width, double Height) ComputeCurrentImagePresentationRectDip()
        {
            if (MainImage.ActualWidth > 0 && MainImage.ActualHeight > 0)
            {
                try
                {
                    Point topLeft = MainImage.TranslatePoint(new Point(0, 0), ImageSurfaceHost);
                    return (topLeft.X, topLeft.Y, MainImage.ActualWidth, MainImage.ActualHeight);
                }
                catch
                {
                }
            }

            var presentedSize = GetImagePresentationSizeDipForMode(_viewModel.ViewMode, _isActualSizeNativeClampActive);
            var viewportDip = GetCurrentViewportSizeDip();
            if (presentedSize.Width <= 0 || presentedSize.Height <= 0 || viewportDip.Width <= 0 || viewportDip.Height <= 0)
                return (0, 0, 0, 0);

            double left = (viewportDip.Width - presentedSize.Width) * 0.5;
            double top = (viewportDip.Height - presentedSize.Height) * 0.5;
            return (left, top, presentedSize.Width, presentedSize.Height);
        }

        /// <summary>
        /// When the presenter or tile service is not ready, the request goes to
        /// EnsureLargeImagePresenterAsync, which schedules an immediate refresh once the session is
        /// ready.
        /// </summary>
        private void ScheduleLargeImageTileRefresh(bool immediate)
        {
            if (!_viewModel.IsLargeImageMode)
                return;

            if (!ShouldRenderLargeImageTiles())
            {
                HideLargeImageTiles();
                return;
            }

            if (!_tiledPresenterReady || !_largeImageTileService.IsReady)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ = EnsureLargeImagePresenterAsync();
                }), DispatcherPriority.Background);
                return;
            }

            // The timer is stopped in both branches, so an immediate refresh is not followed by a
            // queued timed one; a non-immediate request waits on the timer.
            _tileRefreshTimer.Stop();
            if (immediate)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ = RefreshLargeImageTilesAsync();
                }), DispatcherPriority.Background);
                return;
            }

            _tileRefreshTimer.Start();
        }

        /// <summary>
        /// Large-image mode outside MTP and archive browsing, with an existing file on disk, is the
        /// only case that gets a tile session. Any other state removes the presenter.
        /// </summary>
        private async Task EnsureLargeImagePresenterAsync(bool forceSessionReset = false)
        {
            if (_viewModel == null)
                return;

            if (!_viewModel.IsLargeImageMode || _viewModel.IsMtpMode || _viewModel.IsArchiveMode)
            {
                CleanupLargeImagePresenter();
                return;
            }

            if (!ShouldRenderLargeImageTiles())
            {
                HideLargeImageTiles();
                return;
            }

            string sourcePath = _viewModel.CurrentFilePath ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                CleanupLargeImagePresenter();
                return;
            }

            var previewSource = _viewModel.ImageSource as BitmapSource;
            if (previewSource != null)
                previewSource = _displayColorProfileService.PresentBitmap(previewSource, _viewModel.CurrentColorPipelineDebugInfo);
            // Paths are compared case-insensitively, so the same file reached with different
            // casing keeps its session.
            bool sessionChanged = forceSessionReset ||
                                  !string.Equals(_largeTileSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase);

            // The same file with a ready session only updates the presentation and transform
            // before refreshing tiles immediately.
            if (!sessionChanged && _tiledPresenterReady && _largeImageTileService.IsReady)
            {
                var currentRect = GetCurrentImagePresentationRectDip();
                TiledPresenterHost.SetPresentation(
                    currentRect.Left,
                    currentRect.Top,
                    currentRect.Width,
                    currentRect.Height,
                    previewSource);
                TiledPresenterHost.SetViewportTransform(_currentZoomTransform, _currentTranslateX, _currentTranslateY);
                ScheduleLargeImageTileRefresh(true);
                return;
            }

            // Until tiles arrive, the presenter shows only the color-managed preview, with no
            // tiles and tiles hidden.
            var presentedRect = GetCurrentImagePresentationRectDip();
            TiledPresenterHost.SetPresentation(
                presentedRect.Left,
                presentedRect.Top,
                presentedRect.Width,
                presentedRect.Height,
                previewSource);
            TiledPresenterHost.SetViewportTransform(_currentZoomTransform, _currentTranslateX, _currentTranslateY);
            TiledPresenterHost.ApplyTiles(Array.Empty<LargeImageTileRenderInfo>(), true);
            TiledPresenterHost.SetTilesVisible(false);
            SetImagePresenterMode(false);

            if (sessionChanged)
            {
                _tileRefreshTimer.Stop();
                _panTileRefreshTimer.Stop();
                CancelTilePrefetch();
                _tiledPresenterReady = false;
                _viewModel.ClearTiledResolutionState();
                TiledPresenterHost.SetPresentation(
                    presentedRect.Left,
                    presentedRect.Top,
                    presentedRect.Width,
                    presentedRect.Height,
                    previewSource);
                TiledPresenterHost.SetViewportTransform(_currentZoomTransform, _currentTranslateX, _currentTranslateY);
                TiledPresenterHost.ApplyTiles(Array.Empty<LargeImageTileRenderInfo>(), true);
                TiledPresenterHost.SetTilesVisible(false);

                // Replacing the session token cancels any EnsureSessionAsync still running for the
                // previous file.
                _largeImageSessionCts?.Cancel();
                _largeImageSessionCts?.Dispose();
                _largeImageSessionCts = new CancellationTokenSource();
                var sessionToken = _largeImageSessionCts.Token;

                _tileRenderCts?.Cancel();
                _tileRenderCts?.Dispose();
                _tileRenderCts = null;
                _largeImageTileService.Reset();
                // The path is recorded before awaiting, so later calls for the same file see a
                // session in progress instead of starting another.
                _largeTileSourcePath = sourcePath;
                try
                {
                    await _largeImageTileService.EnsureSessionAsync(sourcePath, sessionToken);
                    // After the await the file or mode may have changed. This call then returns
                    // without marking the presenter ready, leaving that to the newer call.
                    if (sessionToken.IsCancellationRequested ||
                        !_viewModel.IsLargeImageMode ||
                        !string.Equals(_viewModel.CurrentFilePath, sourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    CleanupLargeImagePresenter();
                    return;
                }
            }

            // If the session is still opening from an earlier call, this call stops here, and that
            // earlier call marks the presenter ready.
            if (!_largeImageTileService.IsReady)
                return;

            _tiledPresenterReady = true;
            ScheduleLargeImageTileRefresh(true);
        }

        /// <summary>
        /// Tiles are applied only while the session path still matches the current file, so tiles
        /// from a previous file never appear.
        /// </summary>
        private async Task RefreshLargeImageTilesAsync()
        {
            if (_viewModel == null || !_viewModel.IsLargeImageMode || !_tiledPresenterReady || !_largeImageTileService.IsReady)
                return;

            if (!ShouldRenderLargeImageTiles())
            {
                HideLargeImageTiles();
                return;
            }

            string currentPath = _viewModel.CurrentFilePath;
            if (!string.Equals(_largeTileSourcePath, currentPath, StringComparison.OrdinalIgnoreCase))
                return;

            var imageRect = GetCurrentImagePresentationRectDip();
            if (imageRect.Width <= 0 || imageRect.Height <= 0)
                return;

            var previewBitmap = _viewModel.ImageSource as BitmapSource;
            if (previewBitmap != null)
                previewBitmap = _displayColorProfileService.PresentBitmap(previewBitmap, _viewModel.CurrentColorPipelineDebugInfo);
            TiledPresenterHost.SetPresentation(
                imageRect.Left,
                imageRect.Top,
                imageRect.Width,
                imageRect.Height,
                previewBitmap);
            TiledPresenterHost.SetViewportTransform(_currentZoomTransform, _currentTranslateX, _currentTranslateY);

            var viewportDip = GetCurrentViewportSizeDip();
            var dpi = VisualTreeHelper.GetDpi(this);
            var (sourcePixelWidth, sourcePixelHeight) = _viewModel.GetNativePixelSize();

            // A new render token cancels the previous in-flight render, and any prefetch is
            // cancelled before new tiles are planned.
            _tileRenderCts?.Cancel();
            _tileRenderCts?.Dispose();
            _tileRenderCts = new CancellationTokenSource();
            var renderToken = _tileRenderCts.Token;
            CancelTilePrefetch();

            try
            {
                var request = new LargeImageViewportRequest(
                    sourcePixelWidth,
                    sourcePixelHeight,
                    _viewModel.CurrentPageIndex,
                    viewportDip.Width,
                    viewportDip.Height,
                    imageRect.Left,
                    imageRect.Top,
                    imageRect.Width,
                    imageRect.Height,
                    _currentZoomTransform > 0 ? _currentZoomTransform : _viewModel.ZoomLevel,
                    _currentTranslateX,
                    _currentTranslateY,
                    dpi.DpiScaleX,
                    dpi.DpiScaleY);

                // Cached tiles are shown at once. Only an incomplete batch triggers a render with
                // the spinner visible.
                LargeImageTileBatch batch = _largeImageTileService.ResolveCached(request);
                if (batch.Tiles.Count > 0)
                    PresentTileBatch(batch, imageRect, previewBitmap);

                if (!batch.IsComplete)
                {
                    SetTileSpinner(true);
                    batch = await _largeImageTileService.RenderAsync(request, renderToken);
                    // The render may finish after a newer refresh, a mode change or a file change;
                    // its tiles are then dropped.
                    if (renderToken.IsCancellationRequested ||
                        !_viewModel.IsLargeImageMode ||
                        !string.Equals(_largeTileSourcePath, _viewModel.CurrentFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    PresentTileBatch(batch, imageRect, previewBitmap);
                }

                _viewModel.SetTiledResolutionState(batch.RequestedLevelPx);
                SetTileSpinner(false);

                // Prefetch starts only while no raster interaction is active.
                if (!_isRasterInteractionActive)
                    StartTilePrefetch(request);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any non-cancellation failure removes the tiled presenter.
                CleanupLargeImagePresenter();
            }
            finally
            {
                // The spinner is cleared on every exit, including cancellation and failure, unless
                // a newer refresh has replaced this one; that refresh clears it when it ends.
                if (_tileRenderCts == null || _tileRenderCts.Token == renderToken)
                    SetTileSpinner(false);
            }
        }
    }
}
