using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvidor.Model;

/// <summary>Tool IDs, defaults and geometry helpers for markups. Port of markups.mjs.</summary>
public static class Markups
{
    public const double ScaleMin = 0.1;
    public const double ScaleMax = 10;

    public static readonly IReadOnlyDictionary<MarkupType, TypeInfo> Types =
        new Dictionary<MarkupType, TypeInfo>
        {
            [MarkupType.Rect] = Shape("Rectangle") with { Box = true },
            [MarkupType.Ellipse] = Shape("Ellipse") with { Box = true },
            [MarkupType.Cloud] = Shape("Cloud") with { Box = true },
            [MarkupType.Line] = Shape("Line"),
            [MarkupType.Arrow] = Shape("Arrow"),
            [MarkupType.Arrow2] = Shape("Double Arrow"),
            [MarkupType.Span] = Shape("Span Direction"),
            [MarkupType.Polyline] = Shape("Polyline"),
            [MarkupType.Polygon] = Shape("Polygon", 3),
            [MarkupType.Ink] = Shape("Pen"),
            [MarkupType.Text] = Shape("Text Box", box: true) with 
            { TextBox = true, Border = BorderKind.Optional, StrokeIsBorder = true },
            [MarkupType.Callout] = Shape("Callout", 3) with 
            { TextBox = true, Border = BorderKind.Always, StrokeIsBorder = true },
            [MarkupType.CloudCallout] = Shape("Cloud Callout", 5) with 
            { TextBox = true, Border = BorderKind.Optional },
            [MarkupType.Highlight] = Shape("Highlight", box: true),
            [MarkupType.Underline] = Shape("Underline", box: true),
            [MarkupType.Strikeout] = Shape("Strikeout", box: true),
            [MarkupType.Length] = Shape("Length"),
            [MarkupType.Area] = Shape("Area", 3),
            [MarkupType.Perimeter] = Shape("Perimeter"),
            [MarkupType.Angle] = Shape("Angle", 3),
            [MarkupType.Radius] = Shape("Radius"),
            [MarkupType.Count] = Shape("Count", 1),
            [MarkupType.Stamp] = Shape("Stamp", box: true),
            [MarkupType.Image] = Shape("Image", box: true) with { OpacityOnly = true },
            [MarkupType.Link] = Shape("Link", box: true) with { OpacityOnly = true },
            [MarkupType.Viewport] = Shape("Viewport", box: true),
            [MarkupType.Table] = Shape("Table", box: true)
        };

    private static TypeInfo Shape(string subject, int minPoints = 2, bool box = false)
        => new(subject, minPoints, box, false, BorderKind.None, false, false);

    public static TypeInfo Info(MarkupType t) => Types[t];

    public static string DefaultSubject(MarkupType t) => Types[t].Subject;

    public static readonly IReadOnlySet<MarkupType> TextMarkupTypes =
        new HashSet<MarkupType> { MarkupType.Highlight, MarkupType.Underline, MarkupType.Strikeout };

    /// <summary>
    /// Derived from the Box flag, so it follows the Types table.
    /// </summary>
    public static readonly IReadOnlySet<MarkupType> BoxTypes =
        Types.Where(t => t.Value.Box).Select(t => t.Key).ToHashSet();

    public static bool HasTextBox(this MarkupType t) => Types[t].TextBox;

    public const double SingleLine = 1.15;

    /// <summary>Line spacing choices.</summary>
    public static readonly double[] LineHeights = { 1, 1.5, 2 };

    public static readonly IReadOnlySet<LineEnd> ArrowEnds =
        new HashSet<LineEnd> { LineEnd.ClosedArrow, LineEnd.OpenArrow, LineEnd.RClosedArrow, LineEnd.ROpenArrow };

    public static readonly IReadOnlySet<LineEnd> ClosedEnds =
        new HashSet<LineEnd> { LineEnd.Square, LineEnd.Circle, LineEnd.Diamond, LineEnd.ClosedArrow, LineEnd.RClosedArrow };

    /// <summary>Per-type default line endings.</summary>
    private static readonly Dictionary<MarkupType, LineEnd[]> TypeEnds =
        new Dictionary<MarkupType, LineEnd[]>
        {
            [MarkupType.Line] = new LineEnd[2],
            [MarkupType.Arrow] = new[] { LineEnd.None, LineEnd.ClosedArrow },
            [MarkupType.Arrow2] = new[] { LineEnd.ClosedArrow, LineEnd.ClosedArrow },
            [MarkupType.Polyline] = new LineEnd[2]
        };

    /// <summary>
    /// Only types with default endings take line endings.
    /// </summary>
    public static readonly IReadOnlySet<MarkupType> LineEndTypes = TypeEnds.Keys.ToHashSet();

    public static readonly IReadOnlySet<MarkupType> SymbolScaleTypes =
        new HashSet<MarkupType> { MarkupType.Span };

    public static readonly IReadOnlySet<MarkupType> LineStyleTypes =
        new HashSet<MarkupType>
        {
            MarkupType.Rect, MarkupType.Ellipse, MarkupType.Cloud, MarkupType.Polygon, MarkupType.Polyline,
            MarkupType.Line, MarkupType.Arrow, MarkupType.Arrow2, MarkupType.Span, MarkupType.Ink
        };

    public static readonly IReadOnlySet<MarkupType> FillOpacityTypes =
        new HashSet<MarkupType> { MarkupType.Rect, MarkupType.Ellipse, MarkupType.Cloud, MarkupType.Polygon };

    /// <summary>Copies <paramref name="from"/>'s fields into <paramref name="to"/>. Port of assignDoc.</summary>
    public static void Assign(Markup to, Markup from)
    {
        // Lists and style are shared by reference, not copied. Id, Created and Modified are not
        // copied, so the target keeps its identity and times.
        to.Page = from.Page; to.Type = from.Type; to.Points = from.Points;
        to.Style = from.Style; to.Text = from.Text; to.Comment = from.Comment;
        to.Subject = from.Subject; to.Author = from.Author; to.Status = from.Status;
        to.StatusBy = from.StatusBy; to.Locked = from.Locked; to.Replies = from.Replies;
        to.Layer = from.Layer; to.Strokes = from.Strokes; to.Quads = from.Quads;
        to.Knees = from.Knees; to.Rot = from.Rot; to.Angle = from.Angle;
        to.ImageId = from.ImageId; to.Scale = from.Scale; to.Cutouts = from.Cutouts;
        to.Depth = from.Depth; to.Seq = from.Seq;
        to.Link = from.Link; to.Redact = from.Redact; to.Table = from.Table;
        to.Cloudy = from.Cloudy; to.Outline = from.Outline;
    }

