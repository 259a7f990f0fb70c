using System.Text.RegularExpressions;
using Zalvidor.Model;

namespace Zalvidor.Engine;

/// <summary>Document-space helpers over a <see cref="PageText"/> record: glyph hit test, line boxes, text ranges, search and links.</summary>
public static class TextGeom
{
    /// <summary>chars[i].box as [x0,y0,x1,y1], or null (offscreen / dead).</summary>
    public static Box? CharBox(PageText t, int i)
    {
        // Boxes holds four floats per glyph, so glyph i reads b[4i..4i+3]; a box with zero or
        // negative width or height counts as no box.
        float[] b = t.Boxes;
        float x0 = b[i * 4]; float y0 = b[i * 4 + 1]; float x1 = b[i * 4 + 2]; float y1 = b[i * 4 + 3];
        return x1 > x0 && y1 > y0 ? new Box(x0, y0, x1, y1) : null;
    }

    /// <summary>
    /// Distance from p to the nearest point of the box, zero inside or on its edge. Example: box
    /// [0,0,10,10] and point (13,14) give sqrt(3²+4²) = 5.
    /// </summary>
    static double Dist(Box b, Pt p) =>
        Math.Sqrt(Math.Pow(Math.Max(Math.Max(b.X0 - p.X, 0), p.X - b.X1), 2) + Math.Pow(Math.Max(Math.Max(b.Y0 - p.Y, 0), p.Y - b.Y1), 2));

    /// <summary>
    /// Hit-test: index of the glyph under p, or nearest within tol, else −1.
    /// </summary>
    public static int CharAt(PageText t, Pt p, double tol = double.PositiveInfinity)
    {
        int best = -1;
        double bestD = tol;
        for (int i = 0; i < t.Text.Length; i++)
        {
            if (CharBox(t, i) is not { } b) continue;
            double d = Dist(b, p);
            // The d == 0 clause lets an exact hit count even when tol is 0, where d < bestD fails.
            // The first glyph containing p wins, and ties at equal distance keep the earlier
            // glyph.
            if (d < bestD || (d == 0 && best < 0)) { bestD = d; best = i; if (d == 0) break; }
        }
        return best;
    }

    /// <summary>
    /// The live glyphs between a and b, merged into one box per run of consecutive glyphs.
    /// </summary>
    public static List<Box> LineBoxes(PageText t, int a, int b)
    {
        // two glyphs continue one run when they overlap by half along one axis, don't overlap by half along the other,
        // and the gap between them is at most 1.5 times the smaller extent of that axis.
        static bool Continues(Box r, Box s)
        {
            double hb = Math.Min(r.Y1 - r.Y0, s.Y1 - s.Y0), wb = Math.Min(r.X1 - r.X0, s.X1 - s.X0);
            double yov = Math.Min(r.Y1, s.Y1) - Math.Max(r.Y0, s.Y0), xov = Math.Min(r.X1, s.X1) - Math.Max(r.X0, s.X0);
            // The horizontal gap is capped by the smaller glyph height. Example: heights 10 and 12
            // allow a gap of up to 15.
            bool sameLine = yov >= hb * 0.5 && xov < wb * 0.5 && Math.Max(s.X0 - r.X1, r.X0 - s.X1) <= hb * 1.5;
            bool sameCol  = xov >= wb * 0.5 && yov < hb * 0.5 && Math.Max(s.Y0 - r.Y1, r.Y0 - s.Y1) <= wb * 1.5;
            return sameLine || sameCol;
        }

        // Either argument order is accepted.
        int lo = a < b ? a : b, hi = a < b ? b : a;
        var boxes = new List<Box>();
        Box? cur = null, prevAlive = null;
        for (int i = lo; i <= hi && i < t.Text.Length; i++)
        {
            if (CharBox(t, i) is not { } c) continue;
            // Continuity is tested against the last live glyph, not the growing run box, so dead
            // glyphs between two live ones don't split a run.
            if (cur is { } ccur && prevAlive is { } pa && Continues(pa, c))
                cur = new Box(Math.Min(ccur.X0, c.X0), Math.Min(ccur.Y0, c.Y0), Math.Max(ccur.X1, c.X1), Math.Max(ccur.Y1, c.Y1));
            else
            {
                if (cur is { } closed) boxes.Add(closed);
                cur = c;
            }
            prevAlive = c;
        }
        // The open run is flushed here; no live glyphs in range gives an empty list.
        if (cur is { } last) boxes.Add(last);
        return boxes;
    }

