/*
 * Provides find-in-document and in-place editing of a PDF's own text for the main window. Typing
 * restarts a debounce timer whose tick runs RunSearch. RunSearch walks the pages in order,
 * collecting hits from the page text and from visible markups into the shared search state, and
 * GoToHit then picks, reveals and highlights one hit. Each new search, CloseSearch and ForgetText
 * bump search.Seq, so an older RunSearch that resumes after an await gives up its results. For
 * editing, EditableRun and RunOf check whether the page and the font allow in-place writes and
 * return either a PdfTextRun or a reason string, while PlaceOf and StillAt drop the result if the
 * tab or page changed during the awaits.
 */
namespace Zalvidor.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

public partial class MainWindow : Window, IInteractionHost
{
    // Find in the open document: the PDF's own text and the markups' texts.
    void InitFind()
    {
        // Local factory for the bar's small secondary buttons; each click only invokes the given
        // action.
        Button Btn(string s, string tip, Action a)
        {
            var b = new Button { Content = s, Padding = new Thickness(8, 2), Margin = new Thickness(2, 0, 0, 0) }
                .Cls("secondary").Tip(tip);
            b.Click += delegate { a(); };
            return b;
        }

        findBar.Background = Res.Panel; findBar.BorderBrush = Res.Line;
        findBar.BoxShadow = BoxShadows.Parse("0 2 12 0 #33000000");
        findBar.Child = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children =
                {
                    findInput, findCount,
                    Btn("‹", "Previous (Shift+Enter)", () => GoToHit(search.Cur - 1)),
                    Btn("›", "Next (Enter)",           () => GoToHit(search.Cur + 1)),
                    Btn("✕", "Close (Esc)",            CloseSearch),
                }},
                new StackPanel { Orientation = Orientation.Horizontal, Children = { findInPdf, findInMarkups } },
            },
        };
        // The bar is added to the view host once; OpenSearch and CloseSearch only toggle its
        // visibility.
        ViewHost.Children.Add(findBar);

        try
        {
            // The scope is stored as a small JSON object where a missing key or any value but
            // false means enabled, so an absent setting gives "{}" and turns both on, and
            // {"pdf":false} gives page text off and markups on; malformed JSON falls into the
            // catch, which enables both.
            using var j = System.Text.Json.JsonDocument.Parse(AppSettings.Get("pmk.findScope") ?? "{}");
            findInPdf.IsChecked = !j.RootElement.TryGetProperty("pdf", out var p) || p.ValueKind != System.Text.Json.JsonValueKind.False;
            findInMarkups.IsChecked = !j.RootElement.TryGetProperty("markups", out var m) || m.ValueKind != System.Text.Json.JsonValueKind.False;
        }
        catch { findInPdf.IsChecked = findInMarkups.IsChecked = true; }
        // Either checkbox rewrites the whole scope from both states, then reruns a non-blank query
        // so the count reflects the new scope at once.
        foreach (var c in (CheckBox[])[findInPdf, findInMarkups])
            c.Click += delegate
            {
                AppSettings.Set("pmk.findScope",
                    $"{{\"pdf\":{(findInPdf.IsChecked == true ? "true" : "false")},\"markups\":{(findInMarkups.IsChecked == true ? "true" : "false")}}}");
                if ((findInput.Text ?? "").Trim().Length > 0) RunSearch(findInput.Text ?? "");
            };

        // Debounce: each keystroke restarts the timer, and the tick stops it before searching, so
        // one search runs per pause in typing.
        findTimer.Tick += delegate { findTimer.Stop(); RunSearch(findInput.Text ?? ""); };
        findInput.TextChanged += delegate { findTimer.Stop(); findTimer.Start(); };
        // Tunnel routing lets this handler see Enter and Escape before the TextBox handles them
        // itself.
        findInput.AddHandler(InputElement.KeyDownEvent, delegate (object _, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { e.Handled = true; CloseSearch(); return; }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Changed text searches at once, skipping the debounce; unchanged text steps through
            // hits instead, backwards when Shift is held.
            if ((findInput.Text ?? "") != search.Q) { findTimer.Stop(); RunSearch(findInput.Text ?? ""); }
            else GoToHit(search.Cur + (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1));
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Find in the open document.</summary>
    public void OpenSearch()
    {
        // With no document shown there is nothing to search, so the bar stays hidden.
        if (shown == null) return;
        findBar.IsVisible = true;
        findInput.Focus();
        findInput.SelectAll();
    }

    public void CloseSearch()
    {
        findBar.IsVisible = false;
        // Bumping Seq makes any RunSearch still awaiting page text abandon its results.
        search.Seq++; search.Q = "";
        search.Hits = new List<SearchHit>(); search.Cur = -1;
        findCount.Text = "";
        DrawToolLayers();
        viewer.Viewport.Focus(); // so arrow keys go back to the page
    }

    /// <summary>
    /// Matches inside markups on one page, skipping markups whose layer is hidden; a layer that
    /// Layer returns null for is not skipped. Only Text, Callout, CloudCallout and Table markups
    /// are searched, and the offsets refer to the markup's text or the cell's text.
    /// </summary>
    List<SearchHit> MarkupHits(string q, int page)
    {
        var ret = new List<SearchHit>();
        foreach (var m in store.Markups)
        {
            if (m.Page != page) continue;
            if (store.Layer(m.Layer)?.Hidden == true) continue;
            if (m.Type is MarkupType.Text or MarkupType.Callout or MarkupType.CloudCallout)
                foreach (var (a, b) in TextGeom.FindIn(m.Text, q))
                    ret.Add(new SearchHit(page, a, b, m.Id, null));

            // Table cells: each hit carries its cell's row and column.
            if (m.Type == MarkupType.Table && m.Table is { } tb)
                for (int r = 0; r < tb.Cells.Count; r++)
                    for (int c = 0; c < tb.Cells[r].Count; c++)
                        foreach (var (a, b) in TextGeom.FindIn(tb.Cells[r][c], q))
                            ret.Add(new SearchHit(page, a, b, m.Id, (r, c)));
        }
        return ret;
    }

    public async Task RunSearch(string q, int? at = null)
    {
        // Claims a new sequence number; after the await below, a differing search.Seq means a
        // newer search or a close has happened, and this run stops.
        int seq = ++search.Seq;
        search.Q = q; search.Hits = new List<SearchHit>(); search.Cur = -1;
        findCount.Text = q.Trim().Length > 0 ? "Searching…" : "";
        var hits = new List<SearchHit>();
        // A blank or whitespace-only query skips the loop entirely. Pages are visited in order,
        // with page-text hits before markup hits on each page, so Hits stay ordered by page.
        for (int p = 0; p < store.Pages.Count && q.Trim().Length > 0; p++)
        {
            if (findInPdf.IsChecked == true)
            {
                var pt = await TextAsync(p);
                if (seq != search.Seq) return;
                if (pt != null) foreach (var (a, b) in TextGeom.FindAll(pt, q)) hits.Add(new SearchHit(p, a, b));
            }
            if (findInMarkups.IsChecked == true) hits.AddRange(MarkupHits(q, p));
        }
        search.Hits = hits;
        // With no hits the count shows "No matches", or stays empty for a blank query, and the
        // redraw clears earlier highlights.
        if (hits.Count == 0) { findCount.Text = q.Trim().Length > 0 ? "No matches" : ""; DrawToolLayers(); return; }
        // Start from the first match at or after the page in view.
        int from = viewer.CurrentPage();
        // A given index is used as is; otherwise FindIndex gives -1 when every hit lies before the
        // page in view, and Max turns that into 0. Hits on pages 1, 3 and 7 while viewing page 5
        // give index 2.
        GoToHit(at ?? Math.Max(0, hits.FindIndex(h => h.Page >= from)));
    }

    void GoToHit(int i)
    {
        int n = search.Hits.Count;
        if (n == 0) return;
        // Wraps in both directions, since C#'s % keeps the sign: with n = 5, i = -1 gives 4 and i
        // = 5 gives 0.
        search.Cur = ((i % n) + n) % n;
        var h = search.Hits[search.Cur];
        findCount.Text = $"{search.Cur + 1} / {n}";
        // A markup hit reveals that markup's bounding box and selects it. A page-text hit reveals
        // the box around the matched lines, but only if that page's text is already in pageTexts.
        if (h.Id != null && store.Get(h.Id) is { } m)
        {
            viewer.Reveal(h.Page, Markups.Bbox(Markups.AllPoints(m)));
            store.Select(m.Id);
        }
        else if (pageTexts.GetValueOrDefault(TextKey(h.Page)) is { } pt)
            viewer.Reveal(h.Page, Markups.Bbox(TextGeom.LineBoxes(pt, h.A, h.B).SelectMany(TextGeom.QuadOf)));
        DrawToolLayers();
    }
    public void ScriptFindNext() => GoToHit(search.Cur + 1);
    /// <summary>
    /// Setting the text starts the debounce timer through TextChanged; stopping it makes the
    /// scripted search run once, directly.
    /// </summary>
    public Task ScriptFind(string q) { OpenSearch(); findInput.Text = q; findTimer.Stop(); return RunSearch(q); }
    public (int, Pt, Pt)? ScriptHitEnds()
    {
        // Works only for a current page-text hit whose page text is cached. It returns the centers
        // of the character boxes at A and B, falling back to the first line box for A and to A's
        // box for B.
        if (search.Cur < 0 || search.Hits[search.Cur] is not { Id: null } h
            || pageTexts.GetValueOrDefault(TextKey(h.Page)) is not { } pt) return null;
        var first = TextGeom.CharBox(pt, h.A) ?? TextGeom.LineBoxes(pt, h.A, h.B)[0];
        var last = TextGeom.CharBox(pt, h.B) ?? first;
        return (h.Page, new Pt((first.X0 + first.X1) / 2, (first.Y0 + first.Y1) / 2),
                       new Pt((last.X0 + last.X1) / 2, (last.Y0 + last.Y1) / 2));
    }

    /// <summary>
    /// Clears the text selection, the pending selection and the text bar, and resets search state
    /// as CloseSearch does, but leaves the find bar's visibility alone.
    /// </summary>
    void ForgetText()
    {
        textSel = null; pendingSel = null; textbar.IsOpen = false;
        search.Seq++; search.Q = "";
        search.Hits = new List<SearchHit>(); search.Cur = -1;
        findCount.Text = "";
        ribbon.TextSelected(false);
    }
    /// <summary>
    /// Lists at most 12 distinct pages, numbered from 1.
    /// </summary>
    public string DescribeSearch() =>
        $"{findCount.Text}; hits {search.Hits.Count} ({search.Hits.Count(h => h.Id != null)} in markups); pages {string.Join(",", search.Hits.Select(h => h.Page + 1).Distinct().Take(12))}";
    public string DescribeTextSel()
    {
        var s = Selection();
        // Newlines are escaped so the description stays on one line.
        return s is ({ } pg, { } text, { } lines) ? $"page {pg + 1}, {lines.Count} line(s): \"{text.Replace("\n", "\\n")}\"" : "none";
    }

    public bool TextEditMode { get; private set; }
    public void SetTextEditMode(bool on, bool say = true)
    {
        TextEditMode = on;
        // Stored as "1" or "0", which InitTextEdit reads back at startup.
        AppSettings.Set("pmk.textEditMode", on ? "1" : "0");
        ribbon.EditMode(on);
        if (say) Notice(on
            ? "Edit mode on: double-click the PDF's text to change it, drag it (Select tool) to move it"
            : "Edit mode off: double-clicking the PDF's text no longer changes it (select it and click Edit)");
    }

    void InitTextEdit()
    {
        var accent = Res.Accent;
        pdfTextInput.BorderBrush = accent;
        pdfTextTarget.BorderBrush = accent;
        textMoveOutline.BorderBrush = Brushes.DarkOrange;
        textMoveOutline.BorderThickness = new Thickness(1.5);
        foreach (var c in (Control[])[pdfTextTarget, textMoveOutline, pdfTextInput])
            editorLayer.Children.Add(c);
        pdfTextInput.Tip("Enter applies the change to the PDF · Esc cancels");
        pdfTextInput.AddHandler(InputElement.KeyDownEvent, delegate (object _, KeyEventArgs e)
        {
            // In a run of several lines a plain Enter breaks the line; Ctrl+Enter applies.
            if (e.Key == Key.Enter
                && !(pdfTextEditing?.Item2 is { Count: > 1 } && !ModsOf(e).HasFlag(KeyModifiers.Control)))
            {
                e.Handled = true;
                ClosePdfTextEditor(true);
                viewer.Viewport.Focus();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ClosePdfTextEditor(false);
                viewer.Viewport.Focus();
            }
        }, RoutingStrategies.Tunnel);
        // Losing focus commits the edit, just as Enter does.
        pdfTextInput.LostFocus += delegate { ClosePdfTextEditor(true); };
        viewer.Viewport.ScrollChanged += (_, e) =>
        {
            // Any scroll with a nonzero offset change commits the open edit.
            if (pdfTextEditing != null && (e.OffsetDelta.X != 0 || e.OffsetDelta.Y != 0))
                ClosePdfTextEditor(true);
        };
        // Restores the saved mode without a notice.
        TextEditMode = AppSettings.Get("pmk.textEditMode") == "1";
        ribbon.EditMode(TextEditMode);
    }

    /// <summary>A page box (x0, y0, x1, y1), optionally shifted, in the editor layer's coordinates.</summary>
    Rect OnLayer(int page, double[] box, double dx = 0, double dy = 0)
    {
        var pv = viewer.Pages[page];
        // All four corners are mapped through the viewport into editorLayer, and min/max over them
        // gives an axis-aligned rectangle whatever the mapping's orientation. A failed
        // TranslatePoint yields (0,0).
        var corners = new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) }
            .Select(q => viewer.Viewport.TranslatePoint(viewer.ToViewport(pv, new Pt(q.Item1 + dx, q.Item2 + dy)), editorLayer).GetValueOrDefault())
            .ToList();
        return new Rect(new Point(corners.Min(p => p.X), corners.Min(p => p.Y)),
                        new Point(corners.Max(p => p.X), corners.Max(p => p.Y)));
    }

    static void Place(Control el, Rect r)
    {
        Canvas.SetLeft(el, r.X);
        Canvas.SetTop(el, r.Y);
        // The size is clamped to at least 1, so a degenerate box still gives the element a size.
        el.Width = Math.Max(1, r.Width);
        el.Height = Math.Max(1, r.Height);
    }

    // The section being edited, in this tab's own terms: the page it's on, so an
    // edit made while the user looks at another tab is discarded instead of
    // landing somewhere they aren't looking.
    (DocTab Tab, string Uid) PlaceOf(int page) =>
        (shown, page >= 0 && page < store.Pages.Count ? store.Pages[page].Uid : null);
    /// <summary>
    /// True only if the same tab object is still shown, the page index still exists with the same
    /// Uid, and the viewer still has that page. Reordering or deleting pages changes the Uid at
    /// that index.
    /// </summary>
    bool StillAt((DocTab, string) at, int page) =>
        at.Item1 != null && ReferenceEquals(at.Item1, shown) && at.Item2 != null
            && page < store.Pages.Count && store.Pages[page].Uid == at.Item2 && page < viewer.Pages.Count;

    /// <summary>Double-click on the page: open its text there for editing.</summary>
    public async void EditPdfText(int page, Pt p)
    {
        if (!TextEditMode) return; // Edit mode is off: classic viewers leave text alone
        var at = PlaceOf(page);
        var pt = await TextAsync(page);
        if (!StillAt(at, page)) return;
        // The hit tolerance is 8 divided by the zoom, so it shrinks as you zoom in: zoom 2 gives
        // 4.
        int i = pt != null ? TextGeom.CharAt(pt, p, 8.0 / viewer.Zoom) : -1;
        if (i >= 0) await EditPdfTextAt(page, i);
    }
    /// <summary>The run at <paramref name="i"/>, or the reason it can't be edited in place.</summary>
    async Task<object> EditableRun(int page, int i, bool forMove = false)
    {
        // Returns either a reason string or a PdfTextRun; callers tell them apart by type.
        if (PageNotEditable(page) is { } why) return why;
        var pr = store.Pages[page];
        var line = await engine.TextLineAt(pr.Src, pr.Index, i);
        if (line == null) return "This text cannot be edited in place (it is part of a drawing): select it and use Replace";
        return RunOf(line, forMove);
    }

    /// <summary>Why the page's own text can't be edited in place, or null.</summary>
    string PageNotEditable(int page)
    {
        if (page >= store.Pages.Count) return "Its page is not shown";
        var pr = store.Pages[page];
        // A page that appears twice shares one source page; writing the run back
        // in place would change both copies.
        if (store.Pages.Count(q => q.Src == pr.Src && q.Index == pr.Index) > 1)
            return "This page appears more than once (duplicated): editing its text in place would change every copy. Select the text and use Replace";
        // OCR text has no text object in the page to be written into.
        if (store.Ocr.ContainsKey($"{pr.Src}:{pr.Index}"))
            return "This page has text read by OCR: its text cannot be edited in place. Select it and use Replace";
        return null;
    }

    /// <summary>A line as a run to edit, or why its text can't be put back.</summary>
    object RunOf(TextLineInfo line, bool forMove = false)
    {
        // Starts from the line's first piece, with its text and box widened to the whole line.
        var first = line.First with { Text = line.Text, Box = line.Box };
        (string Name, byte[] Bytes)? inlay = null;
        // For a move the font's embedding permission is not checked.
        if (!forMove && !PdfEngine.EditingAllowed(first.FsType))
        {
            // The line's font refuses embedding, but an installed font matching
            // its name may allow it; then the text is written in that font.
            FontLook.List();
            // A lookup is tried only when first.Whole is set and the font name is non-empty, and
            // the installed font's own bytes must also permit editing.
            var known = first.Whole && first.Font.Length > 0
                ? Fonts.InstalledFonts.ForPdfFont(first.Font) : null;
            if (known is { Bytes: { } b } && PdfEngine.EditingAllowed(PdfEngine.FsTypeOf(b)))
                inlay = (known.Value.Name, b);
            if (inlay == null)
                return $"The font {(StripSubsetPrefix(first.Font) is { Length: > 0 } fn ? fn : "of this text")} is {PdfEngine.EditingRestriction(first.FsType)}: "
                     + "its text can't be edited in place. Select it and use Replace to cover it";
        }
        return new PdfTextRun(first, inlay, line);
    }

    /// <summary>
    /// Removes a subset tag of six capital letters and a plus sign, so "ABCDEF+Helvetica" becomes
    /// "Helvetica".
    /// </summary>
    static string StripSubsetPrefix(string font) => System.Text.RegularExpressions.Regex.Replace(font, @"^[A-Z]{6}\+", "");

    public async Task EditPdfTextAt(int page, int i)
    {
        if (page >= viewer.Pages.Count) return;
        // Drops any text selection before the await.
        SetTextSel(null);
        var at = PlaceOf(page);
        var r = await EditableRun(page, i);
        if (!StillAt(at, page)) return;
        if (r is string why) { Notice(why); return; }
        OpenPdfTextEditor(page, new() { (PdfTextRun)r });
    }

    /// <summary>Edits a run of lines as one (a paragraph broken across lines).</summary>
    public async Task EditPdfTextIn(int page, int from, int to)
    {
        if (page >= viewer.Pages.Count) return;
        if (PageNotEditable(page) is { } notEditable) { Notice(notEditable); return; }
        var pr = store.Pages[page];
        var at = PlaceOf(page);
        var lines = await engine.TextLinesIn(pr.Src, pr.Index, from, to);
        if (!StillAt(at, page)) return;
        // One line or none falls back to single-run editing at the lower index.
        if (lines.Count <= 1) { await EditPdfTextAt(page, Math.Min(from, to)); return; }
        var pieces = new List<PdfTextRun>();
        foreach (var line in lines)
        {
            // One line that can't be edited aborts the whole paragraph; RunOf is called again to
            // obtain that line's reason.
            if (RunOf(line) is not PdfTextRun r) { Notice((string)RunOf(line)); return; }
            pieces.Add(r);
        }
        SetTextSel(null);
        OpenPdfTextEditor(page, pieces);
    }

}
