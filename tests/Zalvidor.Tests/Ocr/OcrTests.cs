using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Ocr;

// Reading a scanned page as the programs do: the page is rendered, its pixels read by the models
// beside the program, and the lines written back as OCR text, which does not count as the page's own.
public class OcrTests : IDisposable
{
    readonly EngineClient engine = new(ReadTests.Sink, 2);
    public void Dispose() => engine.Dispose();

    [Fact]
    public async Task AScannedPageIsRead()
    {
        // A line of printed text, then a 400 x 100 page holding only a gray picture of it.
        var text = await engine.Open(TestPdf.Words());
        var scan = await engine.Open(await TestPdf.Scan(engine));
        // The programs read only pages with at most 20 characters of their own.
        Assert.Equal(13, (await engine.TextKind(text.DocId, 0)).Own);
        Assert.Equal(new PageTextKind(0, false), await engine.TextKind(scan.DocId, 0));

        // The render scale and shrink of the MCP server's ReadPage: 25/6 and 2; PDFium's BGRA made RGBA.
        double r = 25 / 6.0;
        var page = (await engine.Render("t:scan", new RenderRequest(scan.DocId, 0, r, 0, null, true)))!;
        var bgra = (byte[])page.Image;
        var rgba = new byte[bgra.Length];
        for (int i = 0; i < bgra.Length; i += 4) (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = (bgra[i + 2], bgra[i + 1], bgra[i], bgra[i + 3]);
        using var reader = new OcrReader(Path.Combine(AppContext.BaseDirectory, "ocr"), new Ort(Ort.Find()!));
        var image = new Rgba(page.Width, page.Height, rgba);
        var line = Assert.Single(reader.Read(image, OcrLang.English, 2));
        Assert.Equal("Quick brown fox", line.Text);
        // Its box sits where the words are on the page (x 20 to about 190, baseline 40 up from the foot).
        Assert.InRange(line.Quad.Min(p => p.X) / r, 5, 30);
        Assert.InRange(line.Quad.Max(p => p.X) / r, 170, 220);
        Assert.InRange(line.Quad.Average(p => p.Y) / r, 45, 60);
        // No Arabic recognition model comes with the build.
        Assert.Equal("OCR model rec-ar is missing", Assert.Throws<InvalidOperationException>(() => reader.Read(image, OcrLang.Arabic, 2)).Message);

        // Written back as the page's OCR text (in page space, y up), it is marked as such and the page stays one to read.
        await engine.SetOcr(scan.DocId, 0, [new OcrText(line.Text, [.. line.Quad.Select(p => new Pt(p.X / r, 100 - p.Y / r))])], null!);
        Assert.Equal(new PageTextKind(0, true), await engine.TextKind(scan.DocId, 0));
    }
}
