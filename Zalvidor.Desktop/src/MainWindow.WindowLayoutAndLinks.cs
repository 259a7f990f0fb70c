/*
 * Builds the main window's control tree in code and turns a point on a page into a link action.
 * InitializeComponent stacks a title bar, ribbon, three-panel body and status bar in a four-row
 * grid, using controls held elsewhere in the class, and saves splitter widths when a drag ends.
 * InitLinks must run after it, because it casts Content to that root grid before adding the peek
 * layer. LinkAt asks LinkTargetAt for a LinkDesc, checking link markups first and then links in
 * the page text. It wraps the result so a click opens a URL, jumps to a page or opens a peek.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>
    /// Each splitter sits in the column between the two panels it resizes, columns 2 and 4. Widths
    /// are stored with the invariant culture so they read back the same under any locale.
    /// </summary>
    void InitializeComponent()
    {
        Title = "ZALVIDOR"; Width = 1400; Height = 900; MinWidth = SideMax; MinHeight = 480;
        Background = Res.Bg; Foreground = Res.Ink; FontFamily = Res.UiFont; FontSize = 13;
        DragDrop.SetAllowDrop(this, true);
        UseLayoutRounding = true;

        var root = new Grid { RowDefinitions = new RowDefinitions("40,74,*,26") };

        // ---- Title bar (40px) ----
        var top = new DockPanel { Background = Res.Bar, LastChildFill = false };
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0),
            FontWeight = FontWeight.SemiBold, Foreground = Res.BarInk,
            Inlines = new InlineCollection { new Run("◧") { Foreground = new SolidColorBrush(Color.Parse("#ff6b5f")) }, new Run(" Yet Another PDF") },
        };

        top.Children.Add(title.Dock(Dock.Left));

        top.Children.Add(RibbonTabs.Dock(Dock.Left));

        var quickAccess = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 10, 0),
            Children = { BtnUndo, BtnRedo, BtnSave, BtnMore, BtnPanel },
        };
        top.Children.Add(quickAccess.Dock(Dock.Right));
        root.Children.Add(top);

        // ---- Ribbon (74px) ----
        var ribbonBar = new Border
        {
            Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = RibbonHost },
        };
        Grid.SetRow(ribbonBar, 1); root.Children.Add(ribbonBar);

        // ---- Body: left panel | viewer | side panel (symmetric) ----
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition(64, GridUnitType.Pixel));
        body.ColumnDefinitions.Add(LeftCol);
        body.ColumnDefinitions.Add(LeftSplitCol);
        body.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 200 });
        body.ColumnDefinitions.Add(SideSplitCol);
        body.ColumnDefinitions.Add(SideCol);

        Grid.SetColumn(LeftSplit, 2); body.Children.Add(LeftSplit);
        Grid.SetColumn(SideSplit, 4); body.Children.Add(SideSplit);
        LeftSplit.DragCompleted += (_, _) => AppSettings.Set("pmk.leftWidth", LeftCol.ActualWidth.ToString("F0", CultureInfo.InvariantCulture));
        SideSplit.DragCompleted += (_, _) => AppSettings.Set("pmk.sideWidth", SideCol.ActualWidth.ToString("F0", CultureInfo.InvariantCulture));

        Grid.SetRow(body, 2); root.Children.Add(body);
        var quickBorder = new Border { Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        var quickScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        quickScroll.Content = QuickAccess;
        quickBorder.Child = quickScroll;
        body.Children.Add(quickBorder);
        LeftPanel.ClipToBounds = Side.ClipToBounds = true;
        Grid.SetColumn(LeftPanel, 1); body.Children.Add(LeftPanel);

        var viewCell = ActiveCell;
        Grid.SetColumn(Panes, 3); body.Children.Add(Panes);

        TabDropLayer.Children.Add(TabDropLine);

        DocTabsBar.Child = TabStrip;
        var newDoc = new Button
        {
            Content = "+", FontSize = 17, Padding = new Thickness(8, 0, 8, 2), Margin = new Thickness(0, 0, 0, 2),
            VerticalAlignment = VerticalAlignment.Bottom, Foreground = Res.Muted,
        }.Cls("ribbon", "small").Tip("New document: a blank page of the size you choose");
        newDoc.Click += (_, _) => NewDocument();
        TabStrip.Content = new Panel
        {
            Height = TabRowH,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { DocTabs, newDoc } },
                TabDropLayer,
            },
        };
        viewCell.Children.Add(DocTabsBar.Dock(Dock.Top));
        Empty.Children.Add(new TextBlock { Text = "Open a PDF to start marking up", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        Empty.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            Children = { new TextBlock { Text = "Drop a PDF here, " }, EmptyOpen, new TextBlock { Text = ", or " }, EmptySample, new TextBlock { Text = "." } },
        });
        Empty.Children.Add(new TextBlock
        {
            Text = "Rendering by PDFium (native), on several threads at once. Markups are saved as standard PDF annotations.",
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Res.Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        });
        ViewHost.Children.Add(Empty);
        viewCell.Children.Add(ViewHost);
        Panes.Children.Add(viewCell);

        Grid.SetColumn(Side, 5);

        // ---- Side panel: tab strip + content ----
        var sideArea = new DockPanel();
        sideArea.Children.Add(SideTabs.Dock(Dock.Top));
        sideArea.Children.Add(SideHost);
        Side.Child = sideArea;
        body.Children.Add(Side);

        // ---- Status bar ----
        var status = new Border { Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        var bar = new DockPanel { Margin = new Thickness(10, 0), LastChildFill = false };
        bar.Children.Add(StatusCoords.Dock(Dock.Right));
        bar.Children.Add(SnapContentPill.Dock(Dock.Right));
        bar.Children.Add(SnapMarkupsPill.Dock(Dock.Right));
        bar.Children.Add(StatusHint.Dock(Dock.Left));
        SnapMarkupsPill.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(SnapMarkupsPill).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            SetSnap(true, !SnapMarkups);
        };
        SnapContentPill.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(SnapContentPill).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            SetSnap(false, !SnapContent);
        };
        ShowSnap();
        status.Child = bar;
        Grid.SetRow(status, 3); root.Children.Add(status);

        Content = root;
    }

    /// <summary>Popup layer covering the window, used for link peeks.</summary>
    void InitLinks()
    {
        var rootGrid = (Grid)Content!;
        // Math.Max keeps the span at least 1, and spanning every row lets the layer cover the
        // whole window above the other children.
        Grid.SetRowSpan(peekLayer, Math.Max(1, rootGrid.RowDefinitions.Count));
        peekLayer.ZIndex = 100;
        rootGrid.Children.Add(peekLayer);
        peek = new Peek(new PeekHost(this), peekLayer, this);
    }

    /// How a click on a link should behave: shown inline (peek), or performed (go / open).
    sealed record LinkDesc(string Label, PeekTarget? Peek, Action? Open, string? MarkupId = null);

    /// <summary>
    /// A URL wins over a page. The page is zero-based but shown one-based, so page 2 reads "page
    /// 3". With no URL and a null or negative page, the result is null.
    /// </summary>
    LinkDesc? Describe(string? url, int? page, double? atX = null, double? atY = null, string? markupId = null)
    {
        if (url != null)
        {
            return new LinkDesc("Link: " + url + " · click to open", null, () =>
            {
                // The address is checked when the link is clicked, not when it is described.
                if (!Sanitize.LinkUrl().IsMatch(url))
                {
                    Notice("Not opened (not a web address): " + url);
                    return;
                }

                // During a scripted run the link is only reported, never opened.
                if (Script.Running) { Notice("(scripted run) would open " + url); return; }

                try { Shell.Open(url); } catch (Exception e) { Notice("Could not open " + url + ": " + e.Message); }
            }, markupId);
        }

        return page is >= 0
            ? new LinkDesc($"Link: page {page + 1} · click to peek, Ctrl+click to go there", new PeekTarget((int)page, atX, atY), null, markupId) : null;

    }

    void GoToTarget(PeekTarget t)
    {
        // A target with a Y value is revealed as a zero-size box at (AtX or 0, Y); without one,
        // only the page is shown.
        if (t.AtY is { } y)
            viewer.Reveal(t.Page, new Box(t.AtX ?? 0, y, t.AtX ?? 0, y));
        else
            viewer.GoToPage(t.Page);
    }

    LinkDesc? LinkTargetAt(int page, Pt p)
    {
        // Walking from the end lets the last-added markup win where link areas overlap. Edges
        // count as hits.
        for (int i = store.Markups.Count - 1; i >= 0; i--)
        {
            var m = store.Markups[i];
            if (m.Page != page || m.Type != MarkupType.Link || m.Link == null) continue;
            var r = Model.Markups.Bbox(m.Points);
            if (p.X >= r.X0 && p.X <= r.X1 && p.Y >= r.Y0 && p.Y <= r.Y1)
                return Describe(m.Link.Url, m.Link.Page is { } dp ? store.PageIndexOf(dp) : null, markupId: m.Id);
        }
        var text = TextOf(page);
        var l = text != null ? TextGeom.LinkAt(text, p) : null;
        // Text links on a page index beyond the page list are ignored.
        if (l == null || page >= store.Pages.Count) return null;

        var src = store.Pages[page].Src;
        if (l.Page == null) return Describe(l.Url, null);
        // The target page itself, else the page whose earlier content it was.
        int dest = store.Pages.FindIndex(q => q.Src == src && q.Index == l.Page);
        if (dest < 0) dest = store.Pages.FindIndex(q => q.Was != null && q.Was.Src == src && q.Was.Index == l.Page);
        if (dest >= 0) return Describe(null, dest, l.AtX, l.AtY);


        // This falls back to a page whose earlier content came from another source. Its Map shifts
        // coordinates, e.g. Map {0.5, 10, 20} and x = 100 give 60. With no match, outerDest is -1
        // and Describe returns null.
        int outerDest = store.Pages.FindIndex(q => q.Was != null && q.Was.Src != src && q.Was.Index == l.Page);
        var through = outerDest >= 0 ? store.Pages[outerDest].Was!.Map : null;
        double? at = l.AtX, aty = l.AtY;
        if (through != null) { if (at is { } x) at = through[0] * x + through[1]; if (aty is { } y) aty = through[0] * y + through[2]; }
        return Describe(null, outerDest, at, aty);
    }

    public LinkInfo? LinkAt(int page, Pt p)
    {
        var d = LinkTargetAt(page, p);
        return d == null ? null : new LinkInfo(d.Label, (at, direct) =>
        {

            // URL links open on any click. A direct click closes every peek and navigates, while
            // other clicks open a peek at the pointer.
            if (d.Open is { } open) { open(); return; }
            var t = d.Peek;
            if (t is not null)
                if (direct) { peek?.CloseFrom(0); GoToTarget(t); }
                else peek?.Open(t, at);
        }, d.MarkupId);
    }
}
