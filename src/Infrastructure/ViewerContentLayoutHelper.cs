/*
 * Sets top margins so viewer content clears the top bar. In windowed mode both hosts are pushed
 * down by the bar height. In fullscreen the content starts at the top, and only the panel scroll
 * host is offset by the fullscreen inset.
 */
using System.Windows;

namespace Ember.Infrastructure;

public static class ViewerContentLayoutHelper
{
    public static void ApplyTopBarAwareMargin(
        FrameworkElement contentHost,
        FrameworkElement panelScrollHost,
        bool isWindowed,
        double topBarHeight,
        double fullscreenTopInset)
    {
        if (isWindowed)
        {
            var margin = new Thickness(0, topBarHeight, 0, 0);
            contentHost.Margin = margin;
            panelScrollHost.Margin = margin;
            return;
        }

        contentHost.Margin = new Thickness(0);
        panelScrollHost.Margin = new Thickness(0, fullscreenTopInset, 0, 0);
    }
}
