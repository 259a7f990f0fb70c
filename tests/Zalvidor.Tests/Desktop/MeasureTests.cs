using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// Measuring as a user does it: tools from the ribbon and the keys, points from the mouse, the
// scale selector, and dialog answers queued as scripted runs queue them. The first page of the
// test plan is 300 x 200 pt; the default scale is 1:100 in metres (100 pt = 3.53 m).
public class MeasureTests
{
    static async Task<MainWindow> Open(string? path = null)
    {
        if (path == null)
        {
            path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.pdf");
            await File.WriteAllBytesAsync(path, TestPdf.Plan());
        }
        var w = Headless.Window();
        await w.OpenFromShell(path);
        w.View.SetZoom(2);                               // the first page fills the middle: the current page
        w.View.GoToPage(0);
        await w.View.UntilDrawn();
        return w;
    }

    // Where the window shows a point of the first page (y up).
    static Point At(MainWindow w, double x, double y) =>
        w.View.Viewport.TranslatePoint(w.View.ToViewport(w.View.Pages[0], new Pt(x, y)), w)!.Value;

    static void Click(MainWindow w, double x, double y)
    {
        var p = At(w, x, y);
        w.MouseMove(p); w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left);
    }

    static void Drag(MainWindow w, double x0, double y0, double x1, double y1)
    {
        Point a = At(w, x0, y0), b = At(w, x1, y1);
        w.MouseMove(a); w.MouseDown(a, MouseButton.Left); w.MouseMove(b); w.MouseUp(b, MouseButton.Left);
    }

    static void Press(MainWindow w, Key k, RawInputModifiers mods = RawInputModifiers.None) =>
        w.KeyPress(k, mods, PhysicalKey.None, null);

    // A click on a control of the window, at its middle.
    static void ClickOn(MainWindow w, Control c)
    {
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left);
    }

    // A ribbon tool button, scrolled into view and clicked.
    static void Tool(MainWindow w, string id)
    {
        var b = w.GetVisualDescendants().OfType<ToggleButton>().First(b => b.Tag as string == id && b.IsEffectivelyVisible);
        b.BringIntoView();
        w.UpdateLayout();
        ClickOn(w, b);
    }

    static ComboBox ScaleSelect(MainWindow w) =>
        w.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Items.OfType<ComboBoxItem>().Any(i => i.Tag as string == "units"));

    static string Shown(MainWindow w) => (string)((ComboBoxItem)ScaleSelect(w).SelectedItem!).Content!;

    // Chooses an entry of the scale selector, with the dialog answer it opens, if any.
    static void Choose(MainWindow w, string tag, string? answer = null)
    {
        if (answer != null) PageDialogs.Scripted.Enqueue(answer);
        var sel = ScaleSelect(w);
        sel.SelectedItem = sel.Items.OfType<ComboBoxItem>().First(i => i.Tag as string == tag);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    // The bold measurement line of the properties panel.
    static string Readout(MainWindow w) =>
        w.GetVisualDescendants().OfType<PropertiesPanel>().Single().GetVisualDescendants().OfType<TextBlock>()
            .SelectMany(t => t.Inlines?.OfType<Run>() ?? []).First(r => r.FontWeight == Avalonia.Media.FontWeight.Bold).Text!;

    // Closes a window, answering No to saving the test's changes.
    static Task Close(MainWindow w, bool dirty = true)
    {
        var closed = new TaskCompletionSource();
        w.Closed += (_, _) => closed.TrySetResult();
        if (dirty) PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
        return closed.Task;
    }

    static Markup Last(MainWindow w) => w.Store.Markups[^1];

    // What the markup shows: its measurement in the scale that applies to it.
    static string Value(MainWindow w, Markup m) => Measure.MeasurementOf(m, w.Store.ScaleOf(m));

    [Fact]
    public Task CalibrateSetsTheScaleTheSelectorShowsAndTheDialogsChange() => Headless.Run(async () =>
    {
        var w = await Open();
        Assert.Equal("1:100", Shown(w));
        Press(w, Key.K);
        Assert.Equal("calibrate", w.Tools.Tool);
        PageDialogs.Scripted.Enqueue("len=10&unit=m&which=all");
        Drag(w, 50, 100, 150, 100);                     // 100 pt drawn is 10 m
        Assert.Equal("select", w.Tools.Tool);
        Assert.All(new[] { 0, 1 }, p => Assert.Equal(0.1, w.Store.ScaleFor(p).UnitsPerPoint, 12));
        Assert.Equal("Calibrated (m)", Shown(w));

        Choose(w, "units", "unit=mm");                   // the same scale in millimetres
        Assert.Equal(LengthUnit.Mm, w.Store.ScaleFor(0).Unit);
        Assert.Equal(100, w.Store.ScaleFor(0).UnitsPerPoint, 9);
        Assert.Equal("Calibrated (mm)", Shown(w));

        Choose(w, "set", "ratio=50&which=page");          // 1:50 on this page: 1 pt = 17.64 mm
        Assert.Equal("1:50", Shown(w));
        Assert.Equal(25.4 / 72 * 50, w.Store.ScaleFor(0).UnitsPerPoint, 9);
        Assert.Equal("Calibrated", w.Store.ScaleFor(1).Label);

        Choose(w, "200");                                // a ratio from the list
        Assert.Equal("1:200", Shown(w));
        Assert.Equal(25.4 / 72 * 200, w.Store.ScaleFor(0).UnitsPerPoint, 9);

        Choose(w, "units", "unit=ftin");                 // feet and inches: areas in ft², the library's rule
        Assert.Equal(AreaUnit.Ft, Measure.AreaUnitOf(w.Store.ScaleFor(0)));
        await Close(w);
    });

    [Fact]
    public Task MeasuringToolsGiveTheValuesOfTheScale() => Headless.Run(async () =>
    {
        var w = await Open();
        Choose(w, "units", "unit=mm&area=m");            // 1:100, lengths in mm, areas in m²

        Press(w, Key.M);
        Drag(w, 50, 100, 150, 100);
        Assert.Equal("3528 mm", Value(w, Last(w)));
        Assert.Equal("3528 mm", Readout(w));

        Press(w, Key.P, RawInputModifiers.Shift);
        Click(w, 20, 20); Click(w, 120, 20); Click(w, 120, 70);
        Press(w, Key.Enter);
        Assert.Equal(MarkupType.Perimeter, Last(w).Type);
        Assert.Equal("5292 mm", Value(w, Last(w)));     // 150 pt

        Press(w, Key.M, RawInputModifiers.Shift);
        Click(w, 50, 20); Click(w, 250, 20); Click(w, 250, 180); Click(w, 50, 180);
        Click(w, 50, 20);                                // back on the first point closes it
        var area = Last(w);
        Assert.Equal("39.82 m²", Value(w, area));        // 200 x 160 pt
        w.Tools.DrawCutout(area.Id);                     // the panel's "Add cut-out"
        Click(w, 100, 60); Click(w, 150, 60); Click(w, 150, 110); Click(w, 100, 110);
        Press(w, Key.Enter);
        Assert.Equal("36.71 m²", Value(w, w.Store.Get(area.Id)!));   // less 50 x 50 pt
        Assert.Equal("36.71 m²", Readout(w));

        Press(w, Key.A, RawInputModifiers.Shift);
        Click(w, 150, 100); Click(w, 50, 100); Click(w, 50, 160);    // arm, vertex, arm
        Assert.Equal("90.0°", Value(w, Last(w)));

        Press(w, Key.R, RawInputModifiers.Shift);
        Drag(w, 200, 100, 250, 100);
        Assert.Equal("R 1764 mm", Value(w, Last(w)));

        Press(w, Key.N);
        Click(w, 30, 150); Click(w, 80, 150); Click(w, 130, 150);
        Assert.Equal("3", Value(w, Last(w)));
        Assert.Equal("3", Readout(w));
        await Close(w);
    });

    [Fact]
    public Task AViewportKeepsItsOwnScale() => Headless.Run(async () =>
    {
        var w = await Open();
        Tool(w, "viewport");
        PageDialogs.Scripted.Enqueue("name=Detail A&ratio=20");
        Drag(w, 150, 20, 290, 180);
        var vp = Last(w);
        Assert.Equal(("Detail A", "1:20"), (vp.Text, vp.Scale!.Label));

        Press(w, Key.M);
        Drag(w, 160, 100, 260, 100);                     // inside: 1:20
        Assert.Equal("0.71 m", Value(w, Last(w)));
        Drag(w, 20, 100, 120, 100);                      // outside: the page's 1:100
        Assert.Equal("3.53 m", Value(w, Last(w)));

        PageDialogs.Scripted.Enqueue("len=5&unit=m");    // calibrating inside edits the viewport only
        Press(w, Key.K);
        Drag(w, 160, 60, 260, 60);
        Assert.Equal(0.05, w.Store.Get(vp.Id)!.Scale!.UnitsPerPoint, 12);
        Assert.Equal("1:100", w.Store.ScaleFor(0).Label);
        Assert.Equal("5.00 m", Value(w, w.Store.Markups.First(m => m.Type == MarkupType.Length)));
        await Close(w);
    });

    [Fact]
    public Task TypedLengthAndAngleEndTheLine() => Headless.Run(async () =>
    {
        var w = await Open();
        Press(w, Key.M);
        Click(w, 50, 100);                               // the first point; the box takes the keys
        w.KeyTextInput("5");
        Press(w, Key.Enter);
        var a = Last(w);
        Assert.Equal("5.00 m", Value(w, a));
        Assert.Equal(a.Points[0].Y, a.Points[1].Y, 9);   // along the pointer's way: to the right

        Click(w, 50, 130);
        w.KeyTextInput("2");
        Press(w, Key.Tab);
        w.KeyTextInput("90");
        Press(w, Key.Enter);
        var b = Last(w);
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal("2.00 m", Value(w, b));
        Assert.Equal(50, b.Points[1].X, 9);              // straight up the page
        Assert.Equal(130 + 2 / w.Store.ScaleFor(0).UnitsPerPoint, b.Points[1].Y, 9);
        await Close(w);
    });

    [Fact]
    public Task SnappingFollowsTheStatusBarPills() => Headless.Run(async () =>
    {
        var w = await Open();
        Border Pill(string text) => w.GetVisualDescendants().OfType<Border>().Single(b => b.Child is TextBlock { Text: var t } && t == text);
        Press(w, Key.M);
        // The page's own line runs at y 40 from x 30 to 270; it is read once, in the background.
        for (var i = 0; i < 200 && w.Snap(0, new Pt(100, 42), 5, null, null) == null; i++) await Task.Delay(10);
        Drag(w, 100, 43, 200, 43);
        Assert.Equal(new Pt(100, 40), Last(w).Points[0]);
        Assert.Equal(new Pt(200, 40), Last(w).Points[1]);

        Drag(w, 50, 120, 150, 120);
        Drag(w, 152, 122, 152, 180);                     // starts on the end of the last line
        Assert.Equal(new Pt(150, 120), Last(w).Points[0]);

        ClickOn(w, Pill("Snap to markups"));
        ClickOn(w, Pill("Snap to drawing"));
        Drag(w, 152, 122, 120, 43);                      // nothing snaps now
        Assert.Equal([new Pt(152, 122), new Pt(120, 43)], Last(w).Points.Select(p => new Pt(Math.Round(p.X, 6), Math.Round(p.Y, 6))));
        // The choice is kept for the next start.
        string Settings() => File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALVIDOR Desktop", "settings.json"));
        Assert.Contains("\"pmk.snap.markups\": \"0\"", Settings());
        Assert.Contains("\"pmk.snap.content\": \"0\"", Settings());
        var next = await Open();
        Press(next, Key.M);
        Drag(next, 50, 120, 150, 120);
        Assert.Null(next.Snap(0, new Pt(151, 121), 5, null, null));
        ClickOn(w, Pill("Snap to markups"));
        ClickOn(w, Pill("Snap to drawing"));
        Assert.Contains("\"pmk.snap.markups\": \"1\"", Settings());
        Assert.NotNull(next.Snap(0, new Pt(151, 121), 5, null, null));
        await Close(next);
        await Close(w);
    });

    [Fact]
    public Task QuantitiesAndVolumeAreInTheSummary() => Headless.Run(async () =>
    {
        var w = await Open();
        Press(w, Key.M);
        Drag(w, 50, 100, 150, 100);                      // 3.53 m
        Drag(w, 50, 120, 250, 120);                      // 7.06 m
        Press(w, Key.M, RawInputModifiers.Shift);
        Click(w, 50, 20); Click(w, 150, 20); Click(w, 150, 120); Click(w, 50, 120);
        Press(w, Key.Enter);                             // 100 x 100 pt = 12.45 m²
        w.Store.Update(Last(w).Id, m => m.Depth = 2, true);   // the panel's depth: 2 m
        Press(w, Key.N);
        Click(w, 200, 150); Click(w, 250, 150);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "summary.xlsx");
        await w.SummaryWorkbook("type", false, false, path);

        using var doc = SpreadsheetDocument.Open(path, false);
        var part = (WorksheetPart)doc.WorkbookPart!.GetPartById(doc.WorkbookPart.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().First().Id!);
        var rows = part.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>()
            .Select(r => string.Join("|", r.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>().Select(c => c.CellValue?.Text ?? c.InlineString?.InnerText))).ToList();
        Assert.Contains("Length|Length|2|10.5833|m", rows);
        Assert.Contains("Area|Area|1|12.4452|m²", rows);
        Assert.Contains("Area|Area|1|24.8904|m³", rows);
        Assert.Contains("Count|Count|1|2|items", rows);
        await Close(w);
    });

    [Fact]
    public Task ScalesComeBackWithTheDocument() => Headless.Run(async () =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.pdf");
        await File.WriteAllBytesAsync(path, TestPdf.Plan());
        var w = await Open(path);
        Choose(w, "50");
        // The dialog's example is 12.5 in the unit chosen there (centimetres), at its precision.
        string? example = null;
        Ui.OnDialog(d => { Ui.All<ComboBox>(d).First().SelectedIndex = 1; example = Ui.Text(d); d.Close(); });
        Choose(w, "units");
        await Ui.Until(() => example != null);
        Assert.Contains("12.5 = 12.5 cm", example);
        Choose(w, "units", "unit=ft&prec=0.001&all=0");
        var want = w.Store.ScaleFor(0);
        Assert.True(await w.SavePdf());
        await Close(w, false);

        var again = await Open(path);
        var got = again.Store.ScaleFor(0);
        Assert.Equal((want.Label, want.Unit, want.Precision), (got.Label, got.Unit, got.Precision));
        Assert.Equal(want.UnitsPerPoint, got.UnitsPerPoint, 12);
        Assert.Equal("1:50", Shown(again));
        Assert.Equal(("1:100", LengthUnit.M), (again.Store.ScaleFor(1).Label, again.Store.ScaleFor(1).Unit));
        await Close(again, false);
    });
}
