using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>
/// Strong geometric snapping candidates. A candidate tag is a bitmask: 1 = the dragged point
/// may attach to that segment's start, 2 = its end, 4 = its midpoint.
/// </summary>
public static class Snapping
{
    /// <summary>
    /// Tag 7 is start, end and midpoint together (1|2|4).
    /// </summary>
    private const int Vertex = 7;
    /// <summary>
    /// Tag 3 is start and end with no midpoint, for single points emitted as zero-length segments.
    /// </summary>
    private const int Point = 3;

    // Snap kinds in this precedence order at equal distance.
    private static int Rank(SnapKind k) => k switch
    {
        SnapKind.End => 0,
        SnapKind.Mid => 1,
        SnapKind.On => 3,
        _ => 2,
    };

    /// Emit a markup's snap geometry as candidate segments.
    public static void MarkupSegments(Markup m, List<double> @out)
    {
        // Each emitted segment is appended as five doubles: x0, y0, x1, y1, tag.
        Kinds.Of(m.Type).Snap(m, new Sink(@out));
    }

    /// <summary>
    /// Find the best snap for a point near a set of candidate segments.
    /// <paramref name="ok"/>: a candidate snap point is accepted only when this holds (e.g.
    /// ahead of the origin in the drawing direction).
    /// </summary>
    public static Snap? Find(Pt p, double tol, List<double> cand,
                             Func<Pt, bool>? ok = null)
    {
        Snap? best = null;
        double bestD = double.PositiveInfinity;
        void Offer(Pt q, SnapKind kind)
        {
            double dist = (q - p).Length;
            if (dist > tol || ok is not null && !ok(q)) return;
            // Rank decides before distance, so an end 5 units away beats a crossing 1 unit away.
            // Distance only breaks ties between kinds of the same rank, such as two ends.
            if (best is null || Rank(kind) < Rank(best.Kind)
                             || (Rank(kind) == Rank(best.Kind) && dist < bestD))
            {
                best = new Snap(q, kind);
                bestD = dist;
            }
        }
        // Holds the start index of each quintuple whose nearest point lies within tol. Only these
        // are tested against each other for crossings.
        var crossing = new List<int>();   // near segments, for intersections
        {
            // The candidate list has 5 doubles per emitted segment. Iterate as five-element
            // tuples so no scratch array is allocated per call.
            for (int ci = 0; ci < cand.Count; ci += 5)
            {
                var q0 = new Pt(cand[ci], cand[ci + 1]);
                var q1 = new Pt(cand[ci + 2], cand[ci + 3]);
                int tag = (int)cand[ci + 4];
                if ((tag & 1) != 0) Offer(q0, SnapKind.End);
                if ((tag & 2) != 0) Offer(q1, SnapKind.End);
                // A zero-length segment has already offered its only point. Skipping here also
                // keeps point candidates out of the On and crossing tests.
                if (q0 == q1) continue;
                if ((tag & 4) != 0) Offer(new Pt((q0.X + q1.X) / 2, (q0.Y + q1.Y) / 2), SnapKind.Mid);
                var on = NearestOnSegment(p, q0, q1);
                if ((on - p).Length <= tol) { Offer(on, SnapKind.On); crossing.Add(ci); }
            }
        }
        {
            // At most 60 near segments are paired, so one call makes at most 60*59/2 = 1770
            // intersection tests. Segments after the 60th never yield a crossing.
            int n = Math.Min(crossing.Count, 60);
            for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++)
            {
                int ai = crossing[i], bi = crossing[j];
                var x = Intersect(new Pt(cand[ai], cand[ai + 1]), new Pt(cand[ai + 2], cand[ai + 3]),
                                  new Pt(cand[bi], cand[bi + 1]), new Pt(cand[bi + 2], cand[bi + 3]));
                if (x is { } xp) Offer(xp, SnapKind.Int);
            }
        }
        return best;
    }

    /// <summary>
    /// Find a snap for <paramref name="p"/>, confined to the ray from
    /// <paramref name="from"/> through <paramref name="on"/>.
    /// A snap behind the origin would pivot the direction, so it is rejected.
    /// </summary>
    public static Snap? FindOnLine(Pt p, Pt from, Pt on, double tol,
                                   List<double> near, List<double> across)
    {
        Pt d = on - from;
        double len = d.Length;
        // When from equals on there is no direction to snap along, so the result is null.
        if (len < 1e-9) return null;
        Pt u = new(d.X / len, d.Y / len);
        double along(Pt q) => (q.X - from.X) * u.X + (q.Y - from.Y) * u.Y;
        // Strictly ahead by 1e-6, so the origin itself is never accepted.
        bool ok(Pt q) => along(q) > 1e-6;   // a snap behind the origin pivots it, so reject
        Pt point(double t) => new(from.X + t * u.X, from.Y + t * u.Y);

        // Own-line points (the measured edge's own vertices) snap directly.
        var onLine = Find(p, tol, near, ok);
        // An On snap from the near list is dropped and the crossing search below runs instead. Int
        // and the stronger kinds are re-projected.
        if (onLine is not null && onLine.Kind != SnapKind.On)
        {
            // Re-project onto the ray so the direction stays exactly u; the original point is
            // kept alongside when it lies off the ray.
            Pt rp = point(along(onLine.P));
            return (rp - onLine.P).Length <= 1e-6
                ? new Snap(rp, onLine.Kind)
                : new Snap(rp, onLine.Kind, onLine.P);
        }
        // Crossings of the ray with other geometry. Only crossings ahead of the origin and within
        // the crossed segment count; the one nearest to the current ray length wins.
        Snap? best = null;
        double bestDist = double.PositiveInfinity;
        for (int i = 0; i < across.Count; i += 5)
        {
            var pa = new Pt(across[i], across[i + 1]);
            double cx = across[i + 2] - pa.X, cy = across[i + 3] - pa.Y;
            // This is the cross product of u with the crossed segment. Near zero means parallel,
            // and those segments are skipped.
            double denom = u.X * cy - u.Y * cx;
            if (Math.Abs(denom) < 1e-9) continue;
            // Because u is unit length, t is the distance from the origin along the ray. s is the
            // position on the crossed segment, from 0 to 1.
            double t = ((pa.X - from.X) * cy - (pa.Y - from.Y) * cx) / denom;
            double s = ((pa.X - from.X) * u.Y - (pa.Y - from.Y) * u.X) / denom;
            if (t <= 1e-6) continue;
            if (s < -1e-6 || s > 1.000001) continue;
            // Measured along the ray against the current length, not against p. With len 100 and
            // tol 5, a crossing at t = 103 is accepted with dist 3.
            double dist = Math.Abs(t - len);
            if (dist <= tol && dist < bestDist)
            { best = new(point(t), SnapKind.On); bestDist = dist; }
        }
        return best;
    }

    /// Nearest point on segment AB to P (clamped, not extended — a distance criterion).
    public static Pt NearestOnSegment(Pt p, Pt a, Pt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // t is clamped to [0, 1], so a point beyond B snaps to B. With a=(0,0), b=(10,0) and
        // p=(15,3), t is 1.5, clamped to 1, giving (10,0). A zero-length segment returns a.
        double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
        return new Pt(a.X + t * dx, a.Y + t * dy);
    }

    /// Proper crossing of AB and CD, or null. Endpoint-inclusive.
    private static Pt? Intersect(Pt a, Pt b, Pt c, Pt d)
    {
        double r1 = b.X - a.X, r2 = b.Y - a.Y, s1 = d.X - c.X, s2 = d.Y - c.Y;
        double den = r1 * s2 - r2 * s1;
        // Parallel and collinear pairs return null, so overlapping collinear segments give no
        // crossing.
        if (Math.Abs(den) < 1e-9) return null;
        double t = ((c.X - a.X) * s2 - (c.Y - a.Y) * s1) / den;
        double u = ((c.X - a.X) * r2 - (c.Y - a.Y) * r1) / den;
        if (t < -1e-6 || t > 1 + 1e-6 || u < -1e-6 || u > 1 + 1e-6) return null;
        return new Pt(a.X + t * r1, a.Y + t * r2);
    }

    /// Bin-grid index of segments, so candidate queries near the cursor don't walk the whole
    /// drawing. Segment coordinates and tags are read from the shared <see cref="LineWork"/>
    /// columns.
    public sealed class SegmentIndex
    {
        private readonly LineWork g;
        private readonly double cell;
        private readonly Dictionary<long, List<int>> cells = [];

        public SegmentIndex(LineWork g, double cell = 24)
        {
            this.g = g;
            this.cell = cell;
            var s = g.Segs;
            // Segs holds four doubles per segment, and the segment count is taken from Flags.
            for (int i = 0; i < g.Flags.Length; i++)
            {
                double ax = s[i * 4], ay = s[i * 4 + 1], bx = s[i * 4 + 2], by = s[i * 4 + 3];
                // Samples are at most half a cell apart. A segment of length 50 with cell 24 gets
                // 5 steps, i.e. 6 samples 10 units apart.
                int steps = Math.Max(1, (int)Math.Ceiling(
                    Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)) / (cell / 2)));
                long last = long.MinValue;   // dedupe consecutive steps in the same cell
                for (int j = 0; j <= steps; j++)
                {
                    double x = ax + (bx - ax) * j / steps, y = ay + (by - ay) * j / steps;
                    long k = Key(x, y);
                    if (k == last) continue;
                    last = k;
                    if (!cells.TryGetValue(k, out var ids)) cells[k] = [i];
                    else if (ids[^1] != i) ids.Add(i);
                }
            }
        }
        /// <summary>
        /// Cell indices are offset by 32768 and packed into one long. Keys stay distinct only while
        /// both indices lie within -32768..32767.
        /// </summary>
        private long Key(double x, double y) => ((long)Math.Floor(x / cell) + 32768L) * 65536L + ((long)Math.Floor(y / cell) + 32768L);

        /// Segments indexed in the cells around the query square, flattened into
        /// <paramref name="out"/> as (x0,y0,x1,y1,tag) quintuples. Each segment is pushed at most
        /// once; the caller's snap-radius cut does the exact filtering.
        public void Near(Pt p, double r, List<double> @out)
        {
            var seen = new HashSet<int>();
            long x0 = (long)Math.Floor((p.X - r) / cell), x1 = (long)Math.Floor((p.X + r) / cell);
            long y0 = (long)Math.Floor((p.Y - r) / cell), y1 = (long)Math.Floor((p.Y + r) / cell);
            // One extra ring of cells beyond the query square is scanned.
            for (long x = x0 - 1; x <= x1 + 1; x++)
                for (long y = y0 - 1; y <= y1 + 1; y++)
                {
                    // This packing must stay identical to Key.
                    if (!cells.TryGetValue((x + 32768) * 65536 + (y + 32768), out var ids)) continue;
                    foreach (var i in ids) if (seen.Add(i))
                    {
                        var s = g.Segs;
                        @out.Add(s[i * 4]); @out.Add(s[i * 4 + 1]);
                        @out.Add(s[i * 4 + 2]); @out.Add(s[i * 4 + 3]);
                        @out.Add(g.Flags[i]);
                    }
                }
        }
    }

    /// <summary>Sink that emits snap candidates with every endpoint / midpoint tagged.</summary>
    private sealed class Sink(List<double> @out) : ISnapSink
    {
        public void Seg(Pt a, Pt b)
        {
            @out.Add(a.X); @out.Add(a.Y); @out.Add(b.X); @out.Add(b.Y); @out.Add(Vertex);
        }

        public void Point(Pt p) { @out.Add(p.X); @out.Add(p.Y); @out.Add(p.X); @out.Add(p.Y); @out.Add(Snapping.Point); }

        public void Loop(IReadOnlyList<Pt> pts)
        {
            // The modulo closes the loop back to the first point. An empty list emits nothing.
            for (int i = 0; i < pts.Count; i++) Seg(pts[i], pts[(i + 1) % pts.Count]);
        }
    }
}
