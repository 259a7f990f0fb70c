/*
 * Keeps a static registry of open document windows, oldest first, and tracks the one last
 * activated while enabled. Registration wires activation hand-off, input blocking behind modals
 * and engine cleanup on close. HoldOthers disables the other enabled windows while a dialog is
 * open and records which window should come to the front. TearOut moves a tab into a new window
 * that shares the same engine and adopts the tab once opened. The rest turns images into RGBA
 * store assets, rotates them in quarter turns, runs the in-place text editor over a markup, and
 * forwards render and page events to counters and the ribbon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Zalvidor.Compare;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Orientation = Avalonia.Layout.Orientation;
using FontWeight = Avalonia.Media.FontWeight;
using FontStyle = Avalonia.Media.FontStyle;
using Cursor = Avalonia.Input.Cursor;
namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>
    /// On Windows, paths differing only in letter case count as the same path in the dictionaries
    /// below and in OpenIn.
    /// </summary>
    public static readonly StringComparison PathCase = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    public static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>Raw file bytes per path, read ahead while the window is still opening.</summary>
    static readonly Dictionary<string, Task<(byte[] Bytes, OpenResult Result, (long Size, DateTime Mtime)? Stamp)>> prefetched =
        new(PathComparer);
    /// <summary>First pages prepared ahead of time, per path.</summary>
    static readonly Dictionary<string, Task<Predrawn?>> predrawn = new(PathComparer);

    // Paths currently being opened.
    static readonly HashSet<string> opening = new(PathComparer);

    static readonly CultureInfo AutoInv = CultureInfo.InvariantCulture;
    /// <summary>
    /// IsPackaged is only called on Windows, because &amp;&amp; stops early elsewhere; the result
    /// is computed once per process.
    /// </summary>
    internal static readonly bool Packaged = OperatingSystem.IsWindows() && IsPackaged();
    static readonly string[] PictureExt = { "jpg","jpeg","png","gif","bmp","webp","tif","tiff" };
    static readonly TimeSpan CardSlide = TimeSpan.FromMilliseconds(180);
    static readonly CultureInfo Ic = CultureInfo.InvariantCulture;
    static readonly HashSet<string> NoneDrawnByPage = new();
    static readonly Dictionary<string, Task<bool>> looking = new();
    static readonly string[] Papers = { "A4", "A3", "A2", "A1", "A0", "Letter", "Legal", "Tabloid" };
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly (LengthUnit Unit, string Name)[] UnitNames =
    {
        (LengthUnit.Mm, "Millimetres (mm)"),
        (LengthUnit.Cm, "Centimetres (cm)"),
        (LengthUnit.M, "Metres (m)"),
        (LengthUnit.In, "Inches (in)"),
        (LengthUnit.Ft, "Feet (ft)"),
        (LengthUnit.FtIn, "Feet and inches (12'-6\")"),
    };
    static readonly string[] Ratios = { "50", "100", "200", "500", "1" };
    /// <summary>
    /// The alphas 71, 115 and 153 of 255 give about 28%, 45% and 60% opacity, so the current hit
    /// draws stronger than the other hits.
    /// </summary>
    static readonly IBrush SelFill = Frozen(Color.FromArgb(71, 31, 111, 235));
    static readonly IBrush Hit = Frozen(Color.FromArgb(115, 255, 196, 0));
    static readonly IBrush HitCurrent = Frozen(Color.FromArgb(153, 255, 110, 0));
    static readonly IBrush EditorBack = new ImmutableSolidColorBrush(Color.FromArgb(242, 255, 255, 255));
    static readonly IBrush EditorLine = new ImmutableSolidColorBrush(Color.FromRgb(31, 111, 235));

    // Open document windows, oldest first.
    static readonly List<MainWindow> windows = new();
    /// <summary>True once the window has closed (it leaves the window list then).</summary>
    bool IsClosed => !windows.Contains(this);

    /// <summary>
    /// Decodes the file, shrinks it so its longer side is at most 2048 px, stores the pixels as
    /// RGBA under a fresh id and returns that id with the stored size.
    /// </summary>
    System.ValueTuple<string, int, int> ImageFrom(byte[] file)
    {
        using var probe = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(file));
        // Min(1, …) means images are never enlarged. For example, 4096×3000 gives a scale of 0.5
        // and is stored as 2048×1500; an 800×600 image keeps its size.
        var scale = Math.Min(1, 2048.0 / Math.Max(probe.PixelSize.Width, probe.PixelSize.Height));
        using var shrunk = scale < 1
            ? probe.CreateScaledBitmap(new PixelSize(Math.Max(1, (int) Math.Round(probe.PixelSize.Width * scale)), Math.Max(1, (int) Math.Round(probe.PixelSize.Height * scale))),
                Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality)
            : null;
        // Both bitmaps are disposed by their using declarations when the method returns, whichever
        // one is read here.
        var bmp = shrunk ?? probe;
        int w = bmp.PixelSize.Width, h = bmp.PixelSize.Height;
        // The array is tightly packed at four bytes per pixel, while framebuffer rows may be
        // padded to RowBytes, so the copy below goes row by row.
        var pixels = new byte[w * h * 4];
        // Copy out as straight-alpha BGRA, then swap to RGBA for the store.
        using (var wb = new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul))
        {
            using (var fb = wb.Lock()) { bmp.CopyPixels(fb); for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(fb.Address + y * fb.RowBytes, pixels, y * w * 4, w * 4); }
        }
        // Swapping bytes 0 and 2 of each pixel turns BGRA into RGBA.
        for (int i = 0; i < pixels.Length; i += 4) { (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]); }
        string id = Model.Markups.NewId();
        store.Images[id] = new ImageAsset(w, h, pixels);
        return (id, w, h);
    }

    /// <summary>The hosted image turned in 90-degree steps. keep leaves the original in place for other uses.</summary>
    public (string Id, int W, int H)? TurnedImage((string Id, int W, int H) img, int turns, bool keep)
    {
        if (!store.Images.TryGetValue(img.Id, out var src)) return null;
        // Normalises any turn count to 0–3, negatives included: -1 becomes 3 and 5 becomes 1.
        int t = ((turns % 4) + 4) % 4;
        int w = src.W, h = src.H;
        // A zero turn returns the same image with no copy and no new id, so the original is never
        // removed in that case.
        if (t == 0) return img;
        // Quarter turns swap width and height; a half turn keeps them.
        int ow = t == 2 ? w : h, oh = t == 2 ? h : w;
        var px = src.Data; var outp = new byte[ow * oh * 4];
        for (int oy = 0; oy < oh; oy++) for (int ox = 0; ox < ow; ox++)
        {
            // Inverse map: output pixel back to its source pixel.
            int sx = t == 2 ? w - 1 - ox : t == 1 ? w - 1 - oy : oy;
            // With t = 1, output (0,0) reads source (w-1, 0), so the top-right corner lands
            // top-left: an anticlockwise quarter turn on screen. With t = 3, output (0,0) reads
            // source (0, h-1), which is a clockwise quarter turn.
            int sy = t == 2 ? h - 1 - oy : t == 1 ? ox : h - 1 - ox;
            int si = (sy * w + sx) * 4, di = (oy * ow + ox) * 4;
            outp[di] = px[si]; outp[di + 1] = px[si + 1]; outp[di + 2] = px[si + 2]; outp[di + 3] = px[si + 3];
        }
        string id = Model.Markups.NewId();
        store.Images[id] = new ImageAsset(ow, oh, outp);
        // The source asset is dropped only when keep is false and no markup still refers to it.
        if (!keep && !store.Markups.Any(m => m.ImageId == img.Id)) store.Images.Remove(img.Id);
        return (id, ow, oh);
    }

    /// <summary>Open the WYSIWYG editor over a text markup. isNew: the markup was just created by the click (Escape removes it).</summary>
    public void EditText(Markup m, bool isNew)
    {
        // A markup on a page that is not loaded opens no editor and leaves editingId unset.
        if (m.Page >= viewer.Pages.Count) return;
        var pv = viewer.Pages[m.Page];
        // editingId is what marks the editor as open; CloseTextEditor reads it and clears it.
        editingId = m.Id; editingNew = isNew;
        int degrees = Model.Markups.TextDegrees(m, pv.Info.Matrix);
        // Box corners are mapped from page space to the viewport and then into the editor layer.
        // If TranslatePoint fails, the viewport point is used instead.
        var box = Model.Markups.Bbox(Model.Markups.BoxCorners(m).Select(p => { var s = viewer.ToViewport(pv, p); return viewer.Viewport.TranslatePoint(s, editorLayer) ?? s; }).ToList().Select(p => new Pt(p.X, p.Y)));
        double w, h;
        // At 90 or 270 degrees the on-screen box is the rotated one, so width and height are
        // swapped to get the editor's unrotated size before RenderTransform turns it.
        if (degrees % 180 != 0) { (w, h) = (box.Height, box.Width); }
        else { (w, h) = (box.Width, box.Height); }
        // Sets a floor of 80×28 so tiny or empty markups still get a usable editor.
        w = Math.Max(80, w); h = Math.Max(28, h);
        // Rotation happens about the editor's centre, so a rotated editor is centred on the box;
        // an unrotated one aligns to its top-left corner.
        Canvas.SetLeft(editor, degrees != 0 ? (box.X0 + box.X1 - w) / 2 : box.X0);
        Canvas.SetTop(editor, degrees != 0 ? (box.Y0 + box.Y1 - h) / 2 : box.Y0);
        editor.Width = w; editor.Height = h;
        editor.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        editor.RenderTransform = degrees != 0 ? new RotateTransform(degrees) : null;
        var s = m.Style;
        // The font size follows the zoom so the editor matches the drawn text, with a floor of 1.
        editor.FontSize = Math.Max(1, s.FontSize * viewer.Zoom);
        editor.Foreground = VisRenderer.Brush(Model.Markups.TextColorOf(s));
        editor.FontFamily = FontLook.Family(s.Font); editor.FontWeight = s.Bold == true ? FontWeight.Bold : FontWeight.Normal; editor.FontStyle = s.Italic == true ? FontStyle.Italic : FontStyle.Normal;
        editor.Text = m.Text; editor.IsVisible = true;
        editor.Focus(); editor.SelectAll();
    }

    void CloseTextEditor(bool commit)
    {
        // editingId is cleared before any other step, so a second call does nothing.
        var id = editingId; if (id is null) return;
        editingId = null; editor.IsVisible = false;
        var m = store.Get(id); if (m is null) return;
        // Committing normalises CRLF to LF and trims the text. Cancelling keeps the stored text,
        // so only the empty-text rules below can change anything.
        string text = commit ? (editor.Text ?? "").Replace("\r\n", "\n").Trim() : m.Text;
        // A new stamp left without text stays as it is.
        if (text.Length == 0 && (m.Type == MarkupType.Stamp || m.Type == MarkupType.Stamp) && editingNew) return;
        // For non-stamps, empty text rolls back a just-created markup or removes an existing one.
        // A changed text is saved with an undo checkpoint only for existing markups, so a new
        // markup's first text shares its creation step.
        if (text.Length == 0 && m.Type == MarkupType.Stamp)
        {
            // Emptying the text turns the stamp back to picture only; undo restores the old text.
            if (m.Text.Length > 0) store.Update(id, x => x.Text = "", checkpoint: true);
        }
        else if (text.Length == 0) { if (editingNew) store.Rollback(); else store.Remove(id); }
        else if (text != m.Text) store.Update(id, x => x.Text = text, checkpoint: !editingNew);
    }
    /// <summary>
    /// Falls back to the newest remaining window when the active one closes.
    /// </summary>
    public static MainWindow? LastActive { get; private set; }
    void RegisterWindow()
    {
        // Appending keeps the list oldest first, which OpenIn and the close fallback rely on.
        windows.Add(this);
        if (LastActive == null) LastActive = this;
        Activated += (_, _) =>
        {
            // Held off by an open modal: hand the activation on to the dialog in front.
            if (!IsEnabled)
            {
                // The hand-off is posted to run after the current activation. The reference check
                // skips it if a different modal has taken the front in the meantime.
                if (modalFront is { } f) Dispatcher.UIThread.Post(() => { if (ReferenceEquals(modalFront, f)) f.Activate(); });
                return;
            }
            LastActive = this;
            ColorField.ViewPicker = PickColorFromView;
        };
        // Held off behind a modal: no wheel and no clicks either: the viewer's own handlers get
        // them BEFORE the window's IsEnabled check, so they must be eaten here. Tunnel, so it sees them first.
        AddHandler(InputElement.PointerPressedEvent, (_, e) => { if (!IsEnabled) e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false);
        // Wheel events are eaten the same way as presses, so a held window cannot scroll or zoom.
        AddHandler(InputElement.PointerWheelChangedEvent, (_, e) => { if (!IsEnabled) e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false);
        Closed += async (_, _) =>
        {
            windows.Remove(this);
            if (LastActive == this) LastActive = windows.LastOrDefault();
            // Clearing pages may throw during teardown; the exception is swallowed so the
            // remaining close steps still run.
            try { viewer.SetPages(Array.Empty<ViewPage>(), false); paneViewer?.SetPages(Array.Empty<ViewPage>(), false); } catch { }
            if (LastActive is { } next) ColorField.ViewPicker = next.PickColorFromView;
            // The engine is shared by every window, so only the last window to close disposes it,
            // and it skips the per-tab closes.
            if (windows.Count == 0) { engine.Dispose(); return; }
            // While other windows remain, each tab's document and its source documents are closed
            // individually in the shared engine.
            foreach (var t in tabs.ToList()) { await engine.Close(t.Result.DocId); foreach (var s in t.Sources) await engine.Close(s); }
        };
    }

    /// <summary>Disable every other enabled document window while a dialog is open, and make the dialog
    /// (or the document window it belongs to) the one to bring forward.</summary>
    public static IDisposable HoldOthers(Window owner, Window? dialog = null)
    {
        // Walks up from nested dialogs to the document window that owns them. A dialog without an
        // owner falls back to UiExt.Main.
        var top = owner;
        while (top is DialogWindow dl) top = dl.OwnerWindow ?? UiExt.Main;
        // Only windows enabled right now are collected, so windows that were already disabled are
        // not part of the list handed to Held.
        var held = windows.Where(x => !ReferenceEquals(x, top) && x.IsEnabled).ToList();
        foreach (var x in held) x.IsEnabled = false;
        var prev = modalFront;
        // Activated in RegisterWindow forwards focus to this window while the others are disabled.
        modalFront = dialog ?? top;
        return new Held(held, prev);
    }

    public void BringForward()
    {
        // A minimised window is restored first, because Activate alone is not relied on to
        // un-minimise it.
        if (WindowState is WindowState.Minimized)
        {
            // On Windows, un-minimise via SW_RESTORE.
            if (OperatingSystem.IsWindows() && TryGetPlatformHandle() is { } h) ShowWindow(h.Handle, 9);
            else WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>The window (and tab, if any) already holding a path.</summary>
    static (MainWindow Window, DocTab Tab)? OpenIn(string full)
    {
        // Windows are searched oldest first, and the first tab with a matching path wins. Tabs
        // without a path never match.
        foreach (var win in windows)
        {
            var tab = win.tabs.FirstOrDefault(t => t.Path is not null && string.Equals(t.Path, full, PathCase));
            if (tab is not null) return (win, tab);
        }
        return null;
    }

    public static Func<string, Avalonia.Media.Imaging.Bitmap>? PicturesFor(Visual v)
    {
        // The owning window comes from the visual's top level. A dialog resolves to its owner, and
        // anything else falls back to LastActive.
        var win = TopLevel.GetTopLevel(v) is MainWindow w ? w : TopLevel.GetTopLevel(v) is DialogWindow { OwnerWindow: MainWindow ow } ? ow : LastActive;
        // With no window, the lookup returns null for every key.
        if (win is null) return _ => null;
        // Visuals inside the side pane read pictures from the other document.
        return win.paneViewer is not null && win.paneViewer.IsVisualAncestorOf(v) ? win.OtherPictureOf : win.PictureOf;
    }


    /// <summary>Drag a tab out: straight out or over another window puts it there,
    /// anywhere else gives it a window of its own (floating, not snapping).</summary>
    public async Task TearOut(DocTab t, PixelPoint? at = null)
    {
        // Pending file work and text input finish, and an open editor is committed, before the tab
        // moves.
        await fileWork;
        await PdfTextIn();
        CloseTextEditor(true);
        // A tab not held here, or the only tab, stays put.
        if (!tabs.Contains(t) || tabs.Count < 2) return;
        if (SideActive && (SideUses(t.Result.DocId) || t.Sources.Any(SideUses))) CloseSide();
        if (review is { Active: true } rv && (rv.Uses(t.Result.DocId) || t.Sources.Any(rv.Uses) || ReferenceEquals(t, shown))) rv.Close();
        // The shown tab hands over to its left neighbour, or to tabs[1] when it is first. For tabs
        // [A,B,C], tearing A shows B and tearing C shows B.
        if (ReferenceEquals(t, shown)) { var o = tabs[tabs.IndexOf(t) is var k && k > 0 ? k - 1 : 1]; Show(o); }
        // If Show did not switch away, the tab stays.
        if (ReferenceEquals(t, shown)) return;
        tabs.Remove(t); t.TabElement = null; RenderTabs();
        // Start at this window's size, corner at the drop point.
        var w = new MainWindow(engine) { Width = Bounds.Width > 0 ? Bounds.Width : Width, Height = Bounds.Height > 0 ? Bounds.Height : Height, WindowStartupLocation = WindowStartupLocation.Manual, Position = at ?? (Position + new PixelPoint(48, 48)) };
        void Seed() => w.Adopt(t);
        // The tab is adopted only after the new window has opened.
        w.Opened += (_, _) => Seed();
        w.Show();
    }
    /// <summary>
    /// The tab joins this window's active pane and becomes the shown tab.
    /// </summary>
    void Adopt(DocTab t) { t.Pane = activePane; tabs.Add(t); Show(t); }

    ContextMenu TabMenu(DocTab t)
    {
        var m = new ContextMenu();
        foreach (var it in GroupItems(t)) m.Items.Add(it);
        m.Items.Add(new Separator());
        // Disabled with a single tab, matching TearOut's own guard.
        var tear = new MenuItem { Header = "Move to new window", IsEnabled = tabs.Count > 1 };
        tear.Click += (_, _) => _ = TearOut(t);
        var close = new MenuItem { Header = "Close" };
        close.Click += async (_, _) => await CloseTab(t);
        m.Items.Add(tear); m.Items.Add(close);
        return m;
    }


    // State dump for the test driver: which windows hold what.
    public static string DescribeWindows() => string.Join(" | ", windows.Select((w, i) => $"window {i + 1}: {string.Join(", ", w.tabs.Select(t => (IsDirty(t, w.store, w.shown) ? "•" : "") + t.Name + (ReferenceEquals(t, w.shown) ? $" (shown, {w.store.Markups.Count} markups, {w.store.TextEdits.Count} text edits)" : "")))}"));
    /// <summary>
    /// An out-of-range index does nothing.
    /// </summary>
    public Task ScriptTearOut(int i) { return i < tabs.Count ? TearOut(tabs[i]) : Task.CompletedTask; }

    internal static JsonArray JsonStrings(IEnumerable<string> l) => new JsonArray(l.Select(x => (JsonNode)x).ToArray());

    /// <summary>
    /// The node is read as a markup id; an unknown id gives null.
    /// </summary>
    Markup? MarkupOf(JsonNode x) => store.Get((string)x!);

    static Control CardPreview(CombineItem it)
    {
        // An error wins over a thumbnail. Until the thumbnail exists, Office files show
        // "Converting…" and other files show "Loading…".
        if (it.Error is not null)
            return new TextBlock { Text = it.Error, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(6) };
        if (it.Thumb is null)
            return new TextBlock { Text = OfficeBridge.OfficeExt.ContainsKey(ExtOf(it.Name)) ? "Converting…" : "Loading…", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return new Image { Source = it.Thumb, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// The page count is added only once loading is done without error: " · 1 page" or " · 3
    /// pages".
    /// </summary>
    static string CardCaption(CombineItem it) =>
        KindOf(it.Name) + (it.Done && it.Error is null ? $" · {it.Pages} page{(it.Pages == 1 ? "" : "s")}" : "");

    internal static Button SmallButton(string text, string tip, Action action)
    {
        var b = UiExt.Tip(UiExt.Cls(new Button { Content = text, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(1) }, "secondary"), tip);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Prefers the sheet number, then its label, then a 1-based page name: index 0 gives "Page 1".
    /// </summary>
    internal static string SheetName(SheetKey k, int i) => k.Number ?? k.Label ?? $"Page {i + 1}";

    void OnPageChanged(int i) => ribbon.SetPage(i, viewer.Pages.Count, shown);

    void OnZoomChanged(double z) => ribbon.SetZoom(z);

    void OnRendered(string kind, RenderResult r)
    {
        // "base" renders are counted apart; every other kind counts as detail.
        if (kind == "base")
        {
            baseCount++; lastBaseMs = r.Milliseconds;
            // The first-page time is recorded once per window, on the first base render.
            if (FirstPageAt is null)
            {
                FirstPageAt = DateTimeOffset.UtcNow;
                App.Mark($"first page shown (render {r.Milliseconds:F0} ms)");
            }
        }
        else { detailCount++; lastDetailMs = r.Milliseconds; }
    }

    void Redraw()
    {
        DrawMarkups(null);
        DrawToolLayers(null);
    }
}
