using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zalvidor.Engine;

namespace Zalvidor.Compare;

using Box = Zalvidor.Model.Box;
using Mat = Zalvidor.Model.Mat;
using PageInfo = Zalvidor.Model.PageInfo;
using Pt = Zalvidor.Model.Pt;

/// <summary>
/// Compares two revisions of a drawing sheet.
/// </summary>
/// <remarks>
/// <para>
/// <b>How it works</b><br/>
/// Both pages are rasterised and the older one is aligned onto the newer. Ink on one page with no
/// ink of the other page within the tolerance is a change. Changed pixels are counted per cell,
/// nearby cells are grouped, and every group is traced into an outline drawn over the new revision.
/// </para>
/// <para>
/// <b>Why pixels and not the PDF text operators</b><br/>
/// A re-saved PDF may embed and subset its fonts differently or turn text into outlines, so
/// comparing text objects reports almost everything as changed. What changed on the page is
/// decided by what is printed.
/// </para>
/// <para>
/// <b>Alignment</b><br/>
/// A revised sheet may come back shifted or rescaled. The older page is first placed where it would
/// be if nothing had moved; if less than 90% of the ink then lines up, the long horizontal and
/// vertical strokes of both pages are matched instead, and as a last resort the ink profiles give a
/// whole-pixel shift.
/// </para>
/// <para>
/// <b>Grouping</b><br/>
/// Cells are <see cref="CELL" /> px square. Cells holding at least two changed pixels join every cell
/// within about 10 pt, and groups holding fewer than <see cref="MIN_PIXELS" /> changed pixels are dropped.
/// </para>
/// </remarks>
public static class RevisionCompare
{
    // ─────────────────────────────────────────────────────────────────────────
    // axis lines
    // ─────────────────────────────────────────────────────────────────────────

    // Luminance levels: below INK is ink, below FAINT a faint rule, the rest is paper.
    private const int INK = 200;
    private const int FAINT = 240;

    // The tile grid, and the smallest group that is reported.
    private const int CELL = 6;
    private const int MIN_PIXELS = 24;
    public const int MaxChanges = 300;
    private const double DefaultTolerance = 0.5;

    /// <summary>
    /// Rounds halves towards positive infinity, as JavaScript's Math.round does: 2.5 gives 3 and
    /// −2.5 gives −2, where Math.Round gives 2 and −2. NaN stays NaN.
    /// </summary>
    internal static double JsRound(double x)
    {
        double f = Math.Floor(x);
        return x - f < 0.5 ? f : f + 1;
    }

    /// <summary>
    /// An infinite argument wins over NaN, and NaN over everything else. Both values are divided by
    /// the larger magnitude before squaring so large inputs cannot overflow: (3, 4) sums 0.5625 + 1
    /// and returns √1.5625 · 4 = 5.
    /// </summary>
    internal static double Hypot(double x, double y)
    {
        var nan = false;
        double m = 0, a, b;
        a = Math.Abs(x);
        if (double.IsNaN(x)) nan = true; else if (a > m) m = a;
        b = Math.Abs(y);
        if (double.IsNaN(y)) nan = true; else if (b > m) m = b;
        if (m == double.PositiveInfinity) return double.PositiveInfinity;
        if (nan) return double.NaN;
        if (m == 0) return 0;
        // Compensated sum of the squared ratios.
        double sum = 0, comp = 0;
        double r = a / m, term = r * r - comp, next = sum + term;
        comp = next - sum - term; sum = next;
        r = b / m; term = r * r - comp; sum += term;
        return Math.Sqrt(sum) * m;
    }

    /// <summary>
    /// NaN and values at or below 0 give 0, values at or above 255 give 255, and halves round to
    /// even: 126.5 gives 126, 127.5 gives 128.
    /// </summary>
    private static byte Clamp8(double v) => double.IsNaN(v) || v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(v, MidpointRounding.ToEven);

    internal static void StableSort<T>(List<T> list, Func<T, T, double> cmp)
    {
        if (list.Count < 2) return;
        int[] keys = [..list.Select((_, i) => i)];
        // Array.Sort is not stable, so ties, and comparisons returning NaN, fall back to the
        // original index; equal elements keep their order.
        Array.Sort(keys, (a, b) => { double v = cmp(list[a], list[b]); return v < 0 ? -1 : v > 0 ? 1 : a.CompareTo(b); });
        var items = list.ToArray();
        for (int i = 0; i < keys.Length; i++) list[i] = items[keys[i]];
    }

    // NaN-propagating minimum and maximum.
    private static double Min(IEnumerable<double> xs)
    {
        // An empty sequence gives +∞ here and −∞ from Max.
        double m = double.PositiveInfinity;
        foreach (double x in xs)
        {
            if (double.IsNaN(x)) return double.NaN;
            if (x < m) m = x;
        }
        return m;
    }

    private static double Max(IEnumerable<double> xs)
    {
        double m = double.NegativeInfinity;
        foreach (double x in xs)
        {
            if (double.IsNaN(x)) return double.NaN;
            if (x > m) m = x;
        }
        return m;
    }

    public static Mat Mul(Mat p, Mat q) => Mat.Mul(p, q);

    private static Mat Invert(Mat m)
    {
        // Inverts the map x' = A·x + C·y + E, y' = B·x + D·y + F. The matrix must be invertible; a
        // zero determinant gives infinite or NaN entries.
        double det = m.A * m.D - m.B * m.C;
        return new Mat(m.D / det, -m.B / det, -m.C / det, m.A / det,
            (m.C * m.F - m.D * m.E) / det, (m.B * m.E - m.A * m.F) / det);
    }

    private static Mat SimMat(Similarity t) => new(t.S, 0, 0, t.S, t.Tx, t.Ty);

    // Align-space point -> this page's USER space (outline extraction and moves).
    public static Mat ToThisPage(Similarity t) => t.Pre is { } pre ? Mul(SimMat(t), pre) : SimMat(t);

    // Old-page USER coordinates → new-page USER coordinates when the two revisions
    // disagree on page rotation. Returned as a pre-transform for a similarity.
    // Null when rotations agree.
    public static Mat? TurnOnto(PageInfo a, PageInfo b)
    {
        // Rotations are counted in quarter turns and compared modulo 4; adding 4 keeps a negative
        // difference in range, so 1 and 5 count as agreeing.
        if (((a.Rotation - b.Rotation) % 4 + 4) % 4 == 0) return null;
        double sx = b.Width / a.Width, sy = b.Height / a.Height;
        // When both sides change by one factor (within 1%, and more than 0.2% away from 1), the
        // offsets of the new page's matrix are divided by that factor, so the turn is worked out
        // for a sheet of the old page's size and the scale is left to the similarity. Example:
        // 842×1191 onto 1684×2382 gives q = 2.
        double q = Math.Abs(sx / sy - 1) < 0.01 && Math.Abs(sx - 1) > 0.002 ? (sx + sy) / 2 : 1;
        var binv = Invert(new Mat(b.Matrix.A, b.Matrix.B, b.Matrix.C, b.Matrix.D, b.Matrix.E / q, b.Matrix.F / q));
        // Mul applies its second matrix first: old user space to display space, then display space
        // back to the new page's user space.
        return Mul(binv, a.Matrix);
    }

    // g moved by a USER-space matrix.
    private static LineWork MovedGeometry(LineWork g, Mat m)
    {
        var s = new float[g.Segs.Length];
        for (int i = 0; i + 1 < s.Length; i += 2)
        {
            double x = g.Segs[i], y = g.Segs[i + 1];
            s[i] = (float)(m.A * x + m.C * y + m.E);
            s[i + 1] = (float)(m.B * x + m.D * y + m.F);
        }
        return g with { Segs = s };
    }

    private static double[] MovedBoxes(IReadOnlyList<double> boxes, Mat m)
    {
        var o = new List<double>();
        for (int i = 0; i + 3 < boxes.Count; i += 4)
        {
            var p = m.Apply(new Pt(boxes[i], boxes[i + 1]));
            var q = m.Apply(new Pt(boxes[i + 2], boxes[i + 3]));
            // Both corners are mapped and re-ordered, since a turn can swap which corner is the
            // minimum. A trailing group of fewer than four values is dropped.
            o.Add(Math.Min(p.X, q.X)); o.Add(Math.Min(p.Y, q.Y));
            o.Add(Math.Max(p.X, q.X)); o.Add(Math.Max(p.Y, q.Y));
        }
        return o.ToArray();
    }

    private static Mat ScaleMat(double k) => new(k, 0, 0, k, 0, 0);

    private static Mat Translate(double dx, double dy) => new(1, 0, 0, 1, dx, dy);

    public static (List<AxisLine> H, List<AxisLine> V) LongLines(LineWork g, double minLen, int keep = 400)
    {
        var h = new List<AxisLine>();
        var v = new List<AxisLine>();
        var s = g.Segs;
        for (int i = 0; i < g.Flags.Length; i++)
        {
            // Only segments with bit 4 of their flag are considered, and pieces shorter than 1 pt
            // are skipped.
            if ((g.Flags[i] & 4) == 0) continue;
            double x1 = s[i * 4], y1 = s[i * 4 + 1], x2 = s[i * 4 + 2], y2 = s[i * 4 + 3];
            double dx = x2 - x1, dy = y2 - y1, len = Hypot(dx, dy);
            if (len < 1) continue;
            // A segment whose x drifts by at most 0.5% of its length goes into the first list,
            // placed by its x and spanning its y range; a 200 pt stroke may lean 1 pt. The second
            // list is the same with x and y swapped.
            if (Math.Abs(dx) <= 0.005 * len) h.Add(new AxisLine((x1 + x2) / 2, Math.Min(y1, y2), Math.Max(y1, y2), len));
            else if (Math.Abs(dy) <= 0.005 * len) v.Add(new AxisLine((y1 + y2) / 2, Math.Min(x1, x2), Math.Max(x1, x2), len));
        }
        return (Keep(h), Keep(v));

        // Collinear pieces within 0.25pt across are merged, then only the longest lines are kept.
        List<AxisLine> Keep(List<AxisLine> l)
        {
            StableSort(l, (p, q) => p.Pos - q.Pos);
            var out2 = new List<AxisLine>();
            for (int i = 0; i < l.Count;)
            {
                // A run is measured from its first line, so a chain of lines each 0.2 pt apart
                // does not merge without end.
                int j = i;
                while (j < l.Count && l[j].Pos - l[i].Pos < 0.25) j++;      // within 0.25pt across
                var run = l.GetRange(i, j - i);
                StableSort(run, (p, q) => p.A - q.A);
                // Cloned because cur.B is extended below. The merged line keeps the across
                // position of its first piece.
                var cur = run[0].Clone();
                for (int k = 1; k < run.Count; k++)
                {
                    var q = run[k];
                    // Pieces that overlap, or leave a gap of at most 0.5 pt, are joined.
                    if (q.A <= cur.B + 0.5) cur.B = Math.Max(cur.B, q.B);
                    else { out2.Add(cur); cur = q.Clone(); }
                }
                out2.Add(cur);
                i = j;
            }
            // Length is recomputed after merging and the minimum applied afterwards, so short
            // dashes that join into one long stroke still count.
            foreach (var m in out2) m.Len = m.B - m.A;
            var cap = out2.Where(x => x.Len >= minLen).ToList();
            StableSort(cap, (p, q) => q.Len - p.Len);
            // At most keep lines per orientation, longest first.
            return cap.Count <= keep ? cap : cap.GetRange(0, keep);
        }
    }