    /// <summary>Line ending pair: custom when set, otherwise per-type defaults.
    /// The one place ending defaults live, shared by artwork, snap, sidecar
    /// place/copy and the MCP spec.</summary>
    public static LineEnd[] LineEnds(MarkupType type, MarkupStyle s)
        => s.Endings ?? (TypeEnds.TryGetValue(type, out var ends) ? ends : new LineEnd[2]);

    /// <summary>Markup scale factor: finite, clamped to [0.1, 10] and rounded to 2
    /// decimals, so it can not turn export coordinates into junk (geometry NaNs) and values
    /// read back from settings or a sidecar normalize the same way. null means 1.</summary>
    public static double SizeFactor(double? v)
        => v is not { } x || !double.IsFinite(x) ? 1
            : Math.Round(Math.Min(ScaleMax, Math.Max(ScaleMin, x)) * 100, MidpointRounding.AwayFromZero) / 100;

    /// <summary>MarkupStyle.EndScales normalized to its two numbers, both 1 when unset
    /// (null means 1:1).</summary>
    public static double[] EndScalesOf(MarkupStyle s) => s.EndScales ?? new double[] { 1, 1 };

    /// <summary>Extra points a shape must hold so its rendered endings (arrowheads and
    /// open stops — the scaled glyph can stick out past the endpoint) keep inside the
    /// shape's saved bbox as well as inside the page, so PDF.js never clips them.</summary>
    public static double EndingsPad(MarkupType type, MarkupStyle s)
    {
        var ends = LineEnds(type, s);
        var scales = EndScalesOf(s);
        var reach = 0.0;
        // Only set ends count, each reaching 9 widths times its own end scale.
        for (var i = 0; i < 2; i++) if (ends[i] != LineEnd.None)
            reach = Math.Max(reach, 9 * s.Width * scales[i]);
        // Any set ending pads at least 10 points. At width 2 and end scale 1 the reach is 18,
        // giving a pad of 16; at width 1 the reach 9 minus 1 is raised to 10.
        return reach > 0 ? Math.Max(ScaleMax, reach - s.Width) : 0;
    }

    /// <summary>The override to record for a LineEnds choice: null when it equals
    /// the type's default, so type defaults track future changes.</summary>
    public static LineEnd[]? EndingsFor(MarkupType type, LineEnd[] ends)
        => TypeEnds.TryGetValue(type, out var d) && (d[0] != ends[0] || d[1] != ends[1])
            ? ends : null;

    /// <summary>
    /// The points that actually get drawn: spans and arrow/double-arrow lines shorten the
    /// ends for the arrowheads. Stored points and measurements keep their true length.
    /// </summary>
    public static List<Pt> SpanPoints(Markup m)
    {
        var a = m.Points[0];
        var b = m.Points[1];
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var len = Math.Sqrt(vx * vx + vy * vy);
        // A zero-length span still returns four points, so callers can index the tick ends.
        if (len == 0) return [a, a, b, b];
        var ux = vx / len;
        var uy = vy / len;
        // Tick length is 30% of the span, capped at 20 widths (width floored at 0.5), times
        // SymbolScale. For a 100-long line at width 1: min(30, 20) = 20. Each tick is turned 30
        // degrees off the line, about 17.32 along it and 10 across.
        var half = Math.Min(0.3 * len, 20 * Math.Max(m.Style.Width, 0.5)) * (m.Style.SymbolScale ?? 1);
        var c = Math.Cos(Math.PI / 6) * half;
        var s = Math.Sin(Math.PI / 6) * half;
        var bx = c * ux - s * uy;
        var by = c * uy + s * ux;
        return [new Pt(a.X + bx, a.Y + by), a, b, new Pt(b.X - bx, b.Y - by)];
    }

    /// <summary>Fill opacity for <paramref name="m"/>.</summary>
    public static double FillAlpha(Markup m)
        => HasTextBox(m.Type) ? m.Style.Opacity
            : m.Style.Opacity * (m.Style.FillOpacity ?? 1);

    /// <summary>
    /// True when the fill's own factor is below 1: Opacity for text-box types, FillOpacity (unset
    /// counts as 1) for the rest, matching FillAlpha.
    /// </summary>
    public static bool FillApart(this Markup m)
        => !HasTextBox(m.Type)
            ? (m.Style.FillOpacity ?? 1) < 1
            : m.Style.Opacity < 1;

    /// <summary>
    /// Text direction per clockwise quarter turn, indexed by Rot mod 4.
    /// </summary>
    private static readonly Pt[] TextDirs =
        { new(1, 0), new(0, 1), new(-1, 0), new(0, -1) };

    /// <summary>Text-box text turn in quarter turns: <see cref="Markup.Rot"/> combined
    /// with the page's visual <paramref name="matrix"/>, so the text reads against real
    /// page "up" (upright on landscape pages and under viewers bringing their own page
    /// rotation) while <see cref="Markup.Rot"/> keeps the plain clockwise meaning.
    /// Degrees clockwise relative to the box, for every consumer.</summary>
    public static int TextDegrees(this Markup m, Mat matrix)
    {
        if (m.Rot is not { } r) return 0;
        // Negative or large Rot values wrap to an index 0..3, e.g. -1 becomes 3.
        var d = TextDirs[((int)r % 4 + 4) % 4];
        var wx = matrix.B * d.X + matrix.D * d.Y;
        var wy = matrix.A * d.X + matrix.C * d.Y;
        // The box's text direction is put through the matrix and measured in quarter turns. The
        // double modulo keeps negative quotients in 0..3. With an identity matrix, Rot 1 gives d
        // (0, 1), atan2(1, 0) = pi/2, so 90; Rot 3 gives -pi/2, so -1, so 270.
        return ((int)Math.Round(Math.Atan2(wx, wy) / (Math.PI / 2), MidpointRounding.AwayFromZero) % 4 + 4) % 4 * 90;
    }

