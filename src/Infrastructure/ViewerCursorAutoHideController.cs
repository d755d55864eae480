/*
 * Hides the mouse cursor after an idle delay and shows it again on movement. A dispatcher timer,
 * restarted by pointer moves, sets Mouse.OverrideCursor to None when it ticks. While the cursor is
 * hidden, a thread-pool timer polls the screen cursor position and queues a restore onto the
 * captured dispatcher when the position changes. State shared between these threads is guarded by
 * _stateLock. Suspend and Resume nest through a counter.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ember.Infrastructure;

public sealed class ViewerCursorAutoHideController : IDisposable
{
    /// <summary>
    /// Polling period of the watchdog; it is armed only while the cursor is hidden.
    /// </summary>
    private static readonly TimeSpan MovementWatchdogInterval = TimeSpan.FromMilliseconds(75);
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    private readonly Timer _movementWatchdog;
    private readonly Func<bool> _canHideCursor;
    private readonly Func<bool> _canRestartTimer;
    private readonly Action<Point> _pointerMoved;
    /// <summary>
    /// Guards the fields that both the UI thread and the watchdog's thread-pool callback read or
    /// write.
    /// </summary>
    private readonly object _stateLock = new();
    private Point _lastCursorPos;
    private Point _lastScreenCursorPos;
    private bool _hasLastCursorPos;
    private bool _hasLastScreenCursorPos;
    private bool _isCursorHidden;
    private bool _isDisposed;
    private int _suspendCount;
    /// <summary>
    /// Holds 0 or 1 and is changed with Interlocked, so only one dispatcher restore is pending at a
    /// time.
    /// </summary>
    private int _restoreQueued;

    public ViewerCursorAutoHideController(TimeSpan idleDelay, Func<bool> canHideCursor, Func<bool> canRestartTimer, Action<Point> pointerMoved)
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _canHideCursor = canHideCursor ?? throw new ArgumentNullException(nameof(canHideCursor));
        _canRestartTimer = canRestartTimer ?? throw new ArgumentNullException(nameof(canRestartTimer));
        _pointerMoved = pointerMoved ?? throw new ArgumentNullException(nameof(pointerMoved));
        _timer = new DispatcherTimer { Interval = idleDelay };
        _timer.Tick += OnTimerTick;
        // Created disarmed, with an infinite due time and period; OnTimerTick arms it and
        // RestoreCursorVisibilityCore disarms it.
        _movementWatchdog = new Timer(OnMovementWatchdogTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public bool IsSuspended => _suspendCount > 0;

    public void StartIfNeeded()
    {
        lock (_stateLock)
        {
            if (_isDisposed)
            {
                return;
            }
        }

        if (IsSuspended || !_canRestartTimer())
        {
            return;
        }

        _timer.Stop();
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Each call should be balanced by Resume. The cursor is shown at once, and StartIfNeeded and
    /// HandlePointerMove leave the timer stopped until the count returns to zero.
    /// </summary>
    public void Suspend()
    {
        _suspendCount++;
        _timer.Stop();
        RestoreCursorVisibility();
    }

    public void Resume()
    {
        // Surplus Resume calls are ignored, so the count never goes negative.
        if (_suspendCount > 0)
        {
            _suspendCount--;
        }

        if (_suspendCount == 0 && _canRestartTimer())
        {
            _timer.Stop();
            _timer.Start();
        }
    }

    /// <summary>
    /// A move counts only if the element-relative position or, when it can be read, the screen
    /// position differs from the last one stored. If the screen position is unavailable, the
    /// element-relative comparison decides on its own.
    /// </summary>
    public void HandlePointerMove(Point position)
    {
        var positionUnchanged = false;
        var screenPositionKnown = CursorVisibilityHelper.TryGetCursorScreenPosition(out var screenPosition);
        lock (_stateLock)
        {
            var sourcePositionUnchanged = _hasLastCursorPos && position == _lastCursorPos;
            var screenPositionUnchanged = screenPositionKnown
                ? _hasLastScreenCursorPos && screenPosition == _lastScreenCursorPos
                : sourcePositionUnchanged;
            positionUnchanged = sourcePositionUnchanged && screenPositionUnchanged;

            if (!positionUnchanged)
            {
                _hasLastCursorPos = true;
                _lastCursorPos = position;
                if (screenPositionKnown)
                {
                    _lastScreenCursorPos = screenPosition;
                    _hasLastScreenCursorPos = true;
                }
            }
        }

        if (positionUnchanged)
        {
            return;
        }

        // A real move shows the cursor and restarts the countdown if allowed, otherwise keeps it
        // stopped, then reports the position to the callback.
        RestoreCursorVisibility();
        if (!IsSuspended && _canRestartTimer())
        {
            _timer.Stop();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }

        _pointerMoved(position);
    }

    /// <summary>
    /// On the UI thread the restore runs directly. From any other thread the native arrow is forced
    /// right away and the WPF-side restore is queued.
    /// </summary>
    public void RestoreCursorVisibility()
    {
        if (_dispatcher.CheckAccess())
        {
            RestoreCursorVisibilityCore(forceNativeArrow: false);
            return;
        }

        QueueRestoreCursorVisibility(forceNativeArrow: true);
    }

    /// <summary>
    /// Only the first call takes effect. The flag is set under the lock, so the watchdog and any
    /// new restore requests see it and return.
    /// </summary>
    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        _timer.Stop();
        RestoreCursorVisibilityCore(forceNativeArrow: false);
        _movementWatchdog.Dispose();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // canHideCursor can veto the hide. The cursor then stays shown until something restarts
        // the timer.
        _timer.Stop();
        if (!_canHideCursor())
        {
            return;
        }

        lock (_stateLock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isCursorHidden = true;
            // Baseline for the watchdog. If the screen position is unknown here, the first
            // position the watchdog can read counts as movement.
            if (CursorVisibilityHelper.TryGetCursorScreenPosition(out var screenPosition))
            {
                _lastScreenCursorPos = screenPosition;
                _hasLastScreenCursorPos = true;
            }
            else
            {
                _hasLastScreenCursorPos = false;
            }
        }

        Mouse.OverrideCursor = Cursors.None;

        // Dispose may have run after the lock was released, so a disposed watchdog is tolerated
        // here.
        try
        {
            _movementWatchdog.Change(MovementWatchdogInterval, MovementWatchdogInterval);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread and reaches the UI only through QueueRestoreCursorVisibility.
    /// </summary>
    private void OnMovementWatchdogTick(object? state)
    {
        bool screenPositionChanged;
        lock (_stateLock)
        {
            if (_isDisposed || !_isCursorHidden || _suspendCount > 0)
            {
                return;
            }

            if (!CursorVisibilityHelper.TryGetCursorScreenPosition(out var screenPosition))
            {
                return;
            }

            // Storing the new position means each poll compares against the previous poll.
            screenPositionChanged = !_hasLastScreenCursorPos || screenPosition != _lastScreenCursorPos;
            _lastScreenCursorPos = screenPosition;
            _hasLastScreenCursorPos = true;
        }

        if (!screenPositionChanged)
        {
            return;
        }

        QueueRestoreCursorVisibility(forceNativeArrow: true);
    }

    /// <summary>
    /// When forceNativeArrow is set, TryForceArrowCursor runs on the calling thread before anything
    /// is queued.
    /// </summary>
    private void QueueRestoreCursorVisibility(bool forceNativeArrow)
    {
        if (forceNativeArrow)
        {
            CursorVisibilityHelper.TryForceArrowCursor();
        }

        lock (_stateLock)
        {
            if (_isDisposed)
            {
                return;
            }
        }

        // Only the first caller queues a restore. Later callers return until the queued action
        // clears the flag, so a burst of watchdog ticks produces one restore.
        if (Interlocked.Exchange(ref _restoreQueued, 1) != 0)
        {
            return;
        }

        try
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // The flag is cleared before restoring, so a request arriving during the restore
                // can queue again.
                Interlocked.Exchange(ref _restoreQueued, 0);
                RestoreCursorVisibilityCore(forceNativeArrow: false);
            }));
        }
        catch
        {
            // If BeginInvoke throws, the flag is reset so later restore requests are not blocked
            // forever.
            Interlocked.Exchange(ref _restoreQueued, 0);
        }
    }

    /// <summary>
    /// Disarms the watchdog and forgets the screen baseline under the lock, then clears the
    /// override cursor and has WPF re-evaluate the cursor.
    /// </summary>
    private void RestoreCursorVisibilityCore(bool forceNativeArrow)
    {
        lock (_stateLock)
        {
            StopMovementWatchdogSafe();
            _isCursorHidden = false;
            _hasLastScreenCursorPos = false;
        }

        CursorVisibilityHelper.RestoreOverrideCursor();
        Mouse.UpdateCursor();

        if (forceNativeArrow)
        {
            CursorVisibilityHelper.TryForceArrowCursor();
        }
    }

    private bool IsCursorHidden()
    {
        lock (_stateLock)
        {
            return _isCursorHidden;
        }
    }

    private void StopMovementWatchdogSafe()
    {
        try
        {
            _movementWatchdog.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
