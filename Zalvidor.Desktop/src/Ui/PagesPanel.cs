using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Key = Avalonia.Input.Key;

namespace Zalvidor.Desktop.Ui;

/// The left-hand "Pages" pane: a thumbnail strip and a full set of page
/// commands (insert, rotate, delete, cut/copy/paste, extract, move, and
/// names), plus a bookmarks pane.
public sealed class PagesPanel : DockPanel
{
    /// Thumbnail width is derived from the strip's own width, so the strip
    /// can never scroll sideways.
    const double ThumbMin = 60, ThumbMax = 480, ThumbMargin = 56;
    double ThumbW = 132;
    /// <summary>
    /// Debounces the full re-render after a resize.
    /// </summary>
    readonly DispatcherTimer sharpen = new() { Interval = TimeSpan.FromMilliseconds(300) };
    // The thumbnail cache has a 256 MB budget.
    const long CacheBudget = 256L << 20;
    /// <summary>
    /// cacheStamp only increases; a lower stamp means a less recently used entry.
    /// </summary>
    long cacheBytes, cacheStamp;
    readonly Dictionary<string, long> cacheUsed = [];
    readonly MainWindow w;
    readonly ListBox list = new() { SelectionMode = Avalonia.Controls.SelectionMode.Multiple, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ListBox tree = new() { SelectionMode = Avalonia.Controls.SelectionMode.Single, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    /// Shown when there are no bookmarks.
    readonly TextBlock bmEmpty = new()
    {
        Text = "No bookmarks. Use “＋ Add” to bookmark the current page.",
        TextWrapping = TextWrapping.Wrap, MaxWidth = 170, Foreground = Brushes.Gray,
        Margin = new Thickness(12, 6, 6, 6), HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false,
    };
    bool bmQuiet;                      // suppress SelectionChanged while rebuilding
    readonly Grid pagesPane = new(), bmPane = new();
    readonly Canvas dropLayer = new() { IsHitTestVisible = false };
    readonly Rectangle dropLine = new() { Height = 3, Fill = Res.Accent, IsVisible = false };

    readonly Dictionary<string, Bitmap> cache = [];
    readonly HashSet<string> collapsed = [];   // collapsed bookmark ids — view state, not saved
    string? bmSel;
    Model.MarkupStore Store => w.Store;
    int current;
    readonly RadioButton bmTab, pagesTab;

    /// Switches the rail to the bookmarks or the pages pane.
    public void ShowTab(bool bookmarks) =>
        (bookmarks ? bmTab : pagesTab).IsChecked = true;

    public PagesPanel(MainWindow w)
    {
        this.w = w;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        var pages = Tab("Pages", pagesPane);
        bmTab = Tab("Bookmarks", bmPane);
        DockPanel.SetDock(tabs, Dock.Top);
        Children.Add(tabs);
        var rail = new Grid();
        rail.Children.Add(pagesPane);
        rail.Children.Add(bmPane);
        Children.Add(rail);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
        // ⋯ holds the rest (copy/cut/paste, extract, move, name page from
        // title block); right-clicking a thumbnail has the same menu.
        var insert = BarButton("＋ Insert ▾", "Insert pages");
        insert.Click += (_, _) => OpenMenu(insert, "insert");
        var rotl = BarButton("⟲", "Rotate selected pages left (Ctrl+Shift+-)");
        rotl.Click += (_, _) => Run("rotl");
        var rotr = BarButton("⟳", "Rotate selected pages right (Ctrl+Shift++)");
        rotr.Click += (_, _) => Run("rotr");
        var more = BarButton("⋯", "More page commands");
        more.Click += (_, _) => OpenMenu(more, "all");
        foreach (var menuButton in new[] { insert, rotl, rotr, more }) bar.Children.Add(menuButton);
        var pagesLayout = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        pagesLayout.Children.Add(bar);
        var listHost = new Grid();
        listHost.Children.Add(list);
        dropLayer.Children.Add(dropLine);
        listHost.Children.Add(dropLayer);
        pagesLayout.Children.Add(listHost);
        pagesPane.Children.Add(pagesLayout);
        DragDrop.SetAllowDrop(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.ItemTemplate = new FuncDataTemplate<Row>((_, _) => new ThumbView(this));
        list.Styles.Add(ThumbContainer());
        list.ItemsSource = new List<Row>();
        WireThumbs();
        list.SizeChanged += (_, e) =>
        {
            // Derived from the strip's own width; never lets the thumbnail
            // outgrow the space left for its page-number label.
            var next = Math.Clamp(Math.Floor(e.NewSize.Width - ThumbMargin), ThumbMin, ThumbMax);
            // A zero width, or a change under one pixel, keeps the current size. Example: a width
            // of 188 gives 188 - 56 = 132, within 60..480.
            if (e.NewSize.Width <= 0 || Math.Abs(next - ThumbW) < 1) return;
            ThumbW = next;
            // Existing bitmaps are only rescaled now. The restarted timer delays the sharp render
            // until 300 ms after the last resize.
            foreach (var t in Live) t.Refresh(picture: false);
            sharpen.Stop();
            sharpen.Start();
        };
        sharpen.Tick += (_, _) =>
        {
            // Stopped so one burst of resizes gives one sharpen pass.
            sharpen.Stop();
            foreach (var t in Live) t.Refresh();
        };
        var bmBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 6, 4) };
        var add = BarButton("＋ Add", "Add a bookmark for the current page");
        add.Click += (_, _) => AddBookmark();
        var rename = BarButton("Rename", "Rename (F2)");
        rename.Click += (_, _) => { if (bmSel is not null) RenameBookmark(bmSel); };
        var remove = BarButton("Delete", "Delete (Del)");
        remove.Click += (_, _) => { if (bmSel is not null) DeleteBookmark(bmSel); };
        foreach (var b in new[] { add, rename, remove }) bmBar.Children.Add(b);
        var bmLayout = new DockPanel();
        DockPanel.SetDock(bmBar, Dock.Top);
        bmLayout.Children.Add(bmBar);
        DragDrop.SetAllowDrop(tree, true);
        tree.ItemTemplate = new FuncDataTemplate<BmRow>((r, _) => r is null ? new Panel() : RowOf(r));
        tree.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(4, 3, 6, 3)),
                new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 0.0),
            },
        });
        var bmHost = new Panel();
        bmHost.Children.Add(tree);
        bmHost.Children.Add(bmEmpty);
        bmLayout.Children.Add(bmHost);
        bmPane.Children.Add(bmLayout);
        WireBookmarks();
        pagesTab = pages;   // one tab checked at a time, radio-style
        pages.IsChecked = true;

        RadioButton Tab(string name, Control pane)
        {
            var b = new RadioButton
            {
                Content = name, GroupName = "left", Padding = new Thickness(10, 7, 10, 7),
                Cursor = Res.Hand, Template = MainWindow.SideTabTemplate(),
            };
            b.IsCheckedChanged += (_, _) =>
            {
                if (b.IsChecked != true) return;
                pagesPane.IsVisible = pane == pagesPane;
                bmPane.IsVisible = pane == bmPane;
                if (pane == bmPane) RenderBookmarks();
            };
            tabs.Children.Add(b);
            return b;
        }
    }

    static Button BarButton(string text, string tip)
    {
        var b = new Button { Content = text, Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(0, 0, 4, 0) };
        return b.Cls("secondary").Tip(tip);
    }

    /// Thumbnail rows: a small padding, the content centred.
    static Style ThumbContainer() => new(x => x.OfType<ListBoxItem>())
    {
        Setters =
        {
            new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(4)),
            new Setter(Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
        },
    };

    // On macOS the Command key stands in for Control.
    static KeyModifiers ModsOf(KeyEventArgs e) => System.OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta)
        ? e.KeyModifiers | KeyModifiers.Control : e.KeyModifiers;


    public void Render()
    {
        var count = Store.Pages.Count;
        // Indices past the new page count are dropped.
        var keep = SelectedIndices().Where(i => i < count).ToList();  // selection survives a re-render
        // Cleared first: the list would keep the old rows that equal new ones selected beside them.
        list.SelectedItems!.Clear();
        list.ItemsSource = Enumerable.Range(0, count).Select(i => new Row(i)).ToList();
        // Selection is restored against the freshly assigned rows.
        foreach (var i in keep) list.SelectedItems!.Add(((List<Row>)list.ItemsSource!)[i]);
        RenderBookmarks();
    }

    /// Redraw every visible thumbnail's overlay after the strokes change.
    public void RenderOverlays()
    {
        foreach (var t in Live) t.Refresh();
    }

    /// <summary>
    /// A copy, because thumbnails can load or unload while callers iterate.
    /// </summary>
    IEnumerable<ThumbView> Live => [.. live];
    readonly HashSet<ThumbView> live = [];

    public string Describe()
    {
        var sv = list.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        var shown = live.Where(t => t.IsEffectivelyVisible).Select(t => t.Index + 1).Order().ToList();
        return $"current {current + 1} · at {sv?.Offset.Y:F0} of {sv?.Extent.Height:F0} · shown {(shown.Count > 0 ? $"{shown[0]}–{shown[^1]} ({shown.Count})" : "none")}";
    }

    public void SetCurrent(int i)
    {
        current = i;
        CurrentChanged?.Invoke();
        // A pane that isn't on screen ignores scroll requests.
        if (IsEffectivelyVisible && i < list.Items!.Count) list.ScrollIntoView(i);
    }
    /// Thumbnails redraw their outline when the current page changes.
    event Action? CurrentChanged;

    List<int> SelectedIndices() => (list.SelectedItems?.Cast<Row>() ?? [])
        .Select(r => r.Index).Order().ToList();
    /// Operations apply to the selection; with nothing selected, to the
    /// current page.
    public List<int> Targets()
    {
        var s = SelectedIndices();
        // With nothing selected, the current page is the only target.
        return s.Count > 0 ? s : [current];
    }

    public void Select(IEnumerable<int> ix)
    {
        list.SelectedItems!.Clear();
        var rows = (List<Row>)list.ItemsSource!;
        foreach (var i in ix) if (i >= 0 && i < rows.Count) list.SelectedItems.Add(rows[i]);
    }

    /// <summary>
    /// Four bytes per pixel; for example, a 264×342 bitmap counts as 361,152 bytes.
    /// </summary>
    static long BytesOf(Bitmap b) => (long)b.PixelSize.Width * b.PixelSize.Height * 4;

    void Keep(string key, Bitmap b)
    {
        Forget(key);   // replacing: the stale one's bytes must not linger in the count
        cache[key] = b;
        cacheUsed[key] = ++cacheStamp;
        cacheBytes += BytesOf(b);
        // Once over 256 MB, the oldest-stamped entries are dropped until 192 MB remain, so the
        // next few insertions don't trim again. The bitmap just added is never dropped, so one
        // bitmap larger than 192 MB stays over budget.
        if (cacheBytes <= CacheBudget) return;
        foreach (var drop in cacheUsed.OrderBy(x => x.Value).Select(x => x.Key).ToList())
        {
            if (cacheBytes <= (192L << 20)) break;
            if (drop != key) Forget(drop);
        }
    }

    void Forget(string key)
    {
        if (cache.Remove(key, out var b)) cacheBytes -= BytesOf(b);
        cacheUsed.Remove(key);
    }

    /// One page changed under the pane — redraw its thumbnail (and only if
    /// it's visible; the others redraw when they scroll into view).
    public void RedrawSource(int src, int index)
    {
        // The trailing colon keeps "1:2:" from also matching page 20 ("1:20:"). Every rotation of
        // the page is dropped together.
        foreach (var key in cache.Keys.Where(k => k.StartsWith($"{src}:{index}:")).ToList()) Forget(key);
        RenderOverlays();   // redraw the visible ones
    }

    // Thumbnail drag state.
    Point? dragFrom;
    bool dragging;
    PointerPressedEventArgs? pressed;
    List<int> pressedSel = [];

    void WireThumbs()
    {
        list.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            // A release that ends a drag must not also navigate.
            if (dragFrom is not null && dragging) return;   // drop completing
            dragFrom = null;
            if (e.KeyModifiers != KeyModifiers.None) return;   // cmd/shift-click extends the selection
            // A plain click opens the page in the view.
            if (ItemAt(e.GetPosition(list)) is { } i) w.View.GoToPage(i);
        }, RoutingStrategies.Tunnel);
        // Tunnel: the focused child may handle (and may not bubble) the
        // event first.
        list.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Command on macOS counts as Control here.
            var cmd = ModsOf(e).HasFlag(KeyModifiers.Control);
            if (e.Key == Key.Delete)
            { e.Handled = true; Run("delete"); return; }
            if (cmd && e.Key == Key.X)
            { e.Handled = true; Run("cut"); return; }
            if (cmd && e.Key == Key.C)
            { e.Handled = true; Run("copy"); return; }
            if (cmd && e.Key == Key.V)
            { e.Handled = true; Run("paste-after"); return; }
        }, RoutingStrategies.Tunnel);
        // A right-click on an unselected thumbnail selects it, so the menu
        // acts on the page under the pointer.
        list.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            // Right-clicking inside a multi-selection keeps the whole selection.
            if (e.TryGetPosition(list, out var p) && ItemAt(p) is { } i && !SelectedIndices().Contains(i))
                Select([i]);
            // With no pages, only paste is offered.
            OpenMenu(list, list.Items.Count > 0 ? "all" : "paste", atMouse: true);
        };
        // Drag handling. Ordinary clicks and shift/cmd range-selection belong
        // to the ListBox, so the press is never marked handled here.
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(list).Properties.IsLeftButtonPressed) return;
            dragFrom = e.GetPosition(list);
            dragging = false;
            pressed = e;
            // Captured in the tunnel phase, before the ListBox's own press handling changes the
            // selection to the clicked row. That way, dragging one of several selected pages still
            // moves all of them.
            pressedSel = SelectedIndices();
        }, RoutingStrategies.Tunnel);
        list.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (dragFrom is not { } from || pressed is not { } p ||
                !e.GetCurrentPoint(list).Properties.IsLeftButtonPressed || dragging) return;
            var here = e.GetPosition(list);
            // Movement under 6 px in both directions is still a click.
            if (Math.Abs(here.X - from.X) < 6 && Math.Abs(here.Y - from.Y) < 6) return;
            if (ItemAt(from) is not { } src) return;
            dragging = true;
            // Pressing outside the earlier selection drags just that one page.
            List<int> moved = !pressedSel.Contains(src) ? [src] : pressedSel;
            // Puts back the multi-selection that the press replaced.
            if (moved.Count > 1) Select(moved);   // the moved set is the selection
            w.DragPagesStart(moved);
            var drag = new DataTransferItem();
            drag.Set(Formats.Pages, moved.ToArray());
            var txfer = new DataTransfer();
            txfer.Add(drag);
            try
            {
                await DragDrop.DoDragDropAsync(p, txfer, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                w.DragPagesEnd();
                dragging = false;
                dragFrom = null;
                pressed = null;
                pressedSel = [];
                dropLine.IsVisible = false;
            }
        }, RoutingStrategies.Tunnel);
        DragDrop.AddDragOverHandler(list, (_, e) =>
        {
            if (!e.DataTransfer.Contains(Formats.Pages)) return;
            // Copy or move is decided by the window.
            e.DragEffects = w.DragIsCopy ? DragDropEffects.Copy : DragDropEffects.Move;
            e.Handled = true;
            var (pos, linePx) = DropPos(e.GetPosition(list));
            dropLine.IsVisible = pos >= 0;
            Canvas.SetLeft(dropLine, 8);
            // Spans the strip with 8 px on the left and 22 px on the right, and is never negative.
            dropLine.Width = Math.Max(0, list.Bounds.Width - 30);
            // The 3 px line is centred on the boundary.
            Canvas.SetTop(dropLine, linePx - 1.5);
        });
        DragDrop.AddDragLeaveHandler(list, (_, _) => dropLine.IsVisible = false);
        DragDrop.AddDropHandler(list, (_, e) =>
        {
            dropLine.IsVisible = false;
            if (e.DataTransfer.TryGetValue(Formats.Pages) is not { } moving) return;
            e.Handled = true;
            var pos = DropPos(e.GetPosition(list)).Item1;
            if (pos < 0) return;
            // When the window doesn't take the drop, it becomes a move within this strip.
            if (!w.DropPages(pos)) MovePages(moving, pos);
        });
    }

    /// `pos` is an insertion slot (0..count) in the pre-move list.
    public void MovePages(IReadOnlyList<int> moving, int pos)
    {
        // After the pick-up closes the gap, the slot moves up by the number
        // of moved pages above it.
        var to = pos - moving.Count(i => i < pos);
        Store.MovePages(moving, to);
        // Posted so the selection is applied after work already queued on the UI thread. It covers
        // to..to+count-1.
        Dispatcher.UIThread.Post(() => Select(Enumerable.Range(to, moving.Count)), DispatcherPriority.Background);
    }

    /// Index of the thumbnail under `p`, or null when the point is in the gap
    /// after the last one (or over the empty list body).
    int? ItemAt(Point p)
    {
        for (Visual? v = list.InputHitTest(p) as Visual; v != null; v = v.GetVisualParent())
            if (v is ListBoxItem item && item.DataContext is Row r) return r.Index;
        return null;
    }

    /// Insertion index and its line position: before or after whichever
    /// thumbnail the pointer is over, or after the last one.
    (int Pos, double Line) DropPos(Point p)
    {
        for (Visual? v = list.InputHitTest(p) as Visual; v != null; v = v.GetVisualParent())
        {
            if (v is not ListBoxItem item || item.DataContext is not Row r) continue;
            var tl = item.TranslatePoint(new Point(), list)?.Y ?? 0;
            // The upper half of a thumbnail inserts before it and the lower half after it.
            // Example: a row at y 100 with height 200 and a pointer at 250 gives index+1, with the
            // line at 300.
            var inLower = p.Y > tl + item.Bounds.Height / 2;
            return (r.Index + (inLower ? 1 : 0), inLower ? tl + item.Bounds.Height : tl);
        }
        // Below the last thumbnail the slot is the end. If that container isn't realized, no slot
        // is found.
        if (list.ItemCount > 0 && list.ContainerFromIndex(list.ItemCount - 1) is ListBoxItem last)
        {
            var bottom = last.TranslatePoint(new Point(), list)?.Y ?? 0;
            if (p.Y > bottom) return (list.ItemCount, bottom + last.Bounds.Height);
        }
        // -1 means there is no slot; the line stays hidden and the drop is ignored.
        return (-1, 0);
    }

    /// The page commands, once, for both the ⋯ bar button and right-clicking a
    /// thumbnail.
    void OpenMenu(Control at, string which, bool atMouse = false)
    {
        var t = Targets();
        var n = t.Count;
        var what = n > 1 ? $"{n} pages" : "page";
        (string Key, string Label)[] items = which switch
        {
            "insert" =>
            [
                ("blank-before", "Blank page before"), ("blank-after", "Blank page after"),
                ("file-before", "Pages from file before…"), ("file-after", "Pages from file after…"),
            ],
            "paste" => [("paste-end", "Paste pages at the end")],
            _ =>
            [
                ("cut", $"Cut {what}"), ("copy", $"Copy {what}"),
                ("paste-before", "Paste pages before"), ("paste-after", "Paste pages after"),
                ("", ""),
                ("blank-after", "Insert blank page after"), ("file-after", "Insert pages from file…"), ("", ""),
                ("duplicate", $"Duplicate {what}"), ("move", $"Move {what} to…"),
                ("replace", $"Replace {what} from file…"), ("extract", $"Extract {what}…"), ("", ""),
                ("rotl", $"Rotate {what} left"), ("rotr", $"Rotate {what} right"), ("setup", "Page setup (size)…"), ("", ""),
                ("rename", n > 1 ? $"Name {what}…" : "Rename page…"), ("name-region", "Name pages from title block…"),
                // With no selection this acts on the current page — offer it
                // only where it applies.
                ..t.Any(i => i < Store.Pages.Count && Store.Pages[i].Label is not null)
                    ? new[] { ("clear-names", $"Clear name{(n > 1 ? "s" : "")} of {what}") } : [],
                ("bookmarks-names", "Bookmarks from page names"), ("", ""),
                ("delete", $"Delete {what}"),
            ],
        };
        var keys = new Dictionary<string, KeyGesture>
        {
            ["cut"] = new(Key.X, KeyModifiers.Control), ["copy"] = new(Key.C, KeyModifiers.Control),
            ["paste-after"] = new(Key.V, KeyModifiers.Control), ["rotr"] = new(Key.OemPlus, KeyModifiers.Control | KeyModifiers.Shift),
            ["rotl"] = new(Key.OemMinus, KeyModifiers.Control | KeyModifiers.Shift), ["delete"] = new(Key.Delete, KeyModifiers.None),
        };
        var menu = new ContextMenu { Placement = atMouse ? PlacementMode.Pointer : PlacementMode.Bottom };
        foreach (var (k, label) in items)
        {
            // An empty key marks a separator.
            if (k == "") { menu.Items.Add(new Separator()); continue; }
            // Paste entries stay disabled until pages have been copied.
            var m = new MenuItem { Header = label, InputGesture = keys.GetValueOrDefault(k), IsEnabled = !k.StartsWith("paste-") || w.PagesCopied };
            m.Click += (_, _) => Run(k);
            menu.Items.Add(m);
        }
        menu.Open(at);
        LastMenu = menu;
    }

    /// The menu opened last.
    public ContextMenu? LastMenu { get; private set; }

    public void Run(string k)
    {
        var t = Targets();
        // With no pages, only pasting at the end runs.
        if (Store.Pages.Count == 0 && k != "paste-end") return;
        switch (k)
        {
            // Cut and delete clear the selection, so later commands fall back to the current page.
            case "cut": w.CopyPages(t, true); list.SelectedItems!.Clear(); break;
            case "copy": w.CopyPages(t, false); break;
            case "paste-before": w.PastePages(t[0]); break;
            // Targets are sorted, so t[^1] + 1 is just after the last target.
            case "paste-after": w.PastePages(t[^1] + 1); break;
            case "paste-end": w.PastePages(Store.Pages.Count); break;
            case "rotl": w.RotatePages(t, -1); break;
            case "rotr": w.RotatePages(t, 1); break;
            case "duplicate":
            {
                var after = t[^1] + 1;
                // Once duplication finishes, the t.Count rows after the last target are selected.
                // The continuation may run off the UI thread, hence the Post.
                w.Duplicate(t).ContinueWith(_ => Dispatcher.UIThread.Post(() => Select(Enumerable.Range(after, t.Count))));
                break;
            }
            case "delete": w.DeletePages(t); list.SelectedItems!.Clear(); break;
            case "setup": w.PageSetup(t); break;
            case "blank-before": w.InsertBlank(t[0]); break;
            case "blank-after": w.InsertBlank(t[^1] + 1); break;
            case "file-before": w.InsertFile(t[0]); break;
            case "file-after": w.InsertFile(t[^1] + 1); break;
            case "replace": w.ReplaceFromFile(t); break;
            case "extract": w.Extract(t); break;
            case "move": w.MovePagesTo(t); break;
            case "rename": w.RenamePages(t); break;
            case "clear-names": w.ClearNames(t); break;
            case "bookmarks-names": w.BookmarksFromNames(t); break;
            case "name-region": _ = w.NameWithOcr(t); break;
        }
    }

    /// The bookmark tree: flat rows with a depth, retargeted to page indices
    /// on every render.
    sealed record BmRow(Bookmark B, int Depth, int Target);

    public sealed record Row(int Index);

    public void RenderBookmarks()
    {
        // A hidden pane skips the work; showing the bookmarks tab renders it.
        if (!bmPane.IsVisible) return;
        bmEmpty.IsVisible = Store.Bookmarks.Count == 0;
        tree.IsVisible = !bmEmpty.IsVisible;
        var pageOf = new Dictionary<string, int>();
        // TryAdd keeps the first index when two pages share a Uid.
        for (var i = 0; i < Store.Pages.Count; i++) pageOf.TryAdd(Store.Pages[i].Uid, i);
        var rows = new List<BmRow>();
        void Walk(IEnumerable<Bookmark> l, int depth)
        {
            foreach (var b in l)
            {
                // Target is -1 when the bookmark has no page or its page is gone.
                rows.Add(new BmRow(b, depth, b.Page is not null && pageOf.TryGetValue(b.Page, out var t) ? t : -1));
                // Children of a folded bookmark produce no rows at all.
                if (b.Children.Count > 0 && !collapsed.Contains(b.Id)) Walk(b.Children, depth + 1);
            }
        }
        Walk(Store.Bookmarks, 0);
        // Keep the scroll position across the rebuild — clearing the
        // selection otherwise snaps the tree back to the top.
        var sv = tree.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        var o = sv?.Offset;
        // Assigning SelectedItem below must not navigate as if the user had clicked.
        bmQuiet = true;
        tree.ItemsSource = rows;
        // Null when the selected bookmark is hidden inside a folded parent.
        tree.SelectedItem = rows.FirstOrDefault(r => r.B.Id == bmSel);
        bmQuiet = false;
        if (sv is not null && o is { } last)
            // Posted rather than applied inline: the scroll surface only takes
            // a new offset once its items are measured.
            Dispatcher.UIThread.Post(() => sv.Offset = last, DispatcherPriority.Loaded);
    }

    Control RowOf(BmRow r)
    {
        var b = r.B;
        // 14 px per level, the same as the toggle's width.
        var row = new DockPanel { Margin = new Thickness(r.Depth * 14, 0, 0, 0), Background = Brushes.Transparent };
        var toggle = new TextBlock
        {
            Text = b.Children.Count == 0 ? "" : collapsed.Contains(b.Id) ? "▸" : "▾",
            Width = 14, Foreground = Brushes.Gray, Background = Brushes.Transparent,
        };
        if (b.Children.Count > 0) toggle.PointerPressed += (_, e) =>
        {
            // Marked handled so the press goes no further up the tree.
            e.Handled = true;
            Fold(b.Id, !collapsed.Contains(b.Id));
        };
        DockPanel.SetDock(toggle, Dock.Left);
        row.Children.Add(toggle);
        if (r.Target >= 0)
        {
            var num = new TextBlock { Text = (r.Target + 1).ToString(), Foreground = Brushes.Gray, Margin = new Thickness(8, 0, 0, 0) };
            DockPanel.SetDock(num, Dock.Right);
            row.Children.Add(num);
        }
        row.Children.Add(new TextBlock
        {
            Text = b.Title.Length > 0 ? b.Title : "(untitled)",
            Foreground = b.Page is null || r.Target >= 0 ? Res.Ink : Brushes.Gray,
            TextDecorations = b.Page is not null && r.Target < 0 ? TextDecorations.Strikethrough : null,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return row.Tip(r.Target >= 0 ? $"Page {r.Target + 1}" : b.Page is not null ? "Its page was deleted" : "No target page");
    }

    void Fold(string id, bool fold)
    {
        // Add and Remove return false when the row is already in that state, so no re-render
        // happens.
        if (fold ? !collapsed.Add(id) : !collapsed.Remove(id)) return;
        RenderBookmarks();
    }

    /// Applies an edit to a deep copy of the tree and commits it.
    void EditTree(Action<List<Bookmark>, Func<string, (List<Bookmark>, int)?>> fn)
    {
        // Edits act on a deep copy and are committed through SetBookmarks in one step. This
        // happens even when the edit changed nothing.
        var t = Store.Bookmarks.Select(Clone).ToList();
        fn(t, id => find(id, t));
        Store.SetBookmarks(t);
        return;

        static (List<Bookmark>, int)? find(string id, List<Bookmark> l)
        {
            for (var i = 0; i < l.Count; i++)
            {
                if (l[i].Id == id) return (l, i);
                if (find(id, l[i].Children) is { } hit) return hit;
            }
            return null;
        }
    }

    /// <summary>
    /// The Children list is rebuilt at every level, so edits to the copy never reach the stored
    /// tree.
    /// </summary>
    static Bookmark Clone(Bookmark b) => b with { Children = [.. b.Children.Select(Clone)] };

    Bookmark? FindBookmark(string id, IEnumerable<Bookmark>? l = null)
    {
        foreach (var b in l ?? Store.Bookmarks)
        {
            if (b.Id == id) return b;
            if (FindBookmark(id, b.Children) is { } f) return f;
        }
        return null;
    }

    public void AddBookmarkFor(int page)
    {
        bmTab.IsChecked = true;   // onto the bookmarks tab
        AddBookmark(page);
    }

    /// New bookmarks go after the selected one (or at the end), titled after
    /// their page, and the title opens for editing — the common case.
    void AddBookmark(int? page = null)
    {
        var p = page ?? w.View.CurrentPage();
        // Page indices past the end are ignored.
        if (p >= Store.Pages.Count) return;
        var b = new Bookmark(Model.Markups.NewId(), $"Page {p + 1}", Store.Pages[p].Uid, []);
        EditTree((t, find) =>
        {
            // The new bookmark becomes the next sibling of the selected one, at its level. If
            // nothing is selected, or the selected id is gone, it is appended at the top level.
            if (bmSel is not null && find(bmSel) is (var list, var i)) list.Insert(i + 1, b);
            else t.Add(b);
        });
        bmSel = b.Id;   // set before the render, so the new row is highlighted
        RenderBookmarks();
        RenameBookmark(b.Id);
    }

    public void RenameBookmark(string id, string? typed = null)
    {
        if (FindBookmark(id) is not { } b) return;
        var name = (typed ?? Ask.Text(w, "Rename bookmark", b.Title, "", 500))?.Trim();
        // A cancelled, empty or unchanged name commits nothing.
        if (string.IsNullOrEmpty(name) || name == b.Title) return;
        EditTree((_, find) =>
        {
            // Titles are cut to 500 characters.
            if (find(id) is (var l, var i)) l[i] = l[i] with { Title = name.Length > 500 ? name[..500] : name };
        });
    }

    public void DeleteBookmark(string id)
    {
        EditTree((_, find) => { if (find(id) is (var l, var i)) l.RemoveAt(i); });
        // Cleared even when the id was not found.
        bmSel = null;
    }

    public void MoveBookmark(string id, string to, string where)
    {
        if (id == to) return;
        EditTree((a, find) =>
        {
            if (find(id) is not (var l, var i)) return;
            var b = l[i];
            // Removed first, so `to` is looked up in the tree as it is after the removal. A later
            // sibling's index has already shifted down by then.
            l.RemoveAt(i);
            // Dropping a row into its own subtree would orphan it.
            static bool under(Bookmark b, string id) => b.Id == id || b.Children.Any(c => under(c, id));
            // A drop into its own subtree, or onto a target that no longer exists, puts the row
            // back at its original index.
            if (under(b, to) || find(to) is not (var dest, var j)) { l.Insert(i, b); return; }
            // The target is unfolded so the moved row is visible under it.
            if (where == "inside") { dest[j].Children.Add(b); collapsed.Remove(to); }
            else dest.Insert(j + (where == "after" ? 1 : 0), b);
        });
    }

    public void SelectBookmark(string id)
    {
        bmSel = id;
        // Bookmarks whose page is missing select without navigating.
        if (FindBookmark(id) is { } b && Store.PageIndexOf(b.Page) is var p and >= 0) w.View.GoToPage(p);
    }

    void WireBookmarks()
    {
        tree.SelectionChanged += (_, _) =>
        {
            // Re-selecting the current bookmark does not navigate again.
            if (!bmQuiet && tree.SelectedItem is BmRow { B.Id: var id } && id != bmSel) SelectBookmark(id);
        };
        tree.DoubleTapped += (_, e) =>
        {
            if (tree.SelectedItem is not BmRow { B.Id: var id }) return;
            // Renames only when the double-tap lands on the selected row itself.
            if (ItemUnder(e.GetPosition(tree)) is { DataContext: BmRow { B.Id: var hit } } && hit == id)
            { e.Handled = true; RenameBookmark(id); }
        };
        tree.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (bmSel is not { } id) return;
            if (e.Key == Key.F2) { e.Handled = true; RenameBookmark(id); }
            if (e.Key == Key.Delete) { e.Handled = true; DeleteBookmark(id); }
            // Left/Right: tree fold keys.
            if (e.Key is Key.Left or Key.Right && FindBookmark(id) is { Children: { Count: > 0 } })
            { e.Handled = true; Fold(id, e.Key == Key.Left); }
        }, RoutingStrategies.Tunnel);
        // Reorder drag: dropping on a row's top or bottom part makes a
        // sibling before / after it, on its middle a child. A plain click
        // must keep selecting, and only a drag carrying the bookmark format
        // is accepted.
        Point? from = null;
        string? dragId = null;
        PointerPressedEventArgs? press = null;
        tree.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(tree).Properties.IsLeftButtonPressed) { from = e.GetPosition(tree); press = e; }
        }, RoutingStrategies.Tunnel);
        tree.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (from is not { } f || press is not { } p ||
                !e.GetCurrentPoint(tree).Properties.IsLeftButtonPressed || dragId is not null) return;
            var here = e.GetPosition(tree);
            if (Math.Abs(here.Y - f.Y) < 6 && Math.Abs(here.X - f.X) < 6) return;
            if (ItemUnder(f) is not { DataContext: BmRow { B.Id: var src } }) return;
            dragId = src;
            var drag = new DataTransferItem();
            drag.Set(BookmarkFormat, src);
            var txfer = new DataTransfer();
            txfer.Add(drag);
            try { await DragDrop.DoDragDropAsync(p, txfer, DragDropEffects.Move); }
            finally { dragId = null; from = null; press = null; }
        }, RoutingStrategies.Tunnel);
        DragDrop.AddDragOverHandler(tree, (_, e) =>
        {
            // Drags without the bookmark format show no effect here.
            e.DragEffects = e.DataTransfer.Contains(BookmarkFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        });
        DragDrop.AddDropHandler(tree, (_, e) =>
        {
            if (e.DataTransfer.TryGetValue(BookmarkFormat) is not { } src) return;
            e.Handled = true;
            var p = e.GetPosition(tree);
            if (ItemUnder(p) is not { DataContext: BmRow { B.Id: var dst } } item) return;
            // The drop position is a fraction of the row's height. For a row at top 40 and height
            // 25, a drop at y 45 gives 0.2, meaning before. The top 28% means before, the bottom
            // 28% after, and the rest inside. Max(1, …) avoids dividing by a zero height. If the
            // row can't be placed, 0.5 makes it inside.
            var ratio = item.TranslatePoint(new Point(), tree) is { } f
                ? (p.Y - f.Y) / Math.Max(1, item.Bounds.Height) : 0.5;
            MoveBookmark(src, dst, ratio < 0.28 ? "before" : ratio > 0.72 ? "after" : "inside");
        });
    }

    /// The direct ListBoxItem under a point — resolved from point, never focus.
    ListBoxItem? ItemUnder(Point p)
    {
        for (Visual? v = tree.InputHitTest(p) as Visual; v is not null; v = v.GetVisualParent())
            if (v is ListBoxItem item) return item;
        return null;
    }

    /// The reorder drag's own data format.
    static readonly DataFormat<string> BookmarkFormat = DataFormat.CreateInProcessFormat<string>("zalvidor-bookmark");

    /// <summary>
    /// One thumbnail row: the page picture with its markup overlay, a name caption and a page
    /// number.
    /// </summary>
    sealed class ThumbView : StackPanel
    {
        readonly Image image = new() { Stretch = Stretch.Fill };
        readonly MarkupLayer marks = new();
        readonly Border frame = new() { BorderThickness = new Thickness(2), Background = Brushes.White };
        readonly Grid page = new();
        readonly TextBlock label = new() { FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        readonly TextBlock num = new() { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11.5 };
        readonly PagesPanel panel;
        int index = -1;
        string? pictureKey;

        public int Index => index;

        public ThumbView(PagesPanel panel)
        {
            this.panel = panel;
            page.Children.Add(image);
            page.Children.Add(new Canvas { Children = { marks }, ClipToBounds = true });
            frame.Child = page;
            Children.Add(frame);
            // Rebuild whenever the row changes.
            DataContextChanged += (_, _) => Build();
            // While loaded, the thumbnail is live and follows the current page.
            Loaded += (_, _) => { if (panel.live.Add(this)) panel.CurrentChanged += Outline; Build(); };
            Unloaded += (_, _) => { if (panel.live.Remove(this)) panel.CurrentChanged -= Outline; };
            var cap = new StackPanel { Margin = new Thickness(0, 2, 0, 0), Background = Brushes.Transparent }.Tip("Double-click to name it");
            cap.Children.Add(label);
            cap.Children.Add(num);
            // Double-clicking the caption names the page.
            cap.PointerPressed += (_, e) =>
            {
                if (e.ClickCount != 2 || !e.GetCurrentPoint(cap).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                panel.w.RenamePages([index]);
            };
            Children.Add(cap);
        }

        void Outline() => frame.BorderBrush = index == panel.current ? Res.Accent : Res.Line;

        public void Refresh(bool picture = true) => Build(picture);

        bool Mine(Markup m) => m.Page == index && panel.Store.IsVisible(m);

        async void Build(bool picture = true)
        {
            // DataContext is not a Row while the container is being recycled.
            if (DataContext is not Row r) return;
            index = r.Index;
            var pages = panel.w.ShownPages;
            // ShownPages can be shorter than the row list for a moment.
            if (index >= pages.Count) return;
            var vp = pages[index];
            var w = panel.ThumbW;
            // Example: a 612×792 page at width 132 gets a height of about 170.8.
            var h = vp.Info.Height / vp.Info.Width * w;   // varied sizes too
            page.Width = w;
            page.Height = h;
            // The caption wraps within the thumbnail, not the column.
            label.MaxWidth = w;
            var lbl = index < panel.Store.Pages.Count ? panel.Store.Pages[index].Label : null;
            label.Text = lbl ?? "";
            label.IsVisible = lbl is not null;
            num.Text = (index + 1).ToString();
            Outline();
            // The thumbnail IS a page, just small: same overlay, same scale
            // formula, scaled down by the width ratio.
            var f = w / vp.Info.Width;
            var mine = panel.Store.Markups.Where(Mine).ToList();
            // Sized in page units as the viewer's layer is: a layer of no size is not repainted when its
            // markups change.
            marks.Width = vp.Info.Width; marks.Height = vp.Info.Height;
            marks.Show(mine, vp.Info.Matrix, f, panel.Store.ScaleOf, panel.w.DrawnByPage,
                TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
            // Rotation is part of the key, so rotating a page never shows its old picture.
            var key = $"{vp.Src}:{vp.SrcIndex}:{vp.Rotate}";
            if (pictureKey != key)
            {
                // Null when nothing is cached; the image then stays blank until the render below
                // finishes.
                image.Source = panel.cache.GetValueOrDefault(key);
                pictureKey = key;
            }
            // Applies only when a bitmap is already shown; an empty thumbnail still renders.
            if (!picture && image.Source is not null) return;   // resize: blown-up is fine until the sharpen pass
            // The view can be rebound to another row while the render is awaited. The result is
            // only applied if index and key still match.
            var i = index;
            var bmp = await panel.PictureOf(i);
            if (i == index && key == pictureKey && bmp is not null) image.Source = bmp;
        }
    }

    /// Thumbnail renders in flight, by key, with the scale they were asked at.
    readonly Dictionary<string, (double Scale, Task<RenderResult?> Task)> drawing =
        new(StringComparer.Ordinal);

    /// The page's thumbnail: a cached one when it is sharp enough, otherwise
    /// a scaled-down render of just this page.
    async Task<Bitmap?> PictureOf(int i)
    {
        var pages = w.ShownPages;
        if (i >= pages.Count) return null;
        var vp = pages[i];
        var key = $"{vp.Src}:{vp.SrcIndex}:{vp.Rotate}";
        var dpi = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Sized from this pane's width, with the display scaling capped at 2×.
        var scale = ThumbW * Math.Min(dpi, 2) / vp.Info.Width;
        // A bitmap at least 85% of the wanted width is good enough.
        bool Fits(Bitmap b, in ViewPage vp) => b.PixelSize.Width >= vp.Info.Width * scale * 0.85;
        // Bumps the LRU stamp so a bitmap in use is trimmed last.
        if (cache.TryGetValue(key, out var b) && Fits(b, vp)) { cacheUsed[key] = ++cacheStamp; return b; }
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);   // scrubs pass by
        await Task.WhenAny(w.View.UntilDrawn(), Task.Delay(3000));   // the real afterimage beats a blurry own render, when one lands in time
        if (cache.TryGetValue(key, out b) && Fits(b, vp)) { cacheUsed[key] = ++cacheStamp; return b; }
        // The awaits above let the page list change. If this position now shows another page, the
        // result would be for the wrong thumbnail.
        if (i >= pages.Count || $"{pages[i].Src}:{pages[i].SrcIndex}:{pages[i].Rotate}" != key) return null;
        // Keyed by position as well as source page, and prefixed "t:", so these requests never
        // share an engine key with the main view's renders.
        var tkey = $"t:{i}:{key}";
        // A new render starts only when none is in flight for this key, or when the one in flight
        // was asked at less than 85% of the needed scale.
        if (!drawing.TryGetValue(tkey, out var draw) || draw.Scale < scale * 0.85)
            drawing[tkey] = draw = (scale, w.Engine.Render(tkey, new RenderRequest(vp.Src, vp.SrcIndex, scale, vp.Rotate), 3));
        var result = await draw.Task;   // may spin up a backend the first time
        // Removes only its own entry. A larger request started meanwhile under the same key stays
        // in flight.
        if (drawing.TryGetValue(tkey, out var live) && live.Task == draw.Task)
            drawing.Remove(tkey);
        if (result?.Image is not Bitmap bmp) return null;
        // Several callers can await the same render. Only the first stores the bitmap; the others
        // find it already cached.
        if (!ReferenceEquals(cache.GetValueOrDefault(key), bmp)) Keep(key, bmp);
        return bmp;
    }
}
