/*
 * Defines the cloud markup, a box-dragged shape whose outline becomes a scalloped path on screen
 * and a polygon annotation with a cloudy border in PDF. Drawing, snapping and hit testing all
 * start from the box corners or from ShapeOutline, so the drawn outline, the snap loop and the hit
 * area follow the same box.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

public sealed class CloudKind : Kind
{
    public override MarkupType Type => MarkupType.Cloud;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#e5322d", null, 1.5, 1, 10);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        // A turned cloud scallops its own outline, so the lumps tilt with it.
        PathGeo geo = CloudPath(m.Angle is not (> 0 or < 0) ? BoxOutline(ctx.D(m.BoxCorners())) : ctx.D(ShapeOutline(m)), CloudRadius(m.Style.Width));
        body.Add(new ShapeVis(geo, LineAndFill(m.Style)));
        hit.Add(new Hit(geo, null, true));
    }

    public override List<PageHandle> Handles(Markup m) => BoxHandles(m, 0);
    public override void Snap(Markup m, ISnapSink sink) => sink.Loop(ShapeOutline(m));
    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(ShapeOutline(m), true);

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Polygon;

        public override double Pad(Markup m) => 8;

        /// <summary>
        /// Only the markup's last two points are handed to Underlay, together with the stroke
        /// width.
        /// </summary>
        public override Markup FillUnderlay(Markup m) => Underlay(m, MarkupType.Cloud, m.Points.TakeLast(2).ToList(), m.Style.Width);

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.Vertices(ShapeOutline(m));
            w.StrokeColor(m.Style.Stroke);
            if (m.Style.Fill is { } f) w.FillColor(f);
            w.Border(m.Style.Width);
            w.Cloudy(1);
            // The cloudy border and the PolygonCloud intent together mark this polygon annotation
            // as a cloud.
            w.Intent("PolygonCloud");
        }
    }
}