    /// <summary>Text color of a markup's style.</summary>
    public static string TextColorOf(this MarkupStyle s) => s.TextColor ?? s.Stroke;

    /// <summary>
    /// The stroke width the markup's Border setting draws with (0 = no border). Types
    /// without an editable border input: line-kind always strokes (the shape is the
    /// stroke), text box draws only when Style.Border is on, markup types cannot border.
    /// </summary>
    public static double BorderWidth(this Markup m)
    {
        var b = Types[m.Type].Border;
        // Always-bordered types draw at the style width; optional ones only when Style.Border is
        // true.
        return b == BorderKind.Always || (b == BorderKind.Optional && m.Style.Border == true)
            ? m.Style.Width : 0;
    }

    /// <summary>
    /// Everything form editing may change, as one string: the whole markup minus its
    /// page — an apply that leaves this unchanged is not recorded. Port of snapOf.
    /// </summary>
    public static string SnapOf(Markup m)
    {
        // The page must not count as an edit.
        var page = m.Page;
        // Page is zeroed on m itself and restored in finally, so even a failed write leaves the
        // page intact. m is changed for the length of the call.
        m.Page = 0;
        try { return Json.Write(m); }
        finally { m.Page = page; }
    }

    /// <summary>
    /// The text-box text inset from the border, in page points: fixed padding plus the
    /// border width, flush (left/top edge) when Style.Tight is on and there is no border.
    /// One place both the artwork and the text clip boxes use.
    /// </summary>
    public static Pt TextInset(this Markup m)
    {
        var t = BorderWidth(m);
        // Padding is 3 across and 2 down plus the border width, e.g. (4, 3) at width 1. Tight goes
        // flush only without a border.
        return m.Style.Tight == true && t == 0 ? new Pt(0, 0) : new Pt(3 + t, 2 + t);
    }

    /// <summary>Dash pattern of each dash style, in multiples of line width.</summary>
    private static readonly Dictionary<LineStyle, double[]> DashUnits =
        new Dictionary<LineStyle, double[]>
        {
            [LineStyle.Solid] = Array.Empty<double>(),
            [LineStyle.Dashed] = new double[] { 4, 2.5 },
            [LineStyle.Hidden] = new double[] { 2, 1.25 },
            [LineStyle.Dotted] = new double[] { 1, 1.6 },
            [LineStyle.DashDot] = new double[] { 6, 2, 1, 2 },
            [LineStyle.Center] = new double[] { 10, 2, 3, 2 },
            [LineStyle.Phantom] = new double[] { 10, 2, 2, 2, 2, 2 }
        };

    /// <summary>Dash pattern (absolute points) for a preset at a width. Port of dashPattern.</summary>
    public static double[] DashPattern(LineStyle? style, double width)
    {
        // Widths under 0.5 dash as if 0.5 wide, so a Dashed hairline still gets [2, 1.25]. At
        // width 2 Dashed is [8, 5].
        var u = Math.Max(width, 0.5);
        return DashUnits[style ?? LineStyle.Solid].Select(d => d * u).ToArray();
    }

    /// <summary>The pattern a rendered path gets; a zero width has none. Port of lineDashOf.</summary>
    public static double[] LineDash(MarkupStyle s, double width)
        => width <= 0 ? [] : s.DashArray ?? DashPattern(s.Dash, width);

    /// <summary>Recognizes a pattern as a named preset, ignoring width. Port of lineStyleOf.</summary>
    public static LineStyle? LineStyleOf(double[] dash, double width = 1)
    {
        // Empty or all-zero arrays draw solid, so they have no preset.
        if (!dash.Any(d => d > 0)) return null;
        var u = Math.Max(width, 0.5);
        // An odd-length dash array is read as repeated once to even length, e.g. [3] as [3, 3], so
        // even indexes are always dashes.
        var gaps = dash.Length % 2 == 1 ? dash.Concat(dash).ToArray() : dash;
        // Dash lengths in line-width units, width floored at 0.5 as in DashPattern.
        var on = gaps.Where((_, i) => i % 2 == 0).Select(x => x / u).ToArray();
        // Three or more dashes per cycle can only be Phantom. With two, a dot of 1.25 units or
        // less means DashDot, else Center.
        if (on.Length >= 3) return LineStyle.Phantom;
        if (on.Length == 2) return on.Min() <= 1.25 ? LineStyle.DashDot : LineStyle.Center;
        // A single dash: 1.25 units or less is Dotted. Under 3 units with a gap shorter than the
        // dash is Hidden, so [4, 2.5] at width 2 (2 units) is Hidden. Anything else is Dashed.
        return on[0] <= 1.25 ? LineStyle.Dotted
            : on[0] < 3 && gaps[1] < gaps[0] ? LineStyle.Hidden : LineStyle.Dashed;
    }

    /// <summary>
    /// Classifies an importer dash array: the preset plus the exact pattern to keep
    /// as a custom dash when it doesn't match the preset. Port of importedDash.
    /// </summary>
    public static (LineStyle? Style, double[]? Custom) ImportedDash(double[] dash, double width)
    {
        var style = LineStyleOf(dash, width);
        if (style is null) return (null, null);
        var pattern = DashPattern(style, width);
        var gaps = dash.Length % 2 == 1 ? dash.Concat(dash).ToArray() : dash;
        // Equal to the preset within 0.01 per entry means no custom pattern is kept.
        var matches = pattern.Length == gaps.Length
            && pattern.Select((x, i) => Math.Abs(x - gaps[i]) < 0.01).All(b => b);
        // A custom pattern is kept only with at most 12 entries, each finite in 0..1000, and every
        // dash longer than 0. Otherwise only the preset survives.
        var valid = gaps.Length <= 12
            && gaps.All(x => double.IsFinite(x) && x is >= 0 and <= 1000)
            && gaps.Where((_, i) => i % 2 == 0).All(x => x > 0);
        return (style, matches || !valid ? null
            : gaps.Select(x => Math.Round(x * 1000, MidpointRounding.AwayFromZero) / 1000).ToArray());
    }

