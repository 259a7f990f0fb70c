/*
 * Runs the OCR command from the ribbon in a headless window against two documents: a scanned page,
 * whose recognized words must become findable with Ctrl+F and stay in the file after a save, and a
 * page drawn with a real font, which the command must leave out. Each step waits on the window's
 * hint text, search description or dirty flag before it asserts, because the results arrive
 * asynchronously.
 */
using Avalonia.Headless;
using Avalonia.Input;
using Zalvidor.Engine;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

using static Use;

// The ribbon's OCR on the page shown, as a user runs it: a scan of printed words becomes
// searchable, and is saved so; a page with text of its own is left out.
public class OcrCommandTests
{
    [Fact]
    public Task TheScannedPageShownBecomesSearchableAndAPageWithTextIsLeftOut() => Headless.Run(async () =>
    {
        using var engine = new EngineClient(ReadTests.Sink, 1);
        var w = await Opened(await TestPdf.Scan(engine), "scan.pdf");
        // The dialog's answer, pressing Read, is set up before the ribbon click that opens the
        // dialog.
        Answer("OCR: read the text of scanned pages", d => Click(d, ButtonIn(d, "Read")));
        Click(w, Ribbon(w, "OCR"));
        // OCR is given a larger wait limit than the other waits here.
        await Until(() => w.HintText.StartsWith("1 page(s) read"), w, 60);
        Assert.Equal("1 page(s) read: 1 line(s) of text", w.HintText);
        w.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, null);
        w.KeyTextInput("brown fox");
        // One hit on one page and none inside markups: the recognized line holds the typed phrase.
        await Until(() => w.DescribeSearch().StartsWith("1 / 1; hits 1 (0 in markups); pages 1"), w);
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        // The file is read back only once the store is no longer dirty, so it holds the saved
        // bytes.
        await Until(() => !w.Store.Dirty, w);
        var saved = await engine.Open(await File.ReadAllBytesAsync(w.ShownTab!.Path!));
        Assert.Equal(new PageTextKind(0, true), await engine.TextKind(saved.DocId, 0));

        await w.OpenPath(await Written(TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 100] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            TestPdf.Stream("BT /F1 18 Tf 20 40 Td (This page has text of its own) Tj ET")), "own.pdf"));
        await Until(() => w.ShownTab!.Name == "own.pdf" && w.View.Pages.Count == 1);
        Answer("OCR: read the text of scanned pages", d => Click(d, ButtonIn(d, "Read")));
        Click(w, Ribbon(w, "OCR"));
        await Until(() => w.HintText.StartsWith("No page read"), w, 60);
        Assert.Equal("No page read · 1 with text of their own left out", w.HintText);
        Assert.Empty(w.Store.Ocr);
        Close(w);
    });
}
