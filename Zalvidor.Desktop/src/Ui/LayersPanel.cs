/*
 * Builds a side-panel list of layers from the window's markup store and turns clicks and typing in
 * it into layer edits. Each edit (add, hide or lock toggle, delete, rename) replaces the store's
 * whole layer list through SetLayers. Delete and rename also pass a map from the old name to the
 * new one, or to null on delete. The current layer lives in w.Tools.Layer, where an empty string
 * means no layer, and each action either keeps it on a usable layer or clears it. Render rebuilds
 * every row from scratch and does nothing while the panel is not shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalvidor.Model;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Zalvidor.Desktop.Ui;

/// <summary>Layers panel: create / rename / delete / reorder layers, hide and lock them.
/// Markups on a hidden layer are not drawn (and not printed); on a locked one they can't be edited.
/// New markups go on the panel's "current layer".</summary>
public sealed class LayersPanel : DockPanel
{
    readonly MainWindow w;
    readonly StackPanel list = new();
    readonly TextBox name = UiExt.Tip(new TextBox { MaxLength = 60, Margin = new(0, 0, 6, 0), Padding = new(4, 3) }, "New layer name");
    MarkupStore Store => w.Store;

    public LayersPanel(MainWindow w)
    {
        this.w = w;
        Margin = new(10, 8);
        var add = UiExt.Cls(new Button { Content = "Add layer" }, "secondary");
        add.Click += (_, _) => AddLayer();
        // Enter in the name box adds the layer, and marking the key handled keeps it from reaching
        // other handlers.
        name.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; AddLayer(); }
        };
        var row = new DockPanel { Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);
        row.Children.Add(name);
        var top = new StackPanel();
        top.Children.Add(row);
        top.Children.Add(new TextBlock
        {
            Text = "New markups go on the current layer (●). Hidden layers are not drawn or printed; locked layers can't be edited. Layers are saved in the PDF for this app; other apps show every markup.",
            TextWrapping = TextWrapping.Wrap, Foreground = Res.Muted, Margin = new(0, 8, 0, 0),
        });
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);
        // The list is added last, so the DockPanel fills the space below the top section with it,
        // and it scrolls when there are more rows than fit.
        Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    public void AddLayer(string? typed = null)
    {
        // A typed argument takes priority over the text box, so callers can add a layer by name. A
        // null from LayerName means a notice was already shown and nothing changes.
        var v = LayerName(typed ?? name.Text ?? "");
        if (v is null) return;
        name.Text = "";
        // The new layer becomes current before the store update and is appended to the end of the
        // list.
        w.Tools.Layer = v;
        Store.SetLayers([.. Store.Layers, new Layer(v)]);
    }

    /// <summary>Sanitizes a typed name; returns null with a toast when it can't be used.</summary>
    string? LayerName(string v, string except = "")
    {
        var s = v.Trim();
        if (!Sanitize.LayerName().IsMatch(s)) { w.Notice("Enter a layer name (up to 60 characters)"); return null; }
        // The except name lets a rename keep its own name. Renaming "Walls" to " Walls " trims to
        // "Walls", matches except and passes, and Rename then stops because v == layer.
        if (s != except && Store.Layer(s) is not null) { w.Notice($"There is already a layer \"{s}\""); return null; }
        return s;
    }

    /// <summary>Makes "new markups go here"; hidden/locked layers are listed but you show/unlock them first.</summary>
    public void MakeCurrent(string layer)
    {
        var l = Store.Layer(layer);
        // When Store.Layer returns null, neither pattern matches and the name is still made
        // current. The no-layer row relies on this by passing an empty name.
        if (l is { Hidden: true } or { Locked: true }) { w.Notice($"Show and unlock \"{layer}\" to draw on it"); return; }
        w.Tools.Layer = layer;
        Render();
    }

    public void Toggle(string layer, bool hide)
    {
        var l = Store.Layer(layer);
        if (l is null) return;
        // Hidden and Locked are nullable, with null counting as false, so on is the flag's new
        // value. A null or false flag gives on = true.
        var on = !(hide ? l.Hidden : l.Locked).GetValueOrDefault();
        // Hiding or locking the current layer drops new markups back to no layer, in line with
        // MakeCurrent refusing hidden or locked layers.
        if (on && w.Tools.Layer == layer) { w.Tools.Layer = ""; w.Notice("New markups now go on no layer"); }
        // Turning a flag off stores null rather than false, and only the layer equal to l is
        // replaced.
        Store.SetLayers([.. Store.Layers.Select(x => x != l ? x : hide ? x with { Hidden = on ? true : null } : x with { Locked = on ? true : null })]);
    }

    public void Delete(string layer, bool ask = true)
    {
        var l = Store.Layer(layer);
        if (l is null) return;
        var n = Store.Markups.Count(m => m.Layer == layer);
        // The count is only used for the confirmation. With no markups on the layer, or with ask
        // false, the layer is deleted at once.
        if (ask && n > 0 && MessageBox.Show(w, $"Its {n} markup{(n > 1 ? "s go" : " goes")} to no layer (they are not deleted).",
                $"Delete layer \"{layer}\"?", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        if (w.Tools.Layer == layer) w.Tools.Layer = "";
        Store.SetLayers([.. Store.Layers.Where(x => x != l)], new() { [layer] = null });
    }

    public void Rename(string layer, string? typed = null)
    {
        var l = Store.Layer(layer);
        if (l is null) return;
        // A typed name skips the dialog, and a null result from Ask.Text is treated as cancel.
        var t = typed ?? Ask.Text(w, "Rename layer", layer, "", 60);
        if (t is null) return;
        var v = LayerName(t, layer);
        if (v is null || v == layer) return;
        // The current layer follows the rename so new markups keep going to the same layer.
        if (w.Tools.Layer == layer) w.Tools.Layer = v;
        Store.SetLayers([.. Store.Layers.Select(x => x == l ? x with { Name = v } : x)], new() { [layer] = v });
    }

    public void Render()
    {
        if (!SideKit.Shown(this)) return;
        list.Children.Clear();
        // If the current name is no longer in the store, the highlight falls on the no-layer row.
        // w.Tools.Layer itself is left unchanged.
        var cur = Store.Layer(w.Tools.Layer) is not null ? w.Tools.Layer : "";
        list.Children.Add(RowOf(null, cur));                  // "no layer" pseudo-row (just the ● button)
        foreach (var l in Store.Layers) list.Children.Add(RowOf(l, cur));
    }

    // one layer row: [● current] [name] ... [👁][🔒][✕] (✕ hidden on the "no layer" row)
    Control RowOf(Layer? l, string cur)
    {
        var n = l?.Name ?? "";
        // A markup's null layer is mapped to "", so the no-layer row counts markups with a null or
        // empty layer.
        var count = Store.Markups.Count(m => (m.Layer ?? "") == n);

        static Button Btn(string text, string tip) =>
            UiExt.Tip(new Button { Content = text, Cursor = Res.Hand,
                VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(5, 2),
                Template = SideKit.FlatButton() }, tip);

        var dot = Btn(n == cur ? "●" : "○", "New markups go on this layer"); dot.Click += (_, _) => MakeCurrent(n);
        var nameBtn = UiExt.Tip(new Border
        {
            Child = new TextBlock { Text = l is not null ? n : "No layer", FontStyle = l is null ? FontStyle.Italic : FontStyle.Normal,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(4, 0) },
            Background = Brushes.Transparent, Cursor = Res.Hand,
        }, l is not null ? "Double-click to rename" : "Markups on no layer");
        nameBtn.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(nameBtn).Properties.IsLeftButtonPressed) return;
            // A single left click on the no-layer row makes it current, while a double click on a
            // real layer opens the rename.
            if (l is not null && e.ClickCount == 2) { e.Handled = true; Rename(n); } else if (l is null) MakeCurrent("");
        };
        DockPanel.SetDock(dot, Dock.Left);
        var end = new DockPanel { Margin = new(0, 1, 0, 1) };
        end.Children.Add(dot);
        var btns = new StackPanel { Orientation = Orientation.Horizontal };
        btns.Children.Add(new TextBlock { Text = count.ToString(), Foreground = Res.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0), MinWidth = 24, TextAlignment = TextAlignment.Right });
        var show = Btn("👁", l?.Hidden == true ? "Hidden: click to show" : "Shown: click to hide");
        var lockb = Btn("🔒", l?.Locked == true ? "Locked: click to unlock" : "Click to lock");
        // The eye shows at full strength when the layer is shown and faded when hidden. The lock
        // is full when locked. On the no-layer row both are dimmed to 0.2 and disabled.
        show.Opacity = l is null ? .2 : l.Hidden == true ? .3 : 1; lockb.Opacity = l is null ? .2 : l.Locked == true ? 1 : .3;
        show.IsEnabled = lockb.IsEnabled = l is not null;
        show.Click += (_, _) => Toggle(n, true);
        lockb.Click += (_, _) => Toggle(n, false);
        var del = Btn("✕", "Delete the layer (its markups go to no layer)");
        // On the no-layer row the delete button keeps its slot but is invisible and cannot be
        // clicked or focused, so the columns stay aligned with the other rows.
        if (l is null) { del.Opacity = 0; del.IsHitTestVisible = del.Focusable = false; }
        del.Click += (_, _) => Delete(n);
        btns.Children.Add(show); btns.Children.Add(lockb); btns.Children.Add(del);
        DockPanel.SetDock(btns, Dock.Right);
        end.Children.Add(btns); end.Children.Add(nameBtn);    // last child fills the rest
        return new Border
        {
            Child = end, CornerRadius = new(6), Padding = new(2),
            Background = n == cur ? Res.AccentSoft : Brushes.Transparent,
        };
    }
}
