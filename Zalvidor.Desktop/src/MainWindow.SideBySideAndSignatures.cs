using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Markups;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;
using M = Zalvidor.Model.Markups;
namespace Zalvidor.Desktop;

public partial class MainWindow : IInteractionHost
{
    // ──── a second document in view (Window > Side by Side / Compare Documents) ────

    public async Task OpenSide(string title, IReadOnlyList<(int Src, int Page, int Rot)> pages,
        Func<int, SidePageLink?> left, Func<int, SidePageLink?> right, Action? onClose = null)
    {
        if (SideActive) CloseSide();
        // The right-hand document must not change while it is being looked at beside something.
        MergeGroups();
        var infos = await engine.PageInfos(pages.Select(p => (p.Src, p.Page, p.Rot)).ToList());
        SideActive = true; toLeft = left; toRight = right; sideOnClose = onClose ?? (() => { });
        sideSrcs = pages.Select(p => p.Src).ToHashSet();
        sideTitle.Text = title; sideTitle.Tip(title);
        sideWrap.IsVisible = true;
        LayOutSide();   // browser, splitter and the right-hand documents' step down to half on the way in
        sideViewer!.SetMode(viewer.Mode, viewer.Cover);
        // Index becomes the position in this side list, which Follow passes to the link functions.
        sideViewer.SetPages(pages.Select((p, i) => new ViewPage(infos[i] with { Index = i }, p.Src, p.Page, p.Rot)).ToList());
        ribbon.SideOpen(true);
        // Once every pane has its width: each loads and lays out its own pages.
        Dispatcher.UIThread.Post(() => Follow(viewer, true), DispatcherPriority.Background);
    }

    public void CloseSide()
    {
        if (!SideActive) return;
        SideActive = false; toLeft = toRight = null; sideSrcs.Clear();
        sideWrap.IsVisible = false;
        sideViewer!.SetPages([]);
        LayOutSide();   // browser, splitter and the right-hand documents have their full width again
        ribbon.SideOpen(false);
        // Cleared before the call, so it runs once, and an onClose set by a side view the callback
        // opens is not overwritten.
        var back = sideOnClose; sideOnClose = () => { };
        back();
    }

    /// <summary>Does the open side-by-side view show this document?</summary>
    public bool SideUses(int src) => SideActive && sideSrcs.Contains(src);

    /// <summary>Brings the side back in step with the right-hand document's mode and page orientation (after changing either one).</summary>
    public void SideMatchMode()
    {
        if (!SideActive) return;
        sideViewer!.SetMode(viewer.Mode, viewer.Cover);
        Follow(viewer, true);
    }

    // A layout change (the page posted as loaded, say) arrives in a burst: only the last is worth doing.
    void FollowSoon(PageViewer from)
    {
        // At most one follow is queued. A later request from the other viewer takes the slot, and
        // the earlier queued call then does nothing, so the last source wins.
        if (followDue == from) return;
        followDue = from;
        Dispatcher.UIThread.Post(() =>
        {
            if (followDue == from) { followDue = null; Follow(from); }
        }, DispatcherPriority.Render);   // after the viewer's own scroll has been clamped and its page loaded
    }

