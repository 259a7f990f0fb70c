using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>A link's target shown in a small window over the page, so it can be read without
/// leaving the place you are at. A page link clicked inside a peek opens the next peek beside
/// it; closing one closes every peek opened from it. Ctrl+click goes to the target.</summary>
public sealed class Peek(IPeekHost host, Canvas layer, Window owner)
{
    const double W = 460, H = 340, HeadH = 28;

    sealed class Card(Border root, PageViewer view, PeekTarget target)
    {
        public readonly Border Root = root;
        public readonly PageViewer View = view;
        public readonly PeekTarget Target = target;
    }

    readonly List<Card> cards = [];

    public bool IsOpen => cards.Count > 0;

    /// <summary>Closes the peek at <paramref name="level"/> and every one opened from it; 0 closes them all.</summary>
    public void CloseFrom(int level)
    {
        while (cards.Count > Math.Max(0, level))
        {
            var c = cards[^1];
            cards.RemoveAt(cards.Count - 1);
            layer.Children.Remove(c.Root);
            c.View.SetPages([]);
        }
    }

    /// <summary>Opens a peek on <paramref name="t"/> beside <paramref name="at"/>, a point of the main view.</summary>
    public void Open(PeekTarget t, Point at) => Open(t, host.Viewer.Viewport.TranslatePoint(at, layer) ?? at, 0);

