/*
 * Reads and changes the text of PDF pages through Pdfium. TextLineAt and TextLinesIn join
 * neighbouring text objects that look alike into one line, giving its joined text, its original
 * text and its box, and they map object indexes of the pristine page to char indexes of the page
 * as shown. SetTextEdits and SetTextEditsOf store per-page edits in the document's TextEdits and
 * rebuild the edited copy through BuildEdited, putting the earlier edits back when the build
 * fails. BuildEdited rewrites page content for edits without a font through repeated incremental
 * updates until the measured positions match, then draws font edits as new text objects on top of
 * that result.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Zalvidor.Native;
namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    /// <summary>
    /// Works on the pristine page, whose object indexes the edits refer to. It returns the hit
    /// object alone when that object isn't whole, when its page or index can't be had, or when no
    /// neighbour matches it.
    /// </summary>
    public TextLineInfo? TextLineAt(int docId, int pageIndex, int charIndex) {
            var of = TextObjectAt(docId, pageIndex, charIndex);
            if (of is null) return null;
            var result = new TextLineInfo(of, [], of.Text, of.Original, of.Box);
            if (!of.Whole) return result;
            var d = Get(docId);
            var pp = PristineOf(d);
            var page = Pdfium.FPDF_LoadPage(pp, pageIndex);
            if (page == 0) return result;
            var ptp = Pdfium.FPDFText_LoadPage(page);
            var rest = new List<TextPiece>();
            var joints = new List<string>();
            var boxes = new List<double[]>();
            int start, end;
            try {
                var objs = TextObjs(page);
                var glyphs = GlyphsByObject(ptp);
                if (of.Op < 0 || of.Op >= objs.Count) return result;
                var edits = d.TextEdits.GetValueOrDefault(pageIndex) ?? [];
                List<Glyph> glyphsOf(int i) => glyphs.GetValueOrDefault(objs[i]) ?? [];
                // An edit counts for an object only when it starts at the object's first char and
                // has no overlay; Find takes the first such edit in the list.
                TextEdit? editOf(int i) => edits.Find(e => e.Op == i && e.From == 0 && e.Overlay == null);
                // Two neighbours join only when all of these agree: glyph text, edited text, edit
                // font and move, fill, render mode, stroke width, and matrix entries b and c.
                // Entries a, d, e and f may differ.
                bool same(int a, int b) {
                    var sa = string.Concat(glyphsOf(a).Select(g => g.Ch));
                    var sb = string.Concat(glyphsOf(b).Select(g => g.Ch));
                    if (sa != sb) return false;
                    var va = editOf(a)?.Text ?? sa;
                    var vb = editOf(b)?.Text ?? sb;
                    if (va != vb) return false;
                    var ea = editOf(a); var eb = editOf(b);
                    if (ea != null && (ea.Font != eb?.Font || ea.Move != eb?.Move)) return false;
                    if (eb != null && (eb.Font != ea?.Font || eb.Move != ea?.Move)) return false;
                    var ma = GraphicsOf(objs[a]); var mb = GraphicsOf(objs[b]);
                    if (ma.fill != mb.fill || ma.mode != mb.mode || ma.lineWidth != mb.lineWidth) return false;
                    var ba = BasisOf(objs[a]); var bb = BasisOf(objs[b]);
                    return (ba is null) == (bb is null) && (ba is null || ba[1] == bb![1] && bb[2] == ba[2]);
                }
                double? gapOf(int a, int b) {
                    var ga = glyphsOf(a); var gb = glyphsOf(b);
                    if (ga.Count == 0 || gb.Count == 0) return null;
                    // Measures from the right edge of a's glyphs to the left edge of b's. The
                    // result is null when either object has no glyphs, and a null gap never yields
                    // a space.
                    return gb.Min(x => x.Box[0]) - ga.Max(x => x.Box[2]);
                }
                // Grows the run outward from the hit object one neighbour at a time and stops at
                // the first neighbour that differs.
                start = end = of.Op;
                while (start > 0 && same(start - 1, start)) start--;
                while (end + 1 < objs.Count && same(end, end + 1)) end++;
                if (start == end) return result;
                for (int i = start; i <= end; i++) {
                    var glyph = glyphsOf(i);
                    var edit = editOf(i);
                    string ch = string.Concat(glyph.Select(x => x.Ch));
                    // A blank edit gives empty text, so the piece still holds its place while
                    // drawing nothing.
                    rest.Add(new TextPiece(i, glyph.Count, ch, edit is null ? ch : Blank(edit) ? "" : edit.Text, edit?.Font, edit?.Move));
                    boxes.Add([glyph.Min(x => x.Box[0]), glyph.Min(x => x.Box[1]), glyph.Max(x => x.Box[2]), glyph.Max(x => x.Box[3])]);
                    if (i > start) {
                        var gap = gapOf(i - 1, i);
                        // A space joint goes in when the gap exceeds 15% of the object's drawn
                        // size and neither side already has a space. For example, size 10 gives a
                        // 1.5 threshold: a gap of 2 joins with " " and a gap of 1 joins with "".
                        joints.Add(gap > 0.15 * DrawnSize(objs[i]) && !rest[^2].Original.EndsWith(' ') && !ch.StartsWith(' ') ? " " : "");
                    }
                }
            }
            finally { Pdfium.FPDFText_ClosePage(ptp); Pdfium.FPDF_ClosePage(page); }
            var firstOf = of;
            // The line is reported from its first object. When that object isn't the hit one, its
            // pristine index is mapped to a shown char and looked up again. If the lookup doesn't
            // land on that same whole object, the single-object result is returned.
            if (start != of.Op) {
                var id = ShownCharOf(d, pageIndex, start);
                firstOf = id >= 0 ? TextObjectAt(docId, pageIndex, id) : null;
                if (firstOf is null || firstOf.Op != start || !firstOf.Whole) return result;
            }
            var box = (double[])firstOf.Box.Clone();
            double mx = firstOf.Move?[0] ?? 0, my = firstOf.Move?[1] ?? 0;
            // Starts from the first object's shown box. Each other non-blank piece's pristine box
            // is shifted by the first object's move before it is merged in.
            for (int k = 1; k < rest.Count; k++) {
                if (rest[k].Text.Length == 0) continue;
                double[] bk = boxes[k]; box = [Math.Min(box[0], bk[0] + mx), Math.Min(box[1], bk[1] + my), Math.Max(box[2], bk[2] + mx), Math.Max(box[3], bk[3] + my)];
            }
            // joints[i-1] sits between pieces i-1 and i, so n pieces use n-1 joints.
            string joined(Func<TextPiece, string> f) => string.Concat(rest.Select((p, i) => (i > 0 ? joints[i - 1] : "") + f(p)));
            return new TextLineInfo(firstOf, [.. rest.Skip(1)], joined(p => p.Text), joined(p => p.Original), box);
        }
    // Fill colour, text render mode and line width of a text object.
    private static unsafe (string fill, int mode, float lineWidth) GraphicsOf(nint o) {
        float w;
        // A stroke width that Pdfium can't read counts as 1.
        return (FillColor(o), Pdfium.FPDFTextObj_GetTextRenderMode(o), Pdfium.FPDFPageObj_GetStrokeWidth(o, &w) != 0 ? w : 1);
    }
    // The object's matrix as a, b, c, d, e, f; null when it can't be read.
    private static unsafe double[]? BasisOf(nint o) {
        Pdfium.FS_MATRIX m;
        return Pdfium.FPDFPageObj_GetMatrix(o, &m) != 0 ? [m.A, m.B, m.C, m.D, m.E, m.F] : null;
    }
    // Each font edit is drawn as a new text object, appended in list order, in place of its
    // original: the original's size, matrix and fill, shifted by the edit's move. The originals
    // are taken off the page, so their old text is no longer in it.
    private static unsafe void ApplyFontEdits(nint doc, nint page, List<TextEdit> edits, Func<string, IntPtr> fontOf) {
        var objs = TextObjs(page);
        foreach (var e in edits) {
            if (e.Op < 0 || e.Op >= objs.Count) throw new ContentEditError("the edited text is no longer where it was");
            var o = objs[e.Op];
            float size;
            // Uses the original's font size, or 12 when that can't be read.
            var t = Pdfium.FPDFPageObj_CreateTextObj(doc, fontOf(e.Font), Pdfium.FPDFTextObj_GetFontSize(o, &size) != 0 ? size : 12f);
            if (t == 0) throw new ContentEditError($"the font \"{e.Font}\" cannot be used");
            Pdfium.FPDFText_SetText(t, e.Text);
            Pdfium.FS_MATRIX m;
            if (Pdfium.FPDFPageObj_GetMatrix(o, &m) != 0) Pdfium.FPDFPageObj_SetMatrix(t, &m);
            // The move is applied as a translation after the copied matrix, so it shifts the text
            // in page space.
            if (e.Move is { Length: >= 2 } mv) Pdfium.FPDFPageObj_Transform(t, 1, 0, 0, 1, mv[0], mv[1]);
            uint r, g, b, a;
            if (Pdfium.FPDFPageObj_GetFillColor(o, &r, &g, &b, &a) != 0) Pdfium.FPDFPageObj_SetFillColor(t, r, g, b, a);
            Pdfium.FPDFPage_InsertObject(page, t);
        }
        // objs was read before any insert, so the edit indexes still point at the originals.
        // Distinct keeps an object edited twice from being removed twice. An object is destroyed
        // only after Pdfium has taken it off the page.
        foreach (var o in edits.Select(e => objs[e.Op]).Distinct())
            if (Pdfium.FPDFPage_RemoveObject(page, o) != 0) Pdfium.FPDFPageObj_Destroy(o);
    }
    // The original's text objects as the shown page holds them, in order: without header and
    // footer when they are stripped, and without those that font edits took the place of. The
    // shown page has these, then one object per font edit in list order.
    private static List<nint> ShownOriginals(Doc d, List<nint> pristineObjs, List<TextEdit> fontEdits) =>
        [.. pristineObjs.Where((x, i) => !(d.HfOff && Marked(x, EngineTypes.HfMark)) && !fontEdits.Any(e => e.Op == i))];
    /// <summary>
    /// Maps a pristine object index to the first char index of that object on the shown page, or
    /// returns -1. For example, with five pristine objects and a font edit on object 1, the shown
    /// page holds objects 0, 2, 3, 4 and then the new one. Index 3 maps to position 2, and index 1
    /// maps to position 4.
    /// </summary>
    private int ShownCharOf(Doc d, int pageIndex, int op) {
        var doc = Shown(d, pageIndex);
        var pristine = PristineOf(d);
        var page = Pdfium.FPDF_LoadPage(doc, pageIndex);
        if (page == 0) return -1;
        // Header and footer are stripped here only when the shown document is the original one.
        if (d.HfOff && doc == d.Ptr) StripHeaderFooter(page);
        var ptp = Pdfium.FPDFText_LoadPage(page);
        var pp = Pdfium.FPDF_LoadPage(pristine, pageIndex);
        try {
            var objs = TextObjs(page);
            var pristineObjs = TextObjs(pp);
            if (op < 0 || op >= pristineObjs.Count) return -1;
            var invented = ((d.TextEdits.GetValueOrDefault(pageIndex)) ?? []).Where(e => e.Font != null).ToList();
            var realObjs = ShownOriginals(d, pristineObjs, invented);
            // If the shown object count isn't the originals plus one per font edit, the layout
            // that ShownOriginals assumes doesn't hold, and no mapping is given.
            if (objs.Count != realObjs.Count + invented.Count) return -1;
            int k = invented.FindIndex(e => e.Op == op);
            // FindIndex takes the first font edit for the object, matching the order in which
            // ApplyFontEdits appends.
            int at = k >= 0 ? realObjs.Count + k : realObjs.IndexOf(pristineObjs[op]);
            if (at < 0) return -1;
            var realGlyphs = GlyphsByObject(ptp).GetValueOrDefault(objs[at]);
            return realGlyphs is { Count: > 0 } ? realGlyphs[0].I : -1;
        }
        finally { Pdfium.FPDFText_ClosePage(ptp); Pdfium.FPDF_ClosePage(pp); Pdfium.FPDF_ClosePage(page); }
    }
    /// <summary>
    /// Returns the lines touching a char range whose ends may come in either order. For example,
    /// from 10 to 3 walks chars 3 to 10, clamped to the page's last char.
    /// </summary>
    public List<TextLineInfo> TextLinesIn(int docId, int pageIndex, int from, int to) {
        var d = Get(docId);
        var chars = new List<int>();
        var doc = Shown(d, pageIndex);
        var page = Pdfium.FPDF_LoadPage(doc, pageIndex);
        if (page == 0) return [];
        if (d.HfOff && doc == d.Ptr) StripHeaderFooter(page);
        var ptp = Pdfium.FPDFText_LoadPage(page);
        try {
            var seen = new HashSet<IntPtr>();
            var hi = Math.Min(Pdfium.FPDFText_CountChars(ptp) - 1, Math.Max(from, to));
            for (int i = Math.Max(0, Math.Min(from, to)); i <= hi; i++) {
                if (Pdfium.FPDFText_IsGenerated(ptp, i) != 0) continue;
                var h = Pdfium.FPDFText_GetTextObject(ptp, i);
                // Generated chars are skipped, and each text object is visited once, at its first
                // char in the range.
                if (h != 0 && seen.Add(h)) chars.Add(i);
            }
        }
        finally { Pdfium.FPDFText_ClosePage(ptp); Pdfium.FPDF_ClosePage(page); }
        var lines = new List<TextLineInfo>();
        foreach (var c in chars) {
            var line = TextLineAt(docId, pageIndex, c);
            // Two chars can lead to the same line, so lines are deduplicated by their first
            // object's Op and From.
            if (line is not null && !lines.Any(l => l.First.Op == line.First.Op && l.First.From == line.First.From)) lines.Add(line);
        }
        return lines;
    }
    private static List<string> CodePoints(string s) {
        var result = new List<string>();
        // Keeps a surrogate pair together as one entry; a lone surrogate becomes an entry of its
        // own.
        for (int i = 0; i < s.Length; i++) result.Add(char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? s.Substring(i++, 2) : s[i].ToString());
        return result;
    }
    public string? SetTextEdits(int docId, int pageIndex, List<TextEdit> edits, Dictionary<string, byte[]>? fonts = null) {
        var d = Get(docId);
        // Font files are registered by name before the build and stay registered whatever the
        // outcome.
        foreach (var (name, data) in fonts ?? []) editFontFiles[name] = data;
        var previous = d.TextEdits.GetValueOrDefault(pageIndex);
        // An empty list clears the page's edits rather than storing them.
        if (edits.Count > 0) d.TextEdits[pageIndex] = edits;
        else d.TextEdits.Remove(pageIndex);
        try {
            BuildEdited(d);
            PublishSource(docId);
            return null;
        }
        catch (ContentEditError e) {
            if (previous != null) d.TextEdits[pageIndex] = previous;
            else d.TextEdits.Remove(pageIndex);
            try {
                BuildEdited(d);
            }
            catch { CloseEdited(d); }
            PublishSource(docId);
            return e.Message;
        }
        catch {
            if (previous != null) d.TextEdits[pageIndex] = previous;
            else d.TextEdits.Remove(pageIndex);
            throw;
        }
    }
    public string? SetTextEditsOf(int docId, Dictionary<int, List<TextEdit>> pages, Dictionary<string, byte[]>? fonts = null) {
        var d = Get(docId);
        foreach (var (name, data) in fonts ?? []) editFontFiles[name] = data;
        // Only the dictionary is copied; the restored entries hold the same edit list objects.
        var previous = d.TextEdits.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var (pageIndex, edits) in pages) {
            if (edits.Count > 0) d.TextEdits[pageIndex] = edits;
            else d.TextEdits.Remove(pageIndex);
        }
        try {
            BuildEdited(d);
            PublishSource(docId);
            return null;
        }
        catch (ContentEditError e) {
            d.TextEdits.Clear();
            foreach (var (pageIndex, edits) in previous) d.TextEdits[pageIndex] = edits;
            try {
                BuildEdited(d);
            }
            catch { CloseEdited(d); }
            PublishSource(docId);
            return e.Message;
        }
        catch {
            d.TextEdits.Clear();
            foreach (var (pageIndex, edits) in previous) d.TextEdits[pageIndex] = edits;
            throw;
        }
    }
    private void BuildEdited(Doc d) {
        var pages = d.TextEdits.Where(kv => kv.Value.Count > 0).OrderBy(kv => kv.Key).ToList();
        if (pages.Count == 0) {
            CloseEdited(d);
            return;
        }
        // The parsed file is opened from the original bytes once and then kept.
        d.File ??= ContentEdit.PdfFile.Open(d.Bytes.Span.ToArray());
        var pristine = PristineOf(d);
        var planned = new List<PagePlan>();
        foreach (var (pageIndex, pageEdits) in pages) {
            // Edits without a font are planned into the page's content stream. Pages that hold
            // only font edits get no plan.
            var continuous = pageEdits.Where(e => e.Font == null).ToList();
            if (continuous.Count == 0) continue;
            int objectNumber = (int)Pdfium.EPDFDoc_GetPageObjectNumberByIndex(pristine, pageIndex);
            planned.Add(PlanPage(pristine, pageIndex, objectNumber, ContentEdit.PageContent(d.File, objectNumber), continuous));
        }
        byte[] update;
        // Writes the update, measures where runs and moves landed, and corrects them. Attempts 0
        // to 5 allow six measurements before giving up.
        for (int attempt = 0; ; attempt++) {
            update = ContentEdit.AppendUpdate(d.File, [.. planned.Select(p => (p.PageNum, p.ContentNow()))]);
            if (planned.Count == 0) break;
            var (runs, moves) = MeasureEdits(update, planned);
            var solvedMoves = moves.Select(m => {
                // Splits the wanted offset into a part along the text direction and a part across
                // it. For example, Dir (0,1) with Want (5,2) gives wantX 2 and wantRise -5.
                double wantX = m.Item1.Want[0] * m.Item1.Dir.Item1 + m.Item1.Want[1] * m.Item1.Dir.Item2;
                double wantRise = m.Item1.Want[1] * m.Item1.Dir.Item1 - m.Item1.Want[0] * m.Item1.Dir.Item2;
                return (MovePlan: m.Item1, ObservedX: m.Item2, ObservedRise: m.Item3, WantX: wantX, WantRise: wantRise,
                    Exact: Math.Abs(m.Item2 - wantX) < 0.01 * m.Item1.Size && Math.Abs(m.Item3 - wantRise) < 0.01 * m.Item1.Size);
            }).ToList();
            // The build is done when every run's error is under 1% of its size and every move
            // lands within 1% of its size on both axes.
            if (runs.All(r => Math.Abs(r.Item2) < 0.01 * r.Item3) && solvedMoves.All(m => m.Exact)) break;
            if (attempt == 5) throw new ContentEditError(solvedMoves.Any(m => !m.Exact) ? "the text could not be moved there exactly" : "the text after the edited value could not be kept in place");
            // Converts the error into thousandths of text space. For example, an error of 0.5 at
            // size 10 adds 50 to Kern.
            foreach (var r in runs) r.Item1.Kern += r.Item2 / r.Item3 * 1000;
            foreach (var (move, observedX, observedRise, wantX, wantRise, _) in solvedMoves) {
                // Gains are re-estimated from what the last values produced. For example, Lead -10
                // giving observedX 4.8 sets KA to 0.48, so a wantX of 5 sets Lead to about -10.42.
                if (Math.Abs(move.Lead) > 1e-6 && Math.Abs(observedX) > 1e-4) move.KA = observedX / -move.Lead;
                if (Math.Abs(move.Rise - move.Base) > 1e-6 && Math.Abs(observedRise) > 1e-4) move.KP = observedRise / (move.Rise - move.Base);
                move.Lead = -wantX / move.KA;
                move.Rise = move.Base + wantRise / move.KP;
            }
        }
        if (planned.Count > 0) Verify(update, planned);
        // Font edits are drawn on top of the verified content update.
        if (pages.Any(kv => kv.Value.Any(e => e.Font != null))) update = WithFontEdits(update, pages);
        CloseEdited(d);
        var buffer = new NativeBuffer(update);
        var document = buffer.OpenDocument(out _);
        // If the new bytes can't be opened, the old edited copy is already closed, so the document
        // shows without edits.
        if (document == 0) {
            buffer.Release();
            throw new ContentEditError("the edited PDF cannot be read");
        }
        d.Edited = new EditedFile {
            Buf = buffer, Ptr = document,
            Pages = [.. pages.Select(kv => kv.Key)],
        };
        // Header and footer are stripped again on each edited page of the new copy.
        if (d.HfOff) {
            foreach (var (pageIndex, _) in pages) {
                var page = Pdfium.FPDF_LoadPage(document, pageIndex);
                if (page == 0) continue;
                StripHeaderFooter(page);
                Pdfium.FPDF_ClosePage(page);
            }
        }
    }
    private unsafe byte[] WithFontEdits(byte[] bytes, List<KeyValuePair<int, List<TextEdit>>> pages) {
        var buffer = new NativeBuffer(bytes);
        var doc = buffer.OpenDocument(out _);
        if (doc == 0) {
            buffer.Release();
            throw new ContentEditError("the edited PDF cannot be read");
        }
        // Each font name is loaded into the document at most once, and its handle and memory are
        // kept until the document is written.
        var loaded = new Dictionary<string, (IntPtr, IntPtr)>();
        try {
            foreach (var (pageIndex, pageEdits) in pages) {
                var edits = pageEdits.Where(e => e.Font != null).ToList();
                if (edits.Count == 0) continue;
                var page = Pdfium.FPDF_LoadPage(doc, pageIndex);
                if (page == 0) continue;
                ApplyFontEdits(doc, page, edits, data => {
                    if (!loaded.TryGetValue(data, out var already)) {
                        already = LoadFontInto(doc, editFontFiles[data]);
                        loaded[data] = already;
                    }
                    return already.Item1;
                });
                // Content is regenerated so that the inserted and removed objects reach the
                // written bytes.
                Pdfium.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
            }
            // The document is written before the finally block closes the fonts it uses.
            return WriteDoc(doc);
        }
        finally {
            buffer.CloseDocument(doc);
            foreach (var (handle, mem) in loaded.Values) {
                Pdfium.FPDFFont_Close(handle);
                NativeMemory.Free((void*)mem);
            }
            buffer.Release();
        }
    }
}
