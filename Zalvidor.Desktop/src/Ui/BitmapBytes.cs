/*
 * Turns an Avalonia bitmap, or a cropped rectangle of it, into tightly packed BGRA bytes, and
 * builds a bitmap back from such bytes.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Zalvidor.Desktop.Ui;

internal static class BitmapBytes
{
    public static unsafe (byte[] Pixels, bool Opaque) Bgra(Bitmap b, PixelRect? part = null)
    {
        var r = part ?? new PixelRect(b.PixelSize);
        // Four bytes per pixel with no row padding, so a 3×2 region needs 24 bytes.
        var pixels = new byte[r.Width * r.Height * 4];
        if (pixels.Length == 0) return (pixels, true);

        if (b.Format == PixelFormat.Bgra8888)
        {
            fixed (byte* p = pixels)
                b.CopyPixels(r, (nint)p, pixels.Length, r.Width * 4);
            // The second value is false only when the source alpha is unpremultiplied.
            return (pixels, b.AlphaFormat != AlphaFormat.Unpremul);
        }

        // Other formats are first converted whole into a premultiplied BGRA buffer, then each
        // cropped row is copied out using the buffer's own row stride.
        using var wb = new WriteableBitmap(b.PixelSize, b.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var fb = wb.Lock();
        b.CopyPixels(fb);
        for (int row = 0; row < r.Height; row++)
            Marshal.Copy(fb.Address + (r.Y + row) * fb.RowBytes + r.X * 4,
                         pixels, row * r.Width * 4, r.Width * 4);
        return (pixels, true);
    }

    /// <summary>
    /// Reads the bytes as premultiplied BGRA rows of w*4 bytes at 96 DPI.
    /// </summary>
    public static unsafe Bitmap Make(byte[] bgra, int w, int h)
    {
        fixed (byte* p = bgra)
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, (nint)p, new PixelSize(w, h), new Vector(96, 96), w * 4);
    }
}
