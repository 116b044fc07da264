/*
 * Joins the parts' text in list order with a blank line between them. The bounds are ignored.
 */
namespace SnipLingo.Core.Layout;

public sealed record SourcePart(PixelRect Bounds, string Text);

public static class SourceMergeService
{
    public static string Combine(IReadOnlyList<SourcePart> parts)
    {
        return string.Join("\n\n", parts.Select(part => part.Text));
    }
}
