/*
 * Chooses where to put an overlay of a given size beside a selection so that it stays inside a
 * work area. Place tries four spots in a fixed order: right of the selection, then left, then
 * below, then above. It returns the first spot that fits entirely inside the work area. If none
 * fits, it takes the right-hand spot and clamps it inside the work area. The overlay is first
 * shrunk to the work area's size, so every clamp range is valid.
 */
namespace SnipLingo.Core.Layout;

public static class OverlayPlacementService
{
    public const int DefaultGap = 12;

    public static PixelRect Place(PixelRect selection, PixelSize overlaySize, PixelRect workArea, int gap = DefaultGap)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(gap);
        if (overlaySize.Width == 0 || overlaySize.Height == 0)
        {
            throw new ArgumentException("浮层尺寸必须大于零。", nameof(overlaySize));
        }
        if (workArea.IsEmpty)
        {
            throw new ArgumentException("工作区尺寸必须大于零。", nameof(workArea));
        }

        // Capping the size at the work area's size keeps workArea.Right - width at or above
        // workArea.Left, so Clamp never gets a maximum below its minimum.
        var width = Math.Min(overlaySize.Width, workArea.Width);
        var height = Math.Min(overlaySize.Height, workArea.Height);
        // The side candidates share this top, slid to stay on screen. With a work area of 0..1080
        // high, a 200-high overlay and a selection top of 950, top becomes 880.
        var top = Clamp(selection.Top, workArea.Top, workArea.Bottom - height);
        var left = Clamp(selection.Left, workArea.Left, workArea.Right - width);
        PixelRect[] candidates =
        [
            new PixelRect(selection.Right + gap, top, width, height),
            new PixelRect(selection.Left - gap - width, top, width, height),
            new PixelRect(left, selection.Bottom + gap, width, height),
            new PixelRect(left, selection.Top - gap - height, width, height)
        ];

        // Example with work area (0,0,1920,1080), selection (100,100,200,50), overlay 300x200 and
        // gap 12: the first candidate is (312,100,300,200), which fits and is returned.
        foreach (var candidate in candidates)
        {
            if (FitsInside(candidate, workArea))
            {
                return candidate;
            }
        }

        // No spot fits, for instance when the selection fills the screen. The right-hand spot is
        // then pushed inside and may overlap the selection.
        var fallback = candidates[0];
        return new PixelRect(
            Clamp(fallback.X, workArea.Left, workArea.Right - width),
            Clamp(fallback.Y, workArea.Top, workArea.Bottom - height),
            width,
            height);
    }

    private static bool FitsInside(PixelRect candidate, PixelRect workArea)
    {
        return candidate.Left >= workArea.Left && candidate.Top >= workArea.Top
            && candidate.Right <= workArea.Right && candidate.Bottom <= workArea.Bottom;
    }

    private static int Clamp(int value, int minimum, int maximum)
    {
        return Math.Min(Math.Max(value, minimum), maximum);
    }
}
