using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;

namespace Zalvidor.Mcp;

/// <summary>Reads a page's text from its pixels, and hands the recognised text to the engine.</summary>
internal static class OcrRead
{
    /// <summary>
    /// Set only after a successful build, so a missing model or runtime is looked for again on the
    /// next call.
    /// </summary>
    private static OcrReader? reader;

    public static (OcrReader?, string?) Reader()
    {
        if (reader != null) return (reader, null);
        var dir = Path.Combine(AppContext.BaseDirectory, "ocr");
        // Only det.onnx is checked up front; any other failure while building the reader comes
        // back as its message.
        if (!File.Exists(Path.Combine(dir, "det.onnx")))
            return (null, "the OCR models are missing (the ocr folder beside the program)");
        var lib = Ort.Find();
        if (lib == null) return (null, OperatingSystem.IsWindows()
            ? "ONNX Runtime (onnxruntime.dll) is not on this computer"
            : "ONNX Runtime (libonnxruntime) is not with this build");
        try { return (reader = new OcrReader(dir, new Ort(lib)), null); }
        catch (Exception e) { return (null, e.Message); }
    }

    /// <summary>The OCR font, loaded only when there is OCR text that the document's fonts cannot write in.</summary>
    public static byte[]? Font { get; private set; }

    public static void NeedFont(IEnumerable<OcrText> lines)
    {
        // Loaded once and kept. When every line matches WinAnsi no font is read, and an empty list
        // needs none either.
        if (Font != null || lines.All(l => EngineTypes.WinAnsi().IsMatch(l.Text))) return;
        var path = Path.Combine(AppContext.BaseDirectory, "fonts", "IBMPlexSansArabic-Regular.ttf");
        if (!File.Exists(path)) throw new InvalidOperationException("The OCR font is missing");
        Font = File.ReadAllBytes(path);
    }

    /// <summary>BGRA to RGBA, row by row by the frame's stride, into a tightly packed buffer.</summary>
    public static Rgba RgbaOf(Pixels p)
    {
        // The output rows are tight, Width*4 bytes, while source rows are Stride apart; with width
        // 3 and stride 16, row 1 reads from 16 and writes from 12.
        var d = new byte[p.Width * p.Height * 4];
        for (int y = 0; y < p.Height; y++)
            for (int x = 0, src = y * p.Stride, dst = y * p.Width * 4; x < p.Width; x++, src += 4, dst += 4)
            {
                d[dst] = p.Data[src + 2];
                d[dst + 1] = p.Data[src + 1];
                d[dst + 2] = p.Data[src];
                d[dst + 3] = p.Data[src + 3];
            }
        return new Rgba(p.Width, p.Height, d);
    }

    /// <summary>A page's placed pictures, measured on the page, with their opacity and id.</summary>
    public static List<(Box Box, ImageAsset Asset, double Opacity, string Id)> PicturesOn(MarkupStore store, int page) =>
        store.Markups.Where(m => m.Page == page && m.Type == MarkupType.Image && m.ImageId != null
            && store.IsVisible(m) && store.Images.ContainsKey(m.ImageId))
            .Select(m => (Model.Markups.Bbox(m.Points),
                store.Images[m.ImageId],
                m.Style.Opacity,
                m.Id)).ToList();