    private readonly record struct LinePair(AxisLine A, AxisLine B, bool Vertical);

    private static double MatchLines(List<AxisLine> A, List<AxisLine> B,
        double s, double tp, double tr, double tol, bool vertical, List<LinePair>? output)
    {
        double matched = 0;
        foreach (var l in A)
        {
            double pos = s * l.Pos + tp, a = s * l.A + tr, b = s * l.B + tr;
            int lo = 0, hi = B.Count;
            // B must be sorted by Pos: this finds the first candidate at or beyond pos − tol.
            while (lo < hi) { int m = (lo + hi) >> 1; if (B[m].Pos < pos - tol) lo = m + 1; else hi = m; }
            AxisLine? best = null;
            double bestD = double.PositiveInfinity;
            for (int k = lo; k < B.Count && B[k].Pos <= pos + tol; k++)
            {
                var o = B[k];
                // The two lines must overlap along their length by at least 60% of the shorter
                // one; among those, the nearest across wins. Several lines of A may land on the
                // same line of B.
                if (Math.Min(b, o.B) - Math.Max(a, o.A) < 0.6 * Math.Min(b - a, o.Len)) continue;
                double d = Math.Abs(o.Pos - pos);
                if (d < bestD) { bestD = d; best = o; }
            }
            if (best == null) continue;
            // The score counts A's unscaled length, so it can be divided by A's total.
            matched += l.Len;
            output?.Add(new LinePair(l, best, vertical));
        }
        return matched;
    }

    private static List<double> ShiftVotes(List<AxisLine> A, List<AxisLine> B, double s)
    {
        var hist = new Dictionary<long, double>();
        var keys = new List<long>();
        foreach (var l in A)
        {
            double L = s * l.Len;
            foreach (var o in B)
            {
                // Only lines of about the same length vote: within 5% of the longer, plus 1 pt.
                if (Math.Abs(L - o.Len) > 0.05 * Math.Max(L, o.Len) + 1) continue;
                // Offsets are binned in 0.5 pt steps and weighted by the shorter length. For
                // example, 103.2 against 100 is 6.4 bins, rounded to bin 6, a 3 pt shift.
                long q = (long)JsRound((o.Pos - s * l.Pos) / 0.5);
                if (hist.TryGetValue(q, out double v)) hist[q] = v + Math.Min(L, o.Len);
                else { hist[q] = 0 + Math.Min(L, o.Len); keys.Add(q); }
            }
        }
        double Get(long k) => hist.TryGetValue(k, out double v) ? v : 0;
        // Each bin is scored together with both neighbours, so a shift falling on a bin edge is
        // not split between two bins.
        var ranked = keys.Select(k => (k, Get(k - 1) + hist[k] + Get(k + 1))).ToList();
        StableSort(ranked, (p, q) => q.Item2 - p.Item2);
        // One line is often split into several overlapping pieces which each vote, so take only
        // shifts that differ by more than two bins.
        var chosen = new List<long>();
        foreach (var (k, _) in ranked)
        {
            if (chosen.Count >= 4) break;
            if (chosen.All(p => Math.Abs(p - k) > 2)) chosen.Add(k);
        }
        // No shift is always a candidate, so up to five shifts are returned.
        if (!chosen.Contains(0)) chosen.Add(0);
        return chosen.Select(k => k * 0.5).ToList();
    }

    private static Similarity? FitPairs(List<LinePair> pairs)
    {
        var N = new double[9];
        var r = new double[3];
        int hC = 0, vC = 0;
        // Least squares for scale and shift; every matched line is weighted by its length.
        foreach (var (A, B, vertical) in pairs)
        {
            double w = Math.Min(A.Len, B.Len);
            Add(A.Pos, vertical, B.Pos, w);
            if (vertical) hC++; else vC++;
            // The position across each matched line gives an equation for one axis. When both
            // lines have about the same length (within 2%, plus 0.5 pt), their midpoints along the
            // line give one for the other axis.
            if (Math.Abs(A.Len - B.Len) < 0.02 * Math.Max(A.Len, B.Len) + 0.5)
            {
                Add((A.A + A.B) / 2, !vertical, (B.A + B.B) / 2, w);
                if (vertical) vC++; else hC++;
            }
        }
        // Each axis needs at least one equation, and there must be three in all for the scale and
        // two shifts; otherwise the fit is undetermined.
        if (hC < 1 || vC < 1 || hC + vC < 3) return null;
        var sol = Solve3(N, r);
        // A scale outside 0.2 to 5, or NaN, is rejected.
        if (sol == null || !(sol[0] > 0.2) || !(sol[0] < 5)) return null;
        return new Similarity(sol[0], sol[1], sol[2]);

        // u·S + t = w, weighted
        void Add(double u, bool isX, double wOther, double wt)
        {
            // The unknowns are (S, Tx, Ty); an x equation involves S and Tx, a y equation S and
            // Ty.
            Span<double> v = stackalloc double[3] { u, isX ? 1 : 0, isX ? 0 : 1 };
            for (int i = 0; i < 3; i++)
            {
                r[i] += wt * v[i] * wOther;
                for (int j = 0; j < 3; j++) N[i * 3 + j] += wt * v[i] * v[j];
            }
        }
    }

    private static double[]? Solve3(double[] M, double[] r)
    {
        var a = new[] { new[] { M[0], M[1], M[2], r[0] }, new[] { M[3], M[4], M[5], r[1] }, new[] { M[6], M[7], M[8], r[2] } };
        for (int i = 0; i < 3; i++)
        {
            int p = i;
            // This is Gauss-Jordan elimination with partial pivoting. A pivot below 1e-12 means
            // the system is singular, and null is returned.
            for (int k = i + 1; k < 3; k++) if (Math.Abs(a[k][i]) > Math.Abs(a[p][i])) p = k;
            if (Math.Abs(a[p][i]) < 1e-12) return null;
            (a[i], a[p]) = (a[p], a[i]);
            for (int j = 0; j < 3; j++)
            {
                if (j == i) continue;
                double f = a[j][i] / a[i][i];
                for (int k = i; k < 4; k++) a[j][k] -= f * a[i][k];
            }
        }
        return [a[0][3] / a[0][0], a[1][3] / a[1][1], a[2][3] / a[2][2]];
    }