    public static string NewId() => Guid.NewGuid().ToString();

    // -- Geometry -----------------------------------------------------------

    public static Box Bbox(IEnumerable<Pt> pts)
    {
        // No points give an inverted box of infinities.
        var x0 = double.PositiveInfinity;
        var y0 = double.PositiveInfinity;
        var x1 = double.NegativeInfinity;
        var y1 = double.NegativeInfinity;
        foreach (var p in pts)
        {
            if (p.X < x0) x0 = p.X;
            if (p.Y < y0) y0 = p.Y;
            if (p.X > x1) x1 = p.X;
            if (p.Y > y1) y1 = p.Y;
        }
        return new Box(x0, y0, x1, y1);
    }

    /// <summary>The box's two corners (text box, callout: from the tail).</summary>
    public static List<Pt> BoxCorners(this Markup m) => m.Type switch
    {
        MarkupType.Callout => m.Points.GetRange(1, 2),
        MarkupType.CloudCallout => m.Points.GetRange(2, 2),
        _ => m.Points.GetRange(m.Points.Count - 2, 2)
    };

    /// <summary>Cloud corner-bump radius: scales with stroke width, floored so the
    /// free-form cloud stays small at thin strokes. Shared by render and PDF export.</summary>
    public static double CloudRadius(double width) => Math.Max(5, width * 3);

    /// <summary>CloudRadius scaled by the cloud's per-cloud Cloudy multiplier.</summary>
    public static double CloudyRadius(this Markup m)
        => CloudRadius(m.Style.Width) * Math.Max(1, m.Cloudy ?? 1);

    /// <summary>
    /// A cloud callout's leader: a straight line from a bumped point on the cloud edge
    /// out to the tip, then into the nearest edge midpoint of its box — three points.
    /// </summary>
    public static List<Pt> CloudLeader(this Markup m)
    {
        // Points 0 and 1 span the cloud box and point 4 is the tip.
        var c = Bbox(m.Points.Take(2));
        var tip = m.Points[4];
        var edge = m.Outline is { } o
            ? OutlineEdgePoint(o, tip, CloudyRadius(m))
            : CloudEdgePoint(c, tip, CloudyRadius(m));
        return [edge, tip, CalloutKnee(tip, Bbox(BoxCorners(m)))];
    }

    /// <summary>
    /// The outline of a free-form cloud, for testing the tip against it: the outline
    /// for an irregular shape, else the 4 corners of its bbox.
    /// </summary>
    public static List<Pt> CloudOutline(this Markup m)
    {
        if (m.Outline is { } o) return o;
        var c = Bbox(m.Points.Take(2));
        return new List<Pt> { new(c.X0, c.Y0), new(c.X1, c.Y0), new(c.X1, c.Y1), new(c.X0, c.Y1) };
    }

    /// <summary>Where a cloud's outline points go when the cloud moves to box <paramref name="to"/>: each follows its relative position in <paramref name="from"/>.</summary>
    public static List<Pt> MapOutline(IEnumerable<Pt> o, IEnumerable<Pt> from, IEnumerable<Pt> to)
    {
        var f = Bbox(from);
        var t = Bbox(to);
        // A zero-width or zero-height source box scales that axis by 1, so points only shift.
        var sx = f.X1 - f.X0 != 0 ? (t.X1 - t.X0) / (f.X1 - f.X0) : 1;
        var sy = f.Y1 - f.Y0 != 0 ? (t.Y1 - t.Y0) / (f.Y1 - f.Y0) : 1;
        return o.Select(p => new Pt(t.X0 + (p.X - f.X0) * sx, t.Y0 + (p.Y - f.Y0) * sy)).ToList();
    }

    /// <summary>
    /// The point on the cloud's outline a leader leaves from: the outline point
    /// nearest <paramref name="p"/>, pushed a cloudy bump outward along the outward
    /// normal of the edge it lies on.
    /// </summary>
    private static Pt OutlineEdgePoint(List<Pt> o, Pt p, double r)
    {
        var best = o[0];
        var bestD = double.PositiveInfinity;
        double nx = 0, ny = 0;
        // Twice the signed area (shoelace sum). Its sign gives the outline's winding and so which
        // perpendicular of an edge faces away from the interior, for either winding.
        double area2 = 0;
        for (var k = 0; k < o.Count; k++)
        {
            var a = o[k];
            var b = o[(k + 1) % o.Count];
            area2 += a.X * b.Y - b.X * a.Y;
        }
        for (var k = 0; k < o.Count; k++)
        {
            var a = o[k];
            var b = o[(k + 1) % o.Count];
            var ex = b.X - a.X;
            var ey = b.Y - a.Y;
            var len2 = ex * ex + ey * ey;
            // Projection of p onto the edge, clamped to the segment. A zero-length edge uses its
            // start point.
            var t = len2 != 0 ? Math.Min(1, Math.Max(0, ((p.X - a.X) * ex + (p.Y - a.Y) * ey) / len2)) : 0;
            var q = new Pt(a.X + ex * t, a.Y + ey * t);
            var d = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            if (d < bestD)
            {
                bestD = d;
                best = q;
                var len = Math.Sqrt(len2);
                // Avoids dividing by zero on a zero-length edge; the normal then comes out as (0,
                // 0) and the point gets no push.
                if (len == 0) len = 1;
                (nx, ny) = area2 > 0 ? (ey / len, -ex / len) : (-ey / len, ex / len);
            }
        }
        // The push is 0.8 of a bump radius, not a whole one.
        var off = r * 0.8;
        return new Pt(best.X + nx * off, best.Y + ny * off);
    }

