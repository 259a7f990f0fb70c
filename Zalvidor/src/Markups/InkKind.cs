/*
 * Defines freehand ink marks, whose geometry is a list of strokes rather than the point list;
 * every method treats a null Strokes as no strokes. Each stroke is drawn, hit tested and written
 * as its own open polyline, and reading an ink annotation rebuilds the strokes plus a bounding
 * pair of points.
 */
using Zalvidor.Model;
using static Zalvidor.Markups.Draw;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

public sealed class InkKind : Kind
{
    public override MarkupType Type => MarkupType.Ink;
    public override Gesture Gesture => Gesture.Own;
    public override bool Snaps => false;

    public override MarkupStyle DefaultStyle() => S("#e5322d", null, 2, 1, 10);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        // Every stroke gets its own open shape and hit entry, so separate strokes are never joined
        // to each other.
        foreach (List<Pt> st in m.Strokes ?? new List<List<Pt>>())
        {
            var g = new PolyGeo(ctx.D(st), false);
            body.Add(new ShapeVis(g, Line(m.Style, null, 1)));
            hit.Add(new Hit(g, null, false));
        }
    }

    /// <summary>
    /// An empty list gives an ink mark no handles to drag.
    /// </summary>
    public override List<PageHandle> Handles(Markup m) => new();

    public override void Snap(Markup m, ISnapSink sink)
    {
        foreach (List<Pt> st in m.Strokes ?? new List<List<Pt>>())
            if (st.Count > 0) { sink.Point(st[0]); sink.Point(st[^1]); }
    }

    public override bool Touches(Markup m, IHitKit hit) => (m.Strokes ?? new List<List<Pt>>()).Any(st => hit.Poly(st, false));

    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Ink;

        public override void Write(Markup m, IAnnotWriter w)
        {
            foreach (List<Pt> st in m.Strokes ?? new List<List<Pt>>()) w.InkStroke(st);
            w.StrokeColor(m.Style.Stroke);
            w.Border(m.Style.Width);
        }

        public override bool Reads => true;
        public override Markup? Read(IAnnotReader r)
        {
            List<List<Pt>> strokes = r.InkStrokes();
            // An annotation with no strokes yields no markup at all.
            if (strokes.Count == 0) return null;
            // Points become the corners of the box around every stroke point: strokes (0,0),(10,5)
            // and (3,8) give (0,0) and (10,8).
            Box b = Bbox(strokes.SelectMany(s => s));
            return r.Markup(MarkupType.Ink, new List<Pt> { new(b.X0, b.Y0), new(b.X1, b.Y1) },
                x => x.Strokes = strokes);   // the strokes are the whole of an ink mark's geometry
        }
    }
}
