/*
 * Draws count markers: each point of a markup becomes a filled circle with its 1-based number in
 * white on top. One shape list from CountShapes serves both the viewer body and the PDF stamp
 * appearance. For the PDF, the fit box is the points' bounding box grown by the marker radius plus
 * the stroke width. The points also serve as handles, snap points and hit areas.
 */
using Zalvidor.Model;

namespace Zalvidor.Markups;

public sealed class CountKind : Kind
{
    /// <summary>
    /// Radius is 85% of the font size, never below 4; font size 9 gives 7.65.
    /// </summary>
    public static double CountRadius(Markup m) => Math.Max(4, m.Style.FontSize * 0.85);

    public static List<Shape> CountShapes(Markup m)
    {
        double r = CountRadius(m);
        var s = m.Style;
        var outs = new List<Shape>();
        for (int i = 0; i < m.Points.Count; i++)
        {
            var p = m.Points[i];
            // Digits shrink as labels lengthen: labels 1–9 use 1.25r, 10–99 use 1.05r, 100 and
            // above use 0.85r.
            double numH = r * (i < 9 ? 1.25 : i < 99 ? 1.05 : 0.85);
            // Stroke width is capped at r/2, and a markup without a fill uses its stroke colour
            // for the disc.
            outs.Add(new CircleShape(p, r, s.Stroke, s.Fill ?? s.Stroke, Math.Min(s.Width, r / 2)));
            // Text width is limited to 1.7r so multi-digit labels stay inside the circle.
            outs.Add(Zalvidor.Markups.Draw.CentredText((i + 1).ToString(), p.X, p.Y - numH * 0.36, numH, true, "#ffffff", r * 1.7));
        }
        return outs;
    }
    public override MarkupType Type => MarkupType.Count;
    public override Gesture Gesture => Gesture.Own;
    public override bool Snaps => true;
    public override MarkupStyle DefaultStyle() => Kind.S("#7c3aed", null, 1, 1, 9);

    // The fit extent must cover the markers' radius and stroke too.
    private static List<Pt> CountBox(Markup m)
    {
        double r = CountRadius(m), pad = m.Style.Width;
        var b = Model.Markups.Bbox(m.Points);
        return [new(b.X0 - r - pad, b.Y0 - r - pad), new(b.X1 + r + pad, b.Y1 + r + pad)];
    }

    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Stamp;

        public override bool Composes => true;

        public override void Compose(Markup m, IAnnotComposer c)
#pragma warning disable CA1822 // virtual surface
            => c.Drawing(m, CountBox(m), CountShapes(m));
#pragma warning restore CA1822
    }

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        double r = CountRadius(m);
        body.Add(new PageShapesVis(CountShapes(m), ctx.Matrix));
        foreach (var p in m.Points) hit.Add(new Hit(new EllipseGeo(ctx.D(p), r, r)));
    }

    /// <summary>
    /// Handle ids "p:0", "p:1"… carry the index into Points.
    /// </summary>
    public override List<PageHandle> Handles(Markup m) =>
        [.. m.Points.Select((at, i) => new PageHandle($"p:{i}", at))];

    public override void Snap(Markup m, ISnapSink sink)
    {
        foreach (var p in m.Points) sink.Point(p);
    }

    public override bool Touches(Markup m, IHitKit hit)
    {
        double r = CountRadius(m);
        // Touch uses each marker's 2r square, without the stroke padding that CountBox adds.
        return m.Points.Any(p => hit.Area([new(p.X - r, p.Y - r), new(p.X + r, p.Y + r)]));
    }
}
