/*
 * Builds and drives the main window's document tab strip and routes its global keyboard shortcuts.
 * CloseTab removes a tab, resets the view when none remain and then closes the engine documents.
 * RenderTabs rebuilds every pill from the tabs list on each call and wires pointer and drag
 * handlers that share the tabDrag field with TabDragMove and TabDragEnd for reordering, tearing
 * out or moving tabs to the other pane. OnKey lets text boxes, the pages panel and the active tool
 * take keys before it dispatches shortcuts, with macOS Command counted as Control through ModsOf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    async Task CloseTab(DocTab t)
    {
        if (!await ConfirmClose(t)) return;
        var at = tabs.IndexOf(t);
        // The index is taken after the confirmation await, so a tab that has left the list by then
        // is ignored.
        if (at < 0) return;
        KeepView(t);
        // A side view or review that uses this tab's document or any of its source documents is
        // closed before the tab goes away.
        if (SideActive && (SideUses(t.Result.DocId) || t.Sources.Any(SideUses)))
            CloseSide();
        if (review is { Active: true } && (review.Uses(t.Result.DocId) || t.Sources.Any(review.Uses) || t == shown))
            review.Close();
        tabs.RemoveAt(at);
        if (shown == t)
        {
            shown = null;
            // The neighbour at the same index is shown, or the new last tab: closing index 2 of
            // three shows index 1, and closing index 0 shows the new index 0.
            if (tabs.Count > 0)
                Show(tabs[Math.Min(at, tabs.Count - 1)]);
            else
            {
                // With no tabs left, the viewer, ribbon, image caches and store are all cleared so
                // nothing of the closed document stays on screen.
                peek?.CloseFrom(0);
                viewer.SetPages([], false, null, null);
                viewer.IsVisible = false;
                Empty.IsVisible = true;
                Title = "ZALVIDOR";
                ribbon.SetPage(0, 0, null);
                store.Images.Clear();
                pictures.Clear();
                drawnByPage = [];
                store.Reset(new(), new(), null, null, null, null, null);
                if (LeftOpen) pagesPanel.Render();
            }
        }
        RenderTabs();
        // Engine documents are closed only after the strip is rebuilt: first the tab's result
        // document, then each source.
        await engine.Close(t.Result.DocId);
        foreach (var source in t.Sources)
            await engine.Close(source);
    }

    /// <summary>
    /// Every call discards and recreates all pills, so each handler captures its own tab; only tabs
    /// in the active pane get a pill, while the bar stays visible whenever any tab exists.
    /// </summary>
    void RenderTabs()
    {
        NormalizePanes();
        DocTabs.Children.Clear();
        DocTabsBar.IsVisible = tabs.Count > 0;
        foreach (var t in tabs.Where(InActivePane))
        {
            var active = t == shown;
            var close = new Button { Content = "×", Padding = new Thickness(4, 0, 4, 1), FontSize = 15, Foreground = Res.Muted }
                .Cls("ribbon", "small").Tip("Close (Ctrl+W)");
            close.Click += async (_, e) => { e.Handled = true; await CloseTab(t); };
            var content = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            content.Children.Add(close);
            // A bullet before the name marks a tab with unsaved changes.
            content.Children.Add(new TextBlock { Text = (IsDirty(t, store, shown) ? "• " : "") + t.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200 });
            // The active pill is 2 pixels taller, has a 2-pixel accent top border and a -1 bottom
            // margin so it overlaps the strip's lower edge.
            var pill = new Border
            {
                Child = content,
                Height = active ? 29 : 27,
                Margin = new Thickness(0, 0, 2, active ? -1 : 0),
                Padding = new Thickness(10, 0, 3, 0),
                BorderBrush = active ? Res.Accent : Res.Line,
                BorderThickness = new Thickness(1, active ? 2 : 1, 1, 0),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Background = active ? Res.Panel : Res.TabIdle,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Res.Hand
            }.Tip(t.Path);
            // A left release shows the tab unless TabDragEnd reports that it finished a real drag.
            pill.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left && !TabDragEnd(e)) Show(t); };
            pill.ContextRequested += (_, e) => { e.Handled = true; TabMenu(t).Open(pill); };
            pill.PointerMoved += (_, e) => TabDragMove(e);
            // Losing capture cancels the drag: the state is cleared, the drop line is hidden and
            // pill opacity is restored.
            pill.PointerCaptureLost += (_, _) =>
            {
                if (tabDrag == null) return;
                tabDrag = null;
                TabDropLine.IsVisible = false;
                foreach (Control c in DocTabs.Children) c.Opacity = 1;
            };
            DragDrop.SetAllowDrop(pill, true);
            DispatcherTimer? rest = null;
            // Holding dragged pages over another tab for 500 ms switches to it; each pill has its
            // own timer, restarted on enter and stopped on leave.
            DragDrop.AddDragEnterHandler(pill, (_, e) =>
            {
                if (!e.DataTransfer.Contains(Formats.Pages) || t == shown) return;
                rest?.Stop();
                rest = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                rest.Tick += (_, _) => { rest.Stop(); Show(t); };
                rest.Start();
            });
            DragDrop.AddDragLeaveHandler(pill, (_, _) => rest?.Stop());
            DragDrop.AddDragOverHandler(pill, (_, e) =>
            {
                if (!e.DataTransfer.Contains(Formats.Pages)) return;
                e.DragEffects = DragDropEffects.Copy;
                e.Handled = true;
            });
            pill.PointerPressed += async (_, e) =>
            {
                var p = e.GetCurrentPoint(pill).Properties;
                if (p.IsMiddleButtonPressed) { await CloseTab(t); return; }
                // Presses on the close button start no drag; the drag record keeps the start X
                // relative to DocTabs.
                if (!p.IsLeftButtonPressed || e.Source is Visual v && v.FindAncestorOfType<Button>(true) != null) return;
                tabDrag = new() { Tab = t, X = e.GetPosition(DocTabs).X };
                e.Pointer.Capture(pill);
            };
            t.TabElement = pill;
            DocTabs.Children.Add(pill);
        }
        var act = shown?.TabElement;
        // Scrolling waits until layout, and the parent check skips a pill that a later rebuild has
        // already removed.
        if (act != null)
            Dispatcher.UIThread.Post(() => { if (ReferenceEquals(act.Parent, DocTabs)) act.BringIntoView(); }, DispatcherPriority.Loaded);
        RenderOtherTabs();
    }

    void TabDragMove(PointerEventArgs e)
    {
        var d = tabDrag;
        if (d == null) return;
        var x = e.GetPosition(DocTabs).X;
        // A drag begins only after 6 pixels of movement, so small jitters still count as clicks.
        if (!d.On && Math.Abs(x - d.X) < 6) return;
        d.On = true;
        var els = DocTabs.Children.ToList();
        // The target is the first pill whose midpoint lies right of the pointer, else the end:
        // with pills spanning 0–100 and 102–202, a pointer at 120 gives index 1.
        var j = els.FindIndex(el => x < el.Bounds.X + el.Bounds.Width / 2);
        d.To = j < 0 ? els.Count : j;
        foreach (Control c in els) c.Opacity = ReferenceEquals(c, d.Tab.TabElement) ? .55 : 1;
        // The drop line sits 3 pixels left of the target pill, or at the right edge of the last
        // pill when dropping at the end.
        var p = d.To >= els.Count
            ? (els.Count > 0 ? els[^1].TranslatePoint(new(els[^1].Bounds.Width - 1, 0), TabDropLayer) : null)
            : els[d.To].TranslatePoint(new(-3, 0), TabDropLayer);
        if (p is { } q)
        {
            Canvas.SetLeft(TabDropLine, q.X);
            Canvas.SetTop(TabDropLine, 3);
            TabDropLine.Height = Math.Max(0, TabDropLayer.Bounds.Height - 3);
            TabDropLine.IsVisible = true;
        }
        // Within 24 pixels of either edge the strip scrolls 12 pixels per move event.
        var x2 = e.GetPosition(TabStrip).X;
        if (x2 < 24) TabStrip.Offset = new(Math.Max(0, TabStrip.Offset.X - 12), 0);
        else if (x2 > TabStrip.Bounds.Width - 24) TabStrip.Offset = new(TabStrip.Offset.X + 12, 0);
    }

    // Releasing outside the window tears the tab out into its own window when
    // more than one tab is open; releasing over the other strip moves it there.
    bool TabDragEnd(PointerEventArgs e)
    {
        var d = tabDrag;
        tabDrag = null;
        TabDropLine.IsVisible = false;
        // A release with no started drag returns false so the pill's release handler treats it as
        // a click.
        if (d == null || !d.On) return false;
        var p = e.GetPosition(this);
        if (p.X < 0 || p.Y < 0 || p.X > Bounds.Width || p.Y > Bounds.Height)
        {
            // With a single tab, a release outside the window falls through to the reorder logic.
            if (tabs.Count > 1)
            {
                foreach (Control c in DocTabs.Children) c.Opacity = 1;
                TearOut(d.Tab, this.PointToScreen(p) - new PixelPoint(60, 12));
                return true;
            }
        }
        if (OverOtherTabs(p))
        {
            foreach (Control c in DocTabs.Children) c.Opacity = 1;
            MoveToGroup(d.Tab, split);
            return true;
        }
        var act = tabs.Where(InActivePane).ToList();
        var from = act.IndexOf(d.Tab);
        if (from >= 0 && d.To >= 0)
        {
            // d.To counts the dragged tab, so it shifts down when moving right: in A,B,C dragging
            // A to index 3 gives 2, past the end of B,C, so A goes after C.
            var to = d.To > from ? d.To - 1 : d.To;
            act.RemoveAt(from);
            var after = to < act.Count ? act[to] : null;
            tabs.Remove(d.Tab);
            // Positions are mapped back into the full tabs list, which also holds the other pane's
            // tabs, by inserting before the following pane tab or after the pane's last one.
            var at = after != null ? tabs.IndexOf(after) : act.Count > 0 ? tabs.IndexOf(act[^1]) + 1 : tabs.Count;
            tabs.Insert(Math.Clamp(at, 0, tabs.Count), d.Tab);
        }
        RenderTabs();
        return true;
    }

    void SyncUndo()
    {
        BtnUndo.IsEnabled = store.CanUndo;
        BtnRedo.IsEnabled = store.CanRedo;
    }

    /// <summary>
    /// On macOS Command is added as Control so shortcut checks match; callers then strip Meta.
    /// </summary>
    internal static KeyModifiers ModsOf(KeyEventArgs e) => OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta)
        ? e.KeyModifiers | KeyModifiers.Control
        : e.KeyModifiers;

    bool CtrlShiftRotate(KeyEventArgs e)
    {
        var m = ModsOf(e) & ~KeyModifiers.Meta;
        // Only exactly Ctrl+Shift with plus or minus rotates, by +1 or -1, the pages the panel
        // targets.
        if (shown == null || m != (KeyModifiers.Shift | KeyModifiers.Control)) return false;
        var dir = e.Key is Key.Add or Key.OemPlus ? 1 : e.Key is Key.Subtract or Key.OemMinus ? -1 : 0;
        if (dir == 0) return false;
        RotatePages(pagesPanel.Targets(), dir);
        return true;
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        // A disabled window swallows every key.
        if (!IsEnabled) { e.Handled = true; return; }
        // Text boxes and the pages panel handle their own keys; the panel's rotate keys are here.
        if (e.Source is TextBox) return;
        // Rotation is checked before the pages panel focus test so it still works while the panel
        // has focus.
        if (CtrlShiftRotate(e)) { e.Handled = true; return; }
        if (pagesPanel.IsKeyboardFocusWithin) return;
        // When a document is shown, the active tool gets the key first.
        if (shown != null && tools.Key(e)) { e.Handled = true; return; }
        var m = ModsOf(e) & ~KeyModifiers.Meta;
        var cmd = m.HasFlag(KeyModifiers.Control);
        switch (e.Key)
        {
            case Key.F when cmd: OpenSearch(); break;
            case Key.H when cmd: OpenReplace(); break;
            case Key.P when cmd: Print(); break;
            case Key.O when cmd: OpenDialog(); break;
            case Key.S when cmd: if (shown != null) SavePdf(m.HasFlag(KeyModifiers.Shift)); break;
            case Key.W when cmd: if (shown != null) CloseTab(shown); break;
            case Key.Tab when cmd && tabs.Count > 1:
                // Shift adds Count-1, which steps back by one: with three tabs and the first
                // shown, Ctrl+Shift+Tab gives (0+2)%3, the last tab.
                Show(tabs[(tabs.IndexOf(shown!) + (m.HasFlag(KeyModifiers.Shift) ? tabs.Count - 1 : 1)) % tabs.Count]); break;
            case Key.W when m == KeyModifiers.None: viewer.FitWidth(); break;          // W = fit width; F = fit page
            case Key.F when m == KeyModifiers.None: viewer.FitPage(); break;
            // Zoom steps are a factor of 1.25 in each direction.
            case Key.Add or Key.OemPlus when !cmd: viewer.SetZoom(viewer.Zoom * 1.25); break;
            case Key.Subtract or Key.OemMinus when !cmd: viewer.SetZoom(viewer.Zoom / 1.25); break;
            case Key.Home when cmd: viewer.GoToPage(0); break;
            case Key.End when cmd: viewer.GoToPage(viewer.Pages.Count - 1); break;
            case Key.OemCloseBrackets when cmd:
                ArrangeSelection(m.HasFlag(KeyModifiers.Shift) ? StackMove.Front : StackMove.Forward); break;
            case Key.OemOpenBrackets when cmd:
                ArrangeSelection(m.HasFlag(KeyModifiers.Shift) ? StackMove.Back : StackMove.Backward); break;
            case Key.PageDown: viewer.Step(1); break;
            case Key.PageUp: viewer.Step(-1); break;
            // Unmatched keys leave the event unhandled for other handlers.
            default: return;
        }
        e.Handled = true;
    }
}
