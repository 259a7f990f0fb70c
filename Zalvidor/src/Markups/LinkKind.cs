namespace Zalvidor.Markups;

using Zalvidor.Model;
using M = Zalvidor.Model.Markups;

/// <summary>Link — a transparent, borderless rectangle with a URI or page destination (/A << /S /URI|GoTo >>, /Subtype /Link), so the PDF renderer's native link handling takes over in readers; the ruled edges are this editor's own chrome, never written to the annotation.</summary>
public sealed class LinkKind : Kind
{
    /// <inheritdoc />
    public override MarkupType Type => MarkupType.Link;

    /// <inheritdoc />
    public override Gesture Gesture => Gesture.Box;

    /// <inheritdoc />
    public override bool Snaps => true;

    /// <inheritdoc />
    public override MarkupStyle DefaultStyle() => S("#1f6feb", null, 0);

    /// <inheritdoc />
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var r = Zalvidor.Markups.Draw.RectOf(M.Bbox(ctx.D(M.BoxCorners(m))));
        // The dashed edge and the 0.08-opacity tint are editor chrome only; Write emits neither.
        body.Add(new ShapeVis(r, new Paint("#1f6feb", 1, [4, 3], Join.Round, Cap.Butt, "#1f6feb", 0.08, 10, false, ScreenWidth: true)));
        hit.Add(new Hit(r, null, true));
    }

    /// <inheritdoc />
    public override List<PageHandle> Handles(Markup m) => Zalvidor.Markups.Draw.BoxHandles(m);

    /// <inheritdoc />
    public override void Snap(Markup m, ISnapSink sink) => sink.Loop(Zalvidor.Markups.Draw.BoxOutline(M.BoxCorners(m)));

    /// <inheritdoc />
    public override bool Touches(Markup m, IHitKit hit) => hit.Area(M.BoxCorners(m));

    /// <inheritdoc />
    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Link;

        /// <summary>
        /// No appearance stream is written, so the annotation draws nothing of its own in a reader.
        /// </summary>
        public override bool Appearance => false;

        public override void Write(Markup m, IAnnotWriter w)
        {
            // A zero border stops readers drawing the default link border.
            w.Border(0);
            // A URL takes precedence over a page index. With neither, no action is written.
            if (m.Link?.Url is { } url) w.Link(url);
            else if (m.Link?.Index is { } i) w.Link(null, i);
        }
    }
}
