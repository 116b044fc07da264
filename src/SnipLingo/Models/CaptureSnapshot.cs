/*
 * Holds one captured screen bitmap and the screen rectangle it covers. It turns screen-coordinate
 * rectangles into bitmap-local ones to produce either a frozen WPF image for display or a GDI+
 * crop. Both of these methods go through RequireBitmap, so they throw once Dispose has released
 * the bitmap. IsNearlyBlack is a static check on a crop that samples about a 40 by 40 grid of
 * pixels.
 */
namespace SnipLingo.Models;

using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using D = System.Drawing;
using DI = System.Drawing.Imaging;

internal sealed class CaptureSnapshot : IDisposable
{
    private D::Bitmap? _bitmap;

    /// <summary>
    /// Takes ownership of the bitmap, which Dispose releases. The bitmap's pixel (0,0) sits at
    /// screen point (bounds.X, bounds.Y).
    /// </summary>
    public CaptureSnapshot(D::Bitmap bitmap, D::Rectangle bounds)
    {
        _bitmap = bitmap;
        Bounds = bounds;
    }

    public D::Rectangle Bounds { get; }

    public BitmapSource CreateDisplaySource(D::Rectangle screenBounds)
    {
        var bitmap = RequireBitmap();
        var localBounds = ToLocalBounds(screenBounds);
        // Unlike Crop, screenBounds is not intersected with Bounds first, so it has to lie inside
        // the snapshot for Clone to succeed.
        using var clone = bitmap.Clone(localBounds, DI::PixelFormat.Format32bppPArgb);
        var width = clone.Width;
        var height = clone.Height;
        // 32bpp means four bytes per pixel, so a 300-pixel-wide image gives 1200 bytes per row.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        var data = clone.LockBits(new D::Rectangle(0, 0, width, height), DI::ImageLockMode.ReadOnly, clone.PixelFormat);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            clone.UnlockBits(data);
        }

        var source = BitmapSource.Create(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        // Freezing makes the image immutable and usable from threads other than the one that
        // created it.
        source.Freeze();
        return source;
    }

    public D::Bitmap Crop(D::Rectangle globalSelection)
    {
        var bitmap = RequireBitmap();
        // Clipping to the snapshot first trims a selection that lies partly off the captured area
        // instead of rejecting it.
        var selection = D::Rectangle.Intersect(Bounds, globalSelection);
        if (selection.Width <= 0 || selection.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(globalSelection), "选区不在截图范围内。");
        }

        // With Bounds (100,50,800,600), a selection of (150,70,200,100) becomes the local
        // rectangle (50,20,200,100).
        return bitmap.Clone(ToLocalBounds(selection), DI::PixelFormat.Format32bppPArgb);
    }

    public static bool IsNearlyBlack(D::Bitmap crop)
    {
        // A 400-pixel width gives step 10 and 40 samples, 410 gives 41, and widths under 40 are
        // sampled at every pixel.
        var stepX = Math.Max(1, crop.Width / 40);
        var stepY = Math.Max(1, crop.Height / 40);
        var min = 255;
        var max = 0;
        for (var y = 0; y < crop.Height; y += stepY)
        {
            for (var x = 0; x < crop.Width; x += stepX)
            {
                var pixel = crop.GetPixel(x, y);
                // Integer weights of 0.3R+0.6G+0.1B, so (10,5,0) gives (30+30+0)/10 = 6.
                var luminance = (pixel.R * 3 + pixel.G * 6 + pixel.B) / 10;
                min = Math.Min(min, luminance);
                max = Math.Max(max, luminance);
            }
        }

        // An empty crop skips both loops and leaves max 0 and min 255, so the difference is
        // negative and the method returns true.
        return max <= 5 && max - min <= 2;
    }

    public void Dispose()
    {
        _bitmap?.Dispose();
        _bitmap = null;
    }

    private Bitmap RequireBitmap() => _bitmap ?? throw new ObjectDisposedException(nameof(CaptureSnapshot));

    private Rectangle ToLocalBounds(Rectangle globalBounds) =>
        new(globalBounds.X - Bounds.X, globalBounds.Y - Bounds.Y, globalBounds.Width, globalBounds.Height);
}
