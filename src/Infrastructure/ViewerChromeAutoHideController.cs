/*
 * Hides the viewer chrome after the pointer has been idle for a while. RestartIfNeeded restarts a
 * dispatcher timer. When the timer ticks it stops itself and calls the hide callback, but only if
 * canAutoHide still allows it. The enter and leave handlers stop the countdown while the pointer
 * is over the chrome and restart it when the pointer leaves.
 */
using System;
using System.Windows.Threading;

namespace Ember.Infrastructure;

public sealed class ViewerChromeAutoHideController : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Func<bool> _canAutoHide;
    private readonly Action _hideChrome;

    public ViewerChromeAutoHideController(TimeSpan idleDelay, Func<bool> canAutoHide, Action hideChrome)
    {
        _canAutoHide = canAutoHide ?? throw new ArgumentNullException(nameof(canAutoHide));
        _hideChrome = hideChrome ?? throw new ArgumentNullException(nameof(hideChrome));
        _timer = new DispatcherTimer { Interval = idleDelay };
        _timer.Tick += OnTimerTick;
    }

    public bool IsPointerOverChrome { get; private set; }

    public void HandlePointerEnterChrome()
    {
        IsPointerOverChrome = true;
        Stop();
    }

    public void HandlePointerLeaveChrome()
    {
        IsPointerOverChrome = false;
        RestartIfNeeded();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    public void RestartIfNeeded()
    {
        if (!_canAutoHide())
        {
            Stop();
            return;
        }

        // Stopping before starting resets the countdown, so every call gives a full idleDelay from
        // now.
        _timer.Stop();
        _timer.Start();
    }

    public void Dispose()
    {
        _timer.Stop();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so that it acts once per restart; the predicate is checked
        // again because conditions may have changed during the delay.
        _timer.Stop();
        if (_canAutoHide())
        {
            _hideChrome();
        }
    }
}
