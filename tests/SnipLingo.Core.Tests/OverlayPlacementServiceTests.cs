/*
 * Checks where the result panel goes beside a selection within a work area. The order tried is
 * right, then left, below and above. When nothing fits, the panel is clamped or shrunk into the
 * area. The tests also cover the checks on the gap and on the sizes.
 */
using SnipLingo.Core.Layout;

namespace SnipLingo.Tests;

public sealed class OverlayPlacementServiceTests
{
    private static readonly PixelRect WorkArea = new(0, 0, 1000, 800);
    private static readonly PixelSize Overlay = new(200, 100);

    [Fact]
    public void Place_puts_the_panel_right_of_the_selection()
    {
        // The default gap is 12: 100 + 200 + 12 = 312, with the panel's top level with the
        // selection's top.
        var placed = OverlayPlacementService.Place(new PixelRect(100, 100, 200, 50), Overlay, WorkArea);

        Assert.Equal(new PixelRect(312, 100, 200, 100), placed);
    }

    /// <summary>
    /// Row 1: the right spot would end at 1112, so the panel goes left at 700 - 12 - 200 = 488. Row
    /// 3: the spot below would end at 862, so the panel goes above at 600 - 12 - 100 = 488. Row 5:
    /// the right spot at 1012 is clamped to 1000 - 200 = 800.
    /// </summary>
    [Theory]
    [InlineData(700, 100, 200, 50, 488, 100)] // right is full: left
    [InlineData(50, 100, 900, 50, 50, 162)] // both sides full: below, aligned to the left edge
    [InlineData(50, 600, 900, 150, 50, 488)] // below is full too: above
    [InlineData(100, 780, 100, 20, 212, 700)] // the top is clamped into the work area
    [InlineData(0, 0, 1000, 800, 800, 0)] // nothing fits: the right spot pushed inside
    [InlineData(-50, -40, 100, 60, 62, 0)] // selection partly off screen
    public void Place_tries_right_left_below_above_then_clamps(int x, int y, int width, int height, int expectedX, int expectedY)
    {
        var placed = OverlayPlacementService.Place(new PixelRect(x, y, width, height), Overlay, WorkArea);

        Assert.Equal(new PixelRect(expectedX, expectedY, 200, 100), placed);
    }

    [Fact]
    public void Place_honours_the_gap_and_work_areas_left_of_the_primary_screen()
    {
        // The right spot would span -88 to 112, past the area's right edge at 0, so the panel goes
        // left to -300 - 12 - 200 = -512.
        var workArea = new PixelRect(-1920, 0, 1920, 1080);

        Assert.Equal(new PixelRect(-512, 100, 200, 100),
            OverlayPlacementService.Place(new PixelRect(-300, 100, 200, 50), Overlay, workArea));
        Assert.Equal(new PixelRect(330, 100, 200, 100),
            OverlayPlacementService.Place(new PixelRect(100, 100, 200, 50), Overlay, WorkArea, gap: 30));
    }

    [Fact]
    public void Place_shrinks_a_panel_larger_than_the_work_area()
    {
        // The 3000 by 900 panel is cut to the 1000 by 800 area and placed at its origin.
        var placed = OverlayPlacementService.Place(new PixelRect(100, 100, 50, 50), new PixelSize(3000, 900), WorkArea);

        Assert.Equal(new PixelRect(0, 0, 1000, 800), placed);
    }

    [Fact]
    public void Place_rejects_negative_gap_and_empty_sizes()
    {
        var selection = new PixelRect(0, 0, 10, 10);

        Assert.Throws<ArgumentOutOfRangeException>(() => OverlayPlacementService.Place(selection, Overlay, WorkArea, -1));
        Assert.Throws<ArgumentException>(() => OverlayPlacementService.Place(selection, new PixelSize(0, 100), WorkArea));
        Assert.Throws<ArgumentException>(() => OverlayPlacementService.Place(selection, new PixelSize(200, 0), WorkArea));
        Assert.Throws<ArgumentException>(() => OverlayPlacementService.Place(selection, Overlay, new PixelRect(0, 0, 1000, 0)));
    }
}
