/*
 * Defines three markup kinds: two-point lines and length measures, multi-point shapes (polyline,
 * perimeter, area, polygon) and three-point angles. For each kind it supplies a default style,
 * turns stored page points into display visuals and hit geometry through the DrawCtx, and exposes
 * drag handles, snap geometry and a hit test. A nested Spec maps each kind to a PDF annotation.
 * For measure types, writing sets an Intent string, and reading uses that string to rebuild the
 * measured type. LineKind and PolyKind create their Spec lazily in the property's backing field,
 * so each kind instance reuses one Spec.
 */
using Zalvidor.Model;
using static Zalvidor.Model.Measure;
using static Zalvidor.Model.Markups;

namespace Zalvidor.Markups;

/// <summary>Two-point linear measures and lines: distance and the plain line.</summary>
public sealed class LineKind(MarkupType type) : Kind
{
    public override MarkupType Type => type;

    public override Gesture Gesture => Gesture.TwoPoint;

    public override bool Snaps => true;

    /// <summary>
    /// Length gets a thin blue stroke and a 9-point label font. Every other line type gets a red
    /// stroke of width 1.5 and no fill.
    /// </summary>
    public override MarkupStyle DefaultStyle() =>
        type == MarkupType.Length
            ? S("#1f6feb", null, strokeWidth: 1, fontSize: 9)
            : S("#e5322d", null, strokeWidth: 1.5);

    /// <summary>
    /// Reads Points[0] and Points[1], so the markup needs at least two points. The hit geometry is
    /// always the bare segment, whatever decorations are drawn.
    /// </summary>
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var style = m.Style;
        var paint = Zalvidor.Markups.Draw.Line(style);
        var a = ctx.D(m.Points[0]);
        var b = ctx.D(m.Points[1]);
        body.Add(new ShapeVis(new LineGeo(a, b), paint));
        if (type != MarkupType.Length)
        {
            // Endings are looked up from m.Type, the markup's stored type, not the kind's type.
            // ends[0] pairs with Points[0] and ends[1] with Points[1], with the point arguments
            // swapped between the two calls. Page points are passed together with ctx.D, not the
            // converted a and b.
            var ends = LineEnds(m.Type, style);
            var scales = EndScalesOf(style);
            Zalvidor.Markups.Draw.LineEnding(body, m.Points[1], m.Points[0], ends[0], style.Width, style.Stroke, ctx.D, scales[0]);
            Zalvidor.Markups.Draw.LineEnding(body, m.Points[0], m.Points[1], ends[1], style.Width, style.Stroke, ctx.D, scales[1]);
        }
        else
        {
            // Length draws a tick across each end instead of endings. (px, py) is a 6-unit offset
            // perpendicular to the line. Example: a horizontal line has ang 0, so px = 0 and py =
            // 6, and each tick runs vertically from y+6 to y-6.
            var ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
            const double s = 6;
            var px = -Math.Sin(ang) * s;
            var py = Math.Cos(ang) * s;
            foreach (var o in new[] { a, b })
                body.Add(
                    new ShapeVis(
                        new LineGeo(new Pt(o.X + px, o.Y + py), new Pt(o.X - px, o.Y - py)),
                        paint
                    )
                );
            // The label sits at the midpoint, nudged 0.3 of the tick offset (1.8 units) to one
            // side. It is rotated to the line's angle in degrees, and its font is never below 8.
            var mid = new Pt((a.X + b.X) / 2 + px * 0.3, (a.Y + b.Y) / 2 + py * 0.3);
            body.Add(
                new LabelVis(
                    mid,
                    MeasurementOf(m, ctx.Scale),
                    ang * 180 / Math.PI,
                    style.Stroke,
                    Math.Max(8, style.FontSize)
                )
            );
        }
        hit.Add(new Hit(new LineGeo(a, b)));
    }

    /// <summary>
    /// Handle ids are "p:" plus the point index, so a line has "p:0" and "p:1".
    /// </summary>
    public override List<PageHandle> Handles(Markup m) =>
        m.Points.Select((at, i) => new PageHandle($"p:{i}", at)).ToList();

    public override void Snap(Markup m, ISnapSink sink) => sink.Seg(m.Points[0], m.Points[1]);

    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(m.Points, false);

    public override PdfSpec Pdf => field ??= new Spec(type);

    private sealed class Spec(MarkupType type) : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Line;

        /// <summary>
        /// Length is drawn with ticks rather than endings, so it needs no padding for them.
        /// </summary>
        public override double Pad(Markup m) => type == MarkupType.Length ? 0 : EndingsPad(m.Type, m.Style);

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.Line(m.Points[0], m.Points[1]);
            w.StrokeColor(m.Style.Stroke);
            w.Border(m.Style.Width);
            if (type != MarkupType.Length)
            {
                var ends = LineEnds(m.Type, m.Style);
                // Endings are written only if at least one is non-default. A closed ending also
                // sets the fill colour to the stroke colour so its shape is filled.
                if (ends[0] != default || ends[1] != default)
                    w.LineEndings(ends[0], ends[1], EndScalesOf(m.Style));
                if (ClosedEnds.Contains(ends[0]) || ClosedEnds.Contains(ends[1]))
                    w.FillColor(m.Style.Stroke);
            }
            else
            {
                // Length always goes out with butt ends and the LineDimension intent. Read relies
                // on that intent to turn the annotation back into a Length.
                w.LineEndings(LineEnd.Butt, LineEnd.Butt);
                w.Intent("LineDimension");
            }
        }

        /// <summary>
        /// Only the Line instance reads. It handles every Line-subtype annotation, returning
        /// Length, Arrow, Arrow2 or Line.
        /// </summary>
        public override bool Reads => type == MarkupType.Line;

        public override Markup Read(IAnnotReader r)
        {
            Markup Typed(MarkupType t, List<Pt> p, LineEnd[] ends)
            {
                var n = r.Markup(t, p);
                n.Style.Endings = EndingsFor(t, ends);
                return n;
            }
            var P = r.Line();
            if (r.Intent == "LineDimension")
                return r.Measured(MarkupType.Length, P, MarkupType.Line);
            // Classifies by endings. Two arrow ends give Arrow2. Any ending at the end gives
            // Arrow. An ending only at the start gives Arrow with points and endings reversed, so
            // the ending moves to the end. Example: start X and end None become points [P1, P0]
            // with endings [None, X].
            var (g, o) = r.LineEndings();
            var first = g.Known;
            var last = o.Known;
            if (ArrowEnds.Contains(first) && ArrowEnds.Contains(last))
                return Typed(MarkupType.Arrow2, P, [first, last]);
            if (last != LineEnd.None)
                return Typed(MarkupType.Arrow, P, [first, last]);
            if (first != LineEnd.None)
                return Typed(MarkupType.Arrow, [P[1], P[0]], [last, first]);
            return Typed(MarkupType.Line, P, [first, last]);
        }
    }
}