    /// <summary>
    /// Brings the other viewer in line with <paramref name="from"/>: the same place, at a zoom that
    /// shows the same PDF length whatever rotation and crop either way. Viewport rather than extent,
    /// so neither viewer drifts against the other as its own page comes and goes.
    /// </summary>
    void Follow(PageViewer from, bool force = false)
    {
        // A forced follow ignores both the unlinked state and a viewer that Follow itself just
        // moved.
        if (!SideActive || toLeft is null || toRight is null || sideViewer is null
            || !sideLinked && !force || quietViewer == from && !force) return;
        var to = from == viewer ? sideViewer : viewer;
        double w = from.Viewport.ViewportWidth, h = from.Viewport.ViewportHeight;
        // Before first layout the viewport is zero-sized; the Background follow posted by OpenSide
        // runs again once it has a size.
        if (w <= 0 || h <= 0 || from.Pages.Count == 0 || to.Pages.Count == 0) return;
        Point mid = new(w / 2, h / 2);
        // The page under the viewport's centre, else the current page when the centre falls
        // between pages.
        var p0 = from.PageAt(mid) ?? from.Pages[from.CurrentPage()];
        int i = p0.Info.Index;
        var link = from == viewer ? toLeft(i) : toRight(i);
        if (link is null || link.Page >= to.Pages.Count) return;
        var q = to.Pages[link.Page];
        Pt src = from.ToPage(p0, mid);
        Pt dst;
        double z;
        if (link.T is { } T)
        {
            // Linked pages with a mapping of their own (Compare) ride that exact mapping.
            dst = T.Apply(src);
            // Scales zoom by the mapping's linear factor, the square root of its determinant. A
            // mapping that doubles both axes (A = D = 2, B = C = 0) has determinant 4, so zoom 1.0
            // on one side becomes 0.5 on the other and both show the same stretch of page.
            z = from.Zoom / Math.Sqrt(Math.Abs(T.A * T.D - T.B * T.C));
        }
        else
        {
            // Same point of the document, an inch for an inch, whatever rotation and crop
            // either way. The page's Width is its cropped size, so the rotated corners sit
            // where its crop puts them.
            Pt x = p0.Info.Matrix.Apply(src), c = q.Info.Matrix.Invert().Apply(
                new(x.X / p0.Info.Width * q.Info.Width, x.Y / p0.Info.Height * q.Info.Height));
            dst = c;
            // Page widths set the ratio: at zoom 1.0 on a 612-wide page, a 1224-wide linked page
            // gets 0.5, so each fills the same screen width.
            z = from.Zoom * p0.Info.Width / q.Info.Width;
        }
        Hush(to);   // nothing it does next is an action of the reader's
        // A change under 0.1% is left alone, so repeated follows do not keep re-zooming and
        // re-laying out the target.
        if (Math.Abs(to.Zoom / z - 1) > 1e-3) to.SetZoom(z);
        // Continuous shows a page per single, Spread a page per spread: keep the right one in view first,
        // or every follow of either changes the layout out from under the page being followed.
        if (to.Mode is ViewMode.Continuous or ViewMode.Facing && to.Pages[to.CurrentPage()].Spread != q.Spread)
            to.GoToPage(link.Page);
        to.UpdateLayout();
        double vy = to.Viewport.ViewportHeight;
        Point m = to.ToViewport(q, dst);
        // Centres the mapped point horizontally in the target.
        to.Viewport.ScrollToHorizontalOffset(to.Viewport.HorizontalOffset + m.X - to.Viewport.ViewportWidth / 2);
        // The followed point keeps its height on screen, clamped to the target's viewport; if the
        // two viewports share no visual root, the midpoint height is used instead.
        double ay = from.Viewport.TranslatePoint(mid, to.Viewport)?.Y ?? mid.Y;
        to.Viewport.ScrollToVerticalOffset(to.Viewport.VerticalOffset + m.Y - Math.Min(vy, Math.Max(0, ay)));
    }

    // Moves made by Follow itself, not by the reader: the viewer moved does not follow back.
    void Hush(PageViewer v)
    {
        quietViewer = v;
        int seq = ++quietSeq;
        // Two Background passes before clearing, so the scroll and layout events raised by
        // Follow's own moves still see the viewer as quiet. The sequence number keeps an older
        // Hush from clearing a newer one.
        Dispatcher.UIThread.Post(() => Dispatcher.UIThread.Post(() =>
        {
            if (quietSeq == seq) quietViewer = null;
        }, DispatcherPriority.Background), DispatcherPriority.Background);
    }

    public async Task SideBySideDialog()
    {
        if (SideActive) { CloseSide(); return; }
        var cur = shown;
        if (cur is null) { Notice("Open a PDF first"); return; }
        var others = tabs.Where(t => t != cur && t.State is not null).ToList();
        if (others.Count == 0) { Notice("Open the other document in a tab first: it is shown beside this one"); return; }
        // With only one other tab, it is shown without asking.
        var other = others[0];
        if (others.Count > 1)
        {
            var d = new Options(this, "Side by side", "Show");
            d.Note("The document chosen is shown left of this one. Panning, zooming and turning pages on either side moves the other the same way.");
            var pick = d.Named<ComboBox>("tab", new ComboBox());
            foreach (var tab in others)
                pick.Items.Add(new ComboBoxItem { Content = tab.Name, Tag = tab.Name }.Tip(tab.Path ?? tab.Name));
            pick.SelectedIndex = 0;
            d.Body.Children.Add(pick);
            if (!d.Ask()) return;
            other = others[pick.SelectedIndex];
        }
        var pages = PagesOfState(other);
        if (pages.Count == 0) return;
        // Quarter turns, wrapped: a page at 3 in a tab turned by 1 shows at 0, so the left pages
        // turn with the current tab's view.
        await OpenSide(other.Name, pages.Select(p => (p.Src, p.Index, (p.Rotate + cur.ViewRotate) % 4)).ToList(),
            page => new SidePageLink(Math.Min(page, pages.Count - 1), null),
            k => store.Pages.Count > 0 ? new SidePageLink(Math.Min(k, store.Pages.Count - 1), null) : null);
    }

