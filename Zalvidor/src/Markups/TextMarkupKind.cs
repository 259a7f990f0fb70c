namespace Zalvidor.Markups;

using Zalvidor.Model;
using M = Zalvidor.Model.Markups;

/// <summary>Strike-through and underline. The annotation is the bare quad (QuadPoints); $Quads, when present, are the text-fitted glyph rows, else the shape-tool box.</summary>
public sealed class TextMarkupKind : Kind
{
    private readonly MarkupType type;

    /// <summary>Creates the Strikeout or Underline flavour; the flavour fixes both the stroke height and the PDF subtype mapping.</summary>
    public TextMarkupKind(MarkupType type) => this.type = type;

    /// <inheritdoc />
    public override MarkupType Type => type;

    /// <inheritdoc />
    public override Gesture Gesture => Gesture.Own;

    /// <inheritdoc />
    public override bool Snaps => false;

    /// <inheritdoc />
    public override MarkupStyle DefaultStyle() => S("#e5322d");

    /// <summary>
    /// Fraction of the way from the bottom edge toward the top. For a quad from y=100 to y=112, the
    /// underline runs at 100.96 and the strike-through at 106.
    /// </summary>
    private double At => type is MarkupType.Underline ? 0.08 : 0.5;

    /// <summary>The quads a text markup covers — the text-fitted glyph rows when present, else the whole <c>Box</c> as one quad. Top-to-bottom-left-to-right row order matches the PDF /QuadPoints convention.</summary>
    public static List<List<Pt>> TextQuads(Markup m) =>
        m.Quads ?? [[new(M.Bbox(m.Points).X0, M.Bbox(m.Points).Y1), new(M.Bbox(m.Points).X1, M.Bbox(m.Points).Y1), new(M.Bbox(m.Points).X0, M.Bbox(m.Points).Y0), new(M.Bbox(m.Points).X1, M.Bbox(m.Points).Y0)]];

    /// <inheritdoc />
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        foreach (var q in TextQuads(m))
        {
            var d = ctx.D(q);
            // Destructured in stored row order: top-left, top-right, bottom-left, bottom-right.
            var (tl, tr, bl, br) = (d[0], d[1], d[2], d[3]);
            var p1 = new Pt(bl.X + ((tl.X - bl.X) * At), bl.Y + ((tl.Y - bl.Y) * At));
            var p2 = new Pt(br.X + ((tr.X - br.X) * At), br.Y + ((tr.Y - br.Y) * At));
            // Line width is 7% of the quad height with a floor of 0.75. A height of 12 gives 0.84;
            // a height of 8 gives 0.56, raised to 0.75.
            var width = Math.Max(.75, (tl - bl).Length * .07);
            body.Add(new ShapeVis(new LineGeo(p1, p2), new Paint(m.Style.Stroke, width, null, Join.Round, Cap.Butt, null, 1, 10, false)));
            // The whole quad is hittable, not only the thin line, in perimeter order.
            hit.Add(new Hit(new PolyGeo([tl, tr, br, bl], Closed: true), null, true));
        }
    }

    /// <inheritdoc />
    public override List<PageHandle> Handles(Markup m) => m.Quads is { } ? [] : Zalvidor.Markups.Draw.BoxHandles(m);

    /// <inheritdoc />
    public override void Snap(Markup m, ISnapSink sink)
    {
        // Reordered to the perimeter so the loop does not self-intersect.
        foreach (var q in TextQuads(m)) sink.Loop([q[0], q[1], q[3], q[2]]);
    }

    /// <inheritdoc />
    public override bool Touches(Markup m, IHitKit hit) => TextQuads(m).Any(hit.Area);

    /// <inheritdoc />
    public override PdfSpec Pdf => spec ??= new Spec(type);

    /// <summary>
    /// Built lazily per instance because the subtype depends on the flavour.
    /// </summary>
    private PdfSpec? spec;

    private sealed class Spec : PdfSpec
    {
        private readonly MarkupType type;

        public Spec(MarkupType type) => this.type = type;

        public override PdfSubtype Subtype => type is MarkupType.Underline ? PdfSubtype.Underline : PdfSubtype.StrikeOut;

        public override void Write(Markup m, IAnnotWriter w)
        {
            foreach (var q in TextMarkupKind.TextQuads(m)) w.Quad(q);
            w.StrokeColor(m.Style.Stroke);
        }

        public override bool Reads => true;

        public override Markup Read(IAnnotReader r)
        {
            var quads = r.Quads();
            // Without QuadPoints the markup falls back to the Rect with no Quads, so box handles
            // apply. Unlike Highlight, any quads read are always kept, even a single rectangle.
            if (quads.Count == 0) return r.Markup(type, [.. r.Box], null);
            var box = M.Bbox(quads.SelectMany(q => q));
            return r.Markup(type, [new Pt(box.X0, box.Y0), new Pt(box.X1, box.Y1)], x => x.Quads = quads);
        }
    }
}