    /// <summary>
    /// The point on the cloud box's boundary that a leader leaves from: the boundary
    /// point nearest <paramref name="p"/>, then pushed outward by the bump's height
    /// there so it lands on the cloud's scalloped edge.
    /// </summary>
    public static Pt CloudEdgePoint(Box b, Pt p, double r)
    {
        var q = BoxEdgePoint(b, p);
        // A corner point counts as lying on the top or bottom edge.
        var top = q.Y == b.Y0 || q.Y == b.Y1;
        var span = top ? b.X1 - b.X0 : b.Y1 - b.Y0;
        var along = top ? q.X - b.X0 : q.Y - b.Y0;
        const double gap = 1.6, skew = 1.05;
        // Bump count is span / (1.6 r) rounded to nearest, at least 1, so the bumps fill the edge
        // exactly.
        var n = Math.Max(1, (int)Math.Floor(span / (r * gap) + 0.5));
        var step = span / n;
        var half = step / 2;
        var h = skew * half;
        // Offset from the centre of the bump that q falls in. Capping the index at n - 1 keeps a
        // point at along == span inside the last bump instead of starting an extra one.
        var u = along - Math.Min(n - 1, Math.Floor(along / step)) * step - half;
        // Height of an arc of radius h over the bump minus its height at the bump's ends, so the
        // push is 0 where two bumps meet and largest mid-bump. With span 80 and r 5: n is 10, step
        // 8, h 4.2, and at a bump centre the push is about 4.2 - 1.28 = 2.92.
        var probe = Math.Sqrt(Math.Max(0, h * h - u * u)) - Math.Sqrt(Math.Max(0, h * h - step * step / 4));
        if (top)
            return new Pt(q.X, q.Y == b.Y0 ? q.Y - probe : q.Y + probe);
        return new Pt(q.X == b.X0 ? q.X - probe : q.X + probe, q.Y);
    }

    /// <summary>
    /// Regular markups for one cloud callout: its cloud (carrying the shape's
    /// comment, and for an irregular outline a polygon keeping Cloudy), the callout's
    /// box as a text box, and the leader as a plain polyline. The cloud keeps the
    /// callout's id; leader and text box get ids derived from it.
    /// </summary>
    public static (Markup Cloud, Markup Leader, Markup Text) CloudCalloutParts(this Markup m)
    {
        // Cloud/leader/text differ only in geometry, text and look; whatever neither
        // part re-sets else stays on the source, so a field added later doesn't drift.
        Markup Base()
        {
            // Comment and knee overrides are cleared on every part; only the cloud gets the
            // comment back.
            var p = m.Clone();
            p.Comment = "";
            p.Knees = null;
            return p;
        }
        var s = m.Style;
        var cloud = Base();
        cloud.Comment = m.Comment;
        cloud.Outline = null;
        cloud.Text = "";
        if (m.Outline is { } o)
        {
            cloud.Type = MarkupType.Polygon;
            cloud.Points = new List<Pt>(o);
            // An irregular cloud becomes a polygon that keeps its bump size, 1 when unset.
            cloud.Cloudy = m.Cloudy ?? 1;
        }
        else
        {
            cloud.Type = MarkupType.Cloud;
            cloud.Points = new List<Pt>(m.Points.Take(2));
            cloud.Cloudy = null;
        }
        // The cloud's style is rebuilt, so text-look fields do not reach it.
        cloud.Style = new MarkupStyle
        {
            Stroke = s.Stroke, Fill = s.Fill, Width = s.Width, Opacity = s.Opacity,
            FontSize = s.FontSize
        };
        var leader = Base();
        leader.Outline = null;
        leader.Cloudy = null;
        // Suffixed ids keep leader and text tied to the callout, whose id the cloud keeps.
        leader.Id = m.Id + "-leader";
        leader.Type = MarkupType.Polyline;
        leader.Points = CloudLeader(m);
        leader.Style = new MarkupStyle
        {
            Stroke = s.Stroke, Fill = null, Width = s.Width, Opacity = s.Opacity,
            FontSize = s.FontSize
        };
        leader.Text = "";
        var text = Base();
        text.Outline = null;
        text.Cloudy = null;
        text.Id = m.Id + "-text";
        text.Type = MarkupType.Text;
        text.Points = BoxCorners(m);
        // The text box draws with the callout's box fill and box opacity, at opacity 1 when there
        // is no box fill. The box fields are then cleared since a text box uses Fill and Opacity.
        var style = s.Clone();
        style.Fill = s.BoxFill;
        style.Opacity = s.BoxFill is null ? 1 : s.BoxOpacity ?? 1;
        style.BoxFill = null;
        style.BoxOpacity = null;
        text.Style = style;
        return (cloud, leader, text);
    }

    /// <summary>The badge's box: under the markup's bottom-left, its height growing down.</summary>
    public static List<Pt> SeqTagBox(Markup m)
    {
        var a = Bbox(AllPoints(m));
        var fs = Math.Max(8, m.Style.FontSize);
        // Width is estimated at 0.62 font sizes per character plus 6: "12" at size 10 is 18.4 wide
        // and 15 high, 2 points below the markup.
        var w = (m.Seq ?? "").Length * fs * 0.62 + 6;
        var h = fs + 5;
        return [new Pt(a.X0, a.Y1 + 2), new Pt(a.X0 + w, a.Y1 + 2 + h)];
    }

    /// <summary>The sequence badge for <paramref name="m"/> as a regular text markup (review panel rows).</summary>
    public static Markup SeqTagMarkup(Markup m) => new()
    {
        Id = m.Id + "-seq",
        Page = m.Page,
        Type = MarkupType.Text,
        Points = SeqTagBox(m),
        Text = m.Seq ?? "",
        Comment = "",
        Subject = m.Subject,
        Author = m.Author,
        Created = m.Created,
        Modified = m.Modified,
        Style = new MarkupStyle
        {
            Stroke = m.Style.Stroke,
            Fill = "#ffffff",
            Width = 0.75,
            Opacity = 1,
            FontSize = Math.Max(8, m.Style.FontSize),
            Border = true,
            TextColor = m.Style.Stroke,
            Align = TextAlign.Center
        }
    };

    /// <summary>All arrow/tip points: the first tip, then the extra tips.</summary>
    public static List<Pt> CalloutTips(this Markup m)
    {
        // Callout points: tip, two box corners, then any extra tips.
        var tips = new List<Pt> { m.Points[0] };
        tips.AddRange(m.Points.Skip(3));
        return tips;
    }