/// <summary>Any number of points: polyline, perimeter, area, polygon, cloud.</summary>
public sealed class PolyKind(MarkupType type) : Kind
{
    /// <summary>
    /// Only Polygon and Area are closed. Polyline, Perimeter and cloudy polygons handled as Polygon
    /// follow from that.
    /// </summary>
    private bool Closed => type is MarkupType.Polygon or MarkupType.Area;

    public override MarkupType Type => type;

    public override Gesture Gesture => Gesture.Poly;

    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() =>
        type == MarkupType.Area ? S("#12a150", "#12a150", fontSize: 9) :
            type == MarkupType.Perimeter ? S("#1f6feb", null, fontSize: 9) : S("#e5322d", null, strokeWidth: 1.5);

    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var style = m.Style;
        var P = ctx.D(m.Points);
        var fill = Closed ? style.Fill : null;
        // A filled Area draws its fill at 0.2 of FillOpacity, with a null FillOpacity counted as
        // 1; FillOpacity 0.5 gives 0.1. Other types use FillOpacity when they have a fill, and 1
        // when they have none.
        var paint = Zalvidor.Markups.Draw.Line(
            style,
            fill,
            type == MarkupType.Area && style.Fill is not null ? 0.2 * (style.FillOpacity ?? 1) : style.Fill is null ? 1 : style.FillOpacity ?? 1
        );
        // Cutouts are drawn only for Area; other types ignore them.
        var holes = type == MarkupType.Area
            ? (m.Cutouts ?? []).Select(c => ctx.D(c)).ToList()
            : [];
        // A cloudy polygon with three or more points is replaced by a single wavy path. It returns
        // early, so its hit shape is that path and no holes or labels are added.
        if (type == MarkupType.Polygon && m.Cloudy is > 0 && P.Count > 2)
        {
            var wavy = Zalvidor.Markups.Draw.CloudPath(P, m.CloudyRadius());
            body.Add(new ShapeVis(wavy, paint));
            hit.Add(new Hit(wavy, null, true));
            return;
        }
        // With cutouts, the outline and each hole become rings of one path, so the holes are cut
        // out of the fill.
        Geo geo = holes.Count == 0
            ? new PolyGeo(P,Closed)
            : Rings(([P, .. holes]));
        body.Add(new ShapeVis(geo, paint));
        // Polyline endings take their direction from the first segment (n[1] to n[0]) and the last
        // segment (n[last-1] to n[last]).
        if (type == MarkupType.Polyline && m.Points.Count > 1)
        {
            var n = m.Points;
            var last = n.Count - 1;
            var e = LineEnds(m.Type, style);
            var scale = EndScalesOf(style);
            Zalvidor.Markups.Draw.LineEnding(body, n[1], n[0], e[0], style.Width, style.Stroke, ctx.D, scale[0]);
            Zalvidor.Markups.Draw.LineEnding(body, n[last - 1], n[last], e[1], style.Width, style.Stroke, ctx.D, scale[1]);
        }
        // The Area label sits unrotated at the centroid of the display points.
        if (type == MarkupType.Area)
            body.Add(
                new LabelVis(
                    Centroid(P),
                    MeasurementOf(m, ctx.Scale),
                    0,
                    style.Stroke,
                    Math.Max(8, style.FontSize)
                )
            );
        // The Perimeter label sits halfway along the path, rotated to the segment it lands on.
        if (type == MarkupType.Perimeter && P.Count > 1)
        {
            var (where, ang) = Halfway(P);
            body.Add(
                new LabelVis(
                    where,
                    MeasurementOf(m, ctx.Scale),
                    ang,
                    style.Stroke,
                    Math.Max(8, style.FontSize)
                )
            );
        }

