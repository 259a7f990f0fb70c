/*
 * Drives the desktop program the way a user would. The window tests run through Headless.Run on
 * the UI thread: they build a headless window, send it keys, mouse events and drops, and poll with
 * Ui.Until until tab names or the window's Describe methods show the expected state. Dialogs,
 * context menus and file pickers are answered from queues, so each answer must be queued before
 * the action that opens it. DocumentRunTests instead starts the built executable under a virtual X
 * display, to check the first-run settings import and the hand-off of files to a running instance.
 * Each test class instance works in its own temporary folder and deletes it on disposal.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BitMiracle.LibTiff.Classic;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

/// The desktop's documents, tabs, views, links, search, save, print and settings, each tried in a
/// headless window as a user does it: keys, clicks, drops, menus and the dialogs they open.
public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder under the system
    /// temp directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("zalvidor-doc-").FullName;

    /// <summary>
    /// Deletes recursively, so the PDFs, text files and printer output a test leaves behind all go
    /// with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    string In(string name) => Path.Combine(dir, name);

    string Pdf(string name)
    {
        // Every document a test opens holds the same bytes as Doc; only the file name differs, and
        // that name is what the tab shows.
        File.WriteAllBytes(In(name), Doc);
        return In(name);
    }

    /// Three pages; the first (300 x 200) has "Hello World" and "Hello again", a link to page 2
    /// at (30..130, 20..60), a web link at (160..270, 20..60) and a text box saying "a note to fix".
    static readonly byte[] Doc = TestPdf.Write(
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R 5 0 R 6 0 R] /Count 3 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 7 0 R >> >> /Contents 4 0 R /Annots [8 0 R 9 0 R 10 0 R] >>",
        TestPdf.Stream("BT /F1 20 Tf 30 150 Td (Hello World) Tj ET BT /F1 12 Tf 30 100 Td (Hello again) Tj ET"),
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        "<< /Type /Annot /Subtype /Link /Rect [30 20 130 60] /Border [0 0 0] /Dest [5 0 R /Fit] >>",
        "<< /Type /Annot /Subtype /Link /Rect [160 20 270 60] /Border [0 0 0] /A << /S /URI /URI (https://example.com/) >> >>",
        "<< /Type /Annot /Subtype /FreeText /Rect [160 120 290 190] /Contents (a note to fix) /DA (/Helv 12 Tf 0 g) >>");

    /// A window showing the given PDFs, their first pages drawn.
    static async Task<MainWindow> Showing(params string[] paths)
    {
        // Paths open in order, so the last one is the shown tab. The wait ends only once the view
        // has pages and is no longer drawing, so page coordinates from At are valid straight away.
        var w = Headless.Window();
        // Laid out first, as a window is by the time someone opens a file in it.
        await Task.Delay(100);
        foreach (var p in paths) await w.OpenPath(p);
        // Without this wait, View.Pages could still be empty and At would index a missing page.
        await Ui.Until(() => w.View.Pages.Count > 0 && !w.View.Drawing);
        return w;
    }

    /// The names on the window's document tabs.
    static List<string?> Tabs(MainWindow w) => [.. Ui.All<Button>(w).Where(b => ToolTip.GetTip(b) as string == "Close (Ctrl+W)")
        .Select(b => ((Panel)b.Parent!).Children.OfType<TextBlock>().First().Text)];

    /// The tab of that name, in either tab group.
    static Border Tab(MainWindow w, string name) => Ui.All<Button>(w).Where(b => b.Content as string == "×")
        .Select(b => b.FindAncestorOfType<Border>()).OfType<Border>().First(p => Ui.Text(p).EndsWith(name));

    /// A page point of the shown document, in the window.
    static Point At(MainWindow w, int page, double x, double y) =>
        w.View.Viewport.TranslatePoint(w.View.ToViewport(w.View.Pages[page], new Pt(x, y)), w)!.Value;

    [Fact]
    public Task OpensByTheDialogADropAndTheRecentFilesAndRefusesWhatIsNoPdf() => Headless.Run(async () =>
    {
        // A window with no document, so the first open comes only from the file dialog.
        var w = Headless.Window();
        // The picker takes its answer from a queue, so the path is queued before Ctrl+O asks for
        // it.
        Ui.Pick(Pdf("a.pdf"));
        Ui.Key(w, Key.O, RawInputModifiers.Control);
        await Ui.Until(() => Tabs(w).SequenceEqual(["a.pdf"]));
        // A text file goes down the same open path and must fail with a dialog that names the file
        // and gives the PDF library's reason.
        File.WriteAllText(In("notes.txt"), "not a PDF");
        string? said = null;
        // The handler is queued before the dialog can open. It keeps all the dialog's text and
        // closes the dialog so the test can go on.
        Ui.OnDialog(d => { said = Ui.Text(d); d.Close(); });
        Ui.Pick(In("notes.txt"));
        Ui.Key(w, Key.O, RawInputModifiers.Control);
        await Ui.Until(() => said != null);
        Assert.Contains("notes.txt could not be opened.", said);
        Assert.Contains("PDFium could not open the file", said);
        // A drop opens the PDFs among the files and leaves the rest.
        var files = new DataTransfer();
        // Each dropped item is a storage file made by the Picker proxy over that path; only b.pdf
        // of the two is a PDF.
        foreach (var f in new[] { Pdf("b.pdf"), In("notes.txt") }) files.Add(DataTransferItem.CreateFile(Picker.File(f)));
        // DragEnter is sent before Drop, in the order a real drag produces them.
        foreach (var e in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            w.DragDrop(new Point(700, 500), e, files, DragDropEffects.Copy, RawInputModifiers.None);
        await Ui.Until(() => Tabs(w).SequenceEqual(["a.pdf", "b.pdf"]));
        // Closed, a.pdf is one of the recent files of the ⋯ menu.
        Ui.Click(Ui.All<Button>(Tab(w, "a.pdf")).Single());
        await Ui.Until(() => Tabs(w).SequenceEqual(["b.pdf"]));
        // The recent-files item is found by the file's full path, as either its header or its tip.
        Ui.OnMenu(m => Ui.Choose(m, In("a.pdf")));
        Ui.Click(Ui.Button(w, "⋯"));
        // A reopened file gets a new tab after the ones already open.
        await Ui.Until(() => Tabs(w).SequenceEqual(["b.pdf", "a.pdf"]));
        w.Close();
    });

    [Fact]
    public Task MakesABlankDocumentAndOpensTheSampleDrawing() => Headless.Run(async () =>
    {
        var w = Headless.Window();
        Ui.Click(Ui.Button(w, "try the sample drawing"));
        // The sample drawing has a single page of 842 x 595 points.
        await Ui.Until(() => Tabs(w).SequenceEqual(["sample-slab-plan.pdf"]) && w.View.Pages.Count == 1);
        Assert.Equal((842, 595), ((int)w.View.Pages[0].Info.Width, (int)w.View.Pages[0].Info.Height));
        // The page-size dialog takes its answer from this queue, so it is queued before + is
        // clicked.
        PageDialogs.Scripted.Enqueue("A3 landscape");
        Ui.Click(Ui.Button(w, "+"));
        // Never saved, the new document has changes to keep.
        await Ui.Until(() => Tabs(w).SequenceEqual(["sample-slab-plan.pdf", "• Untitled.pdf"]) && w.View.Pages.Count == 1);
        // Points to millimetres: an A3 long side of about 1190.55 pt × 25.4 / 72 rounds to 420.
        Assert.Equal(420, Math.Round(w.View.Pages[0].Info.Width * 25.4 / 72));
        // The unsaved new document is still open, so the window is closed with CloseWithoutAsking.
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task SwitchesClosesGroupsAndMovesTabsToWindows() => Headless.Run(async () =>
    {
        // Opened a, b, c in that order, so c.pdf is shown and its name begins the title.
        var w = await Showing(Pdf("a.pdf"), Pdf("b.pdf"), Pdf("c.pdf"));
        string Windows() => MainWindow.DescribeWindows();
        Assert.StartsWith("c.pdf", w.Title);
        // Ctrl+Tab goes from the last tab round to the first.
        Ui.Key(w, Key.Tab, RawInputModifiers.Control);
        Assert.StartsWith("a.pdf", w.Title);
        Ui.OnMenu(m => Ui.Choose(m, "New vertical tab group"));
        // A right click on a tab opens its context menu, and the handler queued just before
        // answers it.
        Ui.Click(Tab(w, "a.pdf"), MouseButton.Right);
        await Ui.Until(() => w.DescribeGroups().StartsWith("Vertical"));
        Ui.OnMenu(m => Ui.Choose(m, "All documents in one tab group"));
        Ui.Click(Tab(w, "b.pdf"), MouseButton.Right);
        await Ui.Until(() => w.DescribeGroups() == "one group: a.pdf, b.pdf, c.pdf");
        Ui.OnMenu(m => Ui.Choose(m, "Move to new window"));
        Ui.Click(Tab(w, "b.pdf"), MouseButton.Right);
        // DescribeWindows covers every main window: b.pdf must be shown in another one, while this
        // one keeps a.pdf and c.pdf.
        await Ui.Until(() => Windows().Contains(": b.pdf (shown") && Tabs(w).SequenceEqual(["a.pdf", "c.pdf"]));
        // A tab dragged out of the window gets a window of its own.
        var from = Tab(w, "c.pdf").TranslatePoint(new Point(20, 10), w)!.Value;
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(from + new Point(30, 0));
        w.MouseMove(new Point(-40, -40));
        w.MouseUp(new Point(-40, -40), MouseButton.Left);
        await Ui.Until(() => Windows().Contains(": c.pdf (shown") && Tabs(w).SequenceEqual(["a.pdf"]));
        // Ctrl+W closes the last tab and leaves the window empty.
        Ui.Key(w, Key.W, RawInputModifiers.Control);
        await Ui.Until(() => Tabs(w).Count == 0);
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task ShowsPagesSingleFacingWithACoverTurnedAndSideBySide() => Headless.Run(async () =>
    {
        // a.pdf, opened last, is shown; b.pdf is the other open document, which side by side later
        // puts next to it.
        var w = await Showing(Pdf("b.pdf"), Pdf("a.pdf"));
        Ui.Click(Ui.All<ToggleButton>(w).First(b => b.Content as string == "View"));
        // The View ribbon's buttons exist only once its tab has been drawn, so the test waits for
        // one by its tip.
        await Ui.Until(() => Ui.All<Control>(w).Any(c => ToolTip.GetTip(c) as string == "Single page"));
        // The pages shown, by row: y of each visible page's place.
        string Rows() => string.Join(" ", w.View.Pages.Where(p => p.IsVisible).GroupBy(p => p.Place.Y).Select(g => g.Count()));
        // Each document has three pages, so the row counts show the layout. Single shows one page;
        // two pages show 2; continuous two-up shows 2 then 1; the cover option moves page 1 onto
        // its own row (1 2); continuous single shows 1 1 1.
        Ui.Click(Ui.Tip(w, "Single page"));
        Assert.Equal("1", Rows());
        Ui.Click(Ui.Tip(w, "Two pages"));
        Assert.Equal("2", Rows());
        Ui.Click(Ui.Tip(w, "Two pages, continuous"));
        Assert.Equal("2 1", Rows());
        Ui.Click(Ui.Tip(w, "Two-page modes: first page on its own (cover)"));
        Assert.Equal("1 2", Rows());
        Ui.Click(Ui.Tip(w, "Continuous"));
        Assert.Equal("1 1 1", Rows());
        Ui.Click(Ui.Tip(w, "Turn the view right"));
        // One right turn sets rotation 1, so the 300 x 200 page reports a width of 200.
        await Ui.Until(() => w.View.Pages[0].Info is { Rotation: 1, Width: 200 });
        Ui.Click(Ui.Tip(w, "Side by side"));
        // Side by side is started on the other document, b.pdf.
        await Ui.Until(() => w.DescribeSide().StartsWith("open \"b.pdf\""));
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task PeeksAtAPageLinkGoesThereWithCtrlAndOffersAWebLink() => Headless.Run(async () =>
    {
        var w = await Showing(Pdf("a.pdf"));
        // The document opens at its first page, and its web link is offered to open.
        Assert.Equal(0, w.View.CurrentPage());
        // The mouse is moved again on each poll because the hint follows mouse moves. (200, 40)
        // lies inside the web link's rectangle, 160..270 by 20..60.
        await Ui.Until(() => { w.MouseMove(At(w, 0, 200, 40)); return w.HintText.StartsWith("Link: https://example.com/ · click to open"); });
        // (80, 40) lies inside the page link's rectangle. A plain click opens a peek of the target
        // page instead of going there.
        var link = At(w, 0, 80, 40);
        w.MouseMove(link);
        w.MouseDown(link, MouseButton.Left);
        w.MouseUp(link, MouseButton.Left);
        await Ui.Until(() => w.DescribePeeks().StartsWith("1: page 2 "));
        // Elsewhere on the link (not under the peek), so it is not taken for a double click.
        link = At(w, 0, 50, 55);
        // With Ctrl held, the click follows the link: no peek stays open, and the current page
        // becomes index 1, the second page.
        w.MouseDown(link, MouseButton.Left, RawInputModifiers.Control);
        w.MouseUp(link, MouseButton.Left, RawInputModifiers.Control);
        Assert.Equal("none", w.DescribePeeks());
        await Ui.Until(() => w.View.CurrentPage() == 1);
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task FindsNextAndPreviousAndReplacesInAMarkup() => Headless.Run(async () =>
    {
        var w = await Showing(Pdf("a.pdf"));
        // Ctrl+F opens the find box with the focus in it, so the typed text becomes the query.
        Ui.Key(w, Key.F, RawInputModifiers.Control);
        w.KeyTextInput("Hello");
        // Hello occurs once in each of the page's two text lines and in no markup, so there are
        // two hits and the first is selected.
        await Ui.Until(() => w.DescribeSearch().StartsWith("1 / 2; hits 2 (0 in markups)"));
        // Enter steps to the next hit and Shift+Enter steps back.
        Ui.Key(w, Key.Enter);
        Assert.StartsWith("2 / 2", w.DescribeSearch());
        Ui.Key(w, Key.Enter, RawInputModifiers.Shift);
        Assert.StartsWith("1 / 2", w.DescribeSearch());
        Ui.Key(w, Key.Escape);
        // Ctrl+H finds with the last query; a new one is typed over it.
        Ui.Key(w, Key.H, RawInputModifiers.Control);
        Ui.Click(Ui.All<TextBox>(w).First(t => t.PlaceholderText == "Find"));
        Ui.Key(w, Key.A, RawInputModifiers.Control);
        w.KeyTextInput("fix");
        // fix occurs only in the free-text annotation, so its single hit counts as one in markups.
        await Ui.Until(() => w.DescribeSearch().StartsWith("1 / 1; hits 1 (1 in markups)"));
        Ui.Click(Ui.All<TextBox>(w).First(t => t.PlaceholderText == "Replace with"));
        w.KeyTextInput("check");
        // Enter in the replace box writes the replacement into the markup's text.
        Ui.Key(w, Key.Enter);
        await Ui.Until(() => w.Store.Markups.Any(m => m.Text == "a note to check"));
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task SavesSavesAsAndACopyAndWaitsForTheLockOfAnotherSave() => Headless.Run(async () =>
    {
        var a = Pdf("a.pdf");
        var w = await Showing(a);
        // The file's bytes before any change, to show that the save rewrote it.
        var before = File.ReadAllBytes(a);
        async Task Change()
        {
            // Change draws a rectangle from (40, 40) to (120, 90) on the first page; the tab then
            // starts with the unsaved mark.
            w.Tools.SetTool("rect");
            var (p, q) = (At(w, 0, 40, 40), At(w, 0, 120, 90));
            w.MouseDown(p, MouseButton.Left);
            w.MouseMove(q);
            w.MouseUp(q, MouseButton.Left);
            await Ui.Until(() => Tabs(w)[0]!.StartsWith("• "));
        }
        await Change();
        // Ctrl+S saves in place, so the mark disappears and the bytes differ.
        Ui.Key(w, Key.S, RawInputModifiers.Control);
        await Ui.Until(() => Tabs(w)[0] == "a.pdf");
        Assert.NotEqual(before, File.ReadAllBytes(a));
        // Ctrl+Shift+S asks the save dialog for a path, answered with b.pdf, and the tab takes
        // that name.
        Ui.Pick(In("b.pdf"));
        Ui.Key(w, Key.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Ui.Until(() => Tabs(w)[0] == "b.pdf" && File.Exists(In("b.pdf")));
        Ui.Pick(In("c.pdf"));
        // Save a copy also asks the picker for a path, answered with c.pdf; the test expects the
        // tab then to read c.pdf.
        Ui.OnMenu(m => Ui.Choose(m, "Save a copy…"));
        Ui.Click(Ui.Button(w, "⋯"));
        await Ui.Until(() => Tabs(w)[0] == "c.pdf" && File.Exists(In("c.pdf")));
        // Another copy of the program saving c.pdf holds its lock: this save waits for it.
        await Change();
        // The lock file beside c.pdf is held open with FileShare.None. The save must not write
        // while it is held, so the write time is unchanged after a second.
        var written = File.GetLastWriteTimeUtc(In("c.pdf"));
        using (new FileStream(In("c.pdf") + ".zalvidor-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Ui.Key(w, Key.S, RawInputModifiers.Control);
            await Task.Delay(1000);
            Assert.Equal(written, File.GetLastWriteTimeUtc(In("c.pdf")));
        }
        // Once the using block releases the lock, the waiting save finishes, the mark goes and the
        // write time changes.
        await Ui.Until(() => Tabs(w)[0] == "c.pdf");
        Assert.NotEqual(written, File.GetLastWriteTimeUtc(In("c.pdf")));
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task PrintsToTheStandInPrinterWithTheCopiesAndPaperChosen() => Headless.Run(async () =>
    {
        // Walks up from the test binary's folder until it finds the one holding stubs/printer.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "printer"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        var path = Environment.GetEnvironmentVariable("PATH");
        // The stub folder comes first on PATH, so the program finds the stub printer commands
        // before any real ones. The test expects each job's files in the folder named by
        // STUB_PRINTER_DIR.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "printer") + ":" + path);
        Environment.SetEnvironmentVariable("STUB_PRINTER_DIR", In("printed"));
        var w = await Showing(Pdf("a.pdf"));
        string? printers = null;
        // Two dialogs are queued in order. The first to open gets its Print… button clicked; the
        // second is the print settings dialog.
        Ui.OnDialog(d => Ui.Click(Ui.Button(d, "Print…")));
        Ui.OnDialog(d =>
        {
            // The first combo box lists the printers and the second the paper sizes. The copies
            // box is found by its default text, 1.
            var boxes = Ui.All<ComboBox>(d).ToList();
            printers = string.Join(",", boxes[0].Items);
            Ui.All<TextBox>(d).First(t => t.Text == "1").Text = "2";
            boxes[1].SelectedItem = "A3";
            Ui.Click(Ui.Button(d, "Print"));
        });
        Ui.Key(w, Key.P, RawInputModifiers.Control);
        await Ui.Until(() => File.Exists(In("printed/job-1.txt")));
        Assert.Equal("Stub_Printer", printers);
        // The job record gives the printer, 2 copies, a title from the file name without
        // extension, and the A3 media option with fit-to-page.
        Assert.Equal("printer Stub_Printer\ncopies 2\ntitle a\noptions media=A3 fit-to-page\n", File.ReadAllText(In("printed/job-1.txt")));
        Assert.StartsWith("%PDF", File.ReadAllText(In("printed/job-1.pdf")));
        await Ui.Until(() => w.HintText == "Sent to Stub_Printer");
        // The other tests have no printer.
        Environment.SetEnvironmentVariable("PATH", path);
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task KeepsTheThemeAuthorQuickAccessAndPanelWidths() => Headless.Run(async () =>
    {
        var w = await Showing(Pdf("a.pdf"));
        Ui.Click(Ui.All<ToggleButton>(w).First(b => b.Content as string == "View"));
        // The theme box is found as the first combo box with three items; index 2 stores dark
        // under the theme key.
        await Ui.Until(() => Ui.All<ComboBox>(w).Any(b => b.ItemCount == 3));
        Ui.All<ComboBox>(w).First(b => b.ItemCount == 3).SelectedIndex = 2;
        Assert.Equal("dark", AppSettings.Get("jaltelix.theme"));
        // Setting it back to index 0 keeps the theme out of the other tests, which share one
        // settings folder for the whole session.
        Ui.All<ComboBox>(w).First(b => b.ItemCount == 3).SelectedIndex = 0;
        Ui.Click(Ui.All<ToggleButton>(w).First(b => b.Content as string == "Home"));
        // The author, typed in the ⋯ menu.
        Ui.OnMenu(m =>
        {
            // The menu's only text box holds the author. Enter on its top level commits the value
            // to settings.
            var box = Ui.All<TextBox>(m).Single();
            box.Text = "Ada Lovelace";
            box.Focus();
            Ui.Key(TopLevel.GetTopLevel(box)!, Key.Enter);
        });
        Ui.Click(Ui.Button(w, "⋯"));
        await Ui.Until(() => AppSettings.Get("pmk.author") == "Ada Lovelace");
        // Quick Access: a ribbon tool added, one moved and one removed, then all reset.
        var quick = w.QuickBar!;
        // The bar's starting description, used to check each change and the final reset.
        var start = quick.Describe();
        Ui.OnMenu(m => Ui.Choose(m, "Add to Quick Access"));
        // The ribbon's ellipse button is the one inside a ContentControl; its context menu offers
        // Add to Quick Access.
        Ui.Click(Ui.All<ToggleButton>(w).First(b => b.Tag as string == "ellipse" && b.FindAncestorOfType<ContentControl>() is not null), MouseButton.Right);
        await Ui.Until(() => quick.Describe() == start + ", ellipse");
        Ui.OnMenu(m => Ui.Choose(m, "Move up"));
        // The last ellipse button is now the Quick Access copy. Moving it up puts it before count,
        // so the bar ends in ellipse, count.
        Ui.Click(Ui.All<ToggleButton>(w).Last(b => b.Tag as string == "ellipse"), MouseButton.Right);
        await Ui.Until(() => quick.Describe().EndsWith("ellipse, count"));
        Ui.OnMenu(m => Ui.Choose(m, "Remove from Quick Access"));
        Ui.Click(Ui.All<ToggleButton>(w).Last(b => b.Tag as string == "select"), MouseButton.Right);
        await Ui.Until(() => !quick.Describe().StartsWith("select"));
        // A new window reads the author and the bar as they were left.
        var again = Headless.Window();
        Assert.Equal(("Ada Lovelace", quick.Describe()), (again.Author, again.QuickBar!.Describe()));
        again.Close();
        Ui.OnMenu(m => Ui.Choose(m, "Reset Quick Access"));
        Ui.Click(Ui.All<ToggleButton>(w).Last(b => b.Tag as string == "pan"), MouseButton.Right);
        await Ui.Until(() => quick.Describe() == start);
        // The side panel's width, dragged on its splitter, is the width a new window opens it at.
        static GridSplitter SideSplit(Window w) => Ui.All<GridSplitter>(w).Where(s => s.IsVisible).MaxBy(s => s.TranslatePoint(default, w)!.Value.X)!;
        // 300 is used when the width setting has never been written.
        var was = double.Parse(AppSettings.Get("pmk.sideWidth") ?? "300");
        // The side splitter is the visible one furthest right. Dragging it 60 pixels left widens
        // the side panel by 60, so 300 becomes 360.
        var at = SideSplit(w).TranslatePoint(new Point(2, 200), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseMove(at + new Point(-60, 0));
        w.MouseUp(at + new Point(-60, 0), MouseButton.Left);
        await Ui.Until(() => AppSettings.Get("pmk.sideWidth") == $"{was + 60}");
        var next = await Showing(Pdf("b.pdf"));
        // Both splitters sitting at the same x shows that the new window opened its panel at the
        // stored width.
        Assert.Equal(SideSplit(w).TranslatePoint(default, w), SideSplit(next).TranslatePoint(default, next));
        next.Close();
        w.CloseWithoutAsking();
    });

    [Fact]
    public Task AboutShowsTheVersionAndTheLicences() => Headless.Run(async () =>
    {
        var w = Headless.Window();
        Ui.Click(Ui.All<ToggleButton>(w).First(b => b.Content as string == "View"));
        await Ui.Until(() => Ui.All<Button>(w).Any(b => b.Content as string == "About"));
        string? said = null;
        Ui.OnDialog(d => { said = Ui.Text(d); d.Close(); });
        // The dialog handler is queued first; it keeps the About text and closes the dialog.
        Ui.Click(Ui.Button(w, "About"));
        await Ui.Until(() => said != null);
        Assert.Matches(@"Version \d+\.\d+\.\d+", said);
        // The licence list pads its columns with spaces, so the expected text includes that
        // padding.
        Assert.Contains("Avalonia                                  12.1.6                   MIT", said);
        Assert.Contains("bblanchon.PDFium.Linux                    158.0.8111", said);
        w.Close();
    });

    [Fact]
    public Task AssistantsAreWindowsOnlyAndTheirSettingsKeepOtherEntries() => Headless.Run(async () =>
    {
        var w = Headless.Window();
        // No control's tip offers an assistant connection, and asking anyway only sets a hint that
        // the tools are missing.
        Assert.DoesNotContain(Ui.All<Control>(w), c => ToolTip.GetTip(c) is string t && t.StartsWith("Connect to Claude"));
        w.ConnectToClaude();
        Assert.Equal("The tools for AI assistants did not come with this copy of ZALVIDOR", w.HintText);
        // Merging into an existing JSON config keeps unrelated keys and other servers, and the
        // args written can be read back.
        var claude = MainWindow.ClaudeConfigWith("""{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""", "/opt/zalvidor-mcp", ["--root", "/d"]);
        Assert.Equal(["--root", "/d"], MainWindow.ClaudeArgs(claude));
        Assert.Contains("\"theme\": \"dark\"", claude);
        Assert.Contains("\"other\": {", claude);
        // With no program path given, this program's server entry is removed again.
        Assert.DoesNotContain("zalvidor", MainWindow.ClaudeConfigWith(claude, null, []));
        // In the TOML config this program's old section is dropped and a new one is appended after
        // the others, holding the command path and the args.
        var codex = MainWindow.CodexConfigWith("model = \"o3\"\n\n[mcp_servers.zalvidor]\ncommand = 'old'\n\n[mcp_servers.other]\ncommand = 'x'\n", "/opt/zalvidor-mcp", ["--root", "/d"]);
        Assert.Equal("model = \"o3\"\n\n[mcp_servers.other]\ncommand = 'x'\n\n[mcp_servers.zalvidor]\ncommand = '/opt/zalvidor-mcp'\nargs = [\"--root\", '/d']\n", codex);
        Assert.Equal(["--root", "/d"], MainWindow.CodexArgs(codex));
        w.Close();
        // Awaits a completed task, so the lambda is async as Headless.Run requires.
        await Task.CompletedTask;
    });
}

/// The built program as the shell starts it, in a folder of its own with its own settings folder.
public sealed class DocumentRunTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("zalvidor-run-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    string In(string name) => Path.Combine(dir, name);

    /// Under Xvfb, or bare for a launch that only hands its files on.
    Process Start(bool display, params string[] args)
    {
        // The built executable in the test output folder.
        var program = Path.Combine(AppContext.BaseDirectory, "ZALVIDOR");
        // With a display, xvfb-run -a picks a free display number and gives the program a 1280x800
        // screen at 24 bits.
        var psi = display ? new ProcessStartInfo("xvfb-run", ["-a", "-s", "-screen 0 1280x800x24", program, .. args]) : new ProcessStartInfo(program, args);
        psi.WorkingDirectory = dir;
        // Relative arguments resolve inside the temp folder, and XDG_CONFIG_HOME puts the
        // program's settings folder there as well.
        psi.Environment["XDG_CONFIG_HOME"] = In("cfg");
        return Process.Start(psi)!;
    }

    [Fact]
    public void TheFirstRunTakesTheOlderAppsSettingsAndItsDarkTheme()
    {
        // The older program's settings folder, under the same config home the run will look in.
        var old = Path.Combine(dir, "cfg", "Yet Another PDF");
        Directory.CreateDirectory(Path.Combine(old, "Local Storage", "leveldb"));
        // One LevelDB log record (checksum, length, full) of one write batch (sequence, count,
        // then each value: key and value, each after its length), as Chromium's Local Storage keeps them.
        var batch = new List<byte>(new byte[8]) { 2, 0, 0, 0 };
        // Two puts follow the batch header (8 sequence bytes, then a count of 2). Each put is tag
        // 1, then the key and the value, each after a one-byte length.
        foreach (var (k, v) in new[] { ("pmk.theme", "dark"), ("pmk.author", "Old Name") })
        {
            batch.Add(1);
            // Latin-1 makes each char one byte, so the length byte equals the byte count. Keys
            // carry the origin prefix and the bytes 0 and 1 before the setting name, and values
            // start with 1.
            foreach (var s in new[] { "_app://pdf-markups\0\x01" + k, "\x01" + v }) batch.AddRange([(byte)s.Length, .. Encoding.Latin1.GetBytes(s)]);
        }
        // The record header: four zero checksum bytes, a two-byte little-endian length whose high
        // byte is 0 (so the batch must stay under 256 bytes), and type 1 for a full record.
        File.WriteAllBytes(Path.Combine(old, "Local Storage", "leveldb", "000003.log"), [0, 0, 0, 0, (byte)batch.Count, 0, 1, .. batch]);
        File.WriteAllText(Path.Combine(old, "recent.json"), """["/elsewhere/old.pdf"]""");
        File.WriteAllBytes(In("a.pdf"), TestPdf.Plan());
        // The run opens a.pdf, writes out.png and exits; the test allows it 60 seconds.
        using (var p = Start(true, "a.pdf", "--viewport", "1280x800", "--shot", "out.png", "--exit"))
            Assert.True(p.WaitForExit(60_000));
        var kept = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(In("cfg/ZALVIDOR Desktop/settings.json")))!;
        Assert.Equal(("dark", "Old Name"), (kept["pmk.theme"], kept["pmk.author"]));
        Assert.Contains("/elsewhere/old.pdf", kept["pmk.recent"]);
        // The ribbon's right end is the dark theme's panel colour.
        var (w, _, px) = ScriptTests.Png(In("out.png"));
        // Pixels are read as RGBA rows, so x 1270, y 100 starts at 4 × (100 × width + 1270), with
        // green and blue in the next two bytes.
        Assert.Equal((0x1F, 0x24, 0x2C), (px[4 * (100 * w + 1270)], px[4 * (100 * w + 1270) + 1], px[4 * (100 * w + 1270) + 2]));
    }

    [Fact]
    public async Task ASecondLaunchHandsItsFilesToTheRunningWindowAndBatchesToTheirJobs()
    {
        foreach (var f in new[] { "a.pdf", "b.pdf" }) File.WriteAllBytes(In(f), TestPdf.Plan());
        // The PNG from inline bytes and the TIFF below are the inputs for the combine and convert
        // launches.
        File.WriteAllBytes(In("b.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        using (var t = Tiff.Open(In("pic.tif"), "w"))
        {
            // A single strip holding all four rows, 8 bits, one sample, with zero meaning black;
            // each row is written as four zero bytes.
            foreach (var (tag, v) in new[] { (TiffTag.IMAGEWIDTH, 4), (TiffTag.IMAGELENGTH, 4), (TiffTag.BITSPERSAMPLE, 8), (TiffTag.SAMPLESPERPIXEL, 1), (TiffTag.ROWSPERSTRIP, 4), (TiffTag.PHOTOMETRIC, (int)Photometric.MINISBLACK) })
                t.SetField(tag, v);
            for (var r = 0; r < 4; r++) t.WriteScanline(new byte[4], r);
        }
        // The running window describes its windows again and again; the combine dialog's
        // answer waits for it in the queue.
        var key = Guid.NewGuid().ToString("N");
        // The first step answers the combine dialog. The thousand describe steps keep writing the
        // window list into the log, whose last line Now reads.
        File.WriteAllLines(In("steps.txt"), ["answer bm=1", .. Enumerable.Repeat("describe windows", 1000)]);
        // A fresh key per run names the instance, so later launches with the same key reach this
        // window and no other.
        using var x = Start(true, "a.pdf", "--instance", key, "--viewport", "1280x800", "--settings", "s.json", "--steps", "steps.txt", "--log", "log.txt");
        try
        {
            string Now() => File.Exists(In("log.txt")) ? File.ReadAllLines(In("log.txt")).LastOrDefault() ?? "" : "";
            // Startup under the virtual display is allowed 90 seconds.
            await Ui.Until(() => Now().Contains(": window 1: a.pdf (shown"), 90);
            foreach (var (args, shown) in new (string[], string)[] { (["b.pdf"], "b.pdf (shown"),
                (["--combine", "a.pdf", "b.png"], "Combined.pdf (shown, "), (["--convert", "pic.tif"], "pic.pdf (shown") })
            {
                // Each follow-up launch runs without a display, must exit with 0 after handing on
                // its arguments, and the new tab must then show in the running window's log.
                using var next = Start(false, [.. args, "--instance", key]);
                Assert.True(next.WaitForExit(60_000));
                Assert.Equal(0, next.ExitCode);
                await Ui.Until(() => Now().Contains(shown), 60);
            }
            // Combined.pdf carries the unsaved mark, while the conversion wrote pic.pdf next to
            // the TIFF.
            Assert.Contains("window 1: a.pdf, b.pdf, •Combined.pdf, pic.pdf (shown", Now());
            Assert.True(File.Exists(In("pic.pdf")));
        }
        finally
        {
            // The program, so that xvfb-run ends its X server.
            foreach (var c in File.ReadAllText($"/proc/{x.Id}/task/{x.Id}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (Process.GetProcessById(int.Parse(c)) is { ProcessName: "ZALVIDOR" } z) z.Kill();
            // The xvfb-run process is waited on for up to 10 seconds once the program has been
            // killed.
            x.WaitForExit(10_000);
        }
    }
}

/// The window's parts as a user reaches them: found by what they show, clicked where they are
/// drawn; dialogs and menus handled as they open; files picked as queued.
static class Ui
{
    /// <summary>
    /// Every lookup goes through this, so a control is found only once it is in root's visual tree.
    /// </summary>
    public static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();

    /// <summary>
    /// First throws when nothing matches, which fails the test at once.
    /// </summary>
    public static Button Button(Visual root, string text) => All<Button>(root).First(b => b.Content as string == text);

    public static Control Tip(Visual root, string tip) => All<Control>(root).First(c => ToolTip.GetTip(c) as string == tip);

    /// <summary>
    /// Text of TextBlocks and TextBoxes in tree order, one per line; nulls and other controls are
    /// skipped.
    /// </summary>
    public static string Text(Visual root) => string.Join("\n", All<Control>(root)
        .Select(c => c switch { TextBlock t => t.Text, TextBox b => b.Text, _ => null }).OfType<string>());

    public static void Click(Control c, MouseButton button = MouseButton.Left)
    {
        // Runs pending UI jobs first, so layout is current before the click point is taken from
        // the bounds.
        Dispatcher.UIThread.RunJobs();
        var top = TopLevel.GetTopLevel(c)!;
        // The control's centre in top-level coordinates; press and release both land on it, making
        // one click.
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        top.MouseDown(at, button);
        top.MouseUp(at, button);
    }

    public static void Key(TopLevel top, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        // No physical key or text is sent, so only key handlers see the press, not text input.
        top.KeyPress(key, mods, PhysicalKey.None, null);
        top.KeyRelease(key, mods, PhysicalKey.None, null);
    }

    /// Clicks the menu's item of that name or tip.
    public static void Choose(ContextMenu m, string item) => m.Items.OfType<MenuItem>()
        .First(i => i.Header as string == item || ToolTip.GetTip(i) as string == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// The next dialog to open is handed to f once it is shown.
    public static void OnDialog(Action<DialogWindow> f) => Next(Window.WindowOpenedEvent, f);

    /// The next menu to open is handed to f once it is shown.
    public static void OnMenu(Action<ContextMenu> f) => Next(MenuBase.OpenedEvent, f);

    /// <summary>
    /// One queue per routed event, shared by every test. A class handler added once dequeues a
    /// waiting action each time the event fires.
    /// </summary>
    static readonly Dictionary<RoutedEvent, Queue<Action<Control>>> waiting = [];

    /// The ones that open next, in turn, are handed each to the next f queued.
    static void Next<T>(RoutedEvent e, Action<T> f) where T : Control
    {
        if (!waiting.TryGetValue(e, out var q))
        {
            waiting[e] = q = new();
            e.AddClassHandler(typeof(T), (c, _) =>
            {
                // Posted at background priority, so the dialog or menu has finished opening before
                // the action looks inside it. When nothing is queued, the opened control is left
                // alone.
                if (q.TryDequeue(out var g)) Dispatcher.UIThread.Post(() => g((Control)c!), DispatcherPriority.Background);
            });
        }
        // The cast to T holds because the class handler was added for T.
        q.Enqueue(c => f((T)c));
    }

    public static async Task Until(Func<bool> ok, int seconds = 30, [CallerArgumentExpression(nameof(ok))] string what = "")
    {
        // Polls every 50 ms. Past the deadline (30 s by default) it fails with the condition's
        // source text, taken from CallerArgumentExpression.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !ok(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "never came: " + what);
    }

    /// The file the next file dialog picks.
    public static void Pick(string path) => Headless.Picker.Next.Enqueue(path);
}

/// The system's file dialogs, as Avalonia's storage provider: they pick the files the test
/// queued, one a dialog; a picked file is a storage item of that path.
public class Picker : DispatchProxy
{
    /// <summary>
    /// Paths for this proxy's open and save calls, one dequeued per dialog.
    /// </summary>
    public static readonly Queue<string> Next = new();
    string? path;

    public static IStorageFile File(string path)
    {
        // DispatchProxy creates an IStorageFile whose every call reaches Invoke; the path is set
        // on the proxy afterwards.
        var f = Create<IStorageFile, Picker>();
        ((Picker)(object)f).path = path;
        return f;
    }

    /// <summary>
    /// Answers by member name: the path as a Uri, the file name, true for the capability flags, one
    /// queued path per picker call or an empty result. Any other Task call completes at once, and
    /// other generic results resolve to null.
    /// </summary>
    protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name switch
    {
        "get_Path" => new Uri(path!),
        "get_Name" => Path.GetFileName(path),
        "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" or "get_CanBookmark" => true,
        "OpenFilePickerAsync" => Done(m, Next.TryDequeue(out var p) ? new[] { File(p) } : Array.Empty<IStorageFile>()),
        "SaveFilePickerAsync" => Done(m, Next.TryDequeue(out var s) ? File(s) : null),
        _ => m.ReturnType == typeof(Task) ? Task.CompletedTask : m.ReturnType.IsGenericType ? Done(m, null) : null,
    };

    /// <summary>
    /// Makes Task.FromResult for the method's own result type by reflection, since that type
    /// differs per member: IReadOnlyList&lt;IStorageFile&gt; for open, IStorageFile? for save.
    /// </summary>
    static object Done(MethodInfo m, object? value) => typeof(Task).GetMethod(nameof(Task.FromResult))!
        .MakeGenericMethod(m.ReturnType.GetGenericArguments()[0]).Invoke(null, [value])!;
}
