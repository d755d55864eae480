/*
 * Slides one panel along X between 0, where it shows, and an offset read from a provider, where it
 * hides, optionally fading its opacity and collapsing it once hidden. SetVisible records the
 * wanted state in _visible, stops any running animations, then either snaps to the end state or
 * animates toward it with the show or hide easing. UpdateHiddenOffset uses _visible to move a
 * parked hidden panel when the offset changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ember.Infrastructure;

public sealed class ViewerSlidePanelController
{
    private readonly FrameworkElement _panel;
    private readonly TranslateTransform _translate;
    private readonly Duration _duration;
    private readonly IEasingFunction _showEase;
    private readonly IEasingFunction _hideEase;
    private readonly Func<double> _hiddenOffsetProvider;
    private readonly bool _collapseWhenHidden;
    private readonly bool _fadeOpacity;
    /// <summary>
    /// Last state passed to SetVisible; starts as false.
    /// </summary>
    private bool _visible;

    public ViewerSlidePanelController(
        FrameworkElement panel,
        TranslateTransform translate,
        Duration duration,
        IEasingFunction showEase,
        IEasingFunction hideEase,
        Func<double> hiddenOffsetProvider,
        bool collapseWhenHidden,
        bool fadeOpacity)
    {
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        _translate = translate ?? throw new ArgumentNullException(nameof(translate));
        _duration = duration;
        _showEase = showEase ?? throw new ArgumentNullException(nameof(showEase));
        _hideEase = hideEase ?? throw new ArgumentNullException(nameof(hideEase));
        _hiddenOffsetProvider = hiddenOffsetProvider ?? throw new ArgumentNullException(nameof(hiddenOffsetProvider));
        _collapseWhenHidden = collapseWhenHidden;
        _fadeOpacity = fadeOpacity;
    }

    /// <summary>
    /// Called after a layout change. It only moves a hidden panel that is parked at a positive
    /// offset; the hide animation that holds the old offset is cleared so the new one shows.
    /// </summary>
    public void UpdateHiddenOffset()
    {
        // Only a positive X counts as parked, so a panel hidden at a negative offset is left where
        // it is.
        if (_translate.X > 0 && !_visible)
        {
            _translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            _translate.X = _hiddenOffsetProvider();
        }
    }

    public void SetVisible(bool visible, bool animate)
    {
        // Read once, so the hide animation and its completion both use the offset that holds at
        // this call.
        var hiddenX = _hiddenOffsetProvider();
        _visible = visible;

        // Running animations are cleared so the base values set here are not masked by them.
        // The values they hold become the base values first, so a hide slides and fades from
        // where the panel is rather than from an older base value.
        var currentOpacity = _panel.Opacity;
        var currentX = _translate.X;
        _panel.BeginAnimation(UIElement.OpacityProperty, null);
        _translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
        // Without fading, opacity keeps whatever base value it already had.
        if (_fadeOpacity)
        {
            _panel.Opacity = currentOpacity;
        }

        _translate.X = currentX;

        // The instant path sets the end state directly, including Visibility when collapsing is
        // enabled.
        if (!animate)
        {
            _translate.X = visible ? 0 : hiddenX;
            if (_fadeOpacity)
            {
                _panel.Opacity = visible ? 1 : 0;
            }

            if (_collapseWhenHidden)
            {
                _panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            return;
        }

        if (!visible)
        {
            if (_fadeOpacity)
            {
                var fade = new DoubleAnimation(_panel.Opacity, 0, _duration)
                {
                    EasingFunction = _hideEase
                };
                // Runs when the fade ends and sets the hidden end state as base values, collapsing
                // the panel first if configured.
                fade.Completed += (_, _) =>
                {
                    if (_collapseWhenHidden)
                    {
                        _panel.Visibility = Visibility.Collapsed;
                    }

                    _panel.Opacity = 0;
                    _translate.X = hiddenX;
                };
                _panel.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            else if (_collapseWhenHidden)
            {
                // Holding opacity at 1 for the slide's duration works as a timer, so the panel
                // collapses after it has slid away rather than at the start.
                var wait = new DoubleAnimation(1, 1, _duration);
                wait.Completed += (_, _) =>
                {
                    _panel.Visibility = Visibility.Collapsed;
                };
                _panel.BeginAnimation(UIElement.OpacityProperty, wait);
            }

            // The slide starts from the current X, so a hide that begins partway through a show
            // moves from where the panel is.
            _translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(_translate.X, hiddenX, _duration)
            {
                EasingFunction = _hideEase
            });
            return;
        }

        // Made visible first so the fade and slide can be seen.
        _panel.Visibility = Visibility.Visible;
        if (_fadeOpacity)
        {
            // Every show fades in from 0, whatever opacity the panel had.
            _panel.Opacity = 0;
            _panel.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, _duration)
            {
                EasingFunction = _showEase
            });
        }
        else
        {
            _panel.Opacity = 1;
        }

        // The slide also restarts from the hidden offset, even if the panel was already partly
        // shown.
        _translate.X = hiddenX;
        _translate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new DoubleAnimation(hiddenX, 0, _duration)
        {
            EasingFunction = _showEase
        });
    }
}
