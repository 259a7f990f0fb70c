/*
 * Collects a page's text objects in page order, and groups the text page's characters by the text
 * object that drew them. Each glyph keeps its character index, its character, its box as left,
 * bottom, right, top, and its origin, so callers can match an object's glyphs against its codes.
 */
using System;
using System.Collections.Generic;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    private static List<nint> TextObjs(nint page)
    {
        var o = new List<nint>();
        for (var i = 0; i < Native.Pdfium.FPDFPage_CountObjects(page); i++)
        {
            var x = Native.Pdfium.FPDFPage_GetObject(page, i);
            if (Native.Pdfium.FPDFPageObj_GetType(x) == Native.Pdfium.FPDF_PAGEOBJ_TEXT) o.Add(x);
        }
        return o;
    }

    private static unsafe Dictionary<nint, List<Glyph>> GlyphsByObject(nint tp)
    {
        var d = new Dictionary<nint, List<Glyph>>();
        for (var i = 0; i < Native.Pdfium.FPDFText_CountChars(tp); i++)
        {
            // Characters PDFium generated itself belong to no drawn object, so they are left out
            // and each list holds only what its object drew.
            if (Native.Pdfium.FPDFText_IsGenerated(tp, i) != 0) continue;
            var o = Native.Pdfium.FPDFText_GetTextObject(tp, i);
            if (o == 0) continue;
            double l, r, b, t;
            Native.Pdfium.FPDFText_GetCharBox(tp, i, &l, &r, &b, &t);
            double ox, oy;
            Native.Pdfium.FPDFText_GetCharOrigin(tp, i, &ox, &oy);
            var glyph = new Glyph(i, ChOf(Native.Pdfium.FPDFText_GetUnicode(tp, i)),
                [l, b, r, t], (ox, oy));
            if (d.TryGetValue(o, out var list)) list.Add(glyph);
            else d[o] = [glyph];
        }
        return d;
    }

    // Unpaired surrogates and out-of-range code points have no distinct scalar to stand for.
    private static string ChOf(uint u) => u is >= 0xD800 and <= 0xDFFF or > 0x10FFFF ? "�"
        : char.ConvertFromUtf32((int)u);
}