    /// <summary>Paints the placed pictures onto the rendered page, so recognition reads what the user sees.
    /// Pixel by pixel, through the inverse of the page's matrix.</summary>
    private static void DrawPictures(Rgba rgba, IReadOnlyList<(Box Box, ImageAsset Asset, double Opacity, string Id)> pics,
        Mat m, double scale, int x0, int y0)
    {
        // A singular matrix has no inverse, so nothing can be mapped back and the page stays as
        // rendered.
        var det = m.A * m.D - m.B * m.C;
        if (pics == null || pics.Count == 0 || Math.Abs(det) < 1e-12) return;
        var px = rgba.Data;
        foreach (var (box, ia, opacity, _) in pics)
        {
            // Degenerate boxes, pictures with too little pixel data and invisible pictures are
            // skipped, so nothing is read out of range.
            if (box.Width <= 0 || box.Height <= 0 || ia.W < 1 || ia.H < 1 || opacity <= 0 || ia.Data.Length < ia.W * ia.H * 4) continue;
            var q = new[] { new Pt(box.X0, box.Y0), new Pt(box.X1, box.Y0), new Pt(box.X1, box.Y1), new Pt(box.X0, box.Y1) }
                .Select(m.Apply).ToList();
            // The raster bounds of the transformed corners, clamped to the image, limit the walk
            // to where the picture can land.
            int x1 = Math.Max(0, (int)Math.Floor(q.Min(p => p.X) * scale - x0)),
                x2 = Math.Min(rgba.Width - 1, (int)Math.Ceiling(q.Max(p => p.X) * scale - x0)),
                y1 = Math.Max(0, (int)Math.Floor(q.Min(p => p.Y) * scale - y0)),
                y2 = Math.Min(rgba.Height - 1, (int)Math.Ceiling(q.Max(p => p.Y) * scale - y0));
            var im = ia.Data;
            for (int y = y1; y <= y2; y++)
                for (int x = x1; x <= x2; x++)
                {
                    // The centre of the pixel, mapped back to page space, then into the picture's own pixels, whose rows run top down.
                    double cx = (x + 0.5 + x0) / scale - m.E, cy = (y + 0.5 + y0) / scale - m.F;
                    double pxPage = (m.D * cx - m.C * cy) / det, pyPage = (-m.B * cx + m.A * cy) / det;
                    // Page y grows toward Y1 while picture rows run down, hence Y1 minus y; the
                    // half-pixel shift puts sample centres on whole numbers.
                    double fx = (pxPage - box.X0) / box.Width * ia.W - 0.5, fy = (box.Y1 - pyPage) / box.Height * ia.H - 0.5;
                    if (fx < -0.5 || fy < -0.5 || fx > ia.W - 0.5 || fy > ia.H - 0.5) continue;
                    // Bilinear, weighted by the picture's alpha.
                    int ix = (int)Math.Floor(fx), iy = (int)Math.Floor(fy);
                    double tx = fx - ix, ty = fy - iy, r = 0, g = 0, b = 0, w = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        // Clamping makes the border pixels reach half a pixel outward instead of
                        // fading at the edge.
                        int sx = Math.Clamp(ix + (i & 1), 0, ia.W - 1), sy = Math.Clamp(iy + (i >> 1), 0, ia.H - 1);
                        int o = (sy * ia.W + sx) * 4;
                        double k = ((i & 1) == 0 ? 1 - tx : tx) * ((i >> 1) == 0 ? 1 - ty : ty) * im[o + 3] / 255.0;
                        r += im[o] * k; g += im[o + 1] * k; b += im[o + 2] * k; w += k;
                    }
                    // A fully transparent sample leaves the page pixel as it is and avoids
                    // dividing by zero.
                    if (w <= 0) continue;
                    // Blended over the page by the picture's coverage and opacity; the result is opaque.
                    double t = Math.Min(1, w * opacity);
                    int o2 = (y * rgba.Width + x) * 4;
                    px[o2] = (byte)Math.Round(px[o2] * (1 - t) + r / w * t);
                    px[o2 + 1] = (byte)Math.Round(px[o2 + 1] * (1 - t) + g / w * t);
                    px[o2 + 2] = (byte)Math.Round(px[o2 + 2] * (1 - t) + b / w * t);
                    px[o2 + 3] = 255;
                }
        }
    }

    /// <summary>One page, recognised, with each line's quad kept on the page and the topmost picture it sits on, so text written over a picture stays with it.</summary>
    public static async Task<List<OcrText>> ReadPage(EngineClient engine, OcrReader reader, int src, int index,
        IReadOnlyList<(Box Box, ImageAsset Asset, double Opacity, string Id)> pics, OcrLang lang, CancellationToken ct = default)
    {
        // The page is rendered, then its pictures are painted over it, so what is read is what the user sees.
        var info = (await engine.PageInfos(new[] { (src, index, 0) }))[0];
        // The scale is capped three ways: about 4.17, a longer side of 7000 px, and 3.6e7 px in
        // all. A 612 by 792 page keeps 4.17 (2550 by 3300 px); 2000 by 3000 takes 7000/3000, about
        // 2.33.
        double R = Math.Min(Math.Min(4.166666666666667, 7000.0 / Math.Max(info.Width, info.Height)),
            Math.Sqrt(3.6e7 / (info.Width * (double)info.Height)));
        var pixels = (await engine.Render($"ocr:{src}:{index}", new RenderRequest(src, index, R, 0, null, true, 0), 1))?.Image as Pixels
            ?? throw new InvalidOperationException("The page could not be rendered");
        var rgba = RgbaOf(pixels);
        var lines = await Task.Run(() =>
        {
            // The offset is 0 because the render covers the whole page at scale R.
            DrawPictures(rgba, pics, info.Matrix, R, 0, 0);
            // At R of about 4.17 this argument is 2; it never drops below 1.
            return reader.Read(rgba, lang, Math.Max(1, (int)Math.Floor(R / 1.8)), null, ct);
        }, ct);
        var m = info.Matrix;
        double det = m.A * m.D - m.B * m.C;
        // Undoes the render scale and the page matrix, the same inverse DrawPictures uses, so
        // quads land in the space the picture boxes are measured in.
        Pt ToPage((double x, double y) p)
        {
            double dx = p.x / R - m.E, dy = p.y / R - m.F;
            return new((m.D * dx - m.C * dy) / det, (-m.B * dx + m.A * dy) / det);
        }
        return lines.Select(l =>
        {
            var q = l.Quad.Select(ToPage).ToArray();
            double x = q.Average(p => p.X), y = q.Average(p => p.Y);
            // The last picture drawn under the line's centre is the one on top.
            string? under = null;
            // Pictures with zero opacity were never painted, so they cannot own text; a centre on
            // a box edge counts as inside.
            for (int i = pics.Count - 1; i >= 0; i--)
                if (pics[i].Opacity > 0 && x >= pics[i].Box.X0 && x <= pics[i].Box.X1 && y >= pics[i].Box.Y0 && y <= pics[i].Box.Y1)
                {
                    under = pics[i].Id;
                    break;
                }
            return new OcrText(l.Text, q, under);
        }).ToList();
    }

    /// <summary>Brings the engine's OCR text in line with the store: a page whose reading or live line count changed since it was last shown is sent again, and a page whose reading is gone is cleared.</summary>
    public static async Task Sync(Workspace ws, OpenDoc d)
    {
        var store = d.Store;
        // The union catches pages whose reading was removed; ToList takes a snapshot so ShownOcr
        // can change inside the loop.
        foreach (var k in store.Ocr.Keys.Concat(d.ShownOcr.Keys).Distinct().ToList())
        {
            var id = store.Ocr.GetValueOrDefault(k);
            var now = id == null || !store.OcrLines.TryGetValue(id, out var l) ? null : SaveRequests.LiveOcr(store, l);
            // The fingerprint is null only when the page has no reading; a new id or a changed
            // live line count makes it differ.
            var fp = id == null ? null : id + "|" + now?.Count;
            if (d.ShownOcr.GetValueOrDefault(k) == fp) continue;
            // Recorded before the source check, so pages of other documents are settled too and
            // skipped on the next pass.
            if (fp != null) d.ShownOcr[k] = fp; else d.ShownOcr.Remove(k);
            // Only the file's own pages go to the engine.
            var kp = k.Split(':');
            // Keys take the form "source:page"; any other form throws here.
            int src = int.Parse(kp[0]), pg = int.Parse(kp[1]);
            if (src != d.Result.DocId) continue;
            // now is null when the reading is gone or its lines are missing.
            await ws.Engine.SetOcr(src, pg, now, Font);
        }
    }
}