        hit.Add(new Hit(geo, null, Closed));
    }

    /// <summary>
    /// Each ring is a move to its first point, lines to the rest and a close, so an empty ring
    /// would fail on r[0].
    /// </summary>
    private static PathGeo Rings(IEnumerable<List<Pt>> rings)
    {
        var p = new List<Seg>();
        foreach (var r in rings)
        {
            p.Add(new MoveSeg(r[0]));
            foreach (var at in r.Skip(1)) p.Add(new LineSeg(at));
            p.Add(new CloseSeg());
        }
        return new PathGeo(p, true);
    }

    /// <summary>
    /// Walks the segments, subtracting each length until the half-length target falls inside one.
    /// Example: (0,0),(4,0),(4,12) has length 16, so the target is 8. The first segment (4) leaves
    /// 4, and the second (12) gives u = 1/3, which is (4,4) at 90 degrees. On the last segment u is
    /// clamped to 1, and a zero-length segment gives u = 0.
    /// </summary>
    private static (Pt at, double angle) Halfway(List<Pt> P)
    {
        var target = PolylineLength(P) / 2;
        for (var i = 1; i < P.Count; i++)
        {
            var a = P[i - 1];
            var b = P[i];
            var s = (b - a).Length;
            if (target <= s || i == P.Count - 1)
            {
                var u = s > 0 ? Math.Min(1, target / s) : 0;
                return (
                    new Pt(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u),
                    Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI
                );
            }
            target -= s;
        }

        // Reached only with fewer than two points; this still reads P[0].
        return (P[0], 0);
    }

    public override List<PageHandle> Handles(Markup m)
    {
        var r = m.Points.Select((at, i) => new PageHandle($"p:{i}", at)).ToList();
        // Cutout handles are named "c:ring:point", so point 2 of the first cutout is "c:0:2".
        // Outer points keep "p:index".
        r.AddRange((m.Cutouts ?? []).SelectMany((c, i) => c.Select((at, j) => new PageHandle($"c:{i}:{j}", at))));
        return r;
    }

    public override void Snap(Markup m, ISnapSink sink)
    {
        // A closed outline snaps as one loop, and an open one as its consecutive segments. Cutouts
        // always snap as loops.
        if (Closed)
            sink.Loop(m.Points);
        else
            for (var i = 1; i < m.Points.Count; i++)
                sink.Seg(m.Points[i - 1], m.Points[i]);
        foreach (var c in m.Cutouts ?? []) sink.Loop(c);
    }

    public override bool Touches(Markup m, IHitKit hit) =>
        hit.Poly(m.Points, Closed) || (m.Cutouts ?? []).Any(c => hit.Poly(c, true));

    public override PdfSpec Pdf => field ??= new Spec(type);

    private sealed class Spec(MarkupType type) : PdfSpec
    {
        private bool Closed => type is MarkupType.Polygon or MarkupType.Area;

        public override PdfSubtype Subtype => Closed ? PdfSubtype.Polygon : PdfSubtype.PolyLine;

        /// <summary>
        /// A cloudy polygon pads by its cloud radius plus 2 so the bulges fit. A polyline pads for
        /// its endings, and every other type pads by 0.
        /// </summary>
        public override double Pad(Markup m) =>
            type switch
            {
                MarkupType.Polygon when m.Cloudy is > 0 => m.CloudyRadius() + 2,
                MarkupType.Polyline => EndingsPad(m.Type, m.Style),
                _ => 0
            };

        /// <summary>
        /// A filled Area is capped at 0.35 opacity; everything else uses the style opacity
        /// unchanged.
        /// </summary>
        public override double Opacity(Markup m) =>
            type == MarkupType.Area && m.Style.Fill is not null ? Math.Min(m.Style.Opacity, 0.35) : m.Style.Opacity;

        /// <summary>
        /// Only polygons get a fill underlay. The stroke width is passed only when the polygon is
        /// cloudy, and 0 otherwise.
        /// </summary>
        public override Markup? FillUnderlay(Markup m) =>
            type == MarkupType.Polygon ? Zalvidor.Markups.Draw.Underlay(m, MarkupType.Polygon, m.Points, m.Cloudy is > 0 ? m.Style.Width : 0) : null;

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.Vertices(m.Points);
            w.StrokeColor(m.Style.Stroke);
            if (m.Style.Fill is not null && Closed) w.FillColor(m.Style.Fill);
            w.Border(m.Style.Width);
            if (type == MarkupType.Polygon && m.Cloudy is { } c and > 0)
            {
                w.Cloudy(c);
                w.Intent("PolygonCloud");
            }
            // Each Area cutout is written as a separate linked Polygon. It is cloned from the area
            // and given id "<id>-cut<i>". Its cutouts, depth, comment, replies, status and fill
            // are cleared, so it is written as a bare, unfilled outline.
            if (type == MarkupType.Area)
            {
                w.Intent("PolygonDimension");
                var cuts = m.Cutouts ?? [];
                for (var i = 0; i < cuts.Count; i++)
                {
                    var hole = m.Clone();
                    hole.Id = $"{m.Id}-cut{i}";
                    hole.Type = MarkupType.Polygon;
                    hole.Points = cuts[i];
                    hole.Cutouts = null;
                    hole.Depth = null;
                    hole.Comment = "";
                    hole.Replies = null;
                    hole.Status = null;
                    hole.Style.Fill = null;
                    w.Linked(hole);
                }
            }
            if (type == MarkupType.Perimeter) w.Intent("PolyLineDimension");
            if (type == MarkupType.Polyline)
            {
                var e = LineEnds(m.Type, m.Style);
                if (e[0] != default || e[1] != default)
                    w.LineEndings(e[0], e[1], EndScalesOf(m.Style));
                if (ClosedEnds.Contains(e[0]) || ClosedEnds.Contains(e[1]))
                    w.FillColor(m.Style.Stroke);
            }
        }

        /// <summary>
        /// The Polygon instance reads Polygon annotations and the Polyline instance reads PolyLine
        /// ones. Area and Perimeter come back through their dimension intents.
        /// </summary>
        public override bool Reads => type is MarkupType.Polygon or MarkupType.Polyline;

        public override Markup? Read(IAnnotReader r)
        {
            var v = r.Vertices();
            // Annotations with fewer than two vertices yield null.
            if (v.Count < 2) return null;
            if (type == MarkupType.Polygon)
            {
                if (r.Intent == "PolygonDimension")
                    return r.Measured(MarkupType.Area, v, MarkupType.Polygon);
                var c = r.Cloudy();
                // An explicit cloudy value wins; otherwise the PolygonCloud intent gives 1, and
                // anything else 0. It is applied only with three or more vertices, matching what
                // Draw needs for a cloud.
                var cloudy = c > 0 ? c : r.Intent == "PolygonCloud" ? 1 : 0;
                return r.Markup(MarkupType.Polygon, v, m =>
                {
                    if (cloudy > 0 && v.Count > 2) m.Cloudy = cloudy;
                });
            }
            if (r.Intent == "PolyLineDimension") return r.Measured(MarkupType.Perimeter, v, MarkupType.Polyline);
            var n = r.Markup(MarkupType.Polyline, v);
            var (g, o) = r.LineEndings();
            n.Style.Endings = EndingsFor(MarkupType.Polyline, [g.Known, o.Known]);
            return n;
        }
    }
}

