using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Zalvidor.Markups;

namespace Zalvidor.Desktop.Viewer;

public static class VisRenderer
{
    /// <summary>
    /// Shared cache of brushes keyed by colour and opacity; every access goes through the lock
    /// below.
    /// </summary>
    private static readonly Dictionary<string, IImmutableSolidColorBrush> brushes = new();
    private static readonly FontFamily Helvetica = Zalvidor.Desktop.Ui.FontLook.Helvetica;
    private static readonly Typeface Helv = new(Helvetica);
    /// Source for raster page previews, keyed by image name; null for markup without pixels.
    public static Func<string, Bitmap?> PictureOf = _ => null;

    public static IImmutableSolidColorBrush Brush(string hex, double opacity = 1)
    {
        // Full opacity uses the bare colour as the key, so Brush(h) and Brush(h, 1) share one
        // entry. Otherwise opacity is rounded to three decimals, e.g. "#ff0000/0.500", so 0.5 and
        // 0.5001 share an entry.
        var key = opacity >= 1 ? hex : $"{hex}/{opacity:F3}";
        lock (brushes)
        {
            if (brushes.TryGetValue(key, out var b)) return b;
            // A 9-character colour is read as #RRGGBBAA and reordered to the #AARRGGBB form
            // Color.Parse takes, e.g. "#11223344" becomes "#44112233".
            var c = Color.Parse(hex.Length == 9 ? "#" + hex.Substring(7, 2) + hex.Substring(1, 6) : hex);
            return brushes[key] = new ImmutableSolidColorBrush(c, opacity);
        }
    }

    /// <summary>
    /// Negative rectangle sizes clamp to zero. An ellipse rotates about its own centre. An unknown
    /// geometry yields an empty StreamGeometry, so it draws nothing.
    /// </summary>
    public static Geometry GeometryOf(Geo g) => g switch
    {
        LineGeo l => new LineGeometry(P(l.A), P(l.B)),
        RectGeo r => r.R > 0
            ? RoundRect(new Rect(r.X, r.Y, Math.Max(0, r.W), Math.Max(0, r.H)), r.R)
            : new RectangleGeometry(new Rect(r.X, r.Y, Math.Max(0, r.W), Math.Max(0, r.H))),
        EllipseGeo e => new EllipseGeometry(new Rect(e.C.X - e.Rx, e.C.Y - e.Ry, 2 * e.Rx, 2 * e.Ry))
            { Transform = e.RotateDeg != 0 ? new RotateTransform(e.RotateDeg, e.C.X, e.C.Y) : null },
        PolyGeo p => Poly(p),
        PathGeo p => Path(p),
        _ => new StreamGeometry()
    };

    private static Point P(Zalvidor.Model.Pt p) => new(p.X, p.Y);

    private static Geometry RoundRect(Rect r, double rad)
    {
        // Radius is capped at half the shorter side so opposite arcs never overlap, e.g. a 10 x 4
        // rect with radius 5 gets radius 2.
        rad = Math.Min(rad, Math.Min(r.Width, r.Height) / 2.0);
        var g = new StreamGeometry();
        using var c = g.Open();
        var rr = new Size(rad, rad);
        // The figure starts just after the top-left corner and runs clockwise, one straight edge
        // then one corner arc per side.
        c.BeginFigure(new Point(r.Left + rad, r.Top), true);
        c.LineTo(new Point(r.Right - rad, r.Top), true);
        c.ArcTo(new Point(r.Right, r.Top + rad), rr, 0, false, SweepDirection.Clockwise, true);
        c.LineTo(new Point(r.Right, r.Bottom - rad), true);
        c.ArcTo(new Point(r.Right - rad, r.Bottom), rr, 0, false, SweepDirection.Clockwise, true);
        c.LineTo(new Point(r.Left + rad, r.Bottom), true);
        c.ArcTo(new Point(r.Left, r.Bottom - rad), rr, 0, false, SweepDirection.Clockwise, true);
        c.LineTo(new Point(r.Left, r.Top + rad), true);
        c.ArcTo(new Point(r.Left + rad, r.Top), rr, 0, false, SweepDirection.Clockwise, true);
        c.EndFigure(true);
        return g;
    }

