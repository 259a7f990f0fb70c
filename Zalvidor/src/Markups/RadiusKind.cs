/*
 * Draws the circle in screen space from the first two points, while the same two points drive
 * handles, snapping and hit testing in page space. Every method reads Points[0] and Points[1], so
 * a radius markup needs at least two points. In PDF it becomes a circle annotation composed of an
 * outline-only ellipse plus a linked line markup for the extent.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;

namespace Zalvidor.Markups;

/// <summary>A radius mark. Draws a circle + centre cross + extent line between its two
/// points, with a measurement label; the centre and the extent snap.</summary>
public sealed class RadiusKind : Kind
{
    public override MarkupType Type => MarkupType.Radius;
    public override Gesture Gesture => Gesture.TwoPoint;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#0891b2", null, 1, 1, 9);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        MarkupStyle s = m.Style;
        Pt c = ctx.D(m.Points[0]), e = ctx.D(m.Points[1]);
        // r is measured after mapping to the screen, and a is the half length of each arm of the
        // centre cross in screen units.
        double r = (e - c).Length, a = 4;
        Paint p = Line(s, null, 1);
        body.Add(new ShapeVis(new EllipseGeo(c, r, r, 0), p));
        body.Add(new ShapeVis(new LineGeo(c, e), p));
        body.Add(new ShapeVis(new PathGeo(new[]
        {
            (Seg)new MoveSeg(new Pt(c.X - a, c.Y)), new LineSeg(new Pt(c.X + a, c.Y)),
            new MoveSeg(new Pt(c.X, c.Y - a)), new LineSeg(new Pt(c.X, c.Y + a)),
        }, false), p));
        double ang = Math.Atan2(e.Y - c.Y, e.X - c.X) * 180 / Math.PI;
        // The label sits at the extent's midpoint, turned along it, with a font size never below
        // 8, so a FontSize of 6 draws at 8.
        body.Add(new LabelVis(new Pt((c.X + e.X) / 2, (c.Y + e.Y) / 2), Model.Measure.MeasurementOf(m, ctx.Scale),
            ang, s.Stroke, Math.Max(8, s.FontSize)));
        hit.Add(new Hit(new EllipseGeo(c, r, r, 0), null, false));
        hit.Add(new Hit(new LineGeo(c, e), null, false));
    }

    public override List<PageHandle> Handles(Markup m) =>
        m.Points.Select((at, i) => new PageHandle($"p:{i}", at)).ToList();
    public override void Snap(Markup m, ISnapSink sink) { sink.Point(m.Points[0]); sink.Seg(m.Points[0], m.Points[1]); }

    public override bool Touches(Markup m, IHitKit hit)
    {
        Pt c = m.Points[0], e = m.Points[1];
        double r = (e - c).Length;
        var ring = Enumerable.Range(0, 48).Select(i => new Pt(c.X + r * Math.Cos(i / 48.0 * 2 * Math.PI),
                                                              c.Y + r * Math.Sin(i / 48.0 * 2 * Math.PI))).ToList();
        // A 48-point ring approximates the circle, and the extent line is tested too, so touching
        // either one counts.
        return hit.Poly(ring, true) || hit.Poly(m.Points, false);
    }

    /// <summary>The box that bounds the circle about the centre through the far point.</summary>
    static List<Pt> CircleBox(Pt c, Pt e)
    {
        // Example: centre (10,10) and far point (13,14) give r 5 and corners (5,5) and (15,15).
        double r = (e - c).Length;
        return new List<Pt> { new(c.X - r, c.Y - r), new(c.X + r, c.Y + r) };
    }

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Circle;
        public override bool Composes => true;

        public override void Compose(Markup m, IAnnotComposer c)
        {
            MarkupStyle outline = m.Style.Clone();
            // Fill is cleared on the cloned style, so both composed parts come out as outlines
            // whatever the markup's own fill.
            outline.Fill = null;

            // The circle, outline only, over its bounding box.
            Markup main = m.Clone();
            main.Type = MarkupType.Ellipse;
            main.Points = CircleBox(m.Points[0], m.Points[1]);
            main.Style = outline;
            c.Main(main);

            // The extent as a linked line.
            Markup extent = m.Clone();
            // The extent takes the main id with "-r" appended, an empty comment, and its own style
            // clone rather than the outline instance the main part uses.
            extent.Id = m.Id + "-r";
            extent.Type = MarkupType.Line;
            extent.Points = m.Points.Take(2).ToList();
            extent.Style = outline.Clone();
            extent.Comment = "";
            c.Linked(extent);
        }
    }
}
