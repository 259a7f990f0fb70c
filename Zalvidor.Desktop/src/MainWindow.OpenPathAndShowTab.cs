using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

/// <summary>
/// The shell: tool ribbon, tab strip, and the well with the pages in it.
/// </summary>
public partial class MainWindow : Window, IInteractionHost
{
    public IReadOnlyList<string> ShownLabels =>
        shown is null ? [] : [.. store.Pages.Select(p => p.Label)];

    /// <summary>
    /// Turn the shown tab's view by a quarter in the given direction and build
    /// the view again.
    /// </summary>
    public async void RotateView(int dir)
    {
        if (shown is not { } t)
        {
            return;
        }
        // The double modulo keeps the quarter count in 0..3 for either sign of dir: from 0 with
        // dir -1, -1 % 4 is -1, plus 4 is 3, and 3 % 4 is 3.
        t.ViewRotate = ((t.ViewRotate + dir) % 4 + 4) % 4;
        await RebuildView(true);
    }

    public void OpenDialog()
    {
        var dlg = new Ui.OpenFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf|All files|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var p in dlg.FileNames)
        {
            // Each open runs on its own and reports its own failure, so one bad file does not stop
            // the rest.
            _ = OpenPath(p);
        }
    }

    // Drop files anywhere on the window to open them.
    void OnDrop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        // Don't treat an internal page drag as a file.
        if (e.DataTransfer.Contains(Formats.Pages))
        {
            return;
        }
        var items = e.DataTransfer.TryGetFiles();
        if (items is null)
        {
            return;
        }

        // Only local paths ending in .pdf, in any letter case, are opened; other dropped items are
        // ignored.
        var files = items.Select(x => x.TryGetLocalPath()).OfType<string>().Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        foreach (var path in files)
        {
            _ = OpenPath(path);
        }
    }

    /// <summary>Started while the window is still hidden, with the path the
    /// user has already asked for: the read off the disk and PDFium's parse do
    /// not wait for the window.</summary>
    public static void Prefetch(EngineClient engine, string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // Keyed by the full path, so OpenPath finds the task however the same file was spelled.
        prefetched[full] = Task.Run(async () =>
        {
            // Stamp before the read, so a save that lands between the two
            // invalidates the baked memo instead of being folded into it.
            var stamp = StampOf(full);
            var bytes = await File.ReadAllBytesAsync(full);
            // The prefetch runs before the window exists, so the switch is
            // read here too.
            var res = await engine.Open(
                bytes,
                editAnnots: true,
                native: !Environment.GetCommandLineArgs().Contains("--no-native"));
            return (bytes, res, stamp);
        });
    }

    public void Predraw(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        if (!prefetched.TryGetValue(full, out var fetch))
        {
            return;
        }

        // The render scale is capped at 3 so a dense screen does not make the early render larger
        // than that.
        var dpi = Math.Min(RenderScaling, 3);
        var vw = ExpectedViewWidth();
        var spot = WhereLeft(full);
        // The engine is copied to a local before the continuation runs on the thread pool.
        var eng = engine;
        predrawn[full] = fetch.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully && t.Result.Result is { Pages.Count: > 0 } o)
            {
                // The saved spot is used only when its page exists in this file and its zoom is
                // positive; otherwise the first page is drawn at fit-width.
                var fits = spot is { Page: >= 0 and var p, Zoom: > 0 } ? p < o.Pages.Count : false;
                var at = fits ? spot!.Value.Page : 0;
                var page = o.Pages[at];
                // Fit-width leaves 48 units of margin and adds 5%: a 848-wide view on a 612-wide
                // page gives 800 / 612 * 1.05, about 1.37, clamped to 0.1..16.
                var zoom = Math.Clamp(fits ? spot!.Value.Zoom : (vw - 48) / page.Width * 1.05, 0.1, 16);
                var scale = PageViewer.BaseScaleFor(page, zoom * dpi);
                // The "pre:" key lets OpenPath call off exactly this render when another tab ends
                // up shown.
                var key = $"pre:{o.DocId}:{at}";
                return new Predrawn(key, at, scale, eng.Render(key,
                    new RenderRequest(o.DocId, at, scale, 0, null, false, 0)));
            }
            return null;
        }, TaskScheduler.Default);
    }

    /// <summary>The width the pages will have: the window's, less the margins
    /// and the side columns. A viewport given to the program is taken as it is.</summary>
    double ExpectedViewWidth()
    {
        if (Program.Viewport is { } vp)
        {
            return vp.Width;
        }
        var w = Width;
        if (Screens.Primary is { } s)
        {
            // The working area is in device pixels, so dividing by the scaling puts it in the
            // window's units.
            w = Math.Min(w, s.WorkingArea.Width / s.Scaling);
        }
        return w - 64 - LeftCol.Width.Value - LeftSplitCol.Width.Value
            - SideSplitCol.Width.Value - SideCol.Width.Value;      // margins + lists + the split columns
    }

    /// <summary>A file's size and last write, for the memo check. Null on a path
    /// that is gone or cannot be read.</summary>
    static (long, DateTime)? StampOf(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : null;
        }
        catch { return null; }
    }

    /// <summary>A viewer that was already running and is being handed another file:
    /// if no tab has it yet, the files it is given in the same stretch are sorted
    /// afterwards; one that arrives on its own on the next action is never moved.</summary>
    public async Task OpenFromShell(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // Checked before opening: a path that already had a tab is only switched to and never
        // joins the burst.
        var fresh = OpenIn(full) is null;
        // While the count is above zero, SortShellBurst holds off, so a burst is not sorted
        // halfway through its opens.
        shellOpening++;
        try
        {
            await OpenPath(path);
        }
        finally
        {
            shellOpening--;
        }
        if (fresh && tabs.Any(t => string.Equals(t.Path, full, PathCase)))
        {
            shellBurst.Add(full);
        }
        (shellQuiet ??= new DispatcherTimer(TimeSpan.FromMilliseconds(400),
                DispatcherPriority.Background, (_, _) => SortShellBurst())).Stop();
        shellQuiet.Start();
    }

    /// <summary>Order what one shell burst opened A-Z by file name, in the slots
    /// its tabs held.</summary>
    void SortShellBurst()
    {
        // The timer is left running, so the sort is tried again on its next tick.
        if (shellOpening > 0)
        {
            return;
        }
        shellQuiet?.Stop();
        var take = tabs.Where(t => t.Path is { } p && shellBurst.Contains(p, PathComparer)).ToList();
        // The shown tab one of them: the first of the sorted ones is shown after.
        var home = shown is not null && take.Contains(shown);
        // Cleared even when nothing is sorted, so a lone file never joins a later burst.
        shellBurst.Clear();
        if (take.Count < 2)
        {
            return;
        }

        // Only the slots the burst's tabs already hold are filled, in ascending order; every other
        // tab keeps its place. Tabs at 1, 3 and 4 named c, a and b become a, b and c in those
        // slots.
        var slots = take.Select(t => tabs.IndexOf(t)).Order().ToList();
        var sorted = take.OrderBy(t => t.Path, App.ByName).ToList();
        for (var k = 0; k < slots.Count; k++)
        {
            tabs[slots[k]] = sorted[k];
        }
        if (home && !ReferenceEquals(shown, sorted[0]))
        {
            Show(sorted[0]);
        }
        RenderTabs();
    }

    public async Task OpenPath(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // Already open in some window? Go to it there: the engine has it, the
        // file is not read twice, the memo and the markups are where they were.
        if (OpenIn(full) is (var win, var had))
        {
            win.Show(had);
            if (!ReferenceEquals(win, this))
            {
                win.Activate();
            }
            return;
        }
        // Two openings of one file at once: the second is dropped.
        if (!opening.Add(full))
        {
            return;
        }
        Hint($"Opening {Path.GetFileName(full)}…");
        var sw = Stopwatch.StartNew();
        try
        {
            App.Mark("open asked");
            // A prefetched file: the read and the parse have been running on the
            // task Prefetch started.
            Predrawn? pre = null;
            byte[] bytes;
            OpenResult res;
            (long, DateTime)? stamp;
            double readMs;
            // Removing the entry means a prefetch is used by one open only; a later open of the
            // same path reads the disk again.
            if (prefetched.Remove(full, out var pri))
            {
                (bytes, res, stamp) = await pri;
                // The read happened on the prefetch task, so the whole wait is counted as the
                // PDFium time in the hint.
                readMs = 0;
                if (predrawn.Remove(full, out var pre2))
                {
                    pre = await pre2;
                }
            }
            else
            {
                (stamp, bytes) = await Task.Run(() => (StampOf(full), File.ReadAllBytes(full)));
                readMs = sw.Elapsed.TotalMilliseconds;
                res = await engine.Open(
                    bytes,
                    editAnnots: true,
                    native: !Environment.GetCommandLineArgs().Contains("--no-native"));
            }
            App.Mark("engine opened");
            var tab = new DocTab
            {
                Name = Path.GetFileName(full),
                Path = full,
                Result = res,
                // The memo is built when the file first arrives.
                Pages = [.. res.Pages.Select(p => new ViewPage(p, res.DocId, p.Index, 0))],
                Stamp = stamp,
                Spot = WhereLeft(full)
            };
            tabs.Add(tab);
            Show(tab);
            // The first page, already rendered while the window was on its way up:
            // OfferBase makes the first draw a blit instead of a render the user watches.
            if (pre is not null)
            {
                // Show may have kept another tab on screen, for example while the text editor is
                // still closing.
                if (ReferenceEquals(shown, tab))
                {
                    viewer.OfferBase(res.DocId, pre.Page, 0, pre.Scale, pre.Picture, pre.Key);
                }
                else
                {
                    // Another tab is shown: this render is for a view nobody has,
                    // so it is called off.
                    engine.CancelRenders(k => k == pre.Key);
                }
            }
            AddRecent(full);
            Hint($"Opened {tab.Name}: {res.Pages.Count} pages, "
                 + $"{bytes.Length / 1048576.0:F1} MB in {sw.Elapsed.TotalMilliseconds:F0} ms "
                 + $"(read {readMs:F0} ms, PDFium {sw.Elapsed.TotalMilliseconds - readMs:F0} ms)");
        }
        catch (Exception ex)
        {
            Hint("Ready");
            MessageBox.Show(this, $"{Path.GetFileName(full)} could not be opened.\n\n{ex.Message}",
                "ZALVIDOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            opening.Remove(full);
        }
    }
    public MarkupStore Store => store;

    /// <summary>The dpr the drawn pictures are rendered at.</summary>
    double Dpr => RenderScaling;

    void DrawMarkups(int? page = null)
    {
        if (shown is null)
        {
            return;
        }
        var dpr = Dpr;
        // Pages with no visible markups get an empty list below, so whatever was drawn on them
        // before is cleared.
        var byPage = store.Markups.Where(store.IsVisible).GroupBy(m => m.Page).ToDictionary(g => g.Key, g => (IReadOnlyList<Markup>)[.. g]);
        for (var i = 0; i < viewer.Pages.Count; i++)
        {
            if (page is { } only && only != i)
            {
                continue;
            }
            var pv = viewer.Pages[i];
            pv.Markups.Show(byPage.GetValueOrDefault(i) ?? [], pv.Info.Matrix, viewer.Zoom,
                store.ScaleOf, drawnByPage, dpr);
        }
    }

    public int DrawnByPageCount => drawnByPage.Count;

    async Task SyncNative()
    {
        if (shown is not { } tab || tab.Result.Native.Count == 0)
        {
            return;
        }
        // A markup the file draws itself is only left to the file on a page
        // that appears once: a page shown twice would need it twice.
        var perPage = store.Pages.GroupBy(p => (p.Src, p.Index)).ToDictionary(g => g.Key, g => g.Count());
        var want = new HashSet<string>();
        foreach (var m in store.Markups)
        {
            if (tab.Result.Native.TryGetValue(m.Id, out var nat) && store.IsVisible(m)
                && m.Page >= 0 && m.Page < store.Pages.Count)
            {
                var pr = store.Pages[m.Page];
                if (pr.Src == tab.Result.DocId && pr.Index == nat.Page
                    && perPage.GetValueOrDefault((pr.Src, pr.Index)) == 1
                    && Model.Markups.SnapOf(m) == nat.Name)
                {
                    want.Add(m.Id);
                }
            }
        }
        // The pictures are drawn into the page, and the viewer was asked for its
        // pixels with or without them: those pages want one more render.
        var changedPages = new HashSet<int>();
        // Every page with file-drawn markups is visited, including those where none are wanted, so
        // an empty list turns them all off.
        foreach (var grp in tab.Result.Native.GroupBy(kv => kv.Value.Page))
        {
            var on = grp.Select(kv => kv.Key).Where(want.Contains).ToList();
            if (await engine.ShowNative(tab.Result.DocId, grp.Key, on))
            {
                changedPages.Add(grp.Key);
            }
        }
        // The tab is no longer the shown one: it keeps its set, and if it is in
        // the other pane, its pages redraw there.
        if (!ReferenceEquals(shown, tab))
        {
            tab.DrawnByPage = want;
            if (ReferenceEquals(otherShown, tab))
            {
                foreach (var p in changedPages)
                {
                    paneViewer.RedrawSource(tab.Result.DocId, p);
                }
                DrawOtherMarkups();
            }
            return;
        }
        // Compared before the set is replaced, so the markups are redrawn only when the set really
        // changed.
        var same = want.SetEquals(drawnByPage);
        drawnByPage = want;
        foreach (var p in changedPages)
        {
            viewer.RedrawSource(tab.Result.DocId, p);
        }
        if (!same)
        {
            DrawMarkups();
        }
    }

    public Bitmap? PictureOf(string id) =>
        pictures.TryGetValue(id, out var p) ? p
        : (store.Images.TryGetValue(id, out var img) ? (pictures[id] = Pictures.FromRgba(img.W, img.H, img.Data)) : null);

    static List<Bookmark> BookmarksOf(IReadOnlyList<RawBookmark> raw, IReadOnlyList<PageRef> pages) =>
        [.. raw.Select(b => new Bookmark(Model.Markups.NewId(), b.Title, b.Page is { } i && i < pages.Count ? pages[i].Uid : null, BookmarksOf(b.Children, pages)))];

    void Show(DocTab t)
    {
        if (ReferenceEquals(shown, t))
        {
            return;
        }
        // Text being typed belongs to the tab it was clicked in: the editor is
        // closed and its writes finish before the switch is made.
        if (pdfTextEditing is not null || !pdfTextWrites.IsCompleted)
        {
            // Show is tried again on the UI thread once the editor has closed and its writes are
            // done.
            _ = ClosePdfTextEditor(true).ContinueWith(_ => Show(t),
                TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        // A page-level peek belongs to the tab it opened in, not the one switched to.
        peek?.CloseFrom(0);
        // Review leaves with the tab it was entered on.
        if (review is { Active: true })
        {
            review.Close();
        }
        // The side panel belongs to the tab it was opened on.
        if (SideActive)
        {
            CloseSide();
        }
        // Leaving a tab keeps where it was: the view, the store's state and the
        // drawn set go with it.
        if (shown is not null)
        {
            shown.View = (viewer.Zoom, viewer.Viewport.HorizontalOffset, viewer.Viewport.VerticalOffset);
            shown.Spot = SpotOf(viewer);
            shown.State = store.TakeState();
            shown.DrawnByPage = drawnByPage;
        }
        // With the workspace split, a tab of the other pane makes that pane the
        // active one, and the tab left behind is shown beside it.
        var join = split != SplitWay.None && t.Pane != activePane && tabs.Contains(t);
        if (join)
        {
            otherShown = shown is { } cur && cur.Pane != t.Pane ? cur : null;
            activePane = t.Pane;
        }
        ForgetText();
        shown = t;
        // The tool's layer belongs to the tab it was set in.
        tools.Layer = "";
        // The drawn set and the pictures belonged to the tab left behind.
        drawnByPage = [];
        pictures.Clear();
        if (t.State is { } state)
        {
            store.UseState(state);
        }
        else
        {
            var res = t.Result;
            // The engine's own pages are untouchable, so this file's are mirrored
            // before anything is asked of it.
            var pages = res.Pages.Select(p => new PageRef(Model.Markups.NewId(), res.DocId, p.Index, 0, res.Labels.ElementAtOrDefault(p.Index))).ToList();
            store.Images.Clear();
            foreach (var (id, img) in res.Images)
            {
                store.Images[id] = new ImageAsset(img.W, img.H, img.Data);
            }
            ResolveLinkPages(res.Markups, pages);
            store.Reset(res.Markups, res.Scales, pages, BookmarksOf(res.Bookmarks, pages), res.Layers, res.HeaderFooter, FileOcr(res));
            // What the file contributed, kept aside.
            t.OpenedBookmarks = Zalvidor.Model.Json.Write(store.Bookmarks);
        }
        Empty.IsVisible = false;
        viewer.IsVisible = true;
        // The memo is not built here: it was built for every view when its file
        // arrived.
        viewer.SetPages(t.Pages, keepView: false, place: t.View is null ? t.Spot is { } spot ? v => GoToSpot(v, spot) : null : null);
        // The pages are new, and the store's change drew its markups before they were there.
        DrawMarkups();
        shownStructure = StructureKey(t);
        if (LeftOpen)
        {
            pagesPanel.Render();
        }
        _ = SyncNative();
        if (t.View is (var z, var x, var y))
        {
            viewer.SetZoom(z);
            viewer.Viewport.ScrollTo(x, y);
        }
        Title = $"{t.Name} — Yet Another PDF";
        shownDirty = store.Dirty;
        RenderTabs();
        SyncDirty();
        SyncUndo();
        SyncSide();
        ribbon.SetPage(viewer.CurrentPage(), t.Pages.Count, t);
        ribbon.SetZoom(viewer.Zoom);
        if (join)
        {
            // The other pane is laid out and shown once this one has its pages.
            LayOutPanes();
            ShowOther();
            RenderTabs();
        }
    }
}
