/*
 * Plans, measures and checks edits to the text objects of a PDF page through PDFium. PlanPage
 * works on the unedited document: it pairs each text-showing operator of the content with a text
 * object, learns the font's character codes, and turns each edit into code-range patches, anchors
 * and an optional move. It also snapshots every object's text and bounds. MeasureEdits and Verify
 * take edited bytes together with those plans: the first reports where each anchored run and move
 * landed, the second checks that edited objects read as expected and every other object kept its
 * count, bounds and text. MissingGlyphs and MissingInFont report which characters a font cannot
 * draw.
 */
using System.Text.Json;
using Zalvidor.Native;
using static Zalvidor.Native.Pdfium;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    PagePlan PlanPage(nint pristine, int pi, int pageNum, byte[] content, List<TextEdit> edits)
    {
        // Operators and text objects are later matched purely by index, so the count check below
        // is what lets op i and object i stand for the same drawn text.
        var ops = ContentEdit.ShowOps(content);
        var page = FPDF_LoadPage(pristine, pi);
        var text = FPDFText_LoadPage(page);
        try
        {
            var objs = TextObjs(page);
            if (objs.Count != ops.Count)
                throw new ContentEditError("the page's text could not be matched with its content");
            var glyphs = GlyphsByObject(text);
            var fonts = objs.Select(FPDFTextObj_GetFont).ToList();
            var opPlans = new List<OpPlan>();
            // Objects whose single blank edit spans all their glyphs, from 0 to the glyph count,
            // are treated as removed. No anchor is ever taken on such an object, and a run inside
            // one is measured as Fixed.
            var removeObjs = edits.GroupBy(e => e.Op).Where(gr =>
                gr.Count() == 1 && gr.Key >= 0 && gr.Key < objs.Count && Blank(gr.First())
                && gr.First().From == 0 && gr.First().To == (glyphs.GetValueOrDefault(objs[gr.Key])?.Count ?? -1))
                .Select(gr => gr.Key).ToHashSet();
            foreach (var grp in edits.GroupBy(e => e.Op))
            {
                int op = grp.Key;
                var eds = grp.ToList();
                if (op < 0 || op >= objs.Count)
                    throw new ContentEditError("the edited text is no longer where it was");
                var ofOp = glyphs.GetValueOrDefault(objs[op]) ?? new List<Glyph>();
                // Every object drawn with the same font feeds code learning, so characters seen
                // elsewhere on the page can be written here.
                var shared = Enumerable.Range(0, objs.Count).Where(j => fonts[j] == fonts[op]).ToList();
                int codeLen = 0; int[] align = null;
                var chOf = new Dictionary<string, string>();
                // One-byte codes are tried first, then two-byte. A length is skipped when the op's
                // code count is not a multiple of it, and the first length whose codes align with
                // the glyphs wins.
                foreach (var len in new[] { 1, 2 })
                {
                    if (ContentEdit.CodeCount(ops[op]) % len != 0) continue;
                    chOf = FontCodes(shared.Select(j => (ContentEdit.CodesOf(ops[j], len), glyphs.GetValueOrDefault(objs[j]) ?? new List<Glyph>())).ToList(), len);
                    align = AlignCodes(ContentEdit.CodesOf(ops[op], len), ofOp, chOf, len);
                    if (align != null) { codeLen = len; break; }
                }
                if (align == null || ofOp.Count == 0)
                    throw new ContentEditError("the text's font uses character codes this app cannot write");
                // Reverses chOf into character-to-bytes. Its keys are parsed as hex, and TryAdd
                // keeps the first code met for a character.
                var codeOf = new Dictionary<string, byte[]>();
                foreach (var (b64, ch) in chOf)
                    codeOf.TryAdd(ch, Convert.FromHexString(b64));
                double size = DrawnSize(objs[op]);
                var patches = new List<ContentEdit.RunPatch>();
                var anchors = new List<Anchor>();
                var expectSeq = ofOp.Select(x => x.Ch).ToList();
                int sh = 0;
                var mv = eds.FirstOrDefault(e => e.Move != null);
                // A move must be the object's only edit and must cover all of its glyphs.
                if (mv != null && (eds.Count > 1 || mv.From != 0 || mv.To != ofOp.Count))
                    throw new ContentEditError("only a whole piece of text can be moved (this is part of a longer line of text)");
                MovePlan move = null;
                var want = mv?.Move;
                if (want != null)
                {
                    var dir = Writing(text, ofOp[0].I);
                    var nrm = (-dir.Y, dir.X);
                    double v = want[0] * dir.X + want[1] * dir.Y;
                    double u = want[0] * nrm.Item1 + want[1] * nrm.Item2;
                    // The wanted offset splits into v along the writing direction and u across it,
                    // using the normal turned a quarter from dir. Lead is in thousandths of the
                    // size, negated; Rise is in unscaled text space. Example: size 12, Tfs 12, dir
                    // (1,0), want (6,3) gives v 6, u 3, ka 0.012, kp 1, Lead -500 and Rise
                    // rise0+3.
                    double ka = size / 1000, kp = ops[op].Tfs > 0 ? size / ops[op].Tfs : 1, rise0 = ops[op].Rise;
                    move = new MovePlan { Want = want, Lead = -v / ka, Rise = rise0 + u / kp, Base = rise0, KA = ka, KP = kp,
                        At0 = ofOp[0].At, Dir = dir, Size = size };
                }
                string allNew = string.Concat(ofOp.Select(x => x.Ch));
                var codes = ContentEdit.CodesOf(ops[op], codeLen);
                foreach (var e in eds.OrderBy(x => x.From))
                {
                    if (e.From < 0 || e.To > ofOp.Count || e.From >= e.To)
                        throw new ContentEditError("the edited text is no longer where it was");
                    string oldT = string.Concat(ofOp.Skip(e.From).Take(e.To - e.From).Select(x => x.Ch));
                    // Unchanged text, or a whole-object edit equal to the full text, reuses the
                    // original code bytes from align[From] through align[To-1]. Because align maps
                    // glyph index to code index, nothing is re-encoded.
                    bool keep = e.Text == oldT || (e.From == 0 && e.To == ofOp.Count && e.Text == allNew);
                    var nb = keep ? codes.Skip(align[e.From]).Take(align[e.To - 1] + 1 - align[e.From]).ToList()
                        : CodePoints(e.Text).Select(ch =>
                        {
                            if (codeOf.TryGetValue(ch, out var bytes)) return bytes;
                            // A character not learned from the page falls back, for one-byte fonts
                            // only, to its code point below 256 as the code. Anything else cannot
                            // be written.
                            int cp = char.ConvertToUtf32(ch, 0);
                            if (codeLen == 1 && cp < 256) return new[] { (byte)cp };
                            throw new ContentEditError($"the PDF's font has no \"{ch}\"");
                        }).ToList();
                    // From and To count codes in the operator, not glyphs.
                    var patch = new ContentEdit.RunPatch { From = align[e.From], To = align[e.To - 1] + 1, Codes = nb, Keep = keep };
                    patches.Add(patch);
                    var (dirX, dirY) = Writing(text, ofOp[e.From].I);
                    // Start and Next are positions in the edited glyph sequence, shifted by sh
                    // from earlier edits. An edit ending inside the object anchors on the glyph
                    // after it, and Next is the position just past the new run.
                    if (e.To < ofOp.Count)
                        anchors.Add(new Anchor { Patch = patch, Start = e.From + sh, Next = e.From + sh + nb.Count,
                            At0 = ofOp[e.From].At, Next0 = ofOp[e.To].At, Dir = (dirX, dirY), Size = size });
                    else if (op + 1 < objs.Count && !removeObjs.Contains(op + 1))
                    {
                        var nxt = glyphs.GetValueOrDefault(objs[op + 1]) ?? new List<Glyph>();
                        var bn = BoundsOf(objs[op + 1]);
                        anchors.Add(new Anchor { Patch = patch, Start = e.From + sh, Next = -1, NextObj = op + 1,
                            At0 = ofOp[e.From].At, Next0 = nxt.Count > 0 ? nxt[0].At : (bn[0], bn[1]),
                            Dir = (dirX, dirY), Size = size, Fixed = move != null || removeObjs.Contains(op) });
                    }
                    updSeq(e.From, e.To, e.Text);

                    // Replaces the edited range of expectSeq, then grows sh by the new code count
                    // minus the replaced glyph count. Example: From 2, To 4, replaced by three
                    // characters gives sh +1, so a later edit at From 6 lands at 7.
                    void updSeq(int from, int to, string nt)
                    {
                        var parts = new List<string>(expectSeq.Take(from + sh));
                        parts.AddRange(CodePoints(nt));
                        parts.AddRange(expectSeq.Skip(to + sh));
                        expectSeq = parts; sh += nb.Count - (to - from);
                    }
                }
                opPlans.Add(new OpPlan { Op = op, CodeLen = codeLen, Patches = patches, Anchors = anchors,
                    Expect = string.Concat(expectSeq), Move = move });
            }
            // When the next object is itself moved, the anchor expects it at its old spot plus
            // that move's wanted offset, so the move is not counted as this run's shift.
            var moveDx = opPlans.Where(p => p.Move != null).ToDictionary(p => p.Op, p => p.Move.Want);
            foreach (var p in opPlans)
                foreach (var a in p.Anchors)
                    if (a.NextObj is int no && moveDx.TryGetValue(no, out double[] w))
                        a.Next0 = (a.Next0.X + w[0], a.Next0.Y + w[1]);
            // ObjCount, Texts and Bounds are the unedited page that Verify compares against.
            return new PagePlan
            {
                Pi = pi, PageNum = pageNum, Ops = ops, OpPlans = opPlans,
                ObjCount = FPDFPage_CountObjects(page), Content = content,
                Texts = objs.Select(o => string.Concat((glyphs.GetValueOrDefault(o) ?? new List<Glyph>()).Select(x => x.Ch))).ToList(),
                Bounds = objs.Select(BoundsOf).ToList(),
            };
        }
        finally { FPDFText_ClosePage(text); FPDF_ClosePage(page); }
    }

    /// Character codes of a font, learned from every text object drawn with it:
    /// first from the objects whose codes and glyphs match one to one, then from
    /// the others, aligned against what was learned so far.
    static Dictionary<string, string> FontCodes(List<(List<byte[]> Ops, List<Glyph> Out)> list, int len)
    {
        // TryAdd makes the first mapping for a code key win, so objects matching one to one take
        // precedence. In the second pass, aligned objects also use what was learned earlier in
        // that same pass.
        var chOf = new Dictionary<string, string>();
        void Learn(List<byte[]> codes, List<Glyph> j, IReadOnlyList<int> at)
        {
            // at[k] is the index of the code drawn as glyph k.
            for (int k = 0; k < j.Count; k++) chOf.TryAdd(CodeKey(codes[at[k]]), j[k].Ch);
        }
        foreach (var (codes, j) in list)
            if (codes.Count == j.Count) Learn(codes, j, Enumerable.Range(0, j.Count).ToList());
        foreach (var (codes, j) in list)
        {
            if (codes.Count == j.Count) continue;
            var al = AlignCodes(codes, j, chOf, len);
            if (al != null) Learn(codes, j, al);
        }
        return chOf;
    }

    static T WithDoc<T>(byte[] bytes, Func<nint, T> fn)
    {
        var mem = new Zalvidor.Native.NativeBuffer(bytes);
        nint d = mem.OpenDocument(out _);
        // The document is closed and the buffer released whether fn returns or throws, and the
        // buffer is released even when opening failed.
        try { if (d == 0) throw new ContentEditError("the edited PDF cannot be read"); return fn(d); }
        finally { if (d != 0) mem.CloseDocument(d); mem.Release(); }
    }

    /// Where each patched run, and each move, sits now: for a run, how far the
    /// text after it shifted along the line (less its own start's shift, unless
    /// fixed); for a move, how far its first glyph went along and across the line.
    static (List<(ContentEdit.RunPatch, double, double)> Runs, List<(MovePlan, double, double)> Moves) MeasureEdits(
        byte[] bytes, List<PagePlan> plans) => WithDoc(bytes, doc =>
    {
        var runs = new List<(ContentEdit.RunPatch, double, double)>();
        var moves = new List<(MovePlan, double, double)>();
        foreach (var pp in plans)
        {
            var page = FPDF_LoadPage(doc, pp.Pi);
            var text = FPDFText_LoadPage(page);
            try
            {
                var objs = TextObjs(page);
                var glyphs = GlyphsByObject(text);
                if (objs.Count != pp.Ops.Count)
                    throw new ContentEditError("the edit changed how the page's text is read");
                foreach (var op in pp.OpPlans)
                {
                    var ofOp = glyphs.GetValueOrDefault(objs[op.Op]) ?? new List<Glyph>();
                    foreach (var a in op.Anchors)
                    {
                        // The anchor point is the next object's first glyph or its bounds corner,
                        // or else the glyph at Next in this object. If it cannot be found, or the
                        // run's start glyph is gone on a run that is not fixed, the page no longer
                        // reads as planned.
                        var next = a.NextObj is int nx ? glyphs.GetValueOrDefault(objs[nx]) ?? new List<Glyph>() : new List<Glyph>();
                        var el = a.Start < ofOp.Count ? ofOp[a.Start] : null;
                        var nb = a.NextObj is int n2 ? (next.Count > 0 ? next[0].At : (BoundsOf(objs[n2])[0], BoundsOf(objs[n2])[1]))
                            : a.Next >= 0 && a.Next < ofOp.Count ? ofOp[a.Next].At : ((double, double)?)null;
                        if ((el == null && !a.Fixed) || nb == null)
                            throw new ContentEditError("the edit changed how the page's text is read");
                        // d is how far the anchor point moved along the line, and b is how far the
                        // run's start moved. A run reports d-b unless Fixed. Example: dir (1,0),
                        // Next0.X 100 now 106, start moved 2 gives 4, or 6 when fixed.
                        double d = (nb.Value.Item1 - a.Next0.X) * a.Dir.X + (nb.Value.Item2 - a.Next0.Y) * a.Dir.Y;
                        double b = el == null ? 0 : (el.At.Item1 - a.At0.X) * a.Dir.X + (el.At.Item2 - a.At0.Y) * a.Dir.Y;
                        runs.Add((a.Patch, a.Fixed ? d : d - b, a.Size));
                    }
                    if (op.Move is MovePlan mv)
                    {
                        if (ofOp.Count == 0) throw new ContentEditError("the edit changed how the page's text is read");
                        double ddx = ofOp[0].At.Item1 - mv.At0.X, ddy = ofOp[0].At.Item2 - mv.At0.Y;
                        // The across part uses the same normal (-Y, X) as PlanPage, so it compares
                        // directly with the wanted u.
                        moves.Add((mv, ddx * mv.Dir.X + ddy * mv.Dir.Y, ddy * mv.Dir.X - ddx * mv.Dir.Y));
                    }
                }
            }
            finally { FPDFText_ClosePage(text); FPDF_ClosePage(page); }
        }
        return (runs, moves);
    });

    /// Reads the edited file back: the edited text reads as written, and no
    /// other object of the page changed.
    static void Verify(byte[] bytes, List<PagePlan> plans) => WithDoc(bytes, doc =>
    {
        foreach (var pp in plans)
        {
            var page = FPDF_LoadPage(doc, pp.Pi);
            var text = FPDFText_LoadPage(page);
            try
            {
                var objs = TextObjs(page);
                var glyphs = GlyphsByObject(text);
                // A changed object count means the rewrite added, dropped or split objects, which
                // would also break the index pairing with the plan.
                if (FPDFPage_CountObjects(page) != pp.ObjCount || objs.Count != pp.Ops.Count)
                    throw new ContentEditError("the edit changed other parts of the page");
                var changed = pp.OpPlans.ToDictionary(x => x.Op);
                for (int i = 0; i < objs.Count; i++)
                {
                    var ofI = glyphs.GetValueOrDefault(objs[i]) ?? new List<Glyph>();
                    string now = string.Concat(ofI.Select(x => x.Ch));
                    if (changed.TryGetValue(i, out var plan))
                    {
                        // Both strings go through ReadAs before comparing, so only differences
                        // ReadAs keeps count.
                        if (ReadAs(now) != ReadAs(plan.Expect))
                            throw new ContentEditError($"the PDF's font does not read the new text back as written (\"{now}\")");
                        continue;
                    }
                    var bs = BoundsOf(objs[i]);
                    // Each bound value may drift by at most 0.05 before an untouched object counts
                    // as changed.
                    if (bs.Where((v, k) => Math.Abs(v - pp.Bounds[i][k]) > 0.05).Any())
                        throw new ContentEditError("the edit changed other text of the page");
                    // Here the bounds held but the text differs.
                    if (now != pp.Texts[i])
                        throw new ContentEditError("this text is drawn more than once at the same place (as some programs do for a bold look): editing one copy would leave the other showing");
                }
            }
            finally { FPDFText_ClosePage(text); FPDF_ClosePage(page); }
        }
        // WithDoc needs a result; Verify discards it.
        return 0;
    });

    // ---- glyphs ---------------------------------------------------------------

    /// Which of these characters the font of this text object has no glyph for,
    /// with the font's name and whether it is embedded.
    public GlyphCheck MissingGlyphs(int docId, int pageIndex, int obj, string chars)
    {
        var doc = Shown(Get(docId), pageIndex);
        var page = FPDF_LoadPage(doc, pageIndex);
        try
        {
            nint o = FPDFPage_GetObject(page, obj);
            // A missing or non-text object reports every character as missing, with an empty font
            // name and not embedded.
            if (o == 0 || FPDFPageObj_GetType(o) != Pdfium.FPDF_PAGEOBJ_TEXT) return new(chars, "", false);
            nint f = FPDFTextObj_GetFont(o);
            return new(TryChars(doc, page, f, chars), FontName(f), FPDFFont_GetIsEmbedded(f) != 0);
        }
        finally { FPDF_ClosePage(page); }
    }

    /// The same question for a substitute to store: is it embedded, and does it have
    /// a glyph for each of these. There is no text object wearing it yet, so the
    /// check loads it here, against everything else this page draws with.
    public unsafe GlyphCheck MissingInFont(int docId, int pageIndex, string ps, byte[] bytes, string chars)
    {
        var d = Get(docId);
        // A later call with the same ps replaces the stored bytes.
        editFontFiles[ps] = bytes;                // what the save will store, when asked for
        var (f, buf) = LoadFontInto(d.Ptr, bytes);
        // Bytes that do not load as a font report every character missing and not embedded.
        if (f == 0) return new(chars, ps, false); // not a font
        var page = FPDF_LoadPage(d.Ptr, pageIndex);
        try { return new(TryChars(d.Ptr, page, f, chars), ps, true); }
        finally { FPDF_ClosePage(page); FPDFFont_Close(f); System.Runtime.InteropServices.NativeMemory.Free((void*)buf); }
    }
}