    /// <summary>A plain rect's corners as a quad.</summary>
    public static List<Pt> QuadOf(Box b)
    {
        var q = new List<Pt>(4);
        // SetCount sizes the list first, otherwise AsSpan would be empty and the writes below
        // would throw.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(q, 4);
        var s = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(q);
        // Order is the Y1 edge left then right, then the Y0 edge left then right.
        s[0] = new Pt(b.X0, b.Y1); s[1] = new Pt(b.X1, b.Y1); s[2] = new Pt(b.X0, b.Y0); s[3] = new Pt(b.X1, b.Y0);
        return q;
    }

    /// <summary>
    /// The text from glyph a to glyph b inclusive (either order), line breaks normalised to \n and trailing ones trimmed.
    /// </summary>
    public static string RangeText(PageText t, int a, int b)
    {
        int lo = a < b ? a : b, hi = a < b ? b : a;
        // hi is clamped to the last glyph; an empty text or a range wholly past the end returns
        // "".
        hi = Math.Min(hi, t.Text.Length - 1);
        if (lo > hi) return "";
        // \r\n must be replaced before a lone \r, or each CRLF would become two \n.
        return t.Text[lo..(hi + 1)].Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n');
    }

    /// <summary>
    /// Escape each whitespace-separated token, join with \s+ — an empty or whitespace-only query has no pattern.
    /// </summary>
    public static Regex? SearchRegex(string q)
    {
        string[] toks = q.Trim().Split([' ', '\t', '\r', '\n', '\f', '\v'], StringSplitOptions.RemoveEmptyEntries);
        // Example: "foo  bar" becomes foo\s+bar, which also matches across a line break.
        return toks.Length == 0 ? null : new Regex(string.Join(@"\s+", toks.Select(Regex.Escape)), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// All non-empty matches of the query in s, as inclusive (first, last) index pairs.
    /// </summary>
    public static List<(int A, int B)> FindIn(string s, string q) =>
        SearchRegex(q) is { } re ? [..re.Matches(s).Where(m => m.Length > 0).Select(m => (m.Index, m.Index + m.Length - 1))] : [];

    public static List<(int A, int B)> FindAll(PageText t, string q) => FindIn(t.Text, q);

    /// <summary>
    /// The text under the quads. A char counts iff its center lies inside any quad's bbox; chars emit in document order with one
    /// space for every gap, whitespace squeezed to a single space and trimmed.
    /// </summary>
    public static string TextUnder(PageText t, IEnumerable<IReadOnlyList<Pt>> quads)
    {
        var qb = quads.Select(Model.Markups.Bbox).ToList();
        var sb = new System.Text.StringBuilder();
        int last = -1;
        for (int i = 0; i < t.Text.Length; i++)
        {
            if (CharBox(t, i) is not { } box) continue;
            double cx = (box.X0 + box.X1) / 2, cy = (box.Y0 + box.Y1) / 2;
            // Quad bbox edges are inclusive.
            if (!qb.Any(a => cx >= a.X0 && cx <= a.X1 && cy >= a.Y0 && cy <= a.Y1)) continue;
            // Any skipped index, whether a dead glyph or one outside the quads, adds one space
            // before the next kept char.
            if (last >= 0 && i > last + 1) sb.Append(' ');
            sb.Append(t.Text[i]);
            last = i;
        }
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    public static PageLink? LinkAt(PageText t, Pt p)
    {
        // Scans from the end so the last-listed link wins where rects overlap; edges count as
        // inside.
        for (int i = t.Links.Count - 1; i >= 0; i--)
        {
            double[] r = t.Links[i].Rect;
            if (p.X >= r[0] && p.X <= r[2] && p.Y >= r[1] && p.Y <= r[3]) return t.Links[i];
        }
        return null;
    }
}