    /// <summary>Aligns page A onto page B from their long horizontal and vertical strokes.</summary>
    public static Alignment? AlignByLines(LineWork gA, LineWork gB,
        (double w, double h) sizeA, (double w, double h) sizeB)
    {
        // Lines must be 2% of the longer sheet side and at least 10 pt, and LongLines is given
        // half of that: a 1224 pt side gives 24.48 pt, so lines from 12.24 pt are kept.
        double minA = Math.Max(10, 0.02 * Math.Max(sizeA.w, sizeA.h));
        double minB = Math.Max(10, 0.02 * Math.Max(sizeB.w, sizeB.h));
        var A = LongLines(gA, minA * 0.5);
        var B = LongLines(gB, minB * 0.5);
        var total = A.H.Aggregate(0.0, (t, l) => t + l.Len) + A.V.Aggregate(0.0, (t, l) => t + l.Len);
        static List<AxisLine> ByPos(List<AxisLine> l) { var o = new List<AxisLine>(l); StableSort(o, (p, q) => p.Pos - q.Pos); return o; }
        // Without at least three lines in each orientation on both pages, no alignment by lines is
        // attempted.
        if (A.H.Count < 3 || A.V.Count < 3 || B.H.Count < 3 || B.V.Count < 3 || total <= 0) return null;
        var Bv = ByPos(B.H); var Bh = ByPos(B.V);

        // Aspect-preserving scale + translation only, tried at the same page size and at the two
        // ratios of the sheet sizes.
        var scales = new[] { 1.0, sizeB.w / sizeA.w, sizeB.h / sizeA.h };
        // A scale within 0.2% of an earlier one is dropped in favour of the first, and only scales
        // between 0.2 and 5 are tried.
        var shifts = scales
            .Where((s, k) => s > 0.2 && s < 5 && Array.FindIndex(scales, q => Math.Abs(q / s - 1) < 0.002) == k)
            .ToList();
        var scored = new List<(Similarity T, double F)>();
        // Up to 3 scales × 5 × 5 shifts are tried, each scored at 3 pt tolerance by the fraction
        // of A's line length that finds a partner.
        foreach (double s in shifts)
            foreach (double tx in ShiftVotes(A.H, B.H, s))
                foreach (double ty in ShiftVotes(A.V, B.V, s))
                {
                    var t = new Similarity(s, tx, ty);
                    scored.Add((t, (MatchLines(A.H, Bv, s, tx, ty, 3, true, null)
                                  + MatchLines(A.V, Bh, s, ty, tx, 3, false, null)) / total));
                }
        StableSort(scored, (p, q) => q.F - p.F);
        (Similarity T, double F)? found = null;
        foreach (var c in scored.Take(3))
        {
            var t = c.T;
            // The best three are refined by refitting at shrinking tolerance; when a fit fails,
            // the previous estimate is kept.
            foreach (double tol in new[] { 3.0, 1.5, 0.75 })
            {
                var pairs = new List<LinePair>();
                MatchLines(A.H, Bv, t.S, t.Tx, t.Ty, tol, true, pairs);
                MatchLines(A.V, Bh, t.S, t.Ty, t.Tx, tol, false, pairs);
                t = FitPairs(pairs) ?? t;
            }
            double f = (MatchLines(A.H, Bv, t.S, t.Tx, t.Ty, 0.75, true, null)
                      + MatchLines(A.V, Bh, t.S, t.Ty, t.Tx, 0.75, false, null)) / total;
            if (found == null || f > found.Value.F) found = (t, f);
        }
        // When less than 30% of the line length matches, the lines give no alignment.
        if (found == null || found.Value.F < 0.3) return null;
        // The identity is kept unless the best candidate beats it by more than 0.01.
        var baseline = MatchLines(A.H, Bv, 1, 0, 0, 0.75, true, null)
                     + MatchLines(A.V, Bh, 1, 0, 0, 0.75, false, null);
        var tt = found.Value.T;
        if (baseline / total >= found.Value.F - 0.01) tt = new Similarity(1, 0, 0);
        // A scale within 0.0002 of 1 is rounding.
        if (Math.Abs(tt.S - 1) < 0.0002) tt = tt with { S = 1 };
        // A shift under 0.05pt is rounding, not a measured shift.
        if (Math.Abs(tt.Tx) < 0.05) tt = tt with { Tx = 0 };
        if (Math.Abs(tt.Ty) < 0.05) tt = tt with { Ty = 0 };
        // The reported quality is never below that of the identity.
        return new Alignment(tt.S, tt.Tx, tt.Ty, AlignMethod.Lines, Math.Max(found.Value.F, baseline / total), tt.Pre);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // rasterisation
    // ─────────────────────────────────────────────────────────────────────────

    // 0 = paper, 1 = faint rule, 2 = ink.
    private static byte[] InkOf(RawRender r)
    {
        int n = r.Width * r.Height;
        var o = new byte[n];
        byte[] d = r.Rgba;
        for (int i = 0; i < n; i++)
        {
            int p = i * 4;
            if (d[p + 3] == 0) continue;
            // Luminance is weighted 0.30/0.59/0.11. A fully transparent pixel is paper; other
            // alpha values are ignored. A grey of 210 is faint, 150 is ink.
            double lum = d[p] * 0.30 + d[p + 1] * 0.59 + d[p + 2] * 0.11;
            o[i] = lum < INK ? (byte)2 : lum < FAINT ? (byte)1 : (byte)0;
        }
        return o;
    }

    private static byte[] Strong(byte[] m)
    {
        var o = new byte[m.Length];
        for (int i = 0; i < m.Length; i++) o[i] = m[i] == 2 ? (byte)1 : (byte)0;
        return o;
    }

    // Ink, plus faint pixels that are not next to ink.
    private static byte[] Presence(byte[] levels, int W, int H)
    {
        // nearInk is ink grown by one pixel, so a faint pixel touching ink, even diagonally, is
        // left out, while a faint rule standing alone counts.
        var nearInk = Dilate(Strong(levels), W, H, 1);
        var o = new byte[levels.Length];
        for (int i = 0; i < levels.Length; i++)
            o[i] = (byte)(levels[i] == 2 || (levels[i] == 1 && nearInk[i] == 0) ? 1 : 0);
        return o;
    }

    private static double? LinedUp(byte[] inkA, byte[] thereA, byte[] inkB, byte[] thereB, int W, int H, int r)
    {
        var a = Dilate(thereA, W, H, r);
        var b = Dilate(thereB, W, H, r);
        long na = 0, ha = 0, nb = 0, hb = 0;
        for (int i = 0; i < inkA.Length; i++)
        {
            if (inkA[i] != 0) { na++; ha += b[i]; }
            if (inkB[i] != 0) { nb++; hb += a[i]; }
        }
        // Takes the smaller of the two directions: 950 of 1000 A ink pixels near B and 900 of 1000
        // B pixels near A give 0.9. Null when either page has no ink.
        return na == 0 || nb == 0 ? null : Math.Min((double)ha / na, (double)hb / nb);
    }

    // Re-samples src (sw×sh) into a W×H image through w, which maps a destination pixel centre
    // to the source. Nearest neighbour; pixels falling outside the source stay 0.
    private static byte[] Warp(byte[] src, int sw, int sh, int W, int H, Mat w)
    {
        var o = new byte[W * H];
        for (int y = 0; y < H; y++)
        {
            // The first pixel centre of the row, (0.5, y + 0.5), is mapped once; each step in x
            // then adds A and B.
            double sx = w.A * 0.5 + w.C * (y + 0.5) + w.E, sy = w.B * 0.5 + w.D * (y + 0.5) + w.F;
            for (int x = 0; x < W; x++, sx += w.A, sy += w.B)
            {
                double fx = Math.Floor(sx), fy = Math.Floor(sy);
                // Written negated so that NaN coordinates are skipped as well.
                if (!(fx >= 0 && fy >= 0 && fx < sw && fy < sh)) continue;
                o[y * W + x] = src[(int)fy * sw + (int)fx];
            }
        }
        return o;
    }

    public static byte[] Dilate(byte[] src, int W, int H, int r)
    {
        // With r ≤ 0 the input array itself is returned, not a copy.
        if (r <= 0) return src;
        var h = new byte[W * H]; var o = new byte[W * H];
        for (int y = 0; y < H; y++)
        {
            int row = y * W; int c = 0;
            // A square max filter of side 2r + 1, done as two sliding sums, rows then columns:
            // with r = 1 one ink pixel becomes a 3×3 block. The output is 0 or 1 whatever the
            // input values.
            for (int x = 0; x <= Math.Min(r, W - 1); x++) c += src[row + x];
            for (int x = 0; x < W; x++)
            {
                h[row + x] = c > 0 ? (byte)1 : (byte)0;
                if (x + r + 1 < W) c += src[row + x + r + 1];
                if (x - r >= 0) c -= src[row + x - r];
            }
        }
        for (int x = 0; x < W; x++)
        {
            int c = 0;
            for (int y = 0; y <= Math.Min(r, H - 1); y++) c += h[y * W + x];
            for (int y = 0; y < H; y++)
            {
                o[y * W + x] = c > 0 ? (byte)1 : (byte)0;
                if (y + r + 1 < H) c += h[(y + r + 1) * W + x];
                if (y - r >= 0) c -= h[(y - r) * W + x];
            }
        }
        return o;
    }

    // Whole-pixel offset to apply to `a` so it lines up with `b`, found from the column and row
    // ink profiles, searched up to 10% of the size either way.
    // A WHOLE pixel, never a fraction. Used only when no alignment was found otherwise.
    private static (int X, int Y) ShiftByInk(byte[] a, byte[] b, int W, int H)
    {
        double[] Profile(byte[] m, bool cols)
        {
            var convolved = new double[cols ? W : H];
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++) if (m[y * W + x] != 0) convolved[cols ? x : y]++;
            return convolved;
        }
        int Best(double[] pa, double[] pb)
        {
            int length = pa.Length;
            // Shifts go up to 10% of the length, rounded: 1600 columns allow −160 to 160. Ties go
            // to the smaller shift.
            int limit = (int)JsRound(length * 0.1);
            int best = 0; double bs = -1;
            for (int s = -limit; s <= limit; s++)
            {
                double sum = 0;
                // This correlates the two profiles with b offset by s.
                for (int i = Math.Max(0, -s); i < Math.Min(length, length - s); i++) sum += pa[i] * pb[i + s];
                if (sum > bs || (sum == bs && Math.Abs(s) < Math.Abs(best))) { bs = sum; best = s; }
            }
            return best;
        }
        int dx = Best(Profile(a, true), Profile(b, true));
        int dy = Best(Profile(a, false), Profile(b, false));
        if (dx == 0 && dy == 0) return (0, 0);
        // Only accepted if it actually lines more of the ink up: a genuine change does not become
        // invisible just because the pages are offset.
        long before = 0, after = 0;
        // Overlap is sampled on every second row and column. A shift is kept only if it lines up
        // more than 10% more of that ink, plus 20 pixels: 1000 before needs more than 1120 after.
        for (int y = 0; y < H; y += 2) for (int x = 0; x < W; x += 2)
            {
                if (b[y * W + x] == 0) continue; before += a[y * W + x];
                int ax = x - dx, ay = y - dy; if (ax >= 0 && ay >= 0 && ax < W && ay < H) after += a[ay * W + ax];
            }
        return after > before * 1.1 + 20 ? (dx, dy) : (0, 0);
    }

    /// <summary>Resamples an RGBA render through <paramref name="w" /> onto a white W×H sheet.</summary>
    private static byte[] WarpRgba(byte[] src, int sw, int sh, int W, int H, Mat w)
    {
        var o = new byte[W * H * 4];
        Array.Fill(o, (byte)255);
        for (int y = 0; y < H; y++)
        {
            double sx = w.A * 0.5 + w.C * (y + 0.5) + w.E, sy = w.B * 0.5 + w.D * (y + 0.5) + w.F;
            for (int x = 0; x < W; x++, sx += w.A, sy += w.B)
            {
                double fx = Math.Floor(sx), fy = Math.Floor(sy);
                if (fx < 0 || fy < 0 || fx >= sw || fy >= sh || double.IsNaN(fx) || double.IsNaN(fy)) continue;
                // Composited over white.
                int p = ((int)fy * sw + (int)fx) * 4, q = (y * W + x) * 4;
                double ia = src[p + 3] / 255.0;
                // Colour is composited over white by its alpha: black at alpha 128 gives 127.
                o[q] = Clamp8(255 + (src[p] - 255) * ia); o[q + 1] = Clamp8(255 + (src[p + 1] - 255) * ia); o[q + 2] = Clamp8(255 + (src[p + 2] - 255) * ia);
            }
        }
        return o;
    }

