/*
 * Shared window sizing and threshold values, plus the fade played when a window closes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Ember.Models;

namespace Ember.Infrastructure;

internal static class WindowConstants
{

    internal const double DefaultWindowSizeRatio = 0.75;
    internal const double FilmstripItemExtentDip = 43.0;
    internal const int GoToImageThreshold = 50;
    internal const int FolderResumeThreshold = 100;
    internal const int FolderResumeMinimumIndex = 10;
    internal static readonly Duration CloseDuration = new Duration(TimeSpan.FromMilliseconds(180));
    internal static readonly IEasingFunction EaseIn = new CubicEase { EasingMode = EasingMode.EaseIn };
    internal static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };
    internal static void FadeOut(Window window, AnimationMode animationMode, Action onComplete)
    {
        // With animations disabled, onComplete runs at once, before this method returns.
        if (animationMode == AnimationMode.Disabled) { onComplete(); return; }
        // The fade always starts from fully opaque, whatever the window's current opacity, and
        // onComplete runs when it finishes after 180 ms.
        var anim = new DoubleAnimation(1.0, 0.0, CloseDuration) { EasingFunction = EaseIn };
        anim.Completed += (_, _) => onComplete();
        window.BeginAnimation(UIElement.OpacityProperty, anim);
    }
}
