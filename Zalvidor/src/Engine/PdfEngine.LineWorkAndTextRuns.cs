/*
 * Gives the PDFium engine its low-level helpers. It tests which characters a font can really draw,
 * redacts text in a rectangle, and flattens path and form objects into a capped list of flagged
 * line segments, skipping objects that fall outside the given clip rectangles. It also writes a
 * nested outline tree with go-to actions, decides whether neighbouring text objects can merge into
 * one run and joins their pieces, and adapts an annotation handle to IAnnotReader. State moves
 * through ref structs: SegmentSink gathers segments, flags and the truncation mark, while TextScan
 * and RunChain hold the glyphs, edits and joints that the run tests read.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    /// <summary>The characters of <paramref name="chars"/> the font cannot show: each one is placed on the
    /// page, read back through the text layer and must also leave ink in its rendered bitmap.</summary>
    private static string TryChars(nint doc, nint page, nint font, string chars)
    {
        // Failed characters are appended in the order they first appear, because Distinct keeps
        // first occurrences in order.
        var missing = new StringBuilder();
        foreach (var c in CodePoints(chars).Distinct())
        {
            // Whitespace leaves no ink, so it would always fail the bitmap test; it is skipped
            // rather than reported.
            if (c.Trim().Length == 0) continue;
            var o = Pdfium.FPDFPageObj_CreateTextObj(doc, font, 40f);
            if (o == 0) { missing.Append(c); continue; }
            // The object must be on the page before the text page is loaded, or its characters
            // won't appear in the text layer.
            Pdfium.FPDFText_SetText(o, c); Pdfium.FPDFPage_InsertObject(page, o);
            var tp = Pdfium.FPDFText_LoadPage(page);
            var got = new StringBuilder();
            // Only characters that belong to this probe object count; other text already on the
            // page is ignored.
            for (int k = 0, n = Pdfium.FPDFText_CountChars(tp); k < n; k++)
                if (Pdfium.FPDFText_GetTextObject(tp, k) == o)
                {
                    var u = Pdfium.FPDFText_GetUnicode(tp, k);
                    // Zero, surrogate values and values above 0x10FFFF are dropped, since
                    // ConvertFromUtf32 throws on them.
                    if (u is > 0 and < 0xD800 or > 0xDFFF and <= 0x10FFFF) got.Append(char.ConvertFromUtf32((int)u));
                }
            Pdfium.FPDFText_ClosePage(tp);
            // The probe is taken off the page again; from here the code owns the object until
            // FPDFPageObj_Destroy below.
            Pdfium.FPDFPage_RemoveObject(page, o);
            bool drew = false;
            // The read-back must match exactly, so a font that maps the character to some other
            // Unicode value counts as missing before any rendering.
            if (got.ToString() == c)
            {
                nint bm = Pdfium.FPDFTextObj_GetRenderedBitmap(doc, page, o, 1f);
                if (bm != 0)
                {
                    int w = Pdfium.FPDFBitmap_GetWidth(bm), h = Pdfium.FPDFBitmap_GetHeight(bm), st = Pdfium.FPDFBitmap_GetStride(bm), fmt = Pdfium.FPDFBitmap_GetFormat(bm);
                    unsafe
                    {
                        byte* b = (byte*)Pdfium.FPDFBitmap_GetBuffer(bm);
                        for (int y = 0; y < h && !drew; y++)
                            for (int x = 0; x < w && !drew; x++)
                            {
                                // Bytes per pixel come from the format: 3 for format 2 (BGR), 1
                                // for format 1 (gray), 4 otherwise. Format 4 (BGRA) counts any
                                // alpha as ink; the others count any channel below 255. The loops
                                // stop at the first inked pixel.
                                var px = b + y * st + x * (fmt == 2 ? 3 : fmt == 1 ? 1 : 4);
                                drew = fmt == 4 ? px[3] > 0 : fmt == 1 ? px[0] < 255 : px[0] < 255 || px[1] < 255 || px[2] < 255;
                            }
                    }
                    Pdfium.FPDFBitmap_Destroy(bm);
                }
            }
            Pdfium.FPDFPageObj_Destroy(o);
            // A character that could not be created, read back or rendered, or that left no ink,
            // lands here.
            if (!drew) missing.Append(c);
        }
        return missing.ToString();
    }

    /// <summary>Redacts the text inside a page rectangle.</summary>
    private static unsafe void RedactText(nint page, Box b) // left, top, right, bottom in PDF space (y up)
    {
        // Box keeps X0/Y0 as the bottom-left and X1/Y1 as the top-right, so Y1 becomes Top and Y0
        // becomes Bottom.
        var rect = new Pdfium.FS_RECTF { Left = (float)b.X0, Top = (float)b.Y1, Right = (float)b.X1, Bottom = (float)b.Y0 };
        Pdfium.EPDFText_RedactInRect(page, &rect, 0, 0);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Compares element by element with a tolerance of 0.05: [1, 2] and [1.04, 2] match, [1, 2] and
    /// [1.06, 2] don't. Null on either side or a length mismatch gives false.
    /// </summary>
    internal static bool Same(double[]? a, double[]? b) => a is not null && b is not null && a.Length == b.Length &&
        a.Select((v, i) => Math.Abs(v - b[i]) <= 0.05).All(x => x);

    /// <summary>True when the object's bounds, taken through <paramref name="parent"/>, meet none of the
    /// rectangles in <c>within</c>; false when there are none or the bounds can't be read.</summary>
    private static unsafe bool ClippedOff(nint obj, Mat parent, ref SegmentSink r)
    {
        float left, bottom, right, top;
        // With no rectangles nothing is filtered, and unreadable bounds keep the object.
        if (r.within is null || Pdfium.FPDFPageObj_GetBounds(obj, &left, &bottom, &right, &top) == 0) return false;
        // All four corners are transformed because the parent matrix may rotate or skew; their
        // axis-aligned hull is then tested.
        Pt[] corners = [parent.Apply(new Pt(left, bottom)), parent.Apply(new Pt(right, bottom)), parent.Apply(new Pt(left, top)), parent.Apply(new Pt(right, top))];
        double x0 = corners.Min(p => p.X), x1 = corners.Max(p => p.X), y0 = corners.Min(p => p.Y), y1 = corners.Max(p => p.Y);
        // within is flat, four numbers per rectangle (x0, y0, x1, y1); an incomplete trailing
        // group is ignored. Edges that only touch count as meeting.
        for (int j = 0; j + 3 < r.within.Length; j += 4)
            if (x1 >= r.within[j] && x0 <= r.within[j + 2] && y1 >= r.within[j + 1] && y0 <= r.within[j + 3]) return false;
        return true;
    }

    internal static unsafe Mat ObjMat(nint obj)
    {
        Pdfium.FS_MATRIX m;
        // If the matrix can't be read, identity is used, so the object stays in its parent's space
        // unchanged.
        if (Pdfium.FPDFPageObj_GetMatrix(obj, &m) == 0) return Mat.Identity;
        return new Mat(m.A, m.B, m.C, m.D, m.E, m.F);
    }

    private static void AddSegs(Mat M, Pt a, Pt b, byte f, ref SegmentSink r)
    {
        // Caps the output at 400000 segments of four floats each. Once the cap is hit, truncated
        // is set, and the loops in WalkPath and CollectLines stop.
        if (r.segs.Count / 4 >= 400000) { r.truncated = true; return; }
        var p = M.Apply(a); var q = M.Apply(b);
        // A segment that is zero-length after the transform adds neither floats nor a flag, which
        // keeps flags.Count equal to segs.Count / 4.
        if (p.X == q.X && p.Y == q.Y) return;
        r.segs.Add((float)p.X); r.segs.Add((float)p.Y); r.segs.Add((float)q.X); r.segs.Add((float)q.Y); r.flags.Add(f);
    }
    internal static Pt BezierPt(Pt p0, Pt p1, Pt p2, Pt p3, double t)
    {
        // These are the cubic Bernstein weights. At t = 0.5 they are 0.125, 0.375, 0.375 and
        // 0.125; t = 0 returns p0 and t = 1 returns p3.
        double i = 1 - t, p = i * i * i, h = 3 * i * i * t, c = 3 * i * t * t, s = t * t * t;
        return new(p * p0.X + h * p1.X + c * p2.X + s * p3.X, p * p0.Y + h * p1.Y + c * p2.Y + s * p3.Y);
    }
    private static unsafe void WalkPath(nint obj, Mat M, ref SegmentSink r)
    {
        int n = Pdfium.FPDFPath_CountSegments(obj);
        Pt? start = null, cur = null; var cubic = new List<Pt>();
        for (int i = 0; i < n && !r.truncated; i++)
        {
            nint s = Pdfium.FPDFPath_GetPathSegment(obj, i);
            float x, y;
            // A segment whose point can't be read is skipped entirely, along with any close flag
            // it carries.
            if (s == 0 || Pdfium.FPDFPathSegment_GetPoint(s, &x, &y) == 0) continue;
            var p = new Pt(x, y); int t = Pdfium.FPDFPathSegment_GetType(s);
            // When no point is current yet, the first point starts a subpath whatever its type.
            if (t == 2 || cur is null) { start = cur = p; cubic.Clear(); } // move-to
            else
            {
                // Straight edges and closing edges carry flag 7, which sets both end bits that
                // curve pieces use plus bit 4, which no curve piece sets.
                if (t == 0) { AddSegs(M, cur.Value, p, 7, ref r); cur = p; } // line-to
                else if (t == 1) // bezier-to
                {
                    cubic.Add(p);
                    // Bezier points arrive in threes (first control, second control, end), and no
                    // segment is emitted until all three are collected.
                    if (cubic.Count < 3) continue;
                    var c1 = cubic[0]; var c2 = cubic[1]; var e = cubic[2]; cubic.RemoveRange(0, 3);
                    var at = cur.Value;
                    // Each cubic becomes 8 chords at t = 1/8 … 1. The first chord is flagged 1,
                    // the last 2 and the middle ones 0.
                    for (int k = 1; k <= 8; k++)
                    {
                        var q = BezierPt(cur.Value, c1, c2, e, k / 8d);
                        AddSegs(M, at, q, (byte)((k == 1 ? 1 : 0) | (k == 8 ? 2 : 0)), ref r);
                        at = q;
                    }
                    cur = e;
                }
                // The close flag is only reached after a line or a completed cubic. It adds the
                // edge back to the subpath start, and the start becomes current.
                if (Pdfium.FPDFPathSegment_GetClose(s) != 0 && start is not null && cur is not null)
                {
                    AddSegs(M, cur.Value, start.Value, 7, ref r); cur = start;
                }
            }
        }
    }
    private static void CollectLines(nint obj, Mat parent, int depth, ref SegmentSink r)
    {
        int ty = Pdfium.FPDFPageObj_GetType(obj);
        // Only path (2) and form (5) objects are tested against the clip rectangles, using their
        // bounds in the parent's space.
        if (ty is 2 or 5 && ClippedOff(obj, parent, ref r)) return;
        if (ty == 2) WalkPath(obj, Mat.Mul(parent, ObjMat(obj)), ref r);
        else if (ty == 5 && depth < 8)
        {
            var m = Mat.Mul(parent, ObjMat(obj)); int n = Pdfium.FPDFFormObj_CountObjects(obj);
            for (int i = 0; i < n && !r.truncated; i++) CollectLines(Pdfium.FPDFFormObj_GetObject(obj, (uint)i), m, depth + 1, ref r);
        }
    }

    private static void AddOutline(uint parent, IReadOnlyList<RawBookmark> items, ref OutlineTarget k)
    {
        // Each new item is created after the previous sibling's handle, which keeps items in list
        // order; 0 places the first item first under parent.
        uint sib = 0;
        foreach (var it in items)
        {
            uint h = Pdfium.EPDFOutline_CreateItem(k.doc, 0, parent, sib, it.Title);
            // An item that fails to create is skipped together with its children.
            if (h == 0) continue;
            sib = h;
            // An item with no page, or a page outside 0..pages-1, still gets created and keeps its
            // children, but gets no action.
            if (it.Page is int p && p >= 0 && p < k.pages)
            {
                nint pg = Pdfium.FPDF_LoadPage(k.doc, p);
                nint dest = pg == 0 ? 0 : Pdfium.EPDFDest_CreateXYZ(pg, 0, 0, 0, 0, 0, 0);
                nint act = dest == 0 ? 0 : Pdfium.EPDFAction_CreateGoTo(k.doc, dest);
                if (act != 0) Pdfium.EPDFOutline_SetAction(k.doc, h, act);
                // The page is closed after its destination and action are built.
                if (pg != 0) Pdfium.FPDF_ClosePage(pg);
            }
            AddOutline(h, it.Children, ref k);
        }
    }

    /// <summary>
    /// Undoes an affine frame: the translation (e, f) is subtracted first, then the stored inverse
    /// coefficients ia..id are applied.
    /// </summary>
    private static (double X, double Y) ToPage(double x, double y, ref PaintFrame f)
        => (f.ia * (x - f.e) + f.ic * (y - f.f), f.ib * (x - f.e) + f.id * (y - f.f));
    /// <summary>
    /// Parses two hex digits of the header/footer color at offset k, so k = 1 on "#ff8000" gives
    /// 255.
    /// </summary>
    private static uint HfInk(int k, ref PaintFrame f) => Convert.ToUInt32(f.hf.Color.Substring(k, 2), 16);

    /// <summary>
    /// Objects without recorded glyphs yield a fresh empty list, never null.
    /// </summary>
    private static List<Glyph> GlyphsOf(int k, ref TextScan q) => q.glyphs.GetValueOrDefault(q.objs[k]) ?? new List<Glyph>();

    /// <summary>A text object that is one run, not an OCR or header/footer object, and whose edits all
    /// cover the whole object.</summary>
    private static bool WholeRun(int k, ref TextScan q)
    {
        var g = GlyphsOf(k, ref q);
        if (g.Count == 0 || Marked(q.objs[k], EngineTypes.OcrMark) || Marked(q.objs[k], EngineTypes.HfMark)) return false;
        // An object with no edits passes the edit check, since All holds on an empty sequence.
        return RunsOf(g, DrawnSize(q.objs[k])).Count == 1 && q.edits.Where(e => e.Op == k).All(e => e.From == 0 && e.To == g.Count);
    }

    /// <summary>The gap along the writing direction from text object <paramref name="a"/> to
    /// <paramref name="b"/>, or null when they differ in font, size, color, direction or baseline, or
    /// the gap is out of range.</summary>
    private static double? RunGap(int a, int b, ref RunChain run, ref TextScan q)
    {
        var first = GlyphsOf(a, ref q);
        var next = GlyphsOf(b, ref q);
        double size = DrawnSize(q.objs[a]);
        // Sizes may differ by up to 1%: 10 and 10.09 pass, 10 and 10.2 fail.
        if (Pdfium.FPDFTextObj_GetFont(q.objs[a]) != Pdfium.FPDFTextObj_GetFont(q.objs[b]) || Math.Abs(DrawnSize(q.objs[b]) - size) > 0.01 * size || FillColor(q.objs[a]) != FillColor(q.objs[b]))
            return null;
        var dir = Writing(run.ptp, first[0].I);
        var other = Writing(run.ptp, next[0].I);
        // For unit direction vectors, a dot product of 0.999 allows only about 2.6 degrees between
        // the two writing directions.
        if (dir.Item1 * other.Item1 + dir.Item2 * other.Item2 < 0.999) return null;
        double Along((double X, double Y) p) => p.X * dir.Item1 + p.Y * dir.Item2;
        double Across((double X, double Y) p) => p.Y * dir.Item1 - p.X * dir.Item2;
        // The start of b may sit at most 5% of the font size off a's baseline.
        if (Math.Abs(Across(next[0].At) - Across(first[0].At)) > 0.05 * size) return null;
        var last = first[^1];
        // The end of a is the farthest extent of its last glyph's box along the writing direction.
        double end = new (double, double)[] { (last.Box[0], last.Box[1]), (last.Box[2], last.Box[1]), (last.Box[0], last.Box[3]), (last.Box[2], last.Box[3]) }.Max(Along);
        // A trailing space may have a narrow box, so the end is pushed to at least its origin plus
        // a quarter of the font size.
        if (last.Ch.Trim().Length == 0) end = Math.Max(end, Along(last.At) + 0.25 * size);
        double gap = Along(next[0].At) - end;
        // At size 10, a gap of 5 passes, while 7 and -4 return null; the bounds themselves are
        // excluded.
        return gap > -0.35 * size && gap < 0.6 * size ? gap : null;
    }

    /// <summary>
    /// When an object has several edits, only the first is used.
    /// </summary>
    private static TextEdit? EditOf(int k, ref TextScan q) => q.edits.FirstOrDefault(e => e.Op == k);

    /// <summary>
    /// Null arrays count as a zero move, so two unmoved objects compare as equal.
    /// </summary>
    internal static bool SameMove(double[]? f1, double[]? f2)
        => Math.Abs((f1?[0] ?? 0) - (f2?[0] ?? 0)) < 0.001 && Math.Abs((f1?[1] ?? 0) - (f2?[1] ?? 0)) < 0.001;

    /// <summary>Whether text objects <paramref name="a"/> and <paramref name="b"/> can be joined: both whole
    /// runs with a usable gap, and either edit blank or both moved alike.</summary>
    private static bool Mergeable(int a, int b, ref RunChain run, ref TextScan q)
    {
        if (!WholeRun(a, ref q) || !WholeRun(b, ref q) || RunGap(a, b, ref run, ref q) is null) return false;
        var first = EditOf(a, ref q);
        var next = EditOf(b, ref q);
        // A blank edit on either side allows the merge whatever the moves.
        if (next is not null && Blank(next) || first is not null && Blank(first)) return true;
        return SameMove(first?.Move, next?.Move);
    }

    private static string Joined(Func<TextPiece, string> f, ref RunChain q)
    {
        // Requires at least one piece in rest; joints[i - 1] belongs between pieces i - 1 and i.
        var sb = new StringBuilder(f(q.rest[0]));
        // A joint is written only when both the text so far and the next piece are non-empty, so
        // empty pieces never cause doubled separators.
        for (int i = 1; i < q.rest.Count; i++) { var t4 = f(q.rest[i]); if (t4.Length > 0 && sb.Length > 0) sb.Append(q.joints[i - 1]); sb.Append(t4); }
        return sb.ToString();
    }

    private sealed record ImportResult(List<Markup> Markups, PageScale Scale, List<ImportedSlot> Slots,
        List<(uint Obj, string Holder)> Aux);

    private sealed partial class Reader(nint a, List<Pt> box, MarkupStyle style, string intent, string contents,
        Func<MarkupType, List<Pt>, Action<Markup>?, Markup> mk, Func<MarkupType, List<Pt>, MarkupType, Markup> measured)
        : IAnnotReader
    {
        /// <summary>
        /// The constructor captures the annotation handle a. Markup construction is handed to the
        /// mk and measured delegates that the caller supplies.
        /// </summary>
        public IReadOnlyList<Pt> Box => box;
        public MarkupStyle Style => style;
        public string Intent => intent;
        public string Contents => contents;
        public Markup Markup(MarkupType type, List<Pt> points, Action<Markup>? extra = null) => mk(type, points, extra);
        public Markup Measured(MarkupType type, List<Pt> points, MarkupType plain) => measured(type, points, plain);
        public string TextColor() => DaColor(a);
        /// <summary>The text color in the /DS style string, "color:#rrggbb"; null when absent.</summary>
        [GeneratedRegex(@"(?:^|;)\s*color\s*:\s*#([0-9a-f]{6})\b", RegexOptions.IgnoreCase)]
        private static partial Regex DsColor();
        public string? StyleTextColor()
        {
            var ds = GetString(a, "DS");
            // The pattern only matches "color" at the start or after ';', so "background-color" is
            // not picked up, and \b rejects hex runs longer than six digits.
            var m = DsColor().Match(ds);
            return m.Success ? "#" + m.Groups[1].Value.ToLowerInvariant() : null;
        }
        /// <summary>The border effect's intensity capped at 2; 1 for a zero intensity, 0 with no effect.</summary>
        public unsafe double Cloudy()
        {
            float intensity;
            // An intensity of 3 gives 2, 0.5 stays 0.5, and 0 becomes 1.
            return Pdfium.EPDFAnnot_GetBorderEffect(a, &intensity) != 0 ? intensity > 0 ? Math.Min(2f, intensity) : 1f : 0f;
        }
        /// <summary>The /DA font size rounded to two places; null when missing or out of range.</summary>
        public unsafe double? FontSize()
        {
            int font; float size; uint c1, c2, c3;
            // A failed read turns into size 0, so it falls outside the accepted range of over 0
            // and under 1000.
            double s = Pdfium.EPDFAnnot_GetDefaultAppearance(a, &font, &size, &c1, &c2, &c3) != 0 ? size : 0;
            return s > 0 && s < 1000 ? EngineTypes.Round2(s) : null;
        }
        /// <summary>Bold and italic from the /DA standard font, alignment from /Q.</summary>
        public unsafe (bool Bold, bool Italic, TextAlign Align) TextStyle()
        {
            int font; float size; uint c1, c2, c3;
            // On failure, font 4 is used, and 4 % 4 gives a plain style. Fonts outside 0..11 are
            // also plain; within that range, remainder 1 or 2 is bold and 2 or 3 is italic.
            if (Pdfium.EPDFAnnot_GetDefaultAppearance(a, &font, &size, &c1, &c2, &c3) == 0) font = 4;
            var std = font is >= 0 and < 12 ? font % 4 : 0;
            int al = Pdfium.EPDFAnnot_GetTextAlignment(a);
            // Alignment 1 is center and 2 is right; any other value, including a failed read, is
            // left.
            return (std is 1 or 2, std is 2 or 3, al == 1 ? TextAlign.Center : al == 2 ? TextAlign.Right : TextAlign.Left);
        }
        /// <summary>
        /// The color is read only when /C exists; otherwise the result is null, not a default.
        /// </summary>
        public string? Background() => Pdfium.FPDFAnnot_HasKey(a, "C") != 0 ? ReadColor(a, 0) : null;
        /// <summary>/BS width and dash; a missing width is 0 for a typewriter FreeText and 1 otherwise.</summary>
        public (double Width, double[] Dash) BorderStyle() { var (w, dash) = ReadBorder(a); return (w ?? (intent == "FreeTextTypewriter" ? 0 : 1), dash); }
        public List<Pt> CalloutLine() => PdfEngine.CalloutLine(a);
        public unsafe double[] RectDifferences()
        {
            float l, t, r, b;
            // The four differences come back in left, top, right, bottom order, or as all zeros
            // when the read fails.
            return Pdfium.EPDFAnnot_GetRectangleDifferences(a, &l, &t, &r, &b) != 0 ? [l, t, r, b] : [0, 0, 0, 0];
        }
    }
}