/// <summary>Three-point angle: two rays and an arc, so not interchangeable with the polyline it is stored as.</summary>
public sealed class AngleKind : Kind
{
    public override MarkupType Type => MarkupType.Angle;

    public override Gesture Gesture => Gesture.Poly;

    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#d97706", null, fontSize: 9);

    /// <summary>
    /// The rays are always drawn as a polyline; the arc and label need at least three points, with
    /// the vertex at P[1].
    /// </summary>
    public override void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        var style = m.Style;
        var P = ctx.D(m.Points);
        body.Add(new ShapeVis(new PolyGeo(P), Zalvidor.Markups.Draw.Line(style)));
        if (P.Count >= 3)
        {
            var (a, v, b) = (P[0], P[1], P[2]);
            var angA = Math.Atan2(a.Y - v.Y, a.X - v.X);
            var angB = Math.Atan2(b.Y - v.Y, b.X - v.X);
            // Normalises the turn to the range from -π to π so the arc takes the shorter way.
            // Example: angA of 170° and angB of -170° give -340°, which becomes +20°.
            var delta = angB - angA;
            while (delta > Math.PI) delta -= 2 * Math.PI;
            while (delta < -Math.PI) delta += 2 * Math.PI;
            // The arc radius is 30% of the shorter ray, but never less than 6.
            var r = Math.Max(6, Math.Min((a - v).Length, (b - v).Length) * 0.3);
            Pt At(double t) => new(v.X + r * Math.Cos(t), v.Y + r * Math.Sin(t));
            body.Add(
                new ShapeVis(
                    new PathGeo([new MoveSeg(At(angA)), new ArcSeg(r, delta > 0, At(angA + delta))]),
                    Zalvidor.Markups.Draw.Line(style)
                )
            );
            // The label sits on the bisector of the arc, 1.3 font sizes beyond the radius, shifted
            // half a font size in y.
            var bis = angA + delta / 2;
            var fs = Math.Max(8, style.FontSize);
            var lr = r + fs * 1.3;
            body.Add(
                new LabelVis(
                    new Pt(v.X + lr * Math.Cos(bis), v.Y + lr * Math.Sin(bis) + fs / 2),
                    MeasurementOf(m, ctx.Scale),
                    0,
                    style.Stroke,
                    fs
                )
            );
        }

        hit.Add(new Hit(new PolyGeo(P)));
    }

    public override List<PageHandle> Handles(Markup m) =>
        m.Points.Select((at, i) => new PageHandle($"p:{i}", at)).ToList();

    public override void Snap(Markup m, ISnapSink sink)
    {
        for (var i = 1; i < m.Points.Count; i++) sink.Seg(m.Points[i - 1], m.Points[i]);
    }

    public override bool Touches(Markup m, IHitKit hit) => hit.Poly(m.Points, false);

    /// <summary>
    /// Angles are written as a plain PolyLine with vertices, stroke colour and width only, and no
    /// intent.
    /// </summary>
    public override PdfSpec Pdf { get; } = new Spec();

    private sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.PolyLine;

        public override void Write(Markup m, IAnnotWriter w)
        {
            w.Vertices(m.Points);
            w.StrokeColor(m.Style.Stroke);
            w.Border(m.Style.Width);
        }
    }
}
