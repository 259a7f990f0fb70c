using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// The page's own text, edited and acted on from the window as a user does: mouse and keys on a
// one-page PDF whose line "Hello World" is Helvetica at 20 pt from (30, 150).
public class TextEditTests
{
    static async Task<(MainWindow W, string Path)> Open(string text = "BT /F1 20 Tf 30 150 Td (Hello World) Tj ET")
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.pdf");
        await File.WriteAllBytesAsync(path, TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 4 0 R >> /Shading << /Sh 6 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            TestPdf.Stream(text),
            // A grey worked out point by point (/Sh sh): slow to draw, so that an edit can land while the page draws.
            "<< /ShadingType 1 /ColorSpace /DeviceGray /Matrix [100 0 0 50 0 0] /Function 7 0 R >>",
            "<< /FunctionType 4 /Domain [0 1 0 1] /Range [0 1] /Length 13 >>\nstream\n{ add 2 div }\nendstream"));
        var w = Headless.Window();
        await w.OpenFromShell(path);
        await w.TextAsync(0);
        return (w, path);
    }

    static async Task<string> Text(MainWindow w) => (await w.TextAsync(0))!.Text;

    /// The window point of a page point.
    static Point At(MainWindow w, double x, double y) =>
        w.View.Viewport.TranslatePoint(w.View.ToViewport(w.View.Pages[0], new Pt(x, y)), w)!.Value;

    static void Click(TopLevel w, Point p, int times = 1)
    {
        for (int i = 0; i < times; i++) { w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left); }
    }

    static void Click(Control c)
    {
        var top = TopLevel.GetTopLevel(c)!;
        Click(top, c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value);
    }

    static void Drag(MainWindow w, Point a, Point b)
    {
        w.MouseDown(a, MouseButton.Left);
        w.MouseMove(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), RawInputModifiers.LeftMouseButton);
        w.MouseMove(b, RawInputModifiers.LeftMouseButton);
        w.MouseUp(b, MouseButton.Left);
    }

    /// The dark pixels of the window's last frame between two page points.
    static int Ink(MainWindow w, double x0, double y0, double x1, double y1)
    {
        using var frame = w.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        var (a, b) = (At(w, x0, y1), At(w, x1, y0));
        var px = new byte[fb.RowBytes * fb.Size.Height];
        Marshal.Copy(fb.Address, px, 0, px.Length);
        int n = 0;
        for (int y = (int)a.Y; y < (int)b.Y; y++)
            for (int x = (int)a.X, i = y * fb.RowBytes + x * 4; x < (int)b.X; x++, i += 4) if (px[i] + px[i + 1] + px[i + 2] < 300) n++;
        return n;
    }

    static IEnumerable<T> Shown<T>(Visual v) where T : Visual => v.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    /// The Edit mode toggles: the ribbon's (its tip also names dragging), then the Quick Access bar's.
    static ToggleButton[] EditModeToggles(MainWindow w) => [.. Shown<ToggleButton>(w)
        .Where(b => ToolTip.GetTip(b) is string t && t.StartsWith("Edit mode")).OrderBy(b => !((string)ToolTip.GetTip(b)!).Contains("drag"))];

    static void EditMode(MainWindow w, bool on, int toggle = 0)
    {
        if (w.TextEditMode != on) Click(EditModeToggles(w)[toggle]);
    }

    /// The notice at the foot of the window once it starts so (10 s at most).
    static async Task<string> Notice(MainWindow w, string start)
    {
        for (int i = 0; i < 100 && !w.HintText.StartsWith(start); i++) await Task.Delay(100);
        return w.HintText;
    }

    /// The page text of a copy of the document saved now, opened again.
    static async Task<PageText> SavedCopy(MainWindow w)
    {
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, "copy.pdf");
        await w.ScriptSaveCopy(copy);
        var back = Headless.Window();
        await back.OpenFromShell(copy);
        var text = (await back.TextAsync(0))!;
        back.Close();
        return text;
    }

    /// Double-clicks the line, types value over it and presses Enter.
    static async Task Rewrite(MainWindow w, string value)
    {
        w.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.None);
        Click(w, At(w, 60, 157), 2);
        Assert.StartsWith("Editing the PDF's text", await Notice(w, "Editing"));
        w.KeyTextInput(value);
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
    }

    [Fact]
    public Task EditModeRewritesTheLineAndTheSavedFileKeepsIt() => Headless.Run(async () =>
    {
        var (w, path) = await Open();
        EditMode(w, true, 1);
        Assert.All(EditModeToggles(w), t => Assert.True(t.IsChecked));
        await Rewrite(w, "Goodbye World");
        Assert.StartsWith("Changed in the PDF", await Notice(w, "Changed"));
        Assert.Equal("Goodbye World", await Text(w));
        w.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        Assert.StartsWith("Saved a.pdf", await Notice(w, "Saved"));
        EditMode(w, false);
        Assert.All(EditModeToggles(w), t => Assert.False(t.IsChecked));
        w.Close();

        w = Headless.Window();
        await w.OpenFromShell(path);
        Assert.Equal("Goodbye World", await Text(w));
        w.Close();
    });

    [Fact]
    public Task DraggingTheLineInEditModeMovesIt() => Headless.Run(async () =>
    {
        var (w, _) = await Open();
        EditMode(w, true);
        w.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.None);
        var before = (await w.TextAsync(0))!.Boxes;
        Drag(w, At(w, 60, 157), At(w, 100, 117));
        Assert.StartsWith("Moved in the PDF", await Notice(w, "Moved"));
        var after = (await w.TextAsync(0))!.Boxes;
        // The first letter's box, 40 right and 40 down.
        Assert.Equal(before[0] + 40, after[0], 0.5);
        Assert.Equal(before[1] - 40, after[1], 0.5);
        EditMode(w, false);
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
    });

    [Fact]
    public Task TwoLinesRewrittenAreDrawnSoAtOnceAndTheFirstDragAfterMovesOne() => Headless.Run(async () =>
    {
        var (w, _) = await Open("q 0 0 100 50 re W n /Sh sh Q BT /F1 20 Tf 30 150 Td (Door width 900 mm) Tj ET BT /F1 20 Tf 30 120 Td (Height 2100 mm) Tj ET");
        await Use.Until(() => !w.View.Drawing);
        // The second figure of "Height 2100 mm": a 1, then a 0 with twice its ink.
        var one = Ink(w, 105, 119, 115, 135);
        w.KeyPressQwerty(PhysicalKey.X, RawInputModifiers.None);
        Drag(w, At(w, 32, 157), At(w, 160, 127));
        var edit = Shown<Button>(w).Single(b => b.Classes.Contains("secondary") && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Edit"));
        // The text bar lies beside the selected words, not on them.
        Assert.True(edit.TranslatePoint(default, w)!.Value.Y > At(w, 30, 116).Y);
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await w.ScriptFind("Door");
        Assert.StartsWith("Edited: 2 line(s)", await w.ScriptEditRange(30, "Door width 1000 mm\\nHeight 2100 mm"));
        // The second line is changed at once, while the page is drawn again after the first: then it is drawn as changed.
        await w.TextAsync(0);   // the hit's place, on the page's new text
        Assert.StartsWith("Edited: 2 line(s)", await w.ScriptEditRange(30, "Door width 1000 mm\\nHeight 2000 mm"));
        await Use.Until(() => !w.View.Drawing);
        Assert.True(Ink(w, 105, 119, 115, 135) > 1.5 * one);
        EditMode(w, true);
        w.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.None);
        Drag(w, At(w, 60, 127), At(w, 60, 87));
        Assert.StartsWith("Moved in the PDF", await Notice(w, "Moved"));
        EditMode(w, false);
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
    });

    [Fact]
    public Task ACharacterTheFontLacksIsRefusedWithItsWordsAndCovered() => Headless.Run(async () =>
    {
        var (w, _) = await Open();
        EditMode(w, true);
        // Helvetica is not embedded and, here, not installed: nothing can write the Cyrillic letters.
        await Rewrite(w, "Hello Жук");
        Assert.StartsWith("The font Helvetica has no \"Ж\", \"у\", \"к\"", await Notice(w, "The font"));
        Assert.EndsWith("It is covered by a text box instead, and removed on save", w.HintText);
        var box = Assert.Single(w.Store.Markups);
        Assert.Equal((MarkupType.Text, "Hello Жук", true), (box.Type, box.Text, box.Redact != null));
        Assert.Equal("Hello World", await Text(w));
        // The covered line is taken off the saved page.
        Assert.Equal("", (await SavedCopy(w)).Text.Trim());
        EditMode(w, false);
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
    });

    [Fact]
    public Task SelectedTextIsCopiedMarkedLinkedAndReplacedFromTheBarAndTheRibbon() => Headless.Run(async () =>
    {
        var (w, _) = await Open();
        w.KeyPressQwerty(PhysicalKey.X, RawInputModifiers.None);
        Assert.Equal("textselect", w.Tools.Tool);
        Click(Shown<ToggleButton>(w).Single(b => b.Content as string == "Selected text"));
        // "Hello" through the bar over the selection, "World" through the ribbon's Selected text tab.
        foreach (var (word, x0, x1, cls) in new[] { ("Hello", 32, 70, "secondary"), ("World", 83, 130, "ribbon") })
        {
            Button Act(string label) => Shown<Button>(w).Single(b => b.Classes.Contains(cls)
                && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label));
            foreach (var act in new[] { "Copy", "Highlight", "Underline", "Strike out", "Link…", "Replace…" })
            {
                Drag(w, At(w, x0, 157), At(w, x1, 157));
                Assert.Equal($"page 1, 1 line(s): \"{word}\"", w.DescribeTextSel());
                if (act == "Link…") PageDialogs.Scripted.Enqueue("kind=url&url=example.com");
                if (act == "Replace…") PageDialogs.Scripted.Enqueue("Bye " + word);
                Click(Act(act));
            }
            Assert.Equal(word, await w.Clipboard!.TryGetTextAsync());
            // Replace… takes the word off the saved page; the rest of the line stays where it was.
            if (word == "Hello")
            {
                var (shown, saved) = ((await w.TextAsync(0))!, await SavedCopy(w));
                Assert.Equal("World", saved.Text.Trim());
                Assert.Equal(shown.Boxes[6 * 4], saved.Boxes[saved.Text.IndexOf('W') * 4], 0.5);
            }
        }
        string What(Markup m) => m.Type switch
        {
            MarkupType.Link => m.Link!.Url!,
            MarkupType.Text => m.Text + (m.Redact != null ? ", removed on save" : ""),
            _ => m.Comment,
        };
        Assert.Equal([.. new[] { "Hello", "World" }.SelectMany(x => new[] { $"Highlight {x}", $"Underline {x}", $"Strikeout {x}",
            "Link https://example.com", $"Text Bye {x}, removed on save" })], w.Store.Markups.Select(m => $"{m.Type} {What(m)}"));
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
    });
}
