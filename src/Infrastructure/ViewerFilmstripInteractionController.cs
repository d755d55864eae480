/*
 * Turns mouse input into filmstrip scrolling and item activation. A left-button press records the
 * start point, the scroll offset and the item under the pointer. Moving past the drag threshold
 * captures the mouse and pans the strip. Releasing the button either ends the drag or activates
 * the item, if the release lands on the item that was pressed. Wheel notches set a target offset
 * that a dispatcher timer steps toward. Presses, drags and centering cancel wheel and animated
 * scrolls through StopMotion, and chrome auto-hide is paused for the length of a drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ember.ViewModels;

namespace Ember.Infrastructure;

public sealed class ViewerFilmstripInteractionController : IDisposable
{
    private readonly ScrollViewer _scrollViewer;
    private readonly FrameworkElement _centerHost;
    private readonly Func<bool> _canInteract;
    private readonly Action _updateVisibleRange;
    private readonly Action<int> _activateItem;
    private readonly Action _pauseChromeAutoHide;
    private readonly Action _resumeChromeAutoHide;
    private readonly Action _cancelScrollAnimation;
    private readonly Action<double>? _animateToOffset;
    /// <summary>
    /// A 16 ms interval gives about 62 wheel steps per second.
    /// </summary>
    private readonly DispatcherTimer _wheelTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };

    /// <summary>
    /// The button is down, but the pointer has not yet crossed the drag threshold.
    /// </summary>
    private bool _mouseDragPending;
    private bool _mouseDragging;
    /// <summary>
    /// Item under the press, or -1. It becomes an activation only if the release lands on the same
    /// item without a drag.
    /// </summary>
    private int _pendingClickIndex = -1;
    private Point _mouseDragStartPoint;
    private double _mouseDragStartOffset;
    /// <summary>
    /// NaN means no wheel scroll is in progress.
    /// </summary>
    private double _wheelTargetOffset = double.NaN;

    public ViewerFilmstripInteractionController(
        ScrollViewer scrollViewer,
        FrameworkElement centerHost,
        Func<bool> canInteract,
        Action updateVisibleRange,
        Action<int> activateItem,
        Action pauseChromeAutoHide,
        Action resumeChromeAutoHide,
        Action cancelScrollAnimation,
        Action<double>? animateToOffset = null)
    {
        _scrollViewer = scrollViewer ?? throw new ArgumentNullException(nameof(scrollViewer));
        _centerHost = centerHost ?? throw new ArgumentNullException(nameof(centerHost));
        _canInteract = canInteract ?? throw new ArgumentNullException(nameof(canInteract));
        _updateVisibleRange = updateVisibleRange ?? throw new ArgumentNullException(nameof(updateVisibleRange));
        _activateItem = activateItem ?? throw new ArgumentNullException(nameof(activateItem));
        _pauseChromeAutoHide = pauseChromeAutoHide ?? throw new ArgumentNullException(nameof(pauseChromeAutoHide));
        _resumeChromeAutoHide = resumeChromeAutoHide ?? throw new ArgumentNullException(nameof(resumeChromeAutoHide));
        _cancelScrollAnimation = cancelScrollAnimation ?? throw new ArgumentNullException(nameof(cancelScrollAnimation));
        _animateToOffset = animateToOffset;
        _wheelTimer.Tick += OnWheelTimerTick;
    }

    public void Dispose()
    {
        _wheelTimer.Stop();
        _wheelTimer.Tick -= OnWheelTimerTick;
    }

    /// <summary>
    /// Clears the wheel target once the scroll has arrived, which also stops the wheel timer on its
    /// next tick.
    /// </summary>
    public void HandleScrollChanged()
    {
        _updateVisibleRange();

        if (!double.IsNaN(_wheelTargetOffset) &&
            ViewerFilmstripLayoutHelper.IsScrollTargetReached(_scrollViewer.HorizontalOffset, _wheelTargetOffset))
        {
            _wheelTargetOffset = double.NaN;
        }
    }

    /// <summary>
    /// Does nothing while interaction is disabled, before layout gives a viewport width, or when
    /// already at the target. Otherwise it cancels current motion and scrolls, animating only if
    /// asked and an animation callback was supplied.
    /// </summary>
    public void CenterOnIndex(int index, bool animate)
    {
        if (!_canInteract() || _scrollViewer.ViewportWidth <= 0)
        {
            return;
        }

        var targetOffset = ViewerFilmstripLayoutHelper.GetCenterTargetOffset(index, _scrollViewer.ViewportWidth, _centerHost.ActualWidth);
        if (ViewerFilmstripLayoutHelper.IsScrollTargetReached(_scrollViewer.HorizontalOffset, targetOffset))
        {
            return;
        }

        StopMotion();

        if (animate && _animateToOffset is not null)
        {
            _animateToOffset(targetOffset);
            return;
        }

        _scrollViewer.ScrollToHorizontalOffset(targetOffset);
    }

    public void StopMotion()
    {
        _wheelTimer.Stop();
        _wheelTargetOffset = double.NaN;
        _cancelScrollAnimation();
    }

    public void HandlePreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!_canInteract() || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        _mouseDragPending = true;
        _mouseDragging = false;
        // Walks up from the element under the pointer to find the item. A press on empty space
        // gives -1 but can still start a drag.
        _pendingClickIndex = TryGetItemIndexFromSource(e.OriginalSource as DependencyObject, out var index) ? index : -1;
        _mouseDragStartPoint = e.GetPosition(_scrollViewer);
        _mouseDragStartOffset = _scrollViewer.HorizontalOffset;
        StopMotion();

        // Only presses on an item are marked handled; presses on empty space stay unhandled for
        // other handlers.
        if (_pendingClickIndex >= 0)
        {
            e.Handled = true;
        }
    }

    public void HandlePreviewMouseMove(MouseEventArgs e)
    {
        if (!_mouseDragPending)
        {
            return;
        }

        // The button is no longer pressed, so the pending drag is dropped; capture is released
        // only if a drag had started.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ResetMouseDragState(_mouseDragging);
            return;
        }

        var position = e.GetPosition(_scrollViewer);
        var deltaX = position.X - _mouseDragStartPoint.X;

        if (!_mouseDragging)
        {
            // Jitter below the threshold leaves the gesture a click.
            if (Math.Abs(deltaX) < ViewerFilmstripLayoutHelper.DragStartThresholdDip)
            {
                return;
            }

            // If capture fails, the drag stays pending and is tried again on the next move.
            if (!Mouse.Capture(_scrollViewer, CaptureMode.SubTree))
            {
                return;
            }

            _mouseDragging = true;
            _pauseChromeAutoHide();
        }

        // The content follows the pointer. Moving right 30 DIPs from a start offset of 200 scrolls
        // to 170, clamped by ScrollToOffset.
        ScrollToOffset(_mouseDragStartOffset - deltaX);
        e.Handled = true;
    }

    public void HandlePreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var pendingIndex = _pendingClickIndex;
        var wasDragging = _mouseDragging;
        // clearPendingClick is false so the press target survives the reset; pendingIndex was
        // already saved for the comparison below.
        ResetMouseDragState(releaseCapture: true, clearPendingClick: false);

        // Releasing after a drag never activates an item, and the event is swallowed.
        if (wasDragging)
        {
            _pendingClickIndex = -1;
            e.Handled = true;
            return;
        }

        // Pressing item 3 and releasing on item 4 activates nothing; both ends must resolve to the
        // same index.
        if (pendingIndex >= 0 && TryGetItemIndexFromSource(e.OriginalSource as DependencyObject, out var index) && index == pendingIndex)
        {
            _activateItem(index);
            e.Handled = true;
        }

        _pendingClickIndex = -1;
    }

    /// <summary>
    /// If this runs re-entrantly while ResetMouseDragState is releasing capture, the flags are
    /// already cleared, so the resume callback does not run twice.
    /// </summary>
    public void HandleLostMouseCapture()
    {
        ResetMouseDragState(releaseCapture: false);
    }

    /// <summary>
    /// Cancels any running animation, then computes a new target from the wheel delta, the current
    /// offset and any pending target (NaN when idle), bounded by the maximum offset.
    /// </summary>
    public void HandlePreviewMouseWheel(MouseWheelEventArgs e)
    {
        if (!_canInteract())
        {
            return;
        }

        _cancelScrollAnimation();
        var maxOffset = ViewerFilmstripLayoutHelper.GetMaxScrollOffset(_centerHost.ActualWidth, _scrollViewer.ViewportWidth);
        _wheelTargetOffset = ViewerFilmstripLayoutHelper.GetWheelTargetOffset(e.Delta, _scrollViewer.HorizontalOffset, _wheelTargetOffset, maxOffset);
        _wheelTimer.Start();
        e.Handled = true;
    }

    /// <summary>
    /// Each tick moves part of the way with StepTowardWheelTarget. Once the target counts as
    /// reached, it snaps exactly to it and stops the timer.
    /// </summary>
    private void OnWheelTimerTick(object? sender, EventArgs e)
    {
        if (!_canInteract() || double.IsNaN(_wheelTargetOffset))
        {
            _wheelTimer.Stop();
            return;
        }

        var current = _scrollViewer.HorizontalOffset;
        var target = _wheelTargetOffset;
        if (ViewerFilmstripLayoutHelper.IsScrollTargetReached(current, target))
        {
            _scrollViewer.ScrollToHorizontalOffset(target);
            _wheelTargetOffset = double.NaN;
            _wheelTimer.Stop();
            _updateVisibleRange();
            return;
        }

        var next = ViewerFilmstripLayoutHelper.StepTowardWheelTarget(current, target);
        _scrollViewer.ScrollToHorizontalOffset(next);
        _updateVisibleRange();
    }

    /// <summary>
    /// Used while dragging. Clamping to the range 0 to max stops the strip at either edge instead
    /// of overscrolling.
    /// </summary>
    private void ScrollToOffset(double targetOffset)
    {
        StopMotion();
        var maxOffset = ViewerFilmstripLayoutHelper.GetMaxScrollOffset(_centerHost.ActualWidth, _scrollViewer.ViewportWidth);
        _scrollViewer.ScrollToHorizontalOffset(Math.Clamp(targetOffset, 0, maxOffset));
        _updateVisibleRange();
    }

    /// <summary>
    /// Follows visual parents up to the first element whose DataContext is a
    /// FilmstripItemViewModel, and returns false at the root of the tree.
    /// </summary>
    private static bool TryGetItemIndexFromSource(DependencyObject? source, out int index)
    {
        while (source is not null)
        {
            if (source is FrameworkElement { DataContext: FilmstripItemViewModel item })
            {
                index = item.Index;
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        index = -1;
        return false;
    }

    /// <summary>
    /// Resumes chrome auto-hide only if a drag had really started, which matches the single pause
    /// in HandlePreviewMouseMove.
    /// </summary>
    private void ResetMouseDragState(bool releaseCapture, bool clearPendingClick = true)
    {
        var wasDragging = _mouseDragging;
        _mouseDragPending = false;
        _mouseDragging = false;

        if (releaseCapture && _scrollViewer.IsMouseCaptured)
        {
            Mouse.Capture(null);
        }

        if (clearPendingClick)
        {
            _pendingClickIndex = -1;
        }

        if (wasDragging)
        {
            _resumeChromeAutoHide();
        }
    }
}
