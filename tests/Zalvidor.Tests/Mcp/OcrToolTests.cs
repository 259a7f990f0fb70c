using ModelContextProtocol.Protocol;
using Xunit;

namespace Zalvidor.Tests.Mcp;

/// zalvidor_ocr through a real MCP client, with the models beside the built server.
public sealed class OcrToolTests(McpServer s) : IClassFixture<McpServer>
{
    [Fact]
    public async Task A_picture_page_is_read_found_and_saved_and_a_page_with_text_is_left_out()
    {
        // A picture of two printed lines, the second with a letter outside WinAnsi (\370 is ł in
        // Helvetica's own encoding), combined with a page of text of its own into one PDF.
        var words = await s.Open(s.Pdf("words.pdf", "BT /F1 24 Tf 72 700 Td (Quick brown fox) Tj 0 -50 Td (Wroc\\370aw 12) Tj ET"));
        var shot = await s.Raw("zalvidor_render_page", new { doc = words, page = 1, dpi = 150 });
        File.WriteAllBytes(s.In("scan.png"), shot.Content.OfType<ImageContentBlock>().Single().DecodedData.ToArray());
        s.Pdf("own.pdf", "BT /F1 18 Tf 72 700 Td (This page has text of its own) Tj ET");
        await s.Call("zalvidor_combine", new { files = new[] { s.In("scan.png"), s.In("own.pdf") }, path = s.In("scan.pdf") });
        var doc = await s.Open(s.In("scan.pdf"));
        Assert.Equal(0, (int)(await s.Call("zalvidor_find", new { doc, query = "brown fox" }))["pageHits"]!);

        var ocr = await s.Call("zalvidor_ocr", new { doc });
        Assert.Equal(1, (int)ocr["pagesRead"]!);
        Assert.Equal(1, (int)ocr["pagesWithTextOfTheirOwnLeftOut"]!);
        // The second line needs the font beside the server: without it the OCR stops.
        Assert.Equal("Quick brown fox\nWrocław 12", (string)ocr["pages"]![0]!["text"]!);
        Assert.Equal(1, (int)(await s.Call("zalvidor_find", new { doc, query = "brown fox" }))["hits"]![0]!["page"]!);

        await s.Call("zalvidor_save_as", new { doc, path = s.In("read.pdf") });
        await s.Call("zalvidor_close", new { doc });
        var again = await s.Open(s.In("read.pdf"));
        Assert.Equal(1, (int)(await s.Call("zalvidor_find", new { doc = again, query = "Wrocław" }))["hits"]![0]!["page"]!);
    }
}
