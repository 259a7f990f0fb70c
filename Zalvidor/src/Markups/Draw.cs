using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>
/// Shared drawing vocabulary for the page layers and the Annots exporter.
/// </summary>
public static class Draw
{
    public static Paint Stroke(MarkupStyle s) =>
        new(Stroke: s.Stroke, Width: s.Width, Join: Join.Round, Cap: Cap.Round);

    /// <summary>
    /// Dashed lines get butt caps because round caps would push each dash half a width into the
    /// gaps.
    /// </summary>
    public static Paint Line(MarkupStyle s, string? fill = null, double fillOpacity = 1) =>
        Model.Markups.LineDash(s, s.Width) is { Length: > 0 } d
            ? new(Stroke: s.Stroke, Width: s.Width, Join: Join.Round, Cap: Cap.Butt, Dash: d, Fill: fill, FillOpacity: fillOpacity)
            : new(Stroke: s.Stroke, Width: s.Width, Join: Join.Round, Cap: Cap.Round, Fill: fill, FillOpacity: fillOpacity);

    /// <summary>
    /// Without a fill the opacity stays 1. Otherwise an unset FillOpacity also counts as 1.
    /// </summary>
    public static Paint LineAndFill(MarkupStyle s) => Line(s, s.Fill, s.Fill is null ? 1 : s.FillOpacity ?? 1);

    public static Paint FillOnly(string fill, double opacity = 1) =>
        new(Fill: fill, FillOpacity: opacity, Join: Join.Round, Cap: Cap.Round);

    /// <summary>Cloud outline: each polygon edge is split into evenly spaced
    /// points joined by arcs of about half the step, swept by the polygon's
    /// winding.</summary>
    public static PathGeo CloudPath(IReadOnlyList<Pt> poly, double r)
    {
        // Shoelace: > 0 for clockwise in y-down (math convention).
        var area = 0d;
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            area += a.X * b.Y - b.X * a.Y;
        }

