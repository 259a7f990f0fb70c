using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalvidor.Model;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;

namespace Zalvidor.Desktop.Ui;

using Markups = Zalvidor.Model.Markups;

/// The drag + click interaction state machine over a `PageViewer`.
/// - the overlay part (the drawn-on-top part): `DrawOverlay` — per-page selection chrome,
///   PreviewOf preview, BoxSel rubber band, Handle rotation guide, snap marker …
public sealed partial class Interaction
{
    /// The two points an image placement spans: a fixed-size drop on a click, or the dragged
    /// box kept to the aspect of the image as it stands upright on that page.
    List<Pt> ImagePts(PageView pv, Pt start, Pt cur)
    {
        (string Data, int W, int H) img = pendingImage.Value;
        var aspect = (double)img.W / img.H;
        if (!CalloutDragged(start, cur))
        {
            var d = D(pv, start);
            // The click drop is laid out in drawn coordinates and mapped back through Inv. A
            // 400×200 image has aspect 2 and gives a 200 by 100 box on screen.
            return [start, pv.Inv.Apply(new Pt(d.X + 200, d.Y + 200 / aspect))];
        }
        var up = UprightOn(pv, img, true);
        // The dragged box is kept in page coordinates, so it takes the aspect of the image as
        // turned upright for this page.
        return [start, KeepAspect(start, cur, (double)up.W / up.H)];
    }

    /// The image turned so it stands upright on a turned page; a kept copy is reused
    /// as long as the host still knows it.
    (string Data, int W, int H) UprightOn(PageView pv, (string Data, int W, int H) img, bool keep)
    {
        var turn = TableKind.UprightTurn(pv.Info.Matrix);
        if (turn == 0) return img;
        // A cached turn is reused only while the host still reports a size for it. Otherwise the
        // image is turned again.
        if (turnedImages.TryGetValue((img.Data, turn), out var done) && host.ImageSize(done.Item1).HasValue)
            return done;
        // If the host cannot turn the image, the unturned image is used.
        if (host.TurnedImage(img, turn, keep) is not { } turned) return img;
        // Only a kept request is cached, so a passing lookup does not fill the cache.
        if (keep) turnedImages[(img.Data, turn)] = turned;
        return turned;
    }

    /// The markup the running gesture would make, for the preview — or null.
    Markup PreviewOf()
    {
        switch (s)
        {
            case Draw dr:
            {
                var type = DrawType(Tool).Value; var page = dr.Pv.Info.Index;
                // Calibrate is checked before the type switch, so it always previews with its own
                // stroke, whatever its draw type.
                if (Tool == "calibrate")
                    return NewMarkup(type, page, [dr.Start, dr.Cur], m => m.Style.Stroke = "#9333ea");
                return type switch
                {
                    MarkupType.Highlight => NewMarkup(type, page, [dr.Start, dr.Cur], null),
                    MarkupType.Length => NewMarkup(type, page, [dr.Start, dr.Cur], null),
                    MarkupType.Image => pendingImage is { } img
                        ? NewMarkup(type, page, ImagePts(dr.Pv, dr.Start, dr.Cur), m => { m.ImageId = img.Key; Fit(m, img.W, img.H); })
                        : null,
                    MarkupType.Callout => CalloutDragged(dr.Start, dr.Cur)
                        ? NewMarkup(type, page, CalloutPts(dr.Pv, dr.Start, dr.Cur), null)
                        : null,
                    // the cloud-text box is dragged out as a plain cloud in the cloud-text style
                    MarkupType.CloudCallout => NewMarkup(MarkupType.Cloud, page, [dr.Start, dr.Cur],
                        m => m.Style = StyleOf(MarkupType.CloudCallout).Clone()),
                    MarkupType.Stamp => NewMarkup(type, page, StampPts(dr.Pv, dr.Start, dr.Cur), m => m.Text = StampText),
                    _ => NewMarkup(type, page, [dr.Start, dr.Cur], null),
                };
            }
            case CloudText ct:
                return NewMarkup(MarkupType.CloudCallout, ct.Pv.Info.Index, CloudTextPts(ct.Pv, ct.Cloud, ct.Cur), null);
            case Poly poly:
                // The fixed vertices plus the live cursor as the last one.
                return NewMarkup(TypeOf(Tool).Value, poly.Pv.Info.Index, [.. poly.Pts, poly.Cur], null);
            default:
                return null;
        }
    }

