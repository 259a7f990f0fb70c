using System.IO.Compression;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// Two revisions of a two-sheet drawing, compared from the window: the earlier one has its sheets the
// other way round; since then sheet A-101 has gained a line and A-102 has one moved by 1.5 pt.
public class CompareTests
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    string Pdf(string name, params string[] pages)
    {
        // Objects are numbered by their place in this list, starting at 1: the catalog is 1, the
        // page tree 2 and the font 3. Each page then adds two objects, so page i is object 5 + 2i,
        // which is the number the Kids list names.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        // The collection is built before AddRange runs, so objs.Count + 1 is the number the page's
        // content stream gets, just ahead of the page itself. For the first page that is 4.
        foreach (var c in pages)
            objs.AddRange([TestPdf.Stream(c), $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count + 1} 0 R >>"]);
        File.WriteAllBytes(Path.Combine(dir, name), TestPdf.Write([.. objs]));
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// The frame's middle line at y 400 is where the colour checks sample. The sheet number drawn
    /// at (450, 90) is what the two revisions' pages are paired by.
    /// </summary>
    static string Sheet(string no, string more) => $"2 w 72 72 468 648 re S 72 400 m 540 400 l S BT /F1 14 Tf 450 90 Td ({no}) Tj ET {more}";

    static T Find<T>(Control root, Func<T, bool> which) where T : Control => root.GetLogicalDescendants().OfType<T>().First(which);

    static Button Named(Control root, string caption) => Find<Button>(root, b => b.Content is string s && s.StartsWith(caption));

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Rev 2 open and compared with rev 1 through the ribbon's Compare button: a PDF on this
    /// computer, all pages, the sheets matched as offered.</summary>
    async Task<MainWindow> Compared()
    {
        // Rev 1 lists A-102 first. Its line at y 601.5, against rev 2's at 600, is the 1.5 pt
        // move. Rev 2's A-101 adds the diagonal from (300, 200) to (400, 300).
        var earlier = Pdf("rev1.pdf", Sheet("A-102", "72 601.5 m 540 601.5 l S"), Sheet("A-101", ""));
        var w = Headless.Window();
        await w.OpenFromShell(Pdf("rev2.pdf", Sheet("A-101", "300 200 m 400 300 l S"), Sheet("A-102", "72 600 m 540 600 l S")));
        PageDialogs.Scripted.Enqueue($"src=file&file={earlier}&scope=all");
        // The second scripted answer is empty, so the sheet pairing is taken as the dialog offers
        // it.
        PageDialogs.Scripted.Enqueue("");
        Click(Find<Button>(w, b => ToolTip.GetTip(b) as string == "Compare with an earlier revision"));
        Assert.True(await Until(() => w.ReviewPanel.Active));
        await w.ReviewPanel.Settled();
        return w;
    }

    static async Task<bool> Until(Func<bool> ok)
    {
        // This makes up to 100 tries 50 ms apart, about 5 s in all. The final call reports the
        // state at the end, whether or not the loop ran out.
        for (var i = 0; i < 100 && !ok(); i++) await Task.Delay(50);
        return ok();
    }

    /// <summary>The colour shown at a point of the first page (PDF points) passes the test, in time.</summary>
    static Task<bool> Shows(MainWindow w, double x, double y, Func<byte, byte, byte, bool> colour) => Until(() =>
    {
        var at = w.View.Viewport.TranslatePoint(w.View.ToViewport(w.View.Pages[0], new Pt(x, y)), w)!.Value;
        using var frame = w.CaptureRenderedFrame()!;
        using var fb = frame.Lock();
        // Four bytes a pixel: the row offset plus x times 4. The window point is truncated to
        // whole pixels.
        var px = Marshal.ReadInt32(fb.Address + (int)at.Y * fb.RowBytes + (int)at.X * 4);
        return colour((byte)px, (byte)(px >> 8), (byte)(px >> 16));   // RGBA
    });

    [Fact]
    public Task Compare_pairs_the_sheets_by_number_and_lists_the_changes() => Headless.Run(async () =>
    {
        var w = await Compared();
        Assert.Empty(PageDialogs.Scripted);
        Assert.Same(w, TopLevel.GetTopLevel(w.ReviewPanel.Panel));
        Assert.Equal("A-101←A-101: Done 1 [Added Line work added Open] · lines up as placed | "
            + "A-102←A-102: Done 1 [Changed Line work changed Open] · lines up as placed", w.ReviewPanel.Describe());
        w.Close();
    });

    [Fact]
    public Task Review_keeps_and_dismisses_shows_four_views_and_takes_a_tolerance() => Headless.Run(async () =>
    {
        var w = await Compared();
        var r = w.ReviewPanel;
        // The first ✓ keeps the Added change, and the last ✕ dismisses the Changed one.
        Click(Find<ToggleButton>(r.Panel, b => "✓".Equals(b.Content)));
        Click(r.Panel.GetLogicalDescendants().OfType<ToggleButton>().Where(b => "✕".Equals(b.Content)).Last());
        Assert.Matches(@"\[Added .* Kept\].*\[Changed .* Dismissed\]", r.Describe());
        // The same ✕ is clicked a second time, then Keep all, so that both changes end Kept.
        Click(r.Panel.GetLogicalDescendants().OfType<ToggleButton>().Where(b => "✕".Equals(b.Content)).Last());
        Click(Named(r.Panel, "Keep all"));
        Assert.Matches(@"\[Added .* Kept\].*\[Changed .* Kept\]", r.Describe());

        // The frame's middle line is black on the page, grey in the overlay; the swipe line drags.
        Assert.True(await Shows(w, 200, 400, (R, G, B) => R < 60 && G < 60));
        Click(Find<ToggleButton>(r.Panel, b => "Overlay".Equals(b.Content)));
        Assert.True(await Shows(w, 200, 400, (R, G, B) => R is > 120 and < 180 && G is > 120 and < 180));
        Click(Find<ToggleButton>(r.Panel, b => "Swipe".Equals(b.Content)));
        // The swipe line sits at x 306, the middle of the 612 pt page.
        Assert.True(await Shows(w, 306, 500, (R, G, B) => B > 200 && R < 80));
        var from = w.View.Viewport.TranslatePoint(w.View.ToViewport(w.View.Pages[0], new Pt(306, 500)), w)!.Value;
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(from - new Point(100, 0));
        w.MouseUp(from - new Point(100, 0), MouseButton.Left);
        // A 100-pixel drag is 100 / Zoom points on the page. At zoom 2 the swipe line moves from x
        // 306 to x 256.
        Assert.True(await Shows(w, 306 - 100 / w.View.Zoom, 500, (R, G, B) => B > 200 && R < 80));
        Click(Find<ToggleButton>(r.Panel, b => "Side by side".Equals(b.Content)));
        Assert.True(await Until(() => w.SideActive));
        Click(Find<ToggleButton>(r.Panel, b => "Changes".Equals(b.Content)));
        Assert.False(w.SideActive);

        // The 1.5 pt move is no change within 3 pt, and one again at 0.5 pt.
        foreach (var (tol, found) in new[] { ("3", "Done 0"), ("0.5", "Done 1") })
        {
            // This is the panel's only number box. Enter applies it, and Settled waits for the new
            // comparison before Describe is read.
            var box = Find<NumberBox>(r.Panel, _ => true);
            box.Text = tol;
            box.Focus();
            w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await r.Settled();
            Assert.Contains("A-102←A-102: " + found, r.Describe());
        }
        w.Close();
    });

    [Fact]
    public Task Kept_changes_are_clouded_with_a_tag_and_saved_in_a_copy() => Headless.Run(async () =>
    {
        var w = await Compared();
        var r = w.ReviewPanel;
        Click(Named(r.Panel, "Keep all"));
        var tag = Find<CheckBox>(r.Panel, _ => true);
        tag.IsChecked = true;
        Click(tag);
        Click(Named(r.Panel, "Cloud kept (2)"));
        Assert.Contains("clouded] ·", r.Describe());
        var copy = Path.Combine(dir, "copy.pdf");
        await w.ScriptSaveCopy(copy);

        var back = Headless.Window();
        await back.OpenFromShell(copy);
        var clouds = back.Store.Markups.Where(m => m.Subject == "Revision change").ToList();
        Assert.Equal(6, clouds.Count);
        Assert.Equal(2, clouds.Count(m => m.Type == MarkupType.Text && m.Text == "1"));
        // The cloud on the first page must enclose the added diagonal, which spans 300..400 by
        // 200..300.
        var added = clouds.First(m => m.Page == 0);
        Assert.True(added.Points.Min(p => p.X) < 300 && added.Points.Max(p => p.X) > 400
            && added.Points.Min(p => p.Y) < 200 && added.Points.Max(p => p.Y) > 300);
        back.Close();
        PageDialogs.Scripted.Enqueue("msg:No");   // the clouds are not saved in rev 2 itself
        w.Close();
    });

    [Fact]
    public Task The_report_workbook_lists_the_changes_by_sheet() => Headless.Run(async () =>
    {
        var w = await Compared();
        var to = Path.Combine(dir, "changes.xlsx");
        await w.ReviewPanel.ScriptReport(to);
        using var zip = ZipFile.OpenRead(to);
        // sheet1.xml is the workbook's first worksheet, and a second worksheet must exist as well.
        var changes = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Contains("Line work added", changes);
        Assert.Contains("Line work changed", changes);
        Assert.NotNull(zip.GetEntry("xl/worksheets/sheet2.xml"));
        w.Close();
    });
}