        var cw = area > 0;
        // poly must hold at least one point, because poly[0] is read here.
        var segs = new List<Seg> { new MoveSeg(poly[0]) };
        for (var i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            var d = (b - a).Length;
            // One arc per 1.6·r of edge, rounded, and at least one even on a zero-length edge. A
            // 100-long edge with r = 10 gives 100 / 16 = 6.25, so 6 bumps.
            var bumps = Math.Max(1, (int)Math.Floor(d / (r * 1.6) + 0.5));
            for (var k = 1; k <= bumps; k++)
            {
                var to = new Pt(a.X + (b.X - a.X) * k / bumps, a.Y + (b.Y - a.Y) * k / bumps);
                // The radius is 5% above half the chord, so each arc is a little flatter than a
                // semicircle. For 6 bumps on 100 that is 100 / 6 / 2 · 1.05 ≈ 8.75. Sweeping by
                // the winding makes every bump bulge to the same side of the outline.
                segs.Add(new ArcSeg(d / bumps / 2 * 1.05, cw, to));
            }
        }
        segs.Add(new CloseSeg());
        return new PathGeo(segs, false);
    }

    /// <summary>A translucent fill as hex color + alpha byte.</summary>
    public static string WithAlpha(string hex, double a) =>
        hex + ((int)Math.Floor(Math.Min(1, Math.Max(0, a)) * 255 + 0.5)).ToString("x2");

    /// <summary>Arrowhead at <paramref name="to"/> as a closed triangle filled
    /// with the given color.</summary>
    public static Vis ArrowHead(Pt from, Pt to, double w, string color)
    {
        // The head is never smaller than 11. With w = 3 it is 18 long and 14.4 wide at the base.
        var size = Math.Max(11, w * 6);
        var hw = size * 0.4;
        // Atan2(0, 0) is 0, so a zero-length line gets a head pointing along +x.
        var a = Math.Atan2(to.Y - from.Y, to.X - from.X);
        var cx = to.X - size * Math.Cos(a);
        var cy = to.Y - size * Math.Sin(a);
        var nx = -Math.Sin(a) * hw;
        var ny = Math.Cos(a) * hw;
        return new ShapeVis(
            new PolyGeo(new[] { to, new Pt(cx + nx, cy + ny), new Pt(cx - nx, cy - ny) }, true),
            FillOnly(color));
    }

    /// <summary>PDF /LE line endings drawn at the tip: sizes scale with the
    /// line width times <paramref name="scale"/>; all are stroked with miter
    /// joins and the closed ones are filled. `D` maps a local point to the
    /// display frame.</summary>
    public static void LineEnding(List<Vis> body, Pt from, Pt tip, LineEnd end,
        double lw, string color, Func<Pt, Pt> D, double scale = 1)
    {
        if (end == LineEnd.None) return;
        var len = (tip - from).Length;
        // With from equal to tip the direction falls back to +x, so the local frame stays defined.
        var ux = len > 0 ? (tip.X - from.X) / len : 1;
        var uy = len > 0 ? (tip.Y - from.Y) / len : 0;
        // Local frame: tip at origin, +x along the line away from `from`.
        Pt At(double x, double y) => D(new Pt(tip.X + x * ux - y * uy, tip.Y + x * uy + y * ux));
        Paint P(bool closed) => new(Stroke: color, Width: lw, Join: Join.Miter, Cap: Cap.Butt, Fill: closed ? color : null);
        void Poly(Pt[] p, bool closed) => body.Add(new ShapeVis(new PolyGeo(p, closed), P(closed)));

        // All ending sizes are multiples of k. With lw 2 and scale 1, the square is 12 across and
        // the circle radius is 5.
        var k = lw * scale;
        switch (end)
        {
            case LineEnd.Square: Poly(new[] { At(-3 * k, -3 * k), At(3 * k, -3 * k), At(3 * k, 3 * k), At(-3 * k, 3 * k) }, true); break;
            // Only the centre goes through D; the radii are used as given.
            case LineEnd.Circle: body.Add(new ShapeVis(new EllipseGeo(D(tip), 2.5 * k, 2.5 * k, 0), P(true))); break;
            case LineEnd.Diamond: Poly(new[] { At(0, -3 * k), At(3 * k, 0), At(0, 3 * k), At(-3 * k, 0) }, true); break;
            // The wings sit at ±4.5k across and 4.5k·√3 back, so each wing is 30° off the line and
            // the head opens 60°.
            case LineEnd.OpenArrow: { var h = 4.5 * k * Math.Sqrt(3); Poly(new[] { At(-h, 4.5 * k), At(0, 0), At(-h, -4.5 * k) }, false); break; }
            case LineEnd.ClosedArrow: { var h = 4.5 * k * Math.Sqrt(3); Poly(new[] { At(0, 0), At(-h, 4.5 * k), At(-h, -4.5 * k) }, true); break; }
            // Reversed arrows put their wings past the tip, so the head points back along the
            // line.
            case LineEnd.ROpenArrow: { var h = 4.5 * k * Math.Sqrt(3); Poly(new[] { At(h, 4.5 * k), At(0, 0), At(h, -4.5 * k) }, false); break; }
            case LineEnd.RClosedArrow: { var h = 4.5 * k * Math.Sqrt(3); Poly(new[] { At(0, 0), At(h, 4.5 * k), At(h, -4.5 * k) }, true); break; }
            // Butt: perpendicular to the line at the tip.
            case LineEnd.Butt: Poly(new[] { At(0, -3 * k), At(0, 3 * k) }, false); break;
            case LineEnd.Slash:
                {
                    var b = 4.5 * k;
                    // This makes h = 4.5k·√3. The slash therefore crosses at 60° to the line and
                    // is 18k long, with 9k on each side of the tip.
                    var h = Math.Sqrt(3) / 2 * 9 * k;
                    Poly(new[] { At(-b, -h), At(b, h) }, false);
                    break;
                }
        }
    }

    /// <summary>Copy of `m` restyled as a fill-colored underlay with the given
    /// type, points and width.</summary>
    public static Markup Underlay(Markup m, MarkupType type, List<Pt> points, double width = 0)
    {
        var s = m.Style;
        var f = m.Clone();
        // The suffix keeps the underlay's Id apart from its source. Clearing the text, comment and
        // knees leaves only the shape to draw.
        f.Id += "-fill";
        f.Type = type;
        f.Points = points;
        f.Text = "";
        f.Comment = "";
        f.Knees = null;
        f.Style = new MarkupStyle
        {
            Stroke = s.Fill,
            Fill = s.Fill,
            Width = width,
            Opacity = Model.Markups.FillAlpha(m),
            FontSize = s.FontSize,
        };
        return f;
    }

    /// <summary>Axis-aligned outline of the bounding box of the given points.</summary>
    public static List<Pt> BoxOutline(IEnumerable<Pt> corners)
    {
        var q = Model.Markups.Bbox(corners);
        return [new Pt(q.X0, q.Y0), new Pt(q.X1, q.Y0), new Pt(q.X1, q.Y1), new Pt(q.X0, q.Y1)];
    }

    /// <summary>The four corner grips of a rect/oval, TL TR BR BL, turned by
    /// the markup's angle about the box centre.</summary>
    public static List<PageHandle> BoxHandles(Markup m, int off = 0)
    {
        // m.Points must hold indices off and off + 1.
        var pdfTLBR = m.Points[off];
        var pdfTRBL = m.Points[off + 1];
        var unrotated = new List<PageHandle>
        {
            new($"c:{off}:{off}", new Pt(pdfTLBR.X, pdfTLBR.Y)),
            new($"c:{off + 1}:{off}", new Pt(pdfTRBL.X, pdfTLBR.Y)),
            new($"c:{off + 1}:{off + 1}", new Pt(pdfTRBL.X, pdfTRBL.Y)),
            new($"c:{off}:{off + 1}", new Pt(pdfTLBR.X, pdfTRBL.Y)),
        };

        // A null or zero angle returns the grips without turning them.
        if (m.Angle is not { } a || a == 0)
            return unrotated;

        var center = new Pt((pdfTLBR.X + pdfTRBL.X) / 2, (pdfTLBR.Y + pdfTRBL.Y) / 2);

        return unrotated
            .Select(h => h with { At = Model.Markups.TurnPts([h.At], center, a)[0] })
            .ToList();
    }

    /// <summary>Axis-aligned rect geometry covering the box.</summary>
    public static RectGeo RectOf(Box b) => new(b.X0, b.Y0, b.X1 - b.X0, b.Y1 - b.Y0, 0);

    /// <summary>Helvetica advance widths (1/1000 em) for the glyphs a label can
    /// contain.</summary>
    private static readonly Dictionary<char, int> HelvBold = Table(
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ -.,/&:",
        722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 333, 278, 278,
        278, 722, 333);
    private static readonly Dictionary<char, int> Helv = Table(
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ -.,/&:",
        667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 333, 278, 278,
        278, 667, 278);

    /// <summary>
    /// The chars and widths pair by position, so both must have the same length. A repeated char
    /// makes ToDictionary throw.
    /// </summary>
    private static Dictionary<char, int> Table(string chars, params int[] w) =>
        chars.Select((c, i) => (c, w: w[i])).ToDictionary(x => x.c, x => x.w);

    /// <summary>Advance width of <paramref name="text"/> in ems for Helvetica (or
    /// its bold); unknown glyphs fall back to a generous upper bound so the chip
    /// errs wider rather than overhanging.</summary>
    public static double TextWidthEm(string text, bool bold)
    {
        var table = bold ? HelvBold : Helv;
        var w = 0d;
        // Glyphs outside the table use 556 for digits, 540 or 580 for lowercase and 600 for
        // anything else. Regular "AB" is 1.334 em, and empty text is 0.
        foreach (var c in text)
            w += table.TryGetValue(c, out var v) ? v
                : char.IsAsciiDigit(c) ? 556
                : c is >= 'a' and <= 'z' ? (bold ? 580 : 540)
                : 600;
        return w / 1000;
    }

    /// <summary>Centre a label on a given x at a baseline, scaled down to fit
    /// maxW so the drawing can't paint outside its own shape.</summary>
    public static TextShape CentredText(string text, double cx, double baseline, double size,
        bool bold, string color, double maxW)
    {
        var native = TextWidthEm(text, bold) * size;
        // The label only shrinks, never grows. The native > 0 check keeps the division off zero.
        // For example, native 120 with maxW 90 gives sc 0.75 and a left x of cx − 45.
        var sc = native > maxW && native > 0 ? maxW / native : 1;
        return new(new Pt(cx - native * sc / 2, baseline), size, bold, color, text, sc, false, 0);
    }
}

/// <summary>Fill/stroke paint; null colors mean "nothing".</summary>
/// <param name="Multiply">Composite the fill with multiply.</param>
/// <param name="Opacity">The shape's own opacity, applied to stroke and fill
/// together.</param>
/// <param name="ScreenWidth">Keep the stroke's on-screen pixel width at any
/// zoom.</param>
public sealed record Paint(
    string? Stroke = null, double Width = 0, double[]? Dash = null,
    Join Join = Join.Round, Cap Cap = Cap.Round, string? Fill = null, double FillOpacity = 1,
    double MiterLimit = 10, bool Multiply = false, double Opacity = 1, bool ScreenWidth = false);

public abstract record Geo;
public sealed record LineGeo(Pt A, Pt B) : Geo;
public sealed record PolyGeo(IReadOnlyList<Pt> Pts, bool Closed = false) : Geo;
