/*
 * Defines the ellipse markup, dragged out as a box, drawn as an EllipseGeo in screen space and
 * written to PDF as a circle annotation. Snapping and hit testing work in page space on the
 * bounding box of the points, turned about its centre by Angle, while drawing maps the box through
 * ctx.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

public sealed class EllipseKind : Kind
{
    public override MarkupType Type => MarkupType.Ellipse;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#e5322d", null, 1.5, 1, 10);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        EllipseGeo geo;
        if (m.Angle is { } deg && deg != 0)
        {
            // Semi-axes from the box, centre and heading mapped onto the page.
            Box box = Bbox(m.BoxCorners());
            // nose lies one page unit from the centre along the heading, so mapping both to the
            // screen gives the on-screen heading and scale: if ctx.D only doubled coordinates, e
            // would sit 2 units from c straight along y, giving roll 90 and k 2.
            Pt mid = BoxCentre(m), nose = new(mid.X + Math.Cos(deg * Math.PI / 180), mid.Y + Math.Sin(deg * Math.PI / 180));
            Pt c = ctx.D(mid), e = ctx.D(nose);
            double roll = Math.Atan2(e.Y - c.Y, e.X - c.X) * 180 / Math.PI;
            // The screen length of one page unit scales the semi-axes.
            double k = Math.Sqrt((e.X - c.X) * (e.X - c.X) + (e.Y - c.Y) * (e.Y - c.Y));
            // Both semi-axes share the one k measured along the heading; a 40 by 20 box at k 2
            // gives semi-axes 40 and 20.
            geo = new EllipseGeo(c, (box.X1 - box.X0) / 2 * k, (box.Y1 - box.Y0) / 2 * k, roll);
        }
        else
        {
            // With no turn, the screen box itself gives the centre and half sizes, and roll stays
            // 0.
            Box b = Bbox(ctx.D(m.BoxCorners()));
            geo = new EllipseGeo(new Pt(b.X0 + b.Width / 2, b.Y0 + b.Height / 2), b.Width / 2, b.Height / 2, 0);
        }

        body.Add(new ShapeVis(geo, LineAndFill(m.Style)));
        hit.Add(new Hit(geo, null, true));
    }

    public override List<PageHandle> Handles(Markup m) => BoxHandles(m, 0);

    // Snaps to the centre and to the ends of both axes.
    public override void Snap(Markup m, ISnapSink sink)
    {
        Box b = Bbox(m.Points);
        double cx = (b.X0 + b.X1) / 2, cy = (b.Y0 + b.Y1) / 2;
        foreach (Pt p in TurnPts(new[] { new Pt(cx, cy), new Pt(b.X0, cy), new Pt(b.X1, cy),
                                         new Pt(cx, b.Y0), new Pt(cx, b.Y1) }, new Pt(cx, cy), m.Angle ?? 0))
            sink.Point(p);
    }

    public override bool Touches(Markup m, IHitKit hit)
    {
        Box b = Bbox(m.Points);
        double cx = (b.X0 + b.X1) / 2, cy = (b.Y0 + b.Y1) / 2;
        double rx = b.Width / 2, ry = b.Height / 2;
        // 48 points around the ellipse stand in for it as a closed polygon; i = 12 lands a quarter
        // turn round, at (cx, cy + ry).
        IEnumerable<Pt> ring = Enumerable.Range(0, 48).Select(i => new Pt(cx + rx * Math.Cos(i / 48.0 * 2 * Math.PI),
                                                                          cy + ry * Math.Sin(i / 48.0 * 2 * Math.PI)));
        return hit.Poly(TurnPts(ring, new Pt(cx, cy), m.Angle ?? 0), true);
    }

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Circle;

        public override Markup FillUnderlay(Markup m) => Underlay(m, MarkupType.Ellipse, m.BoxCorners());

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.StrokeColor(m.Style.Stroke);
            if (m.Style.Fill is { } f) w.FillColor(f);
            w.Border(m.Style.Width);
            // The turn is written only for a nonzero angle, with the box corners and twice the
            // stroke width.
            if (m.Angle is { } a && a != 0) w.Turned(a, m.BoxCorners(), m.Style.Width * 2);
        }

        public override bool Reads => true;
        /// <summary>
        /// The markup's points come from the annotation box.
        /// </summary>
        public override Markup Read(IAnnotReader r) => r.Markup(MarkupType.Ellipse, r.Box.ToList());
    }
}
