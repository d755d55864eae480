/*
 * Stores display measurements pushed from the view (DPI scale, viewport pixel size, the zoom that
 * shows native pixels one-to-one, and the monitor's longest edge), ignoring or normalizing
 * unusable values, and reports zoom relative to native pixels.
 */
using System.Text.Json;
using System.Windows;
using WpfBrushes = System.Windows.Media.Brushes;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel
{
    public void SetDpiScale(double dpiScale)
    {
        // A non-positive scale falls back to 1, and the view mode is applied again.
        _dpiScale = dpiScale > 0 ? dpiScale : 1;
        ApplyViewMode();
    }

    public void SetViewportSizePx(int widthPx, int heightPx)
    {
        // A non-positive dimension keeps the previous value.
        _viewportWidthPx = widthPx > 0 ? widthPx : _viewportWidthPx;
        _viewportHeightPx = heightPx > 0 ? heightPx : _viewportHeightPx;
    }

    public void SetOneToOneZoom(double oneToOneZoom)
    {
        // NaN, infinite and non-positive values are stored as 0, meaning unknown; changes smaller
        // than 1e-9 are ignored.
        var normalized = oneToOneZoom > 0 && double.IsFinite(oneToOneZoom) ? oneToOneZoom : 0;
        if (Math.Abs(normalized - _oneToOneZoom) < 1e-9)
            return;

        _oneToOneZoom = normalized;
        OnPropertyChanged(nameof(ZoomPercentText));
    }

    public double NativeZoomPercent
    {
        get
        {
            // With zoom 0.5 and a one-to-one zoom of 0.25 the result is 200; when the one-to-one
            // zoom is unknown, the raw zoom times 100 is used.
            if (_oneToOneZoom <= 0)
                return _zoomLevel * 100.0;
            return (_zoomLevel / _oneToOneZoom) * 100.0;
        }
    }

    public void SetMonitorTargetPx(int longestEdgePx)
    {
        if (longestEdgePx > 0)
            _monitorTargetPx = longestEdgePx;
    }
}
