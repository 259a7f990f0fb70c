/*
 * Builds one shared kind object per markup type and finds kinds either by type or by PDF subtype.
 * Each kind supplies drawing, grab handles, snapping outlines, hit testing and a PDF spec. The
 * three text-carrying kinds (plain box, callout, cloud callout) all finish their drawing through
 * TextBoxes.Draw, which paints the box body. For callouts, Points[0] is the first tip, Points[1]
 * and Points[2] are the box corners, and any further points are extra tips, as FreeText.Read and
 * AddCalloutLines build them.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;
using Geom = Zalvidor.Markups.Draw;
using Model = Zalvidor.Model.Markup;

/// <summary>
/// One concrete kind per markup shape. A kind knows how its shape is
/// drawn, what you can grab, what outlines it contributes to snapping,
/// and how it appears in a <c>/Subtype</c> dictionary.
/// </summary>
public static class Kinds
{
    /// <summary>
    /// Line, polyline and text-markup families share one class that keeps the type it was made for.
    /// The switch's default case throws, and `all` calls this for every enum value, so a new
    /// MarkupType without a case here makes the whole class fail to initialise.
    /// </summary>
    private static Kind Make(MarkupType t) => t switch
    {
        MarkupType.Rect => new RectKind(),       MarkupType.Ellipse => new EllipseKind(),
        MarkupType.Cloud => new CloudKind(),
        MarkupType.Line or MarkupType.Arrow or MarkupType.Arrow2 or MarkupType.Length => new LineKind(t),
        MarkupType.Span => new SpanKind(),
        MarkupType.Polyline or MarkupType.Polygon or MarkupType.Area or MarkupType.Perimeter => new PolyKind(t),
        MarkupType.Ink => new InkKind(),
        MarkupType.Highlight => new HighlightKind(),
        MarkupType.Underline or MarkupType.Strikeout => new TextMarkupKind(t),
        MarkupType.Text => new TextKind(),       MarkupType.Callout => new CalloutKind(),
        MarkupType.CloudCallout => new CloudCalloutKind(),
        MarkupType.Angle => new AngleKind(),     MarkupType.Radius => new RadiusKind(),
        MarkupType.Count => new CountKind(),     MarkupType.Stamp => new StampKind(),
        MarkupType.Image => new ImageKind(),     MarkupType.Link => new LinkKind(),
        MarkupType.Viewport => new ViewportKind(),
        MarkupType.Table => new TableKind(),
        _ => throw new ArgumentOutOfRangeException(nameof(t)),
    };
    /// <summary>
    /// Built once from every defined enum value, so every lookup returns the same shared instance
    /// rather than a fresh one.
    /// </summary>
    private static readonly Dictionary<MarkupType, Kind> all =
        Enum.GetValues<MarkupType>().ToDictionary(t => t, Make);

    public static Kind Of(MarkupType t) => all[t];
    /// <summary>
    /// Returns the first kind whose spec has this subtype and reads it, or null. Both TextKind and
    /// CalloutKind write FreeText, but only TextKind's spec overrides Reads to true. FreeText.Read
    /// then chooses between a text box and a callout.
    /// </summary>
    public static Kind? ImporterOf(PdfSubtype subtype) =>
        all.Values.FirstOrDefault(k => k.Pdf.Subtype == subtype && k.Pdf.Reads);
}

/// <summary>
/// The shapes that carry a text box: a plain <c>Text</c> box and the
/// callouts' bodies. Drawing, the inset the text starts at, and the text
/// colour are the same for all, so they live once, here.
/// </summary>
public static class TextBoxes
{
    /// <summary>
    /// Adds the pieces in paint order: the cloud outline first, then the text box over it, then the
    /// border rectangle. The hit region is added last.
    /// </summary>
    public static void Draw(Model m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var s = m.Style;
        // The corners are mapped to device space before the bounding box is taken, so the box
        // stays axis-aligned on screen.
        var b = Zalvidor.Model.Markups.Bbox(ctx.D(m.BoxCorners()));
        var x0 = b.X0; var y0 = b.Y0; var w = b.Width; var h = b.Height;
        var bw = m.BorderWidth();
        var inset = m.TextInset();
        // A cloud-decorated note's outline bulges, so the body fill follows it.
        var cloudy = m.Type == MarkupType.Text && m.Cloudy is > 0;
        if (cloudy)
        {
            // The cloud is stroked only when the border width is positive. The style's opacity
            // applies only when there is a fill to fade.
            var path = Geom.CloudPath(Geom.BoxOutline(ctx.D(m.BoxCorners())), m.CloudyRadius());
            body.Add(new ShapeVis(path, new Paint(bw > 0 ? s.Stroke : null, bw, null,
                Join.Round, Cap.Round, s.Fill, s.Fill != null ? s.Opacity : 1, 10, false, 1, false)));
        }
        var deg = m.TextDegrees(ctx.Matrix);
        var sideways = deg % 180 != 0;
        var tw = sideways ? h : w;
        var th = sideways ? w : h;
        // A cloud callout's box has a fill of its own; on anything else the
        // style's fill is used, unless the cloud outline already drew it.
        var fill = m.Type == MarkupType.CloudCallout
            ? (s.BoxFill == null ? null : Geom.WithAlpha(s.BoxFill, s.BoxOpacity ?? 1))
            : !cloudy && s.Fill != null ? Geom.WithAlpha(s.Fill, s.Opacity) : null;
        var cx = x0 + w / 2;
        var cy = y0 + h / 2;
        body.Add(new BoxTextVis(cx - tw / 2, cy - th / 2, tw, th, deg,
            m.Text.Length > 0 ? m.Text : " ", s, s.TextColorOf(),
            fill, inset.X, inset.Y));
        // A cloudy note already stroked its outline with the cloud path, so no rectangle is drawn
        // for it.
        if (bw > 0 && !cloudy)
        {
            // An empty dash array means a solid line, so it is passed on as null.
            var dash = Zalvidor.Model.Markups.LineDash(s, bw);
            // The rectangle is inset by half the border width so the stroke stays inside the box.
            // For example, w=100 and bw=2 gives x0+1 and a width of 98. Math.Max stops the size
            // going negative when the border is wider than the box.
            body.Add(new ShapeVis(new RectGeo(x0 + bw / 2, y0 + bw / 2,
                Math.Max(0, w - bw), Math.Max(0, h - bw), 0), new Paint(s.Stroke, bw,
                dash.Length == 0 ? null : dash, Join.Miter, Cap.Butt, null, 1, 10, false, 1, false)));
        }
        hit.Add(new Hit(Geom.RectOf(b), "box", true));
    }

    /// <summary>
    /// Leading for a box's lines: 1.15 times the style's line-height
    /// multiple, rounded to four places.
    /// </summary>
    public static double LineHeightOf(MarkupStyle s) => Math.Round(1.15 * (s.LineHeight ?? 1), 4);
}

/// <summary>
/// A box of text.
/// </summary>
public sealed class TextKind : Kind
{
    public override MarkupType Type => MarkupType.Text;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => false;
    public override MarkupStyle DefaultStyle() =>
        S("#e5322d", null, 1, 1, 12d, "#e5322d", border: false);
    public override void Draw(Model m, DrawCtx ctx, List<Vis> body, List<Hit> hit) => TextBoxes.Draw(m, ctx, body, hit);
    public override List<PageHandle> Handles(Model m) => Geom.BoxHandles(m);
    public override void Snap(Model m, ISnapSink sink) => sink.Loop(Geom.BoxOutline(m.BoxCorners()));
    public override bool Touches(Model m, IHitKit hit) => hit.Area(m.BoxCorners());
    public override PdfSpec Pdf { get; } = new Spec();
    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.FreeText;
        public override Model FillUnderlay(Model m)
        {
            // A cloudy note gets a cloudy polygon underlay with the stroke width, so the fill
            // follows the bulges. Otherwise the underlay is a plain rectangle with zero width.
            if (m.Cloudy is > 0)
            {
                var u = Geom.Underlay(m, MarkupType.Polygon, Geom.BoxOutline(m.BoxCorners()), m.Style.Width);
                u.Cloudy = m.Cloudy;
                return u;
            }
            return Geom.Underlay(m, MarkupType.Rect, m.BoxCorners(), 0);
        }
        /// <summary>
        /// Passing null writes the box with no leader.
        /// </summary>
        public override void Write(Model m, IAnnotWriter w) => w.TextBox(m, null);
        public override bool Reads => true;
        /// <summary>
        /// FreeText.Read returns a Callout when the annotation's /CL leader has points, so callouts
        /// are imported through this spec too.
        /// </summary>
        public override Model? Read(IAnnotReader r) => FreeText.Read(r);
    }
}

/// <summary>
/// A callout: a text box plus leaders from its knees out to the tips. Leader k
/// runs from knee k to tip k.
/// </summary>
public sealed class CalloutKind : Kind
{
    public override MarkupType Type => MarkupType.Callout;
    public override Gesture Gesture => Gesture.Own;
    public override bool Snaps => true;
    public override MarkupStyle DefaultStyle() =>
        S("#e5322d", "#ffffff", 1, 1, 10d);
    /// <summary>
    /// Leaders are added before the box so the box paints over their knee ends. Each leader gets
    /// hit tag "a:i", where i is its tip index.
    /// </summary>
    public override void Draw(Model m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var s = m.Style;
        var knees = m.CalloutKnees();
        var tips = m.CalloutTips();
        // Knees are read at the same index as tips, so CalloutKnees must return at least as many
        // entries as there are tips.
        for (var i = 0; i < tips.Count; i++)
        {
            var tip = ctx.D(tips[i]);
            var knee = ctx.D(knees[i]);
            body.Add(new ShapeVis(new LineGeo(knee, tip), Geom.Stroke(s)));
            body.Add(Geom.ArrowHead(knee, tip, s.Width, s.Stroke));
            hit.Add(new Hit(new LineGeo(knee, tip), $"a:{i}"));
        }
        TextBoxes.Draw(m, ctx, body, hit);
    }
    public override List<PageHandle> Handles(Model m)
    {
        var knees = m.CalloutKnees();
        var handles = Geom.BoxHandles(m, 1);
        // Handle names use the Points index. Points 1 and 2 are the box corners and are left to
        // the box handles, so extra tips start at p:3.
        handles.Add(new PageHandle("p:0", m.Points[0]));
        for (var i = 3; i < m.Points.Count; i++) handles.Add(new PageHandle($"p:{i}", m.Points[i]));
        handles.AddRange(knees.Select((k, i) => new PageHandle($"k:{i}", k)));
        return handles;
    }
    public override void Snap(Model m, ISnapSink sink)
    {
        sink.Loop(Geom.BoxOutline(m.BoxCorners()));
        var knees = m.CalloutKnees();
        var tips = m.CalloutTips();
        // Each leader snaps as a single segment from its knee to its tip.
        for (var i = 0; i < tips.Count; i++) sink.Seg(knees[i], tips[i]);
    }
    public override bool Touches(Model m, IHitKit hit)
    {
        if (hit.Area(m.BoxCorners())) return true;
        var knees = m.CalloutKnees();
        // Leaders are tested as open two-point polylines. The box area is checked first because it
        // is the cheaper test.
        return m.CalloutTips().Select((t, i) => hit.Poly(new[] { knees[i], t }, false)).Any(x => x);
    }
    public override PdfSpec Pdf { get; } = new Spec();
    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.FreeText;
        public override Model FillUnderlay(Model m) => Geom.Underlay(m, MarkupType.Rect, m.BoxCorners(), 0);
        public override void Write(Model m, IAnnotWriter w)
        {
            var knees = m.CalloutKnees();
            // The first tip and its knee are written with the box itself. Each extra tip Points[i]
            // is written as its own leader with knee i-2; for example, Points[3] pairs with knee
            // 1.
            w.TextBox(m, (m.Points[0], knees[0]));
            for (var i = 3; i < m.Points.Count; i++)
                w.Leader(m, m.Points[i], knees[i - 2], i - 2);
        }
    }
}

/// <summary>
/// A cloud with a text box and a leader that bends twice. In a PDF it is a
/// cloudy polygon with the leader and the text box linked to it.
/// </summary>
public sealed class CloudCalloutKind : Kind
{
    public override MarkupType Type => MarkupType.CloudCallout;
    public override Gesture Gesture => Gesture.Own;
    public override bool Snaps => true;
    public override MarkupStyle DefaultStyle() =>
        S("#e5322d", null, 1.5, 1, 12d, "#e5322d", border: false);
    public override void Draw(Model m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var s = m.Style;
        var box = ctx.D(m.CloudOutline());
        var leader = m.CloudLeader();
        var near = ctx.D(leader);
        var path = Geom.CloudPath(box, m.CloudyRadius());
        var legs = new PolyGeo(near, false);
        body.Add(new ShapeVis(path, new Paint(s.Stroke, s.Width, null, Join.Round, Cap.Round,
            s.Fill, s.Fill != null ? s.Opacity * s.FillOpacity.GetValueOrDefault(1) : 1, 10, false, 1, false)));
        body.Add(new ShapeVis(legs, Geom.Stroke(s)));
        hit.Add(new Hit(path, "cloud", true));
        hit.Add(new Hit(legs, "leader"));
        // The text box is drawn last so it sits over both the cloud and the leader.
        TextBoxes.Draw(m, ctx, body, hit);
    }
    public override List<PageHandle> Handles(Model m)
    {
        var box = Geom.BoxHandles(m);
        var wide = Geom.BoxHandles(m, 2);
        return [.. box, .. wide, new PageHandle("p:4", m.Points[4])];
    }
    public override void Snap(Model m, ISnapSink sink)
    {
        sink.Loop(m.CloudOutline());
        sink.Loop(Geom.BoxOutline(m.BoxCorners()));
        var l = m.CloudLeader();
        // The leader has at least three points and bends twice, so it snaps as two segments.
        sink.Seg(l[0], l[1]);
        sink.Seg(l[1], l[2]);
    }
    public override bool Touches(Model m, IHitKit hit) =>
        hit.Area(m.BoxCorners()) || hit.Poly(m.CloudOutline(), true) || hit.Poly(m.CloudLeader(), false);
    public override PdfSpec Pdf { get; } = new Spec();
    private sealed class Spec : PdfSpec
    {
        /// <summary>
        /// The PDF main annotation is the cloudy polygon; the leader and note are linked to it in
        /// Compose.
        /// </summary>
        public override PdfSubtype Subtype => PdfSubtype.Polygon;
        public override Model FillUnderlay(Model m)
        {
            // With an explicit outline, the underlay copies it and then clears Outline on the
            // copy, with Cloudy defaulting to 1. Otherwise the cloud underlay spans the first two
            // points.
            if (m.Outline != null)
            {
                var u = Geom.Underlay(m, MarkupType.Polygon, m.Outline, m.Style.Width);
                u.Outline = null;
                u.Cloudy = m.Cloudy ?? 1;
                return u;
            }
            return Geom.Underlay(m, MarkupType.Cloud, m.Points.Take(2).ToList(), m.Style.Width);
        }
        public override bool Composes => true;
        public override void Compose(Model m, IAnnotComposer c)
        {
            // The cloud is written as the main annotation and the leader and note are linked to
            // it, in that order.
            var (cloud, leader, note) = m.CloudCalloutParts();
            c.Main(cloud);
            c.Linked(leader);
            // A note whose fill is written apart gets a rectangle behind it for
            // the fill, and is itself written without one.
            if (note.Style.Fill != null && note.FillApart())
            {
                // The separate fill rectangle uses the note's points and zero stroke width. The
                // note written after it has its fill cleared and its opacity set to 1.
                c.Linked(Geom.Underlay(note, MarkupType.Rect, note.Points,
                    0));
                var n = note.Clone();
                n.Style.Fill = null;
                n.Style.Opacity = 1;
                c.Linked(n);
            }
            else
                c.Linked(note);
        }
    }
}
