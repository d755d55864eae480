/*
 * Computes index ranges and scroll offsets for a horizontal thumbnail strip whose items sit at a
 * fixed 43-dip stride. A visible range comes either from the scroll position or from a seed around
 * the current index. ResolveVisibleRange normalises it before the presentation window, the load
 * plan and the working set are derived from it. The presentation window keeps its previous bounds
 * until the desired band escapes them, then rebuilds with an extra buffer, and its spacer counts
 * equal the items before and after it. The wheel helpers pick a clamped target offset and then
 * ease toward it in steps until within half a dip.
 */
namespace Ember.Infrastructure;

/// <summary>
/// RequiresRebuild is false both when an existing window is reused and when there is nothing to
/// show, which is signalled by bounds of -1.
/// </summary>
internal readonly record struct ViewerFilmstripPresentationWindow(
    bool RequiresRebuild,
    int StartIndex,
    int EndIndex,
    int LeadingSpacerCount,
    int TrailingSpacerCount);

internal static class ViewerFilmstripLayoutHelper
{
    internal const int CurrentPrefetchRadius = 20;
    internal const int ImmediatePrefetchRadius = 6;
    internal const int VisiblePrefetch = 4;
    internal const int PresentationVisiblePadding = 24;
    internal const int PresentationCurrentRadius = 36;
    internal const int PresentationRebuildBuffer = 8;
    internal const double DragStartThresholdDip = 6.0;
    internal const double WheelLerpFactor = 0.28;
    private const int DefaultCurrentBackfillCount = 1;
    private const int DefaultVisibleRangeWidth = 6;
    private const double WheelStepScale = 0.36;
    private const double WheelStepMinDip = 20.0;
    private const double WheelStepMaxDip = 68.0;
    private const double ScrollTargetEpsilonDip = 0.5;
    private const double ThumbnailStrideDip = 43.0;

    /// <summary>
    /// The seed starts one item before the current index and spans up to seven items, and is
    /// trimmed only at the end; current 9 of 10 items gives start 8 and end min(9, 14) = 9, so
    /// 8..9.
    /// </summary>
    internal static ViewerFilmstripIndexRange GetSeedVisibleRange(int totalCount, int currentIndex)
    {
        if (totalCount <= 0)
        {
            return ViewerFilmstripIndexRange.Invalid;
        }

        var start = Math.Max(0, currentIndex - DefaultCurrentBackfillCount);
        var end = Math.Min(totalCount - 1, start + DefaultVisibleRangeWidth);
        return new ViewerFilmstripIndexRange(start, end);
    }

    internal static ViewerFilmstripIndexRange ResolveVisibleRange(int totalCount, int currentIndex, int visibleStart, int visibleEnd)
    {
        if (totalCount <= 0)
        {
            return ViewerFilmstripIndexRange.Invalid;
        }

        // A negative start means no measured range exists yet, so the seed around the current item
        // stands in for it.
        if (visibleStart < 0)
        {
            return GetSeedVisibleRange(totalCount, currentIndex);
        }

        var startIndex = Math.Clamp(visibleStart, 0, totalCount - 1);
        // An end before the start is replaced by the default width; start 5, end 2 in 100 items
        // gives 5..11.
        var endIndex = visibleEnd >= startIndex
            ? Math.Clamp(visibleEnd, startIndex, totalCount - 1)
            : Math.Min(totalCount - 1, startIndex + DefaultVisibleRangeWidth);
        return new ViewerFilmstripIndexRange(startIndex, endIndex);
    }

    internal static ViewerFilmstripIndexRange GetVisibleRangeFromScroll(double horizontalOffset, double viewportWidth, int totalCount)
    {
        if (totalCount <= 0 || viewportWidth <= 0)
        {
            return ViewerFilmstripIndexRange.Invalid;
        }

        var maxIndex = totalCount - 1;
        // Floor and Ceiling include partly shown thumbnails; offset 100 and width 200 give
        // floor(2.33) = 2 and ceil(6.98) = 7, so 2..7.
        var startIndex = Math.Clamp((int)Math.Floor(horizontalOffset / ThumbnailStrideDip), 0, maxIndex);
        var endIndex = Math.Clamp((int)Math.Ceiling((horizontalOffset + viewportWidth) / ThumbnailStrideDip), startIndex, maxIndex);
        return new ViewerFilmstripIndexRange(startIndex, endIndex);
    }

