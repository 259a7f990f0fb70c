namespace Zalvidor.Desktop.Ui;

using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalvidor.Model;

/// <summary>
/// The Quick Access bar: tools pinned to the top of the sidebar,
/// reorderable, persisted.
/// </summary>
public sealed partial class QuickAccess
{
    private const string Key = "pmk.quickAccess";
    // The starting tools, and what Reset Quick Access returns to.
    private static readonly string[] Default =
        ["select", "pan", "textselect", "cloud", "callout", "text", "rect",
            "arrow", "length", "area", "count"];
    private readonly MainWindow w;
    private readonly Panel bar;
    private readonly Func<string, string, ToggleButton> toolBtn;
    private readonly List<(ToggleButton Btn, string Id)> chestButtons = [];
    private ToggleButton? editMode;
    /// <summary>
    /// A copy, so editing the bar never changes Default. Reset copies it again.
    /// </summary>
    private List<string> quick = [.. Default];
    /// <summary>A Quick Access tool's bar name, for any key of it.</summary>
    public static string NameOf(string tool) =>
        Names.TryGetValue(tool, out var n) ? n
            : Interaction.TypeOf(tool) is { } t ? Markups.DefaultSubject(t)
            : tool;
    /// <summary>Names for keys that aren't a tool's ribbon name (or its
    /// type): a pan or a selection has no annotation name of its own.</summary>
    public static readonly Dictionary<string, string> Names = new()
    {
        ["select"] = "Select",
        ["pan"] = "Hand",
        ["textselect"] = "Select Text",
        ["calibrate"] = "Calibrate",
    };

