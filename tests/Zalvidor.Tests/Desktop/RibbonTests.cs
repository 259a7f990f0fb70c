/*
 * Clicks ribbon buttons in a headless window, found by caption or tip, and checks the effect: the
 * tool chosen, the view's mode, zoom and page size, the title of any dialog that opens, and the
 * files written from the More menu. Clicks are real mouse presses at a control's centre. Dialogs
 * are caught by a window-opened handler that reads the title and closes them. The More menu is
 * caught by a menu-opened handler, and its items are clicked by raising their event. Until polls a
 * condition and asserts it once at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// One button of each ribbon group, clicked as a user clicks it, and each item of the More menu.
public class RibbonTests
{
    [Fact]
    public Task HomeTabSetsToolsAndOpensDialogs() => Headless.Run(async () =>
    {
        var w = await Opened("home.pdf");
        // Each caption, once clicked, must leave the tool named beside it selected.
        foreach (var (caption, tool) in new[] { ("Hand", "pan"), ("Rectangle", "rect"), ("Text Box", "text"), ("Length", "length"), ("Span Direction", "span") })
        {
            Click(w, caption);
            Assert.Equal(tool, w.Tools.Tool);
        }
        // Dialog returns only the title of what opens, and the dialog is closed unanswered.
        Assert.Equal("Combine files", Dialog(w, "Combine"));
        Assert.Equal("OCR: read the text of scanned pages", Dialog(w, "OCR"));
        w.Close();
    });

    [Fact]
    public Task ViewTabChangesTheView() => Headless.Run(async () =>
    {
        var w = await Opened("view.pdf");
        await w.OpenPath(await Written("other.pdf"));
        Click(w, "View");
        Click(w, "Single page");
        Assert.Equal(ViewMode.Single, w.View.Mode);
        // Fit page must move the zoom off 0.2.
        w.View.SetZoom(0.2);
        Click(w, "Fit page");
        Assert.NotEqual(0.2, w.View.Zoom);
        // A quarter turn swaps the sides, so the new height equals the old width.
        var wide = w.View.Pages[0].Data.Info.Width;
        Click(w, "⟳");
        await Until(() => w.View.Pages[0].Data.Info.Height == wide);
        Click(w, "Side by side");
        await Until(() => w.SideActive);
        Assert.Equal("Set scale", Dialog(w, "Set scale…"));
        Assert.StartsWith("About", Dialog(w, "About"));
        w.Close();
    });

    [Fact]
    public Task MoreMenuReopensSetsTheAuthorAndTakesMarkupsOutAndIn() => Headless.Run(async () =>
    {
        // A first window opens recent.pdf and closes, so a fresh window's More menu lists it to
        // reopen.
        var first = Headless.Window();
        await first.OpenPath(await Written("recent.pdf"));
        first.Close();
        var w = Headless.Window();
        Pick(More(w), "recent.pdf");
        await Until(() => w.View.Pages.Count == 2);

        // The author box is the TextBox inside the only More item whose header is a Panel.
        var author = More(w).Items.OfType<MenuItem>().Select(i => i.Header).OfType<Panel>().Single().Children.OfType<TextBox>().Single();
        Click(w, author);
        // Ctrl+A selects any text already there, so Ada replaces it, and Enter commits it.
        w.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, null);
        w.KeyTextInput("Ada");
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await w.ScriptFind("Hello");
        // The ends of the found Hello hit are dragged over to select it, then highlighted. The
        // markup takes the author just set.
        var (page, a, b) = w.ScriptHitEnds()!.Value;
        w.TextDrag(page, a, TextPhase.Start, 2);
        w.TextDrag(page, b, TextPhase.End, 2);
        Click(w, "Selected text");
        Click(w, "Highlight");
        Assert.Equal("Ada", w.Store.Markups.Single().Author);

        var dir = Directory.CreateTempSubdirectory().FullName;
        string copy = Path.Combine(dir, "copy.pdf"), json = Path.Combine(dir, "m.json"), csv = Path.Combine(dir, "m.csv");
        // Each item writes to the path queued for the picker, and the loop waits for that file
        // before the next item.
        foreach (var (item, to) in new[] { ("Save a copy…", copy), ("Export markups…", json), ("Export markups for a spreadsheet (CSV)…", csv) })
        {
            Headless.Picker.Next.Enqueue(to);
            Pick(More(w), item);
            await Until(() => File.Exists(to));
        }
        Assert.Contains("/Highlight", File.ReadAllText(copy));
        Assert.Contains("Ada", File.ReadAllText(csv));
        // With the markup removed, importing the exported JSON brings it back with its author.
        w.Store.Remove(w.Store.Markups[0].Id);
        Headless.Picker.Next.Enqueue(json);
        Pick(More(w), "Import markups…");
        await Until(() => w.Store.Markups.Count == 1);
        Assert.Equal("Ada", w.Store.Markups[0].Author);
        w.Close();
    });

    static async Task<string> Written(string name)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        await File.WriteAllBytesAsync(path, TestPdf.Plan());
        return path;
    }

    static async Task<MainWindow> Opened(string name)
    {
        var w = Headless.Window();
        await w.OpenPath(await Written(name));
        return w;
    }

    static async Task Until(Func<bool> done)
    {
        // 250 tries 20 ms apart wait about 5 seconds. The final assert reports a condition that
        // never came true.
        for (int i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    // The ribbon's button with this caption, or for a picture alone, this tip.
    static Button Button(Window w, string caption) => w.GetVisualDescendants().OfType<Button>().Single(b =>
        b.Classes.Contains("ribbon") && !b.Classes.Contains("tool") &&
        (b.Content is Panel p ? p.Children.OfType<TextBlock>().Last().Text : b.Content as string ?? ToolTip.GetTip(b) as string) == caption);

    static void Click(MainWindow w, string caption) => Click(w, Button(w, caption));

    static void Click(MainWindow w, Control b)
    {
        // The control is scrolled in and laid out so its bounds and position in the window are
        // current before the press at its centre.
        b.BringIntoView();
        w.UpdateLayout();
        var at = b.TranslatePoint(new Point(b.Bounds.Width / 2, b.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
    }

    // Clicks, and gives the title of the dialog that opened, closed unanswered.
    static string? Dialog(MainWindow w, string caption)
    {
        string? title = null;
        // The handler posts Close rather than closing at once, so the dialog finishes opening.
        // RunJobs runs that close, and the using removes the handler. The title stays null if no
        // window opened.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((d, _) => { title = d.Title; Dispatcher.UIThread.Post(d.Close); });
        Click(w, caption);
        Dispatcher.UIThread.RunJobs();
        return title;
    }

    static ContextMenu More(MainWindow w)
    {
        ContextMenu? menu = null;
        // The button's click is raised directly, and the handler catches the ContextMenu it opens.
        // Null comes back if none opens.
        using var _ = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((m, _) => menu = m);
        w.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) is string t && t.StartsWith("More:")).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        return menu!;
    }

    static void Pick(ContextMenu menu, string header)
    {
        // The item is matched by its exact string header and clicked by raising its event, then
        // the menu is closed.
        menu.Items.OfType<MenuItem>().Single(i => i.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
    }
}