    void Open(PeekTarget t, Point at, int level)
    {
        CloseFrom(level);
        var pages = host.ShownPages;
        if (t.Page < 0 || t.Page >= pages.Count) return;
        var view = new PageViewer(host.Engine, "K" + level);
        Pan.Attach(view);
        Pan.SetHand(view, true);
        var close = new Button { Content = "×", Padding = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center }
            .Cls("secondary").Tip("Close (Esc)");
        var go = new Button { Content = "Go there", Padding = new Thickness(8, 0), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center }
            .Cls("secondary").Tip("Show this place in the page view");
        var head = new DockPanel
        {
            Height = HeadH, Background = Res.Panel, Cursor = new Cursor(StandardCursorType.SizeAll),
            Children = { close.Dock(Dock.Right), go.Dock(Dock.Right),
                new TextBlock { Text = $"Page {t.Page + 1}", Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold } },
        };
        var root = new Border
        {
            Width = W, Height = H, Background = Res.Bg, BorderBrush = Res.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), ClipToBounds = true, BoxShadow = BoxShadows.Parse("0 4 16 0 #44000000"),
            Child = new DockPanel { Children = { head.Dock(Dock.Top), view } },
        };
        var card = new Card(root, view, t);
        cards.Add(card);
        close.Click += (_, _) => CloseFrom(cards.IndexOf(card));
        go.Click += (_, _) => { CloseFrom(0); host.GoTo(t); };
        root.KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; CloseFrom(cards.IndexOf(card)); } };
        DragBy(head, root);
        view.LayoutChanged += () => Draw(view);
        view.ZoomChanged += _ => Draw(view);
        ClickLinks(card);

        // Beside the link, kept inside the window.
        double lw = Math.Max(W, owner.Bounds.Width), lh = Math.Max(H, owner.Bounds.Height);
        Canvas.SetLeft(root, Math.Clamp(at.X + 12, 0, lw - W));
        Canvas.SetTop(root, Math.Clamp(at.Y + 12, 0, lh - H));
        layer.Children.Add(root);
        view.SetPages(pages, place: v =>
        {
            v.FitWidth();
            if (t.AtY is { } y) v.Reveal(t.Page, new Box(t.AtX ?? 0, y, t.AtX ?? 0, y));
            else v.GoToPage(t.Page);
        });
    }

    void Draw(PageViewer view)
    {
        foreach (var pv in view.Pages) host.DrawMarkups(pv.Markups, pv.Info.Index, view.Zoom);
    }

    /// <summary>A click (not a drag) on a link inside the peek: a page opens the next peek, Ctrl goes there, a web link opens.</summary>
    void ClickLinks(Card card)
    {
        var vp = card.View.Viewport;
        Point? down = null;
        vp.AddHandler(InputElement.PointerPressedEvent, (_, e) => down = e.GetPosition(vp), RoutingStrategies.Tunnel, handledEventsToo: true);
        vp.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            var at = e.GetPosition(vp);
            if (e.InitialPressMouseButton != MouseButton.Left || down is not { } d || Math.Abs(at.X - d.X) + Math.Abs(at.Y - d.Y) > 4) return;
            down = null;
            if (card.View.PageAt(at) is not { } pv || host.LinkAt(pv.Info.Index, card.View.ToPage(pv, at)) is not var (_, target, go)) return;
            e.Handled = true;
            if (target is null) { go?.Invoke(); return; }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)) { CloseFrom(0); host.GoTo(target); return; }
            Open(target, vp.TranslatePoint(at, layer) ?? at, cards.IndexOf(card) + 1);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>The header moves the peek.</summary>
    void DragBy(Control head, Border root)
    {
        Point? from = null;
        head.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(head).Properties.IsLeftButtonPressed) return;
            from = e.GetPosition(layer);
            e.Pointer.Capture(head);
            e.Handled = true;
        };
        head.PointerMoved += (_, e) =>
        {
            if (from is not { } f) return;
            var p = e.GetPosition(layer);
            MoveBy(root, p.X - f.X, p.Y - f.Y);
            from = p;
        };
        head.PointerReleased += (_, e) => { from = null; e.Pointer.Capture(null); };
    }

    static void MoveBy(Border root, double dx, double dy)
    {
        Canvas.SetLeft(root, Canvas.GetLeft(root) + dx);
        Canvas.SetTop(root, Canvas.GetTop(root) + dy);
    }

    /// <summary>One line per open peek: its target, where it sits, its zoom and the page in view.</summary>
    public IEnumerable<string> Describe() => cards.Select((c, i) => string.Create(CultureInfo.InvariantCulture,
        $"{i + 1}: page {c.Target.Page + 1}{(c.Target.AtY is { } y ? $" y {y:F0}" : "")} at {Canvas.GetLeft(c.Root):F0},{Canvas.GetTop(c.Root):F0} zoom {c.View.Zoom:F2} showing page {c.View.CurrentPage() + 1}"));

    Card Top => cards[^1];

    /// <summary>For scripts: the wheel turned by <paramref name="d"/> notches over a point of the
    /// layer; the peek under it scrolls (down for a positive turn).</summary>
    public void ScriptWheel(double x, double y, double d)
    {
        if (cards.LastOrDefault(c => Inside(c, x, y)) is not { } c) return;
        c.View.Viewport.ScrollToVerticalOffset(c.View.Viewport.VerticalOffset + d * 50);
    }

    static bool Inside(Card c, double x, double y) =>
        x >= Canvas.GetLeft(c.Root) && x <= Canvas.GetLeft(c.Root) + W && y >= Canvas.GetTop(c.Root) && y <= Canvas.GetTop(c.Root) + H;

    /// <summary>For scripts: a left drag in the top peek from one point of the layer to another.
    /// Started on the header it moves the peek; on the page it pans the view.</summary>
    public string ScriptDrag(double x0, double y0, double x1, double y1)
    {
        var c = Top;
        if (!Inside(c, x0, y0)) return "outside the peek";
        if (y0 <= Canvas.GetTop(c.Root) + HeadH) { MoveBy(c.Root, x1 - x0, y1 - y0); return ScriptPlace(c); }
        var vp = c.View.Viewport;
        vp.ScrollTo(vp.HorizontalOffset - (x1 - x0), vp.VerticalOffset - (y1 - y0));
        return string.Create(CultureInfo.InvariantCulture, $"panned to {vp.HorizontalOffset:F0},{vp.VerticalOffset:F0}");
    }

    /// <summary>For scripts: moves the top peek; answers where it now sits.</summary>
    public string ScriptMove(double dx, double dy)
    {
        MoveBy(Top.Root, dx, dy);
        return ScriptPlace(Top);
    }

    static string ScriptPlace(Card c) => string.Create(CultureInfo.InvariantCulture, $"at {Canvas.GetLeft(c.Root):F0},{Canvas.GetTop(c.Root):F0}");

    /// <summary>For scripts: "in", "out", "width", "page" or a zoom factor, for the top peek.</summary>
    public void ScriptZoom(string how)
    {
        var v = Top.View;
        switch (how)
        {
            case "in": v.SetZoom(v.Zoom * 1.25); break;
            case "out": v.SetZoom(v.Zoom / 1.25); break;
            case "width": v.FitWidth(); break;
            case "page": v.FitPage(); break;
            default: v.SetZoom(double.Parse(how, CultureInfo.InvariantCulture)); break;
        }
    }
}