    /// <summary>
    /// The knee from where a leader leaves the box to its tip (render/PDF form;
    /// <see cref="Markup.Knees"/> overrides it per point): the midpoint of the box
    /// edge nearest the tip.
    /// </summary>
    public static Pt CalloutKnee(Pt tip, Box b) =>
        new Pt[]
        {
            new((b.X0 + b.X1) / 2, b.Y0), new((b.X0 + b.X1) / 2, b.Y1),
            new(b.X0, (b.Y0 + b.Y1) / 2), new(b.X1, (b.Y0 + b.Y1) / 2)
        }.MinBy(e => (e - tip).Length);

    /// <summary>
    /// The box boundary point for p: p clamped into the box, and when that lies
    /// inside, moved onto the nearest edge.
    /// </summary>
    public static Pt BoxEdgePoint(Box b, Pt p)
    {
        var x = Math.Min(b.X1, Math.Max(b.X0, p.X));
        var y = Math.Min(b.Y1, Math.Max(b.Y0, p.Y));

        // Only a point strictly inside gets moved. Points outside are already on the boundary
        // after clamping. Ties go to left, right, top, bottom in that order.
        if (x > b.X0 && x < b.X1 && y > b.Y0 && y < b.Y1)
        {
            var dists = new[] { x - b.X0, b.X1 - x, y - b.Y0, b.Y1 - y };
            var edge = Array.IndexOf(dists, dists.Min());
            if (edge == 0) x = b.X0;
            else if (edge == 1) x = b.X1;
            else if (edge == 2) y = b.Y0;
            else y = b.Y1;
        }
        return new Pt(x, y);
    }

    /// <summary>A point in the box's 0..1 coordinates: its edge point, relative to the edges (degenerate lines take 0).</summary>
    public static Pt ToBoxRelative(Box b, Pt p)
    {
        var e = BoxEdgePoint(b, p);
        var w = b.X1 - b.X0;
        var h = b.Y1 - b.Y0;
        // A zero-width or zero-height box divides by 1, so that coordinate becomes 0.
        return new Pt(
            (e.X - b.X0) / (w != 0 ? w : 1),
            (e.Y - b.Y0) / (h != 0 ? h : 1));
    }

    /// <summary>
    /// Knee points for the callout's tips, absolute: <see cref="Markup.Knees"/> where
    /// set (holes from removals), the default inward knee elsewhere.
    /// </summary>
    public static List<Pt> CalloutKnees(this Markup m)
    {
        var b = Bbox(BoxCorners(m));
        // Knees entries are box fractions; a null entry or one past the list falls back to the
        // nearest edge midpoint.
        return CalloutTips(m).Select((t, i) =>
            m.Knees is { } ks && i < ks.Count && ks[i] is { } k
                ? new Pt(b.X0 + k.X * (b.X1 - b.X0), b.Y0 + k.Y * (b.Y1 - b.Y0))
                : CalloutKnee(t, b)).ToList();
    }

    /// <summary>
    /// Removes tip <paramref name="k"/> (0 = the first tip) from a callout, together
    /// with its knee override. No-op on the last tip.
    /// </summary>
    public static void RemoveCalloutArrow(Markup m, int k)
    {
        var tips = CalloutTips(m);
        // The last tip and out-of-range k are ignored.
        if (tips.Count < 2 || k < 0 || k >= tips.Count) return;
        // Knee overrides are aligned one per tip; missing entries become null so both lists lose
        // the same index.
        var knees = tips.Select<Pt, Pt?>((_, i) => m.Knees is { } ks && i < ks.Count ? ks[i] : null).ToList();
        tips.RemoveAt(k);
        knees.RemoveAt(k);
        // Points layout: first tip, the two box corners, then the extra tips.
        m.Points = [tips[0], m.Points[1], m.Points[2], .. tips.Skip(1)];
        // A list of only holes is stored as null.
        m.Knees = knees.Any(x => x.HasValue) ? knees : null;
    }

    /// <summary>
    /// The next arrow's tip (absolute) and knee (box-relative): the new tip swings the
    /// last one around its knee (straight up if degenerate), trying angles until it has
    /// clearance from the other tips and stays outside the box; the knee is the last
    /// tip's knee.
    /// </summary>
    public static (Pt Tip, Pt Knee) NextCalloutArrow(Markup m)
    {
        var tips = CalloutTips(m);
        var knees = CalloutKnees(m);
        var b = Bbox(BoxCorners(m));
        var tip = tips[^1];
        var k = knees[^1];

        // The 0.5 inset keeps points on or next to the border from counting as inside.
        bool Inside(Pt s) => s.X > b.X0 + 0.5 && s.X < b.X1 - 0.5
            && s.Y > b.Y0 + 0.5 && s.Y < b.Y1 - 0.5;

        bool CrossesBox(Pt u)
        {
            // Samples 20 points from the knee out to the candidate. The knee itself is skipped
            // because it sits on the box edge.
            for (var i = 1; i <= 20; i++)
                if (Inside(new Pt(k.X + (u.X - k.X) * i / 20, k.Y + (u.Y - k.Y) * i / 20)))
                    return true;
            return false;
        }

        double Clear(Pt q) => tips.Min(t => (t - q).Length);

        var dx = tip.X - k.X;
        var dy = tip.Y - k.Y;
        // A knee-to-tip segment shorter than 10 points is swapped for one 60 points straight up to
        // swing around.
        if (Math.Sqrt(dx * dx + dy * dy) < ScaleMax) { dx = 0; dy = -60; }
        var segLen = Math.Sqrt(dx * dx + dy * dy);
        var newTip = default(Pt?);
        var best = -1.0;

        // Angles are tried nearest first, alternating sides. The first candidate clear of every
        // tip by half the segment length wins; otherwise the clearest one that does not cross the
        // box.
        foreach (var d in new[] { 35, -35, 70, -70, 105, -105, 140, -140, 180 })
        {
            var rad = d * Math.PI / 180;
            var cos = Math.Cos(rad);
            var sin = Math.Sin(rad);
            var cand = new Pt(k.X + dx * cos - dy * sin, k.Y + dx * sin + dy * cos);
            if (CrossesBox(cand)) continue;
            var clear = Clear(cand);
            if (clear >= segLen * 0.5) { newTip = cand; break; }
            if (clear > best) { newTip = cand; best = clear; }
        }

        // When every angle crosses the box, the unturned offset is used with 20 added to y.
        var tipPt = newTip ?? new Pt(k.X + dx, k.Y + dy + 20);
        // Knees are stored box-relative, so they follow the box when it moves or resizes.
        return (tipPt, ToBoxRelative(b, k));
    }

