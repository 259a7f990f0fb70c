using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

// The device pixel layer. Just the loaded area, not the whole page.

namespace Zalvidor.Desktop.Viewer;

public sealed class TileLayer : Control
{
    public bool Shown => IsVisible && tiles.Count > 0;

    // Shows a set of tiles, each `tile` device pixels on a side.
    public void Show(List<Tile> t, int tile, int x, int y, double devicePerDip)
    {
        tiles = t; T = tile; k = devicePerDip; IsVisible = true; InvalidateVisual();
    }

    // Redraws the tiles for a new device scale.
    public void Stretch(double devicePerDip)
    {
        // A scale equal within 1e-9 skips the redraw.
        if (System.Math.Abs(k - devicePerDip) <= 1e-9) return;
        k = devicePerDip; InvalidateVisual();
    }

    // Hides the layer and drops its tiles.
    public void Hide()
    {
        if (!IsVisible && tiles.Count == 0) return;

        IsVisible = false; tiles = new();
    }

    // The loaded bitmap under a point, and where in it, for the magnifier; null outside the loaded area.
    public (Bitmap Image, int X, int Y)? PixelAt(Avalonia.Point p)
    {
        if (!Shown) return null;
        // From DIPs to device pixels. At k = 2, the point (10, 5) becomes (20, 10), pixel (20, 10)
        // of the tile at Tx = Ty = 0.
        double dx = p.X * k, dy = p.Y * k;

        foreach (var t in tiles)
        {
            // Tile origins sit on a grid of T. The bounds use the bitmap's own size because an
            // edge tile can be smaller than T.
            double x = dx - t.Tx * T, y = dy - t.Ty * T;

            if (x >= 0 && y >= 0 && x < t.Image.PixelSize.Width && y < t.Image.PixelSize.Height)
                return (t.Image, (int)x, (int)y);
        }
        return null;
    }

    // The area the loaded tiles cover, in device pixels, or null where the layer is hidden.
    public (int L, int B, int R, int T)? Covers
    {
        get
        {
            if (tiles.Count == 0 || !IsVisible) return null;

            // B and T are the smallest and largest device y. With T = 128 and tiles at (1, 0) and
            // (2, 1), both full size, the result is (128, 0, 384, 256).
            int l = int.MaxValue, b = int.MaxValue, r = int.MinValue, t2 = int.MinValue;

            foreach (var t in tiles)
            {
                l = System.Math.Min(l, t.Tx * T); b = System.Math.Min(b, t.Ty * T);
                r = System.Math.Max(r, t.Tx * T + t.Image.PixelSize.Width);
                t2 = System.Math.Max(t2, t.Ty * T + t.Image.PixelSize.Height);
            }
            return (l, b, r, t2);
        }
    }

    public override void Render(DrawingContext dc)
    {
        foreach (var t in tiles)
        {
            var s = t.Image.PixelSize;
            dc.DrawImage(t.Image, new Rect(0, 0, s.Width, s.Height),
                new Rect(t.Tx * T / k, t.Ty * T / k, s.Width / k, s.Height / k));
        }
    }

    /// <summary>
    /// 128 until the first Show sets it.
    /// </summary>
    public int T { get; private set; } = 128;

    private double k = 1;
    private List<Tile> tiles = [];
}
