/*
 * Draws and tears down the viewer's visuals: color-managed tiles for large images and the test
 * that decides when tiling pays off, the close, go-home and switch flows, windowed styling, rotate
 * and flip animations, a spinner with a delayed progress bar, and toasts. The _isClosing flag ties
 * the close paths together: OnClosing cancels any close while it is false and sends it through
 * AnimatedClose, and every exit path sets it first. Tile work runs under cancellation token
 * sources that CleanupLargeImagePresenter cancels, disposes and nulls, together with the zoom and
 * pan fields. Two flags, one for the view model and one for tiles, decide together whether the
 * spinner shows.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Microsoft.Win32;
using Ember.Controls;
using Ember.Infrastructure;
using static Ember.Infrastructure.WindowConstants;
using Ember.Models;
using Ember.Services;
using Ember.Windows;

namespace Ember;

public partial class MainWindow : Window, IViewerWindow
{
    /// <summary>
    /// Color-manages the batch's tiles, places the presenter at imageRect with the batch's
    /// presented size and the current zoom and pan, then hands over the tiles. It switches to the
    /// tiled presenter only when at least one tile came back, so an empty batch leaves the current
    /// picture on screen.
    /// </summary>
    void PresentTileBatch(LargeImageTileBatch batch, (double X, double Y, double W, double H) imageRect, BitmapSource? previewBitmap)
    {
        var tileRenderInfos = _displayColorProfileService.PresentTiles(batch.Tiles, _viewModel.CurrentColorPipelineDebugInfo);
        TiledPresenterHost.SetPresentation(imageRect.X, imageRect.Y, batch.PresentedWidthDip, batch.PresentedHeightDip, previewBitmap);
        TiledPresenterHost.SetViewportTransform(_currentZoomTransform, _currentTranslateX, _currentTranslateY);
        TiledPresenterHost.ApplyTiles(tileRenderInfos, batch.IsComplete);
        if (tileRenderInfos.Count > 0)
        {
            // Stores the rectangle only while none is set, so later batches keep the first one.
            _tiledPresentationRect ??= imageRect;
            TiledPresenterHost.SetTilesVisible(true);
            TiledPresenterHost.SetInteractionQuality(_isRasterInteractionActive);
            SetImagePresenterMode(useTiledPresenter: true);
        }
    }

    void StartTilePrefetch(LargeImageViewportRequest request)
    {
        // Cancels any running prefetch first, so at most one prefetch is under way.
        CancelTilePrefetch();
        _tilePrefetchCts = new CancellationTokenSource();
        var token = _tilePrefetchCts.Token;
        // The pan deltas are copied now, so the prefetch direction stays fixed even if later pans
        // change the fields.
        var directionX = _lastPanDeltaX;
        var directionY = _lastPanDeltaY;
        // Fire and forget on the thread pool; the empty catch also swallows the cancellation
        // exception raised when a newer prefetch or a cleanup cancels this one.
        _ = Task.Run(async () =>
        {
            try
            {
                await _largeImageTileService.PrefetchAroundAsync(request, directionX, directionY, token);
            }
            catch { }
        });
    }

    void CancelTilePrefetch()
    {
        // Cancel, then dispose, then clear the field; with the null checks, a second call does
        // nothing.
        _tilePrefetchCts?.Cancel();
        _tilePrefetchCts?.Dispose();
        _tilePrefetchCts = null;
    }

    /// <summary>
    /// Full teardown of a tile session: stops both refresh timers, the prefetch and the tile
    /// spinner, cancels the session and render tokens, resets the tile service, returns zoom and
    /// pan to identity and goes back to the plain image presenter. Unlike HideLargeImageTiles, it
    /// also drops the source path and the service state.
    /// </summary>
    void CleanupLargeImagePresenter()
    {
        _tileRefreshTimer.Stop();
        _panTileRefreshTimer.Stop();
        CancelTilePrefetch();
        SetTileSpinner(false);

        _largeImageSessionCts?.Cancel();
        _largeImageSessionCts?.Dispose();
        _largeImageSessionCts = null;
        _tileRenderCts?.Cancel();
        _tileRenderCts?.Dispose();
        _tileRenderCts = null;
        _largeImageTileService.Reset();
        _largeTileSourcePath = null;
        _tiledPresenterReady = false;
        _currentZoomTransform = 1;
        _currentTranslateX = 0;
        _currentTranslateY = 0;
        TiledPresenterHost.Clear();
        _viewModel?.ClearTiledResolutionState();
        SetImagePresenterMode(useTiledPresenter: false);
    }

    void ResetImagePresentationForSwitch()
    {
        CleanupLargeImagePresenter();
        ApplyLoadingVisualState(true);
        // SetCurrentValue clears the image without replacing any binding on Source.
        MainImage.SetCurrentValue(Image.SourceProperty, null);
        SetImagePresenterMode(useTiledPresenter: false);
    }

    /// <summary>
    /// Stops tile rendering but keeps the session, the tile service and the source path, and falls
    /// back to the low-resolution preview, so tiling can start again without reopening the image.
    /// </summary>
    void HideLargeImageTiles()
    {
        _tileRefreshTimer.Stop();
        _panTileRefreshTimer.Stop();
        CancelTilePrefetch();
        SetTileSpinner(false);
        _tileRenderCts?.Cancel();
        _tileRenderCts?.Dispose();
        _tileRenderCts = null;
        _tiledPresenterReady = false;
        ShowLargeImagePreviewOnly();
        _viewModel?.ClearTiledResolutionState();
    }

    bool ShouldRenderLargeImageTiles()
    {
        // Tiling needs a view model in large-image mode that is not browsing an MTP device or an
        // archive.
        if (_viewModel == null
            || !_viewModel.IsLargeImageMode
            || _viewModel.IsMtpMode
            || _viewModel.IsArchiveMode)
        {
            return false;
        }

        var ext = Path.GetExtension(_viewModel.CurrentFilePath).ToLowerInvariant();
        var useProxySource = ImageLoadService.HasActiveProxyFor(_viewModel.CurrentFilePath);
        // A TIFF is tiled only when a proxy source is active for it.
        if (!useProxySource && (ext == ".tif" || ext == ".tiff"))
        {
            return false;
        }

        if (_viewModel.ImageSource is not BitmapSource bitmapSource)
        {
            return false;
        }

        // Uses the live zoom transform when it is positive, otherwise the view model's zoom,
        // raised to at least 1.
        var zoom = _currentZoomTransform > 0 ? _currentZoomTransform : Math.Max(_viewModel.ZoomLevel, 1.0);
        // At or below 1.15 zoom the on-screen picture is never tiled.
        if (zoom <= 1.15)
        {
            return false;
        }

        var presentationSize = GetCurrentImagePresentationSizeDip();
        if (presentationSize.Width <= 0 || presentationSize.Height <= 0)
        {
            return false;
        }

        var dpi = VisualTreeHelper.GetDpi(this);
        var longestSourceEdge = Math.Max(bitmapSource.PixelWidth, bitmapSource.PixelHeight);
        // Target edge in device pixels is the larger of width and height times the DPI scale,
        // times zoom and FineZoomFactor. The return needs both margins: a 6000 px source needs at
        // least 6720 (the 12% margin wins), a 1000 px source at least 1192 (the 192 px margin
        // wins); the two margins meet at 1600 px.
        var targetLongestEdge = (int)Math.Ceiling(Math.Max(
            presentationSize.Width * dpi.DpiScaleX,
            presentationSize.Height * dpi.DpiScaleY) * zoom * FineZoomFactor);

        // Require a meaningful oversampled target before paying WPF's full-resolution decode cost.
        return targetLongestEdge >= longestSourceEdge + 192
            && targetLongestEdge >= (int)Math.Ceiling(longestSourceEdge * 1.12);
    }

    void AnimatedClose()
    {
        // Guards against a second close while the fade is running.
        if (_isClosing) return;
        _isClosing = true;

        if (!UseAnyAnimations)
        {
            ExitApp();
            return;
        }

        var fadeOut = new DoubleAnimation(1, 0, CloseDuration) { EasingFunction = EaseIn };
        var imageFadeOut = new DoubleAnimation(1, 0, CloseDuration) { EasingFunction = EaseIn };
        // Only the image fade ends the app; the backdrop fade runs for the same duration beside
        // it.
        imageFadeOut.Completed += (_, _) => ExitApp();

        // Scale image down while fading (FullAnimations only)
        if (UseFullAnimations && _rootScale != null && WindowState != WindowState.Normal)
        {
            DisableMainImageShadowForScaleAnimation();
            PrimeRasterInteractionCacheForScaleAnimation(CloseDuration.TimeSpan + ScaleAnimationCachePadding);
            RenderOptions.SetBitmapScalingMode(MainImage, BitmapScalingMode.LowQuality);
            var scaleDown = new DoubleAnimation(1.0, 0.85, CloseDuration) { EasingFunction = EaseIn };
            _rootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleDown);
            _rootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleDown);
        }

        Backdrop.BeginAnimation(OpacityProperty, fadeOut);
        ZoomBorder.BeginAnimation(OpacityProperty, imageFadeOut);
    }

    void ExitApp()
    {
        // Window bounds are saved only in the Normal state, so maximized or full-screen sizes
        // never overwrite them.
        if (WindowState == WindowState.Normal)
            new SettingsService().SaveWindowBounds(Left, Top, Width, Height);
        CleanupLargeImagePresenter();
        // Save and dispose failures are swallowed so the window still hides, focus returns and the
        // app shuts down.
        try
        {
            _viewModel?.SaveAndCleanup();
            _viewModel?.Dispose();
        }
        catch { }

        // Hide window, restore focus, and shutdown
        Hide();
        var prev = App.PreviousForegroundWindow;
        // Gives focus back to the window recorded in App.PreviousForegroundWindow, when one was
        // recorded.
        if (prev != IntPtr.Zero)
            SetForegroundWindow(prev);

        Application.Current.Shutdown();
    }

    void GoHome()
    {
        if (_homeWindow != null)
        {
            // Sets _isClosing first so that a later close of this window passes OnClosing without
            // starting AnimatedClose.
            _isClosing = true;
            _homeWindow.ReturnFromViewer(this);
        }
        else
        {
            AnimatedClose();
        }
    }

    bool HandleViewerSwitchRequested(ViewerLaunchRequest request)
    {
        // False tells the caller there is no home window to switch through.
        if (_homeWindow == null)
            return false;

        _isClosing = true;
        _homeWindow.SwitchViewer(this, request);
        return true;
    }

    void DuplicateWindow()
    {
        if (_viewModel == null) return;
        // Clipboard and MTP images have no file on disk to hand to a new process.
        if (_viewModel.IsClipboardMode || _viewModel.IsMtpMode) return;
        var filePath = _viewModel.IsArchiveMode
            ? _viewModel.CurrentArchivePath
            : _viewModel.CurrentFilePath;

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

        var exePath = Environment.ProcessPath;
        if (exePath == null) return;

        var flags = "";
        // For example, a Normal window yields --windowed followed by the quoted path; otherwise
        // the quoted path alone is passed.
        if (WindowState == WindowState.Normal) flags += "--windowed ";

        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = $"{flags}\"{filePath}\"",
            UseShellExecute = false
        };

        Process.Start(startInfo);
    }

    void PositionOnPreviousMonitor()
    {
        // Switches to manual placement and marks the saved bounds as applied; it sets no
        // coordinates here.
        WindowStartupLocation = WindowStartupLocation.Manual;
        _savedBoundsApplied = true;
    }

    void ApplyWindowedStyling()
    {
        Backdrop.Opacity = 1;
        Backdrop.Background = CreateBackdropBrush(windowed: true);
        WindowChrome.CornerRadius = new System.Windows.CornerRadius(8);
        WindowChrome.BorderThickness = new System.Windows.Thickness(1.5);
        WindowChrome.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));
        TopGradient.Visibility = Visibility.Collapsed;
        AppIcon.Visibility = Visibility.Visible;
    }

    // --- IViewerWindow ---

    public bool HasLoadedImage => _viewModel?.ImageSource != null;

    public void CleanupAndClose()
    {
        // Set first, so the Close at the end goes straight to base.OnClosing without the animated
        // close.
        _isClosing = true;
        _cursorAutoHideController.Stop();
        RestoreCursorVisibility();
        _batchTimer.Stop();
        CleanupLargeImagePresenter();
        ReleaseViewerVisualResources();
        _viewModel?.ReleaseImageResources();
        try
        {
            _viewModel?.SaveAndCleanup();
            _viewModel?.Dispose();
        }
        catch { }
        // Runs after the image and visual resources are released, so the cleanup can reclaim them.
        TriggerMemoryCleanup();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Any close not started through the flag is cancelled and sent through AnimatedClose,
        // which sets the flag and ends in Shutdown.
        if (!_isClosing)
        {
            e.Cancel = true;
            AnimatedClose();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    void AnimateExifPanel(bool show)
    {
        _exifPanelShown = show;
        _exifPanelController.SetVisible(show, UseAnyAnimations);

        if (!show)
        {
            // Queued at Input priority so focus returns to the window after the panel starts
            // hiding, giving keys back to the viewer.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => Focus()));
        }
    }

    void MapHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        if (e.Uri != null)
            ViewerFileShellService.TryOpenUri(e.Uri.AbsoluteUri);
        // Marked handled even when Uri is null, so the default navigation never runs.
        e.Handled = true;
    }

    void PlayRotationAnimation(int angle)
    {
        if (_rootRotate == null) return;

        // Removes any running angle animation; while one holds the property, a local Angle value
        // would not show.
        _rootRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);

        // Reduced motion: snap straight to identity.
        if (!UseAnyAnimations)
        {
            _rootRotate.Angle = 0;
            return;
        }

        // The picture starts at the opposite angle and eases back to 0, so for 90 it turns from
        // -90 to 0.
        _rootRotate.Angle = -angle;

        var spin = new DoubleAnimation(-angle, 0, RotateDuration) { EasingFunction = EaseOut };
        _rootRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spin);
    }

    void PlayHorizontalFlipAnimation()
    {
        if (_rootScale == null) return;

        _rootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        _rootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);

        // Reduced motion: skip the squash animation, leave both scale axes at
        // identity.
        if (!UseAnyAnimations)
        {
            _rootScale.ScaleX = 1;
            _rootScale.ScaleY = 1;
            return;
        }

        // Low-quality scaling during the flip; the Completed handler restores high quality. The
        // reduced-motion path sets neither.
        RenderOptions.SetBitmapScalingMode(MainImage, BitmapScalingMode.LowQuality);
        _rootScale.ScaleY = 1;
        _rootScale.ScaleX = -1;

        // ScaleX goes from -1 (mirrored) through 0 to 1, which looks like a squash and turn.
        var spin = new DoubleAnimation(-1, 1, FlipDuration) { EasingFunction = EaseOut };
        spin.Completed += (_, _) => RenderOptions.SetBitmapScalingMode(MainImage, BitmapScalingMode.HighQuality);
        _rootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, spin);
    }

    void ApplyLoadingVisualState(bool isLoading)
    {
        // Does nothing when the state is unchanged, so repeated calls don't reset brushes or the
        // window styling.
        if (_loadingVisualStateActive == isLoading)
            return;

        _loadingVisualStateActive = isLoading;
        if (isLoading)
        {
            Backdrop.BeginAnimation(OpacityProperty, null);
            Backdrop.Opacity = 1;
            // Loading uses an opaque dark backdrop, slightly lighter (24) in a Normal window than
            // elsewhere (8).
            Backdrop.Background = WindowState == WindowState.Normal
                ? new SolidColorBrush(Color.FromRgb(24, 24, 24))
                : new SolidColorBrush(Color.FromRgb(8, 8, 8));
            ImageSurfaceHost.Background = new SolidColorBrush(Color.FromRgb(8, 8, 8));
            return;
        }

        ImageSurfaceHost.Background = Brushes.Transparent;
        if (WindowState == WindowState.Normal)
        {
            // Leaving the loading state restores the windowed chrome or the full-screen backdrop,
            // matching the current window state.
            ApplyWindowedStyling();
            ApplyWindowActiveState(IsActive);
        }
        else
        {
            Backdrop.BeginAnimation(OpacityProperty, null);
            Backdrop.Opacity = 1;
            Backdrop.Background = CreateBackdropBrush(windowed: false);
            TopGradient.Visibility = Visibility.Collapsed;
        }
    }

    void OnViewModelSpinnerRequested(bool show)
    {
        _viewModelSpinnerVisible = show;
        UpdateSpinnerVisibility();
    }

    /// <summary>
    /// Showing does not set _tileSpinnerVisible here; it only starts _tileSpinnerDelayTimer, and a
    /// request while that timer runs or the spinner is up is ignored. Hiding always stops the timer
    /// and changes visibility only if the tile spinner was shown.
    /// </summary>
    void SetTileSpinner(bool show)
    {
        if (show)
        {
            if (_tileSpinnerVisible || _tileSpinnerDelayTimer.IsEnabled)
                return;

            _tileSpinnerDelayTimer.Start();
            return;
        }

        _tileSpinnerDelayTimer.Stop();
        if (!_tileSpinnerVisible)
            return;

        _tileSpinnerVisible = false;
        UpdateSpinnerVisibility();
    }

    void UpdateSpinnerVisibility()
    {
        // One spinner serves two sources; it stays up while either the view model or tile
        // rendering asks for it.
        SetSpinnerVisibility(_viewModelSpinnerVisible || _tileSpinnerVisible);
    }

    void SetSpinnerVisibility(bool show)
    {
        // Repeated calls with the same value leave the animations and timers alone.
        if (_spinnerVisible == show) return;
        _spinnerVisible = show;

        if (show)
        {
            SpinnerBorder.Visibility = Visibility.Visible;
            _pendingProgress = 0;

            // The storyboard is built once, on first show: one full turn every 800 ms, forever.
            _spinnerStoryboard ??= new Storyboard();
            if (_spinnerStoryboard.Children.Count == 0)
            {
                var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(800)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                _spinnerStoryboard.Children.Add(animation);
                Storyboard.SetTarget(animation, SpinnerPath);
                Storyboard.SetTargetProperty(animation, new PropertyPath("RenderTransform.Angle"));
            }
            _spinnerStoryboard.Begin();

            _progressBarVisible = false;
            // The old delay timer is stopped before being replaced, so the previous timer is not
            // left running.
            _progressDelayTimer?.Stop();
            _progressDelayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            // The bar appears only after the spinner has been up for one second, so short loads
            // show just the spinner.
            _progressDelayTimer.Tick += (_, _) =>
            {
                _progressDelayTimer.Stop();
                _progressBarVisible = true;
                if (UseAnyAnimations)
                {
                    ProgressTrack.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(150))) { EasingFunction = EaseOut });
                }
                else
                {
                    ProgressTrack.Opacity = 1;
                }

                // Without a reported percentage, the fill creeps to 32 of its 64 DIP width over
                // one second as a sign of activity; with one, it jumps to the stored value.
                if (!_hasDeterminateProgress)
                {
                    _creepAnimationActive = true;
                    var creep = new DoubleAnimation(0, 32, new Duration(TimeSpan.FromMilliseconds(1000)));
                    ProgressFill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, creep);
                }

                if (_hasDeterminateProgress)
                    UpdateLoadProgress(_pendingProgress);
            };
            _progressDelayTimer.Start();
        }
        else
        {
            SpinnerBorder.Visibility = Visibility.Collapsed;
            _spinnerStoryboard?.Stop();
            // Hiding the spinner also ends the loading visual state and resets the bar to empty
            // and invisible.
            ApplyLoadingVisualState(isLoading: false);
            _hasDeterminateProgress = false;
            _creepAnimationActive = false;
            _progressBarVisible = false;
            _progressDelayTimer?.Stop();
            ProgressTrack.BeginAnimation(OpacityProperty, null);
            ProgressTrack.Opacity = 0;
            ProgressFill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null);
            ProgressFill.Width = 0;
        }
    }

    void UpdateLoadProgress(double progress)
    {
        // Stored even while the bar is hidden, so the delay timer can show the latest value when
        // it fires.
        _pendingProgress = progress;
        _hasDeterminateProgress = true;
        if (!_progressBarVisible)
            return;

        var currentWidth = ProgressFill.ActualWidth;
        var targetWidth = 64 * Math.Clamp(progress, 0, 1);

        // The first real value stops the creep and snaps straight to the target width.
        if (_creepAnimationActive)
        {
            _creepAnimationActive = false;
            ProgressFill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null);
            ProgressFill.Width = targetWidth;
            return;
        }

        // The fill never shrinks, so a lower value than already shown is ignored.
        if (targetWidth <= currentWidth)
            return;

        // 25 ms per DIP, capped at 800 ms: from 16 to 48 (progress 0.75) is 32 DIP, which is
        // exactly 800 ms; from 16 to 32 takes 400 ms.
        var durationMs = Math.Min((targetWidth - currentWidth) * 25, 800.0);
        var animation = new DoubleAnimation(
            currentWidth, targetWidth,
            new Duration(TimeSpan.FromMilliseconds(durationMs)));
        ProgressFill.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, animation);
    }

    void ShowErrorToast(string? message)
    {
        // A null message hides the toast and drops any action link.
        if (message == null)
        {
            _errorToastActionUrl = null;
            ErrorToastActionButton.Visibility = Visibility.Collapsed;
            ErrorToastActionButton.Content = null;
            ErrorToastBorder.IsHitTestVisible = false;
            ErrorToastBorder.Visibility = Visibility.Collapsed;
            return;
        }
        _errorToastActionUrl = null;
        ErrorToastText.Text = message;
        ErrorToastActionButton.Visibility = Visibility.Collapsed;
        ErrorToastActionButton.Content = null;
        // A plain error toast takes no clicks, so input reaches what lies beneath it.
        ErrorToastBorder.IsHitTestVisible = false;
        ErrorToastBorder.Visibility = Visibility.Visible;
    }

    void ShowErrorToastAction(string message, string actionLabel, string actionUrl)
    {
        _errorToastActionUrl = actionUrl;
        ErrorToastText.Text = message;
        ErrorToastActionButton.Content = actionLabel;
        ErrorToastActionButton.Visibility = Visibility.Visible;
        // With an action, the toast takes clicks so the button can be pressed.
        ErrorToastBorder.IsHitTestVisible = true;
        ErrorToastBorder.Visibility = Visibility.Visible;
    }

    void ErrorToastActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_errorToastActionUrl))
            return;

        // A link that fails to open is reported through the short toast.
        if (!ViewerFileShellService.TryOpenUri(_errorToastActionUrl))
            ShowToast("Failed to open link");
    }

    void ShowToast(string message)
    {
        ToastIcon.Visibility = Visibility.Collapsed;
        ToastText.Text = message;
        // Stops any running fade and the hide timer, so a new message starts a fresh cycle.
        ToastBorder.BeginAnimation(OpacityProperty, null);
        _toastHideTimer?.Stop();

        // Reduced motion: appear, hold, then fall straight to invisible.
        if (!UseAnyAnimations)
        {
            ToastBorder.Opacity = 1;
            _toastHideTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1400)
            };
            _toastHideTimer.Tick += (_, _) =>
            {
                _toastHideTimer!.Stop();
                ToastBorder.Opacity = 0;
            };
            _toastHideTimer.Start();
            return;
        }

        // Fade in 120 ms, hold 1200 ms, fade out 300 ms, chained through Completed, about 1.6 s in
        // all; each call makes new animations, so handlers don't pile up.
        var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(120)))
            { EasingFunction = EaseOut };
        var hold = new DoubleAnimation(1, 1, new Duration(TimeSpan.FromMilliseconds(1200)));
        var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(300)))
            { EasingFunction = EaseIn };
        fadeIn.Completed += (_, _) =>
        {
            hold.Completed += (_, _) => ToastBorder.BeginAnimation(OpacityProperty, fadeOut);
            ToastBorder.BeginAnimation(OpacityProperty, hold);
        };
        ToastBorder.BeginAnimation(OpacityProperty, fadeIn);
    }

    void ShowResumeToast(int savedIndex, string targetFilePath)
    {
        _resumeTargetIndex = savedIndex;
        _resumeTargetFilePath = targetFilePath;
        // The saved index is zero-based and shown one-based: index 0 reads as image 1.
        ResumeToastText.Text = $"Continue from image {savedIndex + 1}?";
        ResumeToastBorder.BeginAnimation(OpacityProperty, null);
        ResumeToastBorder.Opacity = 0;
        ResumeToastBorder.Visibility = Visibility.Visible;
        ResumeToastBorder.IsHitTestVisible = true;
        _resumeToastHideTimer?.Stop();

        // Reduced motion: appear by setting opacity directly, then auto-hide
        // without animation.
        if (!UseAnyAnimations)
        {
            ResumeToastBorder.Opacity = 1;
            _resumeToastHideTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _resumeToastHideTimer.Tick += (_, _) =>
            {
                _resumeToastHideTimer.Stop();
                CompleteHideResumeToast();
            };
            _resumeToastHideTimer.Start();
            return;
        }

        var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(200)))
            { EasingFunction = EaseOut };
        ResumeToastBorder.BeginAnimation(OpacityProperty, fadeIn);

        // The toast hides itself after 8 seconds if left alone.
        _resumeToastHideTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        _resumeToastHideTimer.Tick += (_, _) =>
        {
            _resumeToastHideTimer.Stop();
            HideResumeToast();
        };
        _resumeToastHideTimer.Start();
    }

    void HideResumeToast()
    {
        _resumeToastHideTimer?.Stop();

        // Reduced motion: skip the fade animation and collapse instantly.
        if (!UseAnyAnimations)
        {
            CompleteHideResumeToast();
            return;
        }

        // Hit testing is turned off as the fade starts, so a fading toast takes no clicks.
        ResumeToastBorder.IsHitTestVisible = false;
        var fadeOut = new DoubleAnimation(ResumeToastBorder.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(200)))
            { EasingFunction = EaseIn };
        fadeOut.Completed += (_, _) => CompleteHideResumeToast();
        ResumeToastBorder.BeginAnimation(OpacityProperty, fadeOut);
    }

    void CompleteHideResumeToast()
    {
        ResumeToastBorder.BeginAnimation(OpacityProperty, null);
        ResumeToastBorder.Opacity = 0;
        ResumeToastBorder.Visibility = Visibility.Collapsed;
        ResumeToastBorder.IsHitTestVisible = false;
        // Only the path is cleared; _resumeTargetIndex keeps its last value.
        _resumeTargetFilePath = null;
    }

    void ResumeButton_Click(object sender, RoutedEventArgs e)
    {
        // Index and path are read before hiding, because hiding can clear the path at once when
        // animations are off.
        var idx = _resumeTargetIndex;
        var targetFilePath = _resumeTargetFilePath;
        HideResumeToast();
        _viewModel.ResumeToSavedPosition(idx, targetFilePath);
    }

    void ResumeCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Dismisses without resuming; the saved position stays unchanged.
        HideResumeToast();
    }
}
