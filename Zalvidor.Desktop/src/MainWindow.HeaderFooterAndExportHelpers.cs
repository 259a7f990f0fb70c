/*
 * Builds and applies the header-and-footer dialog and draws the resulting texts over page pictures
 * on screen, and holds helpers for saving, export and printing. The dialog edits six text slots
 * (left, centre and right for the header, then the same for the footer), a size, a colour, a
 * margin and a page span, and passes the result through HeaderFooter.Sanitize to
 * store.SetHeaderFooter. DrawHeaderFooter reads the stored settings back each time a page is
 * painted and fills in the {page}, {pages} and {file} tokens. The export helpers parse page lists
 * and render chosen pages of a saved copy through the engine into encoded pictures, closing that
 * copy when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Office;
using static Zalvidor.Desktop.Ui.UiExt;

namespace Zalvidor.Desktop;

public partial class MainWindow : Avalonia.Controls.Window, IInteractionHost
{
    /// <summary>
    /// Falls back to "-" when no document is shown.
    /// </summary>
    public string ShownName => shown?.Name ?? "-";

    // ------------ adding headers and footers ------------

    public void HeaderFooterDialog()
    {
        // An empty number box yields the given default instead of null.
        static double Num(NumberBox di, double dflt) => di.Number ?? dflt;

        if (shown == null) { Notice("Open a PDF first"); return; }
        // An existing setting pre-fills the dialog; otherwise the defaults do.
        var hf = store.HeaderFooter ?? HeaderFooter.Default;
        int pages = store.Pages.Count;

        var d = new Options(this, "Header & Footer", "OK");
        d.Body.MaxWidth = 640;
        d.Note("Text at the top and bottom of the pages, written into the pages when saving (and still editable here after reopening). "
            + "{page}, {pages} and {file} are filled in.");

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // Column 0 sizes to the Header/Footer labels, and the three text columns share the rest
        // equally.
        for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition
        { Width = c == 0 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var hd = new[] { "Left", "Centre", "Right" };
        for (int c = 0; c < 3; c++)
            Place(new TextBlock { Text = hd[c], Foreground = Brushes.Gray, Margin = new Thickness(4, 0, 0, 2) }, 0, c + 1);
        Place(new TextBlock { Text = "Header", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) }, 1, 0);
        Place(new TextBlock { Text = "Footer", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) }, 2, 0);

        // Indexed like the boxes and HeaderFooter.Text: 0–2 are header left, centre and right, and
        // 3–5 are the footer; only the centre slots get a hint.
        string[] ph = { "", "e.g. Project name", "", "", "e.g. Page {page} of {pages}", "" };
        var boxes = new TextBox[6];
        TextBox? last = null;
        for (int i = 0; i < 6; i++)
        {
            boxes[i] = d.Named<TextBox>($"t{i}", new TextBox
            {
                Text = hf.Text[i], Margin = new Thickness(2), MinWidth = 150,
            }.Tip(ph[i].Length > 0 ? ph[i] : null));
            // Remembers the last focused box so the insert buttons know where to write; the
            // buttons are not focusable, so clicking them keeps this value.
            boxes[i].GotFocus += (sender, args) => last = sender as TextBox;
            Place(boxes[i], i < 3 ? 1 : 2, i % 3 + 1);
        }
        // Before any box has had focus, insertions go into the header's left box.
        last = boxes[0];

        d.Body.Children.Add(grid);

        // tokens are inserted at the insertion point of the box left in last
        var bar = d.Row();
        bar.Children.Add(new TextBlock
        {
            Text = "Insert:", Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        // The date is inserted as fixed text taken when the dialog opens, not as a token filled in
        // later.
        foreach (var (name, text) in new[]
        {
            ("Page number", "{page}"),
            ("Page of pages", "Page {page} of {pages}"),
            ("File name", "{file}"),
            ("Today's date", DateTime.Now.ToShortDateString()),
        })
        {
            var b = new Button { Content = name, Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(8, 2), Focusable = false };
            b.Cls("secondary");
            b.Click += (sender, args) =>
            {
                var t = last ?? boxes[0];
                int at = t.CaretIndex;
                string s = t.Text ?? "";
                // Clamps the caret to the text length. Example: text "ab", caret 1, inserting
                // "{page}" gives "a{page}b" with the caret at 7.
                at = Math.Min(at, s.Length);
                t.Text = s.Substring(0, at) + text + s.Substring(at);
                t.CaretIndex = at + text.Length;
                t.Focus();
            };
            bar.Children.Add(b);
        }

        var row2 = d.Row();
        var size = Nb(row2, "Size", "size", hf.Size, 4, 72, .5, "pt");
        row2.Children.Add(new TextBlock
        {
            Text = "Colour", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        });
        var colour = new ColorField(null) { Value = hf.Color };
        row2.Children.Add(colour);
        // When this hidden box holds text, that text is used as the colour instead of the colour
        // field's value.
        var hidden = d.Named("color", new TextBox { IsVisible = false });
        row2.Children.Add(hidden);
        // The margin is stored in points but shown in millimetres: it is divided by MmPt and
        // rounded to one decimal place.
        var margin = Nb(row2, "  Margin", "margin", Math.Round(hf.Margin / MmPt * 10) / 10, 0, 100, .5, "mm");

        var pagesRow = d.Row();
        // Bounds are at least 1, so the range stays valid even when the document has no pages.
        var from = Nb(pagesRow, "Pages", "from", Math.Min(hf.From, pages), 1, Math.Max(1, pages), 1, null);
        // A stored To of 0 means "through the last page", so the box shows the page count.
        var to = Nb(pagesRow, "to", "to", hf.To > 0 ? Math.Min(hf.To, pages) : pages, 1, Math.Max(1, pages), 1, null);

        // The remove option appears only when a header or footer already exists.
        var off = store.HeaderFooter != null ? d.Named("remove", d.Check("Remove the header and footer", false)) : null;
        d.Remember("headerFooter", store.HeaderFooter == null,
            boxes.Select((c, i) => ($"t{i}", (Control)c))
                .Concat(new[] { ("size", (Control)size), ("color", (Control)colour), ("margin", (Control)margin) }).ToArray());

        if (!d.Ask()) return;

        // A checked remove box overrides anything typed in the dialog.
        if (off is { IsChecked: true }) { store.SetHeaderFooter(null); Notice("Header and footer removed (from the file when you save)"); return; }

        // An empty or non-positive From becomes 1; an empty or non-positive To becomes the last
        // page.
        int fromPage = (int)(from.Number is { } df && df > 0 ? df : 1), toPage = (int)(to.Number is { } dt && dt > 0 ? dt : pages);

        string color = (hidden.Text ?? "").Length > 0 ? hidden.Text! : colour.Value;
        // Reversed bounds are swapped, and an end at or past the last page is stored as 0 (open
        // end). Example with 10 pages: from 7 to 3 stores from 3 to 7; from 2 to 10 stores from 2
        // to 0. A null result from Sanitize is treated as "nothing to keep".
        var normalized = HeaderFooter.Sanitize(JsonSerializer.SerializeToElement(new
        {
            text = boxes.Select(c => c.Text ?? "").ToArray(),
            size = Num(size, 9),
            color,
            margin = Num(margin, 0) * MmPt,
            from = Math.Min(fromPage, toPage),
            to = Math.Max(fromPage, toPage) >= pages ? 0 : Math.Max(fromPage, toPage),
        }));
        // There was nothing before and nothing was typed, so nothing changes.
        if (normalized == null && store.HeaderFooter == null)
        {
            Notice("Nothing to add: type a header or footer text");
            return;
        }
        // Clearing every text of an existing header and footer removes it.
        if (normalized == null)
        {
            store.SetHeaderFooter(null);
            Notice("Header and footer removed (from the file when you save)");
            return;
        }
        store.SetHeaderFooter(normalized);
        Notice("Header and footer set: written into the pages when you save");

        void Place(Control c, int row, int col)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            grid.Children.Add(c);
        }

        // Adds a label, a named number box and, when a unit is given, a unit label after it.
        NumberBox Nb(StackPanel row, string lbl, string name, double v, double a, double b0, double step, string? o)
        {
            row.Children.Add(new TextBlock { Text = lbl, VerticalAlignment = VerticalAlignment.Center });
            var box = d.Num(name, v, a, b0, step, o);
            row.Children.Add(box);
            if (o != null) row.Children.Add(new TextBlock { Text = o, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
            return box;
        }
    }

    /// Drawn on top of the page picture.
    private void DrawHeaderFooter(int page, DrawingContext dc)
    {
        var h = store.HeaderFooter;
        int n = store.Pages.Count;
        // page is zero-based while From and To are one-based, and a To of 0 means the last page.
        // Example: From 2, To 0, 5 pages: only indices 1 to 4 are drawn.
        if (h == null || shown == null || page >= viewer.Pages.Count || page + 1 < h.From ||
            page + 1 > (h.To > 0 ? h.To : n)) return;
        var info = viewer.Pages[page].Info;
        var brush = new SolidColorBrush(ColorField.Parse(h.Color));
        var font = new Typeface(FontLook.Helvetica);
        for (int i = 0; i < 6; i++)
        {
            // Fills in the tokens; {file} becomes the shown name without a trailing ".pdf" in any
            // letter case. Slots that are blank after trimming are skipped.
            string text = Regex.Replace(Regex.Replace(Regex.Replace(h.Text[i], @"\{page\}", (page + 1).ToString()),
                @"\{pages\}", n.ToString()), @"\{file\}",
                Regex.Replace(shown!.Name, @"\.pdf$", "", RegexOptions.IgnoreCase)).Trim();
            if (text.Length == 0) continue;
            bool top = i < 3;
            int col = i % 3;
            var ft = new FormattedText(text, Ic, FlowDirection.LeftToRight, font, h.Size, brush);
            // Left text starts at the margin, centre text is centred on the page width, and right
            // text ends at the margin from the right edge.
            double x = col == 0 ? h.Margin : col == 1 ? info.Width / 2 - ft.WidthIncludingTrailingWhitespace / 2
                : info.Width - h.Margin - ft.WidthIncludingTrailingWhitespace;
            // Baselines sit 0.72 × size below the top margin for the header and on the bottom
            // margin for the footer; subtracting ft.Baseline turns the baseline into the top-left
            // point that DrawText expects.
            double y = top ? h.Margin + h.Size * .72 : info.Height - h.Margin;
            dc.DrawText(ft, new Point(x, y - ft.Baseline));
        }
    }

    // ------------ commands ------------

    public QuickAccess QuickBar => ribbon.QuickBar;

    // ------------ new document and splitting ------------

    /// <summary>
    /// Turns a list of page groups into page indices, one list per group, or null when it
    /// isn't valid.  A group with an open end ("4-") runs to the last page.
    /// </summary>
    private static List<List<int>>? ParseGroups(string text, int n)
    {
        var groups = new List<List<int>>();
        foreach (var part in text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            // Accepts "n", "n-m" and "n-" with optional spaces. Example with n=10: "1-3, 4-" gives
            // [[0,1,2],[3..9]]. Any bad, overflowing or out-of-range part rejects the whole text,
            // and a blank text gives null.
            var m = Regex.Match(part, @"^(\d+)\s*(?:(-)\s*(\d+)?)?$");
            if (!m.Success) return null;
            if (!int.TryParse(m.Groups[1].Value, out int a)) return null;
            int b = m.Groups[2].Success ? n : a;
            if (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out b)) return null;
            if (a < 1 || b > n || a > b) return null;
            groups.Add(Enumerable.Range(a - 1, b - a + 1).ToList());
        }
        return groups.Count > 0 ? groups : null;
    }

    // ------------ save, export and print ------------

    async Task<Bitmap> DrawPage(int docId, int i, double scale) =>
        (await engine.Render($"export:{docId}:{i}", new RenderRequest(docId, i, scale)))?.Image as Bitmap
        ?? throw new InvalidOperationException($"Page {i + 1} could not be drawn");

    /// <summary>
    /// JPEG output uses quality 92; PNG output uses the encoder defaults.
    /// </summary>
    static byte[] Encode(Bitmap b, bool png)
    {
        var s = new MemoryStream();
        if (png) b.Save(s, new PngBitmapEncoderOptions());
        else b.Save(s, new JpegBitmapEncoderOptions { Quality = 92 });
        return s.ToArray();
    }

    /// <summary>
    /// Pictures of the chosen pages at the given resolution, smaller for very large pages.
    /// With <paramref name="each"/> every picture is handed on instead of collected.
    /// </summary>
    async Task<List<PagePicture>> PagePictures(IReadOnlyList<int> pages, bool withMarkups, double dpi, bool png, string label,
        Func<int, PagePicture, Task>? each = null)
    {
        // Renders from a saved copy, which the finally block closes even when drawing a page
        // throws.
        var res = await SavedCopy(withMarkups);
        var pictures = new List<PagePicture>();
        try
        {
            for (int j = 0; j < pages.Count; j++)
            {
                int i = pages[j];
                Hint($"{label}: page {i + 1} ({j + 1} of {pages.Count})…");
                var info = res.Pages[i];
                // dpi/72 times UserUnit is capped so the longest side stays within 10000 pixels
                // and the area within 5e7. Example: a 595×842 page at 300 dpi gives 4.17, below
                // the caps of 11.9 and about 9.99, so the full resolution is kept.
                double scale = Math.Min(dpi / 72 * info.UserUnit,
                    Math.Min(10000 / Math.Max(info.Width, info.Height), Math.Sqrt(5e7 / (info.Width * info.Height))));
                PagePicture pic;
                using (var bmp = await DrawPage(res.DocId, i, scale))
                    pic = new PagePicture(await Task.Run(() => Encode(bmp, png)), png, info.Width * info.UserUnit, info.Height * info.UserUnit);
                // When a callback is given, the returned list stays empty.
                if (each != null) await each(i, pic);
                else pictures.Add(pic);
            }
        }
        finally { engine.Close(res.DocId); }
        return pictures;
    }

    static string SafeName(string s)
    {
        // Reserved file-name characters and control characters become "_", and trailing dots and
        // spaces are removed; the result is capped at 120 characters, and "part" is used when
        // nothing is left.
        s = Regex.Replace(Regex.Replace(s, @"[\\/:*?""<>|\x00-\x1f]", "_"), @"[. ]+$", "").Trim();
        if (s.Length > 120) s = s[..120];
        return s.Length > 0 ? s : "part";
    }

    /// <summary>Turns a page list into page indices, or null when it isn't valid.</summary>
    public static List<int>? ParsePages(string text, int n)
    {
        var list = new List<int>();
        foreach (var part in text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            // Unlike ParseGroups, there is no open end, and repeats are kept in order: "3,1-3"
            // gives [2,0,1,2].
            var m = Regex.Match(part, @"^([0-9]+)\s*(?:-\s*([0-9]+))?$");
            if (!m.Success) return null;
            if (!int.TryParse(m.Groups[1].Value, out int a)) return null;
            int b = a;
            if (m.Groups[2].Success && !int.TryParse(m.Groups[2].Value, out b)) return null;
            if (a < 1 || b > n || a > b) return null;
            for (int i = a; i <= b; i++) list.Add(i - 1);
        }
        return list.Count > 0 ? list : null;
    }

    (Func<List<int>?> Read, RadioButton First) PageChoice(Options d)
    {
        int n = store.Pages.Count, cur = viewer.CurrentPage() + 1;
        var all = d.Radio($"All pages ({n})", "which", true);
        var current = d.Radio($"Current page ({cur})", "which", false);
        var row = d.Row();
        var r2 = d.Radio("Pages", "which", false, row);
        var pages = new TextBox { Width = 120, VerticalAlignment = VerticalAlignment.Center }
            .Tip("e.g. 1-3, 5");
        row.Children.Add(pages);
        pages.GotFocus += (_, _) => r2.IsChecked = true;
        // The choice is read when Read is called, not when the dialog is built; an invalid page
        // list gives null. The "all pages" radio is returned as First.
        return (() => all.IsChecked == true ? Enumerable.Range(0, n).ToList()
            : current.IsChecked == true ? new List<int> { cur - 1 }
            : ParsePages(pages.Text ?? "", n), all);
    }

    // ------------ print ------------

    /// <summary>
    /// A path for a temporary PDF to print, in a folder of its own.
    /// </summary>
    static string PrintFile(string name)
    {
        // The process id plus the current tick count gives each print job its own folder.
        string dir = Path.Combine(Path.GetTempPath(), "zalvidor-print", Environment.ProcessId + "-" + DateTime.Now.Ticks);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, SafeName(name) + ".pdf");
    }

    /// <summary>
    /// Saves the selected pages, prepared for printing on paper of the given size, to a file.
    /// </summary>
    public async Task ScriptPrintXps(IReadOnlyList<int> pages, bool withMarkups, string path, double wMm = 210, double hMm = 297)
    {
        // Millimetres are converted to 96-per-inch units (210 mm ≈ 793.7), and any existing file
        // at the path is deleted before writing.
        var bytes = await BuildFlatPictures(withMarkups, pages, wMm / 25.4 * 96, hMm / 25.4 * 96);
        if (File.Exists(path)) File.Delete(path);
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>
    /// Uses the page's label when it is non-empty; otherwise, or for an index past the end, it uses
    /// the one-based "Page n".
    /// </summary>
    string PageName(int i) => store.Pages.ElementAtOrDefault(i)?.Label is { Length: > 0 } l ? l : $"Page {i + 1}";

    /// <summary>
    /// Uses "document" when nothing is shown.
    /// </summary>
    string BaseName => Path.GetFileNameWithoutExtension(shown?.Name ?? "document");
}
