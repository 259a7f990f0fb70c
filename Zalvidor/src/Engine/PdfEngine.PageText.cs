/*
 * Reads a page's text, character boxes and links from whichever document shows that page. The text
 * becomes one string with four floats per character. Link annotations become either URI links or
 * in-document targets with an optional x and y. Plain-text URLs that PDFium finds add one link per
 * rectangle. The text page and the page are closed in finally, even when reading fails.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    public unsafe PageText Text(int docId, int pageIndex)
    {
        var d = Get(docId);
        // Text and links follow what the page shows: PDFium's edited copy of a page that has been
        // edited, else the original. Coordinates are page coordinates either way.
        var shown = Shown(d, pageIndex);
        var page = Native.Pdfium.FPDF_LoadPage(shown, pageIndex);
        if (page == 0) throw new InvalidOperationException("The page could not be read");
        // Hidden headers and footers stay out of the text as well.
        if (d.HfOff && shown == d.Ptr) StripHeaderFooter(page);
        var tp = Native.Pdfium.FPDFText_LoadPage(page);
        try
        {
            // A negative count from PDFium yields empty text and no boxes.
            var count = Math.Max(0, Native.Pdfium.FPDFText_CountChars(tp));
            var sb = new StringBuilder(count);
            var boxes = new float[count * 4];
            for (var i = 0; i < count; i++)
            {
                var u = Native.Pdfium.FPDFText_GetUnicode(tp, i);
                // Code points above 0xFFFF become U+FFFD, so the string keeps one char per
                // character index and char i lines up with boxes[i*4 .. i*4+3].
                sb.Append(u <= 0xFFFF ? (char)u : '\uFFFD');
                Native.Pdfium.FS_RECTF r;
                // Characters with no box, or with a zero-width or inverted one, keep four zeros.
                if (Native.Pdfium.FPDFText_GetLooseCharBox(tp, i, &r) != 0 && r.Right > r.Left && r.Top > r.Bottom)
                {
                    boxes[i * 4] = r.Left; boxes[i * 4 + 1] = r.Bottom;
                    boxes[i * 4 + 2] = r.Right; boxes[i * 4 + 3] = r.Top;
                }
            }
            var links = new List<PageLink>();
            var pos = 0; nint annot;
            while (Native.Pdfium.FPDFLink_Enumerate(page, &pos, &annot) != 0)
            {
                Native.Pdfium.FS_RECTF ar;
                if (Native.Pdfium.FPDFLink_GetAnnotRect(annot, &ar) == 0) continue;
                // Ordered as left, bottom, right, top, whichever way round the annotation stores
                // its corners.
                var rect = new double[] { Math.Min(ar.Left, ar.Right), Math.Min(ar.Bottom, ar.Top), Math.Max(ar.Left, ar.Right), Math.Max(ar.Bottom, ar.Top) };
                var action = Native.Pdfium.FPDFLink_GetAction(annot);
                if (action != 0 && Native.Pdfium.FPDFAction_GetType(action) == Native.Pdfium.PDFACTION_URI)
                {
                    // The first call only asks for the size, which counts a trailing NUL. A size
                    // of 1 means an empty URI, and the decode drops the NUL.
                    var need = Native.Pdfium.FPDFAction_GetURIPath(d.Ptr, action, null, 0);
                    if (need > 1) { var b = new byte[(int)need]; fixed (byte* p = b) Native.Pdfium.FPDFAction_GetURIPath(d.Ptr, action, p, need); links.Add(new PageLink(rect, Encoding.UTF8.GetString(b, 0, (int)need - 1), null, null, null)); }
                    continue;
                }
                var dest = Native.Pdfium.FPDFLink_GetDest(d.Ptr, annot);
                // A link with no direct destination may still reach a page through its action's
                // destination.
                if (dest == 0 && action != 0) dest = Native.Pdfium.FPDFAction_GetDest(d.Ptr, action);
                var target = dest != 0 ? Native.Pdfium.FPDFDest_GetDestPageIndex(d.Ptr, dest) : -1;
                // Links that resolve to no page are skipped.
                if (target < 0) continue;
                double? tx = null, ty = null; int hasX, hasY, hasZoom; float x, y, z;
                if (Native.Pdfium.FPDFDest_GetLocationInPage(dest, &hasX, &hasY, &hasZoom, &x, &y, &z) != 0)
                { if (hasX != 0) tx = x; if (hasY != 0) ty = y; }
                links.Add(new PageLink(rect, null, target, tx, ty));
            }
            // Plain-text URLs PDFium finds in the page's text.
            var web = Native.Pdfium.FPDFLink_LoadWebLinks(tp);
            if (web != 0)
            {
                for (var wi = 0; wi < Native.Pdfium.FPDFLink_CountWebLinks(web); wi++)
                {
                    var need = Native.Pdfium.FPDFLink_GetURL(web, wi, null, 0);
                    if (need <= 1) continue;
                    var buf = new ushort[need];
                    fixed (ushort* p = buf) Native.Pdfium.FPDFLink_GetURL(web, wi, p, need);
                    // need counts UTF-16 units including the trailing NUL, which is dropped.
                    var url = new string(buf.Take(need - 1).Select(ch => (char)ch).ToArray());
                    var nrects = Native.Pdfium.FPDFLink_CountRects(web, wi);
                    for (var k = 0; k < nrects; k++)
                    {
                        double l, bo, r, t;
                        if (Native.Pdfium.FPDFLink_GetRect(web, wi, k, &l, &bo, &r, &t) != 0)
                            links.Add(new PageLink(new[] { Math.Min(l, r), Math.Min(t, bo), Math.Max(l, r), Math.Max(t, bo) }, url, null, null, null));
                    }
                }
                Native.Pdfium.FPDFLink_CloseWebLinks(web);
            }
            return new PageText(sb.ToString(), boxes, links);
        }
        finally { Native.Pdfium.FPDFText_ClosePage(tp); Native.Pdfium.FPDF_ClosePage(page); }
    }
}