    /// The mode UI drawn over a page: selection chrome, drag preview, rubber band,
    /// rotation guide and snap marker.
    public void DrawOverlay(int page, DrawingContext dc, double dpi)
    {
        if (page >= viewer.Pages.Count) return;
        var pv = viewer.Pages[page];
        // pxPage is one screen pixel in drawing units. At zoom 2 it is 0.5, so strokes stay one
        // pixel thick on screen.
        var zoom = Zoom; var pxPage = 1.0 / zoom;
        // Hidden markups get no frame. Grips are drawn only for a single, unlocked selection.
        foreach (var m in store.Selection)
            if (m.Page == page && store.IsVisible(m))
                DrawSelection(dc, m, pv, store.Selection.Count == 1 && !store.IsLocked(m));
        if (PvOf(s) == pv && PreviewOf() is { } pv2)
        {
            var vis = new List<Vis>(); var hits = new List<Hit>();
            Kinds.Of(pv2.Type).Draw(pv2,
                new DrawCtx(pv.Info.Matrix, zoom, SnapPx / zoom, store.ScaleAt(page, pv2.Points[0])), vis, hits);
            VisRenderer.PictureOf = MainWindow.PicturesFor(viewer);
            // The opacity is pushed as one layer, so overlapping parts of the preview do not
            // darken where they cross. Text-box types are rendered without it.
            if (Markups.HasTextBox(pv2.Type) == false && pv2.Style.Opacity < 1.0)
                using (dc.PushOpacity(pv2.Style.Opacity))
                    VisRenderer.Render(dc, vis, zoom, dpi);
            else
                VisRenderer.Render(dc, vis, zoom, dpi);
        }
        if (s is BoxSel b && b.Pv == pv)
        {
            // All four corners go through D, so a turned page still yields the axis-aligned band
            // on screen.
            var sel = Markups.Bbox(new Pt[] { b.Start, b.Cur,
                new Pt(b.Start.X, b.Cur.Y), new Pt(b.Cur.X, b.Start.Y) }.Select(p => D(pv, p)));
            var crossing = IsCrossing(b);
            // A crossing selection is shown green and dashed. A window selection is shown in the
            // accent colour and solid.
            var pen = new Pen(crossing ? Green : Accent, pxPage,
                crossing ? new DashStyle([5, 3], 0) : null,
                lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
            dc.DrawRectangle(crossing ? CrossingFill : AccentFill, pen, new Rect(sel.X0, sel.Y0, sel.Width, sel.Height));
        }
        // during a rotation run: the guide from the pivot to the grip
        if (s is Handle { Rot: { } rot } h && h.Pv == pv)
            RotateGuide(dc, pv, rot.Item1, h.At, rot.Item3, zoom, dpi);
        if (mark is { } mk && mk.Item1 == page) SnapMarker(dc, mk.Item2, p => D(pv, p), zoom);
    }

    /// A markup's handles — `(key, point on the drawn page)` in the Kinds vocabulary.
    static List<(string key, Pt end)> HandlesOf(Markup m, PageView pv) =>
        Kinds.Of(m.Type).Handles(m).Select(h => (h.Key, D(pv, h.At))).ToList();

    /// The handles + all of the markup's points → the selection frame: its four corners, padded,
    /// and the frame's unit vectors, turned with the markup's angle so the frame fits at any angle.
    static (Pt[] Corners, Pt Ux, Pt Uy) SelFrame(Markup m, PageView pv, double zoom,
        List<(string key, Pt end)> hs)
    {  // knees/tail/vertices too; the unit vectors are the markup's own rotation.
        var mat = pv.Info.Matrix; var pad = 4 / zoom;
        var pts = hs.Select(h => h.end).Concat(Markups.AllPoints(m).Select(mat.Apply)).ToList();
        var ux = new Pt(1, 0); var uy = new Pt(0, 1);
        if (m.Angle is { } a && a != 0)
        {
            var c = Markups.RotationCentre(m); var k = a * Math.PI / 180;
            // Mapping both the unit step and the angle's direction through the page matrix, then
            // subtracting their directions, cancels the page's own turn or flip and leaves only
            // the markup's angle as it reads on the drawn page.
            var c0 = mat.Apply(c); var c1 = mat.Apply(new Pt(c.X + 1, c.Y)); var c2 = mat.Apply(new Pt(c.X + Math.Cos(k), c.Y + Math.Sin(k)));
            var rot = Math.Atan2(c2.Y - c0.Y, c2.X - c0.X) - Math.Atan2(c1.Y - c0.Y, c1.X - c0.X);
            ux = new Pt(Math.Cos(rot), Math.Sin(rot));
            uy = new Pt(-Math.Sin(rot), Math.Cos(rot));
        }
        static double Dot(Pt p, Pt q) => p.X * q.X + p.Y * q.Y;
        // Projecting every point onto the turned axes gives the frame's extents along each axis;
        // At maps them back, which works because ux and uy are unit length and at right angles.
        var us = pts.Select(p => Dot(p, ux)).ToList();
        var vs = pts.Select(p => Dot(p, uy)).ToList();
        var u0 = us.Min() - pad; var u1 = us.Max() + pad; var v0 = vs.Min() - pad; var v1 = vs.Max() + pad;
        static Pt At(Pt ax, Pt ay, double u, double v) => new(ax.X * u + ay.X * v, ax.Y * u + ay.Y * v);
        // Corners run (u0,v0), (u1,v0), (u1,v1), (u0,v1), so the edge from 0 to 1 is the low-v
        // edge that RotateHandleAt treats as the top. With no angle this is the plain bounding box
        // grown by the padding.
        return ([At(ux, uy, u0, v0), At(ux, uy, u1, v0), At(ux, uy, u1, v1), At(ux, uy, u0, v1)], ux, uy);
    }

    // The rotate grip: off the middle of the frame's top edge, outward against Uy.
    static Pt RotateHandleAt((Pt[] Corners, Pt Ux, Pt Uy) fr, double zoom)
    {
        var mid = new Pt((fr.Corners[0].X + fr.Corners[1].X) / 2, (fr.Corners[0].Y + fr.Corners[1].Y) / 2);
        // The top edge lies at the least v, so stepping against Uy moves the grip away from the
        // frame.
        var gap = RotateGap / zoom; return new Pt(mid.X - fr.Uy.X * gap, mid.Y - fr.Uy.Y * gap);
    }

    /// Draw the selection chrome
    void DrawSelection(DrawingContext dc, Markup m, PageView pv, bool withHandles)
    {
        // hSize is a half-size, so the grip squares are ten screen pixels across.
        var zoom = Zoom; var pxPage = 1.0 / zoom; var hSize = 5 * pxPage;
        var hs = HandlesOf(m, pv);
        var fr = SelFrame(m, pv, zoom, hs);
        // the picked callout arrow: its knee ↔ tip link
        if (withHandles && arrowPick is { } pick && pick.Item1 == m.Id
            && m.Type == MarkupType.Callout && pick.Item2 < Markups.CalloutTips(m).Count)
        {
            // The guard above keeps pick.Item2 within the tips. The knee list is indexed with the
            // same number.
            var tie = new Pen(new SolidColorBrush(Color.FromArgb(0x73, 0x1F, 0x6F, 0xEB), 1), 6 * pxPage, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
            dc.DrawLine(tie, ToW(D(pv, Markups.CalloutKnees(m)[pick.Item2])), ToW(D(pv, Markups.CalloutTips(m)[pick.Item2])));
        }
        var sel = new Pen(Accent, pxPage, new DashStyle([4, 3], 0), lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
        var outline = new StreamGeometry();
        using (var ctx = outline.Open())
        {
            ctx.BeginFigure(ToW(fr.Corners[0]), false);
            foreach (var p in fr.Corners.Skip(1)) ctx.LineTo(ToW(p));
            ctx.EndFigure(true);
        }
        dc.DrawGeometry(null, sel, outline);
        // Without handles only the dashed outline is shown.
        if (!withHandles) return;
        var ring = new Pen(Accent, 1.2 * pxPage, null, lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
        if (Markups.RotateTypes.Contains(m.Type))
        {
            var mid = new Pt((fr.Corners[0].X + fr.Corners[1].X) / 2, (fr.Corners[0].Y + fr.Corners[1].Y) / 2);
            var rh = RotateHandleAt(fr, zoom);
            dc.DrawLine(new Pen(Accent, pxPage), ToW(mid), ToW(rh));
            dc.DrawEllipse(RotFill, new Pen(RotStroke, 1.2 * pxPage), ToW(rh), hSize, hSize);
        }
        foreach (var (key, end) in hs)
        {
            // Keys starting "k:" are drawn as round grips and all others as squares. The prefix is
            // matched ordinally.
            if (key.StartsWith("k:", StringComparison.Ordinal))
                dc.DrawEllipse(White, ring, ToW(end), hSize * 0.85, hSize * 0.85);
            else
                dc.DrawRectangle(White, ring, new Rect(end.X - hSize, end.Y - hSize, 2 * hSize, 2 * hSize));
        }
    }

    static Point ToW(Pt p) => new(p.X, p.Y);

    // during a rotation run: a dashed line pivot → grip, a dot at the pivot
    // and a label with the markup's start angle

    static void RotateGuide(DrawingContext dc, PageView pv, Pt c, Pt p, Markup orig,
        double zoom, double dpi)
    {
        var px = 1.0 / zoom;
        var a = D(pv, c); var b = D(pv, p);
        var guide = new Pen(Accent, px, new DashStyle([4, 3], 0), lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
        dc.DrawLine(guide, ToW(a), ToW(b));
        dc.DrawEllipse(null, new Pen(Accent, px), ToW(a), 3 * px, 3 * px);

        // The start angle is a fixed thing before the rotation began, not the live grip.
        var spokeStart = Markups.AngleTypes.Contains(orig.Type) ? orig.Angle ?? 0 : 0;
        // Invariant culture keeps the decimal point fixed. An angle of 30 reads "30.0°".
        var label = new FormattedText($"{spokeStart:F1}°", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Res.UiFont), 11 * px, Accent);
        // The label box sits 8 screen pixels right of and below the pivot.
        dc.DrawRectangle(White, new Pen(Accent, px), new Rect(a.X + 8 * px, a.Y + 8 * px,
            label.Width + 8 * px, 16 * px), 2 * px, 2 * px);
        dc.DrawText(label, new Point(a.X + 12 * px, a.Y + 9 * px));
    }

    // the snap marker: a shape at the snapped point (or at its reference) that keeps
    // its screen size across zoom, plus a dashed line from the reference to the point.
    static void SnapMarker(DrawingContext dc, Snap sn, Func<Pt, Pt> apply, double zoom)
    {
        var p = apply(sn.Via ?? sn.P);
        // The radius is 6 screen pixels at any zoom.
        var r = 6 / zoom;
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xE1, 0x1D, 0x48), 1), 1.5 / zoom, lineJoin: PenLineJoin.Miter, miterLimit: SnapPx);
        if (sn.Via is { } via) // the reference — keeps the x/y reading
            dc.DrawLine(new Pen(pen.Brush, 1 / zoom, new DashStyle([3, 3], 0), lineJoin: PenLineJoin.Miter, miterLimit: SnapPx),
                ToW(apply(via)), ToW(apply(sn.P)));
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            switch (sn.Kind)
            {
                case SnapKind.End:
                    ctx.BeginFigure(new Point(p.X - r, p.Y - r), false);
                    ctx.LineTo(new Point(p.X + r, p.Y - r)); ctx.LineTo(new Point(p.X + r, p.Y + r));
                    ctx.LineTo(new Point(p.X - r, p.Y + r)); ctx.EndFigure(true);
                    break;
                case SnapKind.Int:
                    // The cross is two open strokes, so neither closes into a shape.
                    ctx.BeginFigure(new Point(p.X - r, p.Y - r), false); ctx.LineTo(new Point(p.X + r, p.Y + r)); ctx.EndFigure(false);
                    ctx.BeginFigure(new Point(p.X - r, p.Y + r), false); ctx.LineTo(new Point(p.X + r, p.Y - r)); ctx.EndFigure(false);
                    break;
                case SnapKind.Mid:
                    ctx.BeginFigure(new Point(p.X, p.Y - r), false);
                    ctx.LineTo(new Point(p.X + r, p.Y + r * 0.8)); ctx.LineTo(new Point(p.X - r, p.Y + r * 0.8));
                    ctx.EndFigure(true);
                    break;
                default: // Diamond
                    ctx.BeginFigure(new Point(p.X, p.Y - r), false);
                    ctx.LineTo(new Point(p.X + r, p.Y)); ctx.LineTo(new Point(p.X, p.Y + r)); ctx.LineTo(new Point(p.X - r, p.Y));
                    ctx.EndFigure(true);
                    break;
            }
        }
        dc.DrawGeometry(null, pen, g);
    }
}
