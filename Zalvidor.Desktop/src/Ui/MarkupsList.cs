using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>Markups tab — the review list like Bluebeam's Markups List: one
/// row per markup (icon · subject · page · measurement · status), filter box,
/// click selects on the page.</summary>
public sealed class MarkupsList : DockPanel {
    private readonly MainWindow w;                   // state via Store private get
    private readonly TextBox filter = UiExt.Tip(new TextBox {
        Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 3, 4, 3)}, "Filter markups…");
    /// <summary>Bluebeam's "Show" disclosure: which types and authors are
    /// displayed at all (chips toggle *display* — nothing is modified).</summary>
    private readonly Expander show = new() {
        Header = "Show", Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Stretch};
    private readonly WrapPanel typeChips = new(), authorChips = new();
    private readonly ListBox list = new() {BorderThickness = new Thickness(0), SelectionMode = SelectionMode.Multiple};
    private readonly TextBlock empty = new() {Margin = new Thickness(4, 8, 4, 0), Foreground = Brushes.Gray};
    private bool syncing;
    private List<string> shownKeys = [];   // ids in their on-screen order
    private KeyModifiers listMods;         // modifiers of the last list click/key

    MarkupStore Store => w.Store;

    /// <summary>Everything a row displays, for change detection.</summary>
    private static string KeyOf(Row r) {
        var m = r.M;
        return string.Join("", m.Id, m.Subject, r.Measurement,
            m.Status, m.Seq ?? "", r.Locked ? "1" : "", m.Text, m.Comment, m.Page, r.Marked,
            m.Author, m.Layer ?? "", m.Replies?.Count ?? 0, m.Style.Stroke, m.Type);
    }

    public MarkupsList(MainWindow w) {
        this.w = w; Margin = new Thickness(10, 8, 10, 8); LastChildFill = true;
        DockPanel.SetDock(filter, Dock.Top); Children.Add(filter);
        show.Content = new StackPanel {Children = {typeChips, authorChips}};
        DockPanel.SetDock(show, Dock.Top); Children.Add(show);
        DockPanel.SetDock(empty, Dock.Top); Children.Add(empty);
        // stretch: a long subject must clip, not widen the list beyond the pane
        list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {Setters = {new Setter(ListBoxItem.PaddingProperty, new Thickness(2, 0, 0, 0)),
                        new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)}});

        // With horizontal scrolling off, rows get the pane's width, so long text wraps or clips.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // Item views are recycled, so each RowView rebuilds itself whenever its DataContext
        // changes.
        list.ItemTemplate = new FuncDataTemplate<Row>((_, _) => new RowView(), true);
        list.ItemsSource = new List<Row>();
        Children.Add(list);
        filter.TextChanged += (_, _) => Render();
        // track click and key modifiers on tunnel, before the list handles them
        list.AddHandler(InputElement.PointerPressedEvent, (_, e) => listMods = e.KeyModifiers,
            RoutingStrategies.Tunnel, true);
        list.AddHandler(InputElement.KeyDownEvent, (_, e) => listMods = e.KeyModifiers,
            RoutingStrategies.Tunnel, true);
        list.SelectionChanged += (_, _) => { if (!syncing) Picked(); };
    }

    /// <summary>Selection happened in the list → select on the page. A plain
    /// click brings the markup into view; shift or ctrl (also ⌘ on macOS)
    /// extend the selection without moving the view.</summary>
    private void Picked() {
        var picked = list.SelectedItems!.Cast<Row>().Select(r => r.M.Id).ToList();
        // Page selection is shown under the select tool, so switch to it first.
        if (w.Tools.Tool != "select") w.Tools.SetTool("select");
        Store.SetSelection(picked);

        bool ctrl = listMods.HasFlag(KeyModifiers.Control)
                    || OperatingSystem.IsMacOS() && listMods.HasFlag(KeyModifiers.Meta);
        // Only a plain click or key reveals, and it uses the first selected row. The view goes to
        // the bounding box of all of the markup's points.
        if (list.SelectedItem is Row row && !listMods.HasFlag(KeyModifiers.Shift) && !ctrl)
            w.View.Reveal(row.M.Page, Model.Markups.Bbox(Model.Markups.AllPoints(row.M)));
    }

    /// <summary>Headless-test seam: the panel's selection and filter, not just the model.</summary>
    public void ScriptFilter(string text) => filter.Text = text;
    /// <summary>Headless-test seam: the panel's selection and filter, not just the model.</summary>
    public void ScriptPick(int i) { if (i < list.Items.Count) list.SelectedItem = list.Items[i]; }
    /// <summary>Test probe: what the panel shows right now.</summary>
    public string Describe() =>
        $"{list.Items.Count} rows; {show.Header}; selected {list.SelectedItems?.Count ?? 0}; first: " +
        string.Join(" | ", list.Items.Cast<Row>().Take(3).Select(r => $"p{r.M.Page+1} {r.M.Subject} {r.Measurement}".Trim()));

    /// <summary>List ↔ selection sync: refresh rows, then make the list select
    /// exactly the store's selection (the page can select too — click markup,
    /// tab, rubberband) and scroll it into view.</summary>
    public void Render() {
        // hidden: nothing to refresh
        if (!SideKit.Shown(this)) return;
        RenderChips();
        // Matching is a case-insensitive substring search. An empty or whitespace-only query keeps
        // every visible markup.
        string q = (filter.Text ?? "").Trim().ToLowerInvariant();
        // rows sort by page, then by creation time
        var rows = Store.Markups.Where(Store.IsVisible).Select(m => new Row(m,
            Model.Measure.MeasurementOf(m, Store.ScaleOf(m)), Store.IsLocked(m), w.MarkedText(m)))
            .Where(r => q.Length == 0 || string.Join(" ", new[] {
                r.M.Seq ?? "", r.M.Subject, r.M.Comment, r.M.Text, r.M.Author, r.Measurement, r.Marked,
                r.M.Status?.ToString() ?? "", r.M.Layer ?? ""}
                .Concat((r.M.Replies ?? new List<Reply>()).Select(x => x.Author + " " + x.Text)))
                .ToLowerInvariant().Contains(q))
            .OrderBy(r => r.M.Page).ThenBy(r => r.M.Created, StringComparer.Ordinal).ToList();
        // rebuild the items only when the content changed; otherwise only the
        // selection is synced into the existing rows
        var keys = rows.Select(KeyOf).ToList();
        // Every displayed field goes into the key, so equal key lists mean the existing rows still
        // look right. Replacing ItemsSource would reset the list's selection and scroll position,
        // so it only happens on a real change.
        bool same = keys.SequenceEqual(shownKeys);   // same rows, same order
        // Selecting items below raises SelectionChanged. Without this flag, Picked would write the
        // same selection back to the store, could switch tools, and could reveal on the page using
        // stale modifiers from an older click.
        syncing = true;
        try {
            if (!same) { list.ItemsSource = rows; shownKeys = keys; }
            // The cast holds because ItemsSource is only ever assigned a List<Row>, in the
            // constructor and just above.
            var source = (List<Row>)list.ItemsSource!;
            var sel = Store.SelectedIds.ToHashSet();
            var want = source.Where(r => sel.Contains(r.M.Id)).ToList();
            // This compares in list order, because want follows the source order. A matching set
            // in a different order is simply reselected.
            if (!want.SequenceEqual(list.SelectedItems!.Cast<Row>())) {
                list.SelectedItems.Clear();
                foreach (var r in want) list.SelectedItems!.Add(r);
                // Don't scroll while the user is working in the list with the keyboard. Only
                // selections made elsewhere, such as on the page, pull the row into view.
                if (want.Count > 0 && !list.IsKeyboardFocusWithin) list.ScrollIntoView(want[0]);
            }
        } finally { syncing = false; }
        // Tell "everything is filtered or hidden" apart from "the document has no markups".
        empty.Text = Store.Markups.Count > 0 ? "No markups shown." : "No markups yet.";
        empty.IsVisible = rows.Count == 0;
    }

    /// <summary>Toggle chips for the distinct types and authors: flip to hide/show
    /// all of a kind (Bluebeam's hide-by-tool / hide-by-author). The header
    /// counts the hidden markups.</summary>
    private void RenderChips() {
        // Chips are rebuilt on every render. Their checked state always comes from the store's
        // hidden sets, not from the buttons.
        typeChips.Children.Clear(); authorChips.Children.Clear();
        foreach (var t in Store.Markups.Select(m => m.Type).Distinct().OrderBy(
                t => Model.Markups.DefaultSubject(t), StringComparer.CurrentCulture))
            typeChips.Children.Add(Chip(Model.Markups.DefaultSubject(t), !Store.HiddenTypes.Contains(t),
                on => { if (on) Store.HiddenTypes.Remove(t); else Store.HiddenTypes.Add(t); }));
        // An empty author is labelled "(no author)", but the hidden-set entry stays the empty
        // string.
        foreach (var a in Store.Markups.Select(m => m.Author).Distinct().OrderBy(a => a, StringComparer.CurrentCulture))
            authorChips.Children.Add(Chip(a.Length > 0 ? a : "(no author)", !Store.HiddenAuthors.Contains(a),
                on => { if (on) Store.HiddenAuthors.Remove(a); else Store.HiddenAuthors.Add(a); }));
        // This counts markups hidden by type or by author, each counted once.
        int hidden = Store.Markups.Count(m => !Store.IsVisible(m));
        show.Header = hidden > 0 ? $"Show · {hidden} hidden" : "Show";
    }

    private ToggleButton Chip(string label, bool on, Action<bool> set) {
        var b = new ToggleButton {Content = label, IsChecked = on,
            Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(8, 2)};
        // The hidden set is updated before the selection is pruned, so IsVisible already reflects
        // the new choice.
        b.Click += (_, _) => {
            set(b.IsChecked == true);
            // drop hidden markups from the selection so nothing invisible stays selected
            var keep = Store.SelectedIds.Where(id => Store.Get(id) is {} m && Store.IsVisible(m)).ToList();
            if (keep.Count != Store.SelectedIds.Count) Store.SetSelection(keep);
            else Store.Emit();   // re-render everything
        };
        return b;
    }

    /// <summary>One list row: the markup, its measurement, whether it is
    /// locked, and the text it marks.</summary>
    public sealed record Row(Markup M, string Measurement, bool Locked, string Marked = "");

    /// <summary>Row display: icon (ink colour), a text line, a dim stats line,
    /// then the markup's text, comment and marked text, height-capped.</summary>
    private sealed class RowView : Border {
        public RowView() {
            Padding = new Thickness(4, 5);
            BorderBrush = Res.Line; BorderThickness = new Thickness(0, 0, 0, 1);
            DataContextChanged += (_, _) => Build();
        }

        private void Build() {
            // A recycled view with no row shows nothing rather than stale content.
            if (DataContext is not Row row) { Child = null; return; }
            var m = row.M;
            var glyph = new ContentControl {
                Content = Icons.Make(Icons.Tools.GetValueOrDefault(Json.Name(m.Type), ""), 18),
                Foreground = VisualBrushOf(m.Style.Stroke), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top, Focusable = false};
            KeyboardNavigation.SetIsTabStop(glyph, false);

            var stack = new StackPanel();
            var line = new TextBlock {TextWrapping = TextWrapping.Wrap};
            var il = new InlineCollection();
            if (m.Seq != null) il.Add(new Run($"{m.Seq} ") {Foreground = Brushes.SteelBlue});
            il.Add(new Run(m.Subject));
            if (row.Measurement.Length > 0)
                il.Add(new Run($" {row.Measurement}") {FontWeight = FontWeight.Bold});
            // Rejected and Completed are shown in red, every other status in green.
            if (m.Status is {} s)
                il.Add(new Run($"  {s}") {Foreground = s is ReviewStatus.Rejected or ReviewStatus.Completed
                        ? Brushes.Firebrick : Brushes.SeaGreen, FontWeight = FontWeight.SemiBold});
            line.Inlines = il;
            stack.Children.Add(line);
            stack.Children.Add(new TextBlock {
                Text = $"{(row.Locked ? "🔒 " : "")}p{m.Page + 1} · {m.Author}{(m.Layer != null ? " · " + m.Layer : "")}" +
                       (m.Replies is {Count: > 0} rs ? $" · 💬 {rs.Count}" : ""),
                FontSize = 11.5, Foreground = Res.Muted});
            foreach (var extra in new[] { m.Text.Trim(), m.Comment.Trim() })
                if (extra.Length > 0) stack.Children.Add(new TextBlock {
                    Text = extra, TextWrapping = TextWrapping.Wrap, MaxHeight = 52,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 2, 0, 0)});
            // the text the markup covers
            if (row.Marked.Length > 0) stack.Children.Add(new TextBlock {
                Text = $"“{row.Marked}”", TextWrapping = TextWrapping.Wrap, MaxHeight = 52,
                TextTrimming = TextTrimming.CharacterEllipsis, FontStyle = FontStyle.Italic,
                Margin = new Thickness(0, 2, 0, 0)});
            // hover: the full text and comment, since the row text is height-capped
            var tip = string.Join("\n", new[] { m.Text, m.Comment }
                .Where(x => x.Trim().Length > 0));
            // When the markup has no text or comment, the tooltip falls back to the covered text.
            if (tip.Length == 0) tip = row.Marked;   // fall back to the marked text
            // A null tip removes the tooltip instead of showing an empty one.
            ToolTip.SetTip(this, tip.Length > 0 ? tip : null);

            var grid = new DockPanel();
            DockPanel.SetDock(glyph, Dock.Left);
            grid.Children.Add(glyph); grid.Children.Add(stack);
            Child = grid;
        }

        /// <summary>
        /// An unparseable stroke colour turns gray instead of throwing out of Build.
        /// </summary>
        private static IBrush VisualBrushOf(string color) {
            try { return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse(color)); }
            catch { return Brushes.Gray; }
        }
    }
}
