/*
 * Checks that Combine joins the part texts in list order, not by their position, with a blank line
 * between them.
 */
using SnipLingo.Core.Layout;

namespace SnipLingo.Tests;

public sealed class SourceMergeServiceTests
{
    [Fact]
    public void Combine_joins_texts_in_order_with_a_blank_line()
    {
        SourcePart[] parts =
        [
            new(new PixelRect(500, 500, 10, 10), "second region first"),
            new(new PixelRect(0, 0, 10, 10), "line a\nline b"),
            new(new PixelRect(0, 0, 0, 0), "")
        ];

        // The empty third text still adds its separator, hence the trailing blank line.
        Assert.Equal("second region first\n\nline a\nline b\n\n", SourceMergeService.Combine(parts));
        Assert.Equal("only", SourceMergeService.Combine([parts[0] with { Text = "only" }]));
        Assert.Equal(string.Empty, SourceMergeService.Combine([]));
    }
}