    public QuickAccess(MainWindow w, Panel bar,
        Func<string, string, ToggleButton> toolBtn)
    {
        this.w = w;
        this.bar = bar;
        this.toolBtn = toolBtn;
        try
        {
            // An unset key parses as null, which fails the array check and keeps the defaults.
            // Broken JSON throws, and the catch keeps them as well.
            using var sc = JsonDocument.Parse(
                AppSettings.Get(Key) ?? "null");
            if (sc.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Only strings that name a known type, a Names key or a chest key survive, and no
                // more than 60 of them.
                quick = [..
                    (from e in sc.RootElement.EnumerateArray()
                    where e.ValueKind == JsonValueKind.String
                    select e.GetString()! into q
                    where Interaction.TypeOf(q) != null
                        || Names.ContainsKey(q)
                        || ChestKey().IsMatch(q)
                    select q).Take(60)];
            }
        }
        catch { }
        // Right-clicking the bar opens the menu for the item under the
        // pointer, or the bar's own menu on open space.
        bar.ContextRequested += (_, e) =>
        {
            // Handled stops the request from reaching menus on parent controls.
            e.Handled = true;
            Menu(e.Source is Visual d ? KeyAt(d) : null, true);
        };
        Render();
    }
    private static string? KeyAt(Visual d)
    {
        // The nearest ancestor with a string Tag gives the item's key. Open space yields null.
        for (var v = d; v != null; v = v.GetVisualParent())
            if (v is Control { Tag: string k }) return k;
        return null;
    }
    /// <summary>
    /// Custom tools have a chest-qualified key: "chest:id".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        "^chest:[\\w-]{1,60}$")]
    private static partial System.Text.RegularExpressions.Regex ChestKey();
    private void Save()
    {
        AppSettings.Set(Key, JsonSerializer.Serialize(quick));
        Render();
    }
    public void Render()
    {
        bar.Children.Clear();
        chestButtons.Clear();
        foreach (var q in quick)
        {
            if (!q.StartsWith("chest:", StringComparison.Ordinal))
            {
                bar.Children.Add(toolBtn(q, NameOf(q)));
                continue;
            }
            // One of the chest's tools, wearing its settings. A tool
            // deleted from the chest is gone from the bar too.
            var c = ToolChest.Tools.FirstOrDefault(
                c => c.Id == q[6..]);
            if (c == null) continue;
            // Tag keeps the full "chest:id" key, which KeyAt reads back for the menu.
            var btn = new ToggleButton
            {
                Tag = q,
                Content = Icons.Labelled(
                    Json.Name(c.Type), c.Name, Icons.Tools),
                Foreground = new SolidColorBrush(
                    ColorField.Parse(c.Style.Stroke))
            };
            var tip = new System.Text.StringBuilder("My Tools: ");
            tip.Append(c.Name).Append('\n')
                .Append(Markups.DefaultSubject(c.Type));
            btn = UiExt.Tip(UiExt.Cls(btn, "ribbon", "tool", "own"),
                tip.ToString());
            btn.Click += (_, _) =>
            {
                var own = Json.Name(c.Type);
                if (Interaction.Ready.Contains(own))
                    w.Tools.SetTool(own, c);
                // A ToggleButton flips itself on click. Mark resets it to whether this preset is
                // the active one, even when the type isn't ready.
                Mark();
            };
            chestButtons.Add((btn, c.Id));
            bar.Children.Add(btn);
        }
        // A line between the quick tools and edit mode.
        bar.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(6, 6),
            Background = Res.Line
        });
        // A state, not a move: it stays pressed while on, whichever tool
        // is active.
        editMode = UiExt.Tip(UiExt.Cls(new ToggleButton
        {
            Content = Icons.Labelled("edittext", "Edit mode", null),
            IsChecked = w.TextEditMode
        }, "ribbon", "tool"), "Edit mode: while on, double-clicking the " +
        "PDF's text changes it");
        // The click has already flipped IsChecked, so it holds the new state.
        editMode.Click += (_, _) => w.SetTextEditMode(
            editMode.IsChecked == true, true);
        bar.Children.Add(editMode);
        Mark();
    }
    /// <summary>Re-shows the pressed state after a change elsewhere.</summary>
    public void Mark()
    {
        // With no Tools, no chest button shows pressed.
        var own = w.Tools?.Preset;
        foreach (var (btn, id) in chestButtons)
            btn.IsChecked = own?.Id == id;
        if (editMode != null)
            editMode.IsChecked = w.TextEditMode;
    }
    /// <summary>
    /// The quick-access menu for a key: add or remove it, and on the bar
    /// move it up or down; Reset Quick Access is always offered.
    /// </summary>
    public void Menu(string? key, bool onBar)
    {
        // Off the bar, there is nothing to offer without a key.
        if (key == null && !onBar) return;
        // This is -1 when there is no key or the key isn't on the bar, which rules out both moves.
        var i = key == null ? -1 : quick.IndexOf(key);
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        // A menu item that runs its action, then saves.
        void Item(string text, Action a)
        {
            var item = new MenuItem { Header = text };
            // Every action is saved and the bar redrawn.
            item.Click += (_, _) => { a(); Save(); };
            menu.Items.Add(item);
        }
        if (key != null && i < 0)
            Item("Add to Quick Access", () => quick.Add(key!));
        if (key != null && i >= 0)
            Item("Remove from Quick Access", () => quick.Remove(key!));
        // Swaps with the neighbour. With [a, b, c] and i = 1, Move up gives [b, a, c].
        if (onBar && i > 0)
            Item("Move up", () => (quick[i - 1], quick[i])
                = (quick[i], quick[i - 1]));
        if (onBar && i >= 0 && i < quick.Count - 1)
            Item("Move down", () => (quick[i + 1], quick[i])
                = (quick[i], quick[i + 1]));
        Item("Reset Quick Access", () => quick = [.. Default]);
        LastMenu = menu;
        // While a script runs, the menu is only built, not shown. ScriptMenu presses its items
        // through LastMenu.
        if (!Script.Running) menu.Open(bar);
    }
    /// <summary>The last menu Menu built, so a script can find and press
    /// its items (ScriptMenu).</summary>
    public ContextMenu? LastMenu { get; private set; }
    public string Describe() => string.Join(", ", quick);
    /// <summary>Opens a bar item's menu and presses an item of it, for a
    /// script that can't open a real context menu.</summary>
    public void ScriptMenu(string key, bool onBar, string item)
    {
        Menu(key, onBar);
        // Items are matched by header text. Asking for an item this key isn't offered, such as
        // Move up for the first item, throws.
        var it = LastMenu!.Items.OfType<MenuItem>()
            .FirstOrDefault(x => (string?)x.Header == item)
            ?? throw new InvalidOperationException(
                $"No \"{item}\" in the menu");
        // The menu is closed first. The raised Click still runs the action and Save.
        LastMenu.Close();
        it.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(
            MenuItem.ClickEvent));
    }
}
