/*
 * Drives a headless main window with the mouse, keys and clipboard to draw, select, edit, style,
 * layer, save and reopen markups, then checks the markup JSON the window reports and the pixels it
 * renders. The helpers turn PDF page points (y up) into window points through the page viewer,
 * build drags and key presses from them, and find side-panel controls by their labels. Dialog and
 * file-picker answers are queued in PageDialogs.Scripted or Headless.Picker.Next before the action
 * that opens the dialog, so the queueing must come first. DrawEach is shared by the tool test and
 * the save test, so both cover the same set of markup types.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Tests.Engine;
using K = Avalonia.Input.Key;
using M = Avalonia.Input.RawInputModifiers;

namespace Zalvidor.Tests.Desktop;

// Drawing and editing markups, from the window, as a user would.
public class MarkupTests
{
    // A 400 x 300 page with a red square from (20, 20) to (80, 80), opened in a new window.
    static async Task<MainWindow> Open(string? path = null)
    {
        // Without a path, each window gets its own new PDF; the save test passes one in so it can
        // reopen the same file.
        path ??= Pdf();
        var w = Headless.Window();
        await w.OpenFromShell(path);
        // Waits for the page to be drawn, so At and Frame work on a laid-out viewer that already
        // has its pages.
        await View(w).UntilDrawn();
        return w;
    }

    static string Pdf()
    {
        // A new temporary folder per call keeps tests from sharing or overwriting each other's
        // file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.pdf");
        // The content stream sets a red fill (rg) and fills a rectangle given as x y width height
        // (re, f), which makes the square the eyedropper test samples at (50, 50).
        File.WriteAllBytes(path, TestPdf.Write("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Contents 4 0 R >>", TestPdf.Stream("1 0 0 rg 20 20 60 60 re f")));
        return path;
    }

    static PageViewer View(MainWindow w) => w.GetVisualDescendants().OfType<PageViewer>().First();

    // The window point over a page point (PDF units, y up).
    static Point At(MainWindow w, double x, double y)
    {
        var v = View(w);
        // Maps the point into page 0's place in the viewport, then from the viewport into window
        // coordinates; TranslatePoint gives null only when the two visuals share no root.
        return v.Viewport.TranslatePoint(v.ToViewport(v.Pages[0], new(x, y)), w)!.Value;
    }

    // Presses at the first page point, moves through the others and lets go at the last.
    static void Drag(MainWindow w, params double[] xy)
    {
        // xy holds x, y pairs. With a single pair, as in Drag(w, 100, 175), the loop below never
        // runs, so this is a plain click.
        w.MouseDown(At(w, xy[0], xy[1]), MouseButton.Left);
        // Moves through every pair after the first, the last included, so the release happens
        // where the pointer already is.
        for (int i = 2; i < xy.Length; i += 2) w.MouseMove(At(w, xy[i], xy[i + 1]));
        w.MouseUp(At(w, xy[^2], xy[^1]), MouseButton.Left);
    }

    static void Press(MainWindow w, K k, M m = M.None)
    {
        // The key is released right away, so no modifier or key stays held for the next input.
        w.KeyPress(k, m, PhysicalKey.None, null);
        w.KeyRelease(k, m, PhysicalKey.None, null);
    }

    /// <summary>
    /// Raises the click event directly, with no hit test, so items in an open context menu can be
    /// clicked; a MenuItem needs its own ClickEvent.
    /// </summary>
    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    // A click in the middle of a control, where the window shows it.
    static void Tap(MainWindow w, Control c)
    {
        // Lays the window out first, so a tab or panel that has just appeared has real Bounds and
        // a position.
        w.UpdateLayout();
        var p = c.TranslatePoint(new(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }

    // The side panel's tab so labelled.
    static RadioButton SideTab(MainWindow w, string label) => w.GetLogicalDescendants().OfType<RadioButton>()
        .First(r => r.GroupName == "side" && (r.Content as string ?? (r.Content as Panel)?.Children.OfType<TextBlock>().First().Text) == label);

    /// <summary>
    /// Parses MarkupsJson again on each call, so reads made after an edit are never stale.
    /// </summary>
    static JsonArray Marks(MainWindow w) => JsonNode.Parse(w.MarkupsJson())!["markups"]!.AsArray();
    static JsonNode Last(MainWindow w) => Marks(w)[^1]!;
    /// <summary>
    /// The whole array as one string, so Undoable can compare states by plain string equality.
    /// </summary>
    static string State(MainWindow w) => Marks(w).ToJsonString();

    // The row control of a side panel labelled so.
    static T Row<T>(Control panel, string label) where T : Control
    {
        // A labelled row is a visible Grid with exactly two children, a TextBlock holding the
        // label and then the editor; IsVisible skips rows hidden for the current selection. First
        // throws if no row matches.
        var c = panel.GetLogicalDescendants().OfType<Grid>()
            .First(g => g.IsVisible && g.Children.Count == 2 && g.Children[0] is TextBlock t && t.Text == label).Children[1];
        // The second child is either the wanted control itself or a container that holds it.
        return c as T ?? c.GetLogicalDescendants().OfType<T>().First();
    }

    // The window's pixels, top row first, four bytes each.
    static byte[] Frame(MainWindow w)
    {
        using var f = w.CaptureRenderedFrame()!;
        using var l = f.Lock();
        // RowBytes times the height, so any padding at the end of each row is copied as well.
        var b = new byte[l.RowBytes * l.Size.Height];
        // Copies the pixels out while the frame is still locked; the using statements release the
        // lock and the frame afterwards.
        Marshal.Copy(l.Address, b, 0, b.Length);
        return b;
    }

    // Whether the pixels between two page points changed since the frame before.
    static bool Changed(MainWindow w, byte[] before, double x0, double y0, double x1, double y1)
    {
        var after = Frame(w);
        // The two page points may come in any order, and y flips between page and window, so the
        // loops below run from Min to Max.
        var (a, b) = (At(w, x0, y0), At(w, x1, y1));
        // Rows are indexed as ClientSize.Width times four bytes, and only the second byte of each
        // pixel is compared; for example, window pixel (10, 5) is read at (5 * width + 10) * 4 +
        // 1.
        int width = (int)w.ClientSize.Width;
        for (int y = (int)Math.Min(a.Y, b.Y); y <= (int)Math.Max(a.Y, b.Y); y++)
            for (int x = (int)Math.Min(a.X, b.X); x <= (int)Math.Max(a.X, b.X); x++)
                if (before[(y * width + x) * 4 + 1] != after[(y * width + x) * 4 + 1]) return true;
        // False only when every compared byte is the same as before.
        return false;
    }

    /// <summary>
    /// Writes a solid green PNG of the given pixel size to a new temporary folder, for the picture
    /// placed from a file and the picture pasted from the clipboard.
    /// </summary>
    static string Png(int width, int height)
    {
        var p = Path.Combine(Directory.CreateTempSubdirectory().FullName, "p.png");
        using var b = new RenderTargetBitmap(new PixelSize(width, height));
        using (var dc = b.CreateDrawingContext()) dc.FillRectangle(Brushes.Green, new Rect(0, 0, width, height));
        b.Save(p);
        return p;
    }

    // Draws one markup with each tool, each in its own place on the page (apart, so that no
    // point snaps to another markup); the tools that ask get their answers. Returns the markup
    // types in the order they were drawn.
    static async Task<List<string>> DrawEach(MainWindow w)
    {
        var drawn = new List<string>();
        // x starts at -25, so the first step gives 10. Each step adds 35 while x is below 330: 10,
        // 45, ..., 325, 360 (eleven places), then wraps to (10, 220). Setting x to 400 forces the
        // same wrap, to (10, 150).
        double x = -25, y = 290;
        // Draw updates the captured x and y before it runs the gesture, so every gesture lambda
        // reads the new place.
        async Task Draw(string? tool, Func<Task> gesture)
        {
            // The frame is captured before the tool is chosen, so Changed compares against the
            // page without this markup.
            var before = Frame(w);
            // A null tool means the gesture chooses its own way in: picker, signature dialog or
            // paste.
            if (tool is not null) w.Tools.SetTool(tool);
            (x, y) = x < 330 ? (x + 35, y) : (10, y - 70);
            await gesture();
            // A short wait so pending UI work lands before the pixels are checked.
            await Task.Delay(20);
            // Two Escape presses end whatever the gesture left active before the check and the
            // next tool.
            Press(w, K.Escape); Press(w, K.Escape);
            // Every gesture starts at (x, y), so some of each markup falls in this 20 x 40 pt box
            // below and to the right of that point.
            Assert.True(Changed(w, before, x, y, x + 20, y - 40), (tool ?? "picture") + " is not seen");
            // All three picture gestures are recorded as "image", and the test asserts that is the
            // type they produce.
            drawn.Add(tool ?? "image");
        }
        // Start, middle and end points, so the ink and line tools get a bend as well as a size.
        foreach (var tool in new[] { "rect", "ellipse", "cloud", "line", "arrow", "arrow2", "span", "ink", "highlight", "stamp", "table" })
            await Draw(tool, async () => { Drag(w, x, y, x + 8, y - 20, x + 15, y - 40); await Task.CompletedTask; });
        foreach (var (tool, answer) in new[] { ("link", "url=example.com"), ("viewport", "name=Detail A&ratio=50") })
            await Draw(tool, async () => { PageDialogs.Scripted.Enqueue(answer); Drag(w, x, y, x + 15, y - 40); await Task.CompletedTask; });
        foreach (var tool in new[] { "polygon", "polyline", "count" })
            await Draw(tool, async () =>
            {
                // Each single-pair Drag is a click, so each tool gets three vertices.
                foreach (var (px, py) in new[] { (x, y), (x + 15, y - 10), (x + 5, y - 40) }) Drag(w, px, py);
                // Enter finishes the polygon and polyline; count is ended with Escape and still
                // keeps all three points, as the test asserts.
                Press(w, tool == "count" ? K.Escape : K.Enter);
                await Task.CompletedTask;
            });
        foreach (var tool in new[] { "text", "callout", "cloudcallout" })
            await Draw(tool, async () =>
            {
                Drag(w, x, y, x + 15, y - 20);
                // The cloud callout takes one more click before its text.
                if (tool == "cloudcallout") Drag(w, x + 20, y - 40);
                w.KeyTextInput("Note");
                await Task.CompletedTask;
            });
        // a picture from a file, a signature, a picture pasted, in a row of their own
        x = 400;
        // The picker answer is queued before the image tool is chosen; the wait lets the file load
        // before the drag places it at 25 x 20 pt.
        await Draw(null, async () => { Headless.Picker.Next.Enqueue(Png(40, 20)); w.Tools.SetTool("image"); await Task.Delay(20); Drag(w, x, y, x + 25, y - 20); });
        await Draw(null, async () =>
        {
            // Scripted strokes stand in for the drawn signature; the drag after the dialog places
            // it.
            PageDialogs.Scripted.Enqueue("strokes=10,10 60,40 110,10");
            w.SignatureDialog();
            Drag(w, x, y, x + 30, y - 20);
            await Task.CompletedTask;
        });
        await Draw(null, async () =>
        {
            // The clipboard holds a 100 x 10 picture; the pointer is moved first because Ctrl+V
            // places the picture near it.
            await w.Clipboard!.SetBitmapAsync(new Bitmap(Png(100, 10)));
            w.MouseMove(At(w, x + 110, y - 20));
            Press(w, K.V, M.Control);
            await Task.Delay(20);
        });
        return drawn;
    }

    [Fact]
    public Task DrawsWithEachTool() => Headless.Run(async () =>
    {
        var w = await Open();
        var tools = await DrawEach(w);
        var ms = Marks(w);
        // Markups come back in the order they were drawn, one for each gesture.
        Assert.Equal(tools, ms.Select(m => (string)m!["type"]!));
        JsonNode Of(string type) => ms.First(m => (string?)m!["type"] == type)!;
        Assert.Equal("APPROVED", (string?)Of("stamp")["text"]);
        Assert.Equal("https://example.com", (string?)Of("link")["link"]!["url"]);
        Assert.Equal("1:50", (string?)Of("viewport")["scale"]!["label"]);
        Assert.Equal(3, Of("count")["points"]!.AsArray().Count);
        Assert.All(ms.Where(m => ((string)m!["type"]!).Contains("callout") || (string?)m!["type"] == "text"), m => Assert.Equal("Note", (string?)m!["text"]));
        // The three pictures (file, signature and paste) each add an entry to the images map.
        Assert.Equal(3, JsonNode.Parse(w.MarkupsJson())!["images"]!.AsObject().Count);
        // a stamp is changed by double-clicking it
        w.Tools.SetTool("select");
        var stamp = Of("stamp")["points"]!.AsArray();
        // The stamp's centre is the midpoint of its first two points.
        var (sx, sy) = (((double)stamp[0]![0]! + (double)stamp[1]![0]!) / 2, ((double)stamp[0]![1]! + (double)stamp[1]![1]!) / 2);
        // Queued before the double-click that opens the stamp dialog.
        PageDialogs.Scripted.Enqueue("custom=HOLD");
        w.MouseDown(At(w, sx, sy), MouseButton.Left); w.MouseUp(At(w, sx, sy), MouseButton.Left);
        // A second press and release at the same point makes it a double-click.
        w.MouseDown(At(w, sx, sy), MouseButton.Left); w.MouseUp(At(w, sx, sy), MouseButton.Left);
        JsonNode Stamp() => Marks(w).First(m => (string?)m!["type"] == "stamp")!;
        Assert.Equal("HOLD", (string?)Stamp()["text"]);
        // or from its properties
        Tap(w, SideTab(w, "Properties"));
        var stamps = Row<ComboBox>(w.Props!, "Stamp");
        // Items are matched by Tag; choosing REJECTED also sets the stroke checked below.
        stamps.SelectedItem = stamps.Items.OfType<ComboBoxItem>().First(i => (string?)i.Tag == "REJECTED");
        await Task.Delay(20);
        Assert.Equal(("REJECTED", "#c62828"), ((string?)Stamp()["text"], (string?)Stamp()["style"]!["stroke"]));
    });

    // Home › Signature with saved signatures: the first, chosen, shows ticked, and a click on it
    // places it (it counted as a second click and asked for a drawn signature).
    [Fact]
    public Task TheChosenSavedSignatureIsTickedAndAClickPlacesIt() => Headless.Run(async () =>
    {
        var w = await Open();
        // The first signature is drawn, placed and kept, which gives the second call a saved one
        // to offer.
        PageDialogs.Scripted.Enqueue("strokes=10,10 60,40 110,10");   // drawn, placed and kept
        w.SignatureDialog();
        Drag(w, 100, 200, 130, 180);
        bool? ticked = null;
        // The handler is registered before the dialog opens; it records whether the first choice
        // is ticked, then picks it and places it.
        Use.Answer("Signature or image stamp", d =>
        {
            var first = d.GetVisualDescendants().OfType<RadioButton>().First();
            ticked = first.IsChecked;
            Use.Click(d, first);
            Use.Click(d, Use.ButtonIn(d, "Place"));
        });
        w.SignatureDialog();
        Drag(w, 200, 200, 230, 180);
        Assert.True(ticked);
        // Both placements give image markups.
        Assert.Equal(["image", "image"], Marks(w).Select(m => (string)m!["type"]!));
        await Task.CompletedTask;
    });

    // Runs an edit, then undoes and redoes it: each gives back the markups as they were.
    static async Task Undoable(MainWindow w, Action edit, Func<JsonArray, bool> done, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        // The whole state is captured before the edit, so undo can be checked exactly rather than
        // partly.
        var before = State(w);
        edit();
        await Task.Delay(20);
        var after = State(w);
        // The predicate checks the edit took effect; the failure message carries the JSON after
        // the edit.
        Assert.True(done(Marks(w)), $"line {line}: {after}");
        Press(w, K.Z, M.Control);
        // Ctrl+Z must restore the JSON exactly, and Ctrl+Y must bring back the edited state
        // exactly.
        Assert.Equal(before, State(w));
        Press(w, K.Y, M.Control);
        Assert.Equal(after, State(w));
    }

    static double X0(JsonNode m) => (double)m["points"]![0]![0]!;

    [Fact]
    public Task EditsTheSelection() => Headless.Run(async () =>
    {
        var w = await Open();
        w.Tools.SetTool("rect");
        // The rectangle spans x 100 to 160; the ellipse overlaps it but does not reach x 100.
        Drag(w, 100, 200, 160, 150);
        w.Tools.SetTool("ellipse");
        Drag(w, 110, 190, 170, 140);
        Press(w, K.Escape); Press(w, K.Escape);
        var r = (string)Marks(w)[0]!["id"]!;
        // (100, 175) is on the rectangle's left edge and outside the ellipse, so only the
        // rectangle is selected.
        Drag(w, 100, 175);                                   // click the rectangle's edge
        Assert.Equal([r], w.Store.SelectedIds);
        // A drag from 130 to 150 moves it 20 pt, so its left edge goes from 100 to 120.
        await Undoable(w, () => Drag(w, 130, 200, 140, 200, 150, 200), ms => X0(ms[0]!) == 120);       // move
        // After the move, (180, 150) is a corner; dragging it to 200 makes the second point's x
        // 200.
        await Undoable(w, () => Drag(w, 180, 150, 190, 140, 200, 130), ms => (double)ms[0]!["points"]![1]![0]! == 200);   // resize
        await Undoable(w, () => Press(w, K.Right), ms => X0(ms[0]!) > 120);                           // nudge
        Press(w, K.C, M.Control);
        w.MouseMove(At(w, 300, 100));
        // Centred at the pointer means the two x values add up to twice 300; the pasted copy is 80
        // pt wide, so it spans 260 to 340.
        await Undoable(w, () => Press(w, K.V, M.Control), ms => ms.Count == 3 && Math.Abs(X0(ms[2]!) + (double)ms[2]!["points"]![1]![0]! - 600) < 1);    // centred at the pointer
        await Undoable(w, () => Press(w, K.V, M.Control | M.Shift), ms => ms.Count == 4 && X0(ms[3]!) == X0(ms[0]!));  // in place
        Drag(w, 121, 180);
        await Undoable(w, () => Press(w, K.X, M.Control), ms => ms.Count == 3);                    // cut
        // 260 is the left edge of the copy pasted at the pointer.
        Drag(w, 260, 100);
        await Undoable(w, () => Press(w, K.Delete), ms => ms.Count == 2);
        Drag(w, 180, 200);
        // The array order is the stacking order: bringing forward moves r from index 0 to 1, and
        // sending backward moves it back.
        await Undoable(w, () => Press(w, K.OemCloseBrackets, M.Control), ms => (string?)ms[1]!["id"] == r);   // bring forward
        await Undoable(w, () => Press(w, K.OemOpenBrackets, M.Control), ms => (string?)ms[0]!["id"] == r);    // send backward
        // lock, from the menu the right button opens: a locked markup is not deleted
        w.MouseDown(At(w, 140, 200), MouseButton.Right); w.MouseUp(At(w, 140, 200), MouseButton.Right);
        // The right-click opens the menu kept in LastMenu; it is closed after Lock is clicked so
        // it does not take the next input.
        await Undoable(w, () => { Click(w.LastMenu!.Items.OfType<MenuItem>().First(i => (string?)i.Header == "Lock")); w.LastMenu.Close(); },
            ms => (bool?)ms[0]!["locked"] == true);
        Press(w, K.Delete);
        Assert.Equal(2, Marks(w).Count);
    });

    [Fact]
    public Task PropertiesChangeTheSelected() => Headless.Run(async () =>
    {
        var w = await Open();
        foreach (var (tool, y) in new[] { ("line", 250.0), ("arrow", 200.0) })
        {
            w.Tools.SetTool(tool);
            Drag(w, 100, y, 200, y);
        }
        Press(w, K.Escape);
        // With both selected, each property change below applies to both.
        Press(w, K.A, M.Control);                            // both at once
        Tap(w, SideTab(w, "Properties"));
        var p = w.Props!;
        Row<ColorField>(p, "Colour").Pick("#1f6feb");
        Row<Slider>(p, "Line width").Value = 4;
        Row<Slider>(p, "Opacity").Value = 0.5;
        var end = Row<ComboBox>(p, "End");
        // "End" sets the second entry of endings.
        end.SelectedItem = end.Items.OfType<ComboBoxItem>().First(i => (string?)i.Content == "Circle");
        Assert.All(Marks(w), m =>
        {
            var s = m!["style"]!;
            Assert.Equal(("#1f6feb", 4.0, 0.5, "Circle"), ((string?)s["stroke"], (double)s["width"]!, (double)s["opacity"]!, (string?)s["endings"]![1]));
        });
        // a text box: bold, its size and, where the machine has fonts, an installed one
        w.Tools.SetTool("text");
        Drag(w, 100, 120, 200, 90);
        w.KeyTextInput("Note");
        Press(w, K.Escape);
        Drag(w, 150, 105);
        // The "Text" row's first toggle sets bold, as the assertion checks.
        Click(Row<ToggleButton>(p, "Text"));
        var size = Row<NumberBox>(p, "Font size");
        size.Focus();
        size.Text = "14";
        // The size is typed and committed with Enter while the box has focus.
        Press(w, K.Enter);
        var face = Row<ComboBox>(p, "Font");
        face.Focus();
        // The first item is skipped; where no second item exists, font stays null and the style
        // must have no font.
        var font = face.Items.Skip(1).FirstOrDefault() as string;
        face.Text = font;
        Press(w, K.Enter);
        var t = Last(w)["style"]!;
        Assert.Equal((true, 14.0, font is null), ((bool?)t["bold"], (double)t["fontSize"]!, t["font"] is null));
    });

    [Fact]
    public Task MarkupsListFiltersShowsAndPicks() => Headless.Run(async () =>
    {
        var w = await Open();
        foreach (var (tool, y) in new[] { ("rect", 250.0), ("ellipse", 180.0), ("rect", 110.0) })
        {
            w.Tools.SetTool(tool);
            Drag(w, 100, y, 200, y - 40);
        }
        Press(w, K.Escape); Press(w, K.Escape);
        var list = w.List!;
        Tap(w, SideTab(w, "Markups"));
        var rows = list.GetLogicalDescendants().OfType<ListBox>().First();
        var filter = list.GetLogicalDescendants().OfType<TextBox>().First();
        filter.Focus();
        // Typing into the focused filter leaves only the ellipse.
        w.KeyTextInput("ellip");
        Assert.Equal(1, rows.ItemCount);
        filter.Text = "";
        var show = list.GetLogicalDescendants().OfType<Expander>().First();
        show.IsExpanded = true;
        // Hiding the Rectangle kind leaves one row, and the header counts the two hidden markups.
        Tap(w, show.GetLogicalDescendants().OfType<ToggleButton>().First(b => (string?)b.Content == "Rectangle"));
        Assert.Equal(1, rows.ItemCount);
        Assert.Equal("Show · 2 hidden", show.Header);
        Tap(w, rows.ContainerFromIndex(0)!);
        // The single remaining row is the ellipse, the second markup drawn.
        Assert.Equal([(string)Marks(w)[1]!["id"]!], w.Store.SelectedIds);
    });

    [Fact]
    public Task LayersCarryTheirMarkups() => Headless.Run(async () =>
    {
        var w = await Open();
        w.Tools.SetTool("rect");
        Drag(w, 100, 250, 200, 210);
        Press(w, K.Escape);
        Tap(w, SideTab(w, "Layers"));
        var panel = w.LayersTab!;
        var name = panel.GetLogicalDescendants().OfType<TextBox>().First();
        name.Focus();
        w.KeyTextInput("Walls");
        // Enter adds the layer and makes it the one new markups go on.
        Press(w, K.Enter);                                   // add: new markups go on it
        w.Tools.SetTool("ellipse");
        Drag(w, 100, 180, 200, 140);
        Press(w, K.Escape); Press(w, K.Escape);
        Assert.Equal("Walls", (string?)Last(w)["layer"]);
        // the rectangle moves to the layer from its properties
        Drag(w, 100, 230);
        Tap(w, SideTab(w, "Properties"));
        var layer = Row<ComboBox>(w.Props!, "Layer");
        layer.SelectedItem = layer.Items.OfType<ComboBoxItem>().First(i => (string?)i.Tag == "Walls");
        await Task.Delay(20);
        Tap(w, SideTab(w, "Layers"));
        Border RowOf(string n) => panel.GetLogicalDescendants().OfType<Border>().First(b => b.Child is TextBlock t && t.Text == n);
        Button Btn(string n, string glyph) => RowOf(n).FindLogicalAncestorOfType<DockPanel>()!.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == glyph);
        PageDialogs.Scripted.Enqueue("Doors");
        // The name is queued before the double-click that asks for it; both markups follow the
        // renamed layer.
        Tap(w, RowOf("Walls")); Tap(w, RowOf("Walls"));    // a double-click renames
        Assert.All(Marks(w), m => Assert.Equal("Doors", (string?)m!["layer"]));
        var before = Frame(w);
        Tap(w, Btn("Doors", "👁"));                         // hidden: neither is drawn
        // Hiding redraws the area both markups covered.
        Assert.True(Changed(w, before, 100, 250, 200, 140));
        Assert.False(w.Store.Markups.Any(w.Store.IsVisible));
        Tap(w, Btn("Doors", "👁"));
        // Locking the layer locks its markups, so Delete on the whole selection leaves both.
        Tap(w, Btn("Doors", "🔒"));                         // locked: neither can be deleted
        Press(w, K.A, M.Control);
        Press(w, K.Delete);
        Assert.Equal(2, Marks(w).Count);
        Assert.True(w.Store.IsLocked(w.Store.Markups[0]));
    });

    [Fact]
    public Task MyToolsKeepATool() => Headless.Run(async () =>
    {
        var w = await Open();
        w.Tools.SetTool("rect");
        Drag(w, 100, 250, 200, 210);
        Press(w, K.Escape);
        Drag(w, 100, 230);
        // Props is set here without tapping its tab.
        Row<ColorField>(w.Props!, "Colour").Pick("#12a150");
        Tap(w, SideTab(w, "Tools"));
        var chest = w.Chest!;
        Button Btn(string text) => chest.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == text);
        Tap(w, Btn("Add selected markups"));
        // ToolChest.Tools is static; Single expects exactly one saved tool with this stroke.
        var tool = ToolChest.Tools.Single(t => t.Style.Stroke == "#12a150");
        Border RowOf() => chest.GetLogicalDescendants().OfType<Border>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == tool.Name));
        Press(w, K.Escape);
        // Tapping the saved tool's row makes it the preset for the next drawing.
        Tap(w, RowOf());                                    // drawing with it again
        Assert.Same(tool, w.Tools.Preset);
        Drag(w, 100, 150, 200, 110);
        Assert.Equal("#12a150", (string?)Last(w)["style"]!["stroke"]);
        // out to a file, removed, and in again
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tools.json");
        // The export file is queued for the picker; the same path is queued again below for the
        // import.
        Headless.Picker.Next.Enqueue(file);
        Tap(w, Btn("Export…"));
        Tap(w, RowOf().GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "✕"));
        Assert.DoesNotContain(ToolChest.Tools, t => t.Style.Stroke == "#12a150");
        Headless.Picker.Next.Enqueue(file);
        Tap(w, Btn("Import…"));
        Assert.Contains(ToolChest.Tools, t => t.Style.Stroke == "#12a150" && t.Type == tool.Type);
    });

    [Fact]
    public Task TableEditorEditsCells() => Headless.Run(async () =>
    {
        var w = await Open();
        w.Tools.SetTool("table");
        Drag(w, 100, 250, 300, 130);
        // The drag opens the first cell for typing, and Tab moves to the next cell.
        w.KeyTextInput("A1");
        Press(w, K.Tab);
        w.KeyTextInput("B1");
        Press(w, K.Escape);
        var bar = w.GetVisualDescendants().OfType<Button>().Where(b => b.IsVisible);
        // Toolbar buttons are found by tooltip among the visible ones; one row and one column take
        // the table to 4 x 4, as asserted.
        Click(bar.First(b => (string?)ToolTip.GetTip(b) == "Insert a row below"));
        Click(bar.First(b => (string?)ToolTip.GetTip(b) == "Insert a column on the right"));
        // The table is 200 pt wide from x 100, so four equal columns put the first edge at 150;
        // moving it to 170 makes the first column 70 / 200 = 0.35 of the width.
        Drag(w, 150, 200, 160, 200, 170, 200);               // the first column's right edge, moved
        Press(w, K.Escape);
        Assert.Equal("not editing", w.Tables!.Describe());
        var t = Last(w)["table"]!;
        Assert.Equal(("A1", "B1", 4, 4), ((string?)t["cells"]![0]![0], (string?)t["cells"]![0]![1], (int)t["rows"]!, (int)t["cols"]!));
        Assert.Equal(0.35, (double)t["colW"]![0]!, 2);
    });

    [Fact]
    public Task EyedropperPicksThePagesColour() => Headless.Run(async () =>
    {
        var w = await Open();
        w.Tools.SetTool("rect");
        Drag(w, 100, 250, 200, 210);
        Press(w, K.Escape);
        Drag(w, 100, 230);
        Tap(w, SideTab(w, "Properties"));
        var colour = Row<ColorField>(w.Props!, "Colour");
        // The eyedropper button is inside the colour field's flyout and is found by its tooltip.
        var eye = ((Control)((Flyout)colour.Flyout!).Content!).GetLogicalDescendants().OfType<Button>()
            .First(b => (string?)ToolTip.GetTip(b) == "Pick a colour from the drawing (Esc cancels)");
        w.Activate();                                         // the eyedropper picks in the window in front
        Click(eye);                                           // then a click on the red square
        w.MouseMove(At(w, 50, 50));
        // (50, 50) is inside the red square, which spans 20 to 80.
        w.MouseDown(At(w, 50, 50), MouseButton.Left); w.MouseUp(At(w, 50, 50), MouseButton.Left);
        await Task.Delay(20);
        Assert.Equal("#ff0000", (string?)Last(w)["style"]!["stroke"]);
    });

    [Fact]
    public Task SavingKeepsEveryKind() => Headless.Run(async () =>
    {
        var path = Pdf();
        var w = await Open(path);
        await DrawEach(w);
        // everything but the times (the file keeps them to the second) and a text box's "no
        // border" (read back as none said); and the pictures' sizes
        static string Kept(MainWindow w)
        {
            var doc = JsonNode.Parse(w.MarkupsJson())!;
            // The created and modified times are kept in the file only to the second, so they are
            // dropped before comparing.
            foreach (var m in doc["markups"]!.AsArray()) { m!.AsObject().Remove("created"); m.AsObject().Remove("modified"); }
            return doc["markups"]!.ToJsonString().Replace(",\"border\":false", "")
                + string.Join(",", doc["images"]!.AsObject().Select(i => $"{i.Value!["w"]}x{i.Value["h"]}"));
        }
        var drawn = Kept(w);
        Assert.True(await w.SavePdf());
        // The unfilled text box is not filled black, and the form made for its font has /Fields.
        var saved = File.ReadAllText(path, System.Text.Encoding.Latin1);
        // Each piece split at "endobj" that contains /FreeText must not have a black colour entry.
        Assert.All(saved.Split("endobj").Where(o => o.Contains("/FreeText")), o => Assert.DoesNotContain("/C[ 0 0 0]", o));
        Assert.Contains("/Fields", saved);
        w.Close();
        // The reopened file must give the same markups and picture sizes as those drawn.
        Assert.Equal(drawn, Kept(await Open(path)));
    });
}