    static List<PageRef> PagesOfState(DocTab t)
    {
        if (t.State is null) return [];
        using var doc = JsonDocument.Parse(t.State.Snap);
        return JsonSerializer.Deserialize<List<PageRef>>(doc.RootElement.GetProperty("pages"), Json.Options) ?? [];
    }

    public void ScriptShowTab(int i)
    {
        if (i >= 0 && i < tabs.Count) Show(tabs[i]);
    }

    public string DescribeSide()
    {
        if (!SideActive || sideViewer is null) return "closed";
        int sp = sideViewer.CurrentPage(), mp = viewer.CurrentPage();
        return $"open \"{sideTitle.Text}\" · left page {sp + 1} zoom {sideViewer.Zoom:F3} · right page {mp + 1} zoom {viewer.Zoom:F3} · linked {sideLinked}";
    }

    // ──── signatures saved per user (Markup > Signature or Image…) ────

    static List<SavedPicture> LoadSignatures()
    {
        try
        {
            using var doc = JsonDocument.Parse(AppSettings.Get(SigKey) ?? "[]");
            // Entries missing a PNG data URL, or 3,000,000 characters long or more, are dropped. A
            // missing id gets a new one, and names are cut to 60 characters. JSON that cannot be
            // read gives an empty list.
            return [.. doc.RootElement.EnumerateArray()
                // Data URLs, capped.
                .Where(x => x.TryGetProperty("url", out var u) && u.GetString() is { } s && s.StartsWith("data:image/png;base64,", StringComparison.Ordinal) && s.Length < 3_000_000)
                .Select(x => new SavedPicture(
                    x.TryGetProperty("id", out var i) && i.GetString() is { } a ? a : M.NewId(),
                    x.TryGetProperty("name", out var n) && n.GetString() is { } b ? (b.Length > 60 ? b[..60] : b) : "Signature",
                    x.GetProperty("url").GetString()!))];
        }
        catch { return []; }
    }

    void SaveSignatures(List<SavedPicture> list)
    {
        AppSettings.Set(SigKey, JsonSerializer.Serialize(list.Select(x => new { id = x.Id, name = x.Name, url = x.Url })));
    }

    internal static byte[] PngOf(Bitmap b)
    {
        using var ms = new MemoryStream();
        b.Save(ms, new PngBitmapEncoderOptions());
        return ms.ToArray();
    }

    static string DataUrl(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);

    /// <summary>
    /// Everything after the first comma is taken as the base64 payload.
    /// </summary>
    static Bitmap FromDataUrl(string url) =>
        new(new MemoryStream(Convert.FromBase64String(url[(url.IndexOf(',') + 1)..])));

