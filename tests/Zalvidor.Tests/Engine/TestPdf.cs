using System.Text;
using Zalvidor.Engine;

namespace Zalvidor.Tests.Engine;

// Writes small PDFs for the engine tests: numbered objects, then an xref table with their offsets.
static class TestPdf
{
    public static byte[] Write(params string[] objects)
    {
        var s = new StringBuilder("%PDF-1.7\n");
        var at = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            at.Add(s.Length);
            s.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = s.Length;
        s.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var a in at) s.Append($"{a:D10} 00000 n \n");
        s.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(s.ToString());
    }

    public static string Stream(string content) => $"<< /Length {content.Length} >>\nstream\n{content}\nendstream";

    // Two pages: a 300 x 200 one with "Hello World" and a line under it, and a 200 x 100 one turned
    // a quarter; labels i and A-1, and one bookmark to the second page.
    public static byte[] Plan() => Write(
        "<< /Type /Catalog /Pages 2 0 R /Outlines 5 0 R /PageLabels << /Nums [0 << /S /r >> 1 << /S /D /P (A-) >>] >> >>",
        "<< /Type /Pages /Kids [3 0 R 6 0 R] /Count 2 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 4 0 R >> >> /Contents 7 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        "<< /Type /Outlines /First 8 0 R /Last 8 0 R /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Rotate 90 >>",
        Stream("BT /F1 20 Tf 30 150 Td (Hello World) Tj ET\n4 w 30 40 m 270 40 l S"),
        "<< /Title (Plan) /Parent 5 0 R /Dest [6 0 R /Fit] >>");

    // A line of printed text, "Quick brown fox", on a 400 x 100 page.
    public static byte[] Words() => Write(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 100] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        Stream("BT /F1 24 Tf 20 40 Td (Quick brown fox) Tj ET"));

    // The same page as a scan: only a gray picture of those words (drawn by the engine at 144 dpi).
    public static async Task<byte[]> Scan(EngineClient engine)
    {
        var text = await engine.Open(Words());
        var px = (byte[])(await engine.Render("t:text", new RenderRequest(text.DocId, 0, 2)))!.Image;
        var hex = new StringBuilder();
        for (int i = 0; i < px.Length; i += 4) hex.Append(px[i + 1].ToString("x2"));
        return Write(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 100] /Resources << /XObject << /Im 4 0 R >> >> /Contents 5 0 R >>",
            $"<< /Type /XObject /Subtype /Image /Width 800 /Height 200 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length {hex.Length + 1} >>\nstream\n{hex}>\nendstream",
            Stream("q 400 0 0 100 0 0 cm /Im Do Q"));
    }
}
