/*
 * Shows and hides the left and right navigation hosts as the pointer nears a window edge. Refresh
 * maps the pointer to a zone: a band between the top and bottom bars, within 132 DIP of either
 * side. UpdateVisibility then compares the wanted state with the last one and animates a host only
 * when that state changes; Hide takes the same path with no zone. A per-host generation counter
 * lets a fade that ends after a newer call skip its cleanup, so it cannot collapse a host that was
 * shown again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ember.Infrastructure;

public sealed class ViewerSideNavigationController
{
    private const double RevealZoneWidthDip = 132d;
    private const double TopInsetDip = 54d;
    private const double BottomInsetDip = 72d;
    /// <summary>
    /// Hidden hosts rest this far outward: the left one at -12 DIP, the right one at +12.
    /// </summary>
    private const double HiddenOffsetDip = 12d;

    private readonly UIElement _leftHost;
    private readonly UIElement _rightHost;
    private readonly Control _leftButton;
    private readonly Control _rightButton;
    private readonly Duration _fadeDuration;
    private readonly IEasingFunction _ease;
    private readonly Func<bool> _animationsDisabled;
    private readonly Func<bool> _useSlide;

    /// <summary>
    /// Last applied state for each side; UpdateVisibility acts only when the wanted state differs
    /// from it.
    /// </summary>
    private bool _leftVisible;
    private bool _rightVisible;

    /// <summary>
    /// One counter per host, raised on every AnimateElement call and checked by pending fade
    /// completions.
    /// </summary>
    private readonly Dictionary<UIElement, int> _animationGenerations = new();

    public ViewerSideNavigationController(
        UIElement leftHost,
        UIElement rightHost,
        Control leftButton,
        Control rightButton,
        Duration fadeDuration,
        IEasingFunction ease,
        Func<bool> animationsDisabled,
        Func<bool> useSlide)
    {
        _leftHost = leftHost ?? throw new ArgumentNullException(nameof(leftHost));
        _rightHost = rightHost ?? throw new ArgumentNullException(nameof(rightHost));
        _leftButton = leftButton ?? throw new ArgumentNullException(nameof(leftButton));
        _rightButton = rightButton ?? throw new ArgumentNullException(nameof(rightButton));
        _fadeDuration = fadeDuration;
        _ease = ease ?? throw new ArgumentNullException(nameof(ease));
        _animationsDisabled = animationsDisabled ?? throw new ArgumentNullException(nameof(animationsDisabled));
        _useSlide = useSlide ?? throw new ArgumentNullException(nameof(useSlide));
    }

    public void Refresh(
        Point position,
        bool animate,
        double actualWidth,
        double actualHeight,
        double topBarHeight,
        double bottomBarHeight,
        bool canShow,
        bool canReveal,
        bool suppressRightEdge)
    {
        var zone = GetZone(position, actualWidth, actualHeight, topBarHeight, bottomBarHeight, canReveal, suppressRightEdge);
        UpdateVisibility(zone, animate, canShow, suppressRightEdge);
    }

    public void Hide(bool animate, bool canShow, bool suppressRightEdge)
    {
        UpdateVisibility(SideNavZone.None, animate, canShow, suppressRightEdge);
    }

    private SideNavZone GetZone(
        Point position,
        double actualWidth,
        double actualHeight,
        double topBarHeight,
        double bottomBarHeight,
        bool canReveal,
        bool suppressRightEdge)
    {
        if (!canReveal || actualWidth <= 0 || actualHeight <= 0)
        {
            return SideNavZone.None;
        }

        // The insets grow with the bars: height 800 with a 60 top bar and a 40 bottom bar gives
        // max(54, 68) = 68 and max(72, 56) = 72, so the band runs from Y 68 to 728.
        var topInset = Math.Max(TopInsetDip, topBarHeight + 8);
        var bottomInset = Math.Max(BottomInsetDip, bottomBarHeight + 16);
        var zoneTop = Math.Max(0, topInset);
        // Never above zoneTop, so a short window leaves a band of zero height rather than an
        // inverted one.
        var zoneBottom = Math.Max(zoneTop, actualHeight - bottomInset);
        if (position.Y < zoneTop || position.Y > zoneBottom)
        {
            return SideNavZone.None;
        }

        // Left is tested first, so in a window narrower than 264 DIP the overlapping middle
        // reveals the left host.
        if (position.X <= RevealZoneWidthDip)
        {
            return SideNavZone.Left;
        }

        if (!suppressRightEdge && position.X >= Math.Max(0, actualWidth - RevealZoneWidthDip))
        {
            return SideNavZone.Right;
        }

        return SideNavZone.None;
    }

    private void UpdateVisibility(SideNavZone zone, bool animate, bool canShow, bool suppressRightEdge)
    {
        // Nothing shows unless canShow is set; the right side also stays hidden and disabled while
        // suppressRightEdge is set.
        var showLeft = canShow && zone == SideNavZone.Left;
        var showRight = canShow && !suppressRightEdge && zone == SideNavZone.Right;
        // The buttons follow canShow even while their hosts are hidden.
        _leftButton.IsEnabled = canShow;
        _rightButton.IsEnabled = canShow && !suppressRightEdge;
        if (_leftVisible != showLeft)
        {
            _leftVisible = showLeft;
            AnimateElement(_leftHost, showLeft, animate, isLeft: true);
        }

        if (_rightVisible != showRight)
        {
            _rightVisible = showRight;
            AnimateElement(_rightHost, showRight, animate, isLeft: false);
        }
    }

    private void AnimateElement(UIElement element, bool visible, bool animate, bool isLeft)
    {
        // Taken before anything else, so a fade started by an earlier call sees a different number
        // when it completes.
        var animationGeneration = NextAnimationGeneration(element);
        // Clearing the running animations lets the plain Opacity and X values set below take
        // effect. Each value is first kept where the animation has it, so a fade or slide that
        // starts from it does not start from the older base value.
        var currentOpacity = element.Opacity;
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = currentOpacity;
        // Hit testing switches at once, so a host that is fading out stops taking clicks right
        // away.
        element.IsHitTestVisible = visible;

        TranslateTransform translate;
        // An existing TranslateTransform is reused; any other render transform is replaced.
        if (element.RenderTransform is TranslateTransform existing)
        {
            translate = existing;
        }
        else
        {
            translate = new TranslateTransform();
            element.RenderTransform = translate;
        }

        var currentX = translate.X;
        translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        translate.X = currentX;
        var hiddenOffset = isLeft ? -HiddenOffsetDip : HiddenOffsetDip;
        var disableAnim = _animationsDisabled();
        var useSlideNow = _useSlide();

        if (!visible)
        {
            // Without animation the host is made transparent, collapsed and parked at its hidden
            // offset in one step.
            if (!animate || disableAnim)
            {
                element.Opacity = 0;
                element.Visibility = Visibility.Collapsed;
                translate.X = hiddenOffset;
                return;
            }

            var fade = new DoubleAnimation(element.Opacity, 0, _fadeDuration)
            {
                EasingFunction = _ease
            };
            fade.Completed += (_, _) =>
            {
                // A newer call has taken over this host, so this completion must not overwrite its
                // state.
                if (!IsCurrentAnimationGeneration(element, animationGeneration))
                {
                    return;
                }

                element.Visibility = Visibility.Collapsed;
                element.Opacity = 0;
                translate.X = hiddenOffset;
            };
            element.BeginAnimation(UIElement.OpacityProperty, fade);
            if (useSlideNow)
            {
                translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(translate.X, hiddenOffset, _fadeDuration)
                {
                    EasingFunction = _ease
                });
            }
            else
            {
                // Without sliding, X returns to 0 at once and only the fade plays.
                translate.X = 0;
            }

            return;
        }

        // Made visible before fading in, because a collapsed host would not render the animation.
        element.Visibility = Visibility.Visible;
        if (!animate || disableAnim)
        {
            element.Opacity = 1;
            translate.X = 0;
            return;
        }

        // Sliding starts from the hidden offset, not from the current X; without sliding, X jumps
        // to 0.
        var fromOffset = useSlideNow ? hiddenOffset : 0;
        translate.X = fromOffset;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(element.Opacity, 1, _fadeDuration)
        {
            EasingFunction = _ease
        });
        if (useSlideNow)
        {
            translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(hiddenOffset, 0, _fadeDuration)
            {
                EasingFunction = _ease
            });
        }
    }

    private int NextAnimationGeneration(UIElement element)
    {
        // Generations start at 1 for each host and rise by one on every call.
        var next = _animationGenerations.TryGetValue(element, out var current)
            ? current + 1
            : 1;
        _animationGenerations[element] = next;
        return next;
    }

    private bool IsCurrentAnimationGeneration(UIElement element, int generation)
    {
        // False for a host that has never been animated.
        return _animationGenerations.TryGetValue(element, out var current) && current == generation;
    }

    private enum SideNavZone
    {
        None,
        Left,
        Right
    }
}
