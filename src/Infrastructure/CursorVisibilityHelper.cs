using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Ember.Infrastructure;

/// <summary>
/// Shows the cursor again after it was hidden through Mouse.OverrideCursor, and reads its screen
/// position without WPF, so it can run on any thread.
/// </summary>
public static class CursorVisibilityHelper
{
    private const int IdcArrow = 32512;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern nint LoadCursor(nint instance, nint cursorName);

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint cursor);

    public static void RestoreOverrideCursor()
    {
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Sets the native arrow at once, before WPF next asks which cursor to show.
    /// </summary>
    public static bool TryForceArrowCursor()
    {
        try
        {
            var arrow = LoadCursor(nint.Zero, IdcArrow);
            if (arrow == nint.Zero)
                return false;
            SetCursor(arrow);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The position is in physical screen pixels.
    /// </summary>
    public static bool TryGetCursorScreenPosition(out System.Windows.Point position)
    {
        position = default;
        try
        {
            if (!GetCursorPos(out var point))
                return false;
            position = new System.Windows.Point(point.X, point.Y);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
