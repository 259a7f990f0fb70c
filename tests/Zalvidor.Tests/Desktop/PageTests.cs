/*
 * Drives page and bookmark editing through the window's Pages panel in a headless session.
 * Thumbnails are clicked, Ctrl-clicked or dragged, a panel button opens a menu, and answers for
 * its dialogs or the file picker are queued before the item is picked. Each test then checks the
 * Store's page list by Uid, Src, Rotate and Label. After waiting, it also checks the View's
 * rendered page sizes, which can trail the store edits. The ThumbOf, Thumb, Menu and Drag helpers
 * carry out these UI steps, and Bookmark finds a visible bookmark row. Saved bookmarks are checked
 * by reopening the file in a new window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

using static Use;

// The page and whole-document commands, tried from the window as a user tries them: the Pages
// panel's buttons, menus and keys, the bookmarks pane, and the ribbon's Document buttons.
public class PageTests
{
    [Fact]
    public Task PagesPanelInsertsDeletesRotatesMovesAndRemakesPages() => Headless.Run(async () =>
    {
        var w = await Opened();
        var panel = w.PagesTab!;
        // The Uids of the plan's two pages let the test follow them as pages are inserted and
        // moved around them.
        var (a, b) = (w.Store.Pages[0], w.Store.Pages[1]);
        var other = await Written(TestPdf.Plan(), "other.pdf");

        Thumb(w, 0);
        // A blank page goes after page 1 with the size answered as "same". Finding a and b at
        // indexes 0 and 2 shows that it landed between them.
        Menu(w, "＋ Insert ▾", "Blank page after", "same");
        await Until(() => w.Store.Pages.Count == 3);
        Assert.Equal([a.Uid, b.Uid], [w.Store.Pages[0].Uid, w.Store.Pages[2].Uid]);
        await Until(() => w.View.Pages.Count == 3);
        // Sized as the page beside it is shown (the second page, turned a quarter).
        Assert.Equal((100.0, 200.0), (w.View.Pages[1].Data.Info.Width, w.View.Pages[1].Data.Info.Height));
        // The new blank page, now at index 1, is selected and removed with the Delete key.
        Thumb(w, 1);
        w.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        await Until(() => w.Store.Pages.Count == 2);

        // The picker's answer is queued before the menu asks for a file.
        Headless.Picker.Next.Enqueue(other);
        Thumb(w, 1);
        Menu(w, "＋ Insert ▾", "Pages from file before…", "2-2");
        await Until(() => w.Store.Pages.Count == 3);
        // Range 2-2 takes the other file's second page alone and inserts it before b. That page
        // reports Index 1, and b moves to index 2.
        Assert.Equal((1, b.Uid), (w.Store.Pages[1].Index, w.Store.Pages[2].Uid));

        // Rotated with the bar's button, and back with Ctrl+Shift+minus.
        Thumb(w, 0);
        // One quarter turn shows as Rotate 1, and Ctrl+Shift+minus turns it back to 0.
        Click(w, ButtonIn(panel, "⟳"));
        Assert.Equal(1, w.Store.Pages[0].Rotate);
        w.KeyPress(Key.OemMinus, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Minus, null);
        Assert.Equal(0, w.Store.Pages[0].Rotate);

        // The answer 3 is one-based. From [a, inserted, b], page a moves to the end, giving
        // [inserted, b, a].
        Menu(w, "⋯", "Move page to…", "3");
        Assert.Equal(a.Uid, w.Store.Pages[2].Uid);
        await Until(() => w.View.Pages.Count == 3);
        var dragged = w.Store.Pages[0].Uid;
        // Dropping the first thumbnail on the lower half of the third puts it after that page,
        // giving [b, a, inserted].
        Drag(w, 0, 2);
        Assert.Equal(dragged, w.Store.Pages[2].Uid);

        Thumb(w, 0);
        // The copy goes right after b, with a Src of its own but the same shown height.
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

        // The picker answers with the path to write. The test waits for the file, then opens it to
        // count one page.
        var extracted = Path.Combine(Dir(), "x.pdf");
        Headless.Picker.Next.Enqueue(extracted);
        Thumb(w, 0);
        Menu(w, "⋯", "Extract page…");
        await Until(() => File.Exists(extracted), w);
        Assert.Single((await w.Engine.Open(await File.ReadAllBytesAsync(extracted))).Pages);

        // A4 is 595.28 by 841.89 points, so the shown size is checked to within a point.
        Menu(w, "⋯", "Page setup (size)…", "A4");
        await Until(() => w.View.Pages[0].Data.Info.Width is > 595 and < 596);
        Assert.InRange(w.View.Pages[0].Data.Info.Height, 841, 842);
        Close(w);
    });

    [Fact]
    public Task PagesAreCopiedToAnotherDocumentAndNamed() => Headless.Run(async () =>
    {
        var w = await Opened();
        Thumb(w, 0);
        Menu(w, "⋯", "Copy page");
        // Copying completes asynchronously, so the paste waits for PagesCopied.
        await Until(() => w.PagesCopied, w);
        await w.OpenPath(await Written(TestPdf.Plan(), "b.pdf"));
        await Until(() => w.ShownTab!.Name == "b.pdf" && w.View.Pages.Count == 2);
        Thumb(w, 1);
        // Pasted after the second page of b.pdf, the copy becomes the third page and keeps its
        // width of 300.
        Menu(w, "⋯", "Paste pages after");
        await Until(() => w.View.Pages.Count == 3, w);
        Assert.Equal(300, w.View.Pages[2].Data.Info.Width);
        // Into another window of the program with no document: a right-click on the empty list
        // pastes them as a new one.
        var empty = new MainWindow(w.Engine);
        empty.Show();
        // The right-click lands at the centre of the first ListBox in the empty window's panel,
        // converted to window coordinates. The menu it opens is then read from LastMenu.
        var list = empty.PagesTab!.GetVisualDescendants().OfType<ListBox>().First();
        var at = list.TranslatePoint(new Point(list.Bounds.Width / 2, list.Bounds.Height / 2), empty)!.Value;
        empty.MouseDown(at, MouseButton.Right);
        empty.MouseUp(at, MouseButton.Right);
        Pick(empty.PagesTab!.LastMenu!, "Paste pages at the end");
        await Until(() => empty.View.Pages.Count == 1 && empty.Store.Pages.Count == 1, empty);
        Close(empty);

        // One page named, two numbered in a row, the first cleared; bookmarks from the names.
        Thumb(w, 0);
        Menu(w, "⋯", "Rename page…", "S-101");
        Thumb(w, 1);
        // Ctrl-click adds the third page to the selection, so the menu item names the count: 2
        // pages.
        Click(w, ThumbOf(w, 2), RawInputModifiers.Control);
        Menu(w, "⋯", "Name 2 pages…", "S- 102 3");
        // The page renamed on its own keeps S-101, and the two selected pages get S-102 and S-103.
        Assert.Equal(["S-101", "S-102", "S-103"], w.Store.Pages.Select(p => p.Label));
        Thumb(w, 0);
        Menu(w, "⋯", "Clear name of page");
        Menu(w, "⋯", "Bookmarks from page names");
        // The cleared first page adds no bookmark, and the existing Plan bookmark stays first.
        Assert.Equal([null, "S-102", "S-103"], w.Store.Pages.Select(p => p.Label));
        Assert.Equal(["Plan", "S-102", "S-103"], w.Store.Bookmarks.Select(b => b.Title));

        // A scan named from the box around its title, read with OCR.
        using var engine = new EngineClient(ReadTests.Sink, 1);
        await w.OpenPath(await Written(await TestPdf.Scan(engine), "scan.pdf"));
        await Until(() => w.ShownTab!.Name == "scan.pdf" && w.View.Pages.Count == 1);
        // The two queued answers go to the item's dialogs in turn. The drag on page 0 then marks
        // the box whose OCR text becomes the label.
        Menu(w, "⋯", "Name pages from title block…", "ocr=1", "");
        DragOnPage(w, 0, 10, 25, 240, 75);
        await Until(() => w.Store.Pages[0].Label == "Quick brown fox", w);
        Close(w);
    });

    [Fact]
    public Task BookmarksAreAddedRenamedMovedDeletedAndSaved() => Headless.Run(async () =>
    {
        var w = await Opened();
        var panel = w.PagesTab!;
        // The panel switches from thumbnails to the bookmark list.
        Click(w, panel.GetVisualDescendants().OfType<RadioButton>().Single(r => r.Content as string == "Bookmarks"));
        foreach (var title in new[] { "Intro", "Next" })
        {
            // Each title is queued before its Add click, and the new bookmarks follow the existing
            // Plan.
            PageDialogs.Scripted.Enqueue(title);
            Click(w, ButtonIn(panel, "＋ Add"));
        }
        Assert.Equal(["Plan", "Intro", "Next"], w.Store.Bookmarks.Select(b => b.Title));
        Click(w, Bookmark(w, "Plan"));
        PageDialogs.Scripted.Enqueue("Plan B");
        // F2 renames the selected bookmark with the queued title.
        w.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        var (from, onto) = (Bookmark(w, "Next"), Bookmark(w, "Plan B"));
        var at = from.TranslatePoint(new Point(20, from.Bounds.Height / 2), w)!.Value;
        // A press and a short move start the drag. The drop data carries Next's Id (index 2) in
        // the in-process bookmark format.
        w.MouseDown(at, MouseButton.Left);
        w.MouseMove(at + new Point(0, 10), RawInputModifiers.LeftMouseButton);
        var drag = new DataTransferItem();
        drag.Set(DataFormat.CreateInProcessFormat<string>("zalvidor-bookmark"), w.Store.Bookmarks[2].Id);
        var data = new DataTransfer();
        data.Add(drag);
        // Dropped two pixels below Plan B's top edge, Next goes before it.
        var top = onto.TranslatePoint(new Point(20, 2), w)!.Value;
        w.DragDrop(top, RawDragEventType.DragEnter, data, DragDropEffects.Move);
        w.DragDrop(top, RawDragEventType.Drop, data, DragDropEffects.Move);
        w.MouseUp(top, MouseButton.Left);
        Assert.Equal(["Next", "Plan B", "Intro"], w.Store.Bookmarks.Select(b => b.Title));
        Click(w, Bookmark(w, "Intro"));
        w.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Equal(["Next", "Plan B"], w.Store.Bookmarks.Select(b => b.Title));

        // After the save, the file is reopened in a fresh window. The order survives, and Plan B
        // still leads to the second page.
        w.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, null);
        await Until(() => !w.Store.Dirty, w);
        var path = w.ShownTab!.Path!;
        Close(w);
        var again = Window();
        await again.OpenPath(path);
        Assert.Equal(["Next", "Plan B"], again.Store.Bookmarks.Select(b => b.Title));
        Assert.Equal(1, again.Store.PageIndexOf(again.Store.Bookmarks[1].Page!));
        Close(again);
    });

    static ListBoxItem Bookmark(MainWindow w, string title)
    {
        // Layout runs first so that items added since the last pass exist. IsEffectivelyVisible
        // keeps items of a hidden list in the panel out of the match, and Single fails on
        // duplicates.
        w.UpdateLayout();
        return w.PagesTab!.GetVisualDescendants().OfType<ListBoxItem>().Single(x => x.IsEffectivelyVisible &&
            x.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == title));
    }

    // The pages panel's button, then the item of the menu it opens, with the dialogs' answers.
    static void Menu(MainWindow w, string button, string item, params string[] answers)
    {
        Click(w, ButtonIn(w.PagesTab!, button));
        // The answers are queued before the pick, in the order the item's dialogs ask for them.
        foreach (var x in answers) PageDialogs.Scripted.Enqueue(x);
        Pick(w.PagesTab!.LastMenu!, item);
    }

    static ListBoxItem ThumbOf(MainWindow w, int i)
    {
        // The list may not create items for rows out of view, so the row is scrolled in and laid
        // out, then matched by its Row.Index rather than by position.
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
        // The drop point sits four pixels above the target's bottom edge, in its lower half, which
        // places the page after the target.
        var on = t.TranslatePoint(new Point(t.Bounds.Width / 2, t.Bounds.Height - 4), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseMove(at + new Point(0, 20));
        var data = new DataTransfer();
        var item = new DataTransferItem();
        // The drag data holds the source index in the Pages format. DragEnter, DragOver and Drop
        // then run in the order a real drag raises them.
        item.Set(Formats.Pages, [from]);
        data.Add(item);
        w.DragDrop(on, RawDragEventType.DragEnter, data, DragDropEffects.Move);
        w.DragDrop(on, RawDragEventType.DragOver, data, DragDropEffects.Move);
        w.DragDrop(on, RawDragEventType.Drop, data, DragDropEffects.Move);
        w.MouseUp(on, MouseButton.Left);
        // Queued dispatcher work is run so that the move is in the store before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }
}