    internal static ViewerFilmstripPresentationWindow ResolvePresentationWindow(
        int totalCount,
        int currentIndex,
        int visibleStart,
        int visibleEnd,
        int presentedStart,
        int presentedEnd,
        bool forceRebuild)
    {
        var visibleRange = ResolveVisibleRange(totalCount, currentIndex, visibleStart, visibleEnd);
        if (!visibleRange.IsValid)
        {
            return new ViewerFilmstripPresentationWindow(false, -1, -1, 0, 0);
        }

        var desiredStart = Math.Max(0, visibleRange.Start - PresentationVisiblePadding);
        var desiredEnd = Math.Min(totalCount - 1, visibleRange.End + PresentationVisiblePadding);
        // The current item pulls the band toward itself only when it lies within 36 items of the
        // visible range, so a far-away current item does not stretch the window across the gap.
        var currentNearVisibleBand =
            currentIndex >= visibleRange.Start - PresentationCurrentRadius &&
            currentIndex <= visibleRange.End + PresentationCurrentRadius;
        if (currentNearVisibleBand)
        {
            desiredStart = Math.Min(desiredStart, Math.Max(0, currentIndex - PresentationCurrentRadius));
            desiredEnd = Math.Max(desiredEnd, Math.Min(totalCount - 1, currentIndex + PresentationCurrentRadius));
        }

        // The existing window is kept whenever it already covers the desired band, so small
        // scrolls cause no rebuild; forceRebuild skips this check.
        if (!forceRebuild &&
            presentedStart >= 0 &&
            presentedEnd >= presentedStart &&
            desiredStart >= presentedStart &&
            desiredEnd <= presentedEnd)
        {
            return new ViewerFilmstripPresentationWindow(
                false,
                presentedStart,
                presentedEnd,
                presentedStart,
                totalCount - presentedEnd - 1);
        }

        // A rebuild pads a further 8 items each side so the next few scrolls stay inside; with
        // visible 50..56, current 53 and 200 items, desired is 17..89, rebuilt is 9..97, leading 9
        // and trailing 102.
        var rebuiltStart = Math.Max(0, desiredStart - PresentationRebuildBuffer);
        var rebuiltEnd = Math.Min(totalCount - 1, desiredEnd + PresentationRebuildBuffer);
        return new ViewerFilmstripPresentationWindow(
            true,
            rebuiltStart,
            rebuiltEnd,
            rebuiltStart,
            totalCount - rebuiltEnd - 1);
    }

    /// <summary>
    /// Order of priority is the visible band from its centre outward, then current ±6, then visible
    /// ±4, then current 7..20 away; because the seen set drops repeats, each index keeps its
    /// earliest slot.
    /// </summary>
    internal static List<int> BuildLoadPlan(int totalCount, int currentIndex, int visibleStart, int visibleEnd)
    {
        var visibleRange = ResolveVisibleRange(totalCount, currentIndex, visibleStart, visibleEnd);
        if (!visibleRange.IsValid)
        {
            return [];
        }

        var maxIndex = totalCount - 1;
        var pending = new List<int>();
        var seen = new HashSet<int>();

        void AddIndex(int index)
        {
            if (index < 0 || index > maxIndex || !seen.Add(index))
            {
                return;
            }

            pending.Add(index);
        }

        var center = (visibleRange.Start + visibleRange.End) / 2;
        // This is the larger half of the band, and the lower side stops at its start, so the loop
        // walks the visible band only; visible 10..16 gives centre 13 and offsets 0..3.
        var spanHalf = visibleRange.End - center;
        for (var offset = 0; offset <= spanHalf; offset++)
        {
            AddIndex(Math.Max(visibleRange.Start, center - offset));
            AddIndex(center + offset);
        }

        for (var offset = 0; offset <= ImmediatePrefetchRadius; offset++)
        {
            AddIndex(currentIndex - offset);
            AddIndex(currentIndex + offset);
        }

        for (var index = visibleRange.Start - VisiblePrefetch; index <= visibleRange.End + VisiblePrefetch; index++)
        {
            AddIndex(index);
        }

        for (var offset = ImmediatePrefetchRadius + 1; offset <= CurrentPrefetchRadius; offset++)
        {
            AddIndex(currentIndex - offset);
            AddIndex(currentIndex + offset);
        }

        return pending;
    }

