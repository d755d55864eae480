/*
 * Judges whether a portrait image is tall enough to read in strips, measured in viewport heights
 * once it is scaled to the viewport width. Also gives the Y translation that aligns a centered
 * image's top with the viewport.
 */
using System;

namespace Ember.Infrastructure;

internal static class ViewerTallImageHeuristics
{
    internal const double ReadingFillMinViewportHeights = 3.0;

    internal static double GetWidthFitViewportHeights(
        double contentWidthDip,
        double contentHeightDip,
        double viewportWidthDip,
        double viewportHeightDip)
    {
        if (contentWidthDip <= 0 || contentHeightDip <= 0 || viewportWidthDip <= 0 || viewportHeightDip <= 0)
        {
            return 0;
        }

        // Example: 1000 by 5000 content in a 1600 by 900 viewport is 8000 DIP tall at that width,
        // about 8.9 viewport heights.
        return viewportWidthDip * (contentHeightDip / contentWidthDip) / viewportHeightDip;
    }

    internal static bool ShouldUseReadingFillBaseline(
        double contentWidthDip,
        double contentHeightDip,
        double viewportWidthDip,
        double viewportHeightDip)
    {
        if (contentWidthDip <= 0 || contentHeightDip <= 0 || viewportWidthDip <= 0 || viewportHeightDip <= 0)
        {
            return false;
        }

        // Square and landscape images never qualify, whatever their size.
        if (contentHeightDip <= contentWidthDip)
        {
            return false;
        }

        var widthFitViewportHeights = GetWidthFitViewportHeights(
            contentWidthDip,
            contentHeightDip,
            viewportWidthDip,
            viewportHeightDip);

        return widthFitViewportHeights >= ReadingFillMinViewportHeights;
    }

    internal static double GetTopAlignedTranslateY(
        double scaledContentHeightDip,
        double viewportHeightDip)
    {
        if (scaledContentHeightDip <= 0 || viewportHeightDip <= 0)
        {
            return 0;
        }

        // Half the overflow, because the image is centered; 0 when it fits.
        return Math.Max(0, (scaledContentHeightDip - viewportHeightDip) * 0.5);
    }
}
