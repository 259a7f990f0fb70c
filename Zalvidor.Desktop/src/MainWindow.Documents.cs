/*
 * Handles two jobs of the main window: closing document tabs with a save prompt, and the dialogs
 * that set page scales, units and viewports for measuring. Closing starts in ConfirmClose. It
 * pushes any open PDF text edit into the store with PdfTextIn, checks IsDirty, brings the tab
 * forward with ShowNow and asks the user. SavedForClosing then saves until the store is clean, and
 * ChangedSinceAsked compares later edits against the snapshots taken when the user chose not to
 * save. The scale dialogs share ScopeFields, whose returned function reads the page choice after
 * the dialog closes and remembers it in scaleScope. Their changes go to the store, and
 * SyncScaleSelect then refreshes the selector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns true when the tab may close. When a discarded map is passed, each tab answered No
    /// gets its snapshot recorded there, so ChangedSinceAsked can later tell whether it was edited
    /// after the answer.
    /// </summary>
    async Task<bool> ConfirmClose(DocTab t, Dictionary<DocTab, string>? discarded = null)
    {
        // Without this, an open text editor's change would not be in the store yet, and IsDirty
        // could report clean for a tab with unsaved text.
        await PdfTextIn();                          // its edit is in the store now
        if (!IsDirty(t, store, shown)) return true;
        // The question names the shown document, so the tab is brought to the front before asking;
        // the next line checks that the switch really happened.
        await ShowNow(t);
        if (t != shown) return false;               // closing a background one is refused
        // Yes matches no case and falls through to saving below; only Cancel and No leave inside
        // the switch.
        switch (Zalvidor.Desktop.Ui.MessageBox.Show(this, $"Save changes to {t.Name}?",
                "ZALVIDOR", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
        {
            case MessageBoxResult.Cancel: return false;
            case MessageBoxResult.No:
                // The snapshot is taken at answer time, so a later edit gives a different snapshot
                // and is caught by ChangedSinceAsked.
                if (discarded != null) discarded[t] = SnapOf(t);        // While the others were saved
                return true;
        }
        // Yes closes only if saving leaves the tab clean; a failed or repeatedly outrun save keeps
        // it open.
        return await SavedForClosing(t);
    }

    // Tab's record (clean or restored = as it is on disk), the shown one's live one.
    string SnapOf(DocTab t) => t == shown ? store.Snap() : t.State?.Snap ?? "";

    // Tabs edited again after their answer keep the window open.
    bool ChangedSinceAsked(Dictionary<DocTab, string> discarded)
    {
        // A dirty tab counts as moved if it was never answered No or its current snapshot differs
        // from the recorded one. Example: tab A answered No with snapshot X and was then edited to
        // Y while B saved; Y differs from X, so A is named and true is returned.
        var moved = tabs.Where(t => IsDirty(t, store, shown)
            && (!discarded.TryGetValue(t, out var s) || s != SnapOf(t))).ToList();
        if (moved.Count == 0) return false;
        Notice(string.Join(", ", moved.Select(t => t.Name)) + " changed while the others were being saved: the window stays open");
        return true;
    }

    // Save the shown one and look again: it can change while it is being
    // written; the closing waits until the saved state is the last one.
    async Task<bool> SavedForClosing(DocTab t)
    {
        // At most three save-and-check rounds; if edits keep arriving, the loop gives up with a
        // notice instead of running on.
        for (var k = 0; k < 3; k++)
        {
            if (!tabs.Contains(t)) return false;    // Closed by somebody else.
            await ShowNow(t);
            // A failed or cancelled SavePdf ends the close with false, leaving the tab open.
            if (t != shown || !await SavePdf()) return false;
            // Edits typed during the write are flushed before the clean check, so they are not
            // lost by closing.
            await PdfTextIn();
            if (!IsDirty(t, store, shown)) return true;
        }
        Notice(t.Name + " was changed while it was being saved: it stays open");
        return false;
    }

    // Going to another document: the open one's text edit is in the store first.
    Task PdfTextIn() => pdfTextEditing == null && pdfTextWrites.IsCompleted
        ? Task.CompletedTask : ClosePdfTextEditor(true);

    /// <summary>
    /// The flush runs before Show so a pending text edit lands in the outgoing document, not the
    /// one being shown.
    /// </summary>
    async Task ShowNow(DocTab t)
    {
        if (t == shown) return;
        await PdfTextIn();
        Show(t);
    }

    /// <summary>
    /// Returns the PDF UserUnit of page i, cached in userUnits by source and source index. On a
    /// cache miss it scans the shown tab's pages and stores the match. It falls back to 1 for an
    /// index out of range or a page with no match.
    /// </summary>
    double UserUnitAt(int i)
    {
        if (i < 0 || i >= store.Pages.Count) return 1;
        var a = store.Pages[i];
        if (userUnits.TryGetValue((a.Src, a.Index), out var u)) return u;
        if (shown != null)
            foreach (var v in shown.Pages)
                if (v.Src == a.Src && v.SrcIndex == a.Index)
                    return userUnits[(a.Src, a.Index)] = v.Info.UserUnit;
        return 1;
    }
    /// <summary>
    /// The calibration unit list has no feet-and-inches entry, so a feet-and-inches scale
    /// preselects inches.
    /// </summary>
    static LengthUnit DepthUnitOf(PageScale s) => s.Unit == LengthUnit.FtIn ? LengthUnit.In : s.Unit;
    /// <summary>
    /// Feet-and-inches shows as "ft"; every other unit uses its library name.
    /// </summary>
    public static string ShortUnit(LengthUnit u) => u == LengthUnit.FtIn ? "ft" : Model.Measure.UnitName(u);

    /// <summary>
    /// Adds the page-scope radios and range box to the dialog and returns a function to call after
    /// Ask. That function returns null when the range text does not parse, otherwise the chosen
    /// page indexes.
    /// </summary>
    Func<List<int>?> ScopeFields(Options d, int page, bool withPage)
    {
        var n = viewer.Pages.Count;
        d.Named("which=page", d.Radio($"This page only ({page + 1})", "which", scaleScope.Item1 == "page"));
        var all = d.Named("which=all", d.Radio($"All pages ({n})", "which", scaleScope.Item1 == "all"));
        var row = d.Row();
        var some = d.Named("which=range", d.Radio(withPage ? "This page and pages" : "Pages", "which", scaleScope.Item1 == "range", row));
        var range = d.Named("range", new TextBox { Text = scaleScope.Item2, Width = 120, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }.Tip("e.g. 1-3, 5"));
        // Typing in the range box implies the range choice, so focusing it checks that radio.
        range.GotFocus += (_, _) => some.IsChecked = true;
        row.Children.Add(range);
        return () =>
        {
            var kind = all.IsChecked == true ? "all" : some.IsChecked == true ? "range" : "page";
            var spec = (range.Text ?? "").Trim();
            var list = kind == "all" ? Enumerable.Range(0, n).ToList()
                    : kind == "range" ? ParsePages(spec, n)
                    : !withPage ? new List<int> { page } : new List<int>();
            if (list == null) return null;
            // The choice is remembered for the next dialog; the range text is replaced only when a
            // range was used, so the old text survives otherwise.
            scaleScope = (kind, kind == "range" ? spec : scaleScope.Item2);
            return list;
        };
    }

    /// <summary>
    /// The current page is always added to the set. Example: 5 pages, pages {0..4}, page 2 gives 5
    /// == 5 and "on all pages". A single-page document gives "on page 1", because all pages needs
    /// more than one.
    /// </summary>
    string ScopeText(IEnumerable<int> pages, int page)
    {
        var s = new HashSet<int>(pages) { page };
        return s.Count == viewer.Pages.Count && s.Count > 1 ? "on all pages" : s.Count == 1 ? $"on page {page + 1}" : $"on {s.Count} pages";
    }

    // Calibrate: a known length from two clicks. Over a viewport it edits only that one.
    public void Calibrate(int page, double lengthPt, Pt start)
    {
        // When the first click lies inside a viewport, only that viewport's scale changes and no
        // page scope is offered.
        var vp = Model.Measure.ViewportAt(store.Markups, page, start);
        var cur = vp?.Scale ?? store.ScaleFor(page);
        var depth = DepthUnitOf(cur);
        var d = new Options(this, vp != null ? "Calibrate viewport" + (vp.Text.Length > 0 ? $" \"{vp.Text}\"" : "") : "Calibrate scale", "OK");
        d.Note($"Enter the real length of the line you drew{(cur.Unit == LengthUnit.FtIn ? " (in feet: 12.5 = 12'-6\")" : "")}.");
        var row = d.Row();
        var len = d.Named<NumberBox>("len", new NumberBox(0, double.PositiveInfinity, 1, "e.g. 7.5") { Width = 130, Margin = new Avalonia.Thickness(0, 0, 8, 0) });
        var unit = d.Named<ComboBox>("unit", new ComboBox { Width = 70 });
        foreach (var u in new[] { LengthUnit.M, LengthUnit.Mm, LengthUnit.Cm, LengthUnit.In, LengthUnit.Ft })
            unit.Items.Add(Model.Measure.UnitName(u));
        unit.SelectedItem = Model.Measure.UnitName(depth);
        row.Children.Add(len);
        row.Children.Add(unit);
        var scope = vp == null ? ScopeFields(d, page, true) : null;
        len.Loaded += (_, _) => len.Focus();
        var ok = d.Ask();
        tools.SetTool("select");   // Drawing it used the Calibrate tool: back to selecting.
        // The tool is reset even on cancel; an empty or non-positive length changes nothing.
        if (!ok || len.Number is not ({ } v and > 0)) return;
        // FtIn is skipped because it is not among the units offered above.
        var type = Enum.GetValues<LengthUnit>().First(u =>
            u != LengthUnit.FtIn && Model.Measure.UnitName(u) == (string)unit.SelectedItem!);
        var pages = vp != null ? new List<int>() : scope!();
        if (pages == null) { Notice("Pages: e.g. 1-3, 5"); return; }
        var calibrated = new PageScale
        {
            UnitsPerPoint = v / lengthPt,  // distance / distance measured in points
            Unit = type,
            Label = "Calibrated",
        };
        // Inches entered over a feet scale keep showing feet and inches.
        var show = cur.Unit == LengthUnit.FtIn && type == LengthUnit.In ? LengthUnit.FtIn : type;
        // Precision and area unit carry over only when the displayed unit is unchanged; otherwise
        // null is passed for both.
        var applied = show == cur.Unit ? Model.Measure.WithUnits(calibrated, show, cur.Precision, cur.AreaUnit)
            : Model.Measure.WithUnits(calibrated, show, null, null);
        if (vp != null) store.Update(vp.Id, m => m.Scale = applied, checkpoint: true);
        else store.SetScale(page, applied, pages);
        Notice($"{(vp != null ? "Viewport" : "Scale")} calibrated{(vp != null ? "" : " " + ScopeText(pages, page))}: 1 pt = {calibrated.UnitsPerPoint.ToString("G4", CultureInfo.InvariantCulture)} {Model.Measure.UnitName(type)}");
        SyncScaleSelect();
    }

    /// <summary>
    /// Acts on the current page. An existing label such as "1:50" prefills the ratio with 50; other
    /// labels leave it empty.
    /// </summary>
    internal void SetScaleDialog()
    {
        if (viewer.Pages.Count == 0) return;
        var page = viewer.CurrentPage();
        var cur = store.ScaleFor(page);
        var existing = cur.Label.StartsWith("1:", StringComparison.Ordinal) ? cur.Label[2..] : "";
        var d = new Options(this, "Set scale", "OK");
        var row = d.Row();
        row.Children.Add(new TextBlock { Text = "Scale 1:", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) });
        var ratio = d.Named<NumberBox>("ratio", new NumberBox(0, double.PositiveInfinity, 1) { Number = NumberBox.Parse(existing), Width = 120 });
        row.Children.Add(ratio);
        var scope = ScopeFields(d, page, false);  // Scale depends on the page: choose the scope.
        d.Note("Paper units = PDF points. Viewports keep their own scale.");
        if (!d.Ask()) return;
        if (ratio.Number is not ({ } r and > 0)) return;
        var pages = scope();
        if (pages == null) { Notice("Pages: e.g. 1-3, 5"); return; }
        // Each page gets a ratio scale built from its own unit, current scale and UserUnit, so
        // pages with different units keep them.
        store.SetScales(pages.ToDictionary(p => p, p => Model.Measure.RatioScale(r, store.ScaleFor(p).Unit, store.ScaleFor(p), UserUnitAt(p))));
        // The page shown in the notice is the first chosen one, not necessarily the current page.
        Notice("Scale set to 1:" + Model.Measure.Js(r) + " " + ScopeText(pages, pages[0]));
        SyncScaleSelect();
    }

    // Units and precision: the current page by default.
    public void UnitsDialog()
    {
        if (viewer.Pages.Count == 0) return;
        var page = viewer.CurrentPage();
        var s = store.ScaleFor(page);
        var d = new Options(this, "Units and precision", "OK");
        var unitSel = d.ComboRow("Length", "unit");
        foreach (var (u, name) in UnitNames) unitSel.Items.Add(new ComboBoxItem { Content = name, Tag = Model.Measure.UnitName(u) });
        var precSel = d.ComboRow("Precision", "prec");
        var areaSel = d.ComboRow("Area and volume", "area");
        // Millimetres and metres come first, then every other area unit in enum order; areaRow
        // keeps this order so indexes map back.
        Zalvidor.Model.AreaUnit[] areas = [Zalvidor.Model.AreaUnit.Mm, Zalvidor.Model.AreaUnit.M, .. Enum.GetValues<Zalvidor.Model.AreaUnit>().Except([Zalvidor.Model.AreaUnit.Mm, Zalvidor.Model.AreaUnit.M])];
        foreach (var u in areas)
            areaSel.Items.Add(new ComboBoxItem { Content = $"{Model.Measure.UnitName(u)}² · {Model.Measure.UnitName(u)}³", Tag = Model.Measure.UnitName(u) });
        var example = d.Note("");
        var all = d.Named("all", d.Check("Apply to all pages", true));
        d.Note("The scale itself stays as it is; viewports change with their page.");
        Zalvidor.Model.AreaUnit[] areaRow = areas.ToArray();
        // Both pickers map a missing selection, index -1, to the first entry.
        LengthUnit SelectedUnit() => UnitNames[Math.Max(0, unitSel.SelectedIndex)].Item1;
        Zalvidor.Model.AreaUnit AreaSelected() => areaRow[Math.Max(0, areaSel.SelectedIndex)];
        // Decimal places, or fractions of an inch for feet and inches.
        void Prec(LengthUnit lu, int selected)
        {
            precSel.Items.Clear();
            var fractional = lu == LengthUnit.FtIn || lu == LengthUnit.In;
            // Seven precision levels. Example: index 3 shows "1/8" for inch-based units and
            // "0.001" for the others.
            for (var p = 0; p <= 6; p++)
                precSel.Items.Add(fractional ? $"1/{1 << p}" : p == 0 ? "1" : "0." + new string('0', p - 1) + "1");
            precSel.SelectedIndex = Math.Clamp(selected, 0, 6);
        }
        void Preview()
        {
            var l = SelectedUnit();
            // A scale of 1 unit per point formats 12.5 as 12.5 of the chosen unit; a unit that is
            // not linear shows only its name.
            example.Text = Model.Measure.IsLinear(l) ? "12.5 = " + Model.Measure.FmtLength(12.5, new PageScale { UnitsPerPoint = 1, Unit = l, Precision = Math.Max(0, precSel.SelectedIndex) }) : Model.Measure.UnitName(l);
        }
        // A unit not in UnitNames gives index -1, which SelectedUnit reads as the first unit.
        unitSel.SelectedIndex = Array.FindIndex(UnitNames, p => p.Item1 == s.Unit);
        Prec(s.Unit, s.Precision ?? Model.Measure.Decimals(s.Unit));
        areaSel.SelectedIndex = Array.IndexOf(areaRow, Model.Measure.AreaUnitOf(s));
        unitSel.SelectionChanged += (_, _) =>
        {
            var lu = SelectedUnit();
            // A new unit resets precision to that unit's default and picks its area unit, as the
            // library does for a scale that names none (feet and inches: square feet).
            Prec(lu, Model.Measure.Decimals(lu));
            areaSel.SelectedIndex = Array.IndexOf(areaRow, Model.Measure.AreaUnitOf(new PageScale { Unit = lu }));
            Preview();
        };
        precSel.SelectionChanged += (_, _) => Preview();
        areaSel.SelectionChanged += (_, _) => Preview();
        Preview();
        if (!d.Ask()) return;
        var unit = SelectedUnit();
        var prec = Math.Max(0, precSel.SelectedIndex);
        var area = AreaSelected();
        var pages = all.IsChecked == true
            ? Enumerable.Range(0, viewer.Pages.Count).ToList() : new List<int> { page };
        // WithUnits starts from each page's own scale, so only unit, precision and area unit
        // change. A precision of 0 on a linear unit is passed as null.
        store.ChangeScales(pages, x => Model.Measure.WithUnits(x, unit, prec == 0 && Model.Measure.IsLinear(unit) ? null : prec, area));
        SyncScaleSelect();
        Notice("Units: " + UnitNames.First(p => p.Item1 == unit).Item2
            + (all.IsChecked == true ? " on all pages" : $" on page {page + 1}"));
    }

    /// <summary>
    /// A new viewport requires a positive ratio before OK is enabled. An existing one may leave the
    /// ratio blank to keep its current, possibly calibrated, scale.
    /// </summary>
    public void EditViewport(Zalvidor.Model.Markup m, bool isNew)
    {
        var pageScale = store.ScaleFor(m.Page);
        var cur = m.Scale ?? pageScale;
        var existing = cur.Label.StartsWith("1:", StringComparison.Ordinal) ? cur.Label[2..] : "";
        var d = new Options(this, isNew ? "New viewport" : "Viewport", "OK");
        d.Note("Measurements that start inside this area use its scale.");
        var row = d.Row();
        row.Children.Add(new TextBlock { Text = "Name", Width = 70, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        var name = d.Named("name", new TextBox { Text = m.Text, Width = 220, MaxLength = 60 }.Tip("e.g. Detail A"));
        row.Children.Add(name);
        var row2 = d.Row();
        row2.Children.Add(new TextBlock { Text = "Scale 1:", Width = 70, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        var ratio = d.Named("ratio", new NumberBox(0, double.PositiveInfinity, 1,
            existing.Length > 0 ? null : "calibrated") { Number = NumberBox.Parse(existing), Width = 120 });
        row2.Children.Add(ratio);
        d.Note("Or calibrate it: with the Calibrate tool, draw a known dimension inside the viewport.");
        if (isNew) d.Valid = () => ratio.Number is { } v && v > 0;
        name.Loaded += (_, _) => name.Focus();
        if (!d.Ask())
        {
            if (isNew) store.Rollback();  // The empty viewport the tool drew.
            return;
        }
        var nm = (name.Text ?? "").Trim();
        // MaxLength limits typing; this also caps text that reached the box another way at 60
        // characters.
        if (nm.Length > 60) nm = nm[..60];
        // Without a ratio, cur is kept: the viewport's own scale, or the page scale when it has
        // none.
        var scale = ratio.Number is ({ } r and > 0)
            ? Model.Measure.RatioScale(r, cur.Unit, cur, UserUnitAt(m.Page)) : cur;
        store.Update(m.Id, x => { x.Text = nm; x.Scale = scale; }, checkpoint: !isNew);
    }

    /// <summary>
    /// Wires the toolbar scale selector and fills it once.
    /// </summary>
    void InitScale()
    {
        scaleSel.SelectionChanged += (_, _) =>
        {
            // syncingScale skips the item changes made while the selector is being refilled; items
            // without a string tag are ignored.
            if (syncingScale || scaleSel.SelectedItem is not ComboBoxItem it || it.Tag is not string tag) return;
            // What the choice does rebuilds the selector's items, which Avalonia refuses while it
            // is still raising the change: it runs just after.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ScalePicked(tag));
        };
        SyncScaleSelect();
    }

    /// <summary>
    /// The tags "cal", "units" and "set" are commands; any other tag is a ratio number. Each
    /// command calls SyncScaleSelect before acting, including when no document is open.
    /// </summary>
    void ScalePicked(string tag)
    {
        if (viewer.Pages.Count == 0) { SyncScaleSelect(); return; }  // nothing to act on
        if (tag == "cal")
        {
            SyncScaleSelect();
            tools.SetTool("calibrate");
            return;
        }
        if (tag == "units") { SyncScaleSelect(); UnitsDialog(); return; }
        if (tag == "set") { SyncScaleSelect(); SetScaleDialog(); return; }
        var p = viewer.CurrentPage();
        var cur = store.ScaleFor(p);
        // Only the current page changes. Example: tag "100" is parsed with invariant culture to
        // 100 and applied as 1:100 in the page's current unit.
        store.SetScale(p, Model.Measure.RatioScale(double.Parse(tag, CultureInfo.InvariantCulture), cur.Unit, cur, UserUnitAt(p)));
        Notice($"Scale set to 1:{tag} on page {p + 1} (other pages: Set scale…)");
    }
    // The selector with its label, taken out of the panel it was in.
    public Control ScalePicker()
    {
        // An Avalonia control can have only one parent, so the selector leaves its old panel
        // before going into the new one.
        if (scaleSel.Parent is Panel p) p.Children.Remove(scaleSel);
        return new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0, 6, 0), Children =
        {
            new TextBlock { Text = "Scale", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) },
            scaleSel
        } };
    }
}
