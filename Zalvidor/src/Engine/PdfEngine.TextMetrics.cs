using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    // The font size the page draws with: the size set on the object times the scale of the object's
    // matrix.
    private static unsafe double DrawnSize(nint o)
    {
        float f;
        // 12 is used when the size can't be read.
        var fs = Native.Pdfium.FPDFTextObj_GetFontSize(o, &f) != 0 ? f : 12f;
        Native.Pdfium.FS_MATRIX mat;
        // Scale is the length of the matrix's (c, d) column. Size 1 with c = 0, d = 12 gives 12,
        // and so does c = -12, d = 0.
        var m = Native.Pdfium.FPDFPageObj_GetMatrix(o, &mat) != 0 ? Math.Sqrt(mat.C * mat.C + mat.D * mat.D) : 1;
        // A degenerate matrix with zero scale keeps the set size.
        return fs * (m > 0 ? m : 1);
    }

    // The object's bounds on the page as left, bottom, right, top.
    private static unsafe double[] BoundsOf(nint o)
    {
        float l, b, r, t;
        Native.Pdfium.FPDFPageObj_GetBounds(o, &l, &b, &r, &t);
        return [l, b, r, t];
    }

    // Runs of glyphs as [from, to) index pairs: a gap along the writing direction wider than the
    // drawn size starts a new run.
    private static List<(int From, int To)> RunsOf(List<Glyph> g, double size)
    {
        var runs = new List<(int, int)>();
        var from = 0;
        for (var i = 1; i < g.Count; i++)
        {
            var dir = Unit(g[i - 1].At, g[i].At);
            var gap = Along(g[i], dir).Min - Along(g[i - 1], dir).Max;
            // With size 10, a gap of 12 starts a new run and a gap of 8 doesn't.
            if (gap > size) { runs.Add((from, i)); from = i; }
        }
        // An empty glyph list gives no runs.
        if (g.Count > 0) runs.Add((from, g.Count));
        return runs;
    }

    // Empty for anything without a name, e.g. a Type3.
    private static unsafe string FontName(nint font)
    {
        var n = Native.Pdfium.FPDFFont_GetBaseFontName(font, null, 0);
        // n counts the terminator, so 1 or less means no name.
        if (n <= 1) return "";
        var buf = new byte[n];
        fixed (byte* p = buf) Native.Pdfium.FPDFFont_GetBaseFontName(font, p, n);
        return Encoding.UTF8.GetString(buf, 0, (int)n - 1);
    }

    private static unsafe int? EmbeddedFsType(nint font)
    {
        if (Native.Pdfium.FPDFFont_GetIsEmbedded(font) == 0) return null;
        nuint full;
        // Fewer than 12 bytes can't hold an sfnt header.
        if (Native.Pdfium.FPDFFont_GetFontData(font, null, 0, &full) == 0 || full < 12) return null;
        var buf = new byte[full];
        fixed (byte* p = buf)
            if (Native.Pdfium.FPDFFont_GetFontData(font, p, full, &full) == 0) return null;
        return FsTypeOf(buf);
    }

    private static unsafe string FillColor(nint o)
    {
        uint r, g, b, a;
        if (Native.Pdfium.FPDFPageObj_GetFillColor(o, &r, &g, &b, &a) == 0)
            return "#000000";
        // Each channel is masked to 0–255 and alpha is dropped. An unreadable colour reads as
        // black.
        return $"#{r & 0xff:x2}{g & 0xff:x2}{b & 0xff:x2}";
    }

    // Unique code points drawn with this font on the page, in first-draw order.
    private static string FontGlyphs(nint tp, nint font)
    {
        var sb = new StringBuilder();
        var seen = new HashSet<uint>();
        for (var i = 0; i < Native.Pdfium.FPDFText_CountChars(tp); i++)
        {
            var u = Native.Pdfium.FPDFText_GetUnicode(tp, i);
            if (seen.Contains(u)) continue;
            var o = Native.Pdfium.FPDFText_GetTextObject(tp, i);
            if (o != 0 && Native.Pdfium.FPDFTextObj_GetFont(o) == font
                       && u is (> 0 and < 0xD800) or (> 0xDFFF and <= 0x10FFFF))
            {
                seen.Add(u);
                sb.Append(char.ConvertFromUtf32((int)u));
            }
        }
        return sb.ToString();
    }

    // The glyph box's extent along the writing direction: its corners projected on dir.
    private static (double Min, double Max) Along(Glyph g, (double X, double Y) dir)
    {
        double[] p = [g.Box[0] * dir.X + g.Box[1] * dir.Y, g.Box[2] * dir.X + g.Box[1] * dir.Y,
            g.Box[0] * dir.X + g.Box[3] * dir.Y, g.Box[2] * dir.X + g.Box[3] * dir.Y];
        return (p.Min(), p.Max());
    }

    // Unit writing direction of a character, from the angle PDFium reports for it.
    private static (double X, double Y) Writing(nint tp, int i)
    {
        var a = Native.Pdfium.FPDFText_GetCharAngle(tp, i);
        // y is negated, so an angle of π/2 gives (0, -1).
        return (Math.Cos(a), -Math.Sin(a));
    }
}
