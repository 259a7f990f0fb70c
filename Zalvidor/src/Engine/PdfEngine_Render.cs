/*
 * Writes markups into a PDF page as Pdfium annotations. It produces stamps built from drawn shapes
 * or an image, one stamp per measurement label, general annotations shaped by each markup kind's
 * Pdf hooks, and arrowed leader lines. WriteAnnot is the central writer: it may split a markup
 * into a fill underlay plus a top copy and recurse, and it defers work until an annotation is
 * closed. Each annotation is created, filled, given its data, and only then closed with
 * FPDFPage_CloseAnnot. State shared across calls includes the image table keyed by image id and a
 * cache of font handles loaded against curDoc. Helpers for document metadata and for removing
 * marked page objects close the file.
 */
using System.Runtime.InteropServices;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    // === stamping ===

    private void WriteDrawing(nint page, Markup mk,
        IReadOnlyList<Pt> box, IReadOnlyList<Shape> shapes)
    {
        // The stamp's rect is the bounding box of the given points; when StartStamp returns 0,
        // nothing at all is written.
        var r = Model.Markups.Bbox(box);
        var ap = StartStamp(page, mk, r);
        if (ap == 0) return;

        foreach (var shape in shapes)
        {
            nint obj;
            if (shape is TextShape t)
            {
                // Builds a base-14 font name, e.g. Bold+Italic gives "Helvetica-BoldOblique", Bold
                // alone "Helvetica-Bold", neither "Helvetica".
                var font = StandardFont("Helvetica" + (t.Bold || t.Italic ? "-" : "")
                    + (t.Bold ? "Bold" : "") + (t.Italic ? "Oblique" : ""));
                // A font that fails to load or an empty string skips only this shape; the
                // remaining shapes are still drawn.
                if (font == 0 || t.Text.Length == 0) continue;
                obj = TextObj(font, t.Size, t.Text);
                var (tr, tg, tb) = EngineTypes.Rgb(t.Color);
                Pdfium.FPDFPageObj_SetFillColor(obj, tr, tg, tb, 255);
                // Rot counts quarter turns and is folded into 0..3 even when negative, e.g. Rot=-1
                // gives k=3, cos 0, sin -1. The matrix rotates by k·90°, stretches only the x axis
                // by HScale, and moves the text origin to At.
                var k = ((t.Rot % 4) + 4) % 4;
                var cos = new[] { 1, 0, -1, 0 }[k];
                var sin = new[] { 0, 1, 0, -1 }[k];
                Pdfium.FPDFPageObj_Transform(obj, t.HScale * cos, t.HScale * sin,
                    -sin, cos, t.At.X, t.At.Y);
            }
            else
            {
                string? stroke, fill; double width;
                // Any shape that is neither text nor circle is cast to RectShape, so other shape
                // types throw here.
                if (shape is CircleShape ci) { stroke = ci.Stroke; fill = ci.Fill; width = ci.Width; }
                else { var rc = (RectShape)shape; stroke = rc.Stroke; fill = rc.Fill; width = rc.Width; }
                double cx, cy, rr, nx0, ny0, nx1, ny1, rad;
                if (shape is CircleShape c)
                {
                    cx = c.C.X; cy = c.C.Y; rr = c.R;
                    // A circle is four cubic Béziers, one per quadrant, starting at (cx+r, cy);
                    // 0.5523 is the usual control-point ratio for approximating a quarter circle.
                    const double k = 0.5523;
                    obj = Pdfium.FPDFPageObj_CreateNewPath((float)(cx + rr), (float)cy);
                    Bez(obj, cx + rr, cy + rr * k, cx + rr * k, cy + rr, cx, cy + rr);
                    Bez(obj, cx - rr * k, cy + rr, cx - rr, cy + rr * k, cx - rr, cy);
                    Bez(obj, cx - rr, cy - rr * k, cx - rr * k, cy - rr, cx, cy - rr);
                    Bez(obj, cx + rr * k, cy - rr, cx + rr, cy - rr * k, cx + rr, cy);
                }
                else
                {
                    var rc = (RectShape)shape;
                    // The corner radius is clamped to half the smaller side, e.g. R=10 on a 12×40
                    // rect gives 6.
                    double cr = Math.Min(rc.R, Math.Min((rc.X1 - rc.X0) / 2, (rc.Y1 - rc.Y0) / 2));
                    const double k = 0.5523;
                    nx0 = rc.X0; ny0 = rc.Y0; nx1 = rc.X1; ny1 = rc.Y1; rad = cr;
                    // Starts just after the (X0,Y0) corner and runs line, corner curve, line,
                    // corner curve around all four sides; with rad 0 each curve collapses onto its
                    // corner.
                    obj = Pdfium.FPDFPageObj_CreateNewPath((float)(nx0 + rad), (float)ny0);
                    Pdfium.FPDFPath_LineTo(obj, (float)(nx1 - rad), (float)ny0);
                    Bez(obj, nx1 - rad + rad * k, ny0, nx1, ny0 + rad - rad * k, nx1, ny0 + rad);
                    Pdfium.FPDFPath_LineTo(obj, (float)nx1, (float)(ny1 - rad));
                    Bez(obj, nx1, ny1 - rad + rad * k, nx1 - rad + rad * k, ny1, nx1 - rad, ny1);
                    Pdfium.FPDFPath_LineTo(obj, (float)(nx0 + rad), (float)ny1);
                    Bez(obj, nx0 + rad - rad * k, ny1, nx0, ny1 - rad + rad * k, nx0, ny1 - rad);
                    Pdfium.FPDFPath_LineTo(obj, (float)nx0, (float)(ny0 + rad));
                    Bez(obj, nx0, ny0 + rad - rad * k, nx0 + rad - rad * k, ny0, nx0 + rad, ny0);
                }
                Pdfium.FPDFPath_Close(obj);
                if (fill != null)
                {
                    var (dr, dg, db) = EngineTypes.Rgb(fill);
                    Pdfium.FPDFPageObj_SetFillColor(obj, dr, dg, db, 255);
                }
                if (stroke != null && width > 0)
                {
                    var (sr, sg, sb) = EngineTypes.Rgb(stroke);
                    Pdfium.FPDFPageObj_SetStrokeColor(obj, sr, sg, sb, 255);
                    Pdfium.FPDFPageObj_SetStrokeWidth(obj, (float)width);
                }
                // Fill mode 1 (alternate) is used only when a fill is set, and stroke only with a
                // colour and a positive width, matching the colours set above.
                Pdfium.FPDFPath_SetDrawMode(obj, fill != null ? 1 : 0, stroke != null && width > 0 ? 1 : 0);
            }
            Pdfium.FPDFAnnot_AppendObject(ap, obj);
        }
        // Replies and stored data are attached after all shapes, and the annotation is closed
        // last.
        WriteReplies(page, ap, mk);
        SetData(ap, new StoredData(1, mk, null, null));
        Pdfium.FPDFPage_CloseAnnot(ap);
    }

    private void WriteMeasureLabels(nint page, Markup mk, PageScale scale)
    {
        // Rounds each transform entry to six decimals before it is passed to Pdfium.
        static double R6(double v) => Math.Round(v, 6);
        var mediaToDev = PageGeometry.Of(page, 0, 0).Matrix;
        var vis = new List<Vis>();
        // The markup's kind draws into device space through mediaToDev and collects visuals in
        // vis; any exception means no labels are written.
        try { Markups.Kinds.Of(mk.Type).Draw(mk, new DrawCtx(mediaToDev, 1, 0, scale), vis, new()); }
        catch { return; }
        var devToMedia = mediaToDev.Invert();

        int n = 0;
        foreach (var lbl in vis.OfType<LabelVis>())
        {
            // Whitespace-only labels are skipped and do not advance n.
            if (lbl.Text.Trim().Length == 0) continue;
            var font = StandardFont("Helvetica");
            // A failed font load stops all remaining labels, not just this one.
            if (font == 0) return;
            var ang = lbl.AngleDeg;
            // Folds the angle into [-90, 90] so the text is never upside down, e.g. 135 becomes
            // -45 and -120 becomes 60.
            if (ang > 90) ang -= 180;
            if (ang < -90) ang += 180;
            var cos = Math.Cos(ang * Math.PI / 180);
            var sin = Math.Sin(ang * Math.PI / 180);
            // Device -> PDF, in LINE-LOCAL coords: x along the (readable) baseline, y off it.
            Pt Dev(double lx, double ly) =>
                devToMedia.Apply(new Pt(lbl.At.X + lx * cos - ly * sin, lbl.At.Y + lx * sin + ly * cos));
            // Label box in line-local units: text width plus 3 on each side, and from Size above
            // the baseline (which sits at y=-3) to 4 below it. For example, w=40 and Size=10 give
            // x ±23 and y -13..1.
            var w = TextWidth(font, lbl.Size, lbl.Text);
            var pad = w + 6;
            var x0 = -pad / 2;
            var y0 = -lbl.Size - 3;
            var x1 = pad / 2;
            double y1 = 1;
            // Maps all four rotated corners to PDF and boxes them, so the rect covers the tilted
            // label; it is grown by 1 on every side.
            var pdfBox = Model.Markups.Bbox(new Pt[] { Dev(x0, y0), Dev(x1, y0), Dev(x1, y1), Dev(x0, y1) });
            var ann = Pdfium.FPDFPage_CreateAnnot(page, EngineTypes.ST.Stamp);
            if (ann == 0) continue;
            SetRect(ann, pdfBox.X0 - 1, pdfBox.Y0 - 1, pdfBox.X1 + 1, pdfBox.Y1 + 1);
            Pdfium.FPDFAnnot_SetFlags(ann, EngineTypes.FlagsOf(mk));
            SetString(ann, "T", mk.Author);
            SetString(ann, "Subj", mk.Subject);
            // The first label's name is the markup id plus LabelSuffix, later ones add 1, 2, …;
            // LeaderKey ties each label back to the markup.
            SetString(ann, "NM", mk.Id + LabelSuffix + (n > 0 ? n.ToString() : ""));
            SetString(ann, EngineTypes.LeaderKey, mk.Id);
            WriteDates(ann, mk);
            var (lr, lg, lb) = EngineTypes.Rgb(lbl.Color);
            // The backing is a rounded rectangle with corner radius 2, built in line-local units.
            // It uses the same Bézier ratio, a white fill at alpha 217, and a 0.5 outline in the
            // label colour.
            var bgPath = Pdfium.FPDFPageObj_CreateNewPath((float)(x0 + 2), (float)y0);
            Pdfium.FPDFPath_LineTo(bgPath, (float)(x1 - 2), (float)y0);
            Bez(bgPath, x1 - 2 + 2 * 0.5523, y0, x1,
                y0 + 2 - 2 * 0.5523, x1, y0 + 2);
            Pdfium.FPDFPath_LineTo(bgPath, (float)x1, (float)(y1 - 2));
            Bez(bgPath, x1, y1 - 2 + 2 * 0.5523, x1 - 2 + 2 * 0.5523,
                y1, x1 - 2, y1);
            Pdfium.FPDFPath_LineTo(bgPath, (float)(x0 + 2), (float)y1);
            Bez(bgPath, x0 + 2 - 2 * 0.5523, y1, x0, y1 - 2 + 2 * 0.5523,
                x0, y1 - 2);
            Pdfium.FPDFPath_LineTo(bgPath, (float)x0, (float)(y0 + 2));
            Bez(bgPath, x0, y0 + 2 - 2 * 0.5523, x0 + 2 - 2 * 0.5523,
                y0, x0 + 2, y0);
            Pdfium.FPDFPath_Close(bgPath);
            Pdfium.FPDFPageObj_SetFillColor(bgPath, 255, 255, 255, 217);
            Pdfium.FPDFPageObj_SetStrokeColor(bgPath, lr, lg, lb, 255);
            Pdfium.FPDFPageObj_SetStrokeWidth(bgPath, 0.5f);
            Pdfium.FPDFPath_SetDrawMode(bgPath, EngineTypes.FillAlternate, 1);
            // Dev is affine, so the images of the local origin and the two unit axes give one
            // matrix mapping local coordinates through the rotation and devToMedia together.
            var bgO = Dev(0, 0);
            var bgU = Dev(1, 0) - bgO;
            var bgV = Dev(0, 1) - bgO;
            Pdfium.FPDFPageObj_Transform(bgPath, R6(bgU.X), R6(bgU.Y), R6(bgV.X), R6(bgV.Y), R6(bgO.X), R6(bgO.Y));
            Pdfium.FPDFAnnot_AppendObject(ann, bgPath);
            var t = TextObj(font, lbl.Size, lbl.Text);
            Pdfium.FPDFPageObj_SetFillColor(t, lr, lg, lb, 255);
            // The text origin sits at (-w/2, -3), centring the string. v, one local unit along the
            // baseline, becomes the text x axis, and u, one unit toward local -y, becomes its up
            // axis.
            var o = Dev(-w / 2, -3) ; var v = Dev(-w / 2 + 1, -3) - o; var u = Dev(-w / 2, -4) - o;
            Pdfium.FPDFPageObj_Transform(t, R6(v.X), R6(v.Y), R6(u.X), R6(u.Y), R6(o.X), R6(o.Y));
            Pdfium.FPDFAnnot_AppendObject(ann, t);

            // PDF content syntax has no exponent notation for numbers, so a generated appearance
            // containing any is rewritten with plain numbers.
            var lap = GetAP(ann);
            if (PdfSyntax.HasExponent(lap))
                SetAP(ann, PdfSyntax.PlainNumbers(lap));
            Pdfium.FPDFPage_CloseAnnot(ann);
            n++;
        }
    }

    /// <summary>
    /// Maps image ids to pixel data that WriteImage reads as 4 bytes per pixel in R,G,B,A order,
    /// W·H pixels.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, RawImage> images = new();
    private readonly Dictionary<int, Doc> docs = new();
    private int nextId = 1;
    private readonly HashSet<string> calloutsWritten = new();
    private readonly Dictionary<string, byte[]> editFontFiles = new();

    // === geometry & text primitives ===

    private static void Bez(nint o, double x1, double y1, double x2, double y2, double x3, double y3) =>
        Pdfium.FPDFPath_BezierTo(o, (float)x1, (float)y1, (float)x2, (float)y2, (float)x3, (float)y3);

    private Dictionary<string, byte[]> fonts = new();
    /// <summary>
    /// Standard fonts are cached under "std:"+name with a zero second handle.
    /// </summary>
    private Dictionary<string, (nint Font, nint Fda)> fontHandles = new();

    private nint StandardFont(string name)
    {
        var key = "std:" + name;
        if (fontHandles.TryGetValue(key, out var h)) return h.Font;
        var f = Pdfium.FPDFText_LoadStandardFont(curDoc, name);
        // Only successful loads are cached, so a failed name is retried on the next call.
        if (f != 0) fontHandles[key] = (f, 0);
        return f;
    }

    private unsafe void WriteImage(nint page, Markup mk)
    {
        // A missing or unknown image id writes nothing.
        if (mk.ImageId == null || !images.TryGetValue(mk.ImageId, out var im)) return;
        var r = Model.Markups.Bbox(mk.Points);
        var ap = StartStamp(page, mk, r);
        if (ap == 0) return;
        // Copies pixels into a tightly packed native buffer (stride W·4), swapping bytes 0 and 2
        // to turn RGBA into the BGRA layout declared below.
        var stride = im.W * 4;
        var tmp = (byte*)NativeMemory.Alloc((nuint)(stride * im.H));
        for (int i = 0; i < im.W * im.H; i++)
        {
            tmp[i * 4] = im.Data[i * 4 + 2]; tmp[i * 4 + 1] = im.Data[i * 4 + 1];
            tmp[i * 4 + 2] = im.Data[i * 4]; tmp[i * 4 + 3] = im.Data[i * 4 + 3];
        }
        var bmp = Pdfium.FPDFBitmap_CreateEx(im.W, im.H, Pdfium.FPDFBitmap_BGRA, tmp, stride);
        var imgObj = Pdfium.FPDFPageObj_NewImageObj(curDoc);
        Pdfium.FPDFImageObj_SetBitmap(null, 0, imgObj, bmp);
        // Maps the image's unit square onto r's width and height at its lower-left, stretching the
        // image over the points' bounding box.
        Pdfium.FPDFImageObj_SetMatrix(imgObj, r.Width, 0, 0, r.Height, r.X0, r.Y0);
        Pdfium.FPDFAnnot_AppendObject(ap, imgObj);
        // The bitmap that wraps tmp is destroyed before tmp itself is freed.
        Pdfium.FPDFBitmap_Destroy(bmp);
        NativeMemory.Free(tmp);
        WriteReplies(page, ap, mk);
        SetData(ap, new StoredData(1, mk, null, null));
        Pdfium.FPDFPage_CloseAnnot(ap);
    }

    /// <summary>
    /// Writes a markup as PDF annotations. A fill drawn apart becomes two annotations: the fill
    /// underlay, linked to the markup's id, and the markup itself without the fill.
    /// </summary>
    private void WriteAnnot(nint page, Markup mk, PageScale scale, Markup? dataOf = null, string? ofId = null, bool pageScale = true)
    {
        // A constituent is a piece written on behalf of another markup; constituents are never
        // split again, which stops the recursion below after one level.
        var constituent = dataOf != null || ofId != null;
        var kind = Markups.Kinds.Of(mk.Type);
        var style = mk.Style;
        // Fill-apart case: the underlay comes first, linked by ofId to mk.Id and carrying no data.
        // Then an unfilled copy is written with dataOf=mk so it carries the markup's data;
        // text-box types force that copy to opacity 1.
        var fillLayer = !constituent && style.Fill != null && Model.Markups.FillApart(mk) ? kind.Pdf.FillUnderlay(mk) : null;
        if (fillLayer != null)
        {
            WriteAnnot(page, fillLayer, scale, null, mk.Id, pageScale);
            var top = mk.Clone(); top.Style.Fill = null;
            top.Style.Opacity = Model.Markups.HasTextBox(mk.Type) ? 1 : style.Opacity;
            WriteAnnot(page, top, scale, mk, null, pageScale);
            return;
        }
        else if (!constituent && Model.Markups.HasTextBox(mk.Type) && style.Fill == null && style.Opacity < 1)
        {
            // A translucent, unfilled text box is written at opacity 1, while the stored data
            // remains the original markup.
            var inner = mk.Clone(); inner.Style.Opacity = 1;
            WriteAnnot(page, inner, scale, mk, null, pageScale);
            return;
        }
        if (kind.Pdf.Composes)
        {
            // Kinds that compose write everything through Compose; nothing below runs for them.
            kind.Pdf.Compose(mk, new Composer(this, page, mk, scale, dataOf, pageScale));
            return;
        }
        // The markup whose data is stored: dataOf if given, otherwise mk; null for pieces linked
        // by ofId, such as an underlay.
        var data = ofId == null ? dataOf ?? mk : null;
        var ap = CreateAnnot(page, EngineTypes.SubtypeOf(kind.Pdf.Subtype), data);
        if (ap == 0) return;
        // Pads the rect by twice the stroke width plus the kind's extra, e.g. width 2 and kind pad
        // 5 grow it by 9 on each side.
        var pad = mk.Style.Width * 2 + kind.Pdf.Pad(mk);
        var r = Model.Markups.Bbox(Model.Markups.AllPoints(mk));
        SetRect(ap, r.X0 - pad, r.Y0 - pad, r.X1 + pad, r.Y1 + pad);
        Pdfium.FPDFAnnot_SetFlags(ap, EngineTypes.FlagsOf(mk));
        Pdfium.EPDFAnnot_SetOpacity(ap, (float)kind.Pdf.Opacity(mk));
        var meas = Measure.MeasurementOf(data ?? mk, scale);
        // Measurement and comment are joined by a newline with empty parts dropped, e.g. "12 ft"
        // and "" give "12 ft".
        SetString(ap, "Contents", string.Join("\n", new[] { meas, mk.Comment }.Where(x => x.Length > 0)));
        SetString(ap, "T", mk.Author);
        SetString(ap, "Subj", mk.Subject);
        SetString(ap, "NM", mk.Id);
        WriteDates(ap, data ?? mk);
        // The scale is stored only when there is a measurement and pageScale is set. Annotations
        // with data get it as JSON under DataKey; the rest get LeaderKey set to ofId.
        var stored = data != null ? new StoredData(1, data, meas.Length > 0 && pageScale ? scale : null, null) : null;
        if (stored == null) SetString(ap, EngineTypes.LeaderKey, ofId);
        else SetString(ap, EngineTypes.DataKey, Json.Write(stored));
        var after = new AfterSteps();
        kind.Pdf.Write(mk, new Writer(this, page, ap, ofId ?? mk.Id, after, mk.Style));
        // The generated appearance comes first so the kind's deferred Appearance steps act on it.
        if (kind.Pdf.Appearance) GenerateAppearance(ap);
        foreach (var a in after.Appearance) a();
        if (data != null) WriteReplies(page, ap, data);
        if (stored != null) SetData(ap, stored);
        // A data marker's non-empty seq gets a tag linked to the marker's id, written once this
        // annotation is closed.
        if ((data?.Seq ?? "").Length > 0)
            after.Closed.Add(() => WriteAnnot(page, Model.Markups.SeqTagMarkup(data!), EngineTypes.NoScale, null, data!.Id, true));
        // Closing before the Closed steps lets those steps create further annotations, such as the
        // seq tag, as separate writes.
        Pdfium.FPDFPage_CloseAnnot(ap);
        foreach (var a in after.Closed) a();
    }

    /// <summary>
    /// Matches each BT…ET text object lazily, so consecutive blocks are matched one by one.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"BT[\s\S]*?ET")]
    private static partial System.Text.RegularExpressions.Regex TextBlock();

    private static void RecolorText(nint a, string hex)
    {
        var ap = GetAP(a);
        if (ap.Length == 0) return;
        var (r, g, b) = EngineTypes.Rgb(hex);
        // Each channel becomes v/255 to four places, e.g. 128 gives about 0.502.
        var rgb = string.Join(" ", new[] { r, g, b }.Select(v => PdfSyntax.Fixed(v / 255.0, 4)));
        // Only fill-colour operators inside text objects are replaced; the stream is written back
        // only if something changed.
        var fixedStream = TextBlock().Replace(ap, block => FillOp().Replace(block.Value, rgb + " rg"));
        if (fixedStream != ap) SetAP(a, fixedStream);
    }

    /// <summary>
    /// Matches only unsigned plain decimals, so negative or exponent-form operands are left as they
    /// are.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"[0-9.]+\s+[0-9.]+\s+[0-9.]+\s+rg")]
    private static partial System.Text.RegularExpressions.Regex FillOp();

    private unsafe void WriteLeader(nint page, Markup mk, Pt tip, Pt knee, int k)
    {
        var ap = Pdfium.FPDFPage_CreateAnnot(page, EngineTypes.ST.Line);
        if (ap == 0) return;
        var s = mk.Style;
        // The rect boxes knee and tip, padded by twice the width plus 10.
        var everything = Model.Markups.Bbox(new[] { knee, tip });
        var pad = s.Width * 2 + 10;
        SetRect(ap, everything.X0 - pad, everything.Y0 - pad, everything.X1 + pad, everything.Y1 + pad);
        Pdfium.FPDFAnnot_SetFlags(ap, EngineTypes.FlagsOf(mk));
        Pdfium.EPDFAnnot_SetOpacity(ap, (float)s.Opacity);

        // Both points go in one native buffer; the second pointer is offset by one FS_POINTF, so
        // the line runs from knee to tip.
        WithPoints(new[] { knee, tip }, raw =>
            Pdfium.EPDFAnnot_SetLine(ap, (Pdfium.FS_POINTF*)raw, (Pdfium.FS_POINTF*)((byte*)raw + sizeof(Pdfium.FS_POINTF))));
        SetColor(ap, 0, s.Stroke);
        Pdfium.EPDFAnnot_SetBorderStyle(ap, 1, (float)s.Width);
        // No ending at the knee and an open arrow at the tip.
        Pdfium.EPDFAnnot_SetLineEndings(ap, 0, (int)LineEnd.OpenArrow);
        SetString(ap, "T", mk.Author);
        SetString(ap, "Subj", mk.Subject);
        // k separates several arrows of one markup, while LeaderKey links each back to it.
        SetString(ap, "NM", mk.Id + "-arrow" + k);
        SetString(ap, EngineTypes.LeaderKey, mk.Id);
        GenerateAppearance(ap);
        Pdfium.FPDFPage_CloseAnnot(ap);
    }

    public PdfEngine(RenderPool pool) => this.pool = pool;

    // === metadata ===

    private static unsafe string GetMeta(nint doc, string key) =>
        Pdfium.ReadUtf16((p, n) => Pdfium.FPDF_GetMetaText(doc, key, (void*)p, n));

    private static void SetMeta(nint doc, string key, string value) =>
        Pdfium.EPDF_SetMetaText(doc, key, value);

    private static unsafe bool Marked(nint o, string key)
    {
        int _;
        // True if any content mark on the object has an integer parameter named key; the value
        // itself is discarded.
        for (uint m = 0, n = (uint)Pdfium.FPDFPageObj_CountMarks(o); m < n; m++)
        {
            var mark = Pdfium.FPDFPageObj_GetMark(o, m);
            if (mark != 0 && Pdfium.FPDFPageObjMark_GetParamIntValue(mark, key, &_) != 0) return true;
        }
        return false;
    }

    private static void StripMarked(nint page, string key)
    {
        var dirty = false;
        // Walks backwards so removing an object does not shift the indexes still to visit.
        for (var i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            var o = Pdfium.FPDFPage_GetObject(page, i);
            if (!Marked(o, key)) continue;
            if (Pdfium.FPDFPage_RemoveObject(page, o) != 0)
            {
                // An object is destroyed only after it has been removed from the page.
                Pdfium.FPDFPageObj_Destroy(o);
                dirty = true;
            }
        }
        // Page content is regenerated only when at least one object was removed.
        if (dirty) Pdfium.FPDFPage_GenerateContent(page);
    }

    /// <summary>
    /// Header and footer objects are the ones carrying an HfMark parameter.
    /// </summary>
    private static void StripHeaderFooter(nint page) => StripMarked(page, EngineTypes.HfMark);
}