    /// <summary>Every drawn point of a markup, for bbox/hit-testing.</summary>
    public static List<Pt> AllPoints(this Markup m)
    {
        if (m.Type == MarkupType.Ink && m.Strokes is { } strokes)
            return strokes.SelectMany(s => s).ToList();
        if (m.Quads is { } qs)
            return qs.SelectMany(q => q).ToList();
        // Quads and ink strokes come before the angle test. Null, 0 and NaN angles fall through.
        return m.Angle is > 0 or < 0 ? ShapeOutline(m)
            : m.Type == MarkupType.Span && m.Points.Count == 2 ? SpanPoints(m)
            : m.Points;
    }

    /// <summary>Angle normalized to [0, 360), rounded to two decimals so it round-trips
    /// through a sidecar unchanged.</summary>
    public static double NormDegrees(double deg)
    {
        // Adding 0.5 before Floor rounds halves up: -90 becomes 270, and 359.996 rounds to 360,
        // stored as 0.
        var d = Math.Floor(((deg % 360 + 360) % 360) * 100 + 0.5) / 100;
        return d == 360 ? 0 : d;
    }

    /// <summary>Points rotated around (c) by <paramref name="deg"/> degrees (visual axes).</summary>
    public static List<Pt> TurnPts(IEnumerable<Pt> pts, Pt c, double deg)
    {
        if (deg == 0) return pts.ToList();
        var rad = deg * Math.PI / 180;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        return pts.Select(p => new Pt(
            c.X + (p.X - c.X) * cos - (p.Y - c.Y) * sin,
            c.Y + (p.X - c.X) * sin + (p.Y - c.Y) * cos)).ToList();
    }

