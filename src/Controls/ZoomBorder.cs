/*
 * A Border that zooms and pans its one child, either by writing a scale-then-translate
 * RenderTransform onto the child or, when UseExternalTransforms is on, by keeping the same zoom
 * and offset in fields and publishing them through TransformChanged. Wheel, mouse drag, touch
 * manipulation and public calls such as SetZoom, ZoomIn and SetTransformInstant each resolve a
 * target zoom and translation first, then apply it at once or hand it to a per-frame animation
 * driven by CompositionTarget.Rendering. Most transform writes go through SetTransformState or
 * SetTranslateState, which clamp the offset to pan limits built from the content size.
 * BeginInteraction and EndInteraction bracket each gesture; that state picks low-cost bitmap
 * scaling, keeps a BitmapCache whose scale follows zoom within a byte budget, and raises
 * InteractionStarted and InteractionEnded. A wheel timer and a deferred-end flag decide when an
 * interaction that outlives its input finally ends.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ember.Models;

namespace Ember.Controls
{
    /// <summary>
    /// Input handlers and transforms are set up only when a non-null child is assigned, so before
    /// that the control does not react to the wheel, the mouse or touch.
    /// </summary>
    public class ZoomBorder : Border
    {
        // Configuration
        public bool UseAnimations { get; set; } = true;
        /// <summary>
        /// Placeholder transforms; Initialize replaces both for every new child, and in external
        /// mode they are held at identity.
        /// </summary>
        private ScaleTransform _scale = new ScaleTransform(1, 1);
        private TranslateTransform _translate = new TranslateTransform(0, 0);
        /// <summary>
        /// The element whose RenderTransform, CacheMode and scaling mode are managed; handlers
        /// return early while it is null.
        /// </summary>
        private UIElement? _child;

        // Gesture State
        private Point _panStart;
        /// <summary>
        /// Translation captured at mouse down, so each move sets an absolute offset of start plus
        /// cursor delta and rounding does not accumulate.
        /// </summary>
        private double _panStartTx, _panStartTy;
        private bool _isPanning;
        /// <summary>
        /// Becomes true only once the cursor has moved past PanStartThresholdDip, which separates a
        /// click from a drag.
        /// </summary>
        private bool _panInteractionStarted;
        /// <summary>
        /// Set by a manipulation delta that changed scale and cleared on completion or by
        /// SettleInteractionToIdle; it delays wheel-driven interaction end.
        /// </summary>
        private bool _isPinching;
        /// <summary>
        /// Swipe thresholds are in DIPs of total manipulation translation and apply only when the
        /// zoom is at or below fit.
        /// </summary>
        private const double SwipeNavigateThreshold = 80;
        private const double PanStartThresholdDip = 4;
        /// <summary>
        /// Share of the zoomed content's visible extent that pan limits keep inside the viewport;
        /// see TryGetContentPanLimits.
        /// </summary>
        private const double PanMinimumVisibleFraction = 0.2;
        
        private const double ZoomStep = 0.25; // +/- 25% per step
        private const double MinZoom = 0.5; // allow one continued wheel step below custom 1:1
        /// <summary>
        /// The maximum zoom is the larger of this value and the stored 1:1 zoom times
        /// NativeZoomHeadroom.
        /// </summary>
        private const double DefaultMaxZoom = 50;
        private const double NativeZoomHeadroom = 4;
        /// <summary>
        /// A 1:1 zoom below this is not used as a snap point, and a pinch ending below it goes back
        /// to fit.
        /// </summary>
        private const double OneToOneSnapMinZoom = 1.05;
        /// <summary>
        /// Zero means no 1:1 zoom is known; SetOneToOneZoom stores zero for non-positive or
        /// non-finite input.
        /// </summary>
        private double _oneToOneZoom;

        // Wheel zoom profile: keep the established fit->1:1 cadence and the smooth
        // high-zoom feel.
        // Standard-mouse treats each detent as one tuned profile transform; precision
        // devices use the raw factor continuously so small trackpad deltas are not
        // inflated into enormous jumps.
        private const double StandardWheelDelta = 120;
        /// <summary>
        /// Bounds for BitmapCache.RenderAtScale on raster content; vector content uses only the
        /// lower bound.
        /// </summary>
        private const double RasterMinCacheScale = 2;
        private const double RasterMaxCacheScale = 4;
        /// <summary>
        /// Compared with the viewport's physical pixel area times four in GetRasterCacheScaleCap to
        /// limit the cache scale.
        /// </summary>
        private const double RasterCacheBudgetBytes = 201_326_592;
        /// <summary>
        /// Cache scale used for the first RasterCacheWarmupDuration after a cache is created, and
        /// while the cache is primed but idle.
        /// </summary>
        private const double RasterWarmupCacheScale = 1.25;
        /// <summary>
        /// Upward manipulation distance, in DIPs, needed to raise SwipeClose.
        /// </summary>
        private const double SwipeCloseThreshold = 100;

        // Animation easings & durations
        private static readonly TimeSpan DefaultAnimDuration = TimeSpan.FromMilliseconds(160);
        private static readonly TimeSpan RasterCacheWarmupDuration = TimeSpan.FromMilliseconds(120);
        /// <summary>
        /// The retarget values are picked when a wheel-profile step arrives while an animation is
        /// still running.
        /// </summary>
        private static readonly TimeSpan WheelAnimDuration = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan WheelRetargetAnimDuration = TimeSpan.FromMilliseconds(600);
        /// <summary>
        /// Quiet period after the last wheel or SetZoom step before the interaction is allowed to
        /// end.
        /// </summary>
        private static readonly TimeSpan WheelInteractionDelay = TimeSpan.FromMilliseconds(120);
        private static readonly IEasingFunction DefaultEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        private static readonly IEasingFunction WheelEase = new CubicEase { EasingMode = EasingMode.EaseOut };
        private static readonly IEasingFunction WheelRetargetEase = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// Mirrors the zoom the code applies; it is written after each change, and no
        /// property-changed callback is registered, so setting it from a binding does not move the
        /// transform.
        /// </summary>
        public static readonly DependencyProperty CurrentZoomProperty =
            DependencyProperty.Register(nameof(CurrentZoom), typeof(double), typeof(ZoomBorder), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public double CurrentZoom
        {
            get => (double)GetValue(CurrentZoomProperty);
            set => SetValue(CurrentZoomProperty, value);
        }

        /// <summary>
        /// Gates wheel zoom, the start of a mouse pan, manipulation deltas and the hand cursor; the
        /// public zoom methods do not check it.
        /// </summary>
        public static readonly DependencyProperty IsZoomEnabledProperty =
            DependencyProperty.Register(nameof(IsZoomEnabled), typeof(bool), typeof(ZoomBorder), new PropertyMetadata(true));

        public bool IsZoomEnabled
        {
            get => (bool)GetValue(IsZoomEnabledProperty);
            set => SetValue(IsZoomEnabledProperty, value);
        }

        /// <summary>
        /// In Navigate mode the wheel is left unhandled unless Ctrl is held; Alt always leaves it
        /// unhandled, whatever the mode.
        /// </summary>
        public static readonly DependencyProperty MouseWheelModeProperty =
            DependencyProperty.Register(nameof(MouseWheelMode), typeof(MouseWheelMode), typeof(ZoomBorder),
                new PropertyMetadata(MouseWheelMode.Zoom));

        public MouseWheelMode MouseWheelMode
        {
            get => (MouseWheelMode)GetValue(MouseWheelModeProperty);
            set => SetValue(MouseWheelModeProperty, value);
        }

        public event Action? InteractionStarted;
        public event Action? InteractionEnded;
        /// <summary>
        /// Arguments are zoom, translate X and translate Y in DIPs; raised on every animation frame
        /// and every pan move, so handlers should be cheap.
        /// </summary>
        public event Action<double, double, double>? TransformChanged;
        public event Action? SwipeClose;
        /// <summary>
        /// Raised from the preview handler for any double click; that handler marks the event
        /// handled so no pan starts from the same press.
        /// </summary>
        public event Action? DoubleClickToggle;
        public event Action? SwipeLeft;
        public event Action? SwipeRight;

        /// <summary>
        /// False during the first few DIPs of a press, before the drag threshold is crossed.
        /// </summary>
        public bool IsMousePanActive => _isPanning && _panInteractionStarted;
        /// <summary>
        /// Returns the content's unzoomed size in DIPs for pan limits; a non-positive width or
        /// height falls back to the child's RenderSize.
        /// </summary>
        public Func<(double Width, double Height)>? ContentSizeProvider { get; set; }

        /// <summary>
        /// Store the native 1:1 zoom for the current content. Toggle zoom-in targets
        /// this value, so small images still enlarge instead of snapping back to fit.
        /// </summary>
        public void SetOneToOneZoom(double oneToOneZoom)
        {
            // For example 2.5 is stored as 2.5, while NaN, infinity, 0 or -1 are stored as 0,
            // which turns off the 1:1 snap and the headroom rule.
            _oneToOneZoom = oneToOneZoom > 0 && double.IsFinite(oneToOneZoom) ? oneToOneZoom : 0;
            // Must follow the store, because the maximum zoom is computed from the new 1:1 value.
            RecalculateMaxZoom();
        }

        /// <summary>
        /// Max zoom is dynamic: it always permits readable native-pixel inspection
        /// for the active content. For typical images this is the historical 50x
        /// cap; very large images naturally get more headroom.
        /// </summary>
        private void RecalculateMaxZoom()
        {
            // Example: a 1:1 zoom of 20 gives max(50, 20 * 4) = 80; a 1:1 zoom of 5 gives max(50,
            // 20) = 50.
            double previousMax = _maxZoom;
            _maxZoom = _oneToOneZoom > 0
                ? Math.Max(DefaultMaxZoom, _oneToOneZoom * NativeZoomHeadroom)
                : DefaultMaxZoom;

            // If the max shrank below the current value (e.g. user was at 50x on a small
            // image and then navigated to a huge one), clamp so we never sit outside range.
            if (_maxZoom < previousMax && CurrentZoom > _maxZoom)
            {
                // SetZoomInstant clamps to the new maximum and also resets translation to zero,
                // stops animations and ends the interaction when no gesture is active.
                SetZoomInstant(_maxZoom);
            }
        }

        /// <summary>
        /// Stops a zoom step at the 1:1 zoom when the step would jump over it, so stepping through
        /// fit to 1:1 always lands exactly on native pixels.
        /// </summary>
        private double SnapStepToOneToOne(double currentZoom, double nextZoom)
        {
            // No snapping when 1:1 is unknown or near fit (below 1.05), or when it sits at or
            // above the maximum zoom.
            if (_oneToOneZoom < OneToOneSnapMinZoom || _oneToOneZoom >= _maxZoom)
            {
                return nextZoom;
            }

            // Tolerance of 0.2% of the 1:1 value; a current zoom already within it counts as being
            // at 1:1, so the next step moves on freely.
            double epsilon = _oneToOneZoom * 0.002;
            bool crossesUpward = currentZoom < _oneToOneZoom - epsilon && nextZoom > _oneToOneZoom + epsilon;
            bool crossesDownward = currentZoom > _oneToOneZoom + epsilon && nextZoom < _oneToOneZoom - epsilon;

            // Example: 1:1 = 2, epsilon = 0.004; stepping from 1.8 to 2.25 crosses upward and
            // returns 2, while stepping from 2.0 to 2.5 returns 2.5.
            return crossesUpward || crossesDownward ? _oneToOneZoom : nextZoom;
        }

        /// <summary>
        /// Upper clamp for every zoom request; changed only by RecalculateMaxZoom.
        /// </summary>
        private double _maxZoom = DefaultMaxZoom;
        /// <summary>
        /// Last RenderAtScale written, so the cache is touched only when the scale really changes;
        /// reset to the minimum whenever the cache is dropped.
        /// </summary>
        private double _lastCacheScale = RasterMinCacheScale;
        private bool _isVectorContent;
        /// <summary>
        /// True between BeginInteraction and EndInteraction; both are idempotent, so the start and
        /// end events fire once per interaction.
        /// </summary>
        private bool _isInteracting;
        /// <summary>
        /// Backing field for UseExternalTransforms; CurrentTransformZoom and the translate
        /// properties read from the external fields while it is true.
        /// </summary>
        private bool _useExternalTransforms;
        /// <summary>
        /// Zoom and offset used while transforms are external; SetTransformState writes these
        /// instead of the Render transforms.
        /// </summary>
        private double _externalScale = 1;
        private double _externalTranslateX;
        private double _externalTranslateY;
        /// <summary>
        /// Interval of WheelInteractionDelay; restarted by each wheel step so the interaction ends
        /// only after input pauses.
        /// </summary>
        private readonly DispatcherTimer _wheelInteractionTimer;

        // Custom Animation State
        private bool _isTransformAnimating;
        /// <summary>
        /// Asks the animation frame loop to end the interaction once the running animation
        /// finishes.
        /// </summary>
        private bool _endInteractionWhenAnimationStops;
        /// <summary>
        /// Progress comes from wall-clock time since this instant, so a low frame rate drops frames
        /// but does not lengthen the animation.
        /// </summary>
        private DateTime _animationStartTime;
        /// <summary>
        /// Start and target of the running animation; SettleInteractionToIdle jumps straight to the
        /// target values.
        /// </summary>
        private double _animStartScale, _animStartTx, _animStartTy;
        private double _animTargetScale, _animTargetTx, _animTargetTy;
        
        // Dynamic Animation State
        private TimeSpan _currentAnimationDuration = DefaultAnimDuration;
        private IEasingFunction _currentAnimationEase = DefaultEase;
        /// <summary>
        /// Interval is set on each prime call; on tick the prime is dropped and the cache is
        /// recomputed.
        /// </summary>
        private readonly DispatcherTimer _rasterCachePrimeTimer;
        /// <summary>
        /// Until this time a newly created raster cache stays at the warm-up scale;
        /// DateTime.MinValue means no warm-up.
        /// </summary>
        private DateTime _rasterCacheWarmupUntilUtc;
        /// <summary>
        /// Keeps a raster cache attached while idle so the next gesture starts with a cached
        /// surface.
        /// </summary>
        private bool _keepRasterCachePrimed;
        private double _zoomAnimationTargetScale = 1;
        /// <summary>
        /// When set, the next wheel-profile step or SetZoom builds on this pending target instead
        /// of the mid-animation state, so quick steps compound exactly.
        /// </summary>
        private bool _hasZoomAnimationTarget;
        private double _zoomAnimationTargetTx;
        private double _zoomAnimationTargetTy;

        /// <summary>
        /// Picks the duration and easing of an animation and whether the target is remembered for
        /// chained steps.
        /// </summary>
        private enum ZoomAnimationProfile
        {
            Default,
            WheelZoom
        }

        /// <summary>
        /// Both timers are created once and reused across children; they run on the UI dispatcher,
        /// so their ticks do not race with input handlers.
        /// </summary>
        public ZoomBorder()
        {
            _wheelInteractionTimer = new DispatcherTimer
            {
                Interval = WheelInteractionDelay
            };
            _wheelInteractionTimer.Tick += OnWheelInteractionTimerTick;

            // No interval here; PrimeRasterInteractionCache sets it before each start.
            _rasterCachePrimeTimer = new DispatcherTimer();
            _rasterCachePrimeTimer.Tick += OnRasterCachePrimeTimerTick;
        }

        /// <summary>
        /// When enabled, ZoomBorder does not render using child.RenderTransform.
        /// It keeps its own zoom/translate state and exposes it through TransformChanged
        /// so a hardware-composited presenter can render the child surface.
        /// </summary>
        public bool UseExternalTransforms
        {
            get => _useExternalTransforms;
            set
            {
                // Returning early avoids copying state twice, which would overwrite the external
                // fields with the identity transforms.
                if (_useExternalTransforms == value)
                    return;

                _useExternalTransforms = value;

                // External mode never uses a cache, so any pending prime hold is dropped.
                if (_useExternalTransforms)
                    ClearRasterCachePrime();

                if (_useExternalTransforms)
                {
                    // Hands the current rendered zoom and offset over to the external fields
                    // before the element is reset to identity.
                    _externalScale = _scale.ScaleX;
                    _externalTranslateX = _translate.X;
                    _externalTranslateY = _translate.Y;

                    // Keep the element untransformed so WPF can still size/capture it,
                    // while the presenter receives the transform as shared state.
                    _scale.ScaleX = 1;
                    _scale.ScaleY = 1;
                    _translate.X = 0;
                    _translate.Y = 0;
                }
                else
                {
                    // Leaving external mode writes the external state back onto the element so the
                    // view does not jump.
                    _scale.ScaleX = _externalScale;
                    _scale.ScaleY = _externalScale;
                    _translate.X = _externalTranslateX;
                    _translate.Y = _externalTranslateY;
                }

                // Cache, scaling mode, cursor and listeners are refreshed because each of them
                // depends on the mode just switched.
                UpdateCacheScale(CurrentTransformZoom);
                RefreshChildScalingMode();
                UpdateCursorForZoom(CurrentTransformZoom);
                NotifyTransformChanged();
            }
        }

        /// <summary>
        /// Marks the wrapped element as crisp vector content (e.g. SvgViewbox) that
        /// re-rasterises itself at the current transform scale. When true, the bitmap
        /// cache follows the zoom level instead of the raster warm-up and budget rules.
        /// </summary>
        public bool IsVectorContent
        {
            get => _isVectorContent;
            set
            {
                // The cache scale is reset so the new content type picks its own starting scale on
                // the next update.
                _isVectorContent = value;
                _lastCacheScale = RasterMinCacheScale;
                UpdateCacheScale(CurrentTransformZoom);
            }
        }

        /// <summary>
        /// Keeps a raster BitmapCache attached while idle for the hold time (1500 ms by default),
        /// capped at the warm-up scale; it does nothing for vector content, in external mode or
        /// without a child.
        /// </summary>
        public void PrimeRasterInteractionCache(TimeSpan? holdDuration = null)
        {
            if (_child is null || UseExternalTransforms || _isVectorContent)
            {
                return;
            }

            _keepRasterCachePrimed = true;
            UpdateCacheScale(CurrentTransformZoom);

            // Stop before setting Interval so a repeated call restarts the hold from now instead
            // of adding to the old one.
            _rasterCachePrimeTimer.Stop();
            _rasterCachePrimeTimer.Interval = holdDuration ?? TimeSpan.FromMilliseconds(1500);
            _rasterCachePrimeTimer.Start();
        }

        /// <summary>
        /// Maintains the 'Child' property (read-write) and hosts the TransformGroup
        /// containing Scale and Translate transforms.
        /// </summary>
        public override UIElement? Child
        {
            // The getter returns the base child, which may be null even after a child has been set
            // up.
            get => base.Child;
            set
            {
                // Detect transition from null -> element to initialize
                if (value != null && value != _child)
                {
                    // Runs only for a different non-null element, so assigning the same child
                    // again keeps its current zoom.
                    Initialize(value);
                }
                base.Child = value;
            }
        }

        /// <summary>
        /// Wires a new child for zooming: it gets fresh transforms, the scaling mode and cache are
        /// set, and input handlers are attached to this border.
        /// </summary>
        private void Initialize(UIElement element)
        {
            this._child = element;

            // Compose transforms: Scale then Translate
            _scale = new ScaleTransform(1.0, 1.0);
            _translate = new TranslateTransform(0.0, 0.0);

            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(_scale);
            transformGroup.Children.Add(_translate);
            _child.RenderTransform = transformGroup;
            // Scaling about the child's centre means zero translation keeps the content centred,
            // and translations are offsets from that centre.
            _child.RenderTransformOrigin = new Point(0.5, 0.5);
            RefreshChildScalingMode();
            UpdateCacheScale(CurrentTransformZoom);

            // A later child comes through here again, so each handler is removed before it is
            // added and runs once per event.
            this.MouseWheel -= OnMouseWheel;
            this.MouseWheel += OnMouseWheel;
            this.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            this.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            this.MouseLeftButtonDown -= OnMouseLeftButtonDown;
            this.MouseLeftButtonDown += OnMouseLeftButtonDown;
            this.MouseLeftButtonUp -= OnMouseLeftButtonUp;
            this.MouseLeftButtonUp += OnMouseLeftButtonUp;
            this.MouseMove -= OnMouseMove;
            this.MouseMove += OnMouseMove;

            // Touch/Pinch support
            this.IsManipulationEnabled = true;
            this.ManipulationStarted -= OnManipulationStarted;
            this.ManipulationStarted += OnManipulationStarted;
            this.ManipulationDelta -= OnManipulationDelta;
            this.ManipulationDelta += OnManipulationDelta;
            this.ManipulationCompleted -= OnManipulationCompleted;
            this.ManipulationCompleted += OnManipulationCompleted;
            
            // Default to Arrow, switch to Hand when zoomed
            this.Cursor = Cursors.Arrow;
        }
        
        // Cursor Helper
        private void UpdateCursor()
        {
            UpdateCursorForZoom(CurrentTransformZoom);
        }

        /// <summary>
        /// The 1.01 threshold is the same one that lets a mouse press start a pan, so the hand
        /// shows exactly when dragging is possible.
        /// </summary>
        private void UpdateCursorForZoom(double zoom)
        {
            this.Cursor = IsZoomEnabled && zoom > 1.01 ? Cursors.Hand : Cursors.Arrow;
        }

        private void OnRasterCachePrimeTimerTick(object? sender, EventArgs e)
        {
            // After the hold expires the cache is recomputed, which drops it unless an interaction
            // or animation still needs it.
            ClearRasterCachePrime();
            UpdateCacheScale(CurrentTransformZoom);
        }

        private void ClearRasterCachePrime()
        {
            _rasterCachePrimeTimer.Stop();
            _keepRasterCachePrimed = false;
        }

        public void Reset()
        {
            // Clearing first makes the fit animation start from the current visual state and not
            // from a pending wheel target.
            ClearZoomAnimationTarget();
            AnimateZoomTo(1.0, 0, 0, ZoomAnimationProfile.Default);
        }

        /// <summary>
        /// Animates to an absolute zoom using the wheel profile, keeping the content at the
        /// viewport centre fixed by scaling the offset.
        /// </summary>
        public void SetZoom(double target)
        {
            target = Math.Clamp(target, MinZoom, _maxZoom);
            // Mid-animation, the pending target is the base, so two quick calls resolve against
            // where the first will land.
            double currentZoom = _hasZoomAnimationTarget ? _zoomAnimationTargetScale : CurrentTransformZoom;
            double currentTx = _hasZoomAnimationTarget ? _zoomAnimationTargetTx : CurrentTranslateX;
            double currentTy = _hasZoomAnimationTarget ? _zoomAnimationTargetTy : CurrentTranslateY;

            // False when the target equals the base, in which case no interaction is started.
            if (!TryResolveAbsoluteZoomTarget(currentZoom, currentTx, currentTy, target, out var targetZoom, out var targetTx, out var targetTy))
            {
                return;
            }

            BeginInteraction();
            // The interaction ends WheelInteractionDelay after the last call, or later if the
            // animation is still running.
            RestartWheelInteractionTimer();
            ApplyZoomTarget(targetZoom, targetTx, targetTy, animate: true, profile: ZoomAnimationProfile.WheelZoom);
        }

        /// <summary>
        /// Jumps to a zoom with the offset reset to zero, cancelling timers, animations and pending
        /// targets first.
        /// </summary>
        public void SetZoomInstant(double target)
        {
            target = Math.Clamp(target, MinZoom, _maxZoom);
            StopWheelInteractionTimer();
            StopAnimations();
            ClearZoomAnimationTarget();
            SetTransformState(target, 0, 0, notify: false);
            CurrentZoom = target;
            UpdateCacheScale(target);
            RefreshChildScalingMode();
            UpdateCursor();
            NotifyTransformChanged();

            // StopAnimations has already cleared the animating flag, so in practice this waits
            // only on an active mouse pan or pinch.
            if (!_isPanning && !_isPinching && !_isTransformAnimating)
            {
                EndInteraction();
            }
        }

        /// <summary>
        /// Sets zoom AND a translate position atomically so the swap is a single
        /// visual snap with no intermediate center frame. Used by preview mode flip
        /// so a target-centered zoom lands already in place. Any in-flight animation
        /// is interrupted.
        /// </summary>
        public void SetTransformInstant(double targetZoom, double translateX, double translateY)
        {
            // The given translation is not rescaled; SetTransformState clamps it to the pan limits
            // of the new zoom.
            targetZoom = Math.Clamp(targetZoom, MinZoom, _maxZoom);
            StopWheelInteractionTimer();
            StopAnimations();
            ClearZoomAnimationTarget();
            SetTransformState(targetZoom, translateX, translateY, notify: false);
            CurrentZoom = targetZoom;
            UpdateCacheScale(targetZoom);
            RefreshChildScalingMode();
            UpdateCursorForZoom(targetZoom);
            NotifyTransformChanged();

            if (!_isPanning && !_isPinching && !_isTransformAnimating)
            {
                EndInteraction();
            }
        }

        /// <summary>
        /// Animated variant of <see cref="SetTransformInstant"/>. Used by preview
        /// mode to ease from the untransformed live view into the LUT-clean 1:1
        /// target-centered view.
        /// </summary>
        public void AnimateToTransform(double targetZoom, double translateX, double translateY)
        {
            // Uses the Default profile (160 ms, cubic ease-out); the translation is clamped
            // against the animated zoom on every frame.
            targetZoom = Math.Clamp(targetZoom, MinZoom, _maxZoom);
            ClearZoomAnimationTarget();
            AnimateZoomTo(targetZoom, translateX, translateY, ZoomAnimationProfile.Default);
        }

        /// <summary>
        /// Forces every gesture and animation to its end state at once, snaps the offset to device
        /// pixels if a drag, pinch or animation was in flight, and ends the interaction.
        /// </summary>
        public void SettleInteractionToIdle()
        {
            StopWheelInteractionTimer();
            _endInteractionWhenAnimationStops = false;
            ClearRasterCachePrime();

            bool transformChanged = false;
            bool requiresCrispSnap = false;

            if (_isPanning)
            {
                // A press that never crossed the drag threshold did not move anything, so it needs
                // no pixel snap.
                requiresCrispSnap = _panInteractionStarted;
                _isPanning = false;
                _panInteractionStarted = false;
                ReleaseMouseCapture();
            }

            if (_isTransformAnimating)
            {
                // Jumps to the animation's final values instead of leaving the transform mid-way.
                SetTransformState(_animTargetScale, _animTargetTx, _animTargetTy, notify: false);
                CurrentZoom = _animTargetScale;
                StopAnimations();
                transformChanged = true;
                requiresCrispSnap = true;
            }

            if (_isPinching)
            {
                _isPinching = false;

                // Same rule as OnManipulationCompleted: a pinch that ends below 1.05 returns to
                // fit, here without animation.
                if (CurrentTransformZoom < OneToOneSnapMinZoom)
                {
                    SetTransformState(1d, 0, 0, notify: false);
                    CurrentZoom = 1d;
                    transformChanged = true;
                }

                requiresCrispSnap = true;
            }

            if (requiresCrispSnap)
            {
                SnapTranslateToDevicePixels(notify: false);
            }

            ClearZoomAnimationTarget();
            UpdateCacheScale(CurrentTransformZoom);
            RefreshChildScalingMode();
            UpdateCursor();

            // Listeners are told only when the transform was actually written.
            if (transformChanged || requiresCrispSnap)
            {
                NotifyTransformChanged();
            }

            EndInteraction();
        }

        /// <summary>
        /// The two factors are reciprocals (1.25 * 0.8 = 1), so ZoomIn followed by ZoomOut returns
        /// to the starting zoom unless a clamp or snap intervened.
        /// </summary>
        public void ZoomIn() => ZoomByRelativeFactor(1.25); // 1.25
        public void ZoomOut() => ZoomByRelativeFactor(0.8);    // 0.8

        /// <summary>
        /// Zooms about the viewport centre with the wheel profile; a non-positive factor is
        /// ignored.
        /// </summary>
        public void ZoomByRelativeFactor(double factor)
        {
            if (factor <= 0)
                return;

            if (ZoomByFactor(factor, null, animate: true, profile: ZoomAnimationProfile.WheelZoom))
            {
                // Only a step that changed something restarts the end-of-interaction timer.
                RestartWheelInteractionTimer();
            }
        }

        // Helper for calculating zoom target
        private bool DoZoom(bool zoomIn, Point? mousePos = null, ZoomAnimationProfile profile = ZoomAnimationProfile.Default)
        {
            // Same factor pair as ZoomIn and ZoomOut.
            double factor = zoomIn ? 1.25 : 0.8;
            return ZoomByFactor(factor, mousePos, animate: true, profile: profile);
        }

        /// <summary>
        /// Resolves a factor zoom against either the live transform or the pending wheel target,
        /// begins the interaction and applies the result; returns false when nothing would change.
        /// </summary>
        private bool ZoomByFactor(double factor, Point? mousePos, bool animate, ZoomAnimationProfile profile = ZoomAnimationProfile.Default)
        {
            // Only animated wheel-profile steps chain from the pending target; precision-wheel and
            // Default steps read the live transform.
            bool hasRelativeTarget = animate && profile != ZoomAnimationProfile.Default && _hasZoomAnimationTarget;
            double currentZoom = hasRelativeTarget ? _zoomAnimationTargetScale : CurrentTransformZoom;
            double currentTx = hasRelativeTarget ? _zoomAnimationTargetTx : CurrentTranslateX;
            double currentTy = hasRelativeTarget ? _zoomAnimationTargetTy : CurrentTranslateY;

            if (!TryResolveZoomFactorTarget(currentZoom, currentTx, currentTy, factor, mousePos, out var targetZoom, out var targetTx, out var targetTy))
            {
                return false;
            }

            // Beginning the interaction before applying sets low-quality scaling and the cache
            // before the first animated frame.
            BeginInteraction();
            ApplyZoomTarget(targetZoom, targetTx, targetTy, animate, profile);
            return true;
        }

        private bool TryResolveAbsoluteZoomTarget(
            double currentZoom,
            double currentTx,
            double currentTy,
            double requestedZoom,
            out double targetZoom,
            out double targetTx,
            out double targetTy)
        {
            // Defaults describe fit, which is the result the early fit branch relies on.
            targetZoom = 1;
            targetTx = 0;
            targetTy = 0;

            // A zero or near-zero base zoom would make the ratio below infinite.
            if (currentZoom <= 0.0001)
            {
                return false;
            }

            // Requests at or below 1.005 mean fit: zoom 1 with zero offset, not a scaled offset.
            if (requestedZoom <= 1.005)
            {
                return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, 1, 0, 0);
            }

            // Example: base zoom 2 with offset 100 and request 4 gives ratio 2 and offset 200, so
            // the content at the viewport centre stays there.
            double ratio = requestedZoom / currentZoom;
            targetZoom = requestedZoom;
            targetTx = currentTx * ratio;
            targetTy = currentTy * ratio;

            return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, targetZoom, targetTx, targetTy);
        }

        private bool TryResolveZoomFactorTarget(
            double currentZoom,
            double currentTx,
            double currentTy,
            double factor,
            Point? mousePos,
            out double targetZoom,
            out double targetTx,
            out double targetTy)
        {
            // Failure results equal the input, so callers that ignore the return value see no
            // change.
            targetZoom = currentZoom;
            targetTx = currentTx;
            targetTy = currentTy;

            if (currentZoom <= 0.0001 || factor <= 0)
            {
                return false;
            }

            // Clamped first, then snapped; the snap can only land on a 1:1 value below the
            // maximum, so the result stays in range.
            double nextZoom = SnapStepToOneToOne(currentZoom, Math.Clamp(currentZoom * factor, MinZoom, _maxZoom));

            // Example: 1.2 * 0.8 = 0.96 snaps to fit; at fit already, 0.8 also resolves to fit,
            // HasMeaningfulTransformDelta returns false and zoom-out stops at 1.
            if (nextZoom < currentZoom && nextZoom <= 1.005)
            {
                targetZoom = 1;
                targetTx = 0;
                targetTy = 0;
                return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, targetZoom, targetTx, targetTy);
            }

            // Reached at the maximum zoom when the clamp leaves the value unchanged.
            if (Math.Abs(nextZoom - currentZoom) < 0.0001)
            {
                return false;
            }

            // The anchor math keeps the content under the cursor still; with no anchor the
            // viewport centre stays fixed.
            var ratio = nextZoom / currentZoom;
            targetZoom = nextZoom;
            (targetTx, targetTy) = ResolveAnchoredTranslate(
                currentTx,
                currentTy,
                ratio,
                mousePos,
                ActualWidth,
                ActualHeight);

            return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, targetZoom, targetTx, targetTy);
        }

        /// <summary>
        /// Like the factor resolver, but against the live transform only, without the 1:1 snap, and
        /// with the finger translation added to the anchored offset.
        /// </summary>
        private bool TryResolvePinchTransform(
            double scaleFactor,
            Point manipulationOrigin,
            Vector translation,
            out double targetZoom,
            out double targetTx,
            out double targetTy)
        {
            double currentZoom = CurrentTransformZoom;
            double currentTx = CurrentTranslateX;
            double currentTy = CurrentTranslateY;
            targetZoom = currentZoom;
            targetTx = currentTx;
            targetTy = currentTy;

            if (currentZoom <= 0.0001 || scaleFactor <= 0)
            {
                return false;
            }

            // Pinch is continuous, so the zoom follows the fingers without stopping at 1:1.
            double nextZoom = Math.Clamp(currentZoom * scaleFactor, MinZoom, _maxZoom);

            if (nextZoom < currentZoom && nextZoom <= 1.005)
            {
                targetZoom = 1;
                targetTx = 0;
                targetTy = 0;
                return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, targetZoom, targetTx, targetTy);
            }

            var ratio = nextZoom / currentZoom;
            targetZoom = nextZoom;
            (targetTx, targetTy) = ResolveAnchoredTranslate(
                currentTx,
                currentTy,
                ratio,
                manipulationOrigin,
                ActualWidth,
                ActualHeight,
                translation);

            return HasMeaningfulTransformDelta(currentZoom, currentTx, currentTy, targetZoom, targetTx, targetTy);
        }

        private void ApplyZoomTarget(double targetScale, double targetTx, double targetTy, bool animate, ZoomAnimationProfile profile = ZoomAnimationProfile.Default)
        {
            // Wheel-profile targets are remembered for chaining; any other application drops a
            // pending target so it cannot be reused later.
            if (profile != ZoomAnimationProfile.Default)
            {
                RememberZoomAnimationTarget(targetScale, targetTx, targetTy);
            }
            else
            {
                ClearZoomAnimationTarget();
            }

            if (animate)
            {
                AnimateZoomTo(targetScale, targetTx, targetTy, profile);
            }
            else
            {
                // Immediate path, as used by precision wheels: every state is updated in one go
                // with a single notification.
                StopAnimations();
                SetTransformState(targetScale, targetTx, targetTy, notify: false);
                CurrentZoom = targetScale;
                UpdateCacheScale(targetScale);
                RefreshChildScalingMode();
                UpdateCursorForZoom(targetScale);
                NotifyTransformChanged();
            }
        }

        /// <summary>
        /// Starts or retargets the frame animation toward a target, or applies it at once when
        /// animations are off or nothing would move.
        /// </summary>
        private void AnimateZoomTo(double targetScale, double targetTx, double targetTy, ZoomAnimationProfile profile = ZoomAnimationProfile.Default)
        {
            if (profile == ZoomAnimationProfile.Default)
            {
                ClearZoomAnimationTarget();
            }

            // A zoom cancels a mouse pan and releases capture, because the pan's start offset no
            // longer matches the new zoom.
            if (_isPanning)
            {
                _isPanning = false;
                ReleaseMouseCapture();
            }

            // Dropping the prime lets the cache follow the animation's scale instead of the
            // warm-up cap.
            ClearRasterCachePrime();

            if (!UseAnimations)
            {
                StopAnimations();
                SetTransformState(targetScale, targetTx, targetTy, notify: false);
                CurrentZoom = targetScale;
                UpdateCacheScale(targetScale);
                RefreshChildScalingMode();
                UpdateCursorForZoom(targetScale);
                NotifyTransformChanged();
                return;
            }

            // A retarget is a wheel-profile request arriving while an animation runs; it selects
            // the retarget duration and easing.
            bool isRetarget = _isTransformAnimating && profile != ZoomAnimationProfile.Default;

            StopAnimations();

            // Starting from the live transform instead of the old target means a retarget
            // continues smoothly from where the content is now.
            _animStartScale = CurrentTransformZoom;
            _animStartTx = CurrentTranslateX;
            _animStartTy = CurrentTranslateY;
            _animTargetScale = targetScale;
            _animTargetTx = targetTx;
            _animTargetTy = targetTy;

            (_currentAnimationDuration, _currentAnimationEase) = GetAnimationSettings(profile, isRetarget);

            // Nothing to animate — apply and finish instead of running a no-op frame loop.
            if (Math.Abs(_animTargetScale - _animStartScale) < 0.0001
                && Math.Abs(_animTargetTx - _animStartTx) < 0.01
                && Math.Abs(_animTargetTy - _animStartTy) < 0.01)
            {
                SetTransformState(targetScale, targetTx, targetTy, notify: false);
                CurrentZoom = targetScale;
                UpdateCacheScale(targetScale);
                RefreshChildScalingMode();
                UpdateCursorForZoom(targetScale);
                NotifyTransformChanged();
                return;
            }

            // From here OnTransformAnimationFrame runs once per WPF render pass until the target
            // is reached or the animation is stopped.
            _animationStartTime = DateTime.UtcNow;
            _isTransformAnimating = true;
            RefreshChildScalingMode();

            // Unsubscribing first guarantees a single subscription, so frames are not processed
            // twice.
            CompositionTarget.Rendering -= OnTransformAnimationFrame;
            CompositionTarget.Rendering += OnTransformAnimationFrame;
        }

        /// <summary>
        /// Leaves the transform where the last frame put it; callers that need the final value
        /// write it themselves.
        /// </summary>
        private void StopAnimations()
        {
            if (!_isTransformAnimating)
            {
                return;
            }

            CompositionTarget.Rendering -= OnTransformAnimationFrame;
            _isTransformAnimating = false;
            RefreshChildScalingMode();
        }

        /// <summary>
        /// Decides whether the child carries a BitmapCache and at what RenderAtScale, from the
        /// mode, the content type, the interaction state and the zoom.
        /// </summary>
        private void UpdateCacheScale(double zoom)
        {
            if (_child is null)
                return;

            // A mouse pan alone does not need a cache because the zoom stays the same; animations,
            // pinches, wheel steps, primes and vector content do.
            bool shouldUseRasterCache = !UseExternalTransforms
                && (_isVectorContent
                    || _isTransformAnimating
                    || (_isInteracting && !_isPanning)
                    || _keepRasterCachePrimed);

            if (!shouldUseRasterCache)
            {
                // External-transform and idle modes: keep cacheMode null. At rest, the
                // presenter owns the single composited raster of the current frame, so
                // there is no second cached surface and no duplicate slot render.
                // During active native-transform interaction, hold a raster cache until
                // the transform settles so WPF's retained visual is not rebuilt/blurry
                // at each transition endpoint.
                if (_child.CacheMode is not null)
                    _child.CacheMode = null;
                _lastCacheScale = RasterMinCacheScale;
                _rasterCacheWarmupUntilUtc = DateTime.MinValue;
                return;
            }

            // The cache is created only when missing; later calls adjust the existing one.
            if (_child.CacheMode is not BitmapCache cache)
            {
                // For vector content the cache is a device-pixel hint only — the
                // viewbox re-rasters for sharpness.
                double initialScale = _isVectorContent ? RasterMinCacheScale : RasterWarmupCacheScale;
                // Raster content starts at the warm-up scale and its warm-up window opens now;
                // vector content has no warm-up.
                cache = new BitmapCache
                {
                    EnableClearType = false,
                    RenderAtScale = initialScale,
                    SnapsToDevicePixels = true
                };
                _child.CacheMode = cache;
                _lastCacheScale = initialScale;
                _rasterCacheWarmupUntilUtc = _isVectorContent
                    ? DateTime.MinValue
                    : DateTime.UtcNow + RasterCacheWarmupDuration;
            }

            // Bitmap/video/GIF content is still cached because presenters remain
            // WPF-backed for media playback. Attach the cache at a cheap warm-up
            // scale first; display/capture smoothing then renders the
            // fast path directly. Vector content (SvgViewbox) is excluded to
            // preserve crisp gradient/text rasterisation.
            double cacheScaleCap = _isVectorContent ? double.MaxValue : GetRasterCacheScaleCap();
            // Examples: raster at zoom 3.2 with a cap of 4 gives ceil 4, so 4; raster at zoom 1
            // gives 2; vector at zoom 7.3 gives 8 with no cap.
            double newScale = _isVectorContent
                ? Math.Max(RasterMinCacheScale, Math.Ceiling(zoom))
                : (zoom <= 1.01
                    ? RasterMinCacheScale
                    : Math.Min(cacheScaleCap, Math.Max(RasterMinCacheScale, Math.Ceiling(zoom))));

            // A primed but idle cache stays at the warm-up scale so priming stays cheap.
            if (!_isVectorContent && _keepRasterCachePrimed && !_isInteracting)
            {
                newScale = Math.Min(newScale, RasterWarmupCacheScale);
            }

            // For 120 ms after creation the scale is held at 1.25 even when zoomed in, so the
            // first rasterisation costs less.
            if (!_isVectorContent && _rasterCacheWarmupUntilUtc > DateTime.UtcNow)
            {
                newScale = Math.Min(newScale, RasterWarmupCacheScale);
            }

            // RenderAtScale changes force a re-render of the cache, so changes below 0.01 are
            // ignored.
            if (Math.Abs(newScale - _lastCacheScale) > 0.01)
            {
                cache.RenderAtScale = newScale;
                _lastCacheScale = newScale;
            }
        }

        /// <summary>
        /// Largest raster cache scale allowed by the byte budget for this viewport size, kept
        /// between 2 and 4 in quarter steps.
        /// </summary>
        private double GetRasterCacheScaleCap()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return RasterMaxCacheScale;
            }

            var dpi = VisualTreeHelper.GetDpi(this);
            // Scales below 1 are treated as 1, and each dimension is at least one pixel.
            double physicalWidth = Math.Max(1, ActualWidth * Math.Max(dpi.DpiScaleX, 1));
            double physicalHeight = Math.Max(1, ActualHeight * Math.Max(dpi.DpiScaleY, 1));
            double physicalArea = physicalWidth * physicalHeight * 4;

            if (physicalArea <= 0)
            {
                return RasterMaxCacheScale;
            }

            // Example: a 3840 x 2160 physical viewport gives an area times four of 33,177,600; the
            // budget divided by that is about 6.07, whose root is about 2.46.
            double budgetScale = Math.Sqrt(RasterCacheBudgetBytes / physicalArea);
            // Continuing the example: 2.46 lies in [2, 4], times 4 is 9.85, floor 9, divided by 4
            // gives a cap of 2.25.
            return Math.Floor(Math.Max(RasterMinCacheScale, Math.Min(RasterMaxCacheScale, budgetScale)) * 4) / 4;
        }

        /// <summary>
        /// Alt always wins and means navigate; Ctrl forces zoom; otherwise the wheel mode decides.
        /// </summary>
        private bool ShouldNavigateViaWheel()
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                return true;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return false;
            return MouseWheelMode == MouseWheelMode.Navigate;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsZoomEnabled)
                return;

                // The event is left unhandled so a parent can use the wheel to navigate.
                if (ShouldNavigateViaWheel())
                    return;

            // Precision devices zoom continuously without animation; standard detents animate one
            // wheel-profile step each.
            bool isPrecisionWheel = IsPrecisionWheelDelta(e.Delta);
            Point? anchor = GetWheelZoomAnchor(e, isPrecisionWheel);

            bool didZoom;
            if (isPrecisionWheel)
            {
                // Example: a delta of 40 gives 1.25^(40/120), about 1.077; a delta of -40 gives
                // about 0.928.
                double factor = Math.Pow(1 + ZoomStep, e.Delta / StandardWheelDelta);
                didZoom = ZoomByFactor(factor, anchor, animate: false, ZoomAnimationProfile.Default);
            }
            else
            {
                // Only the sign of a standard delta is used, so a delta of 240 still zooms one
                // step of 1.25.
                didZoom = ZoomByFactor(
                    e.Delta > 0 ? 1.25 : 0.8,
                    anchor,
                    animate: true,
                    ZoomAnimationProfile.WheelZoom);
            }

            if (didZoom)
            {
                RestartWheelInteractionTimer();
            }

            // Marked handled even when nothing changed, so at a zoom limit the wheel does not
            // scroll a parent.
            e.Handled = true;
            return;
        }

        private Point? GetWheelZoomAnchor(MouseWheelEventArgs e, bool isPrecisionWheel)
        {
            // Standard wheel zoom anchors to the cursor. Precision wheels, and zooming
            // while the cursor is hidden, stay centered.
            return isPrecisionWheel || Mouse.OverrideCursor == Cursors.None
                ? null
                : e.GetPosition(this);
        }

        /// <summary>
        /// Runs on the tunnelling event so double clicks are caught before the bubbling handler can
        /// start a pan.
        /// </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_child is null)
                return;

            // The single click of a double click has already been handled by
            // OnMouseLeftButtonDown, which may have started a pan.
            if (e.ClickCount == 2)
            {
                // Any double-click on the image (fit or zoomed) toggles fit <-> 1:1.
                DoubleClickToggle?.Invoke();
                e.Handled = true;
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_child is null)
                return;
                
            // Set by the preview handler on a double click.
            if (e.Handled) return;

            if (!IsZoomEnabled)
                return;

            // At or below fit there is nothing to pan, and the press stays free for other
            // handlers.
            if (CurrentTransformZoom <= 1.01)
                return;

            // A press stops any running zoom so the pan starts from the visible position.
            StopWheelInteractionTimer();
            ClearZoomAnimationTarget();
            StopAnimations();
            _panStart = e.GetPosition(this);
            _panStartTx = CurrentTranslateX;
            _panStartTy = CurrentTranslateY;
            _isPanning = true;
            _panInteractionStarted = false;
            this.Cursor = Cursors.Hand;
            // Capture keeps move and up events arriving when the cursor leaves the border during a
            // drag.
            this.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning)
                return;

            _isPanning = false;
            // Read before the reset, since the snap below depends on whether a drag really
            // happened.
            bool panStarted = _panInteractionStarted;
            _panInteractionStarted = false;
            ReleaseMouseCapture();

            StopWheelInteractionTimer();

            if (panStarted)
            {
                // Snapping the final offset to whole device pixels keeps the resting image sharp.
                SnapTranslateToDevicePixels(notify: true);
            }

            UpdateCursor();
            EndInteraction();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_child is null)
                return;

            if (_isPanning)
            {
                Point p = e.GetPosition(this);
                double dx = p.X - _panStart.X;
                double dy = p.Y - _panStart.Y;

                // Example: a move of (3, 2) is 13 squared DIPs, under 16, so it is ignored; (3, 3)
                // is 18 and starts the pan.
                if (!_panInteractionStarted)
                {
                    const double thresholdSq = PanStartThresholdDip * PanStartThresholdDip;
                    if (dx * dx + dy * dy < thresholdSq)
                    {
                        return;
                    }

                    _panInteractionStarted = true;
                    BeginInteraction();
                }

                // Offset is start plus delta, clamped to the pan limits on every move.
                SetTranslateState(_panStartTx + dx, _panStartTy + dy);
                NotifyTransformChanged();
            }
        }

        // Touchpad / pinch gestures
        private void OnManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            // A new manipulation cancels wheel timers, pending targets and animations so touch
            // takes over from the visible state.
            _isPinching = false;
            StopWheelInteractionTimer();
            ClearZoomAnimationTarget();
            StopAnimations();
            e.Handled = true;
        }

        /// <summary>
        /// A scale change is applied as a pinch about the manipulation origin; a translation only
        /// while zoomed above fit pans the content.
        /// </summary>
        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (_child is null || !IsZoomEnabled)
                return;

            var delta = e.DeltaManipulation;

            // Below 0.001 away from 1 on both axes counts as a pure translation.
            bool scaleChanged = Math.Abs(delta.Scale.X - 1) > 0.001 || Math.Abs(delta.Scale.Y - 1) > 0.001;

            if (scaleChanged)
            {
                // The two axis scales are averaged so the zoom stays uniform.
                var scaleFactor = (delta.Scale.X + delta.Scale.Y) * 0.5;

                // Handled even when nothing changes, so the gesture is not passed on.
                if (!TryResolvePinchTransform(scaleFactor, e.ManipulationOrigin, delta.Translation, out var targetZoom, out var targetTx, out var targetTy))
                {
                    e.Handled = true;
                    return;
                }

                // Applied directly on each delta, without animation, so the content tracks the
                // fingers.
                _isPinching = true;
                BeginInteraction();
                SetTransformState(targetZoom, targetTx, targetTy, notify: false);
                CurrentZoom = targetZoom;
                UpdateCacheScale(targetZoom);
                NotifyTransformChanged();
            }
            else if (CurrentTransformZoom > 1.01 && (Math.Abs(delta.Translation.X) >= 0.001 || Math.Abs(delta.Translation.Y) >= 0.001))
            {
                // While at or below fit the deltas are not applied; the total translation is read
                // at completion to detect swipes.
                BeginInteraction();
                SetTranslateState(
                    CurrentTranslateX + delta.Translation.X,
                    CurrentTranslateY + delta.Translation.Y);
                NotifyTransformChanged();
            }

            e.Handled = true;
        }

        private void OnManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (_child is null)
                return;

            // A pinch that ends below 1.05 animates back to fit; otherwise the offset is snapped
            // and the interaction ends.
            if (_isPinching)
            {
                _isPinching = false;

                if (CurrentTransformZoom < OneToOneSnapMinZoom)
                {
                    AnimateZoomTo(1.0, 0, 0, ZoomAnimationProfile.Default);
                    RequestInteractionEndAfterAnimation();
                }
                else
                {
                    SnapTranslateToDevicePixels(notify: true);
                    EndInteraction();
                }

                return;
            }

            // At fit the gesture was a swipe or an aborted drag, classified by its total
            // translation.
            if (CurrentTransformZoom <= 1.01)
            {
                double dx = e.TotalManipulation.Translation.X;
                double dy = e.TotalManipulation.Translation.Y;

                double absDx = Math.Abs(dx);
                double absDy = Math.Abs(dy);

                // UP swipe (close image back)
                if (dy < 0 && absDy > absDx * 1.2 && absDy > SwipeCloseThreshold)
                {
                    // Keep the base ZoomBorder generic; the host decides what
                    // closing means.
                    SwipeClose?.Invoke();
                    EndInteraction();
                }
                else if (absDx > SwipeNavigateThreshold && absDx > absDy * 1.2)
                {
                    // Example: dx = -120 and dy = 30 passes both tests (120 > 80 and 120 > 36) and
                    // raises SwipeLeft; the view is then eased back to fit.
                    if (dx < 0) SwipeLeft?.Invoke(); else SwipeRight?.Invoke();
                    AnimateZoomTo(1.0, 0, 0, ZoomAnimationProfile.Default);
                    RequestInteractionEndAfterAnimation();
                }
                else
                {
                    // Too short or too diagonal to be a swipe, so the view just returns to fit.
                    AnimateZoomTo(1.0, 0, 0, ZoomAnimationProfile.Default);
                    RequestInteractionEndAfterAnimation();
                }
            }
            else if (CurrentTransformZoom > 1.01)
            {
                // A zoomed manipulation was a pan; its final offset is snapped to device pixels.
                SnapTranslateToDevicePixels(notify: true);
                EndInteraction();
            }
        }

        private void BeginInteraction()
        {
            if (_isInteracting)
                return;

            // An interaction overrides the prime hold, since the cache now follows the interaction
            // instead.
            ClearRasterCachePrime();
            _isInteracting = true;
            // Switches to low-quality scaling and refreshes the cache before listeners hear the
            // start.
            RefreshChildScalingMode();
            InteractionStarted?.Invoke();
        }

        private void EndInteraction()
        {
            if (!_isInteracting)
                return;

            _isInteracting = false;
            // Restores high-quality scaling and lets the cache go before listeners hear the end.
            RefreshChildScalingMode();
            InteractionEnded?.Invoke();
        }

        private void NotifyTransformChanged()
        {
            TransformChanged?.Invoke(CurrentTransformZoom, CurrentTranslateX, CurrentTranslateY);
        }

        /// <summary>
        /// These read whichever state is active, so the rest of the code does not branch on the
        /// mode.
        /// </summary>
        private double CurrentTransformZoom => UseExternalTransforms ? _externalScale : _scale.ScaleX;
        private double CurrentTranslateX => UseExternalTransforms ? _externalTranslateX : _translate.X;
        private double CurrentTranslateY => UseExternalTransforms ? _externalTranslateY : _translate.Y;

        // ── Pan bounds ──────────────────────────────────────────────────
        private (double X, double Y) ClampTranslate(double zoom, double translateX, double translateY)
        {
            // Preserve the crop-away style pan bounds when contentSizeProvider is available:
            // while zoomed in, part of the content may be hidden, the rest must keep
            // the content overlapping the viewport.
            // Without contentSizeProvider, fall back to clamping
            // against the element's RenderSize.
            if (!TryGetContentPanLimits(zoom, out double limitX, out double limitY))
            {
                // Without usable sizes the offset is left unclamped.
                return (translateX, translateY);
            }

            return (
                Math.Clamp(translateX, -limitX, limitX),
                Math.Clamp(translateY, -limitY, limitY));
        }

        /// <summary>
        /// Computes how far the content may be moved from centre at a zoom so that part of it stays
        /// in the viewport.
        /// </summary>
        private bool TryGetContentPanLimits(double zoom, out double limitX, out double limitY)
        {
            limitX = 0;
            limitY = 0;

            double viewportW = ActualWidth;
            double viewportH = ActualHeight;

            if (viewportW <= 0 || viewportH <= 0 || zoom <= 0.0001)
            {
                return false;
            }

            double naturalW = 0;
            double naturalH = 0;

            // The provider wins when it returns positive sizes; otherwise the child's layout size
            // is used.
            if (ContentSizeProvider is { } provider)
            {
                (naturalW, naturalH) = provider();
            }

            if (naturalW <= 0 || naturalH <= 0)
            {
                if (_child is not null)
                {
                    naturalW = _child.RenderSize.Width;
                    naturalH = _child.RenderSize.Height;
                }
            }

            if (naturalW <= 0 || naturalH <= 0)
            {
                return false;
            }

            // Example: content 1000 x 800, zoom 2, viewport 800 x 600: zoomed width 2000, kept
            // width min(2000, 800) * 0.2 = 160, limit X = (2000 + 800) / 2 - 160 = 1240.
            double zoomedW = naturalW * zoom;
            double zoomedH = naturalH * zoom;
            double configuredWidth = Math.Min(zoomedW, viewportW) * PanMinimumVisibleFraction;
            double configuredHeight = Math.Min(zoomedH, viewportH) * PanMinimumVisibleFraction;

            // At that limit the content's edge overlaps the viewport by exactly the kept width;
            // Max(0, ...) stops the limit going negative.
            limitX = Math.Max(0, (zoomedW + viewportW) * 0.5 - configuredWidth);
            limitY = Math.Max(0, (zoomedH + viewportH) * 0.5 - configuredHeight);
            return true;
        }

        /// <summary>
        /// Clamps against the zoom being set, not the current one, so the limit matches the new
        /// size.
        /// </summary>
        private void SetTransformState(double zoom, double translateX, double translateY, bool notify)
        {
            var clamped = ClampTranslate(zoom, translateX, translateY);
            translateX = clamped.X;
            translateY = clamped.Y;

            if (UseExternalTransforms)
            {
                _externalScale = zoom;
                _externalTranslateX = translateX;
                _externalTranslateY = translateY;
            }
            else
            {
                _scale.ScaleX = zoom;
                _scale.ScaleY = zoom;
                _translate.X = translateX;
                _translate.Y = translateY;
            }

            if (notify)
                NotifyTransformChanged();
        }

        /// <summary>
        /// Clamps against the current zoom; used by pans and pixel snapping, which do not change
        /// zoom and do not notify.
        /// </summary>
        private void SetTranslateState(double translateX, double translateY)
        {
            var clamped = ClampTranslate(CurrentTransformZoom, translateX, translateY);
            translateX = clamped.X;
            translateY = clamped.Y;

            if (UseExternalTransforms)
            {
                _externalTranslateX = translateX;
                _externalTranslateY = translateY;
            }
            else
            {
                _translate.X = translateX;
                _translate.Y = translateY;
            }
        }

        /// <summary>
        /// Rounds the offset to whole device pixels for sharp raster output; skipped for vector
        /// content and in external mode.
        /// </summary>
        private void SnapTranslateToDevicePixels(bool notify)
        {
            if (_child is null || UseExternalTransforms || _isVectorContent)
                return;

            var dpi = VisualTreeHelper.GetDpi(this);
            // A missing or zero DPI scale falls back to one DIP per pixel.
            double dipsPerPixelX = dpi.DpiScaleX > 0 ? 1d / dpi.DpiScaleX : 1d;
            double dipsPerPixelY = dpi.DpiScaleY > 0 ? 1d / dpi.DpiScaleY : 1d;

            // Example: at 150% DPI one pixel is 0.667 DIP; offset 10.3 is 15.45 pixels, rounds to
            // 15, and becomes 10.0 DIP.
            double snappedTx = Math.Round(CurrentTranslateX / dipsPerPixelX) * dipsPerPixelX;
            double snappedTy = Math.Round(CurrentTranslateY / dipsPerPixelY) * dipsPerPixelY;

            // No write and no notification when the offset is already on the grid.
            if (Math.Abs(snappedTx - CurrentTranslateX) < 0.001 &&
                Math.Abs(snappedTy - CurrentTranslateY) < 0.001)
                return;

            SetTranslateState(snappedTx, snappedTy);

            if (notify)
                NotifyTransformChanged();
        }

        // --- FRAME-BASED CONTROLLER ---
        private void OnTransformAnimationFrame(object? sender, EventArgs e)
        {
            // A frame can still arrive after StopAnimations unsubscribed during the same pass.
            if (!_isTransformAnimating)
                return;

            var elapsed = (DateTime.UtcNow - _animationStartTime).TotalMilliseconds;
            var durationMs = _currentAnimationDuration.TotalMilliseconds;

            // A zero duration completes on the first frame.
            double t = durationMs <= 0 ? 1.0 : Math.Clamp(elapsed / durationMs, 0, 1);
            // Example: 300 ms into 600 ms gives t = 0.5, and cubic ease-out gives 1 - 0.5^3 =
            // 0.875 of the way.
            double progress = _currentAnimationEase.Ease(t);

            double currentScale = Lerp(_animStartScale, _animTargetScale, progress);
            double currentTx = Lerp(_animStartTx, _animTargetTx, progress);
            double currentTy = Lerp(_animStartTy, _animTargetTy, progress);

            // Each frame is clamped to the pan limits of that frame's zoom.
            SetTransformState(currentScale, currentTx, currentTy, notify: false);

            // Skipping tiny changes avoids property-change work on frames where the zoom barely
            // moves.
            if (Math.Abs(CurrentZoom - currentScale) > 0.0001)
                CurrentZoom = currentScale;

            UpdateCacheScale(currentScale);
            UpdateCursorForZoom(currentScale);
            NotifyTransformChanged();

            if (t >= 1.0)
            {
                // The last frame writes the exact target values so easing error cannot leave the
                // transform slightly off.
                SetTransformState(_animTargetScale, _animTargetTx, _animTargetTy, notify: false);
                SnapTranslateToDevicePixels(notify: false);
                CurrentZoom = _animTargetScale;
                UpdateCacheScale(_animTargetScale);
                UpdateCursorForZoom(_animTargetScale);
                NotifyTransformChanged();
                // Stopping before the end check makes the animation flag false, which
                // TryEndInteractionAfterAnimation relies on.
                StopAnimations();
                TryEndInteractionAfterAnimation();
            }
        }

        private void RestartWheelInteractionTimer()
        {
            // A new wheel step cancels any deferred end, so the interaction waits for the fresh
            // timer.
            _endInteractionWhenAnimationStops = false;
            _wheelInteractionTimer.Stop();
            _wheelInteractionTimer.Start();
        }

        private void StopWheelInteractionTimer()
        {
            _wheelInteractionTimer.Stop();
            _endInteractionWhenAnimationStops = false;
        }

        /// <summary>
        /// After the quiet period, ends the interaction, or defers the end to the animation frame
        /// loop if motion is still going.
        /// </summary>
        private void OnWheelInteractionTimerTick(object? sender, EventArgs e)
        {
            _wheelInteractionTimer.Stop();

            // The flag is read again when the animation finishes; for a pan or pinch their own
            // handlers end the interaction instead.
            if (_isTransformAnimating || _isPanning || _isPinching)
            {
                _endInteractionWhenAnimationStops = true;
                return;
            }

            _endInteractionWhenAnimationStops = false;
            EndInteraction();
        }

        /// <summary>
        /// Ends the interaction now, or after the running animation reaches its target.
        /// </summary>
        private void RequestInteractionEndAfterAnimation()
        {
            if (_isTransformAnimating)
            {
                _endInteractionWhenAnimationStops = true;
                return;
            }

            _endInteractionWhenAnimationStops = false;
            EndInteraction();
        }

        private void TryEndInteractionAfterAnimation()
        {
            // Any of these means input is still active, so the end is left to the timer or gesture
            // handler.
            if (!_endInteractionWhenAnimationStops || _wheelInteractionTimer.IsEnabled || _isPanning || _isPinching)
            {
                return;
            }

            _endInteractionWhenAnimationStops = false;
            EndInteraction();
        }

        private void RefreshChildScalingMode()
        {
            if (_child is null || UseExternalTransforms)
                return;

            // Panning only moves the image, so it keeps high-quality scaling; scale changes use
            // low quality while they run.
            bool preferLowCostScaling = _isTransformAnimating || (_isInteracting && !_isPanning);
            RenderOptions.SetBitmapScalingMode(_child, preferLowCostScaling
                ? BitmapScalingMode.LowQuality
                : BitmapScalingMode.HighQuality);

            // Cache rules depend on the same flags, so they are refreshed together.
            UpdateCacheScale(CurrentTransformZoom);
        }

        /// <summary>
        /// Thresholds match the no-op test in AnimateZoomTo: 0.0001 for zoom and 0.01 DIP for
        /// offsets.
        /// </summary>
        private static bool HasMeaningfulTransformDelta(double currentZoom, double currentTx, double currentTy, double targetZoom, double targetTx, double targetTy)
        {
            return Math.Abs(targetZoom - currentZoom) >= 0.0001
                || Math.Abs(targetTx - currentTx) >= 0.01
                || Math.Abs(targetTy - currentTy) >= 0.01;
        }

        /// <summary>
        /// Scales the offset by the zoom ratio, then shifts it so the anchor point stays under the
        /// cursor; extra translation is added for pinches.
        /// </summary>
        internal static (double X, double Y) ResolveAnchoredTranslate(
            double currentTx,
            double currentTy,
            double ratio,
            Point? anchor,
            double viewportWidth,
            double viewportHeight,
            Vector translation = default)
        {
            // Without an anchor this keeps the viewport centre fixed.
            double targetTx = currentTx * ratio + translation.X;
            double targetTy = currentTy * ratio + translation.Y;

            if (!anchor.HasValue)
            {
                return (targetTx, targetTy);
            }

            // Example: viewport 800 x 600 with the anchor at (600, 300) gives ax = 200, ay = 0;
            // ratio 1.25 from offset 0 gives 200 * (1 - 1.25) = -50.
            double ax = anchor.Value.X - (viewportWidth / 2d);
            double ay = anchor.Value.Y - (viewportHeight / 2d);
            targetTx += ax * (1 - ratio);
            targetTy += ay * (1 - ratio);

            return (targetTx, targetTy);
        }

        private void RememberZoomAnimationTarget(double zoom, double translateX, double translateY)
        {
            // Only the wheel-profile path records a target.
            _zoomAnimationTargetScale = zoom;
            _zoomAnimationTargetTx = translateX;
            _zoomAnimationTargetTy = translateY;
            _hasZoomAnimationTarget = true;
        }

        private void ClearZoomAnimationTarget()
        {
            _hasZoomAnimationTarget = false;
            // The fields are reset to the live transform so any stale read sees the current state.
            _zoomAnimationTargetScale = CurrentTransformZoom;
            _zoomAnimationTargetTx = CurrentTranslateX;
            _zoomAnimationTargetTy = CurrentTranslateY;
        }

        private static (TimeSpan, IEasingFunction) GetAnimationSettings(ZoomAnimationProfile profile, bool isRetarget)
        {
            // Non-wheel profiles get the 160 ms default, and retargeting applies only to the wheel
            // profile.
            return profile switch
            {
                ZoomAnimationProfile.WheelZoom =>
                    (isRetarget ? WheelRetargetAnimDuration : WheelAnimDuration,
                     isRetarget ? WheelRetargetEase : WheelEase),
                _ => (DefaultAnimDuration, DefaultEase)
            };
        }

        /// <summary>
        /// Example: deltas 120, -240 and 360 are standard; 40 or -15 are precision.
        /// </summary>
        private static bool IsPrecisionWheelDelta(int delta)
        {
            // Standard desktop wheels report multiples of 120. Trackpads/precision wheels
            // send smaller, sub-detent deltas and behave better with their raw delta treatment.
            return !(Math.Abs(delta) % StandardWheelDelta == 0);
        }

        /// <summary>
        /// t = 0 gives from and t = 1 gives to; eased values are in [0, 1] here, so the result
        /// stays between the two.
        /// </summary>
        private static double Lerp(double from, double to, double t)
        {
            return from + ((to - from) * t);
        }
    }
}
