/*
 * Defines the span markup, placed with two points and drawn, hit tested and written to PDF as the
 * open polyline from SpanPoints, while handles and snapping use the raw points.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

public sealed class SpanKind : Kind
{
    public override MarkupType Type => MarkupType.Span;
    public override Gesture Gesture => Gesture.TwoPoint;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#e5322d", null, 1.5, 1, 10);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        MarkupStyle s = m.Style;
        var geo = new PolyGeo(ctx.D(SpanPoints(m)), false);   // open, so never filled
        // An empty dash array means a solid line, which is passed to Paint as null.
        double[] dash = LineDash(s, s.Width);
        body.Add(new ShapeVis(geo, new Paint(s.Stroke, s.Width, dash.Length is 0 ? null : dash,
                                             Join.Miter, Cap.Butt, null, 1, 10, false, 1, false)));
        hit.Add(new Hit(geo, null, false));
    }

    public override List<PageHandle> Handles(Markup m) => m.Points.Select((p, i) => new PageHandle($"p:{i}", p)).ToList();
    /// <summary>
    /// Only the segment between the first two points is offered for snapping, not the SpanPoints
    /// path.
    /// </summary>
    public override void Snap(Markup m, ISnapSink sink) => sink.Seg(m.Points[0], m.Points[1]);
    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(SpanPoints(m), false);

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.PolyLine;
        public override void Write(Markup m, IAnnotWriter w)
        {
            w.Vertices(SpanPoints(m));
            w.StrokeColor(m.Style.Stroke);
            w.Border(m.Style.Width);
        }
    }
}
