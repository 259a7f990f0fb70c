/*
 * Places a raster image in the bounding rectangle of the markup's points, with box handles, box
 * snapping and box-area hit tests. For PDF it is a stamp whose content is built through the
 * composer rather than written field by field.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;
using M = Zalvidor.Model.Markups;

/// <summary>Image — a raster placement drawn into its rectangle and written to the PDF as a composed stamp.</summary>
public sealed class ImageKind : Kind
{
    /// <inheritdoc />
    public override MarkupType Type => MarkupType.Image;

    /// <inheritdoc />
    public override Gesture Gesture => Gesture.Own;

    /// <inheritdoc />
    public override bool Snaps => false;

    /// <inheritdoc />
    public override MarkupStyle DefaultStyle() => S("#4b5563", null, 0);

    /// <inheritdoc />
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var b = M.Bbox(m.Points);
        // The picture receives the raw bounding box together with ctx.Matrix, whereas the hit
        // outline's corners pass through ctx.D.
        body.Add(new PictureVis(m.ImageId, b, ctx.Matrix));
        // The hit area is the full closed rectangle, so a click anywhere inside the image selects
        // it.
        hit.Add(new Hit(new PolyGeo(ctx.D([new(b.X0, b.Y0), new(b.X1, b.Y0), new(b.X1, b.Y1), new(b.X0, b.Y1)]), Closed: true), null, true));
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
        public override PdfSubtype Subtype => PdfSubtype.Stamp;

        /// <summary>
        /// Composes is true, and Compose hands the whole markup to the composer's Image call; this
        /// spec has no Write override.
        /// </summary>
        public override bool Composes => true;

        public override void Compose(Markup m, IAnnotComposer c) => c.Image(m);
    }
}
