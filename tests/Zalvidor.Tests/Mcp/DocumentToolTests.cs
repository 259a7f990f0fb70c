/*
 * These tests drive each document tool of zalvidor-mcp through the shared McpServer fixture, which
 * starts the server with a temporary folder as its only root and writes test PDFs there. Most
 * tests open a file with s.Open, call tools through s.Call and check the JSON that comes back.
 * s.Call fails the test on any tool error, so expected refusals go through s.Raw instead. Files a
 * tool writes are opened again or read from disk, which shows the change was really saved.
 */
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using Xunit;

namespace Zalvidor.Tests.Mcp;

/// The jobs of zalvidor-mcp's document tools, each through a real MCP client.
// Never beside the live tests' ZALVIDOR: without --live-pid its live tool would find that one.
[Collection("ZALVIDOR")]
public sealed class DocumentToolTests(McpServer s) : IClassFixture<McpServer>
{
    /// <summary>
    /// Builds a one-element array holding a single markup with two corner points, (100, 100) and
    /// (200, 150), in the form zalvidor_add_markups takes.
    /// </summary>
    private static JsonNode Markup(string type, int page, string text) => new JsonArray(new JsonObject
    {
        ["type"] = type, ["page"] = page, ["points"] = new JsonArray(new JsonArray(100, 100), new JsonArray(200, 150)), ["text"] = text,
    });

    [Fact]
    public async Task Version_names_the_roots()
    {
        var v = await s.Call("zalvidor_version");
        Assert.False(string.IsNullOrEmpty((string?)v["zalvidor"]));
        // s.Root is the folder passed with --root, so the first reported root must contain that
        // path.
        Assert.Contains(s.Root, (string)v["roots"]![0]!);
    }

    [Fact]
    public async Task Open_list_close_and_a_path_outside_the_roots_is_refused()
    {
        var doc = await s.Open(s.Text("open.pdf"));
        // s.Text always writes two pages, so the listed entry for this doc must report a pageCount
        // of 2.
        Assert.Contains((await s.Call("zalvidor_list_open")).AsArray(), d => (string)d!["doc"]! == doc && (int)d["pageCount"]! == 2);
        Assert.Equal(doc, (string)(await s.Call("zalvidor_close", new { doc }))["closed"]!);
        Assert.DoesNotContain((await s.Call("zalvidor_list_open")).AsArray(), d => (string)d!["doc"]! == doc);
        // Raw is used here because Call would fail the test on the tool error this refusal must
        // produce.
        var outside = await s.Raw("zalvidor_open", new { path = "/etc/passwd" });
        Assert.True(outside.IsError);
        Assert.Contains("outside the folders", ((TextContentBlock)outside.Content[0]).Text);
    }

    [Fact]
    public async Task Get_text_and_find()
    {
        var doc = await s.Open(s.Text("text.pdf"));
        var t = await s.Call("zalvidor_get_text", new { doc });
        Assert.Contains("lazy dog", (string)t["pages"]![1]!["text"]!);
        var f = await s.Call("zalvidor_find", new { doc, query = "brown" });
        // Page numbers in the answer start at 1, and "brown" appears only in page 1's line.
        Assert.Equal(1, (int)f["pageHits"]!);
        Assert.Equal(1, (int)f["hits"]![0]!["page"]!);
        var box = f["hits"]![0]!["boxes"]![0]!.AsArray().Select(x => (double)x!).ToArray();
        // Shown from the top left: the line's baseline is 92 points down the page.
        Assert.InRange(box[1], 60, 92);
    }

    [Fact]
    public async Task Markups_are_added_listed_updated_deleted_and_undone()
    {
        var doc = await s.Open(s.Text("markups.pdf"));
        // The answer's "added" array holds the new markups' ids, and the single one is kept for
        // the later update and delete calls.
        var id = (string)(await s.Call("zalvidor_add_markups", new { doc, markups = Markup("rect", 1, "first") }))["added"]![0]!;
        var list = await s.Call("zalvidor_list_markups", new { doc });
        Assert.Equal("rect", (string)list["markups"]![0]!["type"]!);
        var up = await s.Call("zalvidor_update_markup", new { doc, id, changes = new JsonObject { ["text"] = "second" } });
        Assert.Equal("second", (string)up["markup"]!["text"]!);
        Assert.Equal(id, (string)(await s.Call("zalvidor_delete_markups", new { doc, ids = new[] { id } }))["deleted"]![0]!);
        // Once the one markup is deleted, the list total falls to zero.
        Assert.Equal(0, (int)(await s.Call("zalvidor_list_markups", new { doc }))["total"]!);
        var undo = await s.Call("zalvidor_undo", new { doc });
        // Undo reverses the delete, so the count is back to one.
        Assert.Equal(1, (int)undo["markupCount"]!);
    }

