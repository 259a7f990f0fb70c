/*
 * Draws, hit-tests, snaps and round-trips a highlight through PDF in one of two modes, chosen by
 * whether the markup carries Quads. With quads, each quad is tinted, outlined for snapping and
 * hit-tested on its own, and no resize handles are offered. Without them, the bounding rectangle
 * of the points stands in. Reading a PDF highlight turns its quads back into a box plus, unless
 * they form a plain rectangle, the quads themselves.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;
using M = Zalvidor.Model.Markups;

/// <summary>Highlight — a wash over text. Where text is known ($Quads) it tints exactly the glyph quads; otherwise it washes the rectangle.</summary>
public sealed class HighlightKind : Kind
{
    /// <inheritdoc />
    public override MarkupType Type => MarkupType.Highlight;

    /// <inheritdoc />
    public override Gesture Gesture => Gesture.Box;

    /// <inheritdoc />
    public override bool Snaps => false;

    /// <inheritdoc />
    public override MarkupStyle DefaultStyle() => S("#ffd400", "#ffd400", 1, 0.45, 10);

    /// <inheritdoc />
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        // A style with no fill takes its stroke colour, so the wash is never left without a
        // colour.
        var fill = m.Style.Fill ?? m.Style.Stroke;
        if (m.Quads is { } quads)
        {
            foreach (var q in quads)
            {
                var g = new PolyGeo(ctx.D(new[] { q[0], q[1], q[3], q[2] }), Closed: true);
                body.Add(new ShapeVis(g, new Paint(null, 0, null, Join.Round, Cap.Round, fill, 1, 10, true)));
                hit.Add(new Hit(g, null, true));
            }
            // Returning here keeps a text highlight from also washing its whole rectangle.
            return;
        }
        var r = Zalvidor.Markups.Draw.RectOf(M.Bbox(ctx.D(M.BoxCorners(m))));
        body.Add(new ShapeVis(r, new Paint(null, 0, null, Join.Round, Cap.Round, fill, 1, 10, true)));
        hit.Add(new Hit(r, null, true));
    }

    /// <inheritdoc />
    public override List<PageHandle> Handles(Markup m) => m.Quads is { } ? [] : Zalvidor.Markups.Draw.BoxHandles(m);

    /// <inheritdoc />
    public override void Snap(Markup m, ISnapSink sink)
    {
        if (m.Quads is { } quads)
            foreach (var q in quads) sink.Loop([q[0], q[1], q[3], q[2]]);
        else
            sink.Loop(Zalvidor.Markups.Draw.BoxOutline(M.BoxCorners(m)));
    }

    /// <inheritdoc />
    public override bool Touches(Markup m, IHitKit hit) =>
        m.Quads is { } ? m.Quads.Any(hit.Area) : hit.Area(M.BoxCorners(m));

    /// <inheritdoc />
    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Highlight;

        public override void Write(Markup m, IAnnotWriter w)
        {
            var box = M.Bbox(m.Points);
            // A box-only highlight is still written as one quad: for a box from (10,5) to (50,20)
            // the corners are (10,20),(50,20),(10,5),(50,5).
            var quads = m.Quads ?? [[new(box.X0, box.Y1), new(box.X1, box.Y1), new(box.X0, box.Y0), new(box.X1, box.Y0)]];
            foreach (var q in quads) w.Quad(q);
            // The annotation colour uses the same fill-then-stroke choice as Draw.
            w.StrokeColor(m.Style.Fill ?? m.Style.Stroke);
        }

        public override bool Reads => true;

        public override Markup Read(IAnnotReader r)
        {
            var style = r.Style.Clone();
            // The reader's stroke colour becomes the fill, since Draw and Write take fill first.
            style.Fill = r.Style.Stroke;            // a highlight is the fill family
            // Opacity is capped: 1.0 from the file becomes 0.4, while 0.3 stays 0.3.
            style.Opacity = Math.Min(r.Style.Opacity, 0.4);
            var quads = r.Quads();
            // With no QuadPoints, the annotation box becomes the markup's points.
            if (quads.Count == 0)
                return r.Markup(MarkupType.Highlight, [.. r.Box], x => x.Style = style);
            var qb = M.Bbox(quads.SelectMany(q => q));
            // A single quad whose every corner lies within 0.01 of its own bounding-box edges is
            // just an axis-aligned rectangle. For example, (10,20),(50,20),(10,5),(50,5) counts as
            // one. Its quads are dropped so it returns as an editable box with handles.
            var plain = quads.Count == 1 && quads[0].All(p => (Math.Abs(p.X - qb.X0) < 0.01 || Math.Abs(p.X - qb.X1) < 0.01) && (Math.Abs(p.Y - qb.Y0) < 0.01 || Math.Abs(p.Y - qb.Y1) < 0.01));
            return r.Markup(MarkupType.Highlight, [new Pt(qb.X0, qb.Y0), new Pt(qb.X1, qb.Y1)], x =>
            {
                x.Style = style;
                if (!plain) x.Quads = quads;
            });
        }
    }
}
