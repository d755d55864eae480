/*
 * Opens a context menu either anchored above a given element or at the mouse pointer. It also
 * reports whether a menu is open for a particular anchor, so callers can toggle it. Every method
 * ignores a null menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ember.Infrastructure;

internal static class ViewerContextMenuPlacementHelper
{
    internal static bool IsOpenForPlacementTarget(ContextMenu? menu, UIElement placementTarget)
    {
        return menu?.IsOpen == true && ReferenceEquals(menu.PlacementTarget, placementTarget);
    }

    internal static void OpenMoreMenu(ContextMenu? menu, UIElement placementTarget)
    {
        if (menu is null)
        {
            return;
        }

        menu.PlacementTarget = placementTarget;
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }

    internal static void OpenPointerMenu(ContextMenu? menu)
    {
        if (menu is null || menu.IsOpen)
        {
            return;
        }

        ResetToPointerPlacement(menu);
        menu.IsOpen = true;
    }

    internal static void ResetToPointerPlacement(ContextMenu? menu)
    {
        if (menu is null)
        {
            return;
        }

        // Clearing the target undoes an anchor set by OpenMoreMenu, so the next open follows the
        // pointer instead of the earlier element.
        menu.PlacementTarget = null;
        menu.Placement = PlacementMode.MousePoint;
    }
}
