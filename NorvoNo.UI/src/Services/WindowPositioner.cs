/*
 * Places a window at the bottom-right of a work area with a margin, and checks whether a window at
 * a given position shows enough of itself on screen.
 */
using System.Windows;

namespace NorvoNo.UI.Services;

public static class WindowPositioner
{
    public const double EdgeMarginPx = 16.0;
    public const double MinVisiblePx = 50.0;

    public static (double Left, double Top) ComputePosition(
        Rect workArea,
        double windowWidth,
        double windowHeight)
    {
        // Example: work area 1920×1040 at the origin, window 400×600 gives left 1920−400−16 = 1504
        // and top 1040−600−16 = 424.
        var left = workArea.Right - windowWidth - EdgeMarginPx;
        var top = workArea.Bottom - windowHeight - EdgeMarginPx;

        // A window larger than the area is pinned to its left or top edge instead of going
        // off-screen.
        left = Math.Max(workArea.Left, left);
        top = Math.Max(workArea.Top, top);

        return (left, top);
    }

    public static Rect GetPrimaryWorkArea()
    {
        return SystemParameters.WorkArea;
    }

    public static bool IsPositionVisible(
        Rect workArea,
        double left,
        double top,
        double windowWidth,
        double windowHeight)
    {
        // Overlap width; it is negative when the window lies wholly outside. Example: left 1900,
        // width 400, right edge 1920 gives 20, below 50, so not visible.
        var visibleWidth = Math.Min(left + windowWidth, workArea.Right) - Math.Max(left, workArea.Left);
        var visibleHeight = Math.Min(top + windowHeight, workArea.Bottom) - Math.Max(top, workArea.Top);
        return visibleWidth >= MinVisiblePx && visibleHeight >= MinVisiblePx;
    }
}
