/*
 * Builds the small modal Avalonia dialogs for page size, page range, move target and page names,
 * and the question about form fields and links that get left out. Each public method first takes
 * an answer from the shared Scripted queue. If there is one, it parses it and returns without
 * opening a window; otherwise it builds a Dlg, adds rows of controls, shows it and reads the
 * controls back. Sizes arrive and leave in points but are edited in millimetres, converted through
 * MM. Queued answers are used up in the order the dialogs are asked for, so the queue has to be
 * filled in that same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Globalization;

namespace Zalvidor.Desktop.Ui;

/// The dialogs used around sizes, ranges, positions and names — one place
/// for "custom size", the range / position / names questions, and the
/// left-out warning.
public static partial class PageDialogs
{
    /// <summary>
    /// Points per millimetre (72 / 25.4): multiplying mm by MM gives points, and dividing points by
    /// MM gives mm.
    /// </summary>
    public const double MM = 2.834645669291339;
    /// <summary>
    /// Used for every parse and format, so decimals always use '.' whatever the user's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// The standard sheets, by their portrait width and height in mm.
    public static readonly (string Name, double WmmPortrait, double HmmPortrait)[] Sheets =
    {
        ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594),
        ("A3", 297, 420), ("A4", 210, 297),
        ("Letter (8.5×11 in)", 215.9, 279.4), ("Legal (8.5×14 in)", 215.9, 355.6),
        ("Tabloid (11×17 in)", 279.4, 431.8), ("ANSI C (17×22 in)", 431.8, 558.8),
        ("ANSI D (22×34 in)", 558.8, 863.6), ("ARCH D (24×36 in)", 609.6, 914.4),
        ("ARCH E (36×48 in)", 914.4, 1219.2),
    };

    /// Scripted dialog answers, taken in the order the dialogs open. While
    /// it is empty the dialogs are shown.
    public static readonly Queue<string> Scripted = new Queue<string>();
    static string Answer()
    {
        // A null result tells the caller to show the real dialog; a non-null one is used instead
        // of the dialog.
        return Scripted.Count == 0 ? null : Scripted.Dequeue();
    }

    /// Points as millimetres with one decimal.
    public static string MmText(double pt) => (Math.Round(pt / MM * 10) / 10).ToString(Inv);

    /// The standard sheet of this size (either way round), or "".
    public static string SheetOf(double w, double h) =>
        Sheets.FirstOrDefault(s => Math.Abs(Math.Min(w, h) / MM - s.WmmPortrait) < 1 &&
                                   Math.Abs(Math.Max(w, h) / MM - s.HmmPortrait) < 1).Name ?? "";

    static TextBlock Label(string t) =>
        new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    static TextBox Box(string v, double w = 70) =>
        new TextBox { Text = v, Width = w, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(3, 2, 3, 2) };

    static NumberBox NumBox(double? v, double min, double max, double step = 1, bool whole = false, double w = 100) =>
        new NumberBox(min, max, step, null, whole) { Number = v, Width = w, Margin = new Thickness(0, 0, 10, 0) };
    static double? Num(NumberBox t) => t.Number;

    /// "Custom size" — a standard sheet or width/height in mm, portrait
    /// or landscape, and whether the drawing is scaled to fit (the text's
    /// and dimensions' true size is kept) or shown at its own size,
    /// centred. keepSame leaves the page as it is. Portrait/Landscape
    /// switches between the given size's two sides when they differ. null
    /// on cancel.
    public static (double, double)? AskSize(Window owner, string title, string note,
        double w, double h, string same, bool fitChoice, out bool fit, out bool keepSame)
    {
        // Defaults for every return path that does not set them; a cancel also leaves fit true and
        // keepSame false.
        fit = true; keepSame = false;
        var answer = Answer();
        if (answer != null)
        {
            // "keep" anywhere in the answer turns fitting off, e.g. "A4 landscape keep".
            fit = !answer.Contains("keep");
            // Only the exact answer "same" keeps the page, so "same keep" falls through to the
            // sheet lookup.
            if (answer == "same") { keepSame = true; return (w, h); }
            if (answer.StartsWith("custom "))
            {
                var p = answer.Split(' ');
                // "custom 300 200" gives width 300 mm and height 200 mm, returned as about 850.4 ×
                // 566.9 pt.
                return (double.Parse(p[1], Inv) * MM, double.Parse(p[2], Inv) * MM);
            }
            // Matches the sheet name as a case-insensitive prefix, e.g. "a3 landscape"; First
            // throws when no sheet name matches.
            var s = Sheets.First(x => answer.StartsWith(x.Name, StringComparison.OrdinalIgnoreCase));
            bool landAns = answer.Contains("landscape");
            // Landscape swaps the portrait sides, so "A4 landscape" gives 297 × 210 mm, about
            // 841.9 × 595.3 pt.
            return ((landAns ? s.HmmPortrait : s.WmmPortrait) * MM, (landAns ? s.WmmPortrait : s.HmmPortrait) * MM);
        }
        var d = new Dlg(owner, title); if (note != null) d.Note(note);
        var sheet = new ComboBox { MinWidth = 220 };
        // The "same" entry is offered only when a caption for it is passed in.
        if (same != null) sheet.Items.Add(new ComboBoxItem { Content = same, Tag = "same" });
        foreach (var s in Sheets) sheet.Items.Add(new ComboBoxItem { Content = s.Name, Tag = s.Name });
        sheet.Items.Add(new ComboBoxItem { Content = "Custom size", Tag = "custom" });
        var cur = SheetOf(w, h);
        // Preselects "same" if it is offered, otherwise the sheet SheetOf finds within 1 mm either
        // way round (595 × 842 pt is about 209.9 × 297.0 mm, so A4), otherwise "Custom size".
        sheet.SelectedItem = sheet.Items.OfType<ComboBoxItem>().First(i =>
            same != null ? (string)i.Tag == "same" : (string)i.Tag == (cur.Length > 0 ? cur : "custom"));
        // Boxes start at the current size rounded to 0.1 mm, limited to 10–5080 mm.
        NumberBox wb = NumBox(NumberBox.Parse(MmText(w)), 10, 5080), hb = NumBox(NumberBox.Parse(MmText(h)), 10, 5080);
        // A square size counts as portrait, so exactly one radio button starts checked.
        var portrait = new RadioButton { Content = "Portrait", IsChecked = h >= w, Margin = new Thickness(0, 0, 14, 0), GroupName = "o" };
        var landscape = new RadioButton { Content = "Landscape", IsChecked = w > h, GroupName = "o" };
        d.Row(Label("Size"), sheet); d.Row(Label("Width"), wb, Label("Height"), hb, Label("mm")); d.Row(portrait, landscape);
        RadioButton fitYes = null;
        if (fitChoice)
        {
            fitYes = new RadioButton { Content = "Scale the drawing to fit the new size (measurements stay true)", IsChecked = true, GroupName = "f", Margin = new Thickness(0, 4, 0, 4) };
            var fitNo = new RadioButton { Content = "Keep the drawing's size, centred (a smaller sheet cuts it off)", GroupName = "f" };
            d.Body.Children.Add(fitYes); d.Body.Children.Add(fitNo);
        }
        // Set while code writes the boxes, so their TextChanged handlers do not switch the
        // selection to "Custom size".
        bool filling = false;
        // Only a standard sheet fills the boxes; picking "same" or "Custom size" leaves the typed
        // values as they are.
        sheet.SelectionChanged += (_, _) =>
        {
            if (sheet.SelectedItem is ComboBoxItem i && i.Tag is string t && Sheets.Any(s => s.Name == t))
            {
                var s = Sheets.First(x => x.Name == t);
                bool land = landscape.IsChecked == true;
                filling = true; wb.Number = land ? s.HmmPortrait : s.WmmPortrait; hb.Number = land ? s.WmmPortrait : s.HmmPortrait; filling = false;
            }
        };
        Action<bool> SwapToOrientation = (land) =>
        {
            // a standard sheet switches between its two sides; a typed size just switches
            if (sheet.SelectedItem is ComboBoxItem i && i.Tag is string t && Sheets.Any(s => s.Name == t)) { sheet_fill(); return; }
            // Changing orientation while "same" is selected asks for a new size, so the selection
            // moves to "Custom size" before the sides swap.
            if (sheet.SelectedItem is ComboBoxItem i2 && i2.Tag is string t2 && t2 == "same")
                Pick(sheet, "custom");
            // Swaps only when the typed size disagrees with the chosen side, so 300 × 200 under
            // Landscape stays put, and equal sides never swap.
            if (Num(wb) is double cw && Num(hb) is double ch && land != (cw > ch)) { filling = true; wb.Number = ch; hb.Number = cw; filling = false; }
        };
        // IsCheckedChanged also fires on the button being unchecked; only the one that becomes
        // checked acts.
        portrait.IsCheckedChanged += (_, _) => { if (portrait.IsChecked == true) SwapToOrientation(false); };
        landscape.IsCheckedChanged += (_, _) => { if (landscape.IsChecked == true) SwapToOrientation(true); };
        // True while the boxes still hold the selected sheet within 0.5 mm either way round; for
        // the "same" and "custom" tags FirstOrDefault yields a default tuple with a null Name, so
        // the result is false.
        Func<bool> matches = () =>
        {
            if (sheet.SelectedItem is ComboBoxItem i && i.Tag is string t)
            {
                var s = Sheets.FirstOrDefault(x => x.Name == t);
                if (s.Name is { Length: > 0 } &&
                    Math.Abs(Math.Min(Num(wb) ?? 0, Num(hb) ?? 0) - s.WmmPortrait) < 0.5 &&
                    Math.Abs(Math.Max(Num(wb) ?? 0, Num(hb) ?? 0) - s.HmmPortrait) < 0.5) return true;
            }
            return false;
        };
        // Any hand edit that leaves the selected sheet moves the selection to "Custom size", and
        // that includes edits made while "same" is selected.
        wb.TextChanged += (_, _) => { if (!filling && !matches()) Pick(sheet, "custom"); };
        hb.TextChanged += (_, _) => { if (!filling && !matches()) Pick(sheet, "custom"); };
        // "same" skips the range check; an empty box counts as 0 and fails it, which keeps the
        // dialog open.
        d.Valid = () =>
        {
            bool isSame = sheet.SelectedItem is ComboBoxItem i && (string)i.Tag == "same";
            if (isSame) return true;
            var wv = Num(wb) ?? 0; var hv = Num(hb) ?? 0;
            bool ok = wv >= 10 && hv >= 10 && wv <= 5080 && hv <= 5080;
            if (!ok) MessageBox.Show(d, "Give a width and height between 10 and 5080 mm", title, MessageBoxButton.OK, MessageBoxImage.None);
            return ok;
        };
        // Cancel or closing the window returns null, with fit and keepSame left at their defaults.
        if (d.ShowDialog() != true) return null;
        // Fitting stays on when no choice was offered or the scale option was not unchecked.
        fit = fitYes == null || fitYes.IsChecked != false;
        if (sheet.SelectedItem is ComboBoxItem si && si.Tag is "same") { keepSame = true; return (w, h); }
        // Converts the typed millimetres back to points.
        return ((Num(wb) ?? 0) * MM, (Num(hb) ?? 0) * MM);
        // Local function used by SwapToOrientation; it refills the boxes from the selected sheet
        // in the newly checked orientation.
        void sheet_fill()
        {
            if (sheet.SelectedItem is ComboBoxItem i && i.Tag is string t && Sheets.Any(s => s.Name == t))
            {
                var s = Sheets.First(x => x.Name == t);
                bool land = landscape.IsChecked == true;
                filling = true; wb.Number = land ? s.HmmPortrait : s.WmmPortrait; hb.Number = land ? s.WmmPortrait : s.HmmPortrait; filling = false;
            }
        }
    }
    /// <summary>
    /// Selects the first item carrying the tag and does nothing when no item has it.
    /// </summary>
    static void Pick(ComboBox c, string tag)
    {
        foreach (var i in c.Items.OfType<ComboBoxItem>()) if ((string)i.Tag == tag) { c.SelectedItem = i; return; }
    }

    /// "From … to" — a page range, asked 1-based and returned 0-based.
    /// With fixedCount only "From" is asked and the range holds exactly
    /// that many pages (the pages that will be replaced). null on cancel.
    public static (int From, int To)? AskRange(Window owner, string title, int count, int? fixedCount = null)
    {
        var answer = Answer();
        if (answer != null)
        {
            // Scripted answers read "3-7" or "3"; a lone number runs to the last page.
            var p = answer.Split('-').Select(x => int.Parse(x, Inv)).ToArray();
            // With count 10, "3-12" gives pages 3..10 and returns (2, 9); with fixedCount 4, "9"
            // gives 9..10, so the range can end up shorter than fixedCount at the end of the file.
            int f = Math.Max(1, Math.Min(count, p[0])), tt = Math.Min(count, fixedCount is int fc ? f + fc - 1 : (p.Length > 1 ? p[1] : count));
            return (f - 1, tt - 1);
        }
        var d = new Dlg(owner, title);
        d.Note($"The file has {count} page(s).{(fixedCount is int fcn ? $" {fcn} page(s) will be replaced." : "")}");
        // Whole-number boxes limited to 1..count.
        NumberBox from = NumBox(1, 1, count, 1, true), tc = NumBox(count, 1, count, 1, true);
        if (fixedCount == null) d.Row(Label("From"), from, Label("to"), tc); else d.Row(Label("From"), from);
        // Bounds for clamping the typed values: pages 1 to count.
        int f2 = 1, t2 = count;
        if (d.ShowDialog() != true) return null;
        // An empty From box counts as 1; the value is clamped into 1..count.
        int fr = Math.Max(f2, Math.Min(t2, (int)(Num(from) ?? 1)));
        // To is kept between From and count; with fixedCount it is From + fixedCount − 1, capped
        // at count.
        int tt2 = fixedCount is int fct ? Math.Min(count, fr + fct - 1) : Math.Max(fr, Math.Min(t2, (int)(Num(tc) ?? count)));
        // Converts both ends to 0-based.
        return (fr - 1, tt2 - 1);
    }

    /// "To position" — the 1-based target of a move; the moved pages keep
    /// their order and land there (clamped into range). null on cancel.
    public static int? AskPosition(Window owner, string title, int count)
    {
        var answer = Answer();
        // A scripted position is clamped into 1..count and stays 1-based.
        if (answer != null) return Math.Max(1, Math.Min(count, int.Parse(answer, Inv)));
        var d = new Dlg(owner, title);
        var to = NumBox(1, 1, count, 1, true);
        d.Row(Label("To position"), to);
        d.Note("1 = first. The moved pages keep their order.");
        return d.ShowDialog() != true ? null : Math.Max(1, Math.Min(count, (int)(Num(to) ?? 1)));
    }

    /// "Name pages" — prefix + a number that steps + suffix, previewing
    /// as the page names go in. The starting number comes from the first
    /// page's own name (the "S-101" → "S-", 101), so a series continues.
    public static List<string> AskNames(Window owner, int n, string first)
    {
        // Splits a name at its last run of digits: "S-101" gives "S-", "101", "" and "A1-02B"
        // gives "A1-", "02", "B", because the lazy prefix stops only where the rest can still
        // match.
        var m = Numbered().Match(first);
        var answer = Answer();
        if (answer != null)
        {
            var p = answer.Split(' ');
            // Scripted "P- 5 3" for two pages gives "P-005", "P-006": the step is 1, there is no
            // suffix, and the prefix cannot contain a space.
            return Enumerable.Range(0, n).Select(k => p[0]
                + (int.Parse(p[1], Inv) + k).ToString(Inv).PadLeft(int.Parse(p[2], Inv), '0')).ToList();
        }
        var d = new Dlg(owner, $"Name {n} pages");
        d.Note("Numbered in page order: prefix, number, suffix.");
        var prefix = Box(m.Success ? m.Groups[1].Value : "S-", 80);
        // NumberStyles.None parses only plain digits; a digit run too long for int fails and falls
        // back to 101.
        var start = NumBox(m.Success && int.TryParse(m.Groups[2].Value, NumberStyles.None, Inv, out var s0) ? s0 : 101, 0, int.MaxValue, 1, true, 100);
        var step = NumBox(1, 1, int.MaxValue, 1, true, 80);
        // Keeps the zero padding of the first name, e.g. "007" gives 3 digits, capped at 8.
        var digits = NumBox(m.Success ? Math.Min(8, m.Groups[2].Value.Length) : 1, 1, 8, 1, true, 80);
        var suffix = Box(m.Success ? m.Groups[3].Value : "", 80);
        d.Row(Label("Prefix"), prefix, Label("Start"), start, Label("Step"), step);
        d.Row(Label("Digits"), digits, Label("Suffix"), suffix);
        var preview = d.Note("");
        // Recomputed on every call from the current boxes: the start is at least 0, the step at
        // least 1 and the width 1..8; PadLeft only pads, it never cuts a longer number.
        Func<List<string>> list = () => Enumerable.Range(0, n).Select(k => prefix.Text
            + (Math.Max(0, (int)Math.Round(Num(start) ?? 0)) + k * Math.Max(1, (int)Math.Round(Num(step) ?? 1)))
                .ToString(Inv).PadLeft(Math.Max(1, Math.Min(8, (int)(Num(digits) ?? 1))), '0') + suffix.Text).ToList();
        // Shows the first three names, "…" when there are more than four, and the last name when
        // there are more than three: ten pages show "S-101, S-102, S-103, …, S-110".
        Action show = () => { preview.Text = string.Join(", ", list().Take(3)) + (n > 4 ? ", …" : "") + (n > 3 ? ", " + list()[n - 1] : ""); };
        foreach (var t in new[] { prefix, suffix }) t.TextChanged += (_, _) => show();
        foreach (var t in new NumberBox[] { start, step, digits }) t.TextChanged += (_, _) => show();
        // Fills the preview before the window opens.
        show();
        return d.ShowDialog() != true ? null : list();
    }
    [System.Text.RegularExpressions.GeneratedRegex(@"^(.*?)([0-9]+)([^0-9]*)$")]
    private static partial System.Text.RegularExpressions.Regex Numbered();

    /// Form fields and links that cannot be kept are told about with an
    /// OK/Cancel question; true when there are none or on OK.
    public static bool LeaveOutOk(Window owner, Zalvidor.Engine.Dropped d, string where, string title)
    {
        // No question is asked when nothing is lost.
        if (d.Fields == 0 && d.Links == 0) return true;
        var answer = Answer();
        // Any scripted answer other than "no" counts as OK.
        if (answer != null) return answer != "no";
        // Lists only the kinds that are present, with singular or plural wording, e.g. "1 form
        // field and 3 links to other pages".
        var lost = string.Join(" and ", new[] { d.Fields > 0 ? $"{d.Fields} form field{(d.Fields == 1 ? "" : "s")}" : null,
            d.Links > 0 ? $"{d.Links} link{(d.Links == 1 ? "" : "s")} to other pages" : null }.OfType<string>());
        // The title decides the hint: "Duplicate" and "Copy" leave the source page intact, other
        // actions point to undo.
        var extra = (title is "Duplicate" or "Copy") ? " (the original page keeps them)" : " (Ctrl+Z gives the page back with them)";
        return MessageBox.Show(owner,
            $"{lost} cannot be kept on {where}: they are left out there{extra}.\n\nGo on?",
            title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
    }

    /// A small OK/Cancel dialog: notes and rows of controls stacked in Body;
    /// OK closes it only when Valid (if set) agrees.
    sealed class Dlg : DialogWindow
    {
        /// <summary>
        /// Holds notes and rows in the order they are added, above the buttons.
        /// </summary>
        public readonly StackPanel Body;
        /// <summary>
        /// Optional check run when OK is clicked; returning false keeps the dialog open.
        /// </summary>
        public Func<bool> Valid;

        public Dlg(Window owner, string title)
        {
            Body = new StackPanel { Margin = new Thickness(16, 14, 16, 8), MinWidth = 360, MaxWidth = 460 };
            Title = title;
            OwnerWindow = owner;
            var (buttons, ok, _) = DialogWindow.Buttons("OK", "Cancel");
            buttons.Margin = new Thickness(16, 6, 16, 14);
            // Without Valid, OK always closes with a true result.
            ok.Click += (_, _) => { if (Valid?.Invoke() ?? true) DialogResult = true; };
            var root = new StackPanel();
            root.Children.Add(Body);
            root.Children.Add(buttons);
            Content = root;
        }

        /// <summary>
        /// Returns the TextBlock so a caller can rewrite it later, as the live name preview does.
        /// </summary>
        public TextBlock Note(string text)
        {
            var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Res.Muted, Margin = new Thickness(0, 0, 0, 10) };
            Body.Children.Add(t);
            return t;
        }

        public void Row(params Control[] items)
        {
            // Controls in a row sit side by side in the order given.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            foreach (var c in items) row.Children.Add(c);
            Body.Children.Add(row);
        }
    }
}
