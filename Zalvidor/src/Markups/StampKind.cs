using Zalvidor.Model;

using System.Globalization;

namespace Zalvidor.Markups;

public sealed class StampKind : Kind
{
    // Stamp labels and their colours.
    public static readonly (string Label, string Color)[] Stamps =
    [
        ("APPROVED", "#12a150"), ("APPROVED AS NOTED", "#2f855a"),
        ("REVISE AND RESUBMIT", "#d97706"), ("REJECTED", "#c62828"),
        ("REVIEWED", "#1f6feb"), ("FOR CONSTRUCTION", "#1f6feb"), ("NOT FOR CONSTRUCTION", "#c62828"),
        ("FOR INFORMATION", "#475569"), ("PRELIMINARY", "#6b7280"),
    ];

    /// The stamped date as <c>yyyy-MM-dd</c> in local time. <c>""</c> when the timestamp is
    /// absent or unparseable.
    public static string StampDate(string? iso)
    {
        // A timestamp without an offset is read as UTC, then shown in the machine's local zone.
        // The same markup can therefore show different dates on different machines.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)) return "";
        return d.ToLocalTime().ToString("yyyy-MM-dd");
    }

    /// Author + date for the stamp's sub-line — empty when there's nothing to attribute.
    public static string StampLine(Markup m)
    {
        // Empty parts are dropped, so no stray separator appears. With no author and no date the
        // result is empty.
        var parts = new[] { m.Author.Trim(), StampDate(m.Created) }
            .Where(x => x.Length > 0);
        return string.Join(" · ", parts);
    }

    /// The stamp template's BBOX derived from its title: width covers the title lettering
    /// plus the frame's clearance, never narrower than the 150pt preset; height is the fixed 54.
    public static (double WidthPt, double HeightPt) StampSize(string title)
    {
        const double refPt = 54;
        // 0.4 of the 54pt height matches the title size used when a sub-line is present. A 10-em
        // title gives 10*21.6 + 27 = 243; a 4-em title gives 113.4, which is raised to 150.
        return (Math.Max(150, Math.Ceiling(Zalvidor.Markups.Draw.TextWidthEm(title, true) * refPt * 0.4
            + refPt * 0.5)), refPt);
    }

    /// The single source for a stamp's paint — framed block lettering, shared by the viewer
    /// and the PDF appearance.
    public static List<Shape> StampShapes(Markup m)
    {
        var b = Model.Markups.Bbox(Model.Markups.BoxCorners(m));
        var s = m.Style;
        double w = b.Width, h = b.Height, outset = Math.Max(0, s.Width), pad = Math.Min(h, w) * 0.12;
        double x = (b.X0 + b.X1) / 2, maxW = Math.Max(1, w - 2 * pad - 2 * outset);
        // The frame is inset by half its stroke, so the stroke's outer edge stays inside the box.
        // The corner radius equals pad.
        var outs = new List<Shape> { new RectShape(b.X0 + outset / 2, b.Y0 + outset / 2, b.X1 - outset / 2, b.Y1 - outset / 2,
            Math.Min(h, w) * 0.12, s.Stroke, s.Fill, outset) };
        // Blank text is drawn as "STAMP".
        string title = m.Text.Trim() is { Length: > 0 } t ? t : "STAMP";
        string sub = StampLine(m);
        if (sub.Length > 0)
        {
            // At height 54, the title is 21.6 high and the sub-line about 9.2.
            double f1 = h * 0.4, f2 = h * 0.17;
            outs.Add(Zalvidor.Markups.Draw.CentredText(title, x, b.Y1 - pad - outset - f1 * 0.72, f1, true, s.Stroke, maxW));
            outs.Add(Zalvidor.Markups.Draw.CentredText(sub, x, b.Y0 + pad + outset + f2 * 0.1, f2, false, s.Stroke, maxW));
        }
        else
        {
            // With no sub-line the title grows to half the height. At h = 54, f is 27 and its y
            // sits 17.28 above the bottom.
            double f = h * 0.5;
            outs.Add(Zalvidor.Markups.Draw.CentredText(title, x, b.Y0 + (h - f * 0.72) / 2, f, true, s.Stroke, maxW));
        }
        return outs;
    }

    public override MarkupType Type => MarkupType.Stamp;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => false;
    /// <summary>
    /// The default colour is the first preset's.
    /// </summary>
    public override MarkupStyle DefaultStyle() => Kind.S(Stamps[0].Color, null, 2, 1, 10);

    /// <summary>
    /// Page-mode body of a stamp — the same <see cref="StampShapes"/> drawing the PDF
    /// embeds, so the viewer and the exported PDF show the same text.
    /// </summary>
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        body.Add(new PageShapesVis(StampShapes(m), ctx.Matrix));
        hit.Add(new Hit(new PolyGeo(ctx.D(Zalvidor.Markups.Draw.BoxOutline(Model.Markups.BoxCorners(m))), true)));
    }

    public override List<PageHandle> Handles(Markup m) => Zalvidor.Markups.Draw.BoxHandles(m, 0);

    public override void Snap(Markup m, ISnapSink sink) => sink.Loop(Zalvidor.Markups.Draw.BoxOutline(Model.Markups.BoxCorners(m)));

    public override bool Touches(Markup m, IHitKit hit) => hit.Area(Model.Markups.BoxCorners(m));

    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Stamp;

        public override bool Composes => true;

        // One drawing, one shared template: the framed block lettering.
        public override void Compose(Markup m, IAnnotComposer c)
#pragma warning disable CA1822 // virtual surface
            => c.Drawing(m, Model.Markups.BoxCorners(m), StampKind.StampShapes(m));
#pragma warning restore CA1822
    }
}
