using Avalonia.Controls;
using Avalonia.Input;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    // Shows or hides the rail and the sash; the width of the rail goes back to what was kept.
    private void ShowSide(bool open)
    {
        ShowColumn(SideCol, SideSplitCol, SideSplit, open, "pmk.sideWidth",
            SideDefault, SideMin, SideMax);
        this.Side.IsVisible = open;
    }

    /// <summary>A rounded snap pill: a bordered label with a tooltip.</summary>
    private static Border SnapPill(string text, string tip)
    {
        var pill = new Border
        {
            CornerRadius = new(10), BorderThickness = new(1),
            Padding = new(8, 1, 8, 1), Margin = new(6, 0, 0, 0),
            Background = Avalonia.Media.Brushes.Transparent,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        pill.Child = new TextBlock
        {
            Text = text, FontSize = 11,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        return pill.Tip(tip);
    }

    // The two states of a pill: the line border and muted text when off, the accent when on.
    private void ShowSnap()
    {
        (Border pill, bool on)[] pills = [(SnapMarkupsPill, SnapMarkups), (SnapContentPill, SnapContent)];
        foreach (var (pill, on) in pills)
        {
            pill.BorderBrush = on ? Res.Accent : Res.Line;
            ((TextBlock)pill.Child!).Foreground = on ? Res.Accent : Res.Muted;
        }
    }

    /// <summary>A flat button drawn as a link.</summary>
    private static Button LinkButton(string text) => new()
    {
        Content = text, Padding = new(0), Margin = new(0),
        Background = Avalonia.Media.Brushes.Transparent,
        BorderThickness = new(0), Foreground = Res.Accent, Cursor = Res.Hand,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom
    };

    /// <summary>Moves a tab into the other tab group; with no split yet, the split is
    /// created in the given direction.</summary>
    private void MoveToGroup(DocTab t, SplitWay way)
    {
        if (!tabs.Contains(t)) return;
        bool single = split == SplitWay.None;
        if (single)
        {
            if (tabs.Count < 2) return;                     // one tab only: no split to make
            // Only the active pane is kept without a split, so every pane is reset here before one
            // tab is flipped out.
            foreach (var x in tabs) x.Pane = activePane;    // all current tabs start in the active panel
        }
        // Panes are 0 and 1, so this flips 0 to 1 and 1 to 0.
        int P = 1 - t.Pane;                                  // the panel the tab goes to
        if (t == shown)
        {
            var nb = tabs.FirstOrDefault(x => x != t && x.Pane == t.Pane);
            if (nb == null)                                  // last tab: the other panel becomes the active one
            {
                t.Pane = P;
                activePane = P;
                // Only reached when already split: with no split every tab shares one pane, so
                // another tab is always found.
                NormalizePanes();
                LayOutPanes();
                RenderTabs();
                return;
            }
            Show(nb);                                        // the panel keeps a document on show
            // The switch can be turned down, and then the move is dropped so the panel is not left
            // without its document.
            if (shown != nb) return;                         // the switch did not happen: the tab stays too
            t.Pane = P;
            if (single) split = way;
            Show(t);
        }
        else
        {
            t.Pane = P;
            if (single) split = way;
            // A tab moved into the inactive panel is shown there at once.
            if (P != activePane) { otherShown = t; ShowOther(); }
            else if (otherShown == t) NormalizePanes();      // the shown tab left its panel
        }
        LayOutPanes();
        RenderTabs();
    }

    /// <summary>Puts every tab back into one group.</summary>
    private void MergeGroups(bool render = true)
    {
        if (split == SplitWay.None) return;
        split = SplitWay.None;
        foreach (var x in tabs) x.Pane = activePane;
        otherShown = null;
        // The second viewer and its pictures are emptied, since no tab is shown there any more.
        paneViewer.SetPages([], false);
        otherPictures.Clear();
        LayOutPanes();
        if (render) RenderTabs();
    }

    // ---- the other panel: its tab on show, from its own store ----
    private void ShowOther()
    {
        // The picture cache belongs to the previous document's store, so it is dropped before
        // another store is used.
        otherPictures.Clear();
        var t = otherShown;
        if (t == null || t.State == null)
        {
            paneViewer.SetPages([], false);                  // every tab of the panel closed
            return;
        }
        otherStore.UseState(t.State);
        paneViewer.SetMode(viewer.Mode, viewer.Cover);       // the shared view, mirrored
        paneViewer.SetPages(t.Pages, false);
        // Posted at Background priority so the zoom and scroll are applied after the new pages are
        // laid out, not to the empty viewer.
        if (t.View is { } v) Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            paneViewer.SetZoom(v.Z);
            paneViewer.Viewport.ScrollTo(v.X, v.Y);
        }, Avalonia.Threading.DispatcherPriority.Background);
        DrawOtherMarkups();
    }

    /// <summary>The visible markups of the other panel's store, drawn page by page over
    /// its pages.</summary>
    private void DrawOtherMarkups()
    {
        if (otherShown == null) return;
        var dpr = Dpr;
        var byPage = otherStore.Markups.Where(otherStore.IsVisible).GroupBy(m => m.Page)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<Markup>)g.ToList());
        foreach (var pv in paneViewer.Pages)
            pv.Markups.Show(byPage.GetValueOrDefault(pv.Info.Index, []), pv.Info.Matrix, paneViewer.Zoom,
                otherStore.ScaleOf, otherShown.DrawnByPage ?? NoneDrawnByPage, dpr);
    }

    private Avalonia.Media.Imaging.Bitmap OtherPictureOf(string id)
    {
        if (otherPictures.TryGetValue(id, out var b)) return b;
        if (!otherStore.Images.TryGetValue(id, out var a)) return null;
        // Decoded once per id and kept until the panel shows another document; an unknown id gives
        // null.
        return otherPictures[id] = Pictures.FromRgba(a.W, a.H, a.Data);
    }

    /// <summary>Rebuilds the tab row of the other panel; empty while the window is not
    /// split.</summary>
    private void RenderOtherTabs()
    {
        OtherTabs.Children.Clear();
        if (split == SplitWay.None) return;
        foreach (var t in tabs.Where(x => x.Pane != activePane))
        {
            bool sel = t == otherShown;
            var close = new Button
            {
                Content = "×",
                Padding = new(4, 0, 4, 1),
                FontSize = 15,
                Foreground = Res.Muted
            }.Cls("ribbon", "small").Tip("Close");
            // Marked handled so the click stops at the close button.
            close.Click += async (_, e) =>
            {
                e.Handled = true;
                await CloseTab(t);
            };

            var dock = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            dock.Children.Add(close);
            dock.Children.Add(new TextBlock
            {
                Text = (IsDirty(t, store, shown) ? "• " : "") + t.Name,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxWidth = 200,
                Foreground = Res.Muted
            });

            var border = new Border
            {
                Child = dock,
                Height = 27,
                Margin = new(0, 0, 2, 0),
                Padding = new(10, 0, 3, 0),
                BorderBrush = Res.Line,
                BorderThickness = new(1, sel ? 2 : 1, 1, 0),
                CornerRadius = new(6, 6, 0, 0),
                Background = sel ? Res.Panel : Res.TabIdle,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                Cursor = Res.Hand
            }.Tip(t.Path);

            // Only a left-button release shows the tab; a middle press closes it.
            border.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton == MouseButton.Left) Show(t);
            };
            border.PointerPressed += async (_, e) =>
            {
                if (e.GetCurrentPoint(border).Properties.IsMiddleButtonPressed) await CloseTab(t);
            };
            border.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                TabMenu(t).Open(border);
            };
            OtherTabs.Children.Add(border);
        }
    }

    private bool OverOtherTabs(Avalonia.Point inWindow)
    {
        if (split == SplitWay.None) return false;
        // TranslatePoint gives null when the bar is not in this window's tree, and then the point
        // counts as outside.
        var at = Avalonia.VisualExtensions.TranslatePoint(OtherTabsBar, new Avalonia.Point(), this);
        return at != null && new Avalonia.Rect(at.Value, OtherTabsBar.Bounds.Size).Contains(inWindow);
    }

    /// <summary>Lays out the tabs in one group or two: "one" merges, "h" splits
    /// horizontally, anything else vertically.</summary>
    public void TabGroups(string what)
    {
        if (what == "one")
        {
            if (split == SplitWay.None) { Notice("All documents are in one tab group"); return; }
            MergeGroups();
            return;
        }
        var way = what == "h" ? SplitWay.Horizontal : SplitWay.Vertical;
        // Already split: only the direction changes, and no tab moves.
        if (split != SplitWay.None) { split = way; LayOutPanes(); return; }
        if (shown == null || tabs.Count < 2)
        { Notice("Open two documents or more to put them in tab groups"); return; }
        MoveToGroup(shown, way);
    }

    /// <summary>The group commands of a tab's menu.</summary>
    private IEnumerable<MenuItem> GroupItems(DocTab t)
    {
        if (split == SplitWay.None)
        {
            yield return Item("New vertical tab group", () => MoveToGroup(t, SplitWay.Vertical), tabs.Count > 1);
            yield return Item("New horizontal tab group", () => MoveToGroup(t, SplitWay.Horizontal), tabs.Count > 1);
        }
        else
        {
            // The move keeps the current split direction.
            yield return Item("Move to other tab group", () => MoveToGroup(t, split), true);
            yield return Item("All documents in one tab group", () => MergeGroups(), true);
        }
    }

    /// <summary>Group commands for scripts: "merge" | "move N [h]" | "show N".</summary>
    public void ScriptGroup(string what)
    {
        var w = what.Split(' ');
        if (w[0] == "merge") { MergeGroups(); return; }
        // An index outside the tab list is ignored; any third word but "h" splits vertically.
        if (w[0] == "move" && int.TryParse(w.ElementAtOrDefault(1), out var i) && i >= 0 && i < tabs.Count)
            MoveToGroup(tabs[i], w.ElementAtOrDefault(2) == "h" ? SplitWay.Horizontal : SplitWay.Vertical);
        if (w[0] == "show" && int.TryParse(w.ElementAtOrDefault(1), out var j) && j >= 0 && j < tabs.Count) Show(tabs[j]);
    }

    /// <summary>The group state in one line: the layout, the panes with their tabs,
    /// the shown documents marked, the other panel's markup and page counts.</summary>
    public string DescribeGroups()
    {
        // The shown tab of each pane is put in brackets.
        if (split != SplitWay.None)
            return $"{split}, active group {activePane}: {string.Join(", ", tabs.Where(t => t.Pane == activePane).Select(t => t == shown ? "[" + t.Name + "]" : t.Name))} | other: {string.Join(", ", tabs.Where(t => t.Pane != activePane).Select(t => t == otherShown ? "[" + t.Name + "]" : t.Name))} (showing {otherStore.Markups.Count} markups, {paneViewer.Pages.Count} pages)";
        return "one group: " + string.Join(", ", tabs.Select(t => t.Name));
    }

    private static GridSplitter Splitter() => new()
    {
        Background = Avalonia.Media.Brushes.Transparent, ResizeDirection = GridResizeDirection.Columns,
        ResizeBehavior = GridResizeBehavior.PreviousAndNext, MinWidth = SplitW
    };

    /// <summary>The stored width of a rail or the bar: a float, clamped, the default when
    /// the key is unknown.</summary>
    private static double StoredWidth(string key, double def, double min, double max) =>
        double.TryParse(AppSettings.Get(key), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var w) ? Math.Clamp(w, min, max) : def;

    /// <summary>Opens or collapses a column: the rail or the bar, its sash next with it,
    /// the width kept under its own key and back by it.</summary>
    private static void ShowColumn(ColumnDefinition col, ColumnDefinition split, GridSplitter splitter,
        bool open, string key, double def, double min, double max)
    {
        // Limits are lifted before the width is set, or a collapse to 0 would be held at the old
        // MinWidth; the limits of an open column come back only after its width.
        col.MinWidth = 0;
        col.MaxWidth = double.PositiveInfinity;
        // A stored width outside the range is clamped: with max 600, a kept "900" opens at 600.
        col.Width = new(open ? StoredWidth(key, def, min, max) : 0);
        if (open)
        {
            col.MinWidth = min;
            col.MaxWidth = max;
        }

        split.Width = new(open ? SplitW : 0);
        splitter.IsVisible = open;
    }
}
