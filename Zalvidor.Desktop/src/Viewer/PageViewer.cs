using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Viewer;

/// <summary>
/// The page view: continuous or single-spread, with crisp vector detail over a whole-page base.
/// </summary>
public sealed class PageViewer : Panel
{
    /// <summary>
    /// Shared by all viewers, so each one gets its own tag (":v1", ":v2", and so on). Cancellation
    /// then matches on that suffix and never reaches another viewer's renders.
    /// </summary>
    static int viewers;
    readonly EngineClient engine;
    readonly string kp;
    /// <summary>Owner marker on this viewer's render keys, so it cancels only its own renders.</summary>
    readonly string tag;
    public List<PageView> Pages { get; private set; } = new();
    public ViewMode Mode { get; private set; }
    public bool Cover { get; private set; }
    public double Zoom { get; private set; } = 1;
    /// <summary>
    /// The identity of a rendering: same source, source page and rotation give the same pixels. It
    /// also forms the part of every tile key before the first '|'.
    /// </summary>
    static string KeyOf(ViewPage p) => $"{p.Src}:{p.SrcIndex}:{p.Rotate}";
    List<List<PageView>> spreads = new();

    public readonly Scroller Viewport;
    readonly Canvas pagesEl = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    int shownSpread;
    int lastPage = -1;
    readonly DispatcherTimer renderTimer, quickTimer;
    bool inLayout;
    bool relayoutDue;
    bool fitDue;
    Action<PageViewer>? placeDue;

    public event Action<int>? PageChanged;
    public event Action<double>? ZoomChanged;
    public event Action? LayoutChanged;

    /// <summary>
    /// Pixel cap for one base. A 612×792 page gives Cap = sqrt(6e6 / 484704) ≈ 3.52, or about
    /// 2153×2786 pixels.
    /// </summary>
    const double MaxBasePx = 6_000_000;
    /// <summary>
    /// A page qualifies for a full-size base only once the view wants at least a quarter of its
    /// cap. At a cap of 3.52, that is a device scale of 0.88.
    /// </summary>
    const double FullFrom = 0.25;
    const int MaxFullPages = 4;
    public const double MinZoom = 0.1, MaxZoom = 16;
    /// <summary>
    /// Measured in viewport heights. Pages up to three views above or below keep their base, but
    /// only those within one view get new renders.
    /// </summary>
    const double KeepMargin = 3;
    /// <summary>
    /// Continuous scrolling keeps restarting the render timer. Without the forced pass after
    /// ScrollRenderMaxWait, nothing new would be drawn until scrolling stopped.
    /// </summary>
    const int ScrollRenderDelay = 30, ScrollRenderMaxWait = 100;
    const int TileSize = 128;
    const double Pad = 24, Gap = 18;
    readonly Stopwatch sinceRender = Stopwatch.StartNew();
    bool renderPosted;

