/*
 * Holds pixel sizes and rectangles as immutable value records whose constructors reject negative
 * widths and heights. Right and Bottom are X+Width and Y+Height, so they lie one past the last
 * pixel. A rectangle is empty when either dimension is zero.
 */
namespace SnipLingo.Core.Layout;

public readonly record struct PixelSize
{
    public PixelSize(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }
}

public readonly record struct PixelRect
{
    public PixelRect(int x, int y, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }

    public int Left => X;
    public int Top => Y;
    /// <summary>
    /// This edge is exclusive, so FitsInside compares it with &lt;= against the work area's own
    /// Right.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width == 0 || Height == 0;
}
