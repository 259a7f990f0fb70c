/*
 * Frames a region with a dashed rectangle and a corner label made from the markup's text and scale
 * label. Only the outline is hit-testable: Touches checks the outline path, and the drawn hit
 * shape is an open path around the frame. It offers no snap targets. For PDF it is written as a
 * Square annotation carrying only stroke colour and border width, and no reader is provided.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;
using M = Zalvidor.Model.Markups;

/// <summary>Viewport — a dashed rectangle framing a region, with its name and scale label in the corner.</summary>
public sealed class ViewportKind : Kind
{
    /// <inheritdoc />
    public override MarkupType Type => MarkupType.Viewport;

    /// <inheritdoc />
    public override Gesture Gesture => Gesture.Box;

    /// <inheritdoc />
    public override bool Snaps => true;

    /// <inheritdoc />
    public override MarkupStyle DefaultStyle() => S("#7c3aed", null, 1, 1, 9);

    /// <inheritdoc />
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var b = M.Bbox(ctx.D(M.BoxCorners(m)));
        var st = m.Style;
        // The label's font size never drops below 8; a style FontSize of 6 draws at 8.
        var fs = Math.Max(8, st.FontSize);
        // Null or empty parts are skipped: "Plan A" with no scale gives "Plan A", both parts give
        // "Plan A · 1:100", and neither gives an empty label.
        var label = string.Join(" · ", new[] { m.Text, m.Scale?.Label }.Where(x => !string.IsNullOrEmpty(x)));
        // The stroke width is floored at 1, so a zero-width style still shows the frame.
        body.Add(new ShapeVis(Zalvidor.Markups.Draw.RectOf(b), new Paint(st.Stroke, Math.Max(st.Width, 1), [6, 4], Join.Round, Cap.Butt, null, 1, 10, false, ScreenWidth: true)));
        // With fs 9 the text anchor sits at (X0+3, Y0+11), inside the frame's corner.
        body.Add(new TextVis(new(b.X0 + 3, b.Y0 + fs + 2), label, fs, st.Stroke));
        // Unlike the other kinds, the hit shape is a five-point open path that returns to its
        // start, and the last Hit argument is false where the others pass true.
        hit.Add(new Hit(new PolyGeo([new Pt(b.X0, b.Y0), new(b.X1, b.Y0), new(b.X1, b.Y1), new(b.X0, b.Y1), new(b.X0, b.Y0)], Closed: false), null, false));
    }

    /// <inheritdoc />
    public override List<PageHandle> Handles(Markup m) => Zalvidor.Markups.Draw.BoxHandles(m);

    /// <inheritdoc />
    public override void Snap(Markup m, ISnapSink sink)
    {
        // A viewport is a frame, not a thing designs attach to.
    }

    /// <inheritdoc />
    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(Zalvidor.Markups.Draw.BoxOutline(M.BoxCorners(m)), true);

    /// <inheritdoc />
    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Square;

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.StrokeColor(m.Style.Stroke);
            w.Border(m.Style.Width);
        }
    }
}
