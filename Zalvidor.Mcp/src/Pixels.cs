/*
 * Copies rendered frames out of native memory as BGRA pixel records and turns them into PNG bytes
 * without an imaging library. Sink keeps the frame's stride, so every reader steps rows by Stride
 * rather than Width times four. Encode deflates one scanline at a time through ZLibStream, then
 * wraps the result in IHDR, IDAT and IEND chunks, each closed by a CRC-32 taken from the shared
 * table.
 */
using System.Runtime.InteropServices;
using System.IO.Compression;
using Zalvidor.Engine;

namespace Zalvidor.Mcp;

/// <summary>Raw page pixels, BGRA, as the renderer drew them.</summary>
internal sealed record Pixels(int Width, int Height, int Stride, byte[] Data);

internal static class Png
{
    /// <summary>The render sink: copies the frame out of native memory before the renderer frees it.</summary>
    public static object? Sink(RenderRequest req, IntPtr data, int width, int height, int stride)
    {
        // The copy spans stride times height, so any row padding comes too; a width of 100 with a
        // stride of 416 keeps 16 spare bytes per row.
        var bytes = new byte[stride * height];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        return new Pixels(width, height, stride, bytes);
    }

    /// <summary>Pixels to PNG, by hand, with no third party imaging library.</summary>
    public static byte[] Encode(Pixels p, bool bgra)
    {
        // With bgra set, each pixel goes out as three bytes in reversed order and its fourth byte
        // is dropped; otherwise all four bytes go out as stored.
        int bpp = bgra ? 3 : 4;
        using var raw = new MemoryStream();
        // The stream is left open and is disposed before raw is read, so the zlib trailer is
        // written first.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
        {
            var row = new byte[1 + p.Width * bpp];
            for (int y = 0; y < p.Height; y++)
            {
                // Filter type 0 (none); PNG needs one filter byte before every scanline.
                row[0] = 0;
                int at = y * p.Stride, w = 1;
                for (int x = 0; x < p.Width; x++)
                {
                    if (bgra) { row[w++] = p.Data[at + 2]; row[w++] = p.Data[at + 1]; row[w++] = p.Data[at]; }
                    else { row[w++] = p.Data[at]; row[w++] = p.Data[at + 1]; row[w++] = p.Data[at + 2]; row[w++] = p.Data[at + 3]; }
                    at += 4;
                }
                z.Write(row);
            }
        }
        using var s = new MemoryStream();
        s.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)p.Width); BigEndian(ihdr, 4, (uint)p.Height);
        // Bit depth 8; colour type 2 is RGB and 6 is RGBA, matching bpp.
        ihdr[8] = 8; ihdr[9] = bgra ? (byte)2 : (byte)6;
        Chunk(s, "IHDR", ihdr); Chunk(s, "IDAT", raw.ToArray()); Chunk(s, "IEND", Array.Empty<byte>());
        return s.ToArray();
    }

    private static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; BigEndian(len, 0, (uint)data.Length);
        s.Write(len);
        // The CRC covers the type and the data, not the length.
        var t = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++) t[i] = (byte)type[i];
        data.CopyTo(t, 4);
        s.Write(t);
        var crc = new byte[4]; BigEndian(crc, 0, Crc(t));
        s.Write(crc);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 3988292384u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(byte[] b)
    {
        uint c = 0xFFFFFFFFu;
        foreach (var x in b) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
