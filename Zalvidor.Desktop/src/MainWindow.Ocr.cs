// The window's actions, message boxes and the menu
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;
using static Zalvidor.Desktop.Ui.UiExt;
using MatrixT = Zalvidor.Model.Mat;
using OcrT = Zalvidor.Model.OcrText;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    /// <summary>The version, the copyright and the licences of the parts the app is built with.</summary>
    public void AboutDialog()
    {
        var d = new Options(this, "About Yet Another PDF", "Close");
        d.Body.MaxWidth = SideMax;
        var version = typeof(MainWindow).Assembly.GetName().Version;
        d.Body.Children.Add(new TextBlock
        {
            Text = "Version " + version?.ToString(3) + " · desktop app for Windows, macOS and Linux (Avalonia)",
            FontWeight = FontWeight.SemiBold, Margin = new(0, 0, 0, 6)
        });
        d.Body.Children.Add(new TextBlock { Text = "© 2026 Sam Rivera. All rights reserved.", Margin = new(0, 0, 0, 6) });
        d.Note("ZALVIDOR includes open-source components, each used under its own licence: PDFium (with FreeType, libjpeg-turbo, OpenJPEG, Little CMS, libpng, zlib and Anti-Grain Geometry), the PaddleOCR PP-OCRv5 models (run by ONNX Runtime: on Windows the one that comes with it) and the IBM Plex Sans Arabic font.");
        d.Note("Portions of this software are copyright © The FreeType Project (www.freetype.org). All rights reserved. This software is based in part on the work of the Independent JPEG Group.");
        string notices = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        var licences = new TextBox
        {
            Text = File.Exists(notices) ? File.ReadAllText(notices) : "The licence file THIRD-PARTY-NOTICES.txt could not be read.",
            IsReadOnly = true, Height = 280, Width = 680, FontFamily = Res.Mono, FontSize = 11.5, TextWrapping = TextWrapping.NoWrap
        };
        ScrollViewer.SetVerticalScrollBarVisibility(licences, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(licences, ScrollBarVisibility.Auto);
        d.Body.Children.Add(licences);
        d.Ask();
    }

    /// <summary>Opens the sample drawing that comes with the app, as a file not yet saved anywhere.</summary>
    public async Task OpenSample()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "sample-slab-plan.pdf");
        if (!File.Exists(path)) { Notice("The sample drawing is missing"); return; }
        byte[] bytes = await File.ReadAllBytesAsync(path);
        await OpenBytesTab(bytes, "sample-slab-plan.pdf");
        // No path is recorded, so the sample opens as an unsaved document with a clean state.
        store.MarkSaved(null);
        SyncDirty(false);
    }

    // Read the text with OCR //

    private (OcrReader? Reader, string Error) Reader()
    {
        if (ocrReader is not null) return (ocrReader, null!);
        string dir = Path.Combine(AppContext.BaseDirectory, "ocr");
        if (!File.Exists(Path.Combine(dir, "det.onnx")))
            return (null!, "the OCR models are missing (the ocr folder beside the app)");
        string? ort = Ort.Find();
        if (ort is null) return (null!, OperatingSystem.IsWindows()
            ? "ONNX Runtime (onnxruntime.dll) is not on this computer"
            : "ONNX Runtime (libonnxruntime) is not with this build yet on macOS and Linux");
        // If construction fails, ocrReader stays null, so the next call tries again.
        try { ocrReader = new OcrReader(dir, new Ort(ort)); return (ocrReader, null!); }
        catch (Exception e) { return (null!, e.Message); }
    }

    private void NeedOcrFont(IEnumerable<OcrT> lines)
    {
        // The font is loaded once, and only when some line has text outside WinAnsi. No lines
        // means no load.
        if (ocrFont is not null || lines.All(l => EngineTypes.WinAnsi().IsMatch(l.Text))) return;
        string path = Path.Combine(AppContext.BaseDirectory, "fonts", "IBMPlexSansArabic-Regular.ttf");
        if (!File.Exists(path)) throw new InvalidOperationException("The OCR font is missing");
        ocrFont = File.ReadAllBytes(path);
    }

    /// The progress bar over the page area, with a cancel button.
    private void InitOcr()
    {
        Button cancel = new() { Content = "Cancel", Padding = new(10, 2), Margin = new(10, 0, 0, 0) };
        cancel.Cls("secondary");
        cancel.Click += (_, _) => ocrCancel?.Cancel();
        ocrProgress.Background = Res.Panel; ocrProgress.BorderBrush = Res.Line;
        ocrProgress.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { ocrBar, ocrText, cancel }
        };
        ViewHost.Children.Add(ocrProgress);
        // Raised above the page view so the bar draws over the page.
        ocrProgress.ZIndex = 60;
    }

    private void ShowProgress(string text, double? value)
    {
        ocrProgress.IsVisible = true;
        ocrText.Text = text;
        ocrBar.IsIndeterminate = value is null;
        if (value is not null) ocrBar.Value = value.Value;
    }

    /// A rendered bitmap as the pixels OCR reads (RGBA, straight alpha).
    private static Rgba RgbaOf(Bitmap b)
    {
        int w = b.PixelSize.Width, h = b.PixelSize.Height;
        byte[] bgra = BitmapBytes.Bgra(b).Pixels; // straight alpha, from the picture's own rows
        // Swaps bytes 0 and 2 of every pixel, turning BGRA into RGBA. Alpha stays where it is.
        for (int x = 0; x < bgra.Length; x += 4) (bgra[x], bgra[x + 2]) = (bgra[x + 2], bgra[x]);
        return new Rgba(w, h, bgra);
    }

    /// The images drawn on the page - where they are in the PDF's own coordinates and the picture.
    private List<(Box Box, ImageAsset Image, double Opacity, string Id)> PicturesOn(int page) =>
        store.Markups.Where(m => m.Page == page && m.Type == MarkupType.Image && m.ImageId is not null
            && store.IsVisible(m) && store.Images.ContainsKey(m.ImageId))
            .Select(m => (Model.Markups.Bbox(m.Points), store.Images[m.ImageId!], m.Style.Opacity, m.Id)).ToList();

    /// The lines for the save: the words as the page now shows them, every Text set taken over.
    private List<OcrT> LiveOcr(List<OcrT> lines) => SaveRequests.LiveOcr(store, lines);

    /// Draws the images into the page's own pixels before OCR reads them - the picture's own
    /// colours where it is there, so a word behind a figure is read.
    private static void DrawPictures(Rgba rgba, IReadOnlyList<(Box Box, ImageAsset Image, double Opacity, string Id)> pics,
        MatrixT m, double scale, int x0, int y0)
    {
        // A determinant near zero means the matrix cannot be inverted, so no picture can be
        // placed.
        double det = m.A * m.D - m.B * m.C;
        if (pics is null || pics.Count == 0 || Math.Abs(det) < 1e-12) return;
        var d = rgba.Data;
        foreach (var (box, img, opacity, _) in pics)
        {
            if (box.Width <= 0 || box.Height <= 0 || img.W < 1 || img.H < 1 || opacity <= 0) continue;
            if (img.Data.Length < img.W * img.H * 4) continue;
            var corners = new[] { new Pt(box.X0, box.Y0), new Pt(box.X1, box.Y0), new Pt(box.X1, box.Y1), new Pt(box.X0, box.Y1) }
                .Select(m.Apply).ToList();
            // This is the picture's bounding box in bitmap pixels, shifted by the cut-out's origin
            // and clipped to the bitmap. Only these pixels are visited.
            int left = Math.Max(0, (int)Math.Floor(corners.Min(q => q.X) * scale - x0));
            int right = Math.Min(rgba.Width - 1, (int)Math.Ceiling(corners.Max(q => q.X) * scale - x0));
            int top = Math.Max(0, (int)Math.Floor(corners.Min(q => q.Y) * scale - y0));
            int bottom = Math.Min(rgba.Height - 1, (int)Math.Ceiling(corners.Max(q => q.Y) * scale - y0));
            var idata = img.Data;
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                {
                    // page's own reading of this pixel, back to PDF coordinates, then into the picture
                    double px = (x + 0.5 + x0) / scale - m.E, py = (y + 0.5 + y0) / scale - m.F;
                    // Inverts the page matrix: the translation is taken off first, then the 2x2
                    // part is undone by its determinant, giving the point in the PDF's own
                    // coordinates.
                    double ux = (m.D * px - m.C * py) / det, uy = (-m.B * px + m.A * py) / det;
                    double sx = (ux - box.X0) / box.Width * img.W - 0.5;
                    // PDF y grows upward while picture rows grow downward, so rows count down from
                    // Y1. uy = Y1 gives sy = -0.5, the top edge of row 0.
                    double sy = (box.Y1 - uy) / box.Height * img.H - 0.5;
                    // Sample centres run from -0.5 to W-0.5 across the picture, so anything
                    // outside those bounds lies beyond it.
                    if (sx < -0.5 || sy < -0.5 || sx > img.W - 0.5 || sy > img.H - 0.5) continue;
                    int x0p = (int)Math.Floor(sx), y0p = (int)Math.Floor(sy);
                    double fx = sx - x0p, fy = sy - y0p;
                    // Weighted by where the sample falls, so the edge is smooth - never brighter,
                    // and only pixels the picture reaches are kept.
                    double qr = 0, qg = 0, qb = 0, qw = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        // Bit 0 of k picks the right-hand neighbour and bit 1 the lower one. The
                        // clamp repeats the border pixel at the picture's edge.
                        int ax = Math.Clamp(x0p + (k & 1), 0, img.W - 1), ay = Math.Clamp(y0p + (k >> 1), 0, img.H - 1);
                        int o = (ay * img.W + ax) * 4;
                        // The bilinear weight is scaled by the sample's alpha, so qw becomes the
                        // coverage and the colours are an alpha-weighted average. For example, fx
                        // = 0.25, fy = 0 and all four alphas at 255 gives weights 0.75 and 0.25,
                        // so qw = 1.
                        double w = (((k & 1) == 0 ? 1 - fx : fx) * ((k >> 1) == 0 ? 1 - fy : fy)) * idata[o + 3] / 255.0;
                        qr += idata[o] * w; qg += idata[o + 1] * w; qb += idata[o + 2] * w; qw += w;
                    }
                    if (qw <= 0) continue; // outside the picture
                    // Coverage times the markup's opacity is capped at 1, so a fully covered pixel
                    // takes only the picture's colour.
                    double a = Math.Min(1, qw * opacity);
                    int o2 = (y * rgba.Width + x) * 4;
                    d[o2] = (byte)Math.Round(d[o2] * (1 - a) + qr / qw * a);
                    d[o2 + 1] = (byte)Math.Round(d[o2 + 1] * (1 - a) + qg / qw * a);
                    d[o2 + 2] = (byte)Math.Round(d[o2 + 2] * (1 - a) + qb / qw * a);
                    // The result is treated as opaque once blended, whatever the page pixel's
                    // alpha was.
                    d[o2 + 3] = 255;
                }
        }
    }

    /// Reads every line on the page with OCR - the images drawn into the page first, so a word on one is read too.
    private async Task<List<OcrT>> ReadPage(OcrReader reader, int src, int index, IReadOnlyList<(Box Box, ImageAsset Image, double Opacity, string Id)> pics,
        OcrLang lang, OcrReader.Progress progress, CancellationToken ct)
    {
        var info = (await engine.PageInfos(new[] { (src, index, 0) }))[0];
        // The scale is the smallest of three limits: 2500/600, 7000 pixels on the longer side, and
        // 36 million pixels in all. For a 612x792 page the limits are 4.17, 8.84 and 8.62, giving
        // 2550x3300 pixels. For 2384x3370 the 7000/3370 = 2.08 limit wins.
        double R = Math.Min(Math.Min(2500.0 / 600, 7000.0 / Math.Max(info.Width, info.Height)),
                            Math.Sqrt(36e6 / (info.Width * info.Height)));
        var bmp = (await engine.Render($"ocr:{src}:{index}", new RenderRequest(src, index, R, 0), 1))?.Image as Bitmap;
        if (bmp is null) throw new InvalidOperationException("The page could not be rendered");
        Rgba rgba;
        using (bmp) rgba = RgbaOf(bmp);
        var lines = await Task.Run(() =>
        {
            // The whole page is rendered, so the pixel origin is 0, 0.
            DrawPictures(rgba, pics, info.Matrix, R, 0, 0);              // the images first, the words read over them
            return reader.Read(rgba, lang, Math.Max(1, (int)Math.Floor(R / 1.8)), progress, ct);
        }, ct);
        var m = info.Matrix; double det = m.A * m.D - m.B * m.C;
        // a point of the rendered page, back in the PDF's own coordinates
        Pt ToPdf((double X, double Y) q)
        {
            // This undoes the render: divide by R, then invert the matrix as DrawPictures does.
            double px = q.X / R - m.E, py = q.Y / R - m.F;
            return new Pt((m.D * px - m.C * py) / det, (-m.B * px + m.A * py) / det);
        }
        return lines.Select(ToText).ToList();

        // Topmost on a stack, as the text beneath is hidden.
        string? PictureAt(Pt[] q)
        {
            // A line belongs to the picture that holds its centre, with the picture's edges
            // counting as inside.
            double cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
            // Later pictures are drawn over earlier ones, so the search runs from the end and the
            // first hit wins.
            for (int c = pics.Count - 1; c >= 0; c--)
            {
                var pic = pics[c];
                // Only pictures whose third value is positive can claim a line.
                if (pic.Item3 > 0 && cx >= pic.Item1.X0 && cx <= pic.Item1.X1 && cy >= pic.Item1.Y0 && cy <= pic.Item1.Y1)
                    return pic.Item4;
            }
            return null;
        }

        OcrText ToText(OcrLine l)
        {
            var pts = l.Quad.Select(ToPdf).ToArray();
            return new OcrText(l.Text, pts, PictureAt(pts));
        }
    }

    /// <summary>The OCR lines a file brought with it, by page key - a page whose words need the missing font is left out.</summary>
    private Dictionary<string, List<OcrT>> FileOcr(OpenResult res, int from = 0, int to = int.MaxValue)
    {
        var words = new Dictionary<string, List<OcrT>>();
        foreach (var (p, lines) in res.Ocr ?? new())
        {
            if (p < from || p > to) continue;
            // NeedOcrFont throws when the font is missing. Only this page is dropped; the rest of
            // the file still loads.
            try { NeedOcrFont(lines); } catch { continue; }                 // a word the font must draw, with the font missing, is left out
            words[$"{res.DocId}:{p}"] = lines;
        }
        return words;
    }

    /// Keeps the words the page shows in step with the store - a page that lost its own, and the words OCR added or lost.
    private async Task SyncOcr()
    {
        if (shown is not { } tab) return;
        foreach (string key in store.Ocr.Keys.Concat(shownOcr.Keys).Distinct().ToList())
        {
            string? path = store.Ocr.GetValueOrDefault(key);
            var lines = path is not null && store.OcrLines.GetValueOrDefault(path) is { } l ? LiveOcr(l) : null;
            // The stamp joins the lines' path and their count, so a change in either is sent to
            // the engine again. A null stamp clears the page.
            string? stamp = path is null ? null : $"{path}|{lines?.Count}";
            if (shownOcr.GetValueOrDefault(key) == stamp) continue;
            if (stamp is null) shownOcr.Remove(key); else shownOcr[key] = stamp;
            // Keys have the form "src:index", as FileOcr builds them.
            string[] kp = key.Split(':'); int src = int.Parse(kp[0]), index = int.Parse(kp[1]);
            if (src != tab.Result.DocId && !tab.Sources.Contains(src)) continue;  // this tab did not read the page
            // Cached page text is dropped so the next text query sees the new OCR lines.
            pageTexts.Remove(key);
            await engine.SetOcr(src, index, lines, ocrFont);
        }
    }

    /// <summary>Reads what is written inside a rubber-drawn area of the page - sketched on the page, not as a text box in it.</summary>
    private async Task OcrArea(OcrLang lang)
    {
        if (await PickRegion("Drag a box around the text to read") is not { } pick || pick.Page >= store.Pages.Count) return;
        var page = store.Pages[pick.Page];
        var pics = PicturesOn(pick.Page);

        // A PDF often has the text already - that is taken first, with its own spacing; only when there is none is the drawing read.
        string own = await TextInRect(page.Src, page.Index, pick.Rect, true);
        string text = own;
        if (own.Length == 0)
        {
            var reader = Reader();
            if (reader.Reader is not { } r) { Notice("OCR is not available: " + reader.Error); return; }
            ShowProgress($"Reading the area on page {pick.Page + 1}…", null);
            // Stored in the field so the progress bar's Cancel button reaches this run.
            ocrCancel = new CancellationTokenSource();
            try { text = await OcrInRect(r, page.Src, page.Index, pick.Rect, lang, byLine: true, ocrCancel.Token, pics); }
            catch (Exception e) { Notice("OCR stopped: " + (e is OperationCanceledException ? "cancelled" : e.Message)); return; }
            finally { ocrProgress.IsVisible = false; }
        }
        ShowTextWindow(own.Length > 0 ? $"Text in the area (page {pick.Page + 1}, the PDF's own text)" : $"Text read by OCR (page {pick.Page + 1})",
            text, pick);
    }

    /// <summary>Lines in a rectangle, in page coordinates - the rectangle widened a little so a word cut at the edge is still all there.</summary>
    private async Task<string> OcrInRect(OcrReader reader, int src, int index, double[] rect, OcrLang lang, bool byLine, CancellationToken ct,
        IReadOnlyList<(Box Box, ImageAsset Image, double Opacity, string Id)>? pics = null)
    {
        var info = (await engine.PageInfos(new[] { (src, index, 0) }))[0];
        var m = info.Matrix;
        var corners = new[] { new Pt(rect[0], rect[1]), new Pt(rect[2], rect[1]), new Pt(rect[2], rect[3]), new Pt(rect[0], rect[3]) }.Select(m.Apply).ToList();
        double rx0 = corners.Min(p => p.X), ry0 = corners.Min(p => p.Y), rx1 = corners.Max(p => p.X), ry1 = corners.Max(p => p.Y);
        // The pad is half the shorter side, but never under 6. A 100x20 box gets 10, and a 10x8
        // box gets 6.
        double pad = Math.Max(6, Math.Min(rx1 - rx0, ry1 - ry0) / 2);            // a word cut by the box's edge comes in whole
        double ox0 = Math.Max(0, rx0 - pad), oy0 = Math.Max(0, ry0 - pad), ox1 = Math.Min(info.Width, rx1 + pad), oy1 = Math.Min(info.Height, ry1 + pad);
        // The padded area's longer side is held to 3000 pixels, and the scale never exceeds
        // 2500/600. Max(1, …) keeps a zero-size area from dividing by zero.
        double R = Math.Min(2500.0 / 600, 3000.0 / Math.Max(1, Math.Max(ox1 - ox0, oy1 - oy0)));
        int x0 = (int)Math.Floor(ox0 * R), y0 = (int)Math.Floor(oy0 * R), x1 = (int)Math.Ceiling(ox1 * R), y1 = (int)Math.Ceiling(oy1 * R);
        // A cut-out under 8 pixels either way is not read.
        if (x1 - x0 < 8 || y1 - y0 < 8) return "";
        var bmp = (await engine.Render($"ocr-rect:{src}:{index}", new RenderRequest(src, index, R, 0, new Zalvidor.Engine.PixelRect(x0, y0, x1 - x0, y1 - y0)), 1))?.Image as Bitmap;
        if (bmp is null) return "";
        Rgba rgba;
        using (bmp) rgba = RgbaOf(bmp);
        var lines = await Task.Run(() =>
        {
            // x0, y0 shift the picture placement onto the cut-out's own pixel grid.
            DrawPictures(rgba, pics ?? Array.Empty<(Box Box, ImageAsset Image, double Opacity, string Id)>(), m, R, x0, y0);
            return reader.Read(rgba, lang, Math.Max(1, (int)Math.Floor(R / 1.8)), null, ct);
        }, ct);

        // A word cut by the box is left out - it belongs to whatever surrounds the box, and reading it again by itself is what split words when a drag did not land exactly on the original box.
        bool Inside(double px, double py) => (px + x0) / R >= rx0 && (px + x0) / R <= rx1 && (py + y0) / R >= ry0 && (py + y0) / R <= ry1;
        // A line the box only partly covers keeps the part inside - its words are placed along the line's own way, so the ones inside are picked by their own place.
        var byTop = new List<(string Text, double Y, double X)>();
        foreach (var line in lines)
        {
            var (tl, tr, br, bl) = (line.Quad[0], line.Quad[1], line.Quad[2], line.Quad[3]);
            // The line's axis runs between the midpoints of its left and right edges. Each code
            // point is placed on it by its At fraction.
            double minPx = (tl.X + bl.X) / 2, minPy = (tl.Y + bl.Y) / 2, maxPx = (tr.X + br.X) / 2, maxPy = (tr.Y + br.Y) / 2;
            string keep = "";
            var words = OcrPipeline.CodePoints(line.Text);
            for (int i = 0; i < words.Count; i++)
            {
                // A code point with no At entry is taken to sit at the middle of the line.
                double arisen = i < line.At.Length ? line.At[i] : 0.5;
                double px = minPx + (maxPx - minPx) * arisen, py = minPy + (maxPy - minPy) * arisen;
                if (Inside(px, py)) keep += words[i];
                else if (keep.Length > 0 && !keep.EndsWith(' ')) keep += " ";
            }
            if (keep.Trim().Length > 0) byTop.Add((keep.Trim(), Math.Min(tl.Y, tr.Y), Math.Min(tl.X, bl.X)));
        }
        // Lines whose tops are within 10 rendered pixels count as one row and are ordered left to
        // right. Otherwise they are ordered top to bottom.
        byTop.Sort((p, q) => Math.Abs(p.Y - q.Y) > 10 ? p.Y.CompareTo(q.Y) : p.X.CompareTo(q.X));
        if (!byLine) return Regex.Replace(string.Join(" ", byTop.Select(l => l.Text)), @"\s+", " ").Trim();
        var sb = new StringBuilder();
        for (int i = 0; i < byTop.Count; i++)
        {
            sb.Append(i == 0 ? "" : Math.Abs(byTop[i].Y - byTop[i - 1].Y) > 10 ? "\n" : " ").Append(byTop[i].Text);
        }
        return sb.ToString().Trim();
    }
}
