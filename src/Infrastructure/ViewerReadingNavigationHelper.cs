/*
 * Computes vertical scroll targets for reading a tall image that is centered and moved by a Y
 * translation. TryGetVerticalReadingRange turns content height, zoom and viewport height into the
 * two translations that align the image's top or its bottom with the viewport. Those two values
 * feed TryAdvancePage and TryAdvanceWheel, which move toward the bottom by lowering Y and clamp to
 * that range. Each method returns false when no move larger than BoundaryEpsilonDip is possible.
 */
using System;

namespace Ember.Infrastructure;

internal static class ViewerReadingNavigationHelper
{
    internal const double PageAdvanceFraction = 0.85;
    internal const double WheelAdvanceFraction = 0.18;
    /// <summary>
    /// Differences of half a DIP or less count as already being at a boundary, or as no move at
    /// all.
    /// </summary>
    internal const double BoundaryEpsilonDip = 0.5;

    private const double StandardWheelDelta = 120.0;
    private const double MinimumPageAdvanceDip = 48.0;
    private const double MinimumWheelAdvanceDip = 1.0;

    internal static bool TryGetVerticalReadingRange(
        double contentHeightDip,
        double zoom,
        double viewportHeightDip,
        out double topAlignedTranslateY,
        out double bottomAlignedTranslateY)
    {
        topAlignedTranslateY = 0;
        bottomAlignedTranslateY = 0;

        if (contentHeightDip <= 0 || zoom <= 0 || viewportHeightDip <= 0)
        {
            return false;
        }

        var scaledHeightDip = contentHeightDip * zoom;
        // Half the excess, because the image is centered: content 2000 at zoom 1 in an 800
        // viewport gives 600, so top-aligned is +600 and bottom-aligned is -600.
        var overflowDip = Math.Max(0, (scaledHeightDip - viewportHeightDip) * 0.5);
        if (overflowDip <= BoundaryEpsilonDip)
        {
            return false;
        }

        topAlignedTranslateY = overflowDip;
        bottomAlignedTranslateY = -overflowDip;
        return true;
    }

    internal static bool TryAdvancePage(
        double currentTranslateY,
        double topAlignedTranslateY,
        double bottomAlignedTranslateY,
        double viewportHeightDip,
        bool forward,
        out double targetTranslateY)
    {
        targetTranslateY = currentTranslateY;
        // An inverted range is rejected; a zero-size range passes here but then fails the boundary
        // checks below.
        if (viewportHeightDip <= 0 || topAlignedTranslateY < bottomAlignedTranslateY)
        {
            return false;
        }

        // At least 48 DIP; an 800 viewport pages by 680, so going forward from 600 lands at -80,
        // and the next page is clamped to -600.
        var advanceDip = Math.Max(MinimumPageAdvanceDip, viewportHeightDip * PageAdvanceFraction);
        // Clamping first keeps an out-of-range position from producing a target outside the range.
        var clampedCurrentTranslateY = Math.Clamp(
            currentTranslateY,
            bottomAlignedTranslateY,
            topAlignedTranslateY);

        if (forward)
        {
            if (clampedCurrentTranslateY <= bottomAlignedTranslateY + BoundaryEpsilonDip)
            {
                return false;
            }

            targetTranslateY = Math.Max(bottomAlignedTranslateY, clampedCurrentTranslateY - advanceDip);
        }
        else
        {
            if (clampedCurrentTranslateY >= topAlignedTranslateY - BoundaryEpsilonDip)
            {
                return false;
            }

            targetTranslateY = Math.Min(topAlignedTranslateY, clampedCurrentTranslateY + advanceDip);
        }

        // Reports a move only when it exceeds half a DIP.
        return Math.Abs(targetTranslateY - clampedCurrentTranslateY) > BoundaryEpsilonDip;
    }

    internal static bool TryAdvanceWheel(
        double currentTranslateY,
        double topAlignedTranslateY,
        double bottomAlignedTranslateY,
        double viewportHeightDip,
        int wheelDelta,
        out double targetTranslateY,
        out bool hitBoundary)
    {
        targetTranslateY = currentTranslateY;
        // hitBoundary lets the caller tell a push against an edge already reached from input that
        // was simply ignored, such as a zero delta.
        hitBoundary = false;

        if (viewportHeightDip <= 0 || topAlignedTranslateY < bottomAlignedTranslateY || wheelDelta == 0)
        {
            return false;
        }

        var clampedCurrentTranslateY = Math.Clamp(
            currentTranslateY,
            bottomAlignedTranslateY,
            topAlignedTranslateY);
        // A negative delta scrolls forward, down the image, matching WPF's sign for rolling the
        // wheel toward the user.
        var forward = wheelDelta < 0;

        if (forward)
        {
            if (clampedCurrentTranslateY <= bottomAlignedTranslateY + BoundaryEpsilonDip)
            {
                hitBoundary = true;
                return false;
            }
        }
        else if (clampedCurrentTranslateY >= topAlignedTranslateY - BoundaryEpsilonDip)
        {
            hitBoundary = true;
            return false;
        }

        // Scales with notch count: a delta of -120 in an 800 viewport moves 144 DIP forward and
        // 240 moves 288 back; the 1 DIP minimum applies to very small deltas.
        var naturalTicks = Math.Abs(wheelDelta) / StandardWheelDelta;
        var advanceDip = Math.Max(
            MinimumWheelAdvanceDip,
            viewportHeightDip * WheelAdvanceFraction * naturalTicks);

        targetTranslateY = forward
            ? Math.Max(bottomAlignedTranslateY, clampedCurrentTranslateY - advanceDip)
            : Math.Min(topAlignedTranslateY, clampedCurrentTranslateY + advanceDip);

        return Math.Abs(targetTranslateY - clampedCurrentTranslateY) > BoundaryEpsilonDip;
    }
}
