/*
 * Reads annotation data back from PDFium page handles and folds it into the markup model. It works
 * out reply threads and review states, and removes annotations together with the popups and
 * replies linked to them. It also reconciles a markup with what is now on disk against the Written
 * record stored when it was last written. LegacyWritten temporarily swaps the engine's images,
 * curDoc, fonts and fontHandles fields for scratch values and restores them afterwards. The
 * remaining helpers wrap single PDFium getters: colours as "#rrggbb", borders, quads, callouts,
 * opacity and stamp images.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;
using static Zalvidor.Native.Pdfium;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine {

    /// <summary>
    /// Returns two maps keyed by the index of the annotation that owns a thread: the newest review
    /// state per owner, and its replies. A reply is a subtype-1 annotation with an IRT link whose
    /// RT is not "Group"; its parent must resolve to an index on this page.
    /// </summary>
    private static (Dictionary<int, (ReviewStatus? Status, string Author, string Date)>, Dictionary<int, List<Reply>>) ReplyThreads(nint page) {
        var meta = new Dictionary<int, (ReviewStatus? Status, string Author, string Date)>();
        var replies = new Dictionary<int, List<Reply>>();
        int n = FPDFPage_GetAnnotCount(page);
        Dictionary<int, int> parentOf = new();
        var gathered = new List<(int i, bool isState, string state, string author, string date, Reply reply)>();
        for (int i = 0; i < n; i++) {
            nint a = FPDFPage_GetAnnot(page, i);
            if (a == 0) continue;
            int st = FPDFAnnot_GetSubtype(a);
            if (st == 1 && FPDFAnnot_HasKey(a, "IRT") != 0 && GetString(a, "RT") != "Group") {
                nint p = FPDFAnnot_GetLinkedAnnot(a, "IRT");
                // The linked parent handle is used only to find its page index and is closed at
                // once; -1 means no link or no parent on this page, so the reply is skipped.
                int pi = p != 0 ? FPDFPage_GetAnnotIndex(page, p) : -1;
                if (p != 0) FPDFPage_CloseAnnot(p);
                if (pi >= 0) {
                    parentOf[i] = pi;
                    string m = GetString(a, "M"), t = GetString(a, "T");
                    var name = GetString(a, "NM");
                    // An empty NM gets a fresh id, and the date falls back to CreationDate when M
                    // is empty.
                    gathered.Add((i, GetString(a, "StateModel") == "Review", GetString(a, "State"), t, m,
                        new Reply(name is { Length: > 0 } ? name : Model.Markups.NewId(), t, EngineTypes.IsoDate(m.Length > 0 ? m : GetString(a, "CreationDate")), GetString(a, "Contents"))));
                }
            }
            // Closed whether or not the annotation was gathered, so each opened handle is
            // released.
            FPDFPage_CloseAnnot(a);
        }
        // A reply to a reply belongs to the thread's first annotation that is no reply itself.
        int Closest(int i) { var seen = new HashSet<int>(); while (parentOf.TryGetValue(i, out int p) && seen.Add(i)) i = p; return i; }
        // Closest follows parent links to the top, and its seen set stops cycles: with parentOf
        // {4:2, 2:0}, Closest(4) gives 0; with {1:2, 2:1}, Closest(1) gives 1 because 1 repeats.
        foreach (var g in gathered) {
            int owner = Closest(g.i);
            if (g.isState) {
                // The later date wins by ordinal string compare, and ties replace, so later
                // annotations win. An empty date on either side also replaces. A numeric state
                // such as "2" parses but differs from the enum's name, so it yields a null status.
                if (!meta.TryGetValue(owner, out var ex) || ex.Date.Length == 0 || g.date.Length == 0 || string.CompareOrdinal(g.date, ex.Date) >= 0)
                    meta[owner] = (Enum.TryParse<ReviewStatus>(g.state, out var rs) && g.state == rs.ToString() ? rs : null, g.author, g.date);
            } else if (!gathered.Any(x => x.isState && x.i == g.i) && g.reply.Text.Trim().Length > 0) {
                // Replies whose text is blank after trimming are dropped; each owner's list keeps
                // annotation order.
                if (!replies.TryGetValue(owner, out var list)) list = replies[owner] = new List<Reply>();
                list.Add(g.reply);
            }
        }
        return (meta, replies);
    }

    /// <summary>
    /// Removes the given indices plus every annotation that points at a removed one, through Parent
    /// for subtype 16 or through IRT for a threaded reply. Indices in keep are not deleted, but
    /// annotations linked to them still are.
    /// </summary>
    private static void RemoveAnnots(nint page, IReadOnlyCollection<int> indices, IReadOnlySet<int>? keep = null) {
        if (indices.Count == 0) return;
        var drop = indices.ToHashSet();
        var objs = new HashSet<uint>();
        foreach (int i in indices) {
            nint a = FPDFPage_GetAnnot(page, i);
            if (a == 0) continue;
            uint o = EPDFAnnot_GetObjectNumber(a);
            // An annotation without an object number (0) cannot pull in dependents.
            if (o > 0) objs.Add(o);
            FPDFPage_CloseAnnot(a);
        }
        int n = FPDFPage_GetAnnotCount(page);
        bool grew = true;
        // Repeats until a pass adds nothing, so chains are caught in any index order: with indices
        // {5}, where 2 replies to 7 and 7 replies to 5, pass one drops 7, pass two drops 2, and
        // pass three stops.
        while (grew) {
            grew = false;
            for (int i = 0; i < n; i++) {
                if (drop.Contains(i)) continue;
                nint a = FPDFPage_GetAnnot(page, i);
                if (a == 0) continue;
                int st = FPDFAnnot_GetSubtype(a);
                string key = st == 16 ? "Parent"
                    : st == 1 && FPDFAnnot_HasKey(a, "IRT") != 0 && GetString(a, "RT") != "Group" ? "IRT" : "";
                if (key.Length > 0) {
                    nint p = FPDFAnnot_GetLinkedAnnot(a, key);
                    if (p != 0) {
                        uint o = EPDFAnnot_GetObjectNumber(p);
                        // The dropped annotation's own object number joins the set so its replies
                        // follow it on the next check.
                        if (o > 0 && objs.Contains(o)) { drop.Add(i); grew = true; uint own = EPDFAnnot_GetObjectNumber(a); if (own > 0) objs.Add(own); }
                        FPDFPage_CloseAnnot(p);
                    }
                }
                FPDFPage_CloseAnnot(a);
            }
        }
        // Deleting from the highest index down keeps the lower indices valid while they are
        // removed.
        foreach (int i in drop.OrderByDescending(x => x)) {
            if (keep is null || !keep.Contains(i))
                FPDFPage_RemoveAnnot(page, i);
        }
    }

    /// <summary>
    /// Writes a clone of the markup into a scratch one-page 612×792 document and reads back the "w"
    /// object stored under DataKey. This yields the Written record the current writer would
    /// produce. Any exception, a missing data string or a missing "w" gives null.
    /// </summary>
    private Written? LegacyWritten(Markup mk, PageScale scale, Dictionary<string, RawImage> imgs) {
        var saved = (images, curDoc, fonts, fontHandles);
        nint doc = FPDF_CreateNewDocument();
        nint page = FPDFPage_New(doc, 0, 612, 792);
        images = imgs; curDoc = doc; fonts = new(); fontHandles = new();
        try {
            WriteAnnot(page, mk.Clone(), scale, null, null, true);
            int n = FPDFPage_GetAnnotCount(page);
            for (int i = 0; i < n; i++) {
                nint a = FPDFPage_GetAnnot(page, i);
                string data = a != 0 ? GetString(a, EngineTypes.DataKey) : "";
                if (a != 0) FPDFPage_CloseAnnot(a);
                // The first annotation carrying data decides the result.
                if (data.Length > 0) {
                    using var doc2 = JsonDocument.Parse(data);
                    return doc2.RootElement.TryGetProperty("w", out var w) ? Written.Valid(w) : null;
                }
            }
            return null;
        } catch { return null; } finally {
            // Runs while the scratch font tables are still installed, before the saved fields come
            // back; the page is closed before its document.
            CloseFonts();
            (images, curDoc, fonts, fontHandles) = saved;
            FPDF_ClosePage(page);
            FPDF_CloseDocument(doc);
        }
    }

    /// <summary>
    /// Compares the annotation as it is now (WrittenOf) with w, the record from the last write, and
    /// copies edits into mk. Changed contents, stroke colour and geometry are handled. The bool
    /// reports whether mk's JSON changed.
    /// </summary>
    private (Markup, bool) Reconcile(nint a, int st, int pageIndex, Markup mk, Written w, bool legacy = false) {
        var now = WrittenOf(a);
        string before = Json.Write(mk);
        double tol = legacy ? 1.0 : 0.05;   // a legacy font renders at its own metrics; round-trip exactly
        // Each rect side is compared within tol: 100.00 written and 100.04 now is unchanged at
        // 0.05, but would move at 0.05 or more.
        bool rectMoved = !now.R.Select((v, i) => Math.Abs(v - w.R[i]) <= tol).All(x => x);
        bool fringeMoved = w.G != null && now.G != null && !Same(w.G, now.G);
        // Colours count as moved when the strings differ and one is null, or any of the R, G, B
        // pairs (at 1, 3 and 5) differs by more than 1: "#ff0000" against "#fe0000" is not a move.
        bool colorMoved = now.K != w.K
            && (now.K == null || w.K == null || !new[] { 1, 3, 5 }.All(i => Math.Abs(int.Parse(now.K.AsSpan(i, 2), NumberStyles.HexNumber) - int.Parse(w.K.AsSpan(i, 2), NumberStyles.HexNumber)) <= 1));
        // Subtype 3 takes the whole contents as its text. Otherwise the part of the old contents
        // before mk.Comment is a prefix. With old "12.5 m\nnote" and comment "note", a new "12.5
        // m\nnew" gives "new". If the prefix is gone but the first line still parses as a
        // measurement, that line is dropped.
        if (now.C != w.C) {
            if (st == 3) mk.Text = now.C;
            else {
                string prefix = w.C.EndsWith(mk.Comment, StringComparison.Ordinal) ? w.C[..^mk.Comment.Length] : "";
                string[] lines = now.C.Split('\n');
                if (prefix.Length > 0 && now.C.StartsWith(prefix, StringComparison.Ordinal)) {
                    string c = now.C[prefix.Length..]; mk.Comment = c.StartsWith('\n') ? c[1..] : c;
                } else if (prefix.Length > 0 && (Measure.ParseMeasurement(lines[0], false) != null || Measure.ParseMeasurement(lines[0], true) != null))
                    mk.Comment = string.Join("\n", lines.Skip(1));
                else mk.Comment = now.C;
            }
        }
        if (colorMoved && now.K != null) {
            // The stroke change goes onto a fresh copy rather than the existing Style instance.
            mk.Style = mk.Style.Clone();
            mk.Style.Stroke = now.K;
        }
        if (rectMoved || fringeMoved) {
            // The reread markup goes through JSON and Sanitize to get the same shape as a stored
            // markup.
            var read = ReadGeneric(a, st, pageIndex);
            var plan = read == null ? null : Sanitize.Markup(JsonDocument.Parse(Json.Write(read)).RootElement, pageIndex);
            // Taken only when a fringe was written, the markup is unrotated, and that fringe
            // equals the markup's current points.
            bool scaled = plan != null && w.G != null && mk.Angle is not (> 0 or < 0) && Same(w.G, EngineTypes.FlatPoints(mk.AllPoints()));
            var bb = Model.Markups.Bbox(mk.AllPoints());
            double left0 = w.R[0], top0 = w.R[1], right0 = w.R[2], bottom0 = w.R[3];   // last written, PDF user space
            double left1 = now.R[0], top1 = now.R[1], right1 = now.R[2], bottom1 = now.R[3];   // now on disk
            // Keeps the gaps between mk's bounding box and the rect fixed while the rect changes.
            // Example: written left 90 and right 210, box 100–200, now 50–290 gives ix0 60, ix1
            // 280, sx 2.2, so x 150 maps to 170.
            double ix0 = left1 + (bb.X0 - left0);
            double ix1 = right1 - (right0 - bb.X1);
            double iy0 = bottom1 + (bb.Y0 - bottom0);
            double iy1 = top1 - (top0 - bb.Y1);
            // A frame-local point's PDF-space offset from the box: the scale is the box ratio
            double sx = bb.Width != 0 ? (ix1 - ix0) / bb.Width : 1;
            // A zero-width or zero-height box keeps scale 1 on that axis to avoid dividing by
            // zero.
            double sy = bb.Height != 0 ? (iy1 - iy0) / bb.Height : 1;
            List<Pt> Inverse(List<Pt> pts) => pts.Select(p => new Pt(ix0 + (p.X - bb.X0) * sx, iy0 + (p.Y - bb.Y0) * sy)).ToList();
            if (scaled) {
                // The walk scaled the stored coordinates and nothing else, so the field's
                // own value scaled is exact where the inverse walk loses a nudged point
                var src = mk.Type == MarkupType.Span && plan!.Points.Count == 4
                    ? new List<Pt> { plan.Points[1], plan.Points[2] } : plan!.Points;
                // A Span whose read plan has four points keeps only the second and third.
                mk.Points = src;
                // Strokes and quads are replaced only where both the markup and the plan have
                // them.
                if (mk.Strokes != null && plan.Strokes != null) mk.Strokes = plan.Strokes;
                if (mk.Quads != null && plan.Quads != null) mk.Quads = plan.Quads;
            } else if (rectMoved) {
                mk.Points = Inverse(mk.Points);
                if (mk.Strokes != null) mk.Strokes = mk.Strokes.Select(Inverse).ToList();
                if (mk.Quads != null) mk.Quads = mk.Quads.Select(Inverse).ToList();
                if (mk.Outline != null) mk.Outline = Inverse(mk.Outline);
            }
            if (mk.Cutouts != null) {
                var kept = new List<List<Pt>>();
                foreach (var hole in rectMoved ? mk.Cutouts.Select(Inverse) : mk.Cutouts) {
                    // An inverse of lossy PDF floats can land a vertex coincident or nearly
                    // collinear with an edge, where the hole stops describing an area
                    if (Measure.CutoutProblem(mk.Points, kept, hole) == null) kept.Add(hole);
                }
                // Holes are checked against the outer points and the holes already kept; no
                // survivors gives null.
                mk.Cutouts = kept.Count > 0 ? kept : null;
            }
        }
        // The change flag compares serialized JSON, so setting a field to an equal value does not
        // count.
        return (mk, Json.Write(mk) != before);
    }

    private static unsafe string GetString(nint a, string key) =>
        ReadUtf16((p, n) => FPDFAnnot_GetStringValue(a, key, (void*)p, n));

    private static void SetString(nint a, string key, string value) =>
        FPDFAnnot_SetStringValue(a, key, value);

    /// <summary>
    /// The appearance length is in bytes including a two-byte UTF-16 terminator, so more than 2
    /// means a non-empty normal appearance.
    /// </summary>
    private static unsafe bool HasAppearance(nint a) => FPDFAnnot_GetAP(a, 0, null, 0) > 2;

    /// <summary>
    /// The caller must supply at least n readable points.
    /// </summary>
    private static unsafe List<Pt> ReadPoints(FS_POINTF* p, int n) {
        var list = new List<Pt>(n);
        for (int i = 0; i < n; i++) list.Add(new(p[i].X, p[i].Y));
        return list;
    }

    /// <summary>A rendered bitmap as RGBA.</summary>
    private static unsafe RawImage BitmapToRgba(nint bmp) {
        // Rows are read through the stride, so row padding is skipped; the output is tightly
        // packed top-down.
        int w = FPDFBitmap_GetWidth(bmp), h = FPDFBitmap_GetHeight(bmp);
        int stride = FPDFBitmap_GetStride(bmp), format = FPDFBitmap_GetFormat(bmp);
        byte* buf = (byte*)FPDFBitmap_GetBuffer(bmp);
        var data = new byte[w * h * 4];
        // Format 1 is grey, 2 is three-byte BGR, and anything else is read as four bytes.
        int bpp = format == 2 ? 3 : format == 1 ? 1 : 4;   // BGRx is 32 bits with padding
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) {
                int s = y * stride + x * bpp, d = (y * w + x) * 4;
                if (bpp == 1) { data[d] = data[d + 1] = data[d + 2] = buf[s]; data[d + 3] = 255; continue; }
                // B and R swap: BGR bytes (10,20,30) become RGBA (30,20,10,255). Only format 4
                // keeps its own alpha.
                data[d] = buf[s + 2]; data[d + 1] = buf[s + 1]; data[d + 2] = buf[s];
                data[d + 3] = format == 4 ? buf[s + 3] : (byte)255;
            }
        return new RawImage(w, h, data);
    }

    /// <summary>
    /// A stamp's decoded image. Where the rendered image has any transparency, its alpha
    /// is resampled onto the decoded one.
    /// </summary>
    private static unsafe RawImage? ReadStampImage(nint doc, nint page, nint a) {
        // The first image object whose bitmap can be decoded decides the result; with none, the
        // result is null.
        int n = FPDFAnnot_GetObjectCount(a);
        for (int i = 0; i < n; i++) {
            nint obj = FPDFAnnot_GetObject(a, i);
            if (obj == 0 || FPDFPageObj_GetType(obj) != EngineTypes.ObjImage) continue;
            nint bmp = FPDFImageObj_GetBitmap(obj);
            if (bmp == 0) continue;
            var raw = BitmapToRgba(bmp);
            FPDFBitmap_Destroy(bmp);
            nint rb = FPDFImageObj_GetRenderedBitmap(doc, page, obj);
            // If the rendered form cannot be produced, the decoded pixels come back unchanged.
            if (rb == 0) return raw;
            var ren = BitmapToRgba(rb);
            FPDFBitmap_Destroy(rb);
            bool transparent = false;
            for (int k = 3; k < ren.Data.Length && !transparent; k += 4) transparent = ren.Data[k] < 255;
            if (!transparent) return raw;
            for (int y = 0; y < raw.H; y++)
                for (int x = 0; x < raw.W; x++) {
                    // Nearest sample at pixel centres: decoded width 100 and rendered width 50 map
                    // x 3 to floor(3.5×50/100) = 1. Only alpha is copied; colours stay decoded.
                    int sx = Math.Min(ren.W - 1, (int)Math.Floor((x + 0.5) * ren.W / raw.W));
                    int sy = Math.Min(ren.H - 1, (int)Math.Floor((y + 0.5) * ren.H / raw.H));
                    raw.Data[(y * raw.W + x) * 4 + 3] = ren.Data[(sy * ren.W + sx) * 4 + 3];
                }
            return raw;
        }
        return null;
    }

    /// <summary>
    /// Only the low byte of each channel is used.
    /// </summary>
    private static string Hex(uint r, uint g, uint b) => $"#{r & 0xFF:x2}{g & 0xFF:x2}{b & 0xFF:x2}";

    /// <summary>What the renderer in this process writes back, so the next send can tell its own output apart from an edit to it.</summary>
    private unsafe Written WrittenOf(nint a) {
        // Rounded to two places in Left, Top, Right, Bottom order, the same order Reconcile reads
        // from w.R.
        FS_RECTF rc; FPDFAnnot_GetRect(a, &rc);
        var r = new[] { EngineTypes.Round2(rc.Left), EngineTypes.Round2(rc.Top), EngineTypes.Round2(rc.Right), EngineTypes.Round2(rc.Bottom) };
        uint r0, g, b;
        // Colour type 0 with no value gives a null colour.
        string? k = EPDFAnnot_GetColor(a, 0, &r0, &g, &b) != 0 ? Hex(r0, g, b) : null;
        int st = FPDFAnnot_GetSubtype(a);
        // The stored points ARE the authoritative fringe, so comparing them is exact too
        var read = EngineTypes.VertexSubtypes.Contains(st) ? ReadGeneric(a, st, 0) : null;
        return new Written(r, GetString(a, "Contents"), k, read == null ? null : EngineTypes.FlatPoints(read.AllPoints()));
    }

    /// <summary>
    /// PDFium's own getter is tried only when the first one fails; the alpha is ignored.
    /// </summary>
    private static unsafe string? ReadColor(nint a, int type) {
        uint r, g, b, alpha;
        if (EPDFAnnot_GetColor(a, type, &r, &g, &b) == 0 &&
            FPDFAnnot_GetColor(a, type, &r, &g, &b, &alpha) == 0) return null;
        return Hex(r, g, b);
    }

    private static unsafe string? DaColor(nint a) {
        int font; float size; uint r, g, b;
        // Only the colour of the default appearance is kept; the font and size are discarded.
        return EPDFAnnot_GetDefaultAppearance(a, &font, &size, &r, &g, &b) != 0 ? Hex(r, g, b) : null;
    }

    private static unsafe string GetIntent(nint a) {
        // The first call sizes the buffer. The second gets two spare chars and a size in bytes,
        // and trailing NULs are trimmed from the first len chars.
        uint len = EPDFAnnot_GetIntent(a, null, 0);
        if (len == 0) return "";
        var buf = new char[(int)len + 2];
        fixed (char* p = buf) EPDFAnnot_GetIntent(a, p, (uint)(buf.Length * sizeof(char)));
        return new string(buf, 0, (int)len).TrimEnd('\0');
    }

    private static unsafe (int Start, int End) LineEndingsOf(nint a) {
        int s, e;
        // A failed read gives (0, 0), the same as both ends being code 0.
        if (EPDFAnnot_GetLineEndings(a, &s, &e) == 0) return (0, 0);
        return (s, e);
    }

    /// <summary>
    /// Codes 0 to 9 map onto LineEnd; anything else is Other.
    /// </summary>
    private static Ending EndingOf(int n) => n is < 0 or > 9 ? Ending.Other : new((LineEnd)n);

    private static unsafe List<Pt> CalloutLine(nint a) {
        uint n = EPDFAnnot_GetCalloutLineCount(a);
        // A callout needs at least two points; fewer gives an empty list.
        if (n < 2) return new();
        fixed (FS_POINTF* pts = new FS_POINTF[(int)n]) {
            EPDFAnnot_GetCalloutLine(a, pts, n);
            return ReadPoints(pts, (int)n);
        }
    }

    private static unsafe List<List<Pt>> ReadQuads(nint a) {
        var quads = new List<List<Pt>>();
        nuint n = FPDFAnnot_CountAttachmentPoints(a);
        for (nuint i = 0; i < n; i++) {
            FS_QUADPOINTSF q;
            // A quad that cannot be read is skipped, so the list can be shorter than the count.
            if (FPDFAnnot_GetAttachmentPoints(a, i, &q) == 0) continue;
            quads.Add(new() { new(q.X1, q.Y1), new(q.X2, q.Y2), new(q.X3, q.Y3), new(q.X4, q.Y4) });
        }
        return quads;
    }

    private static unsafe double OpacityOf(nint a) {
        float o;
        // Going through the shortest round-trip string makes 0.3f come back as 0.3 instead of
        // 0.30000001192092896; no opacity means 1.
        return EPDFAnnot_GetOpacity(a, &o) != 0
            ? double.Parse(o.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : 1;
    }

    /// <summary>
    /// A BS entry is preferred, with at most 16 dash values. Style 2 with no readable pattern gets
    /// dash {3}. Otherwise the width comes from the Border array with no dash, and neither source
    /// gives a null width.
    /// </summary>
    private static unsafe (double? Width, double[] Dash) ReadBorder(nint a) {
        if (FPDFAnnot_HasKey(a, "BS") != 0) {
            float w;
            int style = EPDFAnnot_GetBorderStyle(a, &w);
            int cnt = (int)Math.Min(16, EPDFAnnot_GetBorderDashPatternCount(a));
            double[] dash = Array.Empty<double>();
            if (style == 2 || cnt > 0) {
                // At least one element, so fixed always pins a real array.
                var p = new float[Math.Max(1, cnt)];
                fixed (float* pp = p) dash = cnt > 0 && EPDFAnnot_GetBorderDashPattern(a, pp, (uint)cnt) != 0
                    ? p.Take(cnt).Select(x => (double)x).ToArray() : new double[] { 3 };
            }
            // A non-finite or negative width becomes 1.
            return (float.IsFinite(w) && w >= 0 ? w : 1, dash);
        }
        float hr, vr, wn;
        if (FPDFAnnot_GetBorder(a, &hr, &vr, &wn) != 0)
            return (float.IsFinite(wn) && wn >= 0 ? wn : 1, Array.Empty<double>());
        return (null, Array.Empty<double>());
    }
}