    private static byte[] IgnoreMask(int W, int H, Mat toPx, IReadOnlyList<(Pt A, Pt B)> rects)
    {
        var o = new byte[W * H];
        foreach (var (A, B) in rects)
        {
            // All four corners are mapped because the display may be turned, and partly covered
            // pixels are included.
            var v = new[] { toPx.Apply(A), toPx.Apply(B), toPx.Apply(new Pt(A.X, B.Y)), toPx.Apply(new Pt(B.X, A.Y)) };
            double x0 = Math.Max(0, Math.Floor(Min(v.Select(p => p.X)))), x1 = Math.Min(W, Math.Ceiling(Max(v.Select(p => p.X))));
            double y0 = Math.Max(0, Math.Floor(Min(v.Select(p => p.Y)))), y1 = Math.Min(H, Math.Ceiling(Max(v.Select(p => p.Y))));
            // A rectangle with a NaN corner gives NaN bounds and is skipped.
            if (x1 > x0 && y1 > y0) for (int y = (int)y0; y < y1; y++) Array.Fill(o, (byte)1, y * W + (int)x0, (int)x1 - (int)x0);
        }
        return o;
    }

    private static (byte[] Image, byte[] Cells) Classify(byte[] levelsA, byte[] levelsB, int W, int H, int r, byte[] ignore)
    {
        var sa = Strong(levelsA);
        var sb = Strong(levelsB);
        // With no tolerance, only ink is compared with ink. Otherwise ink is compared against the
        // other page's ink and faint rules grown by r.
        var paraA = r == 0 ? sa : Dilate(Presence(levelsA, W, H), W, H, r);
        var paraB = r == 0 ? sb : Dilate(Presence(levelsB, W, H), W, H, r);
        // Ink of A with nothing of B within the tolerance is removed (red, cell 1), ink of B with
        // nothing of A is added (green, cell 2), other ink is unchanged (grey). Ignored areas are
        // tinted and never count.
        var image = new byte[W * H * 4]; var cells = new byte[W * H];
        Array.Fill(image, (byte)255);                              // white ground
        for (int i = 0; i < W * H; i++)
        {
            int p = i * 4;
            bool aBlack = sa[i] != 0, bBlack = sb[i] != 0;
            if (ignore[i] != 0)
            {
                (image[p], image[p + 1], image[p + 2]) = aBlack || bBlack ? ((byte)175, (byte)185, (byte)INK) : ((byte)236, (byte)241, (byte)248);
                continue;
            }
            // The ignored area comes first, then removed before added. A pixel is grey only when
            // its ink has a counterpart within the tolerance.
            if (aBlack && paraB[i] == 0) { (image[p], image[p + 1], image[p + 2], cells[i]) = (220, 38, 38, 1); continue; }
            if (bBlack && paraA[i] == 0) { (image[p], image[p + 1], image[p + 2], cells[i]) = (22, 163, 74, 2); continue; }
            if (aBlack || bBlack) { (image[p], image[p + 1], image[p + 2]) = (150, 150, 150); continue; }
            (image[p], image[p + 1], image[p + 2]) = (255, 255, 255);    // identical
        }
        return (image, cells);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // grouping and outlining
    // ─────────────────────────────────────────────────────────────────────────

    private sealed class Group
    {
        public int Rem;
        public int Add;
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;
        public readonly List<int> Cells = new();
    }

    private readonly record struct PxBox(double X0, double Y0, double X1, double Y1);

    /// <summary>
    /// Outline of one group: every cell edge that faces a cell outside the group, chained into
    /// loops; the largest loop is returned without its collinear vertices.
    /// </summary>
    /// <remarks>
    /// Edges are directed so the region is always on a consistent side, which keeps the loop
    /// non-self-intersecting and its signed area the region's.
    /// </remarks>
    public static List<Pt> TraceOutline(int[] gid, int gw, int gh, int g, IReadOnlyList<int> cells)
    {
        bool InG(int cx, int cy) => cx >= 0 && cy >= 0 && cx < gw && cy < gh && gid[cy * gw + cx] == g;

        // Directed boundary edges, right-hand side always the changed cell.
        var edges = new List<int>();
        foreach (int c in cells)
        {
            int cx = c % gw, cy = (c - cx) / gw;
            // Top edges run left to right, right edges down, bottom edges right to left and left
            // edges up, so every loop turns the same way round its cells.
            if (!InG(cx, cy - 1)) edges.AddRange([cx, cy, cx + 1, cy]);       // top
            if (!InG(cx + 1, cy)) edges.AddRange([cx + 1, cy, cx + 1, cy + 1]); // right
            if (!InG(cx, cy + 1)) edges.AddRange([cx + 1, cy + 1, cx, cy + 1]); // bottom
            if (!InG(cx - 1, cy)) edges.AddRange([cx, cy + 1, cx, cy]);       // left
        }
        // Corners run from 0 to gw, hence the row stride of gw + 1.
        long Key(int x, int y) => y * (long)(gw + 1) + x;
        var outAt = new Dictionary<long, List<int>>();
        for (int i = 0; i < edges.Count / 4; i++)
        {
            var k = Key(edges[i * 4], edges[i * 4 + 1]);
            if (outAt.TryGetValue(k, out var l)) l.Add(i);
            else outAt[k] = [i];
        }
        var used = new bool[edges.Count / 4];
        var best = new List<Pt>();
        double bestArea = -1;
        for (int start = 0; start < edges.Count / 4; start++)
        {
            if (used[start]) continue;
            var loop = new List<Pt>();
            int e = start;
            while (e >= 0 && !used[e])
            {
                used[e] = true;
                loop.Add(new Pt(edges[e * 4], edges[e * 4 + 1]));
                int next = -1;
                // Where two cells meet only at a corner, two edges leave the same point, and the
                // first unused one is taken.
                if (outAt.TryGetValue(Key(edges[e * 4 + 2], edges[e * 4 + 3]), out var outs))
                    foreach (int o in outs)
                        if (!used[o]) { next = o; break; }
                e = next;
            }
            // Only the loop with the largest area is kept, so holes and other loops are dropped.
            // No cells give an empty outline.
            double a = Math.Abs(PolyArea(loop));
            if (a > bestArea) { bestArea = a; best = loop; }
        }
        // Drop collinear vertices.
        var o2 = new List<Pt>();
        for (int i = 0; i < best.Count; i++)
        {
            var p = best[i]; var q = best[(i + best.Count - 1) % best.Count]; var n = best[(i + 1) % best.Count];
            // A zero cross product means the vertex lies on the line through its neighbours.
            if ((q.X - p.X) * (n.Y - p.Y) - (q.Y - p.Y) * (n.X - p.X) != 0) o2.Add(p);
        }
        return o2;
    }

    public static double PolyArea(IReadOnlyList<Pt> p)
    {
        // The shoelace formula; the sign follows the winding. (0,0), (1,0), (1,1), (0,1) gives 1.
        double a = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var q = p[i]; var n = p[(i + 1) % p.Count];
            a += q.X * n.Y - n.X * q.Y;
        }
        return a / 2;
    }

