using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Panel = Avalonia.Controls.Panel;
using WinApp = Avalonia.Application;
using MInfo = Zalvidor.Desktop.Ui.MessageBoxImage;
using MBtn = Zalvidor.Desktop.Ui.MessageBoxButton;
using MRes = Zalvidor.Desktop.Ui.MessageBoxResult;

namespace Zalvidor.Desktop;
using static Ui.UiExt;

public partial class MainWindow : Window, IInteractionHost
{
    async Task<string> TextInRect(int src, int index, double[] rect, bool lines = false)
    {
        var t = await engine.Text(src, index);
        var sb = new StringBuilder();
        string last() => sb.Length > 0 ? sb[^1].ToString() : "";
        for (int i = 0; i < t.Text.Length; i++)
        {
            float x0 = t.Boxes[i * 4], y0 = t.Boxes[i * 4 + 1], x1 = t.Boxes[i * 4 + 2], y1 = t.Boxes[i * 4 + 3];
            // An all-zero box marks a character the engine added itself. Only a newline from it
            // counts, and only when lines are kept.
            if (x0 == 0 && y0 == 0 && x1 == 0 && y1 == 0)
            {
                if (lines && t.Text[i] == '\n') sb.Append('\n');
                else if (sb.Length > 0 && last() != "\n") sb.Append(' ');
            }   // spaces the engine synthesized do not have a box
            else
            {
                double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
                // A character belongs to the area when the centre of its box falls inside rect,
                // read as left, top, right, bottom. Any character outside leaves a space so words
                // on either side of the area do not run together.
                if (cx >= rect[0] && cx <= rect[2] && cy >= rect[1] && cy <= rect[3]) sb.Append(t.Text[i]);
                else if (sb.Length > 0 && last() != "\n") sb.Append(' ');
            }    }
        string s = sb.ToString();
        // When lines are kept, each line has its whitespace folded and trimmed, and lines left
        // empty are dropped.
        return lines
            ? string.Join("\n", s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0))
            : Regex.Replace(s, @"\s+", " ").Trim();
    }

    public string? LastTextWindow => lastTextWindow;
    void ShowTextWindow(string title, string text,
        (int src, double[] rect)? place = null)
    {
        // Empty text counts as zero lines. Only text that has lines offers to be placed on the
        // page.
        int lines = text.Length > 0 ? text.Split('\n').Length : 0;
        var o = new Options(this, title, "OK") { Body = { MaxWidth = 640 } };
        o.Note(lines > 0 ? $"{lines} line(s). You can change the text, then copy it." : "No text was found.");
        var box = o.Named("text", new TextBox { Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 260, Width = 560, FontFamily = Res.Mono });
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        o.Body.Children.Add(box);
        var copy = new Button { Content = "Copy all", Padding = new Thickness(10, 2), Margin = new Thickness(0, 6, 0, 4), HorizontalAlignment = HorizontalAlignment.Left }.Cls("secondary");
        copy.Click += async (_, _) =>
        {
            try
            {
                var cb = TopLevel.GetTopLevel(box)?.Clipboard ?? throw new InvalidOperationException("No clipboard");
                await cb.SetTextAsync(box.Text ?? "");
                Notice("Text copied");
            }
            catch { box.SelectAll(); Notice("Could not copy: press Ctrl+C"); }
        };
        o.Body.Children.Add(copy);
        var placeBox = place != null && lines > 0
            ? o.Named("place", o.Check("Add it to the page as a text box over the area", false)) : null;
        // Recorded before the dialog is answered, so a cancelled window still leaves its text
        // here.
        lastTextWindow = text;
        if (!o.Ask() || place is not { } area || placeBox is not { IsChecked: true }) return;
        // Text edited down to nothing is not placed.
        if (box.Text?.Trim().Length is 0 or null) return;
        ReplaceArea(area.src, [new Pt(area.rect[0], area.rect[1]), new Pt(area.rect[2], area.rect[3])],
            box.Text.Trim(), tools.Styles[MarkupType.Text].FontSize, false);
    }

    // Drag a box on the view and see it select over the page as you go.
    public Task<(int Page, double[] Rect)?> PickRegion(string hint = "Drag a box around the sheet number (or the name) on a page")
    {
        // A region queued by a script is used once, and no overlay is shown.
        if (ScriptedRegion is { } s) { ScriptedRegion = null; return Task.FromResult<(int, double[])?>(s); }
        var r = new RegionPicker { owner = this, tcs = new(), before = HintText };
        // A near-transparent fill is what makes it get pointer events.
        var pick = r.pick = new Canvas { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
        pick.Cursor = new Cursor(StandardCursorType.Cross); pick.Focusable = true;
        var box = r.box = new Rectangle { Stroke = Res.Accent, StrokeThickness = 1.5, StrokeDashArray = [4, 3],
            Fill = new SolidColorBrush(Color.FromArgb(32, 31, 111, 235)), IsVisible = false };
        pick.Children.Add(box);
        ViewHost.Children.Add(pick); pick.ZIndex = 55;
        Hint(hint + " · Ctrl+wheel zooms · Esc cancels");
        pick.KeyDown += r.OnKey;
        pick.PointerWheelChanged += r.OnWheel;
        pick.PointerPressed += r.OnPressed;
        pick.PointerMoved += r.OnMoved;
        pick.PointerReleased += r.OnReleased;
        // The overlay takes focus so that Esc reaches its KeyDown.
        pick.Loaded += r.OnLoaded;
        return r.tcs.Task;
    }

    /// <summary>
    /// For each OCR entry, its line count and up to its first four lines.
    /// </summary>
    public string DescribeOcr() => string.Join("; ", store.Ocr.Select(kv =>
        $"{kv.Key}: {store.OcrLines.GetValueOrDefault(kv.Value)?.Count ?? 0} lines" +
        (store.OcrLines.GetValueOrDefault(kv.Value) is { Count: > 0 } ls
            ? " (\"" + string.Join(" | ", ls.Take(4).Select(x => x.Text)) + "\")" : "")));

    // The view rotation and every page's source, index and rotation: what the shown pages are built from.
    string StructureKey(DocTab t) => $"{t.ViewRotate}|{string.Join(",", store.Pages.Select(p => $"{p.Src}:{p.Index}:{p.Rotate}"))}";

    async Task RebuildView(bool keepView = true, int? focus = null)
    {
        var t = shown; if (t == null) return;
        string key = StructureKey(t);   // the question is what was about to be shown, not what is
        // Only the latest rebuild may apply its result. One that finds a newer number after the
        // await stops.
        int seq = ++buildSeq;
        // Pages are measured under their combined rotation, so the same page under another view
        // rotation is a separate entry. Distinct keeps a page shown twice from being asked for
        // twice.
        var missing = store.Pages.Where(p => !infoCache.ContainsKey((p.Src, p.Index, (p.Rotate + t.ViewRotate) % 4))).Select(p => (p.Src, p.Index, (p.Rotate + t.ViewRotate) % 4)).Distinct().ToList();
        if (missing.Count > 0)
        {
            var ps = await engine.PageInfos(missing);
            for (int i = 0; i < missing.Count; i++) { infoCache[missing[i]] = ps[i]; userUnits[(missing[i].Src, missing[i].Index)] = ps[i].UserUnit; }
        }
        if (seq != buildSeq || t != shown) return;   // left the view while it was measured
        shownStructure = key;
        // Pages came or went under an open review, so its pairing is no longer the one behind it.
        if (review is { Active: true } && t.Pages.Count > 0 &&
            !t.Pages.Select(p => (p.Src, p.SrcIndex)).SequenceEqual(store.Pages.Select(p => (p.Src, p.Index))))
        { review.Close();
          Notice("The review was closed: the pages changed. Compare again to review them as they are now"); }
        // Every key used here was filled in just above, so the lookup finds each page.
        t.Pages = [.. store.Pages.Select(new PageLayout { t = t, owner = this }.ViewOf)];
        peek?.CloseFrom(0);
        viewer.SetPages(t.Pages, keepView, focus);
        ribbon.SetPage(viewer.CurrentPage(), t.Pages.Count, t);
        DrawMarkups();
        SyncNative();
        pagesPanel?.Render();
    }

    // The command line and the script files work one step ahead of the display, so whatever they changed has to be shown before they go on.
    internal void SyncStructure() { if (shown is { } t && StructureKey(t) != shownStructure) RebuildView(); }

    // Whether the tab a request began on is still the one shown; if not, it says so.
    bool StillShown(DocTab? t, string what)
    {
        if (t != null && t == shown) return true;
        Notice(what + " was not done: another tab was shown meanwhile");
        return false;
    }

    // Where the given pages are now. If a page has gone or changed since the request was made, nothing is done.
    List<int>? PlacesOf(IReadOnlyList<PageRef> was, string what)
    {
        var places = was.Select(p => store.PageIndexOf(p.Uid)).ToList();
        // Each page has to still exist and still have the same source and index. An empty list
        // passes as it is.
        if (places.Select((i, k) => i >= 0 && store.Pages[i].Src == was[k].Src && store.Pages[i].Index == was[k].Index).All(x => x)) return places;
        Notice(what + " was not done: " + (places.Any(i => i < 0) ? "a page it was for was deleted" : "a page it was for was changed") + " meanwhile");
        return null;
    }

    // The reference to write for page i of the file just opened: its own id and the file's label for that page.
    static PageRef RefOf(OpenResult res, int i) => new(Model.Markups.NewId(), res.DocId, i, 0, res.Labels.ElementAtOrDefault(i), null);

    // A link to a page by number comes to point at that page by id, counting from the first page
    // it was added at; a number outside those pages leaves the link with no target.
    static void ResolveLinkPages(IEnumerable<Markup> ms, IReadOnlyList<PageRef> pages, int first = 0)
    {
        foreach (var m in ms)
            if (m.Link is { Url: null, Index: { } i })
                m.Link = i - first is var at && at >= 0 && at < pages.Count ? new() { Page = pages[at].Uid } : new();
    }

    // Opens a PDF into the shown tab: its markups, its OCR and its images come with it.
    async Task<OpenResult?> OpenSource(byte[] bytes)
    {   // Another tab could be shown by the time it is read.
        var began = shown;
        try
        {
            var res = await engine.Open(bytes, true, true);
            // Another tab was shown meanwhile: the source the engine opened must let go rather than linger.
            if (!StillShown(began, "Opening the file")) { engine.Close(res.DocId); return null; }
            began!.Sources.Add(res.DocId);
            // New ids for anything that already has one, so they stop colliding.
            var have = store.Markups.Select(m => m.Id).ToHashSet();
            var remap = new Dictionary<string, string>();
            // Only markups whose ids are already in use get new ones. The rest keep theirs.
            foreach (var m in res.Markups)
                if (have.Contains(m.Id)) { var n = Model.Markups.NewId(); remap[m.Id] = n; m.Id = n; }
            // The text the engine read off an imported scan is keyed by the old ids, so it has to be
            // re-pointed too.
            foreach (var ls in remap.Count > 0 && res.Ocr != null ? res.Ocr.Values.ToList() : [])
                for (int k = 0; k < ls.Count; k++)
                    if (ls[k].From is { } f && remap.TryGetValue(f, out var n)) ls[k] = ls[k] with { From = n };
            // TryAdd keeps an image already stored under the same id.
            foreach (var (id, img) in res.Images) store.Images.TryAdd(id, new(img.W, img.H, img.Data));
            return res;
        }
        catch (Exception ex) { Notice("Could not open that PDF: " + ex.Message); return null; }
    }

    string? PickPdf()
    {
        var dlg = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf" };
        return dlg.ShowDialog(this) != true ? null : dlg.FileName;
    }
    public void RotatePages(IReadOnlyList<int> ix, int turns) { if (ix.Count > 0) store.RotatePages(ix, turns); }

    // At least one page stays.
    public void DeletePages(IReadOnlyList<int> ix)
    {
        // Deleting every page is refused.
        if (ix.Count >= store.Pages.Count)
        { MessageBox.Show(this, "A document needs at least one page.", "Delete pages", MBtn.OK); return; }
        store.DeletePages(ix);
    }

    public void MovePagesTo(IReadOnlyList<int> ix)
    {
        int n = store.Pages.Count;
        if (PageDialogs.AskPosition(this, $"Move {ix.Count} page(s)", n) is not {} at) return;
        // at is 1-based. The clamp keeps the moved block inside the list once it is taken out:
        // with 10 pages and 3 moved, at 10 gives 7, so they end up last.
        int to = Math.Min(at - 1, n - ix.Count);   // already counted as out of the list
        store.MovePages(ix, to); viewer.GoToPage(to);
    }

    public void RenamePages(IReadOnlyList<int> ix)
    {
        if (ix.Count == 0) return;
        if (ix.Count == 1)
        {
            var p = store.Pages[ix[0]];
            if (Ask.Text(this, $"Name page {ix[0] + 1}", p.Label ?? "", "e.g. S-201", 200) is { } v)
                store.SetLabels(new Dictionary<string, string?> { [p.Uid] = v });
        }
        else if (PageDialogs.AskNames(this, ix.Count, store.Pages[ix[0]].Label ?? "") is { } ls)
        {
            store.SetLabels(Enumerable.Range(0, ix.Count).Select(k => (store.Pages[ix[k]].Uid, (string?)ls[k])).ToDictionary(x => x.Item1, x => x.Item2));
            Notice($"Named {ix.Count} pages: {ls[0]} … {ls[^1]}");
        }
    }

    public void ClearNames(IReadOnlyList<int> ix)
    {
        // A null name makes the page show its number.
        store.SetLabels(ix.ToDictionary(i => store.Pages[i].Uid, _ => (string?)null));
        Notice($"Names cleared: {ix.Count} page(s) show their numbers");
    }

    // One bookmark per named page, at the page, in page order; only those not there already.
    public void BookmarksFromNames(IReadOnlyList<int> ix)
    {
        // With one page or none selected, the whole document is used.
        var named = (ix.Count <= 1 ? Enumerable.Range(0, store.Pages.Count) : ix).Where(i => store.Pages[i].Label != null).ToList();
        if (named.Count == 0) { Notice("No named pages: name them first (Rename page…)"); return; }
        // A bookmark counts as present when both its title and its page match. The separator keeps
        // one title from running into the page id.
        var have = store.Bookmarks.Select(b => b.Title + "\0" + b.Page).ToHashSet();
        var added = named.Select(i => new Bookmark(Model.Markups.NewId(), store.Pages[i].Label, store.Pages[i].Uid, [])).Where(b => !have.Contains(b.Title + "\0" + b.Page)).ToList();
        store.SetBookmarks([.. store.Bookmarks, .. added]);
        Notice(added.Count > 0 ? $"Added {added.Count} bookmark(s) from page names" : "Those bookmarks are there already");
    }

    // Inserts a blank page at the given position, sized like the page there (A4 when that page is not measured yet).
    public async Task InsertBlank(int at)
    {
        var tab = shown; if (tab == null) return;
        // at may be one past the last page when appending. The last page then sets the size.
        var p = store.Pages[Math.Min(at, store.Pages.Count - 1)]; int rot = (p.Rotate + tab.ViewRotate) % 4;
        double w, h;
        if (!infoCache.TryGetValue((p.Src, p.Index, rot), out var info)) { w = 595; h = 842; }
        else { (w, h) = rot % 2 == 1 ? (info.Height, info.Width) : (info.Width, info.Height); }
        string sheet = PageDialogs.SheetOf(w, h);
        var size = PageDialogs.AskSize(this, "Insert a blank page", null, w, h, $"Same as the page next to it ({PageDialogs.MmText(w)} × {PageDialogs.MmText(h)} mm{(sheet.Length > 0 ? ", " + sheet : "")})", false,
            out bool preserve, out bool bothSides);
        if (size is not { } wh) return;
        if (!StillShown(tab, "Insert a blank page")) return;
        var res = await engine.Blank(wh.Item1, wh.Item2);
        // The blank source is released if the tab changed while it was made.
        if (!StillShown(tab, "Insert a blank page")) { engine.Close(res.DocId); return; }
        tab.Sources.Add(res.DocId);
        store.InsertPages(at, [new(Model.Markups.NewId(), res.DocId, 0, 0, null, null)]);
        // The rebuild has to measure the new page before the view can go to it.
        await RebuildView(keepView: true, focus: at); viewer.GoToPage(at);
    }
}