    internal static ViewerFilmstripIndexRange GetWorkingSetRange(
        int totalCount,
        int currentIndex,
        int visibleStart,
        int visibleEnd)
    {
        var visibleRange = ResolveVisibleRange(totalCount, currentIndex, visibleStart, visibleEnd);
        if (!visibleRange.IsValid)
        {
            return ViewerFilmstripIndexRange.Invalid;
        }

        // The working set is the outer hull of current ±20 and visible ±4, clamped to the list, so
        // it also spans any gap between them; current 0 with visible 100..106 gives 0..110.
        var workingSetStart = Math.Min(Math.Max(0, currentIndex - CurrentPrefetchRadius), Math.Max(0, visibleRange.Start - VisiblePrefetch));
        var workingSetEnd = Math.Max(Math.Min(totalCount - 1, currentIndex + CurrentPrefetchRadius), Math.Min(totalCount - 1, visibleRange.End + VisiblePrefetch));
        return new ViewerFilmstripIndexRange(workingSetStart, workingSetEnd);
    }

    internal static double GetMaxScrollOffset(double contentWidth, double viewportWidth)
    {
        return Math.Max(0, contentWidth - viewportWidth);
    }

    internal static double GetCenterTargetOffset(int currentIndex, double viewportWidth, double contentWidth)
    {
        // The thumbnail's left edge minus half the leftover viewport centres it; index 10 in a
        // 400-dip viewport gives 430 - 178.5 = 251.5 before clamping.
        var thumbnailLeft = currentIndex * ThumbnailStrideDip;
        var thumbnailCenterOffset = (viewportWidth - ThumbnailStrideDip) * 0.5;
        return Math.Clamp(thumbnailLeft - thumbnailCenterOffset, 0, GetMaxScrollOffset(contentWidth, viewportWidth));
    }

    internal static double GetWheelTargetOffset(int wheelDelta, double currentOffset, double existingTargetOffset, double maxOffset)
    {
        // Each wheel unit is worth 0.36 dip, clamped to 20..68; a delta of 120 gives 43.2, and a
        // positive delta lowers the offset.
        var rawStep = Math.Abs(wheelDelta) * WheelStepScale;
        var cappedStep = Math.Clamp(rawStep, WheelStepMinDip, WheelStepMaxDip);
        var direction = Math.Sign(wheelDelta);
        // NaN means no pending target, so further wheel events stack onto an unfinished target
        // instead of the live offset; a delta of 0 returns the base offset unchanged.
        var baseOffset = double.IsNaN(existingTargetOffset) ? currentOffset : existingTargetOffset;
        return Math.Clamp(baseOffset - (direction * cappedStep), 0, maxOffset);
    }

    internal static bool IsScrollTargetReached(double currentOffset, double targetOffset)
    {
        return Math.Abs(currentOffset - targetOffset) <= ScrollTargetEpsilonDip;
    }

    internal static double StepTowardWheelTarget(double currentOffset, double targetOffset)
    {
        // Each call covers 28% of the remaining distance, so it never lands exactly and relies on
        // IsScrollTargetReached to stop.
        return currentOffset + ((targetOffset - currentOffset) * WheelLerpFactor);
    }
}
