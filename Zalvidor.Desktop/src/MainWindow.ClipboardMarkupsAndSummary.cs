namespace Zalvidor.Desktop;

// Markups taken in from the clipboard, their pictures, quantities and the markup summary.

using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Office;
using SaveFileDialog = Zalvidor.Desktop.Ui.SaveFileDialog;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>Validate a clipboard payload without touching the store.</summary>
    public (List<Markup> Markups, Dictionary<string, ImageAsset> Images)? FromClipboard(string json)
    {
        // Any malformed payload gives null instead of an exception, and the store is left
        // untouched.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // The format tag is optional, but a payload that names a different format is refused.
            if (r.TryGetProperty("format", out var f) && f.GetString() != "zalvidor-markups") return null;
            if (!r.TryGetProperty("markups", out var raw) || raw.ValueKind != JsonValueKind.Array) return null;
            // At most 5000 entries are read. A page that is missing, not an integer or negative
            // becomes page 0, and OfType drops any null the sanitizer returns.
            var items = raw.EnumerateArray().Take(5000).Select(x => Sanitize.Markup(x, x.TryGetProperty("page", out var pg) && pg.TryGetInt32(out var i) && i >= 0 ? i : 0))
                                           .OfType<Markup>().ToList();
            // Only pictures that a kept markup refers to are looked at, so unused assets in the
            // payload are never decoded.
            var images = r.TryGetProperty("images", out var ims) ? ImportedImages(ims, items.Where(m => m.ImageId != null).Select(m => m.ImageId).ToHashSet()) : new Dictionary<string, ImageAsset>();
            return (items, images);
        }
        catch { return null; }
    }

    /// <summary>Bring the pictures that moved markups reference into this document's image store.</summary>
    public void AdoptImages(IReadOnlyDictionary<string, ImageAsset> images)
    {
        // TryAdd keeps an asset already stored under the same ID, so an import never replaces an
        // existing picture.
        foreach (var (id, asset) in images) store.Images.TryAdd(id, asset);
    }

    /// <summary>A picture pasted or dragged in is opened as an image.</summary>
    public (string Id, int W, int H)? ImageFromPicture(Avalonia.Media.Imaging.Bitmap picture)
    {
        try { return ImageFrom(Encode(picture, true)); }
        catch { Notice("Could not read that picture"); return null; }
    }

    /// <summary>Import the image assets a moved set of markups refers to, from a payload. Only
    /// asset IDs the payload actually references and that are not present yet are taken — hostile or
    /// oversized entries are dropped (every dimension is bounded and checked against the decoded picture).</summary>
    private Dictionary<string, ImageAsset> ImportedImages(JsonElement raw, HashSet<string> ids)
    {
        var result = new Dictionary<string, ImageAsset>();
        if (raw.ValueKind != JsonValueKind.Object) return result;
        foreach (var prop in raw.EnumerateObject())
        {
            // An entry is taken only when it is referenced, its ID has the asset form, and the ID
            // is not in the store yet.
            if (!ids.Contains(prop.Name) || !AssetId().IsMatch(prop.Name) || store.Images.ContainsKey(prop.Name)) continue;
            var a = prop.Value;
            // Both sides must be 1 to 8192. This keeps w * h * 4 within int: 8192 * 8192 * 4 =
            // 268,435,456.
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty("w", out var wv) || !wv.TryGetInt32(out var w) ||
                !a.TryGetProperty("h", out var hv) || !hv.TryGetInt32(out var h) || w < 1 || h < 1 || w > 8192 || h > 8192 ||
                !a.TryGetProperty("png", out var pv) || pv.GetString() is not { } png || !png.StartsWith("data:image/png;base64,", StringComparison.Ordinal)) continue;
            try
            {
                // The skipped 22 characters are exactly the "data:image/png;base64," prefix.
                using var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(png[22..])));
                // The declared size must match the decoded picture, or the entry is dropped.
                if (bmp.PixelSize.Width != w || bmp.PixelSize.Height != h) continue;
                using var wb = new WriteableBitmap(bmp.PixelSize, new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
                byte[] px;
                // Rows are copied one at a time because RowBytes can exceed w * 4, while px is
                // packed at w * 4 bytes per row.
                using (var fb = wb.Lock()) { px = new byte[w * h * 4]; bmp.CopyPixels(fb); for (var yy = 0; yy < h; yy++) System.Runtime.InteropServices.Marshal.Copy(fb.Address + yy * fb.RowBytes, px, yy * w * 4, w * 4); }
                // Swaps bytes 0 and 2 of every pixel, which turns the BGRA buffer into RGBA.
                for (var o = 0; o < px.Length; o += 4) (px[o], px[o + 2]) = (px[o + 2], px[o]);
                result[prop.Name] = new ImageAsset(w, h, px);
            }
            catch { }
        }
        return result;
    }

    (double, string)? QuantityOf(Markup m)
    {
        // Measured on the drawing — the value and unit come together, so the sheet never shows a unit
        // that disagrees with the number beside it.
        var s = store.ScaleOf(m); var u = s.Unit == LengthUnit.FtIn ? "ft" : Model.Measure.UnitName(s.Unit);
        // Feet-and-inches scales give a single decimal number here, labelled "ft".
        return m.Type switch
        {
            MarkupType.Length or MarkupType.Perimeter => (Model.Measure.PolylineLength(m.Points) * s.UnitsPerPoint, u),
            MarkupType.Area => (Model.Measure.AreaValue(Model.Measure.NetArea(m), s), Model.Measure.UnitName(Model.Measure.AreaUnitOf(s)) + "²"),
            MarkupType.Count => ((double)m.Points.Count, "items"),
            _ => null
        };
    }

    (double, string)? VolumeOf(Markup m)
        => m.Type == MarkupType.Area && Model.Measure.VolumeValue(m, store.ScaleOf(m)) is { } v ? (v, Model.Measure.UnitName(Model.Measure.AreaUnitOf(store.ScaleOf(m))) + "³") : null;

    /// <summary>
    /// Counts and millimetre units, including mm² and mm³, show no decimals. Everything else shows
    /// two.
    /// </summary>
    static string FmtQty(double v, string unit) => v.ToString(unit == "items" || unit.StartsWith("mm") ? "F0" : "F2", Inv);
    /// <summary>
    /// Rounds through the invariant text form, so 1.234567 becomes 1.2346 in any locale.
    /// </summary>
    static double Fixed4(double v) => double.Parse(v.ToString("F4", Inv), Inv);

    /// <summary>
    /// Pages are shown 1-based, so page 0 is "Page 1". Any unrecognised key groups by author.
    /// </summary>
    static string GroupOf(Markup m, string by) => by switch
    { "page" => "Page " + (m.Page + 1), "type" => Markups.DefaultSubject(m.Type), "subject" => m.Subject.Length > 0 ? m.Subject : Markups.DefaultSubject(m.Type), "status" => m.Status?.ToString() ?? "No status", "layer" => m.Layer ?? "No layer", _ => m.Author.Length > 0 ? m.Author : "(no author)" };

    /// Totals per group and unit — counts are always there; lengths and areas where the markups have them.
    List<(string Group, int Count, double? Amount, string Unit)> TotalsOf(IEnumerable<Markup> ms)
    {
        // Rows are keyed by the raw subject and unit. The same subject measured in two units gives
        // two rows.
        var map = new Dictionary<string, (string, int, double?, string)>(); var keys = new List<string>();
        foreach (var m in ms)
        {
            // Each markup adds its count and amount under its group; lengths and areas add under their own unit.
            var contribs = new List<(double, string)?> { QuantityOf(m) };
            // A highlighter with a volume adds to both its area row and its volume row, so it is
            // counted in each.
            if (VolumeOf(m) is var vol and not null) contribs.Add(vol);
            foreach (var q in contribs)
            {
                var key = m.Subject + "\0" + q?.Item2;
                // A markup with no quantity opens a count-only row whose amount stays null.
                if (!map.TryGetValue(key, out var row)) { map[key] = row = (m.Subject, 0, q is null ? null : 0, q?.Item2 ?? ""); keys.Add(key); }
                row.Item2++; if (q is var (v, _)) row.Item3 = (row.Item3 ?? 0) + v;
                // The row is a value tuple, so the changed copy must be written back or the count
                // is lost.
                map[key] = row;
            }
        }
        // Sorting follows the current culture and is case-sensitive.
        var c = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, false);
        return keys.Select(k => map[k]).OrderBy(r => r.Item1, c).ThenBy(r => r.Item4, c).ToList();
    }

    async Task<Dictionary<string, SheetPicture>> MarkupPictures(List<Markup> ms)
    {
        var want = ms.Select(m => m.Id).ToHashSet();
        // Requested markups are drawn even when hidden, so each picture shows its own markup.
        var req = SaveRequestOf(shown); req.Markups = req.Markups.Where(m => want.Contains(m.Id) || store.IsVisible(m)).ToList(); req.Fonts = UsedFonts(out _);
        var dict = new Dictionary<string, SheetPicture>();
        OpenResult res = null;
        try
        {
            // Any failure discards every picture and gives null, never a partial set. The reopened
            // document is always closed. It is opened as a saved copy to print is: its markups are
            // not read back, so the file draws them all.
            var pdf = await engine.Save(shown.Result.DocId, req);
            res = await engine.Open(pdf, false, false);
            for (var i = 0; i < ms.Count; i++)
            {
                var m = ms[i];
                Hint($"Markup summary: picture {i + 1} of {ms.Count}…");
                // A markup on a page the rendered copy lacks gets no picture.
                if (m.Page >= res.Pages.Count) continue;
                var page = res.Pages[m.Page];
                var box = Markups.Bbox(m.Points.Concat(m.Strokes?.SelectMany(s => s) ?? []).Concat(m.Quads?.SelectMany(q => q) ?? []).Concat(m.Cutouts?.SelectMany(c => c) ?? []).Select(page.Matrix.Apply).ToList());
                // Margin is the larger of 18 and 20% of the longer side: a 200-wide box gets 40.
                var margin = Math.Max(18, 0.2 * Math.Max(box.X1 - box.X0, box.Y1 - box.Y0));
                var x0 = Math.Max(0, box.X0 - margin); var y0 = Math.Max(0, box.Y0 - margin); var x1 = Math.Min(page.Width, box.X1 + margin); var y1 = Math.Min(page.Height, box.Y1 + margin);
                // Sizes are at least 1 so the scale divisions never divide by zero.
                var crop = Math.Max(1, x1 - x0); var cropH = Math.Max(1, y1 - y0);
                var shownScale = Math.Min(PicW / crop, PicH / cropH); const double maxResolution = 8;
                // Pixels are rendered at twice the shown size, capped at 8. For example, cropH 400
                // gives 160/400 = 0.4 shown and 0.8 rendered, when the width is not the tighter
                // limit.
                var renderScale = Math.Min(2 * shownScale, maxResolution);
                var rect = new PixelRect((int)Math.Round(x0 * renderScale), (int)Math.Round(y0 * renderScale), Math.Max(1, (int)Math.Round(crop * renderScale)), Math.Max(1, (int)Math.Round(cropH * renderScale)));
                if ((await engine.Render("summary:" + m.Id, new(res.DocId, m.Page, renderScale, 0, rect)))?.Image is not Bitmap bmp) continue;
                using (bmp) dict[m.Id] = new SheetPicture(0, 0, Encode(bmp, true), (int)Math.Round(crop * shownScale), (int)Math.Round(cropH * shownScale));
            }
        }
        catch (Exception e) { Notice("The pictures could not be made: " + e.Message); return null; }
        finally { if (res != null) engine.Close(res.DocId); }
        return dict;
    }

    /// <summary>One summary of every markup you are meant to see — Excel or a PDF to print, for the office.</summary>
    public async Task Summary()
    {
        if (shown == null) return;
        if (store.Markups.Count == 0) { Notice("There are no markups to summarise"); return; }
        // Without hidden markups the shown-only box is not offered, and its value is ignored.
        var hasHidden = store.Markups.Any(m => !store.IsVisible(m));
        var o = new Options(this, "Markup summary", "Make…");
        // Group by: page, the subject of the mark, its type, its review status, its layer, or its author.
        var by = o.Row(); by.Children.Add(new TextBlock { Text = "Group by", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 8, 0) });
        var grouping = new ComboBox { MinWidth = 140 };
        foreach (var (value, label) in new[] { ("page", "Page"), ("subject", "Subject"), ("type", "Type"), ("status", "Status"), ("layer", "Layer"), ("author", "Author") })
            grouping.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        grouping.SelectedIndex = 0;
        by.Children.Add(grouping);
        var excel = o.Radio("Excel workbook (.xlsx)", "fmt", true);
        var pictures = new CheckBox { Content = "Excel: with a picture of each markup (its part of the page)", Margin = new Avalonia.Thickness(18, 2, 0, 4) };
        o.Body.Children.Add(pictures);
        var report = o.Radio("Report to print (sent to the printer as a PDF)", "fmt");
        var shownOnly = new CheckBox { Content = "Only the markups shown (leave hidden ones out)", IsChecked = true, Margin = new Avalonia.Thickness(0, 6, 0, 0), IsVisible = hasHidden };
        o.Body.Children.Add(shownOnly);
        o.Remember("summary", ("by", grouping), ("excel", excel), ("pictures", pictures), ("report", report), ("shownOnly", shownOnly));
        if (!o.ShowDialog().GetValueOrDefault()) return;
        // The Tag holds the key GroupOf expects, not the label.
        var by2 = (string)((ComboBoxItem)grouping.SelectedItem).Tag;
        var shownVal = hasHidden && shownOnly.IsChecked.GetValueOrDefault();
        if (excel.IsChecked.GetValueOrDefault())
        {
            var f = new SaveFileDialog { FileName = BaseName + "-summary.xlsx", Filter = "Workbooks (*.xlsx)|*.xlsx" };
            if (!f.ShowDialog(this).GetValueOrDefault()) return;
            await SummaryWorkbook(by2, pictures.IsChecked.GetValueOrDefault(), shownVal, f.FileName);
        }
        else
        {
            try
            {
                var (paperW, paperH) = ReportPaper();
                var pdf = await ReportPdf(SummaryReport(by2, shownVal), paperW, paperH);
                Notice(await SendToPrinter(pdf, "Markup summary"));
            }
            catch (Exception e) { Notice("Print failed: " + e.Message); }
        }
    }

    /// Markups grouped the same way the summary presents them — shared by the spreadsheet and the print report.
    (List<Markup> All, List<string> Order, Dictionary<string, List<Markup>> Groups) Grouped(string by, bool shownOnly)
    {
        var all = store.Markups.Where(m => !shownOnly || store.IsVisible(m)).OrderBy(m => m.Page).ThenBy(m => m.Created, StringComparer.Ordinal).ToList();
        var groups = new Dictionary<string, List<Markup>>();
        foreach (var m in all)
        {
            var k = GroupOf(m, by); if (!groups.TryGetValue(k, out var g)) groups[k] = g = [];
            g.Add(m);
        }
        var c = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, false);
        // Page groups sort by page number, so "Page 10" comes after "Page 9". The first member's
        // page stands for the group, because all markups are already sorted by page.
        var order = by == "page" ? groups.Keys.OrderBy(k => groups[k][0].Page).ToList() : groups.Keys.OrderBy(k => k, c).ToList();
        return (all, order, groups);
    }
}
