using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Ember.Infrastructure;

/// <summary>
/// Animates the horizontal scroll offset of a <see cref="ScrollViewer"/>
/// using a DependencyProperty and DoubleAnimation. Provides smooth
/// interpolated scrolling.
/// </summary>
public static class ScrollAnimationHelper
{
    /// <summary>
    /// ScrollViewer.HorizontalOffset is read-only and cannot be animated, so this attached property
    /// is animated instead and its change callback forwards each value to ScrollToHorizontalOffset.
    /// </summary>
    public static readonly DependencyProperty AnimatedHorizontalOffsetProperty =
        DependencyProperty.RegisterAttached(
            "AnimatedHorizontalOffset",
            typeof(double),
            typeof(ScrollAnimationHelper),
            new PropertyMetadata(0.0, OnAnimatedHorizontalOffsetChanged));

    /// <summary>
    /// Animates the horizontal scroll offset of <paramref name="scrollViewer"/>
    /// to <paramref name="targetOffset"/> over <paramref name="duration"/>
    /// using the specified WPF easing function.
    /// </summary>
    public static void AnimateHorizontalOffset(
        ScrollViewer scrollViewer,
        double targetOffset,
        Duration duration,
        IEasingFunction? easingFunction = null)
    {
        // No From value is given, so the animation starts from this attached property's current
        // value, not from the viewer's actual offset.
        var animation = new DoubleAnimation(targetOffset, duration)
        {
            EasingFunction = easingFunction,
            FillBehavior = FillBehavior.Stop,
        };

        // Snap to exact destination when animation completes so the scroll
        // position does not drift due to easing rounding errors.
        animation.Completed += (_, _) =>
        {
            // Order matters: removing the animation can revert the property and scroll to its base
            // value, so the exact scroll to the target is issued afterwards as the last request.
            scrollViewer.BeginAnimation(AnimatedHorizontalOffsetProperty, null);
            scrollViewer.ScrollToHorizontalOffset(targetOffset);
        };

        // Replaces any animation already running on this property, so a call made mid-flight
        // continues from the current animated value.
        scrollViewer.BeginAnimation(AnimatedHorizontalOffsetProperty, animation);
    }

    public static void SetAnimatedHorizontalOffset(DependencyObject element, double value) =>
        element.SetValue(AnimatedHorizontalOffsetProperty, value);

    public static double GetAnimatedHorizontalOffset(DependencyObject element) =>
        (double)element.GetValue(AnimatedHorizontalOffsetProperty);

    private static void OnAnimatedHorizontalOffsetChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On other element types the value is stored but has no effect.
        if (d is ScrollViewer sv)
        {
            sv.ScrollToHorizontalOffset((double)e.NewValue);
        }
    }
}
