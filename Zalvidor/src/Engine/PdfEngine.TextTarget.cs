using System;
using System.Collections.Generic;
using System.Linq;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    // The text object under a character, the run of it that holds the character, and the font and
    // placement details needed to edit it. Null when the page has OCR text, when the object can't be
    // found, or when the page's objects no longer line up with the original's and the edits made.
    public TextObjectInfo TextObjectAt(int docId, int pageIndex, int charIndex)
    {
        var d = Get(docId);
        // Pages with OCR text are not offered for editing here.
        if ((d.OcrOrig.GetValueOrDefault(pageIndex)?.Count ?? 0) > 0) return null;
        var shown = Shown(d, pageIndex);
        var pristine = PristineOf(d);
        var page = Native.Pdfium.FPDF_LoadPage(shown, pageIndex);
        if (page == 0) return null;
        if (d.HfOff && shown == d.Ptr) StripHeaderFooter(page);
        var tp = Native.Pdfium.FPDFText_LoadPage(page);
        // The original page is read alongside, to map shown objects back to the original's
        // indices.
        var prev = Native.Pdfium.FPDF_LoadPage(pristine, pageIndex);
        var tpPrev = Native.Pdfium.FPDFText_LoadPage(prev);
        try
        {
            var obj = Native.Pdfium.FPDFText_GetTextObject(tp, charIndex);
            if (obj == 0 || Marked(obj, EngineTypes.OcrMark)) return null;
            var target = -1;
            // target is the object's index among all page objects, text or not.
            for (var i = 0; i < Native.Pdfium.FPDFPage_CountObjects(page) && target < 0; i++)
                if (Native.Pdfium.FPDFPage_GetObject(page, i) == obj) target = i;
            if (target < 0) return null;
            var current = TextObjs(page);
            var idx = current.IndexOf(obj);
            var before1 = TextObjs(prev);
            var edits = d.TextEdits.GetValueOrDefault(pageIndex) ?? [];
            var changed = edits.Where(e => e.Font != null).ToList();
            // Without the original's header and footer when they are hidden, and without the
            // objects that font edits took the place of.
            var shownBefore = ShownOriginals(d, before1, changed);
            // The shown page must hold those text objects plus one appended object per
            // font-changing edit, or indices can't be mapped.
            if (current.Count != shownBefore.Count + changed.Count || idx < 0) return null;
            var size = DrawnSize(obj);
            var g = GlyphsByObject(tp).GetValueOrDefault(obj) ?? [];
            var fill = FillColor(obj);
            var font = Native.Pdfium.FPDFTextObj_GetFont(obj);
            var drawn = FontGlyphs(tp, font);
            var fontName = FontName(font);
            var fsType = EmbeddedFsType(font);
            // Generated characters have no glyph, so this takes the first glyph at or after the
            // character, else the last.
            var ch = g.FindIndex(glyph => glyph.I >= charIndex);
            if (ch < 0) ch = g.Count - 1;
            if (ch < 0) return null;
            var direction = Native.Pdfium.FPDFText_GetCharAngle(tp, g[0].I);
            // Negates the angle into (-π, π]. For example, 3π/2 gives π/2.
            var samples = Math.Atan2(-Math.Sin(direction), Math.Cos(direction));
            // Objects past the original count are the ones font edits appended, in edit order.
            if (idx >= shownBefore.Count)
            {
                var e = changed[idx - shownBefore.Count];
                if (e.Op < 0 || e.Op >= before1.Count) return null;
                var og = GlyphsByObject(tpPrev).GetValueOrDefault(before1[e.Op]) ?? [];
                return new TextObjectInfo(e.Op, e.From, e.To, true, target, e.Text,
                    string.Concat(og.Select(glyph => glyph.Ch)), e.Move, Box(g), samples, size, fill, fontName, fsType, drawn, e.Font);
            }
            var oi = before1.IndexOf(shownBefore[idx]);
            var og2 = GlyphsByObject(tpPrev).GetValueOrDefault(before1[oi]) ?? [];
            var runs = RunsOf(og2, DrawnSize(before1[oi]));
            var edited = edits.Where(e => e.Op == oi && e.Font == null).OrderBy(e => e.From).ToList();
            var shift = 0; (int From, int To)? seg = null; TextEdit em = null;
            // Edits are walked in From order. shift adds up how much earlier edits grew or shrank
            // the text, e.g. 3 glyphs replaced by 5 code points shifts later positions by 2.
            foreach (var e in edited)
            {
                var from = e.From + shift;
                var n = CodePoints(e.Text).Count;
                if (ch < from) break;
                if (ch < from + n) { seg = (e.From, e.To); em = e; break; }
                shift += n - (e.To - e.From);
            }
            // Outside any edit, ch - shift is a position in the original glyphs, so it picks the
            // original run holding it.
            seg ??= runs.Cast<(int From, int To)?>().FirstOrDefault(r => ch - shift >= r.Value.From && ch - shift < r.Value.To);
            if (seg is not { } s) return null;
            // Growth from edits ending at or before the segment locates the segment among the
            // shown glyphs.
            var added = edited.Where(e => e.To <= s.From).Sum(e => CodePoints(e.Text).Count - (e.To - e.From));
            var cur = string.Concat(og2.Skip(s.From).Take(s.To - s.From).Select(glyph => glyph.Ch));
            var before = em?.Text ?? cur;
            // The box covers the segment's shown glyphs, or the whole object when none are found.
            var seen = g.Skip(s.From + added).Take(CodePoints(before).Count).ToList();
            return new TextObjectInfo(oi, s.From, s.To, s.From == 0 && s.To == og2.Count,
                target, before, cur, em?.Move, Box(seen.Count > 0 ? seen : g), samples, size, fill, fontName, fsType, drawn, null);

            static double[] Box(List<Glyph> gs) => [gs.Min(g => g.Box[0]), gs.Min(g => g.Box[1]),
                gs.Max(g => g.Box[2]), gs.Max(g => g.Box[3])];
        }
        finally
        {
            // Each text page is closed before the page it was loaded from.
            Native.Pdfium.FPDFText_ClosePage(tpPrev); Native.Pdfium.FPDF_ClosePage(prev);
            Native.Pdfium.FPDFText_ClosePage(tp); Native.Pdfium.FPDF_ClosePage(page);
        }
    }

    // A replacement text that leaves nothing readable.
    private static bool Blank(TextEdit e) => e.Font == null && ReadAs(e.Text).Length == 0;
}
