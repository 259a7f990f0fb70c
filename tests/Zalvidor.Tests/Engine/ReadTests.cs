using System.Runtime.InteropServices;
using Zalvidor.Engine;

namespace Zalvidor.Tests.Engine;

// Reading jobs through EngineClient, as the programs drive it: pages, pixels, text, pictures.
public class ReadTests : IDisposable
{
    readonly EngineClient engine = new(Sink, 2);
    public void Dispose() => engine.Dispose();

    internal static object Sink(RenderRequest req, nint data, int width, int height, int stride)
    {
        var bytes = new byte[stride * height];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public async Task OpenReadsPagesLabelsAndBookmarks()
    {
        var res = await engine.Open(TestPdf.Plan());
        Assert.Equal(2, res.Pages.Count);
        Assert.Equal((300.0, 200.0, 0), (res.Pages[0].Width, res.Pages[0].Height, res.Pages[0].Rotation));
        Assert.Equal((100.0, 200.0, 1), (res.Pages[1].Width, res.Pages[1].Height, res.Pages[1].Rotation));
        Assert.Equal(["i", "A-1"], res.Labels);
        var b = Assert.Single(res.Bookmarks);
        Assert.Equal(("Plan", 1), (b.Title, b.Page));
        var info = await engine.PageInfos([(res.DocId, 1, 1)]);
        Assert.Equal((200.0, 100.0, 2), (info[0].Width, info[0].Height, info[0].Rotation));
    }

    [Fact]
    public async Task RenderDrawsTheInkOfThePage()
    {
        var res = await engine.Open(TestPdf.Plan());
        var r = await engine.Render("t:0", new RenderRequest(res.DocId, 0, 2));
        Assert.Equal((600, 400), (r!.Width, r.Height));
        var px = (byte[])r.Image;
        int At(int x, int y) => px[y * 600 * 4 + x * 4] + px[y * 600 * 4 + x * 4 + 1] + px[y * 600 * 4 + x * 4 + 2];
        Assert.Equal(0, At(300, 320));          // the line, 2 pt under y = 40 at twice the size
        Assert.Equal(3 * 255, At(300, 200));    // paper between the line and the text
        Assert.Contains(Enumerable.Range(60, 240), x => At(x, 90) < 100);   // the text's glyphs
    }

    [Fact]
    public async Task TextFindsAWordWithItsBox()
    {
        var res = await engine.Open(TestPdf.Plan());
        var text = await engine.Text(res.DocId, 0);
        Assert.Equal("Hello World", text.Text.Trim());
        var (a, b) = Assert.Single(TextGeom.FindAll(text, "world"));
        Assert.Equal((6, 10), (a, b));
        var box = Assert.Single(TextGeom.LineBoxes(text, a, b));
        // Helvetica at 20 pt: "Hello " is 51.12 pt wide and "World" 52.22, from x = 30 on the 150 baseline.
        Assert.Equal(81.12, box.X0, 0.01);
        Assert.Equal(133.34, box.X1, 0.01);
        Assert.True(box.Y0 < 150 && box.Y1 > 164, $"{box}");
    }

    // A 16 x 8 baseline JPEG, black on the left and white on the right (cjpeg), and an 8 x 4 PNG,
    // opaque red on the left and transparent on the right.
    const string Jpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQoHBwYIDAoMDAsKCwsNDhIQDQ4RDgsLEBYQERMUFRUVDA8XGBYUGBIUFRT/2wBDAQMEBAUEBQkFBQkUDQsNFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBT/wAARCAAIABADASIAAhEBAxEB/8QAFgABAQEAAAAAAAAAAAAAAAAAAAkK/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/EABQBAQAAAAAAAAAAAAAAAAAAAAD/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCVTVQAP//Z";
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAECAYAAACzzX7wAAAAFElEQVR42mP4z8DwHxkzoAPaKwAAN8sf4f+vfRAAAAAASUVORK5CYII=";

    [Fact]
    public async Task PicturesBecomePagesOfTheirSize()
    {
        var pdf = await engine.PicturesPdf([new(true, Convert.FromBase64String(Jpeg), 72), new(false, Convert.FromBase64String(Png), 0)]);
        var res = await engine.Open(pdf);
        Assert.Equal([(16.0, 8.0), (6.0, 3.0)], res.Pages.Select(p => (p.Width, p.Height)));   // 96 dpi when none is given
        var jpeg = (byte[])(await engine.Render("t:j", new RenderRequest(res.DocId, 0, 1)))!.Image;
        Assert.True(jpeg[(4 * 16 + 2) * 4] < 20 && jpeg[(4 * 16 + 13) * 4] > 235);
        var png = (byte[])(await engine.Render("t:p", new RenderRequest(res.DocId, 1, 4)))!.Image;
        Assert.Equal([0, 0, 255, 255, 255, 255, 255, 255], png[((6 * 24 + 4) * 4)..((6 * 24 + 4) * 4 + 4)].Concat(png[((6 * 24 + 20) * 4)..((6 * 24 + 20) * 4 + 4)]));
    }

    // A page with two like pieces of text side by side; more can give it object 6, another
    // program's polyline.
    static byte[] Page(string more) => TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 4 0 R >> >> " + more + " >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        TestPdf.Stream("BT /F1 20 Tf 20 40 Td (ab) Tj ET BT /F1 20 Tf 50 40 Td (ab) Tj ET"),
        "<< /Type /Annot /Subtype /PolyLine /Rect [10 10 110 60] /Vertices [10 10 60 60 110 10] /C [1 0 0] >>");

    [Fact]
    public async Task ALineBesideAPieceOnlyMovedIsFound()
    {
        var res = await engine.Open(Page("/Contents 5 0 R"));
        await engine.SetTextEdits(res.DocId, 0, [new TextEdit(0, 0, 2, "ab", Move: [5, 0])]);
        var line = await engine.TextLineAt(res.DocId, 0, 0);
        Assert.Equal(("ab", 0), (line.Text, line.Rest.Count));   // the moved piece stands alone
    }

    [Fact]
    public async Task APolylineAnnotationIsReadAsAPolyline()
    {
        var res = await engine.Open(Page("/Annots [6 0 R]"));
        var m = Assert.Single(res.Markups);
        Assert.Equal((Zalvidor.Model.MarkupType.Polyline, 3), (m.Type, m.Points.Count));
    }
}
