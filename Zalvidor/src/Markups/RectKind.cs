/*
 * Defines the rectangle markup, dragged as a box and written to PDF as a square annotation. An
 * unturned rect draws as a screen-space rect from its box corners, while a turned one, like all
 * snapping and hit testing, uses the page outline from ShapeOutline.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

public sealed class RectKind : Kind
{
    public override MarkupType Type => MarkupType.Rect;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#e5322d", null, 1.5, 1, 10);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        Geo geo;
        // An Angle of null or zero falls through to the axis-aligned path below; any other angle
        // returns early after adding the polygon.
        if (m.Angle is > 0 or < 0)
        {
            // A turned rect draws its own outline.
            List<Pt> outline = ctx.D(ShapeOutline(m));
            var poly = new PolyGeo(outline, true);
            body.Add(new ShapeVis(poly, LineAndFill(m.Style)));
            hit.Add(new Hit(poly, null, true));
            return;
        }
        // The corners are mapped to the screen before their bounding box is taken.
        geo = RectOf(Bbox(ctx.D(m.BoxCorners())));
        body.Add(new ShapeVis(geo, LineAndFill(m.Style)));
        hit.Add(new Hit(geo, null, true));
    }

    public override List<PageHandle> Handles(Markup m) => BoxHandles(m, 0);
    public override void Snap(Markup m, ISnapSink sink) => sink.Loop(ShapeOutline(m));
    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(ShapeOutline(m), true);

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Square;

        public override Markup FillUnderlay(Markup m) => Underlay(m, MarkupType.Rect, m.BoxCorners());

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.StrokeColor(m.Style.Stroke);
            if (m.Style.Fill is { } f) w.FillColor(f);
            w.Border(m.Style.Width);
            // As with ellipses, the turn goes out only for a nonzero angle, with the box corners
            // and twice the stroke width.
            if (m.Angle is { } a && a != 0) w.Turned(a, m.BoxCorners(), m.Style.Width * 2);
        }

        public override bool Reads => true;
        public override Markup Read(IAnnotReader r) => r.Markup(MarkupType.Rect, r.Box.ToList());
    }
}
