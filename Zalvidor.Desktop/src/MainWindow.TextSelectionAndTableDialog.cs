using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

/// <summary>Main window: ribbon, bookmarks, viewer with overlay and text selection. In-process engine.</summary>
public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>Table dialogue with dimensions, grid and first-row header. Cancelling a table just created
    /// rolls the document back.</summary>
    public void EditTableDialog(Markup m, bool isNew)
    {
        // The dialogue edits a copy, so cancelling leaves m.Table as it was; the copy is stored
        // only at the end.
        var t = (m.Table ?? TableKind.NewTable(0, 3, 3)).Clone();
        var d = new Options(this, isNew ? "New table" : "Table", "OK");
        d.Body.MaxWidth = 900;
        var row = d.Row();
        var ed = new TableDialog { d = d, row = row, t = t };
        NumberBox TableDim(string label, string name, int v, int max) => ed.Field(label, name, v, max);
        void Build() => ed.Build();
        void Resize(int rows, int cols) => ed.Resize(rows, cols);
        void SyncCells() => ed.Save();
        var rowsIn = TableDim("Rows", "rows", t.Rows, MaxRows);
        var colsIn = TableDim("Columns", "cols", t.Cols, MaxCols);
        var hdr = d.Named("header", d.Check("First row is a header", t.Header, row));
        (ed.rowsIn, ed.colsIn, ed.hdr) = (rowsIn, colsIn, hdr);
        d.Note("Tab moves to the next cell. Rows copied from Excel can be pasted into a cell. Colours, line width and font size: Properties.");
        var grid = ed.grid = new Grid();
        var host = new ScrollViewer { Content = grid, MaxHeight = 420,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        d.Body.Children.Add(host);
        var boxes = new List<List<TextBox>>();
        // Resizes only when both fields parse and one of them differs from the table, so a field
        // cleared mid-typing leaves the table and grid unchanged.
        rowsIn.TextChanged += (_, _) => { if (rowsIn.Number is { } rr && colsIn.Number is { } cc) { var rn = (int)rr; var cn = (int)cc; if (rn != t.Rows || cn != t.Cols) { Resize(rn, cn); Build(); } } };
        colsIn.TextChanged += (_, _) => { if (rowsIn.Number is { } rr && colsIn.Number is { } cc) { var rn = (int)rr; var cn = (int)cc; if (rn != t.Rows || cn != t.Cols) { Resize(rn, cn); Build(); } } };
        hdr.Click += (_, _) => { t.Header = hdr.IsChecked == true; Build(); };
        Build();
        var cells = d.Named("cells", new TextBox { IsVisible = false });
        d.Body.Children.Add(cells);
        // Only a new table rolls back on cancel; cancelling an edit of an existing table just
        // discards the copy.
        if (!d.Ask()) { if (isNew) store.Rollback(); return; }
        { t.Header = hdr.IsChecked == true;
          // Header and dimensions are read from the fields once more before the cells are
          // collected.
          if (rowsIn.Number is { } rn && colsIn.Number is { } cn && ((int)rn != t.Rows || (int)cn != t.Cols))
              Resize((int)rn, (int)cn); }
        SyncCells();
        if ((cells.Text ?? "").Length > 0)   // a paste (Excel): rows of cells, columns of the widest row
        {
            // Rows are separated by '/' and cells by '|'. For example, "a|b|c/d" gives two rows,
            // the widest having three cells, so the table grows to at least 2×3. It never shrinks
            // here. Cells past the end of a short row keep their values.
            var lines = cells.Text.Split('/').Select(l => l.Split('|')).ToList();
            Resize(Math.Max(t.Rows, lines.Count), Math.Max(t.Cols, lines.Max(x => x.Length)));
            for (var i = 0; i < lines.Count; i++)
                for (var j = 0; j < lines[i].Length; j++) t.Cells[i][j] = lines[i][j];
        }
        var data = Sanitize.Table(JsonSerializer.SerializeToElement(t, Json.Options));
        // A null result from Sanitize.Table means nothing is stored, even though the dialogue was
        // confirmed.
        if (data == null) return;
        store.Update(m.Id, x => x.Table = data, !isNew);
    }

    /// <summary>
    /// The key is source plus source page index, so two pages built from the same source page share
    /// one cached text; out of range gives "".
    /// </summary>
    private string TextKey(int page) =>
        page >= store.Pages.Count ? "" : $"{store.Pages[page].Src}:{store.Pages[page].Index}";

    /// <summary>Synchronous, for the UI thread only: the text if cached, otherwise triggers a background load.</summary>
    public PageText? TextOf(int page)
    {
        if (page >= store.Pages.Count) return null;
        var key = TextKey(page);
        if (!pageTexts.ContainsKey(key))
        {
            pageTexts[key] = null!;   // null sentinel between calls: one load per page
            var pr = store.Pages[page];
            _ = Task.Run(async () =>
            {
                // A failed load leaves the null sentinel in place, so TextOf never retries that
                // page.
                try { pageTexts[key] = await engine.Text(pr.Src, pr.Index); }
                catch { pageTexts[key] = null!; }
                // The load finishes off the UI thread, so the redraw is posted to the dispatcher.
                // The window may have closed in the meantime.
                viewer.Dispatcher.Post(() =>
                {
                    if (IsClosed) return;
                    DrawToolLayers(null);   // highlights and search hits get coordinates
                    ResolvePendingSel();   // a drag or search started before the load
                });
            });
        }
        // Null while the load is running or after it failed.
        return pageTexts[key];
    }

    public async Task<PageText?> TextAsync(int page)
    {
        if (page >= store.Pages.Count) return null;
        var key = TextKey(page);
        // TextOf's null sentinel does not count as a hit, so this starts its own load even while
        // one is already running.
        if (pageTexts.GetValueOrDefault(key) is { } hit) return hit;
        var pr = store.Pages[page];
        try
        {
            var t = await engine.Text(pr.Src, pr.Index);
            pageTexts[$"{pr.Src}:{pr.Index}"] = t;
            return t;
        }
        catch { return null; }
    }

    /// <summary>One page's marked range; both ends are code-unit indices, regardless of drag direction.</summary>
    public sealed class TextSelection { public int Page, A, B; public bool Dragging; }

    private void SetTextSel(TextSelection? sel)
    {
        // The old page is redrawn to clear its range; the new page is redrawn only if it is a
        // different page.
        var old = textSel?.Page;
        textSel = sel;
        if (old is { } o) Redraw(o);
        if (sel is { } n && n.Page != old) Redraw(n.Page);
        PlaceTextbar();
        ribbon.TextSelected(sel != null);
    }

    private void ResolvePendingSel()
    {
        // Nothing happens until the page's text is cached; the pending drag stays stored until
        // then.
        if (pendingSel is not (var page, var st, var tol, var en, var done)) return;
        if (pageTexts.GetValueOrDefault(TextKey(page)) is not { } pt) return;
        pendingSel = null;
        var a = TextGeom.CharAt(pt, st, tol);
        if (a < 0) { SetTextSel(null); return; }
        // The end point uses unlimited tolerance, so it snaps to the nearest character. With no
        // end point the range collapses to the start character.
        var b = en is { } e2 ? TextGeom.CharAt(pt, e2, double.PositiveInfinity) : -1;
        SetTextSel(new TextSelection { Page = page, A = a, B = b >= 0 ? b : a, Dragging = !done });
    }

    /// <summary>Text selection drag. Touches the ribbon only when the state changes: each move event
    /// calling SetTextSel would invalidate the page.</summary>
    public bool TextDrag(int page, Pt p, TextPhase phase, double tol)
    {
        var pt = TextOf(page);
        switch (phase)
        {
            case TextPhase.Start:
                pendingSel = null;
                // With a negative tolerance and no text, nothing is deferred: a stays -1 and the
                // drag is refused.
                if (pt == null && tol >= 0)     // start touching: resolved when the text arrives
                {
                    SetTextSel(null);           // never leave the previous page's range highlighted
                    pendingSel = (page, p, tol, null, false);
                    return true;
                }
                var a = pt == null ? -1 : TextGeom.CharAt(pt, p, tol);
                SetTextSel(a < 0 ? null : new TextSelection { Page = page, A = a, B = a, Dragging = true });
                return a >= 0;
            default:
                // Moves made before the text arrived only update the pending end point. End marks
                // it done, so the resolved selection is not left in the dragging state.
                if (pendingSel is (var pPage, var pStart, var ptol, _, var pDone) && pPage == page)
                {
                    pendingSel = (page, pStart, ptol, p, pDone || phase == TextPhase.End);
                    if (pt != null) ResolvePendingSel();
                    return true;
                }
                if (pt == null || textSel == null || textSel.Page != page) return false;
                var ch = TextGeom.CharAt(pt, p, double.PositiveInfinity);
                // Redraws only when the end character actually changes, not on every move event.
                if (ch >= 0 && ch != textSel.B) { textSel.B = ch; Redraw(page); }
                // The bar is hidden while dragging and placed once the drag ends.
                if (phase == TextPhase.End) { textSel.Dragging = false; PlaceTextbar(); }
                return true;
        }
    }

    /// <summary>Marked range as (first page, text, single-level lines). The rectangles of a two-line range
    /// join into one box, which makes the copy come out as four lines because PDFium reads the char gap
    /// between glyph boxes instead of the real space. One box per line and the copy reassembles exactly.</summary>
    private (int Page, string Text, List<Box> Lines)? Selection()
    {
        // Null while the page's text is still loading.
        if (textSel is not { } s || TextOf(s.Page) is not { } pt) return null;
        return (s.Page, TextGeom.RangeText(pt, s.A, s.B), TextGeom.LineBoxes(pt, s.A, s.B));
    }

    /// <summary>The system clipboard is async; the failure modes on it are exotic enough that the caller
    /// just reports the copy's result.</summary>
    private void SetClipboardText(string text)
    {
        var cb = Clipboard ?? throw new InvalidOperationException("No clipboard");
        Sync.Wait(cb.SetTextAsync(text));
    }

    public bool CopyText()
    {
        if (store.SelectedIds.Count > 0) return false;   // the selected item has priority
        // An empty selection returns false so the key falls through to other handlers.
        if (Selection() is not (_, { } text, _) || text.Length == 0) return false;
        try { SetClipboardText(text); Notice("Text copied"); }
        catch { Notice("Could not copy the text"); }
        // True even when the clipboard fails: the copy was handled, and the notice reports the
        // failure.
        return true;
    }

    /// <summary>Escape with text selected: clear the selection instead of switching tools.</summary>
    public bool DropTextSelection()
    {
        if (textSel == null) return false;
        SetTextSel(null);
        return true;
    }

    // --- Quick bar on top of the text selection, anchored to its start --------------------------------

    private void InitTextbar()
    {
        var bar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var (act, label, enabled) in new[]
                 { ("edit", "Edit", true), ("copy", "Copy", true), ("highlight", "Highlight", true),
                   ("underline", "Underline", true), ("strikeout", "Strike out", true),
                   ("link", "Link…", true), ("replace", "Replace…", true) })
        {
            var act2 = act;
            var b = UiExt.Cls(new Button { Content = label, Padding = new Thickness(8, 4), Margin = new Thickness(1),
                IsEnabled = enabled }, "secondary");
            if (!enabled)
            {
                UiExt.Tip(b, "(Not in the WPF build yet)");
                ToolTip.SetShowOnDisabled(b, true);
            }
            b.Click += (_, _) => TextAction(act2);
            bar.Children.Add(b);
        }
        textbar.Child = new Border { Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(3), BoxShadow = BoxShadows.Parse("0 2 10 0 #33000000"),
            Margin = new Thickness(0, 0, 6, 6), Child = bar };
        textbar.PlacementTarget = viewer.Viewport;
        ViewHost.Children.Add(textbar);
        // The bar's offsets are in viewport coordinates, so it has to be moved on every scroll.
        viewer.Viewport.ScrollChanged += (_, _) => { if (textSel != null) PlaceTextbar(); };
        Deactivated += (_, _) => textbar.IsOpen = false;   // Popups stay open when the window deactivates
        Deactivated += (_, _) => { tools.ReleaseKeys(); Pan.ReleaseSpace(viewer); };   // a window switch mid-hold would keep the key's logic going when it returned
        Activated += (_, _) => PlaceTextbar();
    }

    private void PlaceTextbar()
    {
        var sel = textSel?.Dragging == true ? null : Selection();
        // The bar is hidden while the window is inactive, except while a script is running.
        if (sel is not (var p, _, var lines) || lines.Count == 0 || p >= viewer.Pages.Count || !(IsActive || Script.Running))
        { textbar.IsOpen = false; return; }
        var pv = viewer.Pages[p];
        var pts = lines.SelectMany(TextGeom.QuadOf).Select(c => viewer.ToViewport(pv, c)).ToList();
        var left = pts.Min(c => c.X);
        var top = pts.Min(c => c.Y);
        var bottom = pts.Max(c => c.Y);
        textbar.IsOpen = true;               // required to measure the bar (DesiredSize = 0 with the popup closed)
        textbar.Child!.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var barH = textbar.Child.DesiredSize.Height;
        var viewH = viewer.Viewport.ViewportHeight;
        // The bar goes 8 below the selection if it then ends more than 10 above the viewport
        // bottom; otherwise it goes above, clamped to 8. With bottom 500, bar 40 and viewport 600:
        // 548 < 590, so y = 508.
        var y = bottom + 8 + barH < viewH - 10 ? bottom + 8 : Math.Max(8, top - barH - 8);
        textbar.HorizontalOffset = Math.Max(8, left);
        textbar.VerticalOffset = y;
    }

    /// <summary>`act` is a quick-bar action or a text markup type. Requires `textSel` and text loaded for the page.</summary>
    public void TextAction(string act)
    {
        if (Selection() is not (var p, var text, var lines) || lines.Count == 0) return;
        if (act == "edit")
        {
            // A and B are ordered because a backward drag leaves A greater than B.
            if (textSel is { } s) EditPdfTextIn(s.Page, Math.Min(s.A, s.B), Math.Max(s.A, s.B));
            return;
        }
        if (act == "replace") { ReplaceSelection(); return; }
        if (act == "link") { LinkSelection(); return; }
        if (act == "copy")
        {
            try { SetClipboardText(text); Notice("Text copied"); } catch { Notice("Could not copy the text"); }
            return;
        }
        // Only these three types create a markup; any other action name is ignored.
        if (!(act is "highlight" or "underline" or "strikeout") || Interaction.TypeOf(act) is not { } type) return;
        // One box covering every line goes into Points, while Quads keep one quad per line.
        var bbox = Model.Markups.Bbox(lines.SelectMany(TextGeom.QuadOf));
        var now = Iso.Now();
        var m = new Markup
        {
            Id = Model.Markups.NewId(),
            Page = p,
            Type = type,
            Points = [new(bbox.X0, bbox.Y0), new(bbox.X1, bbox.Y1)],
            Style = tools.Styles[type].Clone(),
            Text = "",
            Comment = text,
            Subject = Model.Markups.DefaultSubject(type),
            Author = Author,
            Created = now,
            Modified = now,
            Quads = lines.Select(TextGeom.QuadOf).ToList(),
        };
        store.Add(m);
        SetTextSel(null);
    }

    private void DrawTextLayer(int page, DrawingContext dc)
    {
        if (page >= viewer.Pages.Count || pageTexts.GetValueOrDefault(TextKey(page)) is not { } pt) return;
        var mx = viewer.Pages[page].Info.Matrix;
        void Poly(Box b, IBrush fill)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // All four corners go through the page matrix separately, so the shape stays right
                // when the matrix rotates or skews the page.
                var c = (new[] { new Pt(b.X0, b.Y0), new Pt(b.X1, b.Y0), new Pt(b.X1, b.Y1), new Pt(b.X0, b.Y1) })
                    .Select(mx.Apply).ToList();
                ctx.BeginFigure(new(c[0].X, c[0].Y), true);
                foreach (var q in c.Skip(1)) ctx.LineTo(new(q.X, q.Y), true);
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(fill, null, g);
        }
        for (var i = 0; i < search.Hits.Count; i++)
        {
            var h = search.Hits[i];
            // Only hits without an Id are painted here.
            if (h.Page != page || h.Id != null) continue;
            foreach (var b in TextGeom.LineBoxes(pt, h.A, h.B)) Poly(b, i == search.Cur ? HitCurrent : Hit);
        }
        // The selection is drawn after the search hits, so it shows on top of them.
        if (textSel is { Page: var selp } sel && selp == page)
            foreach (var b in TextGeom.LineBoxes(pt, sel.A, sel.B)) Poly(b, SelFill);
    }

    private static IBrush Frozen(Color c)
    {
        var b = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c);
        return b;
    }

    /// <summary>Text under a markup (for highlight/underline/strikeout): empty unless the quads are still the
    /// ones that generated it; edits clear <c>m.Quads</c> and keep <c>m.Comment</c> as a person-set note.</summary>
    public string MarkedText(Markup m)
    {
        if (!Model.Markups.TextMarkupTypes.Contains(m.Type) || m.Comment.Trim().Length > 0 || m.Quads == null) return "";
        return TextOf(m.Page) is { } pt ? TextGeom.TextUnder(pt, m.Quads) : "";
    }
}