    private static Geometry Poly(PolyGeo p)
    {
        var g = new StreamGeometry();
        // Returns before Open, so an empty polygon never opens a figure.
        if (p.Pts.Count == 0) return g;
        using var c = g.Open();
        c.BeginFigure(P(p.Pts[0]), p.Closed);
        for (var i = 1; i < p.Pts.Count; i++) c.LineTo(P(p.Pts[i]));
        c.EndFigure(p.Closed);
        return g;
    }

    private static Geometry Path(PathGeo pg)
    {
        var g = new StreamGeometry();
        using var c = g.Open();
        c.SetFillRule(pg.EvenOdd ? FillRule.EvenOdd : FillRule.NonZero);
        // PDF paths may omit a trailing close; Avalonia's StreamGeometryContext
        // throws if a figure is abandoned open, which would suppress the whole
        // overlay. Close each open subpath before the next begins.
        bool open = false, closed = false;
        for (var i = 0; i < pg.Segs.Count; i++)
        {
            switch (pg.Segs[i])
            {
                case MoveSeg move:
                    // Ends the previous subpath with the closed flag worked out when it began.
                    if (open) c.EndFigure(closed);
                    // Does this subpath close before the next move / end?
                    closed = false;
                    // Scans ahead only up to the next move. CloseSeg has no case of its own;
                    // closing is applied only through this flag.
                    for (var j = i + 1; j < pg.Segs.Count && pg.Segs[j] is not MoveSeg; j++)
                        if (pg.Segs[j] is CloseSeg) { closed = true; break; }
                    c.BeginFigure(P(move.To), closed);
                    open = true;
                    break;
                case LineSeg line:
                    // Segments before the first move have no figure to join and are dropped.
                    if (!open) break;
                    c.LineTo(P(line.To));
                    break;
                case ArcSeg arc:
                    // ArcTo needs a current point; outside an open subpath we
                    // have none.
                    if (!open) break;
                    c.ArcTo(P(arc.To), new Size(arc.R, arc.R), 0, false,
                        arc.Sweep ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
                    break;
            }
        }
        if (open) c.EndFigure(closed);
        return g;
    }

    private static Pen? PenOf(Paint p, double zoom)
    {
        // The negated test also rejects a NaN width.
        if (p.Stroke == null || !(p.Width > 0)) return null;
        // Screen-width strokes divide by zoom to keep a fixed on-screen thickness, e.g. width 2 at
        // zoom 4 draws 0.5 page units.
        var w = p.ScreenWidth ? p.Width / zoom : p.Width;
        DashStyle? dash = null;
        if (p.Dash is { Length: > 0 } d)
        {
            // In screen mode both the dash unit and w scale by 1/zoom and cancel, so dash [6,3]
            // with width 2 becomes [3,1.5] pen widths at any zoom.
            var unit = p.ScreenWidth ? 1 / zoom : 1.0;
            // Dash lengths are given in stroke-width units.
            dash = new DashStyle(d.Select(x => x * unit / w), 0);
        }
        // Dashed and butt-capped strokes draw with flat caps; other solid
        // lines keep round caps.
        var cap = p.Cap == Cap.Butt || dash is not null ? PenLineCap.Flat : PenLineCap.Round;
        return new Pen(Brush(p.Stroke), w, dash, cap,
            p.Join == Join.Miter ? PenLineJoin.Miter : PenLineJoin.Round, p.MiterLimit);
    }

    public static void Render(DrawingContext dc, IEnumerable<Vis> body, double zoom, double dpi)
        => Render(dc, body, zoom);

    public static void Render(DrawingContext dc, IEnumerable<Vis> body, double zoom)
    {
        foreach (var v in body)
        {
            switch (v)
            {
                case ShapeVis sv:
                {
                    var geo = GeometryOf(sv.Geo);
                    var fill = sv.Paint.Fill != null ? Brush(sv.Paint.Fill, sv.Paint.FillOpacity) : null;
                    var pen = PenOf(sv.Paint, zoom);
                    // Opacity is pushed only below 1, which avoids an extra layer for opaque
                    // shapes.
                    if (sv.Paint.Opacity < 1)
                    {
                        using (dc.PushOpacity(sv.Paint.Opacity)) dc.DrawGeometry(fill, pen, geo);
                    }
                    else dc.DrawGeometry(fill, pen, geo);
                    break;
                }
                case LabelVis l: Label(dc, l); break;
                case TextVis t:
                {
                    var ft = Text(t.Text, t.Size, Brush(t.Color), Helv);
                    // At is the baseline point; DrawText places the top-left, hence the baseline
                    // shift.
                    dc.DrawText(ft, new Point(t.At.X, t.At.Y - ft.Baseline));
                    break;
                }
                case BoxTextVis b: BoxText(dc, b); break;
                case PageShapesVis ps: Shapes(dc, ps); break;
                case PictureVis p: Picture(dc, p); break;
            }
        }
    }

    /// <summary>
    /// Size is floored at 0.5, so zero or negative sizes still lay out.
    /// </summary>
    private static FormattedText Text(string text, double size, IBrush brush, Typeface face)
        => new(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, face, Math.Max(0.5, size), brush);

    /// Rotation by degrees about (cx, cy).
    private static Matrix Rotation(double deg, double cx = 0, double cy = 0) =>
        Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateRotation(deg * Math.PI / 180) * Matrix.CreateTranslation(cx, cy);

    /// Word-style callout: a white rounded bubble with a centred bold label.
    /// Drawn in a right-side-up local frame so the label never reads upside
    /// down whatever the angle.
    private static void Label(DrawingContext dc, LabelVis l)
    {
        var angle = l.AngleDeg;
        // Folds the angle into [-90, 90] so the label stays upright, e.g. 135 becomes -45.
        if (angle > 90) angle -= 180;
        if (angle < -90) angle += 180;
        // Estimated width is 0.56 em per character plus 6, e.g. 10 characters at size 8 give 50.8.
        var w = l.Text.Length * l.Size * 0.56 + 6;
        // Rotates first, then moves to the anchor, so the bubble turns about At.
        using var _ = dc.PushTransform(Rotation(angle) * Matrix.CreateTranslation(l.At.X, l.At.Y));
        dc.DrawRectangle(Brush("#ffffff", 0.85),
            new Pen(Brush(l.Color), 0.5, null, PenLineCap.Round, PenLineJoin.Round),
            new Rect(-w / 2, -l.Size - 3, w, l.Size + 4), 2, 2);
        var ft = Text(l.Text, l.Size, Brush(l.Color), Helv);
        dc.DrawText(ft, new Point(-ft.Width / 2, -3 - ft.Baseline));
    }

    /// Framed text card seen as a page preview: tinted background, dashed
    /// border on the CAD item's own frame, typed text rotated with the frame.
    private static void BoxText(DrawingContext dc, BoxTextVis b)
    {
        // Rotates about the frame centre. No transform is pushed at 0 degrees.
        using var _ = b.Deg != 0 ? dc.PushTransform(Rotation(b.Deg, b.X + b.W / 2, b.Y + b.H / 2)) : (DrawingContext.PushedState?)null;
        var frame = new Rect(b.X, b.Y, Math.Max(0, b.W), Math.Max(0, b.H));
        if (b.Background != null)
            dc.DrawRectangle(Brush(b.Background), null, frame);
        var s = b.Style;
        // Bold and italic apply only when no explicit font is named.
        var face = Zalvidor.Desktop.Ui.FontLook.Typeface(s.Font, s.Bold == true && s.Font == null,
            s.Italic == true && s.Font == null);
        var ft = Text(b.Text, s.FontSize, Brush(b.Color), face);
        // Wrap width is floored at 1 so padding wider than the frame still yields a layout.
        ft.MaxTextWidth = Math.Max(1, b.W - 2 * b.PadX);
        // Text taller than its frame is shown in full (the CAD clips unshown
        // text); the frame only sizes the layout/wrap.
        ft.MaxTextHeight = Math.Max(1, b.H - 2 * b.PadY + s.FontSize * 0.5);
        ft.Trimming = TextTrimming.None;
        ft.LineHeight = s.FontSize * Zalvidor.Markups.TextBoxes.LineHeightOf(s);
        ft.TextAlignment = s.Align switch { Zalvidor.Model.TextAlign.Center => TextAlignment.Center, Zalvidor.Model.TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left };
        using var _2 = dc.PushClip(frame);
        dc.DrawText(ft, new Point(b.X + b.PadX, b.Y + b.PadY));
    }

    /// Free CAD shapes (construction refs, import): drawn page-local through
    /// the annotation_matrix, like the CAD view paints them with local pdf
    /// matrices. Shapes only — the page's own drawing comes through content.
    private static void Shapes(DrawingContext dc, PageShapesVis ps)
    {
        var m = ps.Matrix;
        using var _ = dc.PushTransform(new Matrix(m.A, m.B, m.C, m.D, m.E, m.F));
        foreach (var s in ps.Shapes)
        {
            switch (s)
            {
                case RectShape r:
                {
                    var pen = r.Stroke != null && r.Width > 0 ? new Pen(Brush(r.Stroke), r.Width, null, PenLineCap.Flat, PenLineJoin.Miter) : null;
                    dc.DrawRectangle(r.Fill != null ? Brush(r.Fill) : null, pen,
                        new Rect(r.X0, r.Y0, Math.Max(0, r.X1 - r.X0), Math.Max(0, r.Y1 - r.Y0)), r.R, r.R);
                    break;
                }
                case CircleShape c:
                {
                    var pen = c.Stroke != null && c.Width > 0 ? new Pen(Brush(c.Stroke), c.Width, null, PenLineCap.Flat, PenLineJoin.Miter) : null;
                    dc.DrawEllipse(c.Fill != null ? Brush(c.Fill) : null, pen, new Point(c.C.X, c.C.Y), c.R, c.R);
                    break;
                }
                case TextShape t:
                {
                    var ft = new Typeface(Helvetica, t.Italic ? FontStyle.Italic : FontStyle.Normal,
                        t.Bold ? FontWeight.Bold : FontWeight.Normal);
                    var fmt = Text(t.Text, t.Size, Brush(t.Color), ft);
                    // PDF-space text (y up): flip back to draw upright
                    // left-to-right, with the horizontal scale and quarter-turn
                    // rotation applied before moving to the anchor.
                    var m2 = Matrix.CreateScale(t.HScale, -1) *
                             (t.Rot != 0 ? Rotation(t.Rot * 90) : Matrix.Identity) *
                             Matrix.CreateTranslation(t.At.X, t.At.Y);
                    using var _t = dc.PushTransform(m2);
                    dc.DrawText(fmt, new Point(0, -fmt.Baseline));
                    break;
                }
            }
        }
    }

    /// Placed bitmap: picture matrix and the annotation Rect, resolved to an
    /// Avalonia bitmap by the shell.
    private static void Picture(DrawingContext dc, PictureVis p)
    {
        var m = p.Matrix;
        var r = p.Box;
        // Flips y and puts the picture's origin at the box's bottom-left, (X0, Y1). A point (0, H)
        // lands on (X0, Y1 - H). The picture matrix is applied after this.
        var hop = new Matrix(1, 0, 0, -1, r.X0, r.Y1);
        using var _ = dc.PushTransform(hop * new Matrix(m.A, m.B, m.C, m.D, m.E, m.F));
        // With no ImageId, or no pixels from PictureOf, the placeholder outline is drawn.
        var bmp = p.ImageId != null ? PictureOf(p.ImageId) : null;
        if (bmp != null)
            dc.DrawImage(bmp, new Rect(0, 0, r.Width, r.Height));
        else
        {
            // No pixels available: a faint dashed outline of the picture's
            // bounds.
            dc.DrawRectangle(Brush("#f1f3f6"),
                new Pen(Brush("#9ca3af"), 0.75d, new DashStyle(new[] { 4d, 3d }, 0), PenLineCap.Flat, PenLineJoin.Miter),
                new Rect(0, 0, r.Width, r.Height));
        }
    }
}