    // Ramer-Douglas-Peucker
    public static List<Pt> Simplify(List<Pt> p, double eps)
    {
        List<Pt> Dp(List<Pt> pts)
        {
            if (pts.Count < 3) return pts;
            var a = pts[0]; var b = pts[^1];
            // A zero-length chord would divide by zero.
            double len = Hypot(b.X - a.X, b.Y - a.Y); if (len == 0 || double.IsNaN(len)) len = 1;
            int worst = 0; double wd = -1;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                double d = Math.Abs((b.X - a.X) * (a.Y - pts[i].Y) - (a.X - pts[i].X) * (b.Y - a.Y)) / len;
                if (d > wd) { wd = d; worst = i; }
            }
            if (wd <= eps) return [a, b];
            var left = Dp(pts[..(worst + 1)]);
            var right = Dp(pts[worst..]);
            var o = left[..^1]; o.AddRange(right);
            return o;
        }
        // Four vertices or fewer are returned unchanged.
        if (p.Count <= 4) return p;
        // Split at the point farthest from the first vertex so both ends survive.
        int f = 0; double wd = -1;
        for (int i = 0; i < p.Count; i++)
        {
            double d = Hypot(p[i].X - p[0].X, p[i].Y - p[0].Y);
            if (d > wd) { wd = d; f = i; }
        }
        var o1 = Dp(p[..(f + 1)]);
        var rest = p[f..]; rest.Add(p[0]);
        var o2 = Dp(rest);
        // Each chain ends with the start of the other, so the last point of each is dropped and
        // the closed loop keeps every vertex once. Fewer than 3 left returns the input.
        var combined = o1[..^1]; combined.AddRange(o2[..^1]);
        return combined.Count < 3 ? p : combined;
    }

    /// <summary>
    /// An odd number of quarter turns swaps width and height.
    /// </summary>
    private static (double, double) DisplayExtents(PageInfo info)
        => info.Rotation % 2 == 0 ? (info.Width, info.Height) : (info.Height, info.Width);

    /// <summary>
    /// Compares the shown page with a page of an earlier revision.
    /// </summary>
    /// <param name="engine">Renderer both sides are shown on. The other page may be of a different document.</param>
    /// <param name="pv">The current page in the state it is displayed in.</param>
    /// <param name="otherDoc">Document the older revision comes from.</param>
    /// <param name="otherPage">Page (zero-based) of that document to compare against.</param>
    /// <param name="opts">Tolerance, given alignment, ignored areas and whether moves are looked for.</param>
    public static async Task<CompareResult?> ComparePages(ICompareEngine engine, ShownPage pv, int otherDoc, int otherPage, RevisionCompareOptions? opts = null)
    {
        opts ??= new();
        var tol = Math.Max(0, opts.Tolerance ?? DefaultTolerance);
        // About 2 px per pt, less for large sheets so the longer side stays near 2600 px: 612×792
        // renders at 2, a 2448 pt side at about 1.06.
        double scale = Math.Min(2, 2600 / Math.Max(pv.Info.Width, pv.Info.Height));
        var pi = await engine.PageInfos([(otherDoc, otherPage, 0), (pv.Src, pv.SrcIndex, 0)]);
        var (infoA, info) = (pi[0], pi[1]);
        Mat? pre = TurnOnto(infoA, info);
        Mat dispA = pre == null ? infoA.Matrix : Mul(infoA.Matrix, Invert(pre.Value));
        // Once turned, the old sheet takes the new page's orientation.
        var sizeA = pre == null ? DisplayExtents(infoA) : info.Rotation % 2 != 0 ? (infoA.Height, infoA.Width) : (infoA.Width, infoA.Height);
        var sizeB = DisplayExtents(pv.Info);
        // First guess: the other page where it would be unmoved, scaled when both sheet sides differ by one factor.
        double sx = sizeB.Item1 / sizeA.Item1, sy = sizeB.Item2 / sizeA.Item2;
        // For example, 1684×2384 onto 842×1191 gives 0.5 and 0.4996, so about 0.4998. Ratios of
        // 0.9 and 1.1 differ by more than 1% and give 1.
        var guess = new Similarity(Math.Abs(sx / sy - 1) < 0.01 && Math.Abs(sx - 1) > 0.002 ? (sx + sy) / 2 : 1, 0, 0);
        // The tolerance in pixels is at least 1 when a tolerance is set: the default 0.5 pt at
        // scale 2 is 1 px. Zero means exact comparison.
        int r = tol > 0 ? (int)Math.Max(1, JsRound(tol * scale)) : 0;
        string key = opts.Key ?? "cmp"; var prio = opts.Priority ?? 1;
        var thisImg = await engine.Render(key + ":this", new(pv.Src, pv.SrcIndex, scale, pv.Rotate, null, true, 0), prio);
        if (thisImg is null) return null;
        int W = thisImg.Width, H = thisImg.Height;
        var levelsThisInit = InkOf(thisImg);
        var levelsThisStrong = Strong(levelsThisInit); var levelsThisAny = Presence(levelsThisInit, W, H);
        // This page's pixels -> its USER space.
        var toUserB = Mul(pv.Inv, ScaleMat(1 / scale));

        // The other page's last render, as ink levels.
        double drawnAt = 0; byte[] levelsA0 = []; int aw = 0, ah = 0;

        // Returns the other revision resampled into this page's pixel grid and aligned to it.
        async Task<byte[]?> Aligned(Similarity t)
        {
            double sA = scale * t.S;
            // The other page is re-rendered only when the needed scale changes, so tries at one
            // scale share a render.
            if (sA != drawnAt)
            {
                var other = await engine.Render(key + ":other", new(otherDoc, otherPage, sA, 0, null, true, 0), prio);
                if (other is null) return null;
                levelsA0 = InkOf(other); aw = other.Width; ah = other.Height; drawnAt = sA;
            }
            // Composed right to left, from a pixel of this page to a pixel of the other render:
            // this page's pixel to its user space, the similarity undone, the other page's display
            // space, then the render scale sA.
            return Warp(levelsA0, aw, ah, W, H, Mul(ScaleMat(sA), Mul(dispA, Mul(Invert(SimMat(t)), toUserB))));
        }

        // The other page's line work, turned onto this page's rotation when the two differ.
        LineWork? gOther = null, gThis = null;
        async Task<LineWork> Lines(double[]? within = null)
        {
            // Boxes given in the turned frame are mapped back into the other page's own user space
            // before the query, and the result is turned forward.
            var g = await engine.Geometry(otherDoc, otherPage, pre == null || within == null ? within : MovedBoxes(within, Invert(pre.Value)));
            return pre == null ? g : MovedGeometry(g, pre.Value);
        }

        async Task<List<Word>> OldText()
        {
            var words = WordsOf(await engine.Text(otherDoc, otherPage));
            if (pre is not { } m) return words;
            return words.Select((w) => {
                var v = MovedBoxes([w.Box.X0, w.Box.Y0, w.Box.X1, w.Box.Y1], m); return new Word(w.Text, new(v[0], v[1], v[2], v[3]));
            }).ToList();
        }

        var toPx = Mul(ScaleMat(scale), pv.Info.Matrix);                   // user space (pt) -> display pixels
        // Display pixel -> this page's USER space.
        Pt ToUser(Pt p) => pv.Inv.Apply(new(p.X / scale, p.Y / scale));
        // Cell corner -> display pixel, clamped to the image.
        Pt CellToPx(Pt q) => new(Math.Min(W, q.X * CELL), Math.Min(H, q.Y * CELL));
        PxBox PxOf(Word w)
        {
            var p = toPx.Apply(new Pt(w.Box.X0, w.Box.Y0)); var q = toPx.Apply(new Pt(w.Box.X1, w.Box.Y1));
            // Word boxes are grown by 2 pt on each side.
            double m = 2 * scale;
            return new(Math.Min(p.X, q.X) - m, Math.Min(p.Y, q.Y) - m, Math.Max(p.X, q.X) + m, Math.Max(p.Y, q.Y) + m);
        }

        Alignment align;
        byte[]? levelsA;
        if (opts.Align is { } given)
        {
            align = new Alignment(given.S, given.Tx, given.Ty, AlignMethod.Given, 0, given.Pre);
            levelsA = await Aligned(align);
        }
        else
        {
            levelsA = await Aligned(guess);
            // The placement test allows at least 1 px even at zero tolerance.
            double? fit = levelsA == null ? null : LinedUp(Strong(levelsA), Presence(levelsA, W, H), levelsThisStrong, levelsThisAny, W, H, Math.Max(1, r));
            // If 90% of the ink lines up unmoved, the line work is never fetched.
            if (levelsA != null && fit is { } placed && placed >= 0.9)
                align = new Alignment(guess.S, guess.Tx, guess.Ty, AlignMethod.Placed, placed, guess.Pre);
            else
            {
                gOther = await Lines();
                gThis = await engine.Geometry(pv.Src, pv.SrcIndex, null);
                align = AlignByLines(gOther, gThis, sizeA, sizeB) ?? new Alignment(guess.S, guess.Tx, guess.Ty, AlignMethod.None, 0, guess.Pre);
                levelsA = await Aligned(align);
                if (levelsA != null && align.Method == AlignMethod.None)
                {
                    // This is reached only when the lines gave nothing.
                    var (dx, dy) = ShiftByInk(Strong(levelsA), levelsThisStrong, W, H);
                    if (dx != 0 || dy != 0)
                    {
                        // The pixel shift becomes a user-space shift from the difference of two
                        // mapped points, so only the linear part of toUserB applies.
                        var o0 = toUserB.Apply(new Pt(0, 0));
                        var o1 = toUserB.Apply(new Pt(dx, dy));
                        align = new Alignment(align.S, align.Tx + o1.X - o0.X, align.Ty + o1.Y - o0.Y, AlignMethod.Image, 0, null);
                        levelsA = await Aligned(align);
                    }
                }
            }
        }
        if (levelsA == null) return null;

        var (image, cells) = Classify(levelsA, levelsThisInit, W, H, r, IgnoreMask(W, H, toPx, opts.Ignore ?? Array.Empty<(Pt, Pt)>()));

        // Removed and added pixels per cell.
        int gw = (W + CELL - 1) / CELL, gh = (H + CELL - 1) / CELL;
        // gw and gh round up, so a partial last row or column still gets a cell: 1585 px gives 265
        // cells.
        var rem = new int[gw * gh]; var add = new int[gw * gh];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int v = cells[y * W + x];
                if (v == 0) continue;
                (v == 1 ? rem : add)[y / CELL * gw + x / CELL]++;
            }

        // A cell with at least two changed pixels joins every cell within about 10 pt.
        int reach = (int)Math.Max(1, Math.Ceiling(10 * scale / CELL));
        var changed = new bool[gw * gh];
        for (int cy = 0; cy < gh; cy++)
            for (int cx = 0; cx < gw; cx++)
            {
                // At scale 2, 10 pt is 20 px, or 3.33 cells, rounded up to 4. A cell with one
                // changed pixel does not spread but may be joined by others, and the marked area
                // reaches past the changes themselves.
                if (rem[cy * gw + cx] + add[cy * gw + cx] < 2) continue;
                for (int ny = Math.Max(0, cy - reach); ny <= Math.Min(gh - 1, cy + reach); ny++)
                    for (int nx = Math.Max(0, cx - reach); nx <= Math.Min(gw - 1, cx + reach); nx++)
                        changed[ny * gw + nx] = true;
            }

        var gid = new int[gw * gh];
        Array.Fill(gid, -1);
        var groups = new List<Group>();
        for (int start = 0; start < changed.Length; start++)
        {
            // Four-connected flood fill. A cell gets its id when pushed, so no cell is pushed
            // twice.
            if (!changed[start] || gid[start] >= 0) continue;
            var grp = new Group { X0 = gw, Y0 = gh, X1 = 0, Y1 = 0 };
            // The id is the index in groups before filtering; ranked keeps it because TraceOutline
            // needs it.
            int gi = groups.Count;
            var stack = new Stack<int>();
            stack.Push(start);
            gid[start] = gi;
            while (stack.Count > 0)
            {
                int c = stack.Pop();
                int cx = c % gw, cy = (c - cx) / gw;
                grp.Cells.Add(c);
                grp.X0 = Math.Min(grp.X0, cx);
                grp.X1 = Math.Max(grp.X1, cx);
                grp.Y0 = Math.Min(grp.Y0, cy);
                grp.Y1 = Math.Max(grp.Y1, cy);
                grp.Rem += rem[c];
                grp.Add += add[c];
                ReadOnlySpan<int> next = [cx > 0 ? c - 1 : -1, cx < gw - 1 ? c + 1 : -1, cy > 0 ? c - gw : -1, cy < gh - 1 ? c + gw : -1];
                foreach (int n in next)
                {
                    if (n < 0 || !changed[n] || gid[n] >= 0) continue;
                    gid[n] = gi;
                    stack.Push(n);
                }
            }
            groups.Add(grp);
        }
        // The count of ranked, before the MaxChanges cap, goes into the result.
        var ranked = groups.Select((g, id) => (G: g, Id: id)).Where(e => e.G.Rem + e.G.Add >= MIN_PIXELS).ToList();
        StableSort(ranked, (p, q) => p.G.Y0 != q.G.Y0 ? p.G.Y0 - q.G.Y0 : p.G.X0 - q.G.X0);

        (List<Word> Old, List<Word> Now) text = (new List<Word>(), new List<Word>());
        if (ranked.Count > 0)
        {
            // Text of both pages is fetched only when something changed.
            var oldWords = await OldText();
            text = ChangedWords(oldWords, WordsOf(await engine.Text(pv.Src, pv.SrcIndex)), align);
        }
        List<PxBox> oldPx = text.Old.Select(PxOf).ToList(), nowPx = text.Now.Select(PxOf).ToList();

        var changes = new List<Change>();
        foreach (var (g, id) in ranked.Take(MaxChanges))
        {
            int x0 = g.X0 * CELL, y0 = g.Y0 * CELL;
            int x1 = Math.Min(W, (g.X1 + 1) * CELL), y1 = Math.Min(H, (g.Y1 + 1) * CELL);
            bool Overlaps(PxBox q) => q.X1 >= x0 && q.X0 <= x1 && q.Y1 >= y0 && q.Y0 <= y1;
            var tb = text.Old.Where((_, i) => Overlaps(oldPx[i])).ToList();
            var ta = text.Now.Where((_, i) => Overlaps(nowPx[i])).ToList();
            var coverage = oldPx.Where(Overlaps).Concat(nowPx.Where(Overlaps)).ToList();

            // Changed pixels that no changed word covers.
            int outside = 0;
            if (coverage.Count > 0) for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++)
                        if (cells[yy * W + xx] != 0 && !coverage.Any(cr => xx >= cr.X0 && xx <= cr.X1 && yy >= cr.Y0 && yy <= cr.Y1)) outside++;

            int total = g.Add + g.Rem;
            // A change is Text when changed words overlap the group and fewer than MIN_PIXELS
            // changed pixels lie outside them. Otherwise under 10% added is a removal and under
            // 10% removed an addition: 200 removed and 15 added (15 < 21.5) is Remove.
            ChangeKind kind = coverage.Count > 0 && outside < MIN_PIXELS ? ChangeKind.Text : g.Add < 0.1 * total ? ChangeKind.Removed : g.Rem < 0.1 * total ? ChangeKind.Added : ChangeKind.Changed;
            string detail = "";
            // More than six words on either side are only counted; fewer are quoted, and identical
            // quotes before and after read as moved.
            if (ta.Count > 6 || tb.Count > 6)
            {
                detail = tb.Count is 0 ? $"Added text ({WordCount(ta)})"
                    : ta.Count is 0 ? $"Removed text ({WordCount(tb)})"
                    : $"Text changed ({WordCount(tb)} before, {WordCount(ta)} now)";
            }
            else if (tb.Count > 0 && ta.Count > 0)
            {
                string before = Quote(tb), after = Quote(ta);
                detail = before == after ? "Moved " + after : $"{before} → {after}";
            }
            else if (ta.Count > 0) detail = "Added " + Quote(ta);
            else if (tb.Count > 0) detail = "Removed " + Quote(tb);
            var px = TraceOutline(gid, gw, gh, id, g.Cells).Select(CellToPx).ToList();
            // At least one cell, or 4 pt in pixels: 8 px at scale 2.
            px = Simplify(px, Math.Max(CELL, 4 * scale));
            // An outline that nearly fills its box is drawn as the box.
            bool rect = px.Count < 3 || Math.Abs(PolyArea(px)) >= 0.85 * ((double)(x1 - x0) * (y1 - y0));
            if (rect) px = [new Pt(x0, y0), new Pt(x1, y0), new Pt(x1, y1), new Pt(x0, y1)];
            changes.Add(new Change { Kind = kind, Outline = px.Select(ToUser).ToList(), Rect = rect, Box = (ToUser(new Pt(x0, y0)), ToUser(new Pt(x1, y1))), Detail = detail, Px = px });
        }

        if (opts.Moves && changes.Any(c => c.Kind != ChangeKind.Text))
        {
            // Bounds of every change on this page, and the same bounds on the other page.
            var within = changes.SelectMany(c =>
            {
                var xs = c.Outline.Select(q => q.X).ToList(); var ys = c.Outline.Select(q => q.Y).ToList();
                return new[] { Min(xs) - 4, Min(ys) - 4, Max(xs) + 4, Max(ys) + 4 };
            }).ToArray();
            // Even indices are x and odd ones y; the bounds are taken back to the other page by
            // undoing the similarity.
            var withinOther = within.Select((v, k) => (v - (k % 2 != 0 ? align.Ty : align.Tx)) / align.S).ToArray();
            // Line work already fetched for alignment is reused, and it covers the whole page.
            gOther ??= await Lines(withinOther);
            gThis ??= await engine.Geometry(pv.Src, pv.SrcIndex, within);
            FindMoves(changes, gOther, gThis, align, pv.Info.Matrix, 1);
        }
        // The turn goes with the returned alignment so that ToThisPage can apply it.
        return new CompareResult(W, H, image, scale, pre is { } pm ? align with { Pre = pm } : align, changes, ranked.Count);
    }

    /// <summary>
    /// Renders the comparison picture of the shown page (or a region of it) against another page
    /// under a given alignment, optionally with the other page resampled behind it.
    /// </summary>
    public static async Task<ComparePictures?> ComparePictures(ICompareEngine engine, ShownPage pv, int otherDoc, int otherPage, Similarity align, ComparePictureOptions o)
    {
        double S = o.Scale;
        double sA = S * align.S;
        string key = o.Key ?? "cmpic";
        PixelRect? reg = o.Region;
        int prio = o.Priority ?? 1;
        var infoA = (await engine.PageInfos([(otherDoc, otherPage, 0)]))[0];
        var thisImg = await engine.Render(key + ":this", new RenderRequest(pv.Src, pv.SrcIndex, S, pv.Rotate, reg, true, 0), prio);
        if (thisImg is null) return null;
        int W = thisImg.Width, H = thisImg.Height;
        int ox = reg?.X ?? 0, oy = reg?.Y ?? 0;
        // This render's pixels -> the other page's pixels at scale sA.
        var full = Mul(ScaleMat(sA), Mul(infoA.Matrix, Mul(Invert(ToThisPage(align)), Mul(pv.Inv, Mul(ScaleMat(1 / S), Translate(ox, oy))))));
        var corners = new[] { full.Apply(new Pt(0, 0)), full.Apply(new Pt(W, 0)), full.Apply(new Pt(0, H)), full.Apply(new Pt(W, H)) };
        double fullW = Math.Ceiling(infoA.Width * sA), fullH = Math.Ceiling(infoA.Height * sA);
        // The old page is rendered only over the region's corners, padded by 2 px and clipped to
        // its full raster. With no overlap, levelsA stays empty and all of this page's ink reads
        // as added.
        double ax0 = Math.Max(0, Math.Floor(Min(corners.Select(c => c.X))) - 2);
        double ax1 = Math.Min(fullW, Math.Ceiling(Max(corners.Select(c => c.X))) + 2);
        double ay0 = Math.Max(0, Math.Floor(Min(corners.Select(c => c.Y))) - 2);
        double ay1 = Math.Min(fullH, Math.Ceiling(Max(corners.Select(c => c.Y))) + 2);
        var levelsA = new byte[W * H];
        byte[]? earlier = null;
        if (o.Earlier)
        {
            earlier = new byte[W * H * 4];
            Array.Fill(earlier, (byte)255);
        }
        if (ax1 > ax0 && ay1 > ay0)
        {
            var other = await engine.Render(key + ":other", new RenderRequest(otherDoc, otherPage, sA, 0, new PixelRect((int)ax0, (int)ay0, (int)(ax1 - ax0), (int)(ay1 - ay0)), true, 0), prio);
            if (other is null) return null;
            // The render starts at (ax0, ay0), so its pixels are shifted by that.
            var m = Mul(Translate(-ax0, -ay0), full);
            levelsA = Warp(InkOf(other), other.Width, other.Height, W, H, m);
            if (o.Earlier) earlier = WarpRgba(other.Rgba, other.Width, other.Height, W, H, m);
        }
        double tol = Math.Max(0, o.Tolerance ?? DefaultTolerance);
        int r = tol > 0 ? (int)Math.Max(1, JsRound(tol * S)) : 0;
        var image = Classify(levelsA, InkOf(thisImg), W, H, r,
            IgnoreMask(W, H, Mul(Translate(-ox, -oy), Mul(ScaleMat(S), pv.Info.Matrix)), o.Ignore ?? Array.Empty<(Pt, Pt)>())).Image;
        return new ComparePictures(W, H, image, earlier);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // text
    // ─────────────────────────────────────────────────────────────────────────

    // The characters JavaScript treats as white space.
    private static bool IsJsSpace(char c) => c switch
    {
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680' => true,
        >= '\u2000' and <= '\u200A' => true,
        '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF' => true,
        _ => false,
    };

    /// <summary>
    /// Unlike string.Trim, this leaves U+0085 in place.
    /// </summary>
    private static string JsTrim(string s)
    {
        int a = 0, b = s.Length;
        while (a < b && IsJsSpace(s[a])) a++;
        while (b > a && IsJsSpace(s[b - 1])) b--;
        return s.Substring(a, b - a);
    }

    /// <summary>
    /// Joins the characters of a page into words: a word ends at white space, at an empty box, or
    /// where the next character is further from it than half its own size.
    /// </summary>
    public static List<Word> WordsOf(PageText t)
    {
        var o = new List<Word>();
        StringBuilder? text = null;
        double b0 = 0, b1 = 0, b2 = 0, b3 = 0;
        void Flush()
        {
            if (text != null) o.Add(new Word(text.ToString(), new Box(b0, b1, b2, b3)));
            text = null;
        }
        for (int i = 0; i < t.Text.Length; i++)
        {
            char c = t.Text[i];
            double x0 = t.Boxes[i * 4], y0 = t.Boxes[i * 4 + 1], x1 = t.Boxes[i * 4 + 2], y1 = t.Boxes[i * 4 + 3];
            // A white space character, or one with an empty or NaN box, ends the word and belongs
            // to none.
            if (IsJsSpace(c) || !(x1 > x0) || !(y1 > y0)) { Flush(); continue; }
            if (text != null)
            {
                double size = Math.Max(x1 - x0, y1 - y0);
                // The gap is the largest separation on any side, or 0 when the boxes overlap: a 6
                // pt character 3.5 pt to the right of the word starts a new one, since 3.5 > 3.
                double gap = Math.Max(Math.Max(Math.Max(Math.Max(x0 - b2, b0 - x1), y0 - b3), b1 - y1), 0);
                if (gap > 0.5 * size) Flush();
            }
            if (text == null)
            {
                text = new StringBuilder().Append(c);
                b0 = x0; b1 = y0; b2 = x1; b3 = y1;
            }
            else
            {
                text.Append(c);
                b0 = Math.Min(b0, x0); b1 = Math.Min(b1, y0);
                b2 = Math.Max(b2, x1); b3 = Math.Max(b3, y1);
            }
        }
        Flush();
        return o;
    }

    /// <summary>
    /// Words of <paramref name="wa" /> (moved by <paramref name="t" />) that have no equal word near the
    /// same place in <paramref name="wb" />, and the words of <paramref name="wb" /> that have none in <paramref name="wa" />.
    /// </summary>
    public static (List<Word>, List<Word>) ChangedWords(IReadOnlyList<Word> wa, IReadOnlyList<Word> wb, Similarity t)
    {
        // Old words are moved by the similarity only. The unmatched ones are returned in these
        // moved coordinates.
        var moved = wa.Select(w => new Word(w.Text, new Box(t.S * w.Box.X0 + t.Tx, t.S * w.Box.Y0 + t.Ty, t.S * w.Box.X1 + t.Tx, t.S * w.Box.Y1 + t.Ty))).ToList();
        static double Cx(Word w) => (w.Box.X0 + w.Box.X1) / 2;
        static double Cy(Word w) => (w.Box.Y0 + w.Box.Y1) / 2;
        var grid = new Dictionary<(double, double), List<int>>();
        for (int i = 0; i < moved.Count; i++)
        {
            // Centres are bucketed in 20 pt squares.
            var k = (Math.Floor(Cx(moved[i]) / 20), Math.Floor(Cy(moved[i]) / 20));
            if (grid.TryGetValue(k, out var l)) l.Add(i); else grid[k] = [i];
        }
        var usedA = new bool[moved.Count];
        var added = new List<Word>();
        foreach (var w in wb)
        {
            double cx = Cx(w), cy = Cy(w);
            double size = Math.Min(w.Box.X1 - w.Box.X0, w.Box.Y1 - w.Box.Y0);
            // Centres must agree within 40% of the word's smaller side, and at least 1 pt, and the
            // text must be ordinally equal. Each old word matches once, to the first word found.
            double reach = Math.Max(1, 0.4 * size);
            int match = -1;
            for (double gx = Math.Floor((cx - reach) / 20); gx <= Math.Floor((cx + reach) / 20) && match < 0; gx++)
                for (double gy = Math.Floor((cy - reach) / 20); gy <= Math.Floor((cy + reach) / 20) && match < 0; gy++)
                {
                    if (!grid.TryGetValue((gx, gy), out var l)) continue;
                    foreach (int k in l)
                        if (!usedA[k] && moved[k].Text == w.Text && Math.Abs(Cx(moved[k]) - cx) <= reach && Math.Abs(Cy(moved[k]) - cy) <= reach) { match = k; break; }
                }
            if (match >= 0) usedA[match] = true;
            else added.Add(w);
        }
        return (moved.Where((_, i) => !usedA[i]).ToList(), added);
    }

    /// <summary>
    /// Gives 1 word, 0 words, 2 words.
    /// </summary>
    private static string WordCount(List<Word> w) => $"{w.Count} word{(w.Count > 1 ? "s" : "")}";

    /// <summary>
    /// Sorts the given list in place; a NaN row difference falls back to x order.
    /// </summary>
    private static string Quote(List<Word> ws)
    {
        // Top line first, then left to right.
        StableSort(ws, (p, q) => q.Box.Y1 - p.Box.Y1 is var dr && dr != 0 && !double.IsNaN(dr) ? dr : p.Box.X0 - q.Box.X0);
        string s = string.Join(" ", ws.Select(w => w.Text));
        // Text over 60 characters is cut to 57 plus an ellipsis.
        return "\"" + (s.Length > 60 ? s[..57] + "…" : s) + "\"";
    }

    // ─────────────────────────────────────────────────────────────────────────
    // moves
    // ─────────────────────────────────────────────────────────────────────────

    // A segment, by its midpoint, its length and its direction (0 to π).
    private readonly record struct Seg(double Mx, double My, double Len, double Ang);

    // Segments bucketed by midpoint.
    private sealed class SegGrid
    {
        private readonly double size;
        private readonly Dictionary<(double, double), List<Seg>> cells = new();

        public SegGrid(double size) => this.size = size;

        public void Add(Seg s)
        {
            var k = (Math.Floor(s.Mx / size), Math.Floor(s.My / size));
            if (cells.TryGetValue(k, out var l)) l.Add(s);
            else cells[k] = [s];
        }

        // Whether a segment of the same shape lies within tol of s moved by (dx, dy).
        public bool Has(Seg s, double dx, double dy, double tol)
        {
            double x = s.Mx + dx, y = s.My + dy;
            // Every bucket within tol of the moved midpoint is searched.
            for (double cx = Math.Floor((x - tol) / size); cx <= Math.Floor((x + tol) / size); cx++)
                for (double cy = Math.Floor((y - tol) / size); cy <= Math.Floor((y + tol) / size); cy++)
                {
                    if (!cells.TryGetValue((cx, cy), out var l)) continue;
                    foreach (var o in l)
                        if (Math.Abs(o.Mx - x) <= tol && Math.Abs(o.My - y) <= tol && SameShape(s, o)) return true;
                }
            return false;
        }
    }

    private static List<(Seg S, int Group)> SegsIn(LineWork g, Similarity t, List<Box> boxes)
    {
        var segs = new List<(Seg S, int Group)>();
        var draws = g.Segs;
        const double Bucket = 64;
        var byCell = new Dictionary<(double, double), List<int>>();
        for (int i = 0; i < boxes.Count; i++)
        {
            var o = boxes[i];
            // Each box is listed in every 64 pt bucket it touches, so one lookup at a midpoint
            // finds every box that may hold it.
            for (double cx = Math.Floor(o.X0 / Bucket); cx <= Math.Floor(o.X1 / Bucket); cx++)
                for (double cy = Math.Floor(o.Y0 / Bucket); cy <= Math.Floor(o.Y1 / Bucket); cy++)
                {
                    if (byCell.TryGetValue((cx, cy), out var l)) l.Add(i); else byCell[(cx, cy)] = [i];
                }
        }
        for (int i = 0; i < g.Flags.Length; i++)
        {
            double x1 = t.S * draws[i * 4] + t.Tx, y1 = t.S * draws[i * 4 + 1] + t.Ty;
            double x2 = t.S * draws[i * 4 + 2] + t.Tx, y2 = t.S * draws[i * 4 + 3] + t.Ty;
            double mx = (x1 + x2) / 2, my = (y1 + y2) / 2;
            int owner = -1;
            // A segment belongs to the first box that contains its midpoint; segments outside
            // every box are skipped.
            if (byCell.TryGetValue((Math.Floor(mx / Bucket), Math.Floor(my / Bucket)), out var cand))
                foreach (int i2 in cand)
                    if (mx >= boxes[i2].X0 && mx <= boxes[i2].X1 && my >= boxes[i2].Y0 && my <= boxes[i2].Y1) { owner = i2; break; }
            if (owner < 0) continue;
            double ang = Math.Atan2(y2 - y1, x2 - x1);
            // The direction is folded into [0, π), so a segment drawn either way round compares
            // equal.
            if (ang < 0) ang += Math.PI;
            if (ang >= Math.PI) ang -= Math.PI;
            segs.Add((new Seg(mx, my, Hypot(x2 - x1, y2 - y1), ang), owner));
        }
        return segs;
    }

    private static bool SameShape(Seg a, Seg b)
    {
        double d = Math.Abs(a.Ang - b.Ang);
        // Lengths must agree within 1% or 0.5 pt, whichever is more, and directions within 0.02
        // rad across the wrap at π, so 0.01 and π − 0.01 agree.
        return Math.Abs(a.Len - b.Len) <= Math.Max(0.5, 0.01 * a.Len) && Math.Min(d, Math.PI - d) <= 0.02;
    }

    /// <summary>
    /// Distance of a move in points and an arrow for its direction as displayed.
    /// <paramref name="toDisplay" /> is the new page's USER-to-PIXEL matrix.
    /// </summary>
    public static string MoveText(Pt d, Mat toDisplay)
    {
        double ax = toDisplay.A * d.X + toDisplay.C * d.Y;
        // The direction is taken after the display matrix without its offset and rounded to the
        // nearest 45°; the distance stays in user units. (3, 4) under the identity gives 5.0 pt at
        // 53°, octant 1, ↘.
        int octant = (int)JsRound(Math.Atan2(toDisplay.B * d.X + toDisplay.D * d.Y, ax) / (Math.PI / 4));
        // Adding 8 keeps a negative octant in range.
        return Hypot(d.X, d.Y).ToString("F1", CultureInfo.InvariantCulture) + " pt " + Arrows[(octant + 8) % 8];
    }

    /// <summary>
    /// Finds changes that are the same line work moved. Lines of the old page with no counterpart
    /// on the new page in one change are paired, by one common displacement, with lines of the new
    /// page with no counterpart on the old page in another (or the same) change. At least 70% of
    /// the unmatched length on each side must be explained by that displacement.
    /// <paramref name="toDisplay" /> is the new page's USER-to-PIXEL matrix, for the direction shown.
    /// </summary>
    public static void FindMoves(List<Change> changes, LineWork gA, LineWork gB, Similarity align, Mat toDisplay, double tol = 1)
    {
        var reach = changes.Select(c =>
        {
            var xs = c.Outline.Select(p => p.X).ToList(); var ys = c.Outline.Select(p => p.Y).ToList();
            // Change bounds are padded by 2 pt.
            return new Box(Min(xs) - 2, Min(ys) - 2, Max(xs) + 2, Max(ys) + 2);
        }).ToList();
        // Old segments are moved onto the new page by the alignment; new ones stay as they are.
        var segsA = SegsIn(gA, align, reach);
        var segsB = SegsIn(gB, new Similarity(1, 0, 0), reach);
        // With over 200000 segments on either side, no moves are looked for.
        if (segsA.Count > 200000 || segsB.Count > 200000) return;
        var gridA = new SegGrid(8); var gridB = new SegGrid(8);
        foreach (var (s, _) in segsA) gridA.Add(s);
        foreach (var (s, _) in segsB) gridB.Add(s);

        // Lines that have a same-shaped counterpart at the same place on the other page did not change.
        var missA = changes.Select(_ => new List<Seg>()).ToList(); var missB = changes.Select(_ => new List<Seg>()).ToList();
        foreach (var (s, c) in segsA) if (!gridB.Has(s, 0, 0, tol)) missA[c].Add(s);
        foreach (var (s, c) in segsB) if (!gridA.Has(s, 0, 0, tol)) missB[c].Add(s);
        double LenOf(IEnumerable<Seg> l) => l.Aggregate(0.0, (t, s) => t + s.Len);
        var cand = new List<(int A, int B, Pt D, double Q)>();
        double budget = 3e7;
        for (int a = 0; a < changes.Count; a++)
        {
            // A move shows as a removal in one change and an addition in another, or both in the same one.
            if (changes[a].Kind is ChangeKind.Text || missA[a].Count == 0) continue;
            for (int b = 0; b < changes.Count; b++)
            {
                if (changes[b].Kind is ChangeKind.Text || missB[b].Count == 0) continue;
                // A pair of changes needing more than 4e6 comparisons is skipped. Once the total
                // of 3e7 is spent, every later pair is skipped too.
                double need = (double)missA[a].Count * missB[b].Count;
                // The work is capped per pair of changes and in total.
                if (need > 4e6 || (budget -= need) < 0) continue;
                var votes = new Dictionary<(long X, long Y), double>();
                var keys = new List<(long X, long Y)>();
                foreach (var sa in missA[a]) foreach (var sb in missB[b])
                {
                    if (!SameShape(sa, sb)) continue;
                    // Displacements are binned in 0.5 pt steps and weighted by the shorter
                    // segment: a 1.3 pt offset is 2.6 bins, rounded to 3, so 1.5 pt.
                    var key = ((long)JsRound((sb.Mx - sa.Mx) / 0.5), (long)JsRound((sb.My - sa.My) / 0.5));
                    if (votes.TryGetValue(key, out double v)) votes[key] = v + Math.Min(sa.Len, sb.Len);
                    else { votes[key] = 0 + Math.Min(sa.Len, sb.Len); keys.Add(key); }
                }
                (long X, long Y)? best = null; double bestQ = 0;
                foreach (var k in keys) if (votes[k] > bestQ) { bestQ = votes[k]; best = k; }
                if (best == null) continue;
                var d = new Pt(best.Value.X * 0.5, best.Value.Y * 0.5);
                // A displacement under twice the tolerance cannot be told apart from lines that
                // did not move.
                if (Hypot(d.X, d.Y) < 2 * tol) continue;
                // How much changed in EACH place must be explained by the other, not the fraction of
                // detected lines that landed.
                var gridAd = new SegGrid(8); var gridBd = new SegGrid(8);
                foreach (var sb in missB[b]) gridAd.Add(sb);
                foreach (var sa in missA[a]) gridBd.Add(sa);
                double fwd = LenOf(missA[a].Where(s => gridAd.Has(s, d.X, d.Y, 0.75))) / LenOf(missA[a]);
                double bwd = LenOf(missB[b].Where(s => gridBd.Has(s, -d.X, -d.Y, 0.75))) / LenOf(missB[b]);
                // At least 70% of the unmatched length in both places must be explained, each
                // direction checked at 0.75 pt.
                if (!(fwd >= 0.7 && bwd >= 0.7)) continue;
                // Quality is the weaker fraction times the smaller unmatched length.
                cand.Add((a, b, d, Math.Min(fwd, bwd) * Math.Min(LenOf(missA[a]), LenOf(missB[b]))));
            }
        }
        var claimedA = new HashSet<int>(); var claimedB = new HashSet<int>();
        // Best first. Each change is used at most once as a source and once as a target.
        StableSort(cand, (p, q) => q.Q - p.Q);
        foreach (var (a, b, d, _) in cand)
        {
            if (claimedA.Contains(a) || claimedB.Contains(b)) continue;
            claimedA.Add(a); claimedB.Add(b);
            string moved = MoveText(d, toDisplay);
            if (a == b)
            {
                changes[a].Kind = ChangeKind.Moved;
                changes[a].Move = d;
                // Text already set for the change is kept.
                changes[a].Detail = changes[a].Detail.Length > 0 ? changes[a].Detail : "Moved " + moved;
                continue;
            }
            changes[a].Kind = ChangeKind.Moved; changes[a].Move = d; changes[a].Pair = b;
            changes[a].Detail = changes[a].Detail.Length > 0 ? changes[a].Detail : "Moved from here, " + moved;
            changes[b].Kind = ChangeKind.Moved; changes[b].Move = d; changes[b].Pair = a;
            changes[b].Detail = changes[b].Detail.Length > 0 ? changes[b].Detail : "Moved here, " + moved;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // connect the pages
    // ─────────────────────────────────────────────────────────────────────────

    private static readonly string[] Arrows = ["→", "↘", "↓", "↙", "←", "↖", "↑", "↗"];

    /// <summary>
    /// Needs a letter and a digit: up to six letters, an optional separator, one to five digits,
    /// then up to five separated parts. A-101 and S2.1 match; 101 and 1A do not. ECMAScript makes
    /// \d match only 0-9.
    /// </summary>
    private static readonly Regex SheetNo = new("^(?=.*\\d)(?=.*[A-Za-z])[A-Za-z]{0,6}[-_.]?\\d{1,5}(?:[-_.][A-Za-z0-9]{1,6}){0,5}$", RegexOptions.ECMAScript)
                                      , TrailingPunct = new("[,;:]+$", RegexOptions.ECMAScript), Separator = new("[-_.]", RegexOptions.ECMAScript);

    /// <summary>
    /// Reads the sheet designation out of a page's own text: the name printed on the sheet, not the
    /// filename it was given.
    /// </summary>
    /// <remarks>
    /// A resend is often renamed, so the filename cannot identify the drawing. Larger words in the
    /// right and lower part of the sheet, and words with a separator, score higher.
    /// </remarks>
    public static string? SheetNumberOf(IReadOnlyList<Word> words, PageInfo info)
    {
        string? best = null; double bestScore = 0;
        foreach (var w0 in words)
        {
            // Removes one trailing run of , ; or :, so A-101: becomes A-101.
            var t = TrailingPunct.Replace(w0.Text, "", 1);
            if (t.Length < 2 || t.Length > 32 || !SheetNo.IsMatch(t)) continue;
            var c = info.Matrix.Apply(new Pt((w0.Box.X0 + w0.Box.X1) / 2, (w0.Box.Y0 + w0.Box.Y1) / 2));
            double px = c.X / info.Width, py = c.Y / info.Height;
            // The score is the box's smaller side, ×0.4 unless in the right 40%, ×0.7 unless in
            // the lower half, ×1.2 with a separator. A 10 pt high A-101 scores 12 in the lower
            // right and 3.36 in the upper left.
            double score = Math.Min(w0.Box.X1 - w0.Box.X0, w0.Box.Y1 - w0.Box.Y0) * (px > 0.6 ? 1 : 0.4) * (py > 0.5 ? 1 : 0.7) * (Separator.IsMatch(t) ? 1.2 : 1);
            // Ties keep the first; null when no word qualifies.
            if (score > bestScore) { bestScore = score; best = t; }
        }
        return best;
    }

    /// <summary>
    /// Pairs every sheet of <paramref name="now" /> with a sheet of <paramref name="earlier" />: first by
    /// sheet number, then by label, then, with <paramref name="byOrder" />, the unnumbered sheets left
    /// over in their order.
    /// </summary>
    public static int?[] PairSheets(IReadOnlyList<SheetKey> now, IReadOnlyList<SheetKey> earlier, bool byOrder = true)
    {
        var o = new int?[now.Count];
        var used = new HashSet<int>();
        void By(Func<SheetKey, string> key)
        {
            // Keys compare ordinally after NormKey, and an empty key never pairs.
            var i = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int j = 0; j < earlier.Count; j++)
            {
                var k = key(earlier[j]);
                if (k.Length == 0) continue;
                if (i.TryGetValue(k, out var l)) l.Add(j); else i[k] = [j];
            }
            for (int j = 0; j < now.Count; j++)
            {
                var k = key(now[j]);
                // Takes the first earlier sheet with the key not yet taken. Sheets paired by
                // number are left out of the label pass.
                if (o[j] == null && k.Length > 0 && i.TryGetValue(k, out var l))
                    foreach (int c in l) if (!used.Contains(c)) { o[j] = c; used.Add(c); break; }
            }
        }
        By(k => NormKey(k.Number));
        By(k => NormKey(k.Label));
        // Unnumbered sheets left over are paired in order.
        if (!byOrder) return o;
        // Only sheets with no number on both sides; a numbered sheet that found no partner stays
        // unpaired.
        var spare = new Queue<int>(Enumerable.Range(0, earlier.Count).Where(i => !used.Contains(i) && string.IsNullOrEmpty(earlier[i].Number)));
        for (int j = 0; j < now.Count; j++)
            if (o[j] == null && string.IsNullOrEmpty(now[j].Number) && spare.Count > 0) { o[j] = spare.Dequeue(); used.Add((int)o[j]!); }
        return o;
    }

    /// <summary>
    /// Null or empty gives "", meaning no key. Otherwise JavaScript white space is trimmed and the
    /// text is upper-cased.
    /// </summary>
    private static string NormKey(string? s) => string.IsNullOrEmpty(s) ? "" : JsTrim(s).ToUpperInvariant();
}
