using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// The page and whole-document commands, tried from the window as a user tries them: the Pages
// panel's buttons, menus and keys, the bookmarks pane, and the ribbon's Document buttons.
public class PageTests
{
    [Fact]
    public Task PagesPanelInsertsDeletesRotatesMovesAndRemakesPages() => Headless.Run(async () =>
    {
        var w = await Opened();
        var panel = w.PagesTab!;
        var (a, b) = (w.Store.Pages[0], w.Store.Pages[1]);
        var other = await Written(TestPdf.Plan(), "other.pdf");

        Thumb(w, 0);
        Menu(w, "＋ Insert ▾", "Blank page after", "same");
        await Until(() => w.Store.Pages.Count == 3);
        Assert.Equal([a.Uid, b.Uid], [w.Store.Pages[0].Uid, w.Store.Pages[2].Uid]);
        await Until(() => w.View.Pages.Count == 3);
        // Sized as the page beside it is shown (the second page, turned a quarter).
        Assert.Equal((100.0, 200.0), (w.View.Pages[1].Data.Info.Width, w.View.Pages[1].Data.Info.Height));
        Thumb(w, 1);
        w.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        await Until(() => w.Store.Pages.Count == 2);

        Headless.Picker.Next.Enqueue(other);
        Thumb(w, 1);
        Menu(w, "＋ Insert ▾", "Pages from file before…", "2-2");
        await Until(() => w.Store.Pages.Count == 3);
        Assert.Equal((1, b.Uid), (w.Store.Pages[1].Index, w.Store.Pages[2].Uid));

        // Rotated with the bar's button, and back with Ctrl+Shift+minus.
        Thumb(w, 0);
        Click(w, ButtonIn(panel, "⟳"));
        Assert.Equal(1, w.Store.Pages[0].Rotate);
        w.KeyPress(Key.OemMinus, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Minus, null);
        Assert.Equal(0, w.Store.Pages[0].Rotate);

        Menu(w, "⋯", "Move page to…", "3");
        Assert.Equal(a.Uid, w.Store.Pages[2].Uid);
        await Until(() => w.View.Pages.Count == 3);
        var dragged = w.Store.Pages[0].Uid;
        Drag(w, 0, 2);
        Assert.Equal(dragged, w.Store.Pages[2].Uid);

        Thumb(w, 0);
        Menu(w, "⋯", "Duplicate page");
        await Until(() => w.View.Pages.Count == 4);
        Assert.Equal(b.Uid, w.Store.Pages[0].Uid);
        Assert.NotEqual(b.Src, w.Store.Pages[1].Src);
        Assert.Equal(w.View.Pages[0].Data.Info.Height, w.View.Pages[1].Data.Info.Height);

        // The last page (the other file's second) in place of the other file's first.
        Headless.Picker.Next.Enqueue(other);
        Thumb(w, 3);
        Menu(w, "⋯", "Replace page from file…", "1");
        await Until(() => w.View.Pages.Count == 4 && w.View.Pages[3].Data.Info.Width == 300, w);

        var extracted = Path.Combine(Dir(), "x.pdf");
        Headless.Picker.Next.Enqueue(extracted);
        Thumb(w, 0);
        Menu(w, "⋯", "Extract page…");
        await Until(() => File.Exists(extracted), w);
        Assert.Single((await w.Engine.Open(await File.ReadAllBytesAsync(extracted))).Pages);

        Menu(w, "⋯", "Page setup (size)…", "A4");
        await Until(() => w.View.Pages[0].Data.Info.Width is > 595 and < 596);
        Assert.InRange(w.View.Pages[0].Data.Info.Height, 841, 842);
        Close(w);
    });

    internal static string Dir() => Directory.CreateTempSubdirectory("zalvidor-pages-").FullName;

    static PageTests()
    {
        // A dialog nobody answered would wait for ever: it is closed, and its text kept.
        Window.WindowOpenedEvent.AddClassHandler<DialogWindow>((d, _) =>
        {
            Unasked.Add(d.Title + ": " + string.Join(" ", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));
            Dispatcher.UIThread.Post(d.Close);
        });
    }

    internal static readonly List<string> Unasked = [];

    internal static async Task<string> Written(byte[] pdf, string name = "a.pdf")
    {
        var path = Path.Combine(Dir(), name);
        await File.WriteAllBytesAsync(path, pdf);
        return path;
    }

    internal static async Task<MainWindow> Opened(byte[]? pdf = null, string name = "a.pdf")
    {
        var w = Headless.Window();
        await w.OpenPath(await Written(pdf ?? TestPdf.Plan(), name));
        await Until(() => w.View.Pages.Count > 0);
        return w;
    }

    /// Closes the window without saving.
    internal static void Close(MainWindow w)
    {
        PageDialogs.Scripted.Enqueue("msg:No");
        w.Close();
        PageDialogs.Scripted.Clear();
    }

    // Waits up to 10 s; a failure tells the window's last notice.
    internal static async Task Until(Func<bool> done, MainWindow? w = null)
    {
        for (int i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done(), w?.HintText + " " + string.Join("; ", Unasked));
    }

    internal static Button ButtonIn(Control root, string content) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == content);

    internal static void Click(MainWindow w, Control c, MouseButton button = MouseButton.Left)
    {
        c.BringIntoView();
        w.UpdateLayout();
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, button);
        w.MouseUp(at, button);
    }

    // The pages panel's button, then the item of the menu it opens, with the dialogs' answers.
    static void Menu(MainWindow w, string button, string item, params string[] answers)
    {
        Click(w, ButtonIn(w.PagesTab!, button));
        foreach (var x in answers) PageDialogs.Scripted.Enqueue(x);
        Pick(w.PagesTab!.LastMenu!, item);
    }

    static ListBoxItem ThumbOf(MainWindow w, int i)
    {
        w.PagesTab!.GetVisualDescendants().OfType<ListBox>().First().ScrollIntoView(i);
        w.UpdateLayout();
        return w.PagesTab!.GetVisualDescendants().OfType<ListBoxItem>().First(x => x.DataContext is PagesPanel.Row r && r.Index == i);
    }

    // A click on a page's thumbnail, which selects that page alone.
    static void Thumb(MainWindow w, int i) => Click(w, ThumbOf(w, i));

    // A thumbnail dragged onto the lower half of another, to go after it.
    static void Drag(MainWindow w, int from, int to)
    {
        var (f, t) = (ThumbOf(w, from), ThumbOf(w, to));
        var at = f.TranslatePoint(new Point(f.Bounds.Width / 2, f.Bounds.Height / 2), w)!.Value;
        var on = t.TranslatePoint(new Point(t.Bounds.Width / 2, t.Bounds.Height - 4), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseMove(at + new Point(0, 20));
        var data = new DataTransfer();
        var item = new DataTransferItem();
        item.Set(Formats.Pages, [from]);
        data.Add(item);
        w.DragDrop(on, RawDragEventType.DragEnter, data, DragDropEffects.Move);
        w.DragDrop(on, RawDragEventType.DragOver, data, DragDropEffects.Move);
        w.DragDrop(on, RawDragEventType.Drop, data, DragDropEffects.Move);
        w.MouseUp(on, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    internal static void Pick(ContextMenu menu, string header)
    {
        menu.Items.OfType<MenuItem>().Single(i => i.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
    }
}
