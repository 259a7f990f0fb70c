/*
 * Drives the ribbon's whole-document commands through a headless window and checks what each one
 * writes or draws. Each test opens a window through Use, then sets up the scripted dialog answer
 * (Answer or PageDialogs.Scripted) and the path queued on Headless.Picker.Next before it clicks
 * the ribbon button, because the answer is looked up when the dialog opens. It then polls with
 * Until for the output files or the window's state. Results are checked by opening the output
 * again in an EngineClient, by reading the saved bytes, or by counting dark pixels with Ink. Close
 * answers No to the save prompt.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

using static Use;

// The whole-document commands of the ribbon's Document and Review groups, tried
// from the window on the engine tests' plan (page 1: 300 x 200 pt with "Hello World" at the top and
// a thick line near the foot; page 2: 200 x 100 pt turned a quarter; labels i and A-1; a bookmark
// "Plan" to page 2).
public class WholeDocumentTests
{
    [Fact]
    public Task SplitsIntoAFileForEachBookmark() => Headless.Run(async () =>
    {
        // The file name matters: the split files are named "plan - " plus the bookmark title or
        // page label.
        var w = await Opened(name: "plan.pdf");
        var folder = Dir();
        PageDialogs.Scripted.Enqueue("by=bookmarks");
        Headless.Picker.Next.Enqueue(folder);
        Click(w, Ribbon(w, "Split"));
        // Two files: one for the bookmark "Plan" and one for the page before it.
        await Until(() => Directory.GetFiles(folder).Length == 2, w);
        using var engine = new EngineClient(ReadTests.Sink, 1);
        var plan = await engine.Open(await File.ReadAllBytesAsync(Path.Combine(folder, "plan - Plan.pdf")));
        // Page 2 is 200 x 100 turned a quarter, so the split file's single page reports a width of
        // 100.
        Assert.Equal(100, Assert.Single(plan.Pages).Width);
        // The page before the first bookmark, named by its page name.
        Assert.Equal(300, Assert.Single((await engine.Open(await File.ReadAllBytesAsync(Path.Combine(folder, "plan - i.pdf")))).Pages).Width);
        Close(w);
    });

    [Fact]
    public Task HeaderAndFooterAreDrawnOnThePagesAndSaved() => Headless.Run(async () =>
    {
        // Two blank pages with no content stream, so any ink found later in the band can only come
        // from the header and footer.
        var w = await Opened(TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>"), "plan.pdf");
        // Page 0 from y 20 to 60 across its full 300 pt width, which is the footer band near the
        // foot, since y runs up.
        Assert.Equal(0, Ink(w, 0, 0, 20, 300, 60));
        Answer("Header & Footer", d =>
        {
            // Clicking a box focuses it, so the token button that follows inserts into that box;
            // boxes 4 and 5 become Text[4] and Text[5].
            var boxes = d.GetVisualDescendants().OfType<TextBox>().ToList();
            Click(d, boxes[4]);
            Click(d, ButtonIn(d, "Page of pages"));
            Click(d, boxes[5]);
            Click(d, ButtonIn(d, "File name"));
            Click(d, ButtonIn(d, "OK"));
        });
        Click(w, Ribbon(w, "Header & Footer"));
        // The store keeps placeholders; page numbers and the file name are filled in per page when
        // drawn or written.
        Assert.Equal(["", "", "", "", "Page {page} of {pages}", "{file}"], w.Store.HeaderFooter!.Text);
        // Some text is drawn, but far less than a filled band would give.
        Assert.InRange(Ink(w, 0, 0, 20, 300, 60), 20, 3000);

        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        // Dirty is cleared once the save has finished writing.
        await Until(() => !w.Store.Dirty, w);
        // In the saved file the footer is the pages' own text, written in their content streams.
        var file = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(w.ShownTab!.Path!));
        // Latin1 maps each byte to one char and back, so every stream body is inflated byte for
        // byte and the results are joined.
        var content = string.Concat(Regex.Matches(file, "stream\r?\n(.*?)endstream", RegexOptions.Singleline).Select(m =>
            new StreamReader(new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(m.Groups[1].Value)), CompressionMode.Decompress)).ReadToEnd()));
        // The words are looked for as hex because the text is written as hex strings; "plan" is
        // the file name without its extension.
        foreach (var words in new[] { "Page 1 of 2", "Page 2 of 2", "plan" })
            Assert.Contains(Convert.ToHexString(Encoding.ASCII.GetBytes(words)), content);
        Close(w);
    });

    [Fact]
    public Task CombinesPdfsAndPicturesInTheOrderDraggedTo() => Headless.Run(async () =>
    {
        var w = await Opened();
        var pdf = await Written(TestPdf.Plan(), "plan.pdf");
        // 160 x 80 pixels, so the picture's page should come out at a ratio of 2:1.
        var png = Picture(Path.Combine(Dir(), "photo.png"), 160, 80);
        // Both paths are joined by "|" so that they come back from a single multi-file pick.
        Headless.Picker.Next.Enqueue(pdf + "|" + png);
        Answer("Combine files", async d =>
        {
            Click(d, ButtonIn(d, "Add files…"));
            List<Border> cards = [];
            // Polls until both cards are present and each shows its thumbnail; a card is known by
            // a tooltip that is an existing file's path. The PDF's card comes first, as added.
            await Until(() => (cards = [.. d.GetVisualDescendants().OfType<Border>().Where(b => ToolTip.GetTip(b) is string t && File.Exists(t))]).Count == 2
                && cards.All(c => c.GetVisualDescendants().OfType<Image>().Any()));
            // The picture's card dragged onto the PDF's.
            var (from, onto) = (cards[1].TranslatePoint(new Point(80, 30), d)!.Value, cards[0].TranslatePoint(new Point(80, 30), d)!.Value);
            d.MouseDown(from, MouseButton.Left);
            // A first short move starts the drag before the pointer reaches the target card.
            d.MouseMove(from - new Point(20, 0), RawInputModifiers.LeftMouseButton);
            d.MouseMove(onto, RawInputModifiers.LeftMouseButton);
            d.MouseUp(onto, MouseButton.Left);
            Click(d, ButtonIn(d, "Combine"));
        });
        Click(w, Ribbon(w, "Combine"));
        // Three pages: one for the photo, then the plan's two.
        await Until(() => w.ShownTab!.Name == "Combined.pdf" && w.View.Pages.Count == 3, w);
        // The combined file has a bookmark for each input, in the dragged order with the photo
        // first.
        Assert.Equal(["photo", "plan"], w.Store.Bookmarks.Select(b => b.Title));
        Assert.Equal(2.0, w.View.Pages[0].Data.Info.Width / w.View.Pages[0].Data.Info.Height, 2);
        Assert.Equal(300, w.View.Pages[1].Data.Info.Width);
        Close(w);
    });

    [Fact]
    public Task ConvertsPngJpegAndMultiPageTiffIntoPdfs() => Headless.Run(async () =>
    {
        var w = Window();
        var dir = Dir();
        var tif = Path.Combine(dir, "scan.tif");
        // A two-page TIFF: each page is 90 x 30, 8-bit grey, in one strip; page 0 is black and
        // page 1 is grey 100.
        using (var t = Tiff.Open(tif, "w"))
            for (short page = 0; page < 2; page++)
            {
                foreach (var (tag, v) in new (TiffTag, object)[] { (TiffTag.IMAGEWIDTH, 90), (TiffTag.IMAGELENGTH, 30), (TiffTag.BITSPERSAMPLE, 8),
                    (TiffTag.SAMPLESPERPIXEL, 1), (TiffTag.PHOTOMETRIC, Photometric.MINISBLACK), (TiffTag.ROWSPERSTRIP, 30), (TiffTag.SUBFILETYPE, FileType.PAGE) })
                    t.SetField(tag, v);
                for (int row = 0; row < 30; row++) t.WriteScanline(Enumerable.Repeat((byte)(page * 100), 90).ToArray(), row);
                t.WriteDirectory();
            }
        // Each input becomes a PDF of the same base name in the same folder, so scan.tif becomes
        // scan.pdf.
        await w.ConvertFiles([Picture(Path.Combine(dir, "a.png"), 120, 60), Picture(Path.Combine(dir, "b.jpg"), 60, 120), tif]);
        using var engine = new EngineClient(ReadTests.Sink, 1);
        async Task<IReadOnlyList<PageInfo>> Pages(string name) => (await engine.Open(await File.ReadAllBytesAsync(Path.Combine(dir, name)))).Pages;
        // 120 x 60 gives a page twice as wide as high; b.jpg at 60 x 120 gives the reverse.
        Assert.True(Assert.Single(await Pages("a.pdf")) is { Width: var aw, Height: var ah } && aw == 2 * ah);
        Assert.True(Assert.Single(await Pages("b.pdf")) is { Width: var bw, Height: var bh } && bh == 2 * bw);
        Assert.Equal(2, (await Pages("scan.pdf")).Count);
        // The first converted file is the one left shown.
        Assert.Equal("a.pdf", w.ShownTab!.Name);
        Close(w);
    });

    [Fact]
    public Task FlattensTheMarkupsShownOrAllIntoACopy() => Headless.Run(async () =>
    {
        var w = await Opened();
        Click(w, Ribbon(w, "Rectangle"));
        DragOnPage(w, 0, 50, 60, 120, 120);
        Click(w, Ribbon(w, "Ellipse"));
        DragOnPage(w, 0, 180, 60, 260, 130);
        Assert.Equal(2, w.Store.Markups.Count);
        // With the ellipse hidden, the default flatten leaves it out of the copy.
        w.Store.HiddenTypes.Add(MarkupType.Ellipse);
        using var engine = new EngineClient(ReadTests.Sink, 1);
        // The markups shown, then with "Leave hidden markups out" cleared, all of them.
        foreach (var all in new[] { false, true })
        {
            var to = Path.Combine(Dir(), "flat.pdf");
            Headless.Picker.Next.Enqueue(to);
            Answer("Flatten", d =>
            {
                // The dialog's only visible check box is "Leave hidden markups out"; clicking it
                // clears it.
                if (all) Click(d, d.GetVisualDescendants().OfType<CheckBox>().Single(c => c.IsVisible));
                Click(d, ButtonIn(d, "Save copy…"));
            });
            Click(w, Ribbon(w, "Flatten"));
            await Until(() => File.Exists(to), w);
            var flat = await engine.Open(await File.ReadAllBytesAsync(to), true);
            // No markups remain in the copy because they are now drawn into the page itself.
            Assert.Empty(flat.Markups);
            // At scale 1 a pixel is a point, so the 300 x 200 pt page renders 300 pixels wide.
            var page = (await engine.Render("flat", new RenderRequest(flat.DocId, 0, 1)))!;
            var px = (byte[])page.Image;
            // Page points to pixels: y runs down from the top, 200 pt high.
            bool Inked(double x, double y) => Enumerable.Range(-2, 5).Any(d => px[((200 - (int)y + d) * page.Width + (int)x) * 4 + 1] < 200
                || px[((200 - (int)y) * page.Width + (int)x + d) * 4 + 1] < 200);
            Assert.True(Inked(50, 90));
            // The ellipse appears only in the second pass, once hidden markups are included.
            Assert.Equal(all, Inked(180, 95));
        }
        Close(w);
    });

    [Fact]
    public Task ExportsPagesAsPngAndJpegPictures() => Headless.Run(async () =>
    {
        var w = await Opened();
        foreach (var (choice, ext) in new[] { ("PNG (sharp lines)", "png"), ("JPEG (smaller, for scans)", "jpg") })
        {
            var folder = Dir();
            Headless.Picker.Next.Enqueue(folder);
            Answer("Export", d =>
            {
                Click(d, d.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content as string == choice));
                Click(d, ButtonIn(d, "Export…"));
            });
            Click(w, Ribbon(w, "Export"));
            await Until(() => Directory.GetFiles(folder).Length == 2, w);
            // Each picture is named by its page label: i for page 1 and A-1 for page 2.
            Assert.Equal(["A-1." + ext, "i." + ext], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            // 300 pt at 150 dpi.
            using var picture = SKBitmap.Decode(Path.Combine(folder, "i." + ext));
            // 300 pt at 150 dpi is 300 / 72 * 150 = 625 px.
            Assert.Equal(625, picture.Width);
        }
        Close(w);
    });

    [Fact]
    public Task TheMarkupSummaryReportIsAPdf() => Headless.Run(async () =>
    {
        var w = await Opened(name: "plan.pdf");
        Click(w, Ribbon(w, "Rectangle"));
        DragOnPage(w, 0, 50, 60, 120, 120);
        Answer("Markup summary", d =>
        {
            Click(d, d.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content as string == "Report to print (sent to the printer as a PDF)"));
            Click(d, ButtonIn(d, "Make…"));
        });
        var printed = Path.Combine(Path.GetTempPath(), "zalvidor-print");
        // Existing report folders are counted first so that a new one can be recognised.
        var before = Directory.Exists(printed) ? Directory.GetDirectories(printed).Length : 0;
        Click(w, Ribbon(w, "Summary"));
        await Until(() => Directory.Exists(printed) && Directory.GetDirectories(printed).Length > before && w.HintText.Contains("print"), w);
        // The newest folder by creation time holds this run's report.
        var report = Directory.GetDirectories(printed).OrderBy(Directory.GetCreationTimeUtc).Last();
        using var engine = new EngineClient(ReadTests.Sink, 1);
        var pdf = await engine.Open(await File.ReadAllBytesAsync(Path.Combine(report, "Markup summary.pdf")));
        // An A4 page, drawn: the report's picture of its table.
        Assert.Equal(595, (int)Assert.Single(pdf.Pages).Width);
        var px = (byte[])(await engine.Render("report", new RenderRequest(pdf.DocId, 0, 0.5)))!.Image;
        // At least 200 pixels with green below 128, but fewer than half of them (px.Length / 8 is
        // half the pixel count).
        Assert.InRange(Enumerable.Range(0, px.Length / 4).Count(i => px[4 * i + 1] < 128), 200, px.Length / 8);
        Close(w);
    });

    // A gray picture of that many pixels, as PNG or JPEG by its name.
    static string Picture(string path, int width, int height)
    {
        using var b = new SKBitmap(width, height);
        b.Erase(SKColors.Gray);
        using var f = File.Create(path);
        // The quality of 90 matters only for JPEG; the extension picks the format.
        SKImage.FromBitmap(b).Encode(path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90).SaveTo(f);
        return path;
    }

    // How many dark pixels the window shows in a box of a page (page points).
    static int Ink(MainWindow w, int page, double x0, double y0, double x1, double y1)
    {
        var v = w.View;
        using var frame = w.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        // Page y runs up, so (x0, y1) gives the box's top-left window point and (x1, y0) its
        // bottom-right.
        var (a, b) = (At(x0, y1), At(x1, y0));
        var row = new byte[fb.RowBytes];
        int n = 0;
        for (int y = (int)a.Y; y < (int)b.Y; y++)
        {
            // Only the rows inside the box are copied out of the locked frame buffer.
            Marshal.Copy(fb.Address + y * fb.RowBytes, row, 0, row.Length);
            // The three colour bytes are summed, so their order in the frame does not matter.
            for (int x = (int)a.X; x < (int)b.X; x++) n += row[4 * x] + row[4 * x + 1] + row[4 * x + 2] < 300 ? 1 : 0;
        }
        return n;
        // A local function declared after the return is still in scope for the whole method.
        Point At(double x, double y) => v.Viewport.TranslatePoint(v.ToViewport(v.Pages[page], new Pt(x, y)), w)!.Value;
    }
}
