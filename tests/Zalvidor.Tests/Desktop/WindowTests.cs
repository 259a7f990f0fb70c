using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// The window's jobs, each as a user starts it: a file given to it, the empty page's Open button,
// a second file, the keys and the wheel of the view, closing.
public class WindowTests
{
    // Pages of 200 x 300, each filled pure red but for a margin: a page drawn shows red pixels.
    static string Pdf(string name, int pages = 1, string content = "1 0 0 rg 20 20 160 260 re f")
    {
        var kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + i} 0 R"));
        var page = "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] /Contents 3 0 R >>";
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(path, TestPdf.Write([
            "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{kids}] /Count {pages} >>",
            TestPdf.Stream(content), .. Enumerable.Repeat(page, pages)]));
        return path;
    }

    // The red pixels (a red page's, or a markup's) of the window's last frame inside the document
    // view, or another part.
    static int RedPixels(MainWindow w, Control? part = null)
    {
        part ??= w.View;
        using var fb = w.CaptureRenderedFrame()!.Lock();
        var px = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, px, 0, px.Length);
        var at = part.TranslatePoint(default, w)!.Value;
        int r = fb.Format == PixelFormat.Rgba8888 ? 0 : 2, n = 0, x0 = (int)at.X, y0 = (int)at.Y;
        for (int y = y0; y < Math.Min(fb.Size.Height, y0 + (int)part.Bounds.Height); y++)
            for (int x = x0, i = y * fb.RowBytes + x0 * 4; x < Math.Min(fb.Size.Width, x0 + (int)part.Bounds.Width); x++, i += 4)
                if (px[i + r] > 200 && px[i + 1] < 100 && px[i + 2 - r] < 100) n++;
        return n;
    }

    // The document tabs on show: each carries its file's path as its tip.
    static List<string> Tabs(Window w) => [.. w.GetVisualDescendants().OfType<Border>()
        .Select(ToolTip.GetTip).OfType<string>().Where(File.Exists)];

    static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    static async Task<MainWindow> Opened(params string[] paths)
    {
        var w = Headless.Window();
        foreach (var p in paths) await w.OpenFromShell(p);
        await w.View.UntilDrawn();
        return w;
    }

    [Fact]
    public Task OpensTheFileItIsGivenWithItsFirstPageDrawn() => Headless.Run(async () =>
    {
        var a = Pdf("a.pdf");
        var w = await Opened(a);
        Assert.Equal([a], Tabs(w));
        Assert.True(RedPixels(w) > 10_000);
        w.Close();
    });

    [Fact]
    public Task EmptyPageOpensTheChosenPdf() => Headless.Run(async () =>
    {
        var chosen = Pdf("chosen.pdf");
        Headless.Picker.Next.Enqueue(chosen);
        var w = Headless.Window();
        var open = w.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "open one");
        Assert.True(open.IsEffectivelyVisible);
        Assert.Equal(0, RedPixels(w));
        var at = open.TranslatePoint(new Point(open.Bounds.Width / 2, open.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        await Until(() => Tabs(w).Count == 1);
        await w.View.UntilDrawn();
        Assert.Equal([chosen], Tabs(w));
        Assert.False(open.IsEffectivelyVisible);
        Assert.True(RedPixels(w) > 10_000);
        w.Close();
    });

    [Fact]
    public Task ASecondPdfOpensInASecondTab() => Headless.Run(async () =>
    {
        string a = Pdf("a.pdf"), b = Pdf("b.pdf");
        var w = await Opened(a, b);
        Assert.Equal([a, b], Tabs(w));
        Assert.StartsWith("b.pdf", w.Title);
        w.Close();
    });

    // App.Start opens the files once the window is shown: the missing file's message stands over
    // the window (closing it alone would end the program), then the other file opens.
    [Fact]
    public Task AMissingFileIsSaidOverTheWindowAndTheOthersOpen() => Headless.Run(async () =>
    {
        string missing = Path.Combine(Path.GetTempPath(), "nothere.pdf"), a = Pdf("a.pdf");
        var engine = new EngineClient(Zalvidor.Desktop.Viewer.Pictures.Sink);
        // As App does: the read started before the window, and has failed by the time it is taken.
        MainWindow.Prefetch(engine, missing);
        await Task.Delay(300);
        var w = new MainWindow(engine);
        bool? overWindow = null;
        Use.Answer("ZALVIDOR", d => { overWindow = d.OwnerWindow?.IsVisible; Use.Click(d, Use.ButtonIn(d, "OK")); });
        var start = App.Start(w, [missing, a]);
        w.Show();
        await start;
        Assert.True(overWindow);
        Assert.Equal([a], Tabs(w));
        w.Close();
    });

    [Fact]
    public Task MarkupsAFileHoldsAreDrawnOnItsPageAndThumbnailWhateverShowsIt() => Headless.Run(async () =>
    {
        // A rectangle drawn on a white page and saved into a copy, which is then given with another file.
        var a = Pdf("a.pdf", content: "");
        var w = await Opened(a);
        w.Tools.SetTool("rect");
        Use.DragOnPage(w, 0, 40, 60, 160, 240);
        string In(string name) => Path.Combine(Path.GetDirectoryName(a)!, name);
        Assert.True(await w.SavePdf(to: In("a-marked.pdf")));
        w.Close();
        File.Copy(Pdf("b.pdf", content: ""), In("b.pdf"));
        w = await Opened(In("a-marked.pdf"), In("b.pdf"));
        async Task Drawn(string title)
        {
            await Until(() => w.Title.StartsWith(title) && RedPixels(w) > 300 && RedPixels(w, w.PagesTab!) > 100);
        }
        // The file given first is shown once both are open; then again after its tab was left.
        await Drawn("a-marked.pdf");
        w.KeyPress(Key.Tab, RawInputModifiers.Control, PhysicalKey.Tab, null);
        await Until(() => w.Title.StartsWith("b.pdf") && RedPixels(w) == 0);
        w.KeyPress(Key.Tab, RawInputModifiers.Control, PhysicalKey.Tab, null);
        await Drawn("a-marked.pdf");
        // Saved as another file, from the same tab.
        Headless.Picker.Next.Enqueue(In("c.pdf"));
        w.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, null);
        await Drawn("c.pdf");
        w.Close();
    });

    [Fact]
    public Task ScrollsZoomsAndFits() => Headless.Run(async () =>
    {
        var w = await Opened(Pdf("long.pdf", pages: 4));
        var v = w.View;
        double vw = v.Viewport.ViewportWidth, vh = v.Viewport.ViewportHeight;
        w.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.None);
        Assert.Equal(Math.Min((vw - 48) / 200, (vh - 48) / 300), v.Zoom, 6);
        w.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.None);
        Assert.Equal((vw - 48) / 200, v.Zoom, 6);
        var fit = v.Zoom;
        w.KeyPress(Key.Add, RawInputModifiers.None, PhysicalKey.NumPadAdd, "+");
        Assert.Equal(fit * 1.25, v.Zoom, 6);
        w.KeyPress(Key.Subtract, RawInputModifiers.None, PhysicalKey.NumPadSubtract, "-");
        Assert.Equal(fit, v.Zoom, 6);
        var top = v.Viewport.VerticalOffset;
        var mid = v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), w)!.Value;
        w.MouseWheel(mid, new Vector(0, -1.5));
        await Until(() => v.Viewport.VerticalOffset > top);
        Assert.Equal(top + 150, v.Viewport.VerticalOffset, 1);
        w.Close();
    });

    // The Hand (H) and Space with a drawing tool drag the page along: a drag up by 100 scrolls down
    // by 100, and draws nothing.
    [Fact]
    public Task HandAndSpaceDragPanTheView() => Headless.Run(async () =>
    {
        var w = await Opened(Pdf("long.pdf", pages: 4));
        var v = w.View.Viewport;
        var mid = v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), w)!.Value;
        double Drag()
        {
            var top = v.VerticalOffset;
            w.MouseMove(mid);
            w.MouseDown(mid, MouseButton.Left);
            w.MouseMove(mid - new Point(0, 100), RawInputModifiers.LeftMouseButton);
            w.MouseUp(mid - new Point(0, 100), MouseButton.Left);
            return v.VerticalOffset - top;
        }
        w.KeyPressQwerty(PhysicalKey.H, RawInputModifiers.None);
        Assert.Equal(100, Drag(), 1);
        w.KeyPressQwerty(PhysicalKey.R, RawInputModifiers.None);
        w.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.Equal(100, Drag(), 1);
        w.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.Empty(w.Store.Markups);
        w.Close();
    });

    [Fact]
    public Task ClosingAsksAboutUnsavedChanges() => Headless.Run(async () =>
    {
        var w = await Opened(Pdf("a.pdf"));
        w.Store.Add(new Markup { Type = MarkupType.Rect, Points = [new Pt(40, 40), new Pt(120, 90)] });
        var closed = false;
        w.Closed += (_, _) => closed = true;
        PageDialogs.Scripted.Enqueue("msg:Cancel");
        w.Close();
        await Until(() => PageDialogs.Scripted.Count == 0);
        await Task.Delay(100);
        Assert.False(closed);
        Assert.True(w.IsVisible);
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
        await Until(() => closed);
        Assert.Empty(PageDialogs.Scripted);
    });
}
