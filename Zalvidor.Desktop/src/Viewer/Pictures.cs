using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Zalvidor.Engine;

namespace Zalvidor.Desktop.Viewer;

/// <summary>Rendered pixels to Bitmaps, and RGBA bytes to Bitmap.</summary>
public static class Pictures
{
	/// <summary>Wraps the rendered pixels in one Bitmap, or for a tiled request with a region
	/// in one Bitmap per grid tile that starts inside the region.</summary>
	public static object Sink(RenderRequest req, nint data, int w, int h, int stride)
	{
		// Without tiling or a region, the whole render becomes one Bitmap.
		if (req.Tile <= 0 || req.Region is not { } r)
			return Make(data, w, h, stride);

		var done = new List<Tile>();
		int tt = req.Tile;
		// The loop starts at the first grid line at or after the region's edge. For example, with
		// tt = 256, r.Y = 300 and h = 600, it yields rows j = 2 (y 212, height 256) and j = 3 (y
		// 468, height 132).
		for (int j = (r.Y + tt - 1) / tt; j * tt < r.Y + h; j++)
		{
			int y = j * tt - r.Y, th = Math.Min(tt, r.Y + h - j * tt);
			if (y < 0 || th <= 0) continue;
			for (int i = (r.X + tt - 1) / tt; i * tt < r.X + w; i++)
			{
				int x = i * tt - r.X, tw = Math.Min(tt, r.X + w - i * tt);
				if (x < 0 || tw <= 0) continue;
				// Each tile points into the shared buffer at (x, y) with 4 bytes per pixel and
				// keeps the buffer's full row stride.
				done.Add(new Tile(i, j, Make(data + y * stride + x * 4, tw, th, stride)));
			}
		}
		return done;
	}

	private static Bitmap Make(nint first, int w, int h, int stride) =>
		new(PixelFormat.Bgra8888, AlphaFormat.Opaque, first, new PixelSize(w, h), new Vector(96, 96), stride);

	/// <summary>Converts un-premultiplied RGBA to a premultiplied BGRA Bitmap.</summary>
	public static unsafe Bitmap FromRgba(int w, int h, byte[] rgba)
	{
		// rgba must hold at least w·h·4 bytes, or indexing throws.
		var pix = new byte[w * h * 4];
		for (int j = 0; j < w * h; j++)
		{
			int a = rgba[j * 4 + 3];
			// Integer premultiply truncates: R = 200 with A = 128 gives 100. R and B swap places
			// for BGRA.
			pix[j * 4] = (byte)(rgba[j * 4 + 2] * a / 255);
			pix[j * 4 + 1] = (byte)(rgba[j * 4 + 1] * a / 255);
			pix[j * 4 + 2] = (byte)(rgba[j * 4] * a / 255);
			pix[j * 4 + 3] = (byte)a;
		}
		// The Bitmap is built while the array is pinned.
		fixed (byte* p = pix)
			return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, (nint)p, new PixelSize(w, h), new Vector(96, 96), w * 4);
	}
}

/// <summary>One rendered piece of a canvas: its grid cell and pixels.</summary>
public sealed record Tile(int Tx, int Ty, Bitmap Image)
{
	/// <summary>
	/// A long avoids int overflow on large images; 256×256 gives 262144.
	/// </summary>
	public long Bytes => (long)Image.PixelSize.Width * Image.PixelSize.Height * 4;
}
