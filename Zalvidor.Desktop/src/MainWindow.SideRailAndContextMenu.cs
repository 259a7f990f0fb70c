using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>The toolbar's scale select, tracking the active page's scale.</summary>
    public void SyncScaleSelect()
    {
        // Raised while the items are rebuilt and reselected, so handlers that check syncingScale
        // can tell this from a user pick; finally lowers it even if a step throws.
        syncingScale = true;
        try
        {
            // The live page's scale (measurements come from the active page).
            PageScale sc = viewer.Pages.Count > 0
                ? store.ScaleFor(viewer.CurrentPage())
                : Model.Measure.DefaultScale;
            // A label such as "1:48" yields the ratio "48"; any label without the "1:" prefix
            // (e.g. "Calibrated") selects the "cal" item.
            string ratio = sc.Label.StartsWith("1:", StringComparison.Ordinal)
                ? sc.Label[2..] : "cal";
            scaleSel.Items.Clear();
            var ratios = Ratios.ToList();
            // A page ratio outside the presets gets its own item, so the selection below still
            // finds it.
            if (ratio != "cal" && !ratios.Contains(ratio)) ratios.Add(ratio);
            foreach (string r in ratios) scaleSel.Items.Add(new ComboBoxItem
            {
                Content = "1:" + r, Tag = r
            });
            // "cal" shows the current calibrated unit.
            scaleSel.Items.Add(new ComboBoxItem { Content = "Set scale for pages…", Tag = "set" });
            scaleSel.Items.Add(new ComboBoxItem
            {
                Content = sc.Label == "Calibrated" ? "Calibrated (" + ShortUnit(sc.Unit) + ")"
                    : "Calibrate…",
                Tag = "cal"
            });
            scaleSel.Items.Add(new ComboBoxItem { Content = "Units & precision…", Tag = "units" });
            // Cannot throw: ratio is either one of the listed ratios (appended above if missing)
            // or "cal", and both always have an item.
            scaleSel.SelectedItem = scaleSel.Items.OfType<ComboBoxItem>()
                .First(i => (string?)i.Tag == ratio);
        }
        finally { syncingScale = false; }
    }

    // Script-facing wrappers for the toolbar scale dialogs.
    public void ScriptSetScale() => SetScaleDialog();
    /// <summary>
    /// An unknown tag clears the selection instead of throwing.
    /// </summary>
    public void ScriptScalePick(string tag) =>
        scaleSel.SelectedItem = scaleSel.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag);

    public string CoordsText => StatusCoords.Text ?? "";

    /// <summary>A page's scale as the markup history dialog words it.</summary>
    public string DescribeScale(int page)
    {
        PageScale sc = store.ScaleFor(page);
        // Invariant "G6" keeps the text the same in every locale, e.g. 0.0138889 rather than a
        // comma decimal.
        return $"{sc.Label} {Model.Measure.UnitName(sc.Unit)} upp {sc.UnitsPerPoint.ToString("G6", System.Globalization.CultureInfo.InvariantCulture)} prec {sc.Precision?.ToString() ?? "-"} area {(sc.AreaUnit.HasValue ? Model.Measure.UnitName(sc.AreaUnit.Value) : "-")}";
    }

    public PagesPanel? PagesTab => pagesPanel;
    /// <summary>The pages of the document on screen (none without one).</summary>
    public IReadOnlyList<ViewPage> ShownPages => shown?.Pages ?? [];
    /// <summary>Markup ids the engine drew.</summary>
    public IReadOnlySet<string> DrawnByPage => drawnByPage;

    /// <summary>Whether the left Pages panel is open.</summary>
    public bool LeftOpen { get; private set; }

    /// <summary>Opens or closes the left Pages panel and remembers the choice.</summary>
    public void SetLeftOpen(bool open)
    {
        LeftOpen = open;
        ShowColumn(LeftCol, LeftSplitCol, LeftSplit, open, "pmk.leftWidth", LeftDefault, LeftMin, LeftMax);
        LeftPanel.IsVisible = open;
        AppSettings.Set("pmk.leftPanel", open ? "1" : "0");
        // Opening renders in full because SyncSide refreshes only overlays, and only while the
        // panel is open.
        if (open) pagesPanel.Render();
    }

    /// <summary>Builds the left Pages panel and the side panel's tab rail
    /// (Properties, Markups, Tools, Layers).</summary>
    void InitSide()
    {
        props = new PropertiesPanel(this);
        pagesPanel = new PagesPanel(this);
        LeftPanel.Child = pagesPanel;
        // A missing setting counts as open; only "0" keeps the panel closed.
        SetLeftOpen(AppSettings.Get("pmk.leftPanel") != "0");
        ShowSide(BtnPanel.IsChecked == true);
        viewer.PageChanged += i => pagesPanel.SetCurrent(i);
        markupsList = new MarkupsList(this);
        chestPanel = new ToolChestPanel(this);
        layersPanel = new LayersPanel(this);
        SideHost.Margin = new Thickness(0);
        (string id, string label, bool enabled)[] tabDefs =
        [
            ("props", "Properties", true), ("list", "Markups", true),
            ("chest", "Tools", true), ("layers", "Layers", true)
        ];
        foreach (var (id, label, enabled) in tabDefs)
        {
            // The Markups tab carries the markup count beside its label.
            object content;
            if (id == "list")
            {
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(new TextBlock { Text = label });
                head.Children.Add(listCount);
                content = head;
            }
            else content = label;
            var tab = new RadioButton
            {
                Content = content,
                GroupName = "side",
                IsEnabled = enabled,
                Padding = new Thickness(10, 7),
                Cursor = Res.Hand,
                Template = SideTabTemplate()
            }.Tip(enabled ? null : label + " (Not in the WPF build yet)");
            ToolTip.SetShowOnDisabled(tab, true);
            // IsCheckedChanged also fires on the tab being unchecked; only the newly checked one
            // switches content.
            tab.IsCheckedChanged += (_, _) => { if (tab.IsChecked == true) ShowSideTab(id); };
            sideTabs[id] = tab;
            SideTabs.Children.Add(tab);
        }
        // The remembered tab, or Properties.
        string? saved = AppSettings.Get("pmk.sideTab");
        // Indexing sideTabs throws on an unknown id, so a missing or unexpected saved value falls
        // back to Properties; checking the tab runs ShowSideTab.
        sideTabs[saved is "props" or "list" or "chest" or "layers" ? saved : "props"].IsChecked = true;
        // Each panel renders when it enters the visual tree, so one shown after changes catches
        // up.
        markupsList.AttachedToVisualTree += (_, _) => markupsList.Render();
        layersPanel.AttachedToVisualTree += (_, _) => layersPanel.Render();
        chestPanel.AttachedToVisualTree += (_, _) => chestPanel.Render();
        // A right-click release on the canvas opens the context menu.
        viewer.Viewport.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            // Tunnel routing lets this run before the canvas's own handlers; the event is marked
            // handled only when a menu opened.
            if (e.InitialPressMouseButton == MouseButton.Right && ContextMenuAt(e.GetPosition(viewer.Viewport)))
                e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    internal static IControlTemplate SideTabTemplate() =>
        new FuncControlTemplate<RadioButton>(new Selectors().BuildTab);

    void ShowSideTab(string id)
    {
        sideTab = id;
        SideHost.Content = id switch
        {
            "list" => markupsList,
            "chest" => chestPanel,
            "layers" => layersPanel,
            "compare" => review?.Panel,
            _ => props
        };
        // The compare tab is never remembered, which matches the restore list in InitSide.
        if (id != "compare") AppSettings.Set("pmk.sideTab", id);
    }

    /// <summary>Refreshes the side panels and the markup count.</summary>
    void SyncSide()
    {
        // Called before InitSide has built the panels; the null props marks that state.
        if (props is null) return;
        props.Sync();
        markupsList.Render();
        layersPanel.Render();
        if (LeftOpen) { pagesPanel.RenderOverlays(); pagesPanel.RenderBookmarks(); }
        listCount.Text = store.Markups.Count.ToString();
    }

    public PropertiesPanel? Props => props;
    public MarkupsList? List => markupsList;
    public ToolChestPanel? Chest => chestPanel;
    public LayersPanel? LayersTab => layersPanel;
    /// <summary>The context menu the last canvas press opened.</summary>
    public ContextMenu? LastMenu { get; private set; }
    /// <summary>The same call the live right-click handler makes.</summary>
    public bool ScriptMenu(Avalonia.Point at) => ContextMenuAt(at);
    // Selects a side-rail tab by its id.
    public void ScriptSide(string id) => sideTabs[id].IsChecked = true;

    /// <summary>The next free sequence after the model's markups of
    /// <paramref name="type"/>.</summary>
    public string NextSeq(MarkupType type) => PropertiesPanel.NextSeq(store, type);

    /// <summary>Arrange the selection (Stacking menu / ([ and ]) and announce the outcome.</summary>
    public void ArrangeSelection(StackMove how)
    {
        string? result = Stacking.Apply(store, how,
            id => drawnByPage.Contains(id),
            docId =>
            {
                var tab = tabs.FirstOrDefault(t => t.Result.DocId == docId);
                // Yields the document's native keys only when it has at least one; otherwise null.
                return tab is { Result.Native: { Count: > 0 } n } ? n.Keys.ToList() : null;
            });
        if (result is not null) Notice(result);
    }

    /// <summary>The canvas context menu: with a selection it offers the markup
    /// verbs; otherwise paste, the tools and the zoom.</summary>
    bool ContextMenuAt(Avalonia.Point at)
    {
        if (shown is null || viewer.Pages.Count == 0) return false;
        PageView? pv = viewer.PageAt(at);
        // Under the select tool, a right-click on a markup selects it.
        var hit = tools.Tool == "select" ? tools.MarkupUnder(at) : null;
        // A markup already in the selection is not reselected, so right-clicking one member of a
        // multi-selection keeps the rest.
        if (hit is { } pick && !store.IsSelected(pick.M.Id)) store.Select(pick.M.Id);
        // A callout arrow's part under the press picks that arrow.
        if (hit is { } lit && lit.M is { Type: MarkupType.Arrow } && lit.Item is { } part
            && store.Selection.Count == 1 && part.StartsWith("a:", StringComparison.Ordinal))
            tools.PickArrow((lit.M.Id, int.Parse(part[2..])));
        var sel = store.Selection;
        // The arrow verbs appear only for a callout with more than one tip; with a single tip the
        // plain Delete is offered.
        bool pickedArrow = sel.Count == 1 && tools.PickedArrow(sel[0]) is not null
            && Model.Markups.CalloutTips(sel[0]).Count > 1;
        // Collected when the menu opens; markups count as on the page when their X, Y anchor falls
        // inside the page's rectangle.
        var onPage = pv is not null ? store.Markups.Where(m => m.Page == pv.Info.Index).ToList() : new List<Markup>();
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        if (sel.Count > 0)
        {
            // Cut and Delete are disabled only when every selected markup is locked by
            // store.IsLocked; the lock toggle below reads the Locked flag instead.
            bool allStoreLocked = sel.All(store.IsLocked);
            bool allLocked = sel.All(x => x.Locked == true);
            // Copies the whole selection but removes only markups not flagged Locked.
            Item("Cut", () => { tools.Copy(); foreach (Markup x in sel.Where(x => x.Locked != true).ToList()) store.Remove(x.Id); }, "Ctrl+X", allStoreLocked);
            Item("Copy", tools.Copy, "Ctrl+C");
            Item("Paste", () => tools.Paste(false), "Ctrl+V");
            Item("Paste in Place", () => tools.Paste(true), "Ctrl+Shift+V");
            // An arrow under the cursor adds the compound verbs — delete that
            // arrow, or the whole callout.
            if (pickedArrow)
            {
                Item("Delete this arrow", () => tools.RemovePickedArrow(),
                     "Del", allStoreLocked);
                Item("Delete callout", tools.DeleteSelection, null, allStoreLocked);
            }
            else Item("Delete", tools.DeleteSelection, "Del", allStoreLocked);
            Sep();
            // Stacking.Names and Stacking.Keys must hold an entry for every StackMove value, or
            // building the menu throws.
            foreach (StackMove m in Enum.GetValues<StackMove>())
                Item(Stacking.Names[m], () => ArrangeSelection(m), Stacking.Keys[m], allStoreLocked);
            Sep();
            if (allLocked) Item("Unlock", () => store.UpdateMany(sel.Select(x => x.Id), x => x.Locked = false));
            else Item("Lock", () => store.UpdateMany(sel.Select(x => x.Id), x => x.Locked = true));
            Item("Properties…", () => ScriptSide("props"));
            Item("Deselect", () => tools.Escape(), "Esc");
        }
        else
        {
            Item("Paste", () => tools.Paste(false), "Ctrl+V");
            Item("Paste in Place", () => tools.Paste(true), "Ctrl+Shift+V");
            Item("Select all on this page", () =>
            {
                store.SetSelection(onPage.Select(x => x.Id).ToList());
                Notice($"{onPage.Count} markup{(onPage.Count == 1 ? "" : "s")} selected");
            }, null, onPage.Count == 0);
            Sep();
            Item("Select", () => tools.SetTool("select"), "V");
            Item("Hand", () => tools.SetTool("pan"), "H");
            Sep();
            Item("Zoom in", () => viewer.SetZoom(viewer.Zoom * 1.25), "+");
            Item("Zoom out", () => viewer.SetZoom(viewer.Zoom / 1.25), "−");
            Item("Fit width", viewer.FitWidth, "W");
            Item("Fit page", viewer.FitPage, "F");
        }
        menu.Open(viewer.Viewport);
        LastMenu = menu;
        return true;

        void Item(string label, Action run, string? keys = null, bool disabled = false)
        {
            var mi = new MenuItem { Header = label, IsEnabled = !disabled };
            if (MenuKeys(keys) is { } g) mi.InputGesture = g;
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }
        void Sep()
        {
            // Drop trailing separators, then add one unless the menu is empty.
            while (menu.Items.Count > 0 && menu.Items[^1] is Separator) menu.Items.RemoveAt(menu.Items.Count - 1);
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        }
    }

    /// <summary>A menu item's gesture from its displayed keys — "", "F2",
    /// "Ctrl+Shift+V", "Ctrl+0", "Del"; "−" maps to the actual minus key.</summary>
    static KeyGesture? MenuKeys(string? keys)
    {
        if (keys is null || keys.Length == 0) return null;
        var mods = KeyModifiers.None;
        var rest = keys;
        while (true)
        {
            // The length checks leave a bare "+" as the key: "Ctrl++" gives Control with "+".
            if (rest.StartsWith("Ctrl+", StringComparison.Ordinal) && rest.Length > 5)
            { mods |= KeyModifiers.Control; rest = rest[5..]; }
            else if (rest.StartsWith("Shift+", StringComparison.Ordinal) && rest.Length > 6)
            { mods |= KeyModifiers.Shift; rest = rest[6..]; }
            else break;
        }
        Key? k = rest switch
        {
            "+" => Key.OemPlus,
            "-" or "−" => Key.OemMinus,
            "[" => Key.OemOpenBrackets,
            "]" => Key.OemCloseBrackets,
            "Del" => Key.Delete,
            "Esc" => Key.Escape,
            _ => Enum.TryParse<Key>(rest, true, out var p) ? p : null
        };
        return k is null ? null : new KeyGesture(k.Value, mods);
    }

    /// <summary>Whether the side viewer is showing; it gates the split layout.</summary>
    public bool SideActive { get; private set; }

    void InitSideView()
    {
        sideViewer = new PageViewer(engine, "L");
        Pan.Attach(sideViewer);
        Pan.SetHand(sideViewer, true);
        // Zoom and page follow immediately.
        sideViewer.ZoomChanged += _ => Follow(sideViewer, false);
        sideViewer.PageChanged += _ => Follow(sideViewer, false);
        // Scrolling on either side follows soon, coalesced.
        sideViewer.Viewport.ScrollChanged += (_, _) => FollowSoon(sideViewer);
        viewer.ZoomChanged += _ => Follow(viewer, false);
        viewer.Viewport.ScrollChanged += (_, _) => FollowSoon(viewer);

        // The header: ×, the lock, the title.
        var close = new Button { Content = "×", Padding = new Thickness(8, 0), Margin = new Thickness(2) }.Cls("secondary").Tip("Close the side view");
        close.Click += (_, _) => CloseSide();
        sideLock.Click += (_, _) => SetLinked(sideLock.IsChecked == true);
        // Starts linked, which also brings the side view up to the page view.
        SetLinked(true);

        var head = new DockPanel { Background = Res.Panel, LastChildFill = true };
        // Right-docked children stack inward in add order, so × sits at the far right and the
        // title, added last, fills the rest.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(sideLock, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(sideLock);
        head.Children.Add(sideTitle);
        DockPanel.SetDock(head, Dock.Top);
        sideWrap.Children.Add(head);
        sideWrap.Children.Add(sideViewer);
        sideWrap.Background = Res.Bg;
        ViewHost.Children.Add(sideWrap);
        // Draws the side view above the page view in the shared host.
        sideWrap.ZIndex = 5;
        ViewHost.SizeChanged += (_, _) => LayOutSide();
    }

    /// <summary>Splits the view host: the side view on the left, the page view
    /// beside it; closed, the page view fills the host again.</summary>
    void LayOutSide()
    {
        if (!SideActive)
        {
            // The page view shares the host with the side view, so clearing the margin lets it
            // fill the host again.
            viewer.Margin = new Thickness(0);
            return;
        }
        const double sp = 6;
        // Half the host less the gap, never under 200: a host 1006 wide gives 500 for the side
        // view and a 506 left margin for the page view.
        double sw = Math.Max(200, (ViewHost.Bounds.Width - sp) / 2);
        sideWrap.Width = sw;
        viewer.Margin = new Thickness(sw + sp, 0, 0, 0);
    }

    void SetLinked(bool on)
    {
        sideLinked = on;
        sideLock.IsChecked = on;
        sideLock.Content = on ? "🔗 Linked" : "⛓ Not linked";
        sideLock.Tip(on ? "Linked: both sides move together. Click to move one side alone"
            : "Not linked: each side moves alone. Click to link them again (the left follows the page view)");
        // Relinking brings the other side up to the page view before the two move together.
        if (on) Follow(viewer, true);   // catch the target up first
    }
}