    /// <summary>An uploaded picture, scaled to 800 pixels on its longest edge and stored as PNG.</summary>
    static string PictureUrl(byte[] file)
    {
        var src = new Bitmap(new MemoryStream(file));
        // Only shrinks: 1600×400 gives scale 0.5 and 800×200, and anything 800 or smaller stays as
        // is. Max(1, …) keeps a 4000×2 strip at least a pixel high.
        double scale = Math.Min(1, 800.0 / Math.Max(src.PixelSize.Width, src.PixelSize.Height));
        if (scale < 1)
            src = src.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)Math.Round(src.PixelSize.Width * scale)),
                Math.Max(1, (int)Math.Round(src.PixelSize.Height * scale))), BitmapInterpolationMode.HighQuality);
        return DataUrl(PngOf(src));
    }

    /// <summary>A picture file chosen by the user: its name and its bytes (null when none was chosen).</summary>
    static async Task<(string Name, byte[]? Bytes)> PickFileAsync(Window owner, string title)
    {
        var pick = new Ui.OpenFileDialog { Title = title, Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp" };
        if (pick.ShowDialog(owner) != true) return ("", null);
        var name = Path.GetFileNameWithoutExtension(pick.FileName);
        return (name.Length > 60 ? name[..60] : name, await File.ReadAllBytesAsync(pick.FileName));
    }

    /// <summary>A picture file kept among the saved signatures and pictures.</summary>
    async Task AddPictureFromFile(string path)
    {
        try
        {
            var sigs = LoadSignatures();
            sigs.Add(new SavedPicture(M.NewId(), Path.GetFileNameWithoutExtension(path), PictureUrl(await File.ReadAllBytesAsync(path))));
            SaveSignatures(sigs);
        }
        catch (Exception ex) { Notice("Could not read that picture: " + ex.Message); }
    }

    public void SignatureDialog()
    {
        if (shown is null) { Notice("Open a PDF first"); return; }
        List<SavedPicture> sigs = LoadSignatures();
        bool nameDate = AppSettings.Get("pmk.sigName") == "1";
        var d = new Options(this, "Signature or image stamp", "Place");
        var list = new StackPanel();
        d.Body.Children.Add(list);
        string chosen = sigs.FirstOrDefault()?.Id ?? "new";
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var s in sigs)
            {
                var b = new Image { Width = 130, Height = 56, Source = FromDataUrl(s.Url), Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
                RenderOptions.SetBitmapInterpolationMode(b, BitmapInterpolationMode.HighQuality);
                // The chosen picture's row shows ticked; a click on a row chooses its picture.
                var row = d.Option(chosen == s.Id, b, [new Run(s.Name)], chosen, null, () => chosen = s.Id);
                // Named before it joins the form: a styled element keeps its name.
                row.Name = s.Id;
                list.Children.Add(row);
                row.Tag = s;
                var del = new Button
                {
                    Content = "✕", Padding = new Thickness(8, 2), Margin = new Thickness(0, 16, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray
                }.Tip("Remove");
                del.Click += (_, _) =>
                {
                    sigs.RemoveAll(x => x.Id == s.Id);
                    SaveSignatures(sigs);
                    // Removing the selected picture moves the choice to the first one left, or to
                    // a new signature.
                    if (chosen == s.Id) chosen = sigs.FirstOrDefault()?.Id ?? "new";
                    Rebuild();
                };
                row.Children.Add(del);
            }
        }
        Rebuild();
        d.Note("Sign here (mouse, pen or finger), or add a picture (a scanned signature, a logo):");
        var pad = new SignaturePad { Width = 440, Height = 150, Background = Brushes.White };
        pad.StrokeCollected += () => { chosen = "new"; var me = list.Children.OfType<RadioButton>().FirstOrDefault(r => r.Name == "new"); if (me is not null) me.IsChecked = true; };
        d.Body.Children.Add(new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Child = pad, HorizontalAlignment = HorizontalAlignment.Left });
        var bar = d.Row();
        var clear = new Button { Content = "Clear", Margin = new Thickness(0, 4, 6, 0), Padding = new Thickness(10, 2) }.Cls("secondary");
        var pick = new Button { Content = "From picture…", Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(10, 2) }.Cls("secondary");
        clear.Click += (_, _) => { pad.Clear(); chosen = "new"; var me = list.Children.OfType<RadioButton>().FirstOrDefault(r => r.Name == "new"); if (me is not null) me.IsChecked = true; };
        pick.Click += async (_, _) =>
        {
            var (name, bytes) = await PickFileAsync(this, "Choose a picture");
            if (bytes is null) return;
            try { sigs.Add(new SavedPicture(M.NewId(), name, PictureUrl(bytes))); SaveSignatures(sigs); Rebuild(); }
            catch (Exception ex) { Notice("Could not read that picture: " + ex.Message); }
        };
        bar.Children.Add(clear);
        bar.Children.Add(pick);
        var named = d.Named<CheckBox>("named", d.Check($"Add my name ({Author}) and today's date under it", nameDate));
        d.Note("A picture of a signature, not a certified digital signature.");
        // Hidden fields read only after the dialog closes. Strokes are shapes split by '|', points
        // by spaces and x,y by a comma, in invariant culture.
        var file = d.Named<TextBox>("file", new TextBox { IsVisible = false });
        var strokes = d.Named<TextBox>("strokes", new TextBox { IsVisible = false });
        var pic = d.Named<TextBox>("pick", new TextBox { IsVisible = false });
        d.Body.Children.Add(file);
        d.Body.Children.Add(strokes);
        d.Body.Children.Add(pic);
        if (!d.Ask()) return;
        if ((file.Text ?? "").Length > 0) _ = AddPictureFromFile(file.Text);
        if ((strokes.Text ?? "").Length > 0)
        {
            foreach (string shape in strokes.Text.Split('|'))
                pad.Add([.. shape.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(','))
                    .Select(p => new Avalonia.Point(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)))]);
            chosen = "new";
        }
        // A valid index here wins over a drawn signature.
        if (int.TryParse(pic.Text, out int picked) && picked >= 0 && picked < sigs.Count) chosen = sigs[picked].Id;
        nameDate = named.IsChecked == true;
        AppSettings.Set("pmk.sigName", nameDate ? "1" : "0");
        string url;
        if (chosen == "new")
        {
            if (pad.Strokes.Count == 0) { Notice("Sign in the box first, or choose a saved one"); return; }
            // Crop to the ink (with a little room), then rasterise at double for crispness.
            Rect ink = pad.GetBounds();
            // Six units of room round the ink, clipped to the pad. Ink at (2, 10, 100×40) crops to
            // (0, 4, 108×52) and renders at 216×104 pixels.
            var crop = new Rect(ink.X - 6, ink.Y - 6, ink.Width + 12, ink.Height + 12).Intersect(new Rect(0, 0, pad.Width, pad.Height));
            using var rtb = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Round(crop.Width * 2)),
                Math.Max(1, (int)Math.Round(crop.Height * 2))), new Vector(96, 96));
            // The translation is applied before the scale, so the crop's top-left lands at pixel
            // (0, 0).
            using (var dc = rtb.CreateDrawingContext(true))
            using (dc.PushTransform(Matrix.CreateScale(2, 2)))
            using (dc.PushTransform(Matrix.CreateTranslation(-crop.X, -crop.Y)))
                pad.DrawStrokes(dc);
            url = DataUrl(PngOf(rtb));
            // A freshly drawn signature is kept under the author's name.
            sigs.Add(new SavedPicture(M.NewId(), Author, url));
            SaveSignatures(sigs);
        }
        else
        {
            var saved = sigs.FirstOrDefault(x => x.Id == chosen);
            if (saved is null) return;
            url = saved.Url;
        }
        PlaceSignature(url, nameDate ? $"{Author} · {DateTime.Now:yyyy-MM-dd}" : "");
    }

    void PlaceSignature(string url, string caption)
    {
        var src = FromDataUrl(url);
        int pixW = src.PixelSize.Width, pixH = src.PixelSize.Height;
        // Caption at a fifth of the image height, never under 14: a 104-pixel image gets 21, and
        // the stamp becomes 104 + 21 + 8 = 133 pixels tall.
        double fontPx = Math.Max(14, Math.Round(pixH * 0.2));
        var typeface = new Typeface(FontLook.Helvetica, weight: FontWeight.Normal, stretch: FontStretch.Normal);
        var labelText = caption.Length > 0
            ? new FormattedText(caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontPx,
                new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11))) : null;
        // As wide as the wider of the picture and the caption plus 4.
        int w = Math.Max(pixW, labelText is null ? 0 : (int)Math.Ceiling(labelText.WidthIncludingTrailingWhitespace) + 4);
        int h = pixH + (labelText is null ? 0 : (int)fontPx + 8);
        using var combined = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
        using (var dc = combined.CreateDrawingContext(true))
        {
            dc.DrawImage(src, new Rect(0, 0, pixW, pixH));
            // Puts the baseline at pixH + fontPx + 2, whatever the font's ascent.
            if (labelText is not null) dc.DrawText(labelText, new Point(2, pixH + fontPx + 2 - labelText.Baseline));
        }
        var stored = ImageFrom(PngOf(combined));
        tools.UsePicture(stored);
        Notice("Click where it goes, or drag its size");
    }

    public TableEditor? Tables => tableEditor;

    void InitTables()
    {
        tableEditor = new TableEditor(viewer, store, new TableHost(this), editorLayer);
        tools.Table = tableEditor;
        // Tunnel routing lets the table editor take typed text before anything inside the
        // viewport; text it uses goes no further.
        viewer.Viewport.AddHandler(TextInputEvent, (_, e) => { if (tableEditor.TextInput(e.Text ?? "")) e.Handled = true; }, RoutingStrategies.Tunnel);
    }

    /// <summary>Opens the table editor on a table markup: at its first cell when new, else at the cell under <paramref name="at"/>.</summary>
    public void EditTable(Markup m, bool isNew, Pt? at)
    {
        // Already editing this table: it stays where it is.
        if (tableEditor is null || (tableEditor.Active && tableEditor.TableId == m.Id)) return;
        // A new table opens at its first cell. Without a point, the cell is left to the editor.
        tableEditor.Open(m.Id, isNew ? (0, 0) : at is { } p ? TableKind.CellAt(m, p) : null, true);
    }
}