    public static Pt BoxCentre(Markup m)
    {
        var b = Bbox(BoxCorners(m));
        return new Pt((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2);
    }

    /// <summary>
    /// Rectangle-class outline corners: the bbox rotated about its centre by the angle
    /// (page points; the angle is in visual/screen terms).
    /// </summary>
    public static List<Pt> ShapeOutline(Markup m)
    {
        var b = Bbox(BoxCorners(m));
        var pts = new List<Pt> { new(b.X0, b.Y0), new(b.X1, b.Y0), new(b.X1, b.Y1), new(b.X0, b.Y1) };
        if (m.Angle is not { } deg || deg == 0) return pts;
        return TurnPts(pts, new Pt((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2), deg);
    }

    public static readonly IReadOnlySet<MarkupType> AngleTypes =
        new HashSet<MarkupType> { MarkupType.Rect, MarkupType.Ellipse, MarkupType.Cloud };

    public static readonly IReadOnlySet<MarkupType> RotateTypes =
        new HashSet<MarkupType>(AngleTypes.Concat(new[]
        {
            MarkupType.Line, MarkupType.Arrow, MarkupType.Arrow2, MarkupType.Span, MarkupType.Polyline,
            MarkupType.Polygon, MarkupType.Ink, MarkupType.Length, MarkupType.Area, MarkupType.Perimeter,
            MarkupType.Angle, MarkupType.Radius
        }));

    /// <summary>
    /// Resizing a turned box: <paramref name="q"/> is dragged in page coords while the
    /// moved corner's y is locked (edge drag) to its page y or its x (corner drag) to
    /// its page x; the opposite corner stays put. Both follow the pointer, and the box
    /// always keeps its angle — the bbox edges with that (visual) angle always go
    /// dragged corner → rendered corner. Under 90° that opposite corner is the fixed
    /// one, so points[0]/[1] are unchanged.
    /// </summary>
    public static void ResizeTurnedBox(Markup m, int ix, int iy, Pt q)
    {
        var deg = m.Angle ?? 0;
        var opp = m.Points[1 - ix]; // x kept: the opposite corner's x (kept if no x move)
        // Where the fixed opposite corner is drawn now, after turning about the current box
        // centre.
        var corner = TurnPts(new[] { new Pt(opp.X, m.Points[1 - iy].Y) }, BoxCentre(m), deg)[0];
        var mid = new Pt((corner.X + q.X) / 2, (corner.Y + q.Y) / 2);
        // Turning the dragged point and the drawn fixed corner back about their midpoint gives an
        // unturned box centred on that midpoint. Turned by deg about its own centre, it puts both
        // corners back where they appear on screen, so the box keeps its angle. ix and iy must
        // each be 0 or 1.
        var v = TurnPts(new[] { q, corner }, mid, -deg);
        // Points is changed in place, so any holder of this list sees the resize.
        m.Points[ix] = m.Points[ix] with { X = v[0].X };
        m.Points[iy] = m.Points[iy] with { Y = v[0].Y };
        m.Points[1 - ix] = m.Points[1 - ix] with { X = v[1].X };
        m.Points[1 - iy] = m.Points[1 - iy] with { Y = v[1].Y };
    }

    /// <summary>
    /// Rectangle-class markups: set the angle so the visual rotation is <paramref name="deg"/>
    /// off the orig markup's angle (the orig angle is not turned); the bbox and corner points
    /// are derived on render (<see cref="ShapeOutline"/>), the straight-line types turn their points.
    /// </summary>
    public static void RotateMarkup(Markup m, Markup orig, Pt c, double deg)
    {
        // Box types keep their points unturned: the box moves so its centre follows the turn, and
        // the turn goes into Angle. orig is the base each time, so repeated calls during a drag do
        // not add up.
        if (AngleTypes.Contains(orig.Type))
        {
            var o = BoxCentre(orig);
            var t = TurnPts(new[] { o }, c, deg)[0];
            var d = t - o;
            m.Points = orig.Points.Select(p => p + d).ToList();
            var a = NormDegrees((orig.Angle ?? 0) + deg);
            // A zero angle is stored as unset.
            m.Angle = a == 0 ? null : a;
            return;
        }
        m.Points = TurnPts(orig.Points, c, deg);
        if (orig.Strokes is { } s)
            m.Strokes = s.Select(p => TurnPts(p, c, deg)).ToList();
        if (orig.Cutouts is { } cu)
            m.Cutouts = cu.Select(p => TurnPts(p, c, deg)).ToList();
    }

    /// <summary>
    /// The display point for rotation: the box center for Rect/Ellipse/Cloud but the
    /// drawn points' bbox center for the others. Ink uses the visible strokes.
    /// </summary>
    public static Pt RotationCentre(Markup m)
    {
        if (AngleTypes.Contains(m.Type)) return BoxCentre(m);
        var b = Bbox(AllPoints(m));
        return new Pt((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2);
    }

    public static Markup CopyMarkup(Markup m, int page, Pt d, string author)
    {
        var p = m.Clone();
        var t = Iso.Now();
        p.Id = NewId();
        p.Page = page;
        p.Points = Shift(p.Points, d);
        if (p.Strokes is { } s)
            p.Strokes = s.Select(g => Shift(g, d)).ToList();
        if (p.Quads is { } q)
            p.Quads = q.Select(g => Shift(g, d)).ToList();
        if (p.Cutouts is { } cu)
            p.Cutouts = cu.Select(g => Shift(g, d)).ToList();
        // Knees are box fractions, so they need no shift.
        if (p.Outline is { } o) p.Outline = Shift(o, d);
        // A copy starts without redaction, review state, lock, replies or sequence badge, owned by
        // the new author.
        p.Redact = null;
        p.Status = null;
        p.StatusBy = null;
        p.Locked = null;
        p.Replies = null;
        p.Seq = null;
        p.Author = author;
        p.Created = p.Modified = t;
        return p;
    }

    /// <summary>
    /// Markup transformed for a re-laid-out page (scale s, offset (e, f)): points,
    /// strokes, quads, cutouts, outline and redaction area, plus the line width,
    /// font size and measurement scale when s isn't 1.
    /// </summary>
    public static Markup RemapMarkup(Markup m, double s, double e, double f)
    {
        // Page mapping x' = s x + e, y' = s y + f.
        List<Pt> Map(IEnumerable<Pt> pts) => pts.Select(p => new Pt(s * p.X + e, s * p.Y + f)).ToList();
        var p = m.Clone();
        p.Points = Map(p.Points);
        if (p.Strokes is { } st) p.Strokes = st.Select(Map).ToList();
        if (p.Quads is { } q) p.Quads = q.Select(Map).ToList();
        if (p.Cutouts is { } cu) p.Cutouts = cu.Select(Map).ToList();
        if (p.Outline is { } o) p.Outline = Map(o);
        if (p.Redact is { } r) p.Redact = Map(r);
        // At scale 1 sizes are left as they are.
        if (s != 1)
        {
            p.Style.Width *= s;
            p.Style.FontSize *= s;
            if (p.Scale is { } sc) p.Scale = Measure.DrawnAt(sc, s, 1);
        }
        return p;
    }

    private static List<Pt> Shift(IEnumerable<Pt> pts, Pt d)
        => pts.Select(p => p + d).ToList();

    /// <summary>
    /// A cloud callout built from a cloud and a callout, or null if they
    /// don't pair. <paramref name="cl"/> picks the tip (the callout's points when
    /// empty). The callout's text look carries onto the new markup.
    /// </summary>
    public static Markup? CloudCalloutOf(Markup cloud, Markup callout, IReadOnlyList<Pt> cl)
    {
        var outline = cloud.Points;
        // A cloud needs at least 3 outline points and the callout its tip and two corners.
        if (outline.Count < 3 || callout.Points.Count < 3) return null;
        var b = Bbox(outline);
        // Four points sitting on the bbox corners (within 0.01) make a plain box cloud; any other
        // outline is kept as Outline.
        var corners = outline.Count == 4 && b.X1 > b.X0 && b.Y1 > b.Y0
            && outline.All(p => (Near(p.X, b.X0) || Near(p.X, b.X1))
                && (Near(p.Y, b.Y0) || Near(p.Y, b.Y1)));
        // With more than two points in cl the tip is cl[1], else its last point, and with none the
        // callout's first tip.
        var tip = cl.Count > 2 ? cl[1] : cl.Count > 0 ? cl[^1] : callout.Points[0];
        var opts = callout.Style;
        var m = cloud.Clone();
        m.Type = MarkupType.CloudCallout;
        m.Points = [new Pt(b.X0, b.Y0), new Pt(b.X1, b.Y1),
            callout.Points[1], callout.Points[2], tip];
        m.Text = callout.Text;
        if (callout.Rot is { } cr) m.Rot = callout.Rot;
        m.Style = new MarkupStyle
        {
            Stroke = cloud.Style.Stroke, Fill = null, Width = cloud.Style.Width,
            Opacity = cloud.Style.Opacity, FontSize = opts.FontSize,
            TextColor = TextColorOf(opts),
            Border = opts.Width > 0,
            Bold = opts.Bold == true ? true : null,
            Italic = opts.Italic == true ? true : null,
            Align = opts.Align, Dash = opts.Dash, DashArray = opts.DashArray
        };
        if (!corners) m.Outline = new List<Pt>(outline);
        m.Knees = null;
        // The callout's review status carries over only when the cloud has none.
        if (m.Status is null && callout.Status is { } s)
        {
            m.Status = callout.Status;
            m.StatusBy = callout.StatusBy;
        }
        // Replies are merged, the cloud's first.
        if (callout.Replies?.Count is > 0)
            m.Replies = [.. cloud.Replies ?? [], .. callout.Replies];
        return m;
    }

    internal static bool Near(double x, double y) => Math.Abs(x - y) < 0.01;
}