    public PageViewer(EngineClient engine, string keyPrefix = "")
    {
        this.engine = engine; kp = keyPrefix; tag = $":v{++viewers}";
        Viewport = new Scroller
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = pagesEl, Focusable = true,
        };
        Children.Add(Viewport);
        renderTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(90) };
        renderTimer.Tick += (_, _) => { renderTimer.Stop(); RenderVisible(); };
        quickTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
        quickTimer.Tick += (_, _) => { quickTimer.Stop(); Quick(); };
        Viewport.ScrollChanged += (_, e) =>
        {
            // A change in viewport size needs a relayout. inLayout ignores the resize caused by
            // our own UpdateLayout, and relayoutDue collapses a burst of changes into one posted
            // Relayout.
            if (e.ViewportDelta != Vector.Zero && !inLayout && !relayoutDue)
            {
                relayoutDue = true;
                Dispatcher.UIThread.Post(() => { relayoutDue = false; Relayout(keepCentre: true); });
            }
            TrackPage();
            ScheduleQuick();
            ScheduleRender();
            if (sinceRender.ElapsedMilliseconds >= ScrollRenderMaxWait && !renderPosted)
            {
                renderPosted = true;
                Dispatcher.UIThread.Post(() => { renderPosted = false; RenderVisible(scrolling: true); }, DispatcherPriority.Default);
            }
        };
        // Tunnel routing sees the wheel before anything below the scroller, so the custom easing
        // and spread stepping run first.
        Viewport.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
    }

    /// <summary>For scripts that drive the display: a fixed device pixel ratio in place of the window's.</summary>
    public static double? ScriptedDpr;
    /// <summary>Device pixels per logical pixel – 3 at most.</summary>
    double Dpr => ScriptedDpr ?? Math.Min(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1, 3);
    bool Continuous => Mode is ViewMode.Continuous or ViewMode.FacingContinuous;
    bool Facing => Mode is ViewMode.Facing or ViewMode.FacingContinuous;
    /// <summary>
    /// Falls back to Bounds before the scroller has been measured. The floor of 1 keeps the fit and
    /// fraction divisions finite.
    /// </summary>
    double VW => Math.Max(1, Viewport.ViewportWidth > 0 ? Viewport.ViewportWidth : Bounds.Width);
    double VH => Math.Max(1, Viewport.ViewportHeight > 0 ? Viewport.ViewportHeight : Bounds.Height);
    public Canvas PagesCanvas => pagesEl;

    public void SetPages(IReadOnlyList<ViewPage> pages, bool keepView = false, int? focus = null, Action<PageViewer>? place = null)
    {
        // Read before Pages is replaced, while CurrentPage still refers to the old document.
        int keepIndex = focus ?? (keepView ? CurrentPage() : 0);
        var old = Pages;
        // Same page, same rendering: keep it up while its new render runs, instead of
        // blanking every page to the background and drawing back.
        var reuse = old.GroupBy(p => KeyOf(p.Data)).ToDictionary(g => g.Key, g => new Queue<PageView>(g));
        Pages = pages.Select(vp =>
        {
            var pv = new PageView(vp);
            if (reuse.TryGetValue(KeyOf(vp), out var q) && q.Count > 0)
            {
                var o = q.Dequeue();
                // BaseDue is not carried over: the old view's pending render still belongs to the
                // old view.
                pv.Base.Source = o.Base.Source; pv.BaseScale = o.BaseScale; pv.BaseAt = o.BaseAt;
            }
            return pv;
        }).ToList();
        // A bitmap that did not make it across goes now – the viewer owns none of them after this.
        var bases = Pages.Select(p => p.Base.Source).OfType<Bitmap>().ToHashSet();
        foreach (var pv in old)
        {
            var b = pv.Base.Source as Bitmap;
            pv.Base.Source = null;
            pv.Detail.Hide();
            if (b != null && !bases.Contains(b)) { bases.Add(b); b.Dispose(); }
        }
        var shownKeys = Pages.Select(p => KeyOf(p.Data)).ToHashSet();
        DropOffers(k => !shownKeys.Contains(k));
        // Tiles of pages no longer shown are dropped.
        DropTiles(k => !shownKeys.Contains(k));
        BuildSpreads();
        // Forces PageChanged on the next TrackPage, even when the index is the same as before.
        lastPage = -1;
        if (keepView)
        {
            Layout();
            GoToPage(Math.Min(keepIndex, Pages.Count - 1));
        }
        else
        {
            shownSpread = 0;
            Layout();
            // UntilDrawn waits for this document's first picture, not the previous one's.
            firstDrawn = false;
            placeDue = null;
            // A width of zero means the scroller has not been measured yet. Fitting is then left
            // to Relayout, which runs on the first viewport change.
            if (Viewport.ViewportWidth > 0)
                if (place != null) place(this);
                else { FitWidth(); Viewport.ScrollToVerticalOffset(0); }
            else { fitDue = true; placeDue = place; }
        }
        LayoutChanged?.Invoke();
        ScheduleRender(0);
    }

    public void SetMode(ViewMode mode, bool? cover = null)
    {
        // Taken before the mode changes, because the spreads and the shown spread are rebuilt.
        int i = CurrentPage();
        Mode = mode; Cover = cover ?? Cover;
        BuildSpreads(); Layout(); GoToPage(i); ScheduleRender(0);
    }

    /// <summary>Groups pages into facing spreads – one per page outside a facing mode, pairs from page 0 (the cover held back by the option).</summary>
    void BuildSpreads()
    {
        // Shadows are recreated along with the children. Each shadow is added before its page so
        // it is drawn beneath it.
        pagesEl.Children.Clear();
        shadows.Clear();
        spreads = new();
        List<PageView>? cur = null;
        for (int i = 0; i < Pages.Count; i++)
        {
            // Starts a new spread for the first page, outside facing modes, after two pages, or at
            // page 1 with Cover. With Cover: [0], [1,2], [3,4]. Without: [0,1], [2,3].
            if (cur == null || !Facing || cur.Count >= 2 || (Cover && i == 1))
                spreads.Add(cur = new());
            Pages[i].Spread = spreads.Count - 1;
            cur.Add(Pages[i]);
            // A rule around each page so a white sheet reads as a sheet. Hit-test-invisible,
            // so the page still gets every click.
            pagesEl.Children.Add(Shadow(Pages[i]));
            pagesEl.Children.Add(Pages[i]);
        }
    }

    readonly Dictionary<PageView, Border> shadows = new();
    Border Shadow(PageView p) => shadows[p] = new Border
    {
        BorderBrush = new SolidColorBrush(Color.FromArgb(36, 0, 0, 0)), BorderThickness = new Thickness(1, 1, 1, 2),
        Background = new SolidColorBrush(Color.FromArgb(16, 0, 0, 0)),
        IsHitTestVisible = false,
    };
    public bool IsShown(PageView p) => Continuous || p.Spread == shownSpread;

    void Layout()
    {
        double z = Zoom;
        var drawn = spreads.Select((s, i) => (s, i)).Where(x => Continuous || x.i == shownSpread).ToList();
        // Only the spreads being drawn set the width. The canvas is at least as wide as the
        // viewport, so narrower spreads are centred.
        double widest = drawn.Count == 0 ? 0 : drawn.Max(x => x.s.Sum(p => p.Info.Width * z) + Gap * (x.s.Count - 1));
        double cw = Math.Max(VW, widest + Pad * 2);
        double y = Pad;
        foreach (var (spread, i) in spreads.Select((s, i) => (s, i)))
        {
            var shown = Continuous || i == shownSpread;
            foreach (var p in spread) { p.IsVisible = shown; shadows[p].IsVisible = shown; }
            if (!shown) continue;
            double w = spread.Sum(p => p.Info.Width * z) + Gap * (spread.Count - 1);
            // The tallest page sets the row height, and shorter pages sit top-aligned.
            double top = spread.Max(p => p.Info.Height * z);
            double x = (cw - w) / 2;
            foreach (var pv in spread)
            {
                double pw = pv.Info.Width * z, ph = pv.Info.Height * z;
                pv.Place = new Rect(x, y, pw, ph);
                Canvas.SetLeft(pv, x); Canvas.SetTop(pv, y);
                pv.Width = pw; pv.Height = ph;
                pv.Base.Width = pw; pv.Base.Height = ph;
                pv.Detail.Width = pw; pv.Detail.Height = ph;
                pv.Overlay.Width = pw; pv.Overlay.Height = ph;
                // Tools and Markups are sized in page units, not zoomed pixels.
                pv.Tools.Width = pv.Info.Width; pv.Tools.Height = pv.Info.Height;
                pv.Markups.Width = pv.Info.Width; pv.Markups.Height = pv.Info.Height;
                var sh = shadows[pv];
                Canvas.SetLeft(sh, x - 1); Canvas.SetTop(sh, y - 1);
                sh.Width = pw + 2; sh.Height = ph + 3;   // offset right and below – drawn under the page by sibling order
                // Same ratio that Compose passes to Show, recomputed for the new zoom, so tiles
                // already shown follow the page until new ones arrive.
                if (pv.DetailAt is (_, _, var zoomWas)) pv.Detail.Stretch(zoomWas / z);
                BaseQuality(pv);
                pv.Markups.SetZoom(z);
                x += pw + Gap;
            }
            y += top + Gap;
        }
        // The trailing Gap is replaced by the bottom Pad.
        double maxScroll = y - Gap + Pad;
        if (!Continuous) maxScroll = Math.Max(maxScroll, VH);   // one spread always fills at least the view's height
        pagesEl.Width = cw; pagesEl.Height = Math.Max(maxScroll, 0);
        // When this runs inside our own UpdateLayout, it only sizes and does not start another
        // pass.
        if (passDepth > 0) return;
        inLayout = true; passDepth++;
        try { Viewport.UpdateLayout(); }
        finally { inLayout = false; passDepth--; }
    }

    static int passDepth;   // layout passes re-running through our own resize

    void Relayout(bool keepCentre)
    {
        if (Pages.Count == 0) return;
        // The width had its first measurement after the pages were sized – place them
        // now, with the width, before anything is drawn at the wrong one.
        if (fitDue && Viewport.ViewportWidth > 0)
        {
            fitDue = false;
            var place = placeDue; placeDue = null;
            if (place != null) { place(this); return; }
            FitWidth();
            Viewport.ScrollToVerticalOffset(0);
            return;
        }
        // Keeps the horizontal centre at the same fraction of the width. With offset 100, VW 800
        // and width 2000, frac is 0.25; at a new width of 3000 the offset becomes 750 − 400 = 350.
        double frac = (Viewport.HorizontalOffset + VW / 2) / Math.Max(1, pagesEl.Width);
        Layout();
        if (keepCentre && pagesEl.Width > VW) Viewport.ScrollToHorizontalOffset(frac * pagesEl.Width - VW / 2);
    }

    public Rect OnScreen(PageView p) =>
        new(p.Place.X - Viewport.HorizontalOffset, p.Place.Y - Viewport.VerticalOffset, p.Place.Width, p.Place.Height);

    /// <summary>The page under a viewport point, widened to the one vertically aligned when the point is in the gap.</summary>
    public PageView? PageAt(Point at)
    {
        foreach (var p in Pages.Where(IsShown))
        {
            var r = OnScreen(p);
            // Allows 12 px either side, so a point just beside a page still counts as that page.
            // The second loop accepts any horizontal position in the page's band.
            if (at.Y >= r.Top && at.Y <= r.Bottom && at.X >= r.Left - 12 && at.X <= r.Right + 12)
                return p;
        }
        foreach (var p in Pages.Where(IsShown))
        {
            var r = OnScreen(p);
            if (at.Y >= r.Top && at.Y <= r.Bottom) return p;
        }
        return null;
    }

    public Pt ToPage(PageView pv, Point at)
    {
        var r = OnScreen(pv);
        return pv.Inv.Apply(new Pt((at.X - r.Left) / Zoom, (at.Y - r.Top) / Zoom));
    }

    public Point ToViewport(PageView pv, Pt p)
    {
        var r = OnScreen(pv);
        var d = pv.Info.Matrix.Apply(p);
        return new(r.Left + d.X * Zoom, r.Top + d.Y * Zoom);
    }

    public void SetZoom(double z, Point? anchor = null)
    {
        z = Math.Clamp(z, MinZoom, MaxZoom);
        // With no pages there is no anchor page, so only the value is stored.
        if (Pages.Count == 0) { Zoom = z; return; }
        var a = anchor ?? new Point(VW / 2, VH / 2);
        var page = PageAt(a) ?? Pages[CurrentPage()];
        var r = OnScreen(page);
        // The anchor as a fraction of the page. After layout, the scroll puts the same fraction
        // back under the anchor: a point 40% across the page stays under the pointer.
        double fx = (a.X - r.Left) / r.Width, fy = (a.Y - r.Top) / r.Height;
        Zoom = z;
        Layout();
        var r2 = OnScreen(page);
        Viewport.ScrollTo(Viewport.HorizontalOffset + r2.Left + fx * r2.Width - a.X,
                          Viewport.VerticalOffset + r2.Top + fy * r2.Height - a.Y);
        ZoomChanged?.Invoke(z);
        LayoutChanged?.Invoke();   // anything placed over the pages re-places at the new zoom
        // Delayed so a run of zoom steps results in one render pass.
        ScheduleRender(90);
    }

    const double WheelStep = 100;   // a notch moves this much, smoothed over the next frames
    const double WheelEase = 0.05;  // seconds to close ~63% of the distance
    Vector? wheelGoal;              // where the easing carries the scroller – null when no easing runs
    Vector wheelSet;                // where this class last put the scroller
    TimeSpan? wheelLast;
    int wheelRun;                    // each easing run has its own number; a frame of an older run stops

    /// <summary>Where the scroller is going – ahead of the scroller itself while the wheel is still easing it there.</summary>
    Vector ScrollGoal => wheelGoal is { } g && Viewport.Offset == wheelSet ? g : Viewport.Offset;

    void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Notched wheels report whole numbers, while touchpads and smooth wheels report fractions.
        bool Fine(double v) => Math.Abs(v - Math.Round(v)) > 1e-6;   // continuous value rather than notches – a smooth device
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            e.Handled = true;
            // One notch of 1 gives exp(0.25) ≈ 1.284. The opposite notch divides by the same
            // factor, so zooming in and back out returns exactly to the starting zoom.
            SetZoom(Zoom * Math.Exp(e.Delta.Y * WheelStep * .0025), e.GetPosition(Viewport));
            return;
        }
        if (Pages.Count == 0) return;
        // Single spread: at an edge, step to the neighbouring spread. The gate is the
        // position the scroller is heading to, not where it is now.
        if (!Continuous)
        {
            var at = ScrollGoal;
            bool atEnd = at.Y + VH >= Viewport.ExtentHeight - 1, atStart = at.Y <= 0;
            // Raising wheelRun stops a running easing, so it cannot scroll the newly shown spread.
            if (e.Delta.Y < 0 && atEnd && shownSpread < spreads.Count - 1) { e.Handled = true; wheelRun++; ShowSpread(shownSpread + 1, true); return; }
            if (e.Delta.Y > 0 && atStart && shownSpread > 0) { e.Handled = true; wheelRun++; ShowSpread(shownSpread - 1, false); return; }
        }
        // Nested scroll viewers and text boxes keep their own wheel.
        for (Visual? v = e.Source as Visual; v != null && v != Viewport; v = v.GetVisualParent())
            if (v is ScrollViewer or TextBox) return;
        e.Handled = true;
        double dx = e.Delta.X, dy = e.Delta.Y;
        // Shift with a purely vertical wheel scrolls horizontally.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && dx == 0) (dx, dy) = (dy, 0);
        WheelScroll(new Vector(-dx * WheelStep, -dy * WheelStep), Fine(dx) || Fine(dy));
    }

    Vector MaxOffset => new(Math.Max(0, Viewport.ExtentWidth - Viewport.ViewportWidth),
                            Math.Max(0, Viewport.ExtentHeight - Viewport.ViewportHeight));

    void WheelScroll(Vector delta, bool fine)
    {
        var max = MaxOffset;
        // Notches arrive back to back: the easing carries on from where it is heading,
        // not from the point last painted.
        var from = ScrollGoal;
        var goal = new Vector(Math.Clamp(from.X + delta.X, 0, max.X), Math.Clamp(from.Y + delta.Y, 0, max.Y));
        if (fine) { wheelRun++; wheelGoal = null; Viewport.Offset = goal; return; }   // smooth devices move directly, without easing
        // An easing is still running and nothing else has moved the scroller, so only its goal
        // moves.
        bool running = wheelGoal != null && Viewport.Offset == wheelSet;
        wheelGoal = goal;
        if (running) return;
        // A null wheelLast makes the first frame assume 1/60 s.
        wheelSet = Viewport.Offset; wheelLast = null;
        int run = ++wheelRun;
        WheelFrame(run);
    }

    void WheelFrame(int run)
    {
        TopLevel.GetTopLevel(this)?.RequestAnimationFrame(now =>
        {
            if (run != wheelRun || wheelGoal is not { } goal) return;
            if (Viewport.Offset != wheelSet) { wheelGoal = null; return; }   // something else moved the scroller – stop
            // Capped at 0.1 s, so a stalled frame moves at most 1 − e^−2 ≈ 86% of the way. At 1/60
            // s a frame covers about 28%, so a 100 px notch moves 28 px on its first frame.
            double dt = wheelLast is { } last ? Math.Clamp((now - last).TotalSeconds, 0, 0.1) : 1d / 60;
            wheelLast = now;
            var from = Viewport.Offset; var d = goal - from;
            Vector next;
            if (Math.Abs(d.X) < 0.5 && Math.Abs(d.Y) < 0.5) next = goal;
            else
            {
                double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
                double frac = 1 - Math.Exp(-dt / WheelEase);   // exact for any frame time
                next = new(Math.Round((from.X + d.X * frac) * scale) / scale,   // rounded to device pixels
                                  Math.Round((from.Y + d.Y * frac) * scale) / scale);
                // Rounding can leave a small remainder where next equals from, for example 0.6 px
                // left at scale 2.
                if (next == from) next = goal;   // the last device pixel – the easing would otherwise stop short
            }
            Viewport.Offset = next;
            wheelSet = Viewport.Offset;   // the scroller may have declined or adjusted the set
            if (next == goal || wheelSet != next) { wheelGoal = null; return; }   // settled, or there is nowhere further that way
            WheelFrame(run);
        });
    }

    /// <summary>Total width, largest height and page count of the spread holding page <paramref name="i"/>.</summary>
    (double w, double h, int n) SpreadSize(int i)
    {
        var s = spreads[Pages[i].Spread];
        return (s.Sum(p => p.Info.Width), s.Max(p => p.Info.Height), s.Count);
    }

    public void FitWidth()
    {
        if (Pages.Count == 0) return;
        var (w, _, n) = SpreadSize(CurrentPage());
        // 48 and 18 are twice Pad and Gap. For VW 1000 and two pages 600 wide: (1000 − 48 − 18) /
        // 1200 ≈ 0.778.
        SetZoom((VW - 48 - ((n - 1) * 18)) / w);
    }

    public void FitPage()
    {
        if (Pages.Count == 0) return;
        int i = CurrentPage(); var (w, h, n) = SpreadSize(i);
        SetZoom(Math.Min((VW - 48 - ((n - 1) * 18)) / w, (VH - 48) / h));
        GoToPage(i);
    }

    public int CurrentPage()
    {
        if (Pages.Count == 0) return 0;
        // The first page of the shown spread. The Max guards the −1 returned when the spread has
        // no page.
        if (!Continuous) return Math.Max(0, Pages.FindIndex(p => p.Spread == shownSpread));
        double mid = VH / 2;
        int best = 0; double bestD = double.PositiveInfinity;
        for (int i = 0; i < Pages.Count; i++)
        {
            var r = OnScreen(Pages[i]);
            // Distance from the viewport's middle to the page's vertical extent, or 0 when the
            // page spans the middle. On a tie, the earlier page wins.
            double d = mid < r.Top ? r.Top - mid : mid > r.Bottom ? mid - r.Bottom : 0;
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    void TrackPage()
    {
        int c = CurrentPage();
        if (c != lastPage) { lastPage = c; PageChanged?.Invoke(c); }
    }

    public void GoToPage(int i)
    {
        if (i < 0 || i >= Pages.Count) return;
        var p = Pages[i];
        if (!Continuous)
        {
            if (p.Spread != shownSpread) ShowSpread(p.Spread, top: true);
            TrackPage();
            return;
        }
        // Leaves 16 px above the page top.
        Viewport.ScrollToVerticalOffset(p.Place.Y - 16);
        TrackPage();
    }

    public void Step(int dir)
    {
        if (!Continuous) { ShowSpread(shownSpread + dir, top: true); return; }
        GoToPage(Math.Clamp(CurrentPage() + dir, 0, Pages.Count - 1));
    }

    void ShowSpread(int i, bool top)
    {
        shownSpread = Math.Clamp(i, 0, Math.Max(0, spreads.Count - 1));
        Layout();
        // Stepping backwards lands at the bottom of the spread, so wheeling up continues from the
        // end.
        Viewport.ScrollToVerticalOffset(top ? 0 : Viewport.ExtentHeight);
        TrackPage();
        ScheduleRender(0);
    }

    /// <summary>Scroll so a box on a page lands at the viewport centre, switching spread if it is elsewhere.</summary>
    public void Reveal(int page, Box box)
    {
        if (page < 0 || page >= Pages.Count) return;
        var p = Pages[page];
        if (!IsShown(p)) ShowSpread(p.Spread, true);
        var at = ToViewport(p, new Pt((box.X0 + box.X1) / 2, (box.Y0 + box.Y1) / 2));
        Viewport.ScrollTo(Viewport.HorizontalOffset + at.X - VW / 2, Viewport.VerticalOffset + at.Y - VH / 2);
    }

    /// <summary>Content behind page <paramref name="srcIndex"/> of <paramref name="src"/> changed – drop that page's renders and redraw.</summary>
    public void RedrawSource(int src, int srcIndex)
    {
        string sk = $"{src}:{srcIndex}";
        contentGen[sk] = contentGen.GetValueOrDefault(sk) + 1;   // renders already running for it cannot still be written
        // The trailing ':' matches every rotation of the page, but not page 23 when the page is 2.
        DropOffers(k => k.StartsWith(sk + ":", StringComparison.Ordinal));
        DropTiles(k => k.StartsWith(sk + ":", StringComparison.Ordinal));
        // BaseDue too: a base asked for before the change would hold off the new one and show old pixels.
        foreach (var pv in Pages.Where(p => p.Data.Src == src && p.Data.SrcIndex == srcIndex))
        { pv.BaseScale = 0; pv.BaseDue = 0; pv.DetailOk = false; }
        ScheduleRender(0);
    }

    public void ScheduleRender(int delay = 90)
    {
        renderTimer.Stop();
        if (delay <= 0)
        {
            // Counted as pending between the post and the render pass, so Drawing stays true meanwhile.
            rendersPosted++;
            Dispatcher.UIThread.Post(() => { rendersPosted--; RenderVisible(); }, DispatcherPriority.Background);
        }
        else { renderTimer.Interval = TimeSpan.FromMilliseconds(delay); renderTimer.Start(); }
    }

    /// <summary>
    /// Asks for detail on the visible pages shortly after the view moves, ahead of the full render pass.
    /// </summary>
    void ScheduleQuick()
    {
        // Restarted on every scroll event, so Quick runs 30 ms after the last one.
        quickTimer.Stop(); quickTimer.Start();
    }

    void Quick()
    {
        double s = Zoom * Dpr;
        foreach (var pv in VisiblePages(0))
        {
            // Detail is asked for only when the device scale is more than 5% above what a capped
            // base can give.
            double scale = Math.Min(s, Math.Sqrt(MaxBasePx / (pv.Info.Width * pv.Info.Height)));
            if (s > scale * 1.05) _ = RenderDetail(pv, s, 0);
        }
    }

    List<PageView> VisiblePages(double margin = 1)
    {
        // margin is in viewport heights: 1 means one view above and one below.
        double top = -VH * margin, bottom = VH + VH * margin;
        return Pages.Where(p => { if (!IsShown(p)) return false; var r = OnScreen(p); return r.Bottom > top && r.Top < bottom; }).ToList();
    }

    /// <summary>True while a document has pages asking for pixels – from the first render request until a pass finds nothing left to draw.</summary>
    public bool Drawing => Pages.Count > 0 && (basesDrawing > 0 || rendersPosted > 0 || renderPosted || renderTimer.IsEnabled || relayoutDue || fitDue);
    int basesDrawing;          // bases submitted, not yet on a page; an upgrade never counts
    int rendersPosted;         // renders ordered to run but not yet begun

    /// <summary>Completes once the first picture of the current document is drawn.</summary>
    public Task UntilDrawn()
    {
        if (firstDrawn || !Drawing) return Task.CompletedTask;
        // Continuations run asynchronously, so awaiting code does not run inside CheckDrawn during
        // a render pass.
        return (drawnWait ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
    }

    /// <summary>Drawing is over – resolve anyone waiting for the first picture.</summary>
    void CheckDrawn()
    {
        if (Drawing) return;
        firstDrawn = true;
        if (drawnWait is not { } w) return;
        drawnWait = null;
        w.TrySetResult();
    }
    TaskCompletionSource? drawnWait;
    bool firstDrawn;
    /// <param name="scrolling">This pass comes from scrolling – no page is then raised to a full-size base.</param>
    void RenderVisible(bool scrolling = false)
    {
        try { RenderVisiblePages(scrolling); }
        // Whatever happens, waiters are checked, so a failed pass does not leave them waiting.
        finally { CheckDrawn(); }
    }
    void RenderVisiblePages(bool scrolling)
    {
        // The scroll handler measures the forced-pass wait from here.
        sinceRender.Restart();
        if (Pages.Count == 0) return;
        double s = Zoom * Dpr;
        var vis = VisiblePages();
        // Work already in the engine for pages no longer in view – renders are queued,
        // so scrolling would otherwise wait behind every page that left.
        engine.CancelRenders(k => k.StartsWith(kp, StringComparison.Ordinal) && k.EndsWith(tag, StringComparison.Ordinal) && IsViewerKey(k[kp.Length..]) &&
                                  !vis.Select(p => p.Info.Index).ToHashSet().Contains(PageOfKey(k[kp.Length..])), inFlight: true);
        // Pictures for pages that left the view are dropped, but a page only just off
        // screen keeps its own a little longer.
        var keep = VisiblePages(KeepMargin).Select(p => p.Info.Index).ToHashSet();
        foreach (var pv in Pages.Where(p => !keep.Contains(p.Info.Index)))
        {
            if (pv.BaseScale != 0)
            {
                // A bitmap another page still shows is not disposed.
                var old = pv.Base.Source as Bitmap;
                pv.Base.Source = null; pv.BaseScale = 0;
                if (old != null && !Pages.Any(q => q.Base.Source == old)) old.Dispose();
            }
            pv.Detail.Hide();
        }
        var keepKeys = Pages.Where(p => keep.Contains(p.Info.Index)).Select(p => KeyOf(p.Data)).ToHashSet();
        DropTiles(k => !keepKeys.Contains(k));
        // Pages actually on screen get a different render priority from pages in the margin.
        var detailed = VisiblePages(0).Select(p => p.Info.Index).ToHashSet();
        // Scrolling keeps the zoom: full-size bases are asked for once the view is still.
        var full = scrolling ? new HashSet<PageView>() : FullPages(s);
        foreach (var pv in vis)
        {
            double cap = Cap(pv), scale = Math.Min(s, cap);
            // The wanted scale is beyond the capped base, so tiles supply the rest.
            bool detailed1 = s > scale * 1.05;
            // A base already at its cap, while the view wants at least FullFrom of it, is not
            // re-rendered smaller for being too large.
            bool pageFull = pv.BaseScale >= cap * 0.999 && scale >= cap * FullFrom;
            double ratio = pv.BaseScale / scale;
            // Re-renders when there is no base, when it is over twice the wanted scale, or when it
            // is below 0.5 (with detail) or 0.85 (without). For example, wanted 2 with base 1.6
            // has ratio 0.8: re-rendered without detail, kept with it.
            if ((pv.BaseScale == 0 || ((ratio > 2 && !pageFull) || ratio < (detailed1 ? 0.5 : 0.85))) && !UseOffer(pv, scale, detailed1))
            {
                // A page being drawn gets its target at once rather than every intermediate size.
                double asked = full.Contains(pv) && pv.Base.Source != null ? cap : scale;
                // Skipped while a render at least this large is already due.
                if (pv.BaseDue < asked * 0.999)
                    _ = RenderBase(pv, asked, detailed.Contains(pv.Info.Index) ? 1 : 2);
            }
            else if (full.Contains(pv) && pv.BaseScale < cap * 0.999 && pv.BaseDue == 0)
                _ = RenderBase(pv, cap, 2, upgrade: true);
            if (detailed1) _ = RenderDetail(pv, s, detailed.Contains(pv.Info.Index) ? 0 : 2);
            else pv.Detail.Hide();
        }
    }

    /// <summary>
    /// Viewer keys after the prefix have the form "b:page…" or "d:page…". For "b:3:v1", PageOfKey
    /// gives 3.
    /// </summary>
    static bool IsViewerKey(string k) => k.Length > 2 && k[1] == ':' && (k[0] is 'a' or 'b' or 'd');
    static int PageOfKey(string k) => k.Split(':') is { Length: > 1 } p && int.TryParse(p[1], out int i) ? i : -1;

    /// <param name="upgrade">Replaces a base already shown with a larger one – not counted as drawing.</param>
    async Task RenderBase(PageView pv, double scale, int priority, bool upgrade = false)
    {
        // Counted across the await and released in finally, so a failed render still lets Drawing
        // fall.
        if (!upgrade) basesDrawing++;
        pv.BaseDue = scale;
        string sk = $"{pv.Data.Src}:{pv.Data.SrcIndex}";
        int gen = contentGen.GetValueOrDefault(sk);   // a redraw behind the page during the render leaves it the old picture
        RenderResult? r;
        try { r = await engine.Render($"{kp}b:{pv.Info.Index}{tag}",
            new RenderRequest(pv.Data.Src, pv.Data.SrcIndex, scale, pv.Data.Rotate), priority); }
        finally { if (!upgrade) basesDrawing--; if (pv.BaseDue == scale) pv.BaseDue = 0; }
        if (contentGen.GetValueOrDefault(sk) != gen) { (r?.Image as IDisposable)?.Dispose(); r = null; }
        try { ShowBase(pv, scale, r); }
        finally { CheckDrawn(); }   // after the bitmap lands, so whoever is waiting finds it there
    }

    /// <summary>Largest base for one page: capped by pixel count – at most <see cref="MaxBasePx"/> pixels.</summary>
    static double Cap(PageView p) => Math.Sqrt(MaxBasePx / (p.Info.Width * p.Info.Height));

    /// <summary>
    /// Every visible page has a base at the level the view wants, and detail where it is wanted at the current zoom.
    /// </summary>
    public bool OnScreenDrawn()
    {
        double s = Zoom * Dpr;
        // Rounded to five significant digits, as RenderDetail does for s1, so the comparison with
        // DetailAt matches. For example, 2.6666667 becomes 2.6667.
        double wantRaw = double.Parse(s.ToString("G5", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        foreach (var pv in VisiblePages(0))
        {
            double cap = Cap(pv), scale = Math.Min(s, cap);
            double ratio = pv.BaseScale / scale;
            bool detailed = s > scale * 1.05;
            bool pageFull = pv.BaseScale >= cap * 0.999 && scale >= cap * FullFrom;
            if (pv.BaseScale == 0 || ratio > 2 && !pageFull || ratio < (detailed ? 0.5 : 0.85)) return false;
            if (detailed && !(pv.DetailOk && pv.Detail.Shown && pv.DetailAt is (_, _, var w) && w == wantRaw)) return false;
        }
        return true;
    }

    /// <summary>Full-size bases for the visible pages with the most area on screen, at most <see cref="MaxFullPages"/> of them.</summary>
    HashSet<PageView> FullPages(double want)
    {
        // Ordered by the area of the page inside the viewport.
        return VisiblePages(0).Where(p => Math.Min(want, Cap(p)) >= Cap(p) * FullFrom)
            .OrderByDescending(p => { var r = OnScreen(p); return Math.Max(0, Math.Min(r.Right, VW) - Math.Max(r.Left, 0)) * Math.Max(0, Math.Min(r.Bottom, VH) - Math.Max(r.Top, 0)); })
            .Take(MaxFullPages).ToHashSet();
    }

    /// <summary>High-quality filtering where a base is drawn well below its own pixel count, low-quality elsewhere.</summary>
    void BaseQuality(PageView p) => RenderOptions.SetBitmapInterpolationMode(p.Base,
        p.BaseAt > Zoom * Dpr * 1.2 ? BitmapInterpolationMode.HighQuality : BitmapInterpolationMode.LowQuality);

    void ShowBase(PageView pv, double scale, RenderResult? r)
    {
        // r is null when the render was cancelled or failed.
        if (r == null || !Pages.Contains(pv)) return;   // closed while it rendered
        var old = pv.Base.Source as Bitmap;
        pv.Base.Source = (Bitmap)r.Image;
        // Shared with other pages: never disposed under them.
        if (old != null && !Pages.Any(q => q.Base.Source == old)) old.Dispose();
        pv.BaseScale = pv.BaseAt = scale;
        BaseQuality(pv);
        Rendered?.Invoke("base", r);
        // A scrolling pass may have drawn this page below its cap, so another pass raises it.
        if (scale < Cap(pv) * .999 && FullPages(Zoom * Dpr).Contains(pv)) ScheduleRender(0);   // visible, and room for more
    }

    /// <summary>The scale a base for this page will be rendered at.</summary>
    public static double BaseScaleFor(PageInfo info, double want) =>
        Math.Min(want, Math.Sqrt(MaxBasePx / (info.Width * info.Height)));

    /// <summary>
    /// A picture already asked for this page, to be taken as the first base when it fits the view's zoom.
    /// A view that settles elsewhere drops the offer and renders its own.
    /// </summary>
    public void OfferBase(int src, int srcIndex, int rotate, double scale, Task<RenderResult?> picture, string key)
    {
        // Same format as KeyOf, so UseOffer finds it.
        string k = $"{src}:{srcIndex}:{rotate}";
        // An offer left over from an earlier pass is replaced.
        if (offers.Remove(k, out var stale)) DropOffer(stale);
        offers[k] = new() { Scale = scale, Picture = picture, Key = key };
    }
    sealed class Offer { public required double Scale; public required Task<RenderResult?> Picture; public required string Key; public bool Taken; }
    readonly Dictionary<string, Offer> offers = new();

    /// <summary>True – the page is shown with the offer as its base, and is not asked for a base of its own.</summary>
    bool UseOffer(PageView pv, double want, bool detailed)
    {
        string k = KeyOf(pv.Data);
        if (offers.Count == 0 || !offers.TryGetValue(k, out var o)) return false;
        // Same check as a base: the zoom may have moved past what the offer was drawn for
        double ratio = o.Scale / want;
        // An offer outside the base ratio window is dropped, and the page renders its own base.
        if (ratio > 2 || ratio < (detailed ? 0.5 : 0.85)) { App.Mark($"start-up drawing not used ({o.Scale:F3} for {want:F3})"); offers.Remove(k); DropOffer(o); return false; }
        // Taken makes sure TakeOffer runs once. Until it finishes, this keeps returning true, so
        // no competing base is asked for.
        if (!o.Taken) { o.Taken = true; _ = TakeOffer(pv, k, o); }
        return true;
    }

    async Task TakeOffer(PageView pv, string k, Offer o)
    {
        // Counts as drawing, so UntilDrawn waits for the offer.
        basesDrawing++;
        RenderResult? r;
        try { r = await o.Picture; }
        catch { r = null; }
        finally { basesDrawing--; }
        try
        {
            // Identity, not key: an offer that is no longer the entry under its key belongs to whoever replaced it.
            bool live = offers.TryGetValue(k, out var cur) && cur == o;
            if (live) offers.Remove(k);
            // A nonzero BaseScale means the page got a base of its own first, so the offer's image
            // is not needed.
            if (!live || r == null || !Pages.Contains(pv) || pv.BaseScale != 0)
            {
                (r?.Image as IDisposable)?.Dispose();
                // The page was held back for the offer: with nothing to show, it renders its own
                if (live) ScheduleRender(0);
                return;
            }
            App.Mark($"start-up drawing used ({o.Scale:F3})");
            ShowBase(pv, o.Scale, r);
        }
        finally { CheckDrawn(); }
    }

    void DropOffers(Func<string, bool> match)
    {
        // Keys are copied first, because the loop removes entries.
        foreach (var k in offers.Keys.Where(match).ToList()) { DropOffer(offers[k]); offers.Remove(k); }
    }

    void DropOffer(Offer o)
    {
        // Only this picture's render is cancelled
        engine.CancelRenders(key => key == o.Key, inFlight: true);
        // A taken offer's image is handled by TakeOffer. An untaken one is disposed on the UI
        // thread when its picture completes.
        if (!o.Taken) o.Picture.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully && t.Result?.Image is IDisposable d) Dispatcher.UIThread.Post(d.Dispose);
        }, TaskScheduler.Default);
    }

    public event Action<string, RenderResult>? Rendered;   // kind, result

    async Task RenderDetail(PageView pv, double want, int priority)
    {
        // Rounded to five significant digits so tile keys stay equal across requests at one zoom.
        double s1 = double.Parse(want.ToString("G5", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        double zoomAtRequest = Zoom;
        // Device pixels per layout pixel at this zoom.
        double k = s1 / Zoom;
        var pr = OnScreen(pv);
        int W = (int)Math.Round(pv.Info.Width * s1), H = (int)Math.Round(pv.Info.Height * s1);
        // The part of the page inside the viewport widened by m viewports, in device pixels.
        (int X0, int Y0, int X1, int Y1) Vis(double m)
        {
            double pL = VW * m, pT = VH * m;
            // Viewport edges in page-relative device pixels. With pr.Left −200, VW 800, m 0 and k
            // 2, this gives X0 400 and X1 2000, capped at W.
            return (Math.Max(0, (int)Math.Floor((0 - pr.Left - pL) * k)),
                    Math.Max(0, (int)Math.Floor((0 - pr.Top - pT) * k)),
                    Math.Min(W, (int)Math.Ceiling((VW - pr.Left + pL) * k)),
                    Math.Min(H, (int)Math.Ceiling((VH - pr.Top + pT) * k)));
        }
        const int T = TileSize;
        var wanted = Vis(0.1);
        if (wanted.X1 <= wanted.X0 || wanted.Y1 <= wanted.Y0) { pv.Detail.Hide(); return; }
        (int X0, int Y0, int X1, int Y1) req = (wanted.X0 / T * T, wanted.Y0 / T * T,
            Math.Min(W, (wanted.X1 + T - 1) / T * T), Math.Min(H, (wanted.Y1 + T - 1) / T * T));
        var view = Vis(0);
        // Detail already shown at this zoom covering the whole viewport: nothing to ask for.
        if (pv.DetailOk && pv.DetailAt is (_, _, var z0) && z0 == s1 && pv.Detail.Covers is { } c &&
            view.X0 >= c.Item1 && view.Y0 >= c.Item2 && view.X1 <= c.Item3 && view.Y1 <= c.Item4) return;
        string pk = KeyOf(pv.Data);
        string sk = $"{pv.Data.Src}:{pv.Data.SrcIndex}";
        int gen = contentGen.GetValueOrDefault(sk);  // a redraw behind the page during the render would mix two versions' pixels
        string TileKey(int tx, int ty) => $"{pk}|{s1.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{tx}|{ty}";
        int tx0 = req.X0 / T, ty0 = req.Y0 / T;
        int tx1 = (req.X1 + T - 1) / T, ty1 = (req.Y1 + T - 1) / T;

        // Split the wanted area by what the cache already holds. Only the missing tiles
        // are asked for, as rects of whole missing tiles, merged down rows of the same span.
        var rects = new List<(int X0, int Y0, int X1, int Y1)>();
        for (int ty = ty0; ty < ty1; ty++)
        {
            int run = -1, runEnd = -1;
            for (int tx = tx0; tx < tx1; tx++)
                if (!tiles.ContainsKey(TileKey(tx, ty)))
                {
                    if (run < 0) run = tx;
                    runEnd = tx + 1;
                }
            if (run >= 0)
            {
                // Joined to the previous rect when it ends on the row above with the same span.
                if (rects.Count > 0 && rects[^1].Y1 == ty && rects[^1].X0 == run && rects[^1].X1 == runEnd)
                    rects[^1] = (rects[^1].X0, rects[^1].Y0, rects[^1].X1, ty + 1);
                else
                    rects.Add((run, ty, runEnd, ty + 1));
            }
        }
        if (rects.Count == 0) { Compose(pv, s1, req); return; }
        // Split no further than the render threads and copies per page allow.
        rects = SplitForThreads(rects, Math.Min(engine.Pool.Threads, engine.Pool.CopiesPerPage));

        // Everything in the viewport is cached already: show it while the margin renders.
        bool covered = true;
        for (int ty = view.Y0 / T; covered && ty < (view.Y1 + T - 1) / T; ty++)
            for (int tx = view.X0 / T; covered && tx < (view.X1 + T - 1) / T; tx++)
                covered = tiles.ContainsKey(TileKey(tx, ty));
        if (covered) Compose(pv, s1, req);

        // A newer request for the same page replaces this one.
        engine.CancelRenders(key => key.StartsWith($"{kp}d:{pv.Info.Index}:", StringComparison.Ordinal) && key.EndsWith(tag, StringComparison.Ordinal), inFlight: false);
        var got = await Task.WhenAll(rects.Select((q, n) =>
            engine.Render($"{kp}d:{pv.Info.Index}:{n}{tag}",
                new RenderRequest(pv.Data.Src, pv.Data.SrcIndex, s1, pv.Data.Rotate,
                    new Zalvidor.Engine.PixelRect(q.X0 * T, q.Y0 * T, Math.Min(W, q.X1 * T) - q.X0 * T, Math.Min(H, q.Y1 * T) - q.Y0 * T), false, T), priority)));
        // A redraw behind the page while its tiles were rendering makes them stale.
        if (!Pages.Contains(pv) || contentGen.GetValueOrDefault(sk) != gen) return;
        var pictures = got.Where(g => g != null).ToList();
        foreach (var g in pictures) { KeepTiles(pk, s1, (List<Tile>)g!.Image); Rendered?.Invoke("detail", g); }
        // Shown only when every part arrived and the zoom has not moved. Otherwise the tiles stay
        // cached for the next request.
        if (pictures.Count == got.Length && Zoom == zoomAtRequest) Compose(pv, s1, req);
    }

    /// <summary>
    /// Splits the rects into row bands so each render thread gets its share; more than three rects become one spanning rect first.
    /// </summary>
    static List<(int X0, int Y0, int X1, int Y1)> SplitForThreads(List<(int X0, int Y0, int X1, int Y1)> rects, int threads)
    {
        if (rects.Count > 3)
        {
            // Rects come in row order, so the span runs from the first Y0 to the last Y1. Cached
            // tiles inside it render again, and KeepTiles disposes the duplicates.
            var span = (Y0: rects[0].Y0, Y1: rects[^1].Y1, X0: rects.Min(q => q.X0), X1: rects.Max(q => q.X1));
            rects = new() { (span.X0, span.Y0, span.X1, span.Y1) };
        }
        var parts = new List<(int, int, int, int)>();
        // per is rows / threads rounded up. 10 rows on 4 threads give bands of 3, 3, 3 and 1.
        int rows = rects.Sum(q => q.Y1 - q.Y0), per = Math.Max(1, (rows + threads - 1) / threads);   // no piece over its thread's share
        foreach (var q in rects) for (int y = q.Y0; y < q.Y1; y += per) parts.Add((q.X0, y, q.X1, Math.Min(q.Y1, y + per)));
        return parts;
    }

    void Compose(PageView pv, double s, (int X0, int Y0, int X1, int Y1) r)
    {
        string k = KeyOf(pv.Data);
        var got = new List<Tile>();
        for (int ty = r.Y0 / TileSize; ty < (r.Y1 + TileSize - 1) / TileSize; ty++)
            for (int tx = r.X0 / TileSize; tx < (r.X1 + TileSize - 1) / TileSize; tx++)
            {
                var key = $"{k}|{s.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{tx}|{ty}";
                if (tiles.TryGetValue(key, out var node))
                {
                    tileOrder.Remove(node); tileOrder.AddLast(node);   // most recently used at draw time, not at delivery
                    got.Add(node.Value.T);
                }
            }
        pv.DetailAt = (r.X0, r.Y0, s);
        pv.DetailOk = true;
        // The same scale-over-zoom ratio that Layout passes to Stretch.
        pv.Detail.Show(got, TileSize, r.X0, r.Y0, s / Zoom);
    }

    void KeepTiles(string pk, double s, List<Tile> got)
    {
        string sk = s.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // New tiles join at the end of the use order; over budget, the least recently used go first.
        foreach (var t in got)
        {
            string key = $"{pk}|{sk}|{t.Tx}|{t.Ty}";
            // Duplicate deliveries of a tile the cache already holds are disposed.
            if (tiles.ContainsKey(key)) { t.Image.Dispose(); continue; }
            tiles[key] = tileOrder.AddLast((key, t));
            tileBytes += t.Bytes;
        }
        // Evicted tiles are only removed from the cache, not disposed, because a page may still
        // show them.
        while (tileBytes > TileBudget && tileOrder.First is { } victim)
        {
            tileOrder.RemoveFirst(); tiles.Remove(victim.Value.Item1); tileBytes -= victim.Value.Item2.Bytes;
        }
    }

    void DropTiles(Func<string, bool> pred)
    {
        // Removed only – a page may still show the tile.
        for (var n = tileOrder.First; n != null;)
        {
            var next = n.Next;
            string k = n.Value.Item1; var t = n.Value.Item2;
            // The part before the first '|' is the page's KeyOf.
            if (pred(k[..k.IndexOf('|')])) { tileOrder.Remove(n); tiles.Remove(k); tileBytes -= t.Bytes; }
            n = next;
        }
    }

    /// <summary>
    /// 256 MiB across every page of this viewer.
    /// </summary>
    const long TileBudget = 256 * 1024 * 1024;
    readonly Dictionary<string, LinkedListNode<(string K, Tile T)>> tiles = new();   // use order on the list – a hit moves in O(1)
    readonly LinkedList<(string K, Tile T)> tileOrder = new();
    readonly Dictionary<string, int> contentGen = new();   // per source page: raised by RedrawSource, checked after each render
    long tileBytes;

    /// <summary>Tile memory in bytes.</summary>
    public long TileBytes => tileBytes;
}
