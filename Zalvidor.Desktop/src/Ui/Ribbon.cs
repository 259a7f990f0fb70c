using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Zalvidor.Desktop.Ui;

/// Ribbon: tabs of grouped commands and tools over a panel, each tab's panel built when first
/// shown. The page box, the zoom label and the tool buttons are kept in step with the viewer.
public sealed class Ribbon
{
    /// <summary>
    /// Appended to the tip of a control that is shown but disabled; the leading newline puts the
    /// note on a line of its own.
    /// </summary>
    const string NotYet = "\n(Not in this build yet)";
    static readonly string[] SymbolTools = ["span"];
    readonly MainWindow w;
    readonly ContentControl host;
    readonly Dictionary<string, Control> panels = [];
    readonly Dictionary<string, Func<Control>> builders;
    readonly TextBox pageInput;
    readonly TextBlock pageCount, zoomLabel;
    readonly Dictionary<string, ToggleButton> modeButtons = [];
    readonly List<ToggleButton> toolButtons = [];
    readonly List<Button> textActs = []; // the Selected text tab: needs a text selection
    bool textSelected;
    bool editMode;
    ToggleButton editModeBtn, liveBtn;

    /// <summary>The ribbon of a window: the tab names in the title bar, the chosen tab's panel with
    /// the page box and the zoom beside it in the ribbon row, and the Quick Access tools in their
    /// column.</summary>
    public Ribbon(MainWindow w, Panel tabs, ContentControl host, Panel quick)
    {
        this.w = w;
        this.host = host;
        pageInput = new TextBox { Width = 56, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center }
            .Tip("Page: type its number or its name, then Enter");
        pageCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        zoomLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 44 };
        // Enter goes to the page of that name, else of that number; anything else puts the shown
        // page back in the box.
        pageInput.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var text = (pageInput.Text ?? "").Trim();
            var i = w.ShownLabels.ToList().IndexOf(text);
            if (i < 0 && int.TryParse(text, out var n)) i = n - 1;
            if (i >= 0 && i < w.View.Pages.Count) w.View.GoToPage(i);
            else SetPage(w.View.CurrentPage(), w.View.Pages.Count, null);
        };
        Panel T(params string[] ids) => Tools([.. ids.SelectMany(id => new[] { id, QuickAccess.NameOf(id) })]);
        builders = new()
        {
            ["Home"] = () => Row([
                Group("Select", T("select", "pan", "textselect"), EditModeBtn()),
                Group("Markup", T("rect", "ellipse", "cloud", "polygon", "line", "arrow", "arrow2", "polyline", "ink", "highlight")),
                Group("Text", T("text", "callout", "cloudcallout", "stamp", "image", "link", "table")),
                Group("Measure", T("length", "perimeter", "area", "angle", "radius", "count", "calibrate", "viewport"), w.ScalePicker()),
                Group("Symbols", T("span"), SymbolsMore()),
                Group("Document", Big("combine", "Combine", "Combine files", () => _ = w.CombineDialog()),
                    Big("export", "Export", "Export", () => _ = w.Export()),
                    Big("flatten", "Flatten", "Flatten", () => _ = w.Flatten()),
                    Big("print", "Print", "Print (Ctrl+P)", () => _ = w.Print()),
                    Big("split", "Split", "Split into several PDFs", () => _ = w.SplitIntoFiles())),
                Group("Review", Big("ocr", "OCR", "OCR: read the text of scanned pages", () => _ = w.RunOcr()),
                    Big("compare", "Compare", "Compare with an earlier revision", () => _ = w.OfferCompareEarlier()),
                    Big("summary", "Summary", "Markup summary", () => _ = w.Summary()),
                    Big("signature", "Signature", "Signature or image stamp", w.SignatureDialog),
                    Big("headerfooter", "Header & Footer", "Header & Footer", w.HeaderFooterDialog)),
                .. Assistants()]),
            ["View"] = () => Row(
                Group("Pages", Mode(Zalvidor.Desktop.Viewer.ViewMode.Continuous, "Continuous", "M7 3h10v8H7zM7 13h10v8H7z"),
                    Mode(Zalvidor.Desktop.Viewer.ViewMode.Single, "Single page", "M7 4h10v16H7z"),
                    Mode(Zalvidor.Desktop.Viewer.ViewMode.Facing, "Two pages", "M3 5h8v14H3zM13 5h8v14h-8z"),
                    Mode(Zalvidor.Desktop.Viewer.ViewMode.FacingContinuous, "Two pages, continuous", "M3 3h8v8H3zM13 3h8v8h-8zM3 13h8v8H3zM13 13h8v8h-8z"),
                    CoverBtn()),
                Group("Zoom", Small("Fit width", "Fit the page width (W)", w.View.FitWidth), Small("Fit page", "Fit the whole page (F)", w.View.FitPage)),
                Group("Rotate", Small("⟲", "Turn the view left", () => w.RotateView(-1)), Small("⟳", "Turn the view right", () => w.RotateView(1))),
                Group("Compare", Big("side", "Side by side", "Side by side", () => _ = w.SideBySideDialog())),
                Group("Measure", Small("Set scale…", "Set scale", w.SetScaleDialog), Small("Units…", "Units and precision", w.UnitsDialog)),
                Group("Look", ThemePicker(), Small("About", "About", w.AboutDialog))),
            ["Selected text"] = () => Row(Group("Selected text",
                TextAct("edit", "Edit", "Change the selected text in the PDF", "text"), TextAct("copy", "Copy", "Copy the selected text"),
                TextAct("highlight", "Highlight", "Highlight the selected text"), TextAct("underline", "Underline", "Underline the selected text"),
                TextAct("strikeout", "Strike out", "Strike out the selected text"), TextAct("link", "Link…", "Make the selected text a link"),
                TextAct("replace", "Replace…", "Replace the selected text"))),
        };
        var body = new DockPanel();
        body.Children.Add(Group("Page", pageInput, pageCount, zoomLabel).Dock(Dock.Left));
        host.Content = body;
        var heads = new List<ToggleButton>();
        Control? shownPanel = null;
        void Show(string name)
        {
            foreach (var h in heads) h.IsChecked = (string)h.Tag! == name;
            if (shownPanel is not null) body.Children.Remove(shownPanel);
            body.Children.Add(shownPanel = Panel(name));
        }
        foreach (var name in builders.Keys)
        {
            var head = new ToggleButton { Content = name, Tag = name, Foreground = Res.BarInk, Padding = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center }
                .Cls("ribbon", "small");
            head.Click += (_, _) => Show(name);
            heads.Add(head);
            tabs.Children.Add(head);
        }
        QuickBar = new QuickAccess(w, quick, (id, name) => ToolBtn(id, name, true));
        Show("Home");
    }

    Control Panel(string n)
    {
        if (panels.TryGetValue(n, out var done)) return done;
        // Each panel is built once and then reused; a name with no builder throws
        // KeyNotFoundException.
        done = panels[n] = builders[n]();
        // The mode buttons are created by the View builder, so this lookup works only after it
        // ran; it throws if that panel has no Continuous button.
        if (n == "View") modeButtons[nameof(Zalvidor.Desktop.Viewer.ViewMode.Continuous)].IsChecked = true;
        return done;
    }

    public string Tool { get; private set; } = "select";
    public QuickAccess? QuickBar { get; }

    /// The Symbols group's last button: a menu of every symbol tool, with its icon, checked when active.
    Button SymbolsMore()
    {
        var t = new Button { Content = "▾", Padding = new Thickness(4, 8) }
            .Tip("All symbols")
            .Cls("ribbon", "small");
        t.VerticalAlignment = VerticalAlignment.Center;
        t.Click += (_, _) =>
        {
            var m = new ContextMenu { Placement = PlacementMode.Bottom };
            foreach (var id in SymbolTools)
            {
                // The menu is rebuilt on each click, so the check always shows the tool in force
                // at that moment.
                var mi = new MenuItem { Header = QuickAccess.NameOf(id), ToggleType = MenuItemToggleType.CheckBox, IsChecked = id == Tool };
                mi.Icon = Icons.Make(Icons.Tools.GetValueOrDefault(id, ""), 18); // the tool's icon, as on the ribbon
                mi.Click += (_, _) => w.Tools.SetTool(id);
                m.Items.Add(mi);
            }
            m.Open(t);
        };
        return t;
    }

    /// Keeps the page box and count in step with the viewer; with a document shown, the box
    /// shows the page's label.
    public void SetPage(int i, int n, DocTab? t)
    {
        var label = t is null ? null : w.ShownLabels.ElementAtOrDefault(i);
        // No pages leave the box empty. A page without a label shows its 1-based number: index 4
        // shows "5".
        pageInput.Text = n == 0 ? "" : label ?? (i + 1).ToString();
        pageCount.Text = $"/ {n}";
    }

    // The Selected text tab's actions (Edit, Copy, Highlight …), enabled only while a text
    // selection exists — disabled with the reason one hover away, as the rest of the ribbon.
    Button TextAct(string act, string name, string tip, string icon = null) =>
        Big(icon ?? act, name, tip, () => w.TextAction(act)).Do(x => x.IsEnabled = textSelected)
        .Do(x => textActs.Add(x));

    public void TextSelected(bool on)
    {
        textSelected = on;
        // Buttons built later take the flag from textSelected when they are made.
        foreach (var b in textActs) b.IsEnabled = on;
    }

    public void SideOpen(bool on) { }

    ToggleButton EditModeBtn()
    {
        var t = new ToggleButton
        {
            Content = Icons.Labelled("edittext", "Edit mode"),
            IsChecked = editMode,
        }.Tip("Edit mode: while on, double-clicking the PDF's text changes it, and dragging it with Select moves it")
        .Cls("ribbon");
        t.Click += (_, _) => w.SetTextEditMode(t.IsChecked == true, true);
        editModeBtn = t;
        return t;
    }

    public void EditMode(bool on)
    {
        editMode = on;
        // The button exists only once its panel is built; until then the flag alone keeps the
        // state, and the button starts from it.
        if (editModeBtn is not null) editModeBtn.IsChecked = on;
        QuickBar?.Mark(); // the quick-bar tool follows the flag (wherever you are)
    }

    /// The zoom percentage, kept in step with the viewer.
    public void SetZoom(double z) => zoomLabel.Text = $"{Math.Round(z * 100)}%";

    /// The assistant group, where assistant tools exist: connect Claude or Codex, and the
    /// switch that lets them work on the shown PDF.
    Control[] Assistants()
    {
        // No group at all, rather than an empty one.
        if (!MainWindow.HasAssistantTools) return [];
        return [Group("AI assistant", Big("claude", "Claude", "Connect to Claude Desktop: let Claude work on your PDFs with ZALVIDOR's tools", w.ConnectToClaude),
            Big("codex", "Codex", "Connect to Codex: let Codex work on your PDFs with ZALVIDOR's tools", w.ConnectToCodex), LiveBtn())];
    }

    ToggleButton LiveBtn()
    {
        var t = new ToggleButton
        {
            Content = Icons.Labelled("assistlive", "Shown PDF"),
            IsChecked = Automation.Allowed,
        }.Tip("Let assistants work in the PDF shown here: while on, Claude or Codex (once connected) can read it, unsaved changes too, add or change markups and move your view when you ask; each time, it says so at the bottom of the window")
        .Cls("ribbon");
        t.Click += (_, _) => w.SetAssistantLive(t.IsChecked == true);
        liveBtn = t;
        return t;
    }

    /// The Live switch changed (Assistants tab, the quick-bar tool, or the Assistant dialog).
    public void AssistantLive()
    {
        // Null until the Assistants panel is built; when built, the button reads
        // Automation.Allowed itself.
        if (liveBtn is not null) liveBtn.IsChecked = Automation.Allowed;
    }

    static StackPanel Row(params Control[] groups)
    {
        var r = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var g in groups) r.Children.Add(g);
        return r;
    }

    /// The theme picker: as the computer is set, light or dark (the pages stay as printed).
    static Control ThemePicker()
    {
        string[] keys = ["system", "light", "dark"];
        // A theme not in keys falls back to "System" at index 0.
        var box = new ComboBox { ItemsSource = new[] { "System", "Light", "Dark" }, SelectedIndex = Math.Max(0, Array.IndexOf(keys, App.Theme)), MinWidth = 96 };
        box.VerticalAlignment = VerticalAlignment.Center;
        box.SelectionChanged += (_, _) =>
        { if (box.SelectedIndex >= 0 && keys[box.SelectedIndex] is var k && k != App.Theme) App.SetTheme(k, true); };
        StackPanel s = new() { Orientation = Orientation.Horizontal };
        s.VerticalAlignment = VerticalAlignment.Center;
        s.Margin = new Thickness(4, 0);
        s.Children.Add(new TextBlock { Text = "Theme", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        s.Children.Add(box);
        return s.Tip("Theme: as the computer is set, light or dark (the pages stay as printed)");
    }

    /// A group of items with its title underneath; a panel tagged "tools" hands its buttons
    /// over to the group's own row.
    Control Group(string title, params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.VerticalAlignment = VerticalAlignment.Center;
        foreach (var c in items)
        {
            if (c is Panel { Tag: "tools" } p)
            {
                // A control has one parent, so each child leaves the panel before it joins the
                // row; the copy lets the loop remove children safely.
                foreach (var child in p.Children.ToList()) { p.Children.Remove(child); row.Children.Add(child); }
                continue;
            }
            row.Children.Add(c);
        }
        var col = new DockPanel { Margin = new Thickness(0) };
        var t = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 3) }.Cls("ribbonTitle");
        DockPanel.SetDock(t, Dock.Bottom);
        col.Children.Add(t);
        col.Children.Add(row);
        return new Border
        {
            Child = col,
            Padding = new Thickness(6, 4, 6, 0),
            BorderBrush = Res.Line,
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
    }

    Button Big(string icon, string name, string tip, Action? click = null)
    {
        var b = new Button { Content = Icons.Labelled(icon, name), IsEnabled = click is not null };
        // With no action, the button is disabled and its tip says why.
        var h = (Button)b.Cls("ribbon").Tip(click is null ? tip + NotYet : tip);
        ToolTip.SetShowOnDisabled(h, true); // unavailable functions keep their name on hover, with the reason
        if (click is not null) h.Click += (_, _) => click();
        return h;
    }

    Button Small(string text, string tip, Action click)
    {
        var b = new Button { Content = text };
        var bb = (Button)b.Cls("ribbon", "small").Tip(tip);
        bb.Click += (_, _) => click();
        return bb;
    }

    /// Tool buttons from id and name pairs, in a panel that Group empties into its own row.
    Panel Tools(params string[] pairs) => new StackPanel().Do(p =>
    {
        p.Tag = "tools"; // Group pulls the buttons out of here to share one row with their neighbours
        // A trailing id with no name is skipped.
        for (int i = 0; i + 1 < pairs.Length; i += 2)
            p.Children.Add(ToolBtn(pairs[i], pairs[i + 1]));
    });

    ToggleButton ToolBtn(string id, string name, bool quick = false, bool? enabled = null)
    {
        // An explicit enabled overrides the Interaction.Ready list.
        var ready = enabled ?? Interaction.Ready.Contains(id);
        var t = new ToggleButton { Tag = id, IsEnabled = ready, Content = Icons.Labelled(id, name, Icons.Tools), IsChecked = id == Tool };
        var b = (ToggleButton)t.Tip(ready ? name : name + NotYet);
        if (quick) b.Cls("ribbon", "tool");
        else b.Cls("ribbon");
        ToolTip.SetShowOnDisabled(b, true);
        // The click has already flipped the check. It is reset to match the current tool, so
        // clicking the active tool leaves it checked.
        b.Click += (_, _) => { b.IsChecked = id == Tool; w.Tools.SetTool(id); };
        if (!quick) b.PointerReleased += (_, e) =>
        {
            // Only a right-button release opens the pin menu. Buttons already on the quick bar
            // don't get it.
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            e.Handled = true;
            QuickBar?.Menu(id, false); // the same pin menu as the quick bar (Add / Remove)
        };
        // Drops buttons for this id that were made but never placed, so rebuilding doesn't pile
        // them up. Buttons on screen stay.
        toolButtons.RemoveAll(x => x.Tag as string == id && !x.IsLoaded && x.Parent is null);
        toolButtons.Add(b);
        return b;
    }

    public void MarkTool(string id)
    {
        Tool = id;
        // While a preset is in force, no tool button shows as checked.
        foreach (var b in toolButtons) b.IsChecked = (string)b.Tag! == id && w.Tools?.Preset is null;
        QuickBar?.Mark();
        Zalvidor.Desktop.Viewer.Pan.SetHand(w.View, id == "pan"); // the open documents get the hand cursor too
    }

    ToggleButton Mode(Zalvidor.Desktop.Viewer.ViewMode m, string tip, string path)
    {
        var t = new ToggleButton { Content = Icons.Make($"<path d=\"{path}\" stroke-width=\"1.6\"/>", 18), Padding = new Thickness(6, 8) };
        var b = (ToggleButton)t.Cls("ribbon", "small").Tip(tip);
        // The mode buttons act as one radio group: the clicked one is checked and every other one
        // is cleared.
        b.Click += (_, _) => { w.View.SetMode(m); w.SideMatchMode(); foreach (var x in modeButtons.Values) x.IsChecked = x == b; };
        // Keyed by the enum name, which is the key Panel uses to check Continuous.
        modeButtons[m.ToString()] = b;
        return b;
    }

    /// Two-page modes: keep the first page on its own (the cover).
    ToggleButton CoverBtn()
    {
        var t = new ToggleButton
        {
            Content = Icons.Make("<rect x=\"13\" y=\"5\" width=\"8\" height=\"14\" rx=\"1\"/><path d=\"M3 12h6M6 9l3 3-3 3\"/>", 18),
            Padding = new Thickness(6, 8),
        };
        var b = (ToggleButton)t.Cls("ribbon", "small").Tip("Two-page modes: first page on its own (cover)");
        // Keeps the current mode and changes only the cover flag, taken from the new check.
        b.Click += (_, _) => { w.View.SetMode(w.View.Mode, b.IsChecked == true); w.SideMatchMode(); };
        return b;
    }
}
