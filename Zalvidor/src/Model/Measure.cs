using System.Globalization;
using System.Text.RegularExpressions;

namespace Zalvidor.Model;

public static partial class Measure
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly PageScale DefaultScale = RatioScale(100);

    /// <summary>
    /// Per is how many of Unit one typed unit makes. cm and km fold into metres, so "25 cm" parses
    /// as 0.25 m.
    /// </summary>
    static readonly Dictionary<string, (double Per, LengthUnit Unit)> LenUnits = new()
    {
        ["mm"] = (1, LengthUnit.Mm), ["cm"] = (0.01, LengthUnit.M), ["m"] = (1, LengthUnit.M), ["km"] = (1000, LengthUnit.M),
        ["in"] = (1, LengthUnit.In), ["inch"] = (1, LengthUnit.In), ["inches"] = (1, LengthUnit.In),
        ["ft"] = (1, LengthUnit.Ft), ["foot"] = (1, LengthUnit.Ft), ["feet"] = (1, LengthUnit.Ft)
    };

    /// <summary>
    /// A PDF point is 1/72 inch, about 0.3528 mm.
    /// </summary>
    const double MmPerPt = 25.4 / 72;

    public static double MPer(LengthUnit u) => u switch
    {
        LengthUnit.Mm => 0.001, LengthUnit.Cm => 0.01, LengthUnit.M => 1, LengthUnit.In => 0.0254, _ => 0.3048
    };
    static double MPer(AreaUnit u) => u switch
    {
        AreaUnit.Mm => 0.001, AreaUnit.Cm => 0.01, AreaUnit.M => 1, AreaUnit.In => 0.0254, _ => 0.3048
    };

    public static string UnitName(LengthUnit u) => u switch
    {
        LengthUnit.Mm => "mm", LengthUnit.Cm => "cm", LengthUnit.M => "m", LengthUnit.In => "in", LengthUnit.Ft => "ft", _ => "ftin"
    };
    public static string UnitName(AreaUnit u) => u switch
    {
        AreaUnit.Mm => "mm", AreaUnit.Cm => "cm", AreaUnit.M => "m", AreaUnit.In => "in", _ => "ft"
    };

    const string NumP = @"([0-9.,]+)";   // capture a raw number; parse with Num/Inches
    const string InchP = "(?:" + NumP + @"(?:\s+([0-9]+)\/([0-9]+))?|([0-9]+)\/([0-9]+))"; // groups +1..+4

    /// <summary>
    /// Example: 1:100 in metres gives 0.3528 × 100 / 1000 = 0.03528 m per point.
    /// </summary>
    public static PageScale RatioScale(double ratio, LengthUnit unit = LengthUnit.M, PageScale? keep = null, double userUnit = 1) => new()
    {
        // `userUnit` is the page's /UserUnit: each point spans userUnit× as much paper, so
        // the same ratio covers userUnit× as many units per point.
        UnitsPerPoint = MmPerPt * userUnit * ratio * (1.0 / 1000) / MPer(unit),
        Unit = unit, Label = "1:" + Js(ratio), Precision = keep?.Precision, AreaUnit = keep?.AreaUnit
    };

    // The same ratio drawn at `k` times the page's size: one model point covers 1/k of a
    // point of paper.
    public static PageScale DrawnAt(PageScale s, double k, double userUnit = 1)
    {
        PageScale drawn = s.Clone();
        // Example: 1:100 drawn at k = 0.5 doubles UnitsPerPoint and is relabelled "1:200". A label
        // not starting with "1:" keeps the cloned text.
        drawn.UnitsPerPoint = s.UnitsPerPoint / k;
        // A custom "1:N" label is the nominal covered ratio as printed; keep it truthful.
        if (s.Label.StartsWith("1:", StringComparison.Ordinal))
        {
            // Round the label to a tidy figure when the recovered value is near an integer:
            // /k round-trips inexactly in doubles, and "1:200" beats "1:200.00000000000003".
            drawn.Label = "1:" + Js(double.Parse((drawn.UnitsPerPoint * MPer(s.Unit) / (MmPerPt * userUnit * (1.0 / 1000))).ToString("F2", Inv), Inv));
        }
        return drawn;
    }

    // The same physical scale expressed in another unit, with its own decimals and area unit.
    public static PageScale WithUnits(PageScale s, LengthUnit unit, int? precision, AreaUnit? areaUnit) => new()
    {
        UnitsPerPoint = s.UnitsPerPoint * MPer(s.Unit) / MPer(unit),
        Unit = unit, Label = s.Label, Precision = precision,
        AreaUnit = areaUnit == DefaultAreaUnit(unit) ? null : areaUnit
    };

    static AreaUnit DefaultAreaUnit(LengthUnit u) => u switch
    {
        LengthUnit.Mm => AreaUnit.Mm, LengthUnit.Cm => AreaUnit.Cm, LengthUnit.M => AreaUnit.M,
        LengthUnit.In => AreaUnit.In, _ => AreaUnit.Ft   // Ft and FtIn
    };
    public static AreaUnit AreaUnitOf(PageScale s) => s.AreaUnit ?? DefaultAreaUnit(s.Unit);

    // The viewport a point lies inside (last added wins — overlaps are the user's call).
    public static Markup? ViewportAt(IReadOnlyList<Markup> markups, int page, Pt? p)
    {
        if (p is not { } q) return null;
        // Walks backwards so the last-added viewport wins. Corners may come in either order, edges
        // count as inside, and viewports without a scale are skipped.
        for (int i = markups.Count - 1; i >= 0; i--)
        {
            Markup m = markups[i];
            if (m.Type is not MarkupType.Viewport || m.Page != page || m.Scale is null) continue;
            Pt a = m.Points[0], b = m.Points[1];
            if (q.X >= Math.Min(a.X, b.X) && q.X <= Math.Max(a.X, b.X) &&
                q.Y >= Math.Min(a.Y, b.Y) && q.Y <= Math.Max(a.Y, b.Y)) return m;
        }
        return null;
    }

    // The scale a markup's measurement is rated in: its own, else its viewport's, else the
    // page default.
    public static PageScale ScaleOf(Markup m, PageScale pageScale, IReadOnlyList<Markup> markups) =>
        m.Scale ?? ViewportAt(markups, m.Page, m.Points.Count > 0 ? m.Points[0] : null)?.Scale ?? pageScale;

    // A new page's starting scale under a custom UserUnit: the default's units per point
    // scaled by the UserUnit.
    public static PageScale DefaultScaleFor(double userUnit, PageScale? def = null)
    {
        def ??= DefaultScale;
        // With userUnit exactly 1, the same instance is returned, not a clone.
        if (userUnit == 1) return def;
        PageScale d = def.Clone();
        d.UnitsPerPoint = def.UnitsPerPoint * userUnit;
        return d;
    }

    // A "1:N" ratio scale taken without a UserUnit, rescaled for a page with one; any other
    // scale is returned as it is.
    public static PageScale ForUserUnit(PageScale s, double userUnit)
    {
        if (Math.Abs(userUnit - 1) < 1e-6 ||
            !s.Label.StartsWith("1:", StringComparison.Ordinal) ||
            !double.TryParse(s.Label.AsSpan(2), System.Globalization.NumberStyles.Float, Inv, out double n) || n <= 0)
            return s;
        // Only a scale that still matches its label's ratio is rescaled.
        double expected = MmPerPt * n * (1.0 / 1000) / MPer(s.Unit);
        // The 0.1% match makes the rescale one-shot. Once multiplied by userUnit, the scale no
        // longer matches its label, so a second call returns it unchanged.
        if (Math.Abs(s.UnitsPerPoint / expected - 1) > 1e-3) return s;
        PageScale u = s.Clone();
        u.UnitsPerPoint = s.UnitsPerPoint * userUnit;
        return u;
    }

    public static double PolylineLength(IReadOnlyList<Pt> pts)
    {
        double t = 0;
        for (int i = 1; i < pts.Count; i++) t += (pts[i] - pts[i - 1]).Length;
        return t;
    }

    public static double PolygonArea(IReadOnlyList<Pt> pts)
    {
        double s = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            Pt a = pts[i], b = pts[(i + 1) % pts.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return Math.Abs(s) / 2;
    }

    // Cut-out validation: a Cut-out must be inside the Area and touch no other, and the
    // Area loses its area by each Cut-out's. The tolerance scales with the outline's size.
    static double TolOf(IReadOnlyList<Pt> pts)
    {
        Box b = Markups.Bbox(pts);
        // Example: a 1000 × 1000 pt outline gives tol ≈ 1.4e-4 pt. The 1e-7 floor keeps a
        // degenerate outline from getting zero tolerance.
        return Math.Max(Math.Sqrt(b.Width * b.Width + b.Height * b.Height) * 1e-7, 1e-7);
    }

    // -1 outside / 0 on the boundary (within tol) / +1 inside; even-odd.
    static int SideOf(IReadOnlyList<Pt> poly, Pt p, double tol)
    {
        bool side = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Pt a = poly[j], b = poly[i];
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            // The boundary test runs before parity, so a point within tol of any edge returns 0
            // whatever the crossing count.
            if (Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2)) <= tol) return 0;
            // The straddle test ensures a.Y != b.Y, so dy is never zero here.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * dx / dy) side = !side;
        }
        return side ? 1 : -1;
    }

    // Strict proper-crossing test between segments AB and CD (collinear/touching
    // runs and endpoint grazes do not count – they're the boundary case).
    static bool Crosses(Pt a, Pt b, Pt c, Pt d, double tol)
    {
        int O(Pt p, Pt q, Pt r)
        {
            double v = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double len = (q - p).Length;
            // v / len is r's distance from line pq. Points within tol of the line count as
            // collinear, so grazing or shared runs are not crossings.
            return Math.Abs(v) > tol * len ? Math.Sign(v) : 0; // near-zero = collinear
        }
        int d1 = O(a, b, c), d2 = O(a, b, d), d3 = O(c, d, a), d4 = O(c, d, b);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    static bool EdgesCross(IReadOnlyList<Pt> a, IReadOnlyList<Pt> b, double tol)
    {
        for (int i = 0; i < a.Count; i++) for (int j = 0; j < b.Count; j++)
            if (Crosses(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count], tol)) return true;
        return false;
    }

    // The polygon's vertices plus its edge midpoints nudged just inside.
    static List<Pt> Probes(IReadOnlyList<Pt> poly, double tol)
    {
        double area = 0;
        for (int i = 0; i < poly.Count; i++) { Pt a = poly[i], b = poly[(i + 1) % poly.Count]; area += a.X * b.Y - b.X * a.Y; }
        // The signed shoelace sum gives the winding. With dir, the nudge goes along the left
        // normal for a positive sum and the right one otherwise, so it always points inward.
        double dir = Math.Sign(area) != 0 ? Math.Sign(area) : 1;
        double off = tol * 10;
        IEnumerable<Pt> mids = poly.Select((p, i) =>
        {
            Pt q = poly[(i + 1) % poly.Count];
            double len = (q - p).Length; if (len == 0) len = 1;
            return new Pt((p.X + q.X) / 2 - dir * off * (q.Y - p.Y) / len, (p.Y + q.Y) / 2 + dir * off * (q.X - p.X) / len);
        });
        var r = new List<Pt>(); r.AddRange(poly); r.AddRange(mids); return r;
    }

    // Is the ring one simple closed curve (edges cross only at shared
    // vertices)? Rejects the hourglass the parity fill would call an area.
    static bool IsSimple(IReadOnlyList<Pt> poly, double tol)
    {
        // Drops any vertex within tol of its successor, which also removes a repeated closing
        // point. If fewer than three remain, the ring passes as simple and the area check rejects
        // it.
        var pts = poly.Where((p, i) => (p - poly[(i + 1) % poly.Count]).Length > tol).ToList();
        int n = pts.Count;
        if (n < 3) return true;
        Pt I(int i) => pts[((i % n) + n) % n];
        for (int i = 0; i < n; i++)
        {
            Pt a = I(i), b = I(i + 1), c = I(i + 2);
            double cr = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            double dot = (b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y);
            // Two consecutive edges that are collinear and turn back form a zero-width spike.
            if (Math.Abs(cr) <= 1e-9 * (b - a).Length * (c - b).Length && dot < 0) return false; // spike
            for (int j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue; // the closing edge vs the first: adjacent
                // j starts at i + 2 to skip the edge sharing vertex i+1. Testing distance rather
                // than crossing also rejects a vertex resting on a non-adjacent edge.
                if (SegDist(I(i), I(i + 1), I(j), I(j + 1)) <= tol) return false; // endpoint touch too
            }
        }
        return true;
    }

    static double SegDist(Pt a, Pt b, Pt c, Pt d)
    {
        if (Crosses(a, b, c, d, 0)) return 0;
        double ToSeg(Pt p, Pt s, Pt e)
        {
            double dx = e.X - s.X, dy = e.Y - s.Y, l2 = dx * dx + dy * dy;
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - s.X) * dx + (p.Y - s.Y) * dy) / l2));
            return Math.Sqrt(Math.Pow(p.X - s.X - t * dx, 2) + Math.Pow(p.Y - s.Y - t * dy, 2));
        }
        // For segments that don't cross, the nearest pair always involves an endpoint, so four
        // endpoint distances suffice.
        return Math.Min(Math.Min(ToSeg(a, c, d), ToSeg(b, c, d)), Math.Min(ToSeg(c, a, b), ToSeg(d, a, b)));
    }

    public static string? CutoutProblem(IReadOnlyList<Pt> outline, IEnumerable<IReadOnlyList<Pt>> others, IReadOnlyList<Pt> cut)
    {
        double tol = TolOf(outline);
        // Simplicity is checked before area because an hourglass with equal lobes has a shoelace
        // sum near zero. It would otherwise be reported as having no area.
        if (cut.Count >= 3 && !IsSimple(cut, tol)) return "its edges cross";
        if (cut.Count < 3 || PolygonArea(cut) <= tol * tol) return "it has no area";
        // Vertices may lie on the outline (SideOf 0), so a cut-out sharing an edge with the Area
        // passes. The nudged midpoints catch one that runs outside between vertices on the
        // boundary.
        if (EdgesCross(cut, outline, tol) || Probes(cut, tol).Any(p => SideOf(outline, p, tol) < 0)) return "it is not inside the area";
        foreach (var o in others)
            if (EdgesCross(cut, o, tol) || Probes(cut, tol).Any(p => SideOf(o, p, tol) > 0) ||
                Probes(o, tol).Any(p => SideOf(cut, p, tol) > 0)) return "it overlaps another cut-out";
        return null;
    }

    // Invariant after each add: every Cut-out is valid in context (inside the
    // Area, touching no other).
    public static bool CutoutsValid(Markup m) => (m.Cutouts ?? []).Select((c, i) =>
        CutoutProblem(m.Points, m.Cutouts.Take(i), c) is null).All(x => x);

    public static Pt Centroid(IReadOnlyList<Pt> pts)
    {
        double x = 0, y = 0;
        foreach (Pt p in pts) { x += p.X; y += p.Y; }
        // An empty list gives NaN coordinates.
        return new Pt(x / pts.Count, y / pts.Count);
    }

    /// <summary>Every unit but feet-and-inches is shown as one decimal number.</summary>
    public static bool IsLinear(LengthUnit u) => u != LengthUnit.FtIn;

    public static int Decimals(LengthUnit u) => u switch
    {
        LengthUnit.Mm => 0, LengthUnit.Cm => 1, LengthUnit.M => 2, LengthUnit.In => 1, LengthUnit.Ft => 2, _ => 3
    };

    public static string FeetInches(double ft, int p)
    {
        // p is a power-of-two exponent, not a decimal count: p = 3 rounds to eighths of an inch.
        // Example: 1.0104 ft × 12 × 8 = 96.998, which rounds to 97 eighths and prints as 1'-0
        // 1/8".
        long g = 1L << p;   // denominator
        long sixteenths = (long)Math.Floor(Math.Abs(ft) * 12 * g + 0.5), ft2 = sixteenths / (12 * g);
        long rem = sixteenths - ft2 * 12 * g, inches = rem / g, num = rem - inches * g, den = g;
        // Reduces the fraction, so 4/8 prints as 1/2. A whole inch leaves num at 0, and no
        // fraction is printed.
        while (num != 0 && num % 2 == 0) { num /= 2; den /= 2; }
        return $"{(ft < 0 ? "-" : "")}{ft2}'-{inches}{(num != 0 ? $" {num}/{den}" : "")}\"";
    }

    public static string FmtLength(double lenPt, PageScale s)
    {
        double v = lenPt * s.UnitsPerPoint;
        return s.Unit == LengthUnit.FtIn ? FeetInches(v, s.Precision ?? Decimals(LengthUnit.FtIn))
                                         : v.ToString("F" + (s.Precision ?? Decimals(s.Unit)), Inv) + " " + UnitName(s.Unit);
    }

    /// <summary>
    /// The length precision carries to area only when no area unit is set and the unit isn't FtIn.
    /// Otherwise area gets two decimals, or none for mm².
    /// </summary>
    public static int AreaDecimals(PageScale s) =>
        s.Precision is { } p && s.AreaUnit is null && s.Unit != LengthUnit.FtIn ? p : AreaUnitOf(s) != AreaUnit.Mm ? 2 : 0;

    /// <summary>
    /// MPer(AreaUnit) is the unit square's side in metres, so the linear factor is squared: 0.03528
    /// m/pt gives 0.001245 m² per pt².
    /// </summary>
    public static double AreaValue(double areaPt2, PageScale s) { double c = s.UnitsPerPoint * MPer(s.Unit) / MPer(AreaUnitOf(s)); return areaPt2 * c * c; }
    public static string FmtArea(double areaPt2, PageScale s) => AreaValue(areaPt2, s).ToString("F" + AreaDecimals(s), Inv) + " " + UnitName(AreaUnitOf(s)) + "²";

    public static double NetArea(Markup m)
    {
        double a = PolygonArea(m.Points);
        foreach (var c in m.Cutouts ?? []) a -= PolygonArea(c);
        return Math.Max(0, a);   // floating tangency could nudge the subtraction just negative
    }

    // Into the *display* area unit cubed, so it agrees with the area figure's unit.
    public static double? VolumeValue(Markup m, PageScale s) =>
        m.Depth is { } d && d != 0 ? AreaValue(NetArea(m), s) * d / MPer(AreaUnitOf(s)) : null;
    public static string FmtVolume(Markup m, PageScale s) =>
        VolumeValue(m, s) is { } v ? v.ToString("F" + Math.Max(AreaDecimals(s), 2), Inv) + " " + UnitName(AreaUnitOf(s)) + "³" : "";

    public static double AngleAt(Pt a, Pt vertex, Pt b)
    {
        double x = Math.Atan2(a.Y - vertex.Y, a.X - vertex.X), y = Math.Atan2(b.Y - vertex.Y, b.X - vertex.X);
        double d = Math.Abs(x - y) * (180 / Math.PI);
        // Folds the difference into 0–180: rays at 170° and −170° differ by 340, reported as 20.
        return d > 180 ? 360 - d : d;
    }

    public static string MeasurementOf(Markup m, PageScale s)
    {
        // A markup's own scale wins over the one passed in.
        PageScale sc = m.Scale ?? s;
        return m.Type switch
        {
            MarkupType.Length or MarkupType.Perimeter => FmtLength(PolylineLength(m.Points), sc),
            MarkupType.Area => string.Join(" · ", new[] { FmtArea(NetArea(m), sc), FmtVolume(m, sc) }.Where(x => x.Length > 0)),
            MarkupType.Radius => "R " + FmtLength(PolylineLength(m.Points.Take(2).ToList()), sc),
            MarkupType.Angle when m.Points.Count >= 3 => AngleAt(m.Points[0], m.Points[1], m.Points[2]).ToString("F1", Inv) + "°",
            MarkupType.Count => m.Points.Count.ToString(Inv),
            _ => ""
        };
    }

    /// <summary>
    /// Accepts "1234.5", "1,234.5", "1,234,567" and decimal commas like "1,5". A single comma group
    /// of exactly three digits ("1,234") could mean either, so it matches nothing and gives NaN,
    /// and that line is skipped.
    /// </summary>
    static double Num(string s) => PlainNum().IsMatch(s) ? double.Parse(s, Inv)
        : Thousands1().IsMatch(s) || Thousands2().IsMatch(s) ? double.Parse(s.Replace(",", ""), Inv)
        : DecimalComma().IsMatch(s) ? double.Parse(s.Replace(',', '.'), Inv) : double.NaN;   // decimal comma

    [GeneratedRegex(@"^[0-9]+(?:\.[0-9]+)?$")] private static partial Regex PlainNum();
    [GeneratedRegex(@"^[0-9]{1,3}(?:,[0-9]{3})+\.[0-9]+$")] private static partial Regex Thousands1();
    [GeneratedRegex(@"^[0-9]{1,3}(?:,[0-9]{3}){2,}$")] private static partial Regex Thousands2();
    [GeneratedRegex(@"^[0-9]+,(?:[0-9]{1,2}|[0-9]{4,})$")] private static partial Regex DecimalComma();
    [GeneratedRegex($"^{NumP}" + @"\s*'(?:\s*-?\s*" + InchP + @"\s*"")?$")] private static partial Regex FeetInch();
    [GeneratedRegex(@"^" + InchP + @"\s*""$")] private static partial Regex InchOnly();
    [GeneratedRegex("^" + NumP + @"\s*(mm|cm|km|m|inches|inch|in|feet|foot|ft)$", RegexOptions.IgnoreCase)] private static partial Regex LenUnit();
    [GeneratedRegex("^" + NumP + @"\s*(?:sq\.?\s*(mm|cm|m|in|ft)|(mm|cm|m|in|ft)\s*(?:²|\^?2)|(sf))$", RegexOptions.IgnoreCase)] private static partial Regex AreaUnitRx();

    static double Inches(GroupCollection g, int first)   // groups from InchP starting at `first`
    {
        var (w, n, d, n2, d2) = (g[first], g[first + 1], g[first + 2], g[first + 3], g[first + 4]);
        return w.Success ? Num(w.Value) + (n.Success ? double.Parse(n.Value, Inv) / double.Parse(d.Value, Inv) : 0)
             : n2.Success ? double.Parse(n2.Value, Inv) / double.Parse(d2.Value, Inv) : 0;
    }

    // Parses a typed measurement (feet-inches, inches, or a number with a unit; with `area`,
    // a square unit) as (value, unit, line). Each line is tried in turn, so a measurement
    // that follows other text is found too.
    public static (double Value, LengthUnit Unit, string Raw)? ParseMeasurement(string text, bool area)
    {
        foreach (string line in Regex.Split(text, "\r?\n"))
        {
            string t = line.Trim();
            double v = double.NaN;
            LengthUnit u = LengthUnit.M;
            if (!area)
            {
                Match r;
                // Feet plus inches over 12: 12' 6 1/2" gives 12.5417 ft. With "12'" alone no inch
                // group matches, so Inches gives 0.
                if ((r = FeetInch().Match(t)).Success) { v = Num(r.Groups[1].Value) + Inches(r.Groups, 2) / 12; u = LengthUnit.Ft; }
                else if ((r = InchOnly().Match(t)).Success) { v = Inches(r.Groups, 1); u = LengthUnit.In; }
                else if ((r = LenUnit().Match(t)).Success) { var (per, unit) = LenUnits[r.Groups[2].Value.ToLowerInvariant()]; v = Num(r.Groups[1].Value) * per; u = unit; }
            }
            else
            {
                Match r;
                // Groups 2, 3 and 4 are the "sq" form, the "²"/"^2" form and "sf", which is taken
                // as feet. Per is squared: "5000 cm²" gives 0.5 m².
                if ((r = AreaUnitRx().Match(t)).Success) { var (per, unit) = LenUnits[(r.Groups[2].Success ? r.Groups[2].Value : r.Groups[3].Success ? r.Groups[3].Value : "ft").ToLowerInvariant()]; v = Num(r.Groups[1].Value) * per * per; u = unit; }
            }
            // A zero denominator makes v infinite or NaN, and a zero value is not positive. Either
            // way the next line is tried.
            if (double.IsFinite(v) && v > 0) return (v, u, line);
        }
        return null;
    }

    // The scale that makes the markup's length (or an Area's √area) equal the given value.
    public static PageScale? ScaleFromValue(Markup m, double value, LengthUnit unit)
    {
        bool areaCal = m.Type == MarkupType.Area;
        // Area calibration compares square roots of the gross outline, ignoring cut-outs. Example:
        // 10000 pt² typed as 25 m² gives 5 / 100 = 0.05 m per point.
        double lenPt = areaCal ? Math.Sqrt(PolygonArea(m.Points)) : PolylineLength(m.Points);
        double want = areaCal ? Math.Sqrt(value) : value;
        return lenPt > 0 && want > 0 ? new PageScale { UnitsPerPoint = want / lenPt, Unit = unit, Label = "From file" } : null;
    }

    // Culture-invariant number text: whole numbers without a decimal point or exponent,
    // anything else in round-trip form.
    public static string Js(this double v) => v == Math.Floor(v) && Math.Abs(v) < 1e21 ? ((long)v).ToString(Inv) : v.ToString("R", Inv);
}
