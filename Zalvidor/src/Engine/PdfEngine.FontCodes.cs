using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    /// <summary>
    /// Code bytes as lowercase hex, e.g. { 0x00, 0x20 } gives "0020", the form the keys of chOf and
    /// free use.
    /// </summary>
    private static string CodeKey(byte[] c) => string.Concat(c.Select(x => x.ToString("x2")));

    // Runs of spaces read as one space, and trailing spaces not at all.
    [GeneratedRegex(@" {2,}")]
    private static partial Regex RunOfSpaces();
    [GeneratedRegex(@" +$")]
    private static partial Regex TrailingSpaces();
    private static string ReadAs(string s) => TrailingSpaces().Replace(RunOfSpaces().Replace(s, " "), "");

    // Unit direction from a to b, (1, 0) when they coincide.
    private static (double X, double Y) Unit((double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        // Negated so that a NaN distance also yields (1, 0).
        return !(d > 1e-6) ? (1, 0) : (dx / d, dy / d);
    }

    // Which of this font's encoded codes the kept glyphs were drawn with, in order. Null when the
    // codes can't be matched against the glyphs PDFium read.
    private static int[] AlignCodes(List<byte[]> codes, List<Glyph> g, Dictionary<string, string> chOf, int len)
    {
        // Codes that decode to a space, and the usual space codes where the font doesn't decode them,
        // may be passed over where no space was drawn, and may trail the last glyph.
        var free = new HashSet<string>(chOf.Where(kv => kv.Value == " ").Select(kv => kv.Key));
        // One-byte codes use 0x20 for a space. Two-byte codes use 0x0003 or 0x0020.
        foreach (var k in len == 1 ? new[] { "20" } : new[] { "0003", "0020" })
            if (!chOf.ContainsKey(k)) free.Add(k);
        var cand = new List<int>();
        var c = 0;
        foreach (var glyph in g)
        {
            while (c < codes.Count && glyph.Ch != " " && free.Contains(CodeKey(codes[c]))) c++;
            if (c >= codes.Count) return null;
            // A code with no known decoding matches any glyph.
            if (chOf.TryGetValue(CodeKey(codes[c]), out var drawn) && drawn != glyph.Ch) return null;
            cand.Add(c++);
        }
        // Codes left after the last glyph must all be free, or the match fails.
        for (; c < codes.Count; c++)
            if (!free.Contains(CodeKey(codes[c]))) return null;
        return cand.ToArray();
    }

    // fsType from the OS/2 table of a TrueType or OpenType font; null when there is no such table or
    // it lies outside the data.
    public static int? FsTypeOf(byte[] b)
    {
        if (b.Length < 12) return null;
        // sfnt version 0x00010000, "true" or "OTTO".
        var sfnt = (b[0] == 0 && b[1] == 1 && b[2] == 0 && b[3] == 0)
            || Encoding.Latin1.GetString(b, 0, 4) is "true" or "OTTO";
        if (!sfnt) return null;
        var tables = (b[4] << 8) | b[5];
        // The table directory starts at byte 12 with 16-byte records: tag, checksum, offset,
        // length.
        for (var i = 0; i < tables && 12 + i * 16 + 16 <= b.Length; i++)
        {
            var r = 12 + i * 16;
            if (Encoding.Latin1.GetString(b, r, 4) != "OS/2") continue;
            var off = (b[r + 8] << 24) | (b[r + 9] << 16) | (b[r + 10] << 8) | b[r + 11];
            // A set top bit makes off negative. fsType sits at bytes 8 and 9 of the OS/2 table, so
            // 10 bytes are needed.
            if (off < 0 || off + 10 > b.Length) return null;
            return (b[off + 8] << 8) | b[off + 9];
        }
        return null;
    }

    /// <summary>
    /// Allowed with no fsType, with bit 8 set, or with neither bit 2 nor bit 4 set. So 2 gives
    /// false and 0x0A gives true.
    /// </summary>
    public static bool EditingAllowed(int? fsType) => fsType is not { } t || (t & 8) != 0 || (t & 6) == 0;

    /// <summary>
    /// Bit 4 means preview and print. Anything else restricted is reported as restricted embedding.
    /// </summary>
    public static string EditingRestriction(int? fsType) => ((fsType ?? 0) & 4) != 0
        ? "licensed for preview and printing only"
        : "licensed with restricted embedding";
}
