using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

// The desktop tests' hands: windows opened on test PDFs, clicks, drags and keys where a user puts
// them, dialogs answered as a user answers them, and waits for what the window does in its own time.
static class Use
{
    // A drag on a page between two page points (PDF units, y up), with the left button.
    internal static void DragOnPage(MainWindow w, int page, double x0, double y0, double x1, double y1)
    {
        // The page is shown whole first, as the page box and F (fit page) show it.
        w.View.GoToPage(page);
        w.KeyPress(Key.F, RawInputModifiers.None, PhysicalKey.F, null);
        w.UpdateLayout();
        var v = w.View;
        Point At(double x, double y) => v.Viewport.TranslatePoint(v.ToViewport(v.Pages[page], new Pt(x, y)), w)!.Value;
        w.MouseDown(At(x0, y0), MouseButton.Left);
        w.MouseMove(At(x1, y1), RawInputModifiers.LeftMouseButton);
        w.MouseUp(At(x1, y1), MouseButton.Left);
    }

    internal static string Dir() => Directory.CreateTempSubdirectory("zalvidor-pages-").FullName;

    static Use()
    {
        // A dialog is answered by what Answer gave for its title, as a user answers it; the close
        // prompt of a window being closed gets No; any other of these tests' windows would wait
        // for ever: it is closed, and its text kept.
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<DialogWindow>((d, _) =>
        {
            if (answers.Remove(d.Title ?? "", out var answer)) { Dispatcher.UIThread.Post(async () => await answer(d)); return; }
            if (d.OwnerWindow is not { } o || !mine.Contains(o)) return;
            if (closing.Contains(o)) { Dispatcher.UIThread.Post(() => Click(d, ButtonIn(d, "No"))); return; }
            Unasked.Add(d.Title + ": " + string.Join(" ", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));
            Dispatcher.UIThread.Post(d.Close);
        });
    }

    static readonly Dictionary<string, Func<DialogWindow, Task>> answers = [];
    static readonly HashSet<Window> mine = [], closing = [];
    internal static readonly List<string> Unasked = [];

    // The next dialog of that title is answered so.
    internal static void Answer(string title, Action<DialogWindow> answer) =>
        answers[title] = d => { answer(d); return Task.CompletedTask; };

    internal static void Answer(string title, Func<DialogWindow, Task> answer) => answers[title] = answer;

    internal static MainWindow Window()
    {
        var w = Headless.Window();
        mine.Add(w);
        return w;
    }

    internal static async Task<string> Written(byte[] pdf, string name = "a.pdf")
    {
        var path = Path.Combine(Dir(), name);
        await File.WriteAllBytesAsync(path, pdf);
        return path;
    }

    internal static async Task<MainWindow> Opened(byte[]? pdf = null, string name = "a.pdf")
    {
        var w = Window();
        await w.OpenPath(await Written(pdf ?? TestPdf.Plan(), name));
        await Until(() => w.View.Pages.Count > 0);
        return w;
    }

    /// Closes the window, answering No to saving.
    internal static void Close(MainWindow w)
    {
        mine.Add(w); closing.Add(w);
        w.Close();
    }

    // Waits up to 10 s (or as long as asked); a failure tells the window's last notice.
    internal static async Task Until(Func<bool> done, MainWindow? w = null, int seconds = 10)
    {
        for (int i = 0; i < seconds * 50 && !done(); i++) await Task.Delay(20);
        Assert.True(done(), w?.HintText + " " + string.Join("; ", Unasked));
    }

    internal static Button ButtonIn(Control root, string content) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == content && b.IsEffectivelyVisible);

    // The ribbon's button (or tool) with this caption, on the Home tab.
    internal static Button Ribbon(MainWindow w, string caption) => w.GetVisualDescendants().OfType<Button>().Single(b =>
        b.Classes.Contains("ribbon") && !b.Classes.Contains("tool") && b.Content is Panel p && p.Children.OfType<TextBlock>().LastOrDefault()?.Text == caption);

    internal static void Click(TopLevel w, Control c, RawInputModifiers keys = RawInputModifiers.None)
    {
        c.BringIntoView();
        w.UpdateLayout();
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left, keys);
        w.MouseUp(at, MouseButton.Left, keys);
    }

    internal static void Pick(ContextMenu menu, string header)
    {
        menu.Items.OfType<MenuItem>().Single(i => i.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        menu.Close();
    }
}