    [Fact]
    public async Task Mark_text_then_save_as_and_the_saved_file_has_the_markup()
    {
        var doc = await s.Open(s.Text("mark.pdf"));
        var m = await s.Call("zalvidor_mark_text", new { doc, query = "brown fox" });
        // The phrase occurs once in the file, so a single highlight is added.
        Assert.Single(m["added"]!.AsArray());
        Assert.Equal("highlight", (string)(await s.Call("zalvidor_list_markups", new { doc }))["markups"]![0]!["type"]!);
        var saved = await s.Call("zalvidor_save_as", new { doc, path = s.In("marked.pdf") });
        Assert.Equal(1, (int)saved["markupCount"]!);
        await s.Call("zalvidor_close", new { doc });
        // The file is reopened under a new doc id, and find's answer reports the highlight that
        // save_as wrote into it.
        var again = await s.Open(s.In("marked.pdf"));
        var f = await s.Call("zalvidor_find", new { doc = again, query = "brown fox" });
        Assert.Equal("highlight", (string)f["markups"]![0]!["type"]!);
    }

    [Fact]
    public async Task Render_page_gives_a_png()
    {
        var doc = await s.Open(s.Text("render.pdf"));
        var r = await s.Raw("zalvidor_render_page", new { doc, page = 1, dpi = 72 });
        var png = r.Content.OfType<ImageContentBlock>().Single();
        Assert.Equal("image/png", png.MimeType);
        // The first four bytes of every PNG file are 137, 80, 78 and 71.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.DecodedData.ToArray()[..4]);
        // At 72 dpi one pixel is one point, so a 612-point US-letter page is 612 pixels wide.
        Assert.Equal(612, (int)JsonNode.Parse(r.Content.OfType<TextContentBlock>().Single().Text)!["width"]!);
    }

    [Fact]
    public async Task Extract_pages_and_flatten_write_new_files()
    {
        var doc = await s.Open(s.Text("two.pdf"));
        await s.Call("zalvidor_add_markups", new { doc, markups = Markup("text", 1, "burnt in") });
        // Saved, the box has no fill (/C) and the form PDFium starts for its font has /Fields.
        await s.Call("zalvidor_save_as", new { doc, path = s.In("boxed.pdf") });
        // Latin-1 maps each byte to one character, so the binary parts of the file cannot break
        // the text search.
        var saved = File.ReadAllText(s.In("boxed.pdf"), System.Text.Encoding.Latin1);
        Assert.DoesNotContain("/C[", saved.Split("endobj").Single(o => o.Contains("/FreeText")));
        Assert.Contains("/Fields", saved);
        // "2" is a page range, and the dog line from page 2 becomes the first page of the new
        // file.
        await s.Call("zalvidor_extract_pages", new { doc, pages = "2", path = s.In("page2.pdf") });
        var p2 = await s.Open(s.In("page2.pdf"));
        Assert.Contains("lazy dog", (string)(await s.Call("zalvidor_get_text", new { doc = p2 }))["pages"]![0]!["text"]!);
        await s.Call("zalvidor_flatten", new { doc, path = s.In("flat.pdf") });
        // Call is used here rather than s.Open because the test needs the markupCount from the
        // open answer as well as the doc id.
        var flat = await s.Call("zalvidor_open", new { path = s.In("flat.pdf") });
        Assert.Equal(0, (int)flat["markupCount"]!);
        var text = await s.Call("zalvidor_get_text", new { doc = (string)flat["doc"]!, pages = "1" });
        // After flattening, the text box's words are part of the page text even though no markups
        // remain.
        Assert.Contains("burnt in", (string)text["pages"]![0]!["text"]!);
    }

    [Fact]
    public async Task Export_markups_as_json_and_csv()
    {
        var doc = await s.Open(s.Text("export.pdf"));
        await s.Call("zalvidor_add_markups", new { doc, markups = Markup("rect", 2, "a, \"quoted\" note") });
        await s.Call("zalvidor_export_markups", new { doc, path = s.In("export.json") });
        var j = JsonNode.Parse(File.ReadAllText(s.In("export.json")))!;
        Assert.Equal("pdf-markups", (string)j["format"]!);
        Assert.Equal("a, \"quoted\" note", (string)j["markups"]![0]!["text"]!);
        await s.Call("zalvidor_export_markups", new { doc, path = s.In("export.csv") });
        // Rows are split on CRLF, the line ending the written CSV is expected to use.
        var rows = File.ReadAllText(s.In("export.csv")).Split("\r\n");
        Assert.StartsWith("Page,Number,Subject,Type", rows[0]);
        // The row starts with page 2, and the Number column is empty.
        Assert.StartsWith("2,,", rows[1]);
        // In CSV, a field with a comma or a quote is wrapped in quotes, and each quote inside it
        // is doubled.
        Assert.Contains(",\"a, \"\"quoted\"\" note\",", rows[1]);
    }

