using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using SkiaSharp;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Tests.Engine;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Zalvidor.Tests.Desktop;

// The Office files the desktop writes, each through the command the program runs, read back with
// DocumentFormat.OpenXml: a two-page PDF of text with two markups, imported as the More menu does.
public class OfficeExportTests
{
    // Page 1 holds a small table (Room | Area), page 2 a line of notes; both 400 x 300.
    static byte[] Pdf(string area) => TestPdf.Write(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Resources << /Font << /F1 5 0 R >> >> /Contents 7 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        TestPdf.Stream($"BT /F1 14 Tf 40 250 Td (Room) Tj 200 0 Td (Area) Tj ET BT /F1 14 Tf 40 220 Td (Kitchen) Tj 200 0 Td ({area}) Tj ET"),
        TestPdf.Stream("BT /F1 14 Tf 40 250 Td (Notes for the builder) Tj ET"));

    static async Task<(MainWindow W, string Dir)> Open()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var pdf = Path.Combine(dir, "plan.pdf");
        await File.WriteAllBytesAsync(pdf, Pdf("12 m2"));
        await File.WriteAllTextAsync(Path.Combine(dir, "m.json"), """
            {"markups":[
              {"page":0,"type":"rect","points":[[30,30],[120,80]],"subject":"Door","comment":"Check the swing"},
              {"page":1,"type":"rect","points":[[200,100],[260,160]],"subject":"Window"}]}
            """);
        var w = Headless.Window();
        await w.OpenFromShell(pdf);
        await w.ImportMarkupsAsync(Path.Combine(dir, "m.json"));
        return (w, dir);
    }

    // Closed as a user would, saying No to saving the imported markups.
    static void Close(MainWindow w)
    {
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
    }

    static void Valid(OpenXmlPackage doc) => Assert.Empty(new OpenXmlValidator().Validate(doc));

    static WorksheetPart Sheet(SpreadsheetDocument book, int i) =>
        (WorksheetPart)book.WorkbookPart!.GetPartById(book.WorkbookPart.Workbook.Sheets!.Elements<S.Sheet>().ElementAt(i).Id!);

    // Each row's cells, joined by |.
    static List<string> Cells(SpreadsheetDocument book, int sheet) =>
        Sheet(book, sheet).Worksheet.Descendants<S.Row>().Select(r => string.Join("|", r.Elements<S.Cell>().Select(c => c.InnerText))).ToList();

    [Fact]
    public Task PagesAsWordPowerPointAndPictures() => Headless.Run(async () =>
    {
        var (w, dir) = await Open();
        string docx = Path.Combine(dir, "plan.docx"), pptx = Path.Combine(dir, "plan.pptx");
        await w.ExportTo("word", [0, 1], true, 72, true, docx);
        await w.ExportTo("powerpoint", [0, 1], true, 72, true, pptx);
        // Pictures of page 2 alone are named after page 2.
        await w.ExportTo("pictures", [1], true, 72, true, dir);
        Close(w);

        using (var doc = WordprocessingDocument.Open(docx, false))
        {
            Valid(doc);
            var body = doc.MainDocumentPart!.Document.Body!;
            Assert.Equal(2, body.Descendants<W.Drawing>().Count());
            Assert.Equal(2, doc.MainDocumentPart.ImageParts.Count());
            // Exact pages: each page of the document is the PDF page's size, 400 x 300 pt in twips.
            Assert.All(body.Descendants<W.PageSize>(), s => Assert.Equal((8000u, 6000u), (s.Width!.Value, s.Height!.Value)));
        }
        using (var deck = PresentationDocument.Open(pptx, false))
        {
            Valid(deck);
            var slides = deck.PresentationPart!.SlideParts.ToList();
            Assert.Equal(2, slides.Count);
            Assert.All(slides, s => Assert.Single(s.Slide.Descendants<P.Picture>()));
            Assert.All(slides, s => Assert.Single(s.ImageParts));
        }
        Assert.True(File.Exists(Path.Combine(dir, "Page 2.png")));
    });

    [Fact]
    public Task TextAsExcel() => Headless.Run(async () =>
    {
        var (w, dir) = await Open();
        var xlsx = Path.Combine(dir, "plan.xlsx");
        await w.ExportTo("excel", [0, 1], true, 150, true, xlsx);
        Close(w);

        using var book = SpreadsheetDocument.Open(xlsx, false);
        Valid(book);
        Assert.Equal(["Page 1", "Page 2"], book.WorkbookPart!.Workbook.Sheets!.Elements<S.Sheet>().Select(s => s.Name!.Value!));
        // A title row, then the page's text in rows and columns as it sits on the page.
        Assert.Equal(["Page 1 — plan", "Room|Area", "Kitchen|12 m2"], Cells(book, 0));
        Assert.Equal(["Page 2 — plan", "Notes for the builder"], Cells(book, 1));
        // Each column is wide enough, in characters, for the text it holds.
        var widths = Sheet(book, 0).Worksheet.Descendants<S.Column>().Select(c => c.Width!.Value).ToList();
        Assert.True(widths[0] >= "Kitchen".Length && widths[1] >= "12 m2".Length, string.Join(", ", widths));
    });

    [Fact]
    public Task MarkupSummaryWorkbook() => Headless.Run(async () =>
    {
        var (w, dir) = await Open();
        var xlsx = Path.Combine(dir, "summary.xlsx");
        await w.SummaryWorkbook("subject", true, false, xlsx);
        Close(w);

        using var book = SpreadsheetDocument.Open(xlsx, false);
        Valid(book);
        var (summary, list) = (Cells(book, 0), Cells(book, 1));
        Assert.Equal(["Subject|Subject|Markups|Total|Unit", "Door|Door|1|", "Window|Window|1|", "All|2"], summary[..4]);
        Assert.Equal(3, list.Count);
        Assert.StartsWith("1||Door|", list[1]);
        Assert.Contains("Check the swing", list[1]);
        // A picture of each markup, at the end of its row, showing the markup: its red.
        var pictures = Sheet(book, 1).DrawingsPart!.ImageParts.ToList();
        Assert.Equal(2, pictures.Count);
        Assert.All(pictures, p =>
        {
            using var picture = SKBitmap.Decode(p.GetStream());
            Assert.Contains(picture.Pixels, c => c.Red > 200 && c.Green < 100 && c.Blue < 100);
        });
    });

    [Fact]
    public Task CompareReportWorkbook() => Headless.Run(async () =>
    {
        var (w, dir) = await Open();
        var earlier = Path.Combine(dir, "earlier.pdf");
        await File.WriteAllBytesAsync(earlier, Pdf("10 m2"));
        // The ribbon's Compare button, answered: all pages against the earlier file, sheets as matched.
        PageDialogs.Scripted.Enqueue("src=file&file=" + earlier + "&scope=all");
        PageDialogs.Scripted.Enqueue("");
        var compare = w.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "Compare with an earlier revision");
        compare.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 100 && !w.ReviewPanel.Active; i++) await Task.Delay(100);
        await w.ReviewPanel.Settled();
        w.ReviewPanel.ScriptKeepAll();
        var xlsx = Path.Combine(dir, "changes.xlsx");
        await w.ReviewPanel.ScriptReport(xlsx);
        Close(w);

        using var book = SpreadsheetDocument.Open(xlsx, false);
        Valid(book);
        var changes = Cells(book, 0);
        Assert.Equal(2, changes.Count);
        Assert.Matches(@"^[^|]*\|1\|[^|]*\|1\|Text\|""10"" → ""12""\|Kept$", changes[1]);
        Assert.Single(Sheet(book, 0).DrawingsPart!.ImageParts);
        // The Sheets sheet: a row for each page compared.
        Assert.Equal(3, Cells(book, 1).Count);
    });
}
