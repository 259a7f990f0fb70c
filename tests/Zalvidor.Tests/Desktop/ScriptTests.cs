using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

/// The built ZALVIDOR run as a shell runs a scripted job: under Xvfb, on the engine tests' plan
/// (page 0: 300 x 200 pt, "Hello World" and a thick line from 30,40 to 270,40), in a temporary
/// folder with its own settings file.
public sealed class ScriptTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zalvidor-script-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string In(string name) => Path.Combine(dir, name);

    /// Runs the program with the options after a.pdf; it has to exit by itself within a minute.
    void Run(params string[] options) => Run(TestPdf.Plan(), options);

    void Run(byte[] pdf, params string[] options)
    {
        File.WriteAllBytes(In("a.pdf"), pdf);
        using var p = Process.Start(new ProcessStartInfo("xvfb-run",
            ["-a", "-s", "-screen 0 1280x800x24", Path.Combine(AppContext.BaseDirectory, "ZALVIDOR"),
             "a.pdf", "--viewport", "1280x800", "--settings", "settings.json", .. options]) { WorkingDirectory = dir })!;
        if (!p.WaitForExit(60_000)) { p.Kill(true); Assert.Fail("ZALVIDOR did not exit"); }
    }

    /// The steps given, one a line, run with --log; the log's text.
    string Log(params string[] steps)
    {
        File.WriteAllLines(In("steps.txt"), steps);
        Run("--steps", "steps.txt", "--log", "log.txt", "--exit");
        return File.ReadAllText(In("log.txt"));
    }

    [Fact]
    public void ShotIsTheWindowWithItsPage()
    {
        // One page, so the width the view is fitted to is always that page's.
        Run(TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Contents 4 0 R >>", TestPdf.Stream("4 w 30 40 m 270 40 l S")),
            "--shot", "out.png", "--exit");
        var (w, h, px) = Png(In("out.png"));
        Assert.Equal((1280, 800), (w, h));
        // The page's black line and text; the window around them has almost no pure black.
        Assert.InRange(Enumerable.Range(0, w * h).Count(i => px[4 * i] < 8 && px[4 * i + 1] < 8 && px[4 * i + 2] < 8), 2000, int.MaxValue);
    }

    [Fact]
    public void StepsDrawAnswerAndDescribe()
    {
        var log = Log("tool rect", "drag 0 40 60 140 120",
            "answer len=12&unit=m", "tool calibrate", "drag 0 30 40 270 40",
            "side list", "describe markups", "describe scale 0", "answer msg:No");
        Assert.Contains("first page shown", log);
        Assert.Contains("7: describe markups: 1 rows; Show; selected 0; first: p1 Rectangle", log);
        // 12 m over the 240 pt line.
        Assert.Contains("8: describe scale 0: Calibrated m upp 0.05 ", log);
    }

    [Fact]
    public void ABadLineIsLoggedAndTheRunGoesOn()
    {
        var log = Log("side list", "frobnicate 3", "describe markups");
        Assert.Contains("2: frobnicate 3: error: unknown command \"frobnicate\"", log);
        Assert.Contains("3: describe markups: 0 rows", log);
    }

    /// An RGBA PNG's pixels: its IDAT chunks inflated, each row unfiltered.
    internal static (int W, int H, byte[] Px) Png(string path)
    {
        var d = File.ReadAllBytes(path);
        int Be(int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
        var idat = new MemoryStream();
        for (int i = 8; i < d.Length; i += 12 + Be(i))
            if (Encoding.ASCII.GetString(d, i + 4, 4) == "IDAT") idat.Write(d, i + 8, Be(i));
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var r = raw.ToArray();
        int w = Be(16), h = Be(20), s = w * 4;
        var px = new byte[h * s];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < s; x++)
            {
                int a = x >= 4 ? px[y * s + x - 4] : 0, b = y > 0 ? px[(y - 1) * s + x] : 0, c = x >= 4 && y > 0 ? px[(y - 1) * s + x - 4] : 0;
                int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                px[y * s + x] = (byte)(r[y * (s + 1) + 1 + x] + r[y * (s + 1)] switch
                    { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
            }
        return (w, h, px);
    }
}