    [Fact]
    public async Task Replace_text()
    {
        var doc = await s.Open(s.Text("replace.pdf"));
        var r = await s.Call("zalvidor_replace_text", new { doc, find = "brown", replace = "red" });
        Assert.Equal(1, (int)r["found"]!);
        // Rewritten in the page's own text, not covered.
        Assert.Equal((1, 0), ((int)r["replacedInPdfText"]!, (int)r["coveredByTextBox"]!));
        Assert.Contains("quick red fox", (string)(await s.Call("zalvidor_get_text", new { doc }))["pages"]![0]!["text"]!);
        // Replacing text changes only the open document until it is saved.
        Assert.True((bool)r["unsaved"]!);
        // A match across two pieces of the text is covered, and saving takes it off the page: the
        // rest of the line stays where it was.
        var two = await s.Open(s.Pdf("across.pdf", "BT /F1 18 Tf 72 700 Td (The quick ) Tj (brown fox) Tj ET"));
        // Rounds the first box of the first "fox" hit to one decimal, so the boxes from before and
        // after the save can be compared exactly.
        async Task<double[]> Fox(string d) => [.. (await s.Call("zalvidor_find", new { doc = d, query = "fox" }))["hits"]![0]!["boxes"]![0]!.AsArray().Select(x => Math.Round((double)x!, 1))];
        var fox = await Fox(two);
        r = await s.Call("zalvidor_replace_text", new { doc = two, find = "quick brown", replace = "slow", whenNotEditable = "cover" });
        Assert.Equal(1, (int)r["coveredByTextBox"]!);
        await s.Call("zalvidor_save_as", new { doc = two, path = s.In("across-saved.pdf") });
        await s.Call("zalvidor_close", new { doc = two });
        var saved = await s.Open(s.In("across-saved.pdf"));
        // The spacing is normalised before comparing, since the removed words can leave runs of
        // spaces. The expected "The fox" holds neither "quick brown" nor "slow".
        Assert.Equal("The fox", string.Join(' ', ((string)(await s.Call("zalvidor_get_text", new { doc = saved }))["pages"]![0]!["text"]!).Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        Assert.Equal(fox, await Fox(saved));
    }

    [Fact]
    public async Task Combine_pdfs_and_a_picture()
    {
        var doc = await s.Open(s.Text("a.pdf"));
        // A 20 dpi render keeps the picture small, and it becomes one page of the combined file.
        var png = (await s.Raw("zalvidor_render_page", new { doc, page = 1, dpi = 20 })).Content.OfType<ImageContentBlock>().Single();
        File.WriteAllBytes(s.In("pic.png"), png.DecodedData.ToArray());
        s.Pdf("b.pdf", "BT /F1 18 Tf 72 700 Td (third) Tj ET");
        var c = await s.Call("zalvidor_combine", new { files = new[] { s.In("a.pdf"), s.In("pic.png"), s.In("b.pdf") }, path = s.In("all.pdf") });
        // 2 pages from a.pdf, plus 1 for the picture, plus 1 from b.pdf makes 4.
        Assert.Equal(4, (int)c["pages"]!);
        var all = await s.Open(s.In("all.pdf"));
        Assert.Contains("third", (string)(await s.Call("zalvidor_get_text", new { doc = all, pages = "4" }))["pages"]![0]!["text"]!);
    }

    [Fact]
    public async Task Compare_finds_the_change_between_two_revisions()
    {
        // The plan has a border rectangle, a rule across the page and a sheet label. rev2 is the
        // same plan with one extra diagonal line.
        const string plan = "2 w 72 72 468 648 re S 72 400 m 540 400 l S BT /F1 14 Tf 450 90 Td (A-101) Tj ET";
        s.Pdf("rev1.pdf", plan);
        var doc = await s.Open(s.Pdf("rev2.pdf", plan + " 300 200 m 400 300 l S"));
        var c = await s.Call("zalvidor_compare", new { doc, earlier = s.In("rev1.pdf") });
        // Each change's box is read as [x0, y0, x1, y1].
        var change = c["sheets"]![0]!["changes"]!.AsArray().Select(x => x!["box"]!.AsArray().Select(v => (double)v!).ToArray());
        // The added line runs from (300, 492) to (400, 592) shown from the top left.
        Assert.Contains(change, b => b[0] <= 310 && b[2] >= 390 && b[1] <= 502 && b[3] >= 582);
    }

    [Fact]
    public async Task Live_and_ocr_answer_with_their_own_message_and_the_server_goes_on()
    {
        // No desktop instance is running, so live_status must fail with its own message and not
        // with a crash.
        var live = await s.Raw("zalvidor_live_status");
        Assert.True(live.IsError);
        Assert.Contains("ZALVIDOR is not open", ((TextContentBlock)live.Content[0]).Text);
        // The page holds only an empty path and no text, so it is one OCR would read.
        var doc = await s.Open(s.Pdf("blank.pdf", "0 0 m S"));
        var ocr = await s.Raw("zalvidor_ocr", new { doc });
        // Either OCR runs, or it fails with this message when it is not available.
        Assert.True(ocr.IsError != true || ((TextContentBlock)ocr.Content[0]).Text.Contains("OCR is not available"));
        // The server still answers after both error replies.
        Assert.NotNull(await s.Call("zalvidor_version"));
    }
}
