using System.Text.Json;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Tests.Engine;

// Writing jobs through EngineClient, MarkupStore and SaveRequests, joined as the programs join them.
public class WriteTests : IDisposable
{
    readonly EngineClient engine = new(ReadTests.Sink, 2);
    public void Dispose() => engine.Dispose();

    // The store over an opened document, one page reference a page, as the programs build it.
    static MarkupStore StoreOf(OpenResult res)
    {
        var store = new MarkupStore();
        store.Reset(res.Markups, res.Scales, [.. res.Pages.Select(p => new PageRef(Model.Markups.NewId(), res.DocId, p.Index, 0))],
            null, res.Layers, res.HeaderFooter);
        return store;
    }

    Task<byte[]> Save(OpenResult res, MarkupStore store) => engine.Save(res.DocId, SaveRequests.Of(store, "t.pdf", Json.Write(store.Bookmarks), []));

    static Markup M(string json) => Json.Markup(JsonDocument.Parse(json).RootElement, 9)!;

    // One markup of each family, on a 300 x 200 page.
    static readonly string[] Families =
    [
        """{"type":"rect","page":0,"points":[[10,10],[60,40]],"style":{"stroke":"#0000ff","width":2}}""",
        """{"type":"ellipse","page":0,"points":[[70,10],[120,40]],"style":{"stroke":"#00ff00","fill":"#ffff00"}}""",
        """{"type":"line","page":0,"points":[[10,50],[100,60]]}""",
        """{"type":"arrow","page":0,"points":[[10,70],[100,80]]}""",
        """{"type":"polyline","page":0,"points":[[130,10],[150,30],[170,10]]}""",
        """{"type":"cloud","page":0,"points":[[180,10],[240,50]]}""",
        """{"type":"polygon","page":0,"points":[[250,10],[290,10],[270,40]]}""",
        """{"type":"ink","page":0,"points":[[10,100],[30,120],[50,100]],"strokes":[[[10,100],[30,120],[50,100]]]}""",
        """{"type":"highlight","page":0,"points":[[60,100],[120,115]],"quads":[[[60,115],[120,115],[60,100],[120,100]]]}""",
        """{"type":"text","page":0,"points":[[130.5,100.5],[230.5,130.5]],"text":"Note here","rot":0,"style":{"fontSize":12}}""",
        """{"type":"stamp","page":0,"points":[[10,150],[110,190]],"text":"APPROVED"}""",
    ];

    [Fact]
    public async Task SavedMarkupsOpenAgainAsTheyWere()
    {
        var res = await engine.Blank(300, 200);
        var store = StoreOf(res);
        store.AddMany([.. Families.Select(M)]);
        store.SetScale(0, Measure.RatioScale(50, LengthUnit.Mm));
        var saved = await Save(res, store);
        var again = await engine.Open(saved);
        Assert.Equal(store.Markups.Select(Json.Write), again.Markups.Select(Json.Write));
        // The form PDFium starts for the text box's font has the /Fields other readers need.
        var text = System.Text.Encoding.Latin1.GetString(saved);
        Assert.True(!text.Contains("/AcroForm") || text.Contains("/Fields"));
        Assert.Equal(Json.Write(store.Scales), Json.Write(again.Scales));   // kept in the document information
    }

    [Fact]
    public async Task PagesAreInsertedDeletedTurnedAndExtracted()
    {
        var res = await engine.Open(TestPdf.Plan());
        var store = StoreOf(res);
        var blank = await engine.Blank(100, 50);
        store.InsertPages(1, [new(Model.Markups.NewId(), blank.DocId, 0, 0)]);
        store.RotatePages([0], 1);
        store.DeletePages([2]);
        var saved = await engine.Open(await Save(res, store));
        Assert.Equal([(200.0, 300.0, 1), (100.0, 50.0, 0)], saved.Pages.Select(p => (p.Width, p.Height, p.Rotation)));
        Assert.Equal("Hello World", (await engine.Text(saved.DocId, 0)).Text.Trim());
        var req = SaveRequests.Of(store, "t.pdf", Json.Write(store.Bookmarks), []);
        var part = await engine.Open(await engine.Extract(res.DocId, req, [1, 0]));
        Assert.Equal([(100.0, 50.0, 0), (200.0, 300.0, 1)], part.Pages.Select(p => (p.Width, p.Height, p.Rotation)));
    }

    [Fact]
    public async Task FlattenDrawsMarkupsIntoThePage()
    {
        var res = await engine.Blank(300, 200);
        var store = StoreOf(res);
        store.AddMany([M(Families[0]), M(Families[7]), M(Families[9])]);
        var flat = await engine.Open(await engine.Flatten(res.DocId, SaveRequests.Of(store, "t.pdf", Json.Write(store.Bookmarks), []), null));
        Assert.Empty(flat.Markups);
        var px = (byte[])(await engine.Render("t:f", new RenderRequest(flat.DocId, 0, 1)))!.Image;
        // Within 40 of a colour given as 0xBBGGRR, as PDFium smooths edges.
        bool Is(int x, int y, int bgr) => Enumerable.Range(0, 3).All(c => Math.Abs(px[(y * 300 + x) * 4 + c] - (bgr >> (16 - 8 * c) & 255)) < 40);
        Assert.Contains(Enumerable.Range(186, 8), y => Is(35, y, 0xff0000));   // the blue rectangle's edge near y = 10
        Assert.Contains(Enumerable.Range(78, 4), y => Is(30, y, 0x0000ff));    // the red ink's peak at y = 120
        Assert.True(Is(35, 175, 0xffffff));                                       // inside the rectangle
        // The text box has no fill and no border (its edges lie mid-pixel), and its text keeps its red.
        Assert.True(Is(220, 95, 0xffffff) && Is(130, 95, 0xffffff) && Is(180, 99, 0xffffff));
        Assert.Contains(Enumerable.Range(130, 60), x => Enumerable.Range(78, 15).Any(y => px[(y * 300 + x) * 4 + 2] - px[(y * 300 + x) * 4 + 1] > 100));
    }

    // An in-place text edit writes its page as an incremental update, which reads back whole.
    [Fact]
    public void AnEditedPageIsAppendedAsAWholeStream()
    {
        var update = ContentEdit.AppendUpdate(ContentEdit.PdfFile.Open(TestPdf.Plan()), [(3, "BT /F1 20 Tf 30 150 Td (Hello there) Tj ET"u8.ToArray())]);
        // read back with a line feed after it
        Assert.Equal("BT /F1 20 Tf 30 150 Td (Hello there) Tj ET\n"u8.ToArray(), ContentEdit.PageContent(ContentEdit.PdfFile.Open(update), 3));
    }
}
