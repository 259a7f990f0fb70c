/*
 * Keeps the user's personal set of markup presets and shows it as a clickable list. ToolChest
 * loads the presets once from AppSettings, cleaning each stored entry, and every change (add,
 * remove, import, rename) rewrites the whole list through Save. ToolChestPanel reads
 * ToolChest.Tools again on each Render and routes row clicks, removals and renames back through
 * ToolChest and the host window. Export wraps the presets without their ids, and Import reads that
 * file's "tools" array and gives each preset a new id.
 */
using System.Runtime.InteropServices;
using Avalonia;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Themes.Fluent;
using Zalvidor.Model;
using static Zalvidor.Desktop.Ui.UiExt;

namespace Zalvidor.Desktop.Ui;

using Markups = Zalvidor.Model.Markups;

/// A reusable markup setup: which markup a fresh draw makes and what it looks like.
public sealed class ToolPreset
{
    public required string Id;              // stable across renames
    public required string Name;            // what the tool is called
    public required MarkupType Type;
    public required MarkupStyle Style;
    public required string Subject;         // the auto heading the markup gets
    public string? Text;                    // Text markup only
}

/// The tool chest — the user's personal, ever-growing collection of markup setups: the tool, its
/// style, its subject. Kept on this computer (AppSettings), shared between PDFs, and exportable as
/// a small JSON file the user can copy elsewhere or hand to a colleague.
public static partial class ToolChest
{
    const string Key = "pmk.toolChest";
    /// <summary>
    /// Ids and names are ignored, and styles are compared by their serialized JSON, so two presets
    /// that differ only in name count as the same tool.
    /// </summary>
    internal static bool SameTool(ToolPreset a, ToolPreset b) => a.Type == b.Type && a.Subject == b.Subject && a.Text == b.Text && Json.Write(a.Style) == Json.Write(b.Style);

    // the markup kinds the chest keeps
    static readonly HashSet<MarkupType> ChestTypes = new()
    {
        MarkupType.Area, MarkupType.Line, MarkupType.Polyline, MarkupType.Polygon, MarkupType.Cloud,
        MarkupType.Ink, MarkupType.Ellipse, MarkupType.Stamp, MarkupType.Rect, MarkupType.Text,
        MarkupType.Callout, MarkupType.Arrow, MarkupType.Span, MarkupType.Radius, MarkupType.Angle,
        MarkupType.Text, MarkupType.Length, MarkupType.Perimeter
    };

    /// <summary>
    /// Read once when the class is first used; after that this list is the live copy, and Save
    /// writes it back.
    /// </summary>
    public static List<ToolPreset> Tools { get; private set; } = Load();

    /// <summary>
    /// A stored id is kept only if it is 1 to 60 word characters or hyphens; otherwise
    /// SanitizePreset makes a new one.
    /// </summary>
    [GeneratedRegex(@"^[\w-]{1,60}$")] private static partial Regex IdRx();

    /// <summary>
    /// Returns the trimmed string property cut to max characters, or "" when the key is missing or
    /// not a string; for example, "  Red cloud  " with max 60 gives "Red cloud".
    /// </summary>
    static string Str(JsonElement r, string k, int max) => r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? (p.GetString() ?? "").Trim() is { } s && s.Length > max ? s[..max] : (p.GetString() ?? "").Trim() : "";

    /// <summary>
    /// Returns null for a non-object, a missing or non-string type, or a type outside ChestTypes.
    /// keepId is true only when loading settings, so imported presets always get ids from
    /// Markups.NewId.
    /// </summary>
    static ToolPreset? SanitizePreset(JsonElement r, bool keepId = false)
    {
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("type", out var tp) || tp.ValueKind != JsonValueKind.String) return null;
        var t = Interaction.TypeOf(tp.GetString()) is { } k && ChestTypes.Contains(k) ? k : (MarkupType?)null;
        if (t is null) return null;
        // Text is read only for Text presets; any text on other kinds is dropped.
        var text = t == MarkupType.Text ? Str(r, "text", 60) : "";
        var id = Str(r, "id", 200);
        return new ToolPreset
        {
            Id = keepId && IdRx().IsMatch(id) ? id : Markups.NewId(),
            Type = t.Value,
            Style = r.TryGetProperty("style", out var st) ? Sanitize.Style(st, t.Value) : Zalvidor.Markups.Kinds.Of(t.Value).DefaultStyle(),
            Name = Str(r, "name", 60) is { Length: > 0 } n ? n : Markups.DefaultSubject(t.Value),
            Subject = Str(r, "subject", 200) is { Length: > 0 } s ? s : Markups.DefaultSubject(t.Value),
            Text = text.Length > 0 ? text : null
        };
    }

    static List<ToolPreset> Load()
    {
        // Any exception, such as bad JSON or a root that is not an array, gives an empty chest,
        // while entries that fail SanitizePreset are dropped one by one.
        try
        {
            if (AppSettings.Get(Key) is not { } sv) return [];
            using var doc = JsonDocument.Parse(sv);
            return doc.RootElement.EnumerateArray().Select(r => SanitizePreset(r, true)).OfType<ToolPreset>().ToList();
        }
        catch { return []; }
    }

    static System.Text.Json.Nodes.JsonObject ToJson(ToolPreset t, bool withId)
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        if (withId) o["id"] = t.Id;
        o["name"] = t.Name;
        o["type"] = Json.Name(t.Type);
        // The style is re-parsed as a node so that it nests as a JSON object rather than as an
        // escaped string.
        o["style"] = System.Text.Json.Nodes.JsonNode.Parse(Json.Write(t.Style));
        o["subject"] = t.Subject;
        // Text is left out when null, so SanitizePreset reads it back as null.
        if (t.Text is not null) o["text"] = t.Text;
        return o;
    }

    /// <summary>
    /// Rewrites the whole list under Key, ids included, on every call.
    /// </summary>
    public static void Save() => AppSettings.Set(Key,
        new System.Text.Json.Nodes.JsonArray(Tools.Select(t => (System.Text.Json.Nodes.JsonNode?)ToJson(t, true)).ToArray()).ToJsonString());

    /// Add the unique tools represented by a markup run: one preset per distinct tool+style (pictures
    /// and links can't be added). Returns how many were added and why, so the caller can say
    /// something useful.
    public static (int Added, string Message) Add(IEnumerable<Markup> ms)
    {
        // Materialized because the selection is walked twice: once in the loop and once for the
        // skipped count.
        var list = ms.ToList();
        var added = 0;
        foreach (var m in list)
        {
            if (!ChestTypes.Contains(m.Type)) continue;
            // For Text markups the name comes from the markup's text, otherwise from its subject,
            // cut to 60 characters.
            var p = new ToolPreset { Id = Markups.NewId(), Type = m.Type, Style = m.Style.Clone(), Subject = m.Subject is { Length: > 0 } s ? s : Markups.DefaultSubject(m.Type),
                Name = (m.Type == MarkupType.Text ? m.Text : m.Subject) is { Length: > 0 } n ? n[..Math.Min(60, n.Length)] : Markups.DefaultSubject(m.Type) };
            p.Text = m.Type == MarkupType.Text ? (m.Text.Length > 0 ? m.Text : null) : null;
            // Earlier presets from this same call are already in Tools, so selecting three
            // identically styled clouds adds one tool.
            if (Tools.Any(t => SameTool(t, p))) continue;
            Tools.Add(p);
            added++;
        }
        // Counts every selected markup whose type is outside ChestTypes, even when other markups
        // were added.
        var skipped = list.Count(m => !ChestTypes.Contains(m.Type));
        // Saves even when nothing was added.
        Save();
        // For example, 2 added and 1 skipped gives "2 tools added to My Tools (pictures and links
        // can't be)".
        var msg = added > 0 ? $"{added} tool{(added > 1 ? "s" : "")} added to My Tools{(skipped > 0 ? " (pictures and links can't be)" : "")}"
            : skipped > 0 ? "Pictures and links can't be added to My Tools"
            : "Already in My Tools";
        return (added, msg);
    }

    /// <summary>
    /// Removes by the instance the panel holds, then saves.
    /// </summary>
    public static void Remove(ToolPreset t) { Tools.Remove(t); Save(); }

    /// <summary>
    /// Ids are left out. Import reads only "tools", not the format or version fields.
    /// </summary>
    public static string ExportJson() => new System.Text.Json.Nodes.JsonObject
    {
        ["format"] = "zalvidor-tools",
        ["version"] = 1,
        ["tools"] = new System.Text.Json.Nodes.JsonArray(Tools.Select(t => (System.Text.Json.Nodes.JsonNode?)ToJson(t, false)).ToArray())
    }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Parse errors and a missing "tools" array throw to the caller. Entries that fail
    /// SanitizePreset are skipped, and the rest are appended after the existing tools without being
    /// compared to them.
    /// </summary>
    public static int Import(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("tools", out var arr) || arr.ValueKind != JsonValueKind.Array) throw new InvalidDataException("no tools list");
        var added = arr.EnumerateArray().Select(r => SanitizePreset(r)).OfType<ToolPreset>().ToList();
        Tools.AddRange(added);
        Save();
        return added.Count;
    }
}

/// The Tools panel: every saved tool-plus-style, click one to keep drawing that way.
public sealed class ToolChestPanel : DockPanel
{
    /// <summary>
    /// Host window: gives the selection, notices, the active tool, the quick bar and the properties
    /// panel.
    /// </summary>
    readonly MainWindow w;
    /// <summary>
    /// Rows are rebuilt here by Render; the constructor leaves it empty until Render is called.
    /// </summary>
    readonly StackPanel list = new();

    public ToolChestPanel(MainWindow w)
    {
        this.w = w;
        Margin = new Avalonia.Thickness(10, 8, 10, 8);

        var head = new StackPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        head.Children.Add(Button("Add selected markups", "Save the selected markups' tools and formats").Do(b => b.Click += (_, _) =>
        {
            if (w.Store.Selection.Count > 0) AddSelection();
            else w.Notice("Select markups first, then add them");
        }));
        var io = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        var export = Button("Export…", "").Do(b => b.Margin = new(0, 0, 6, 0));
        var import = Button("Import…", "");
        export.Click += (_, _) => Export();
        import.Click += (_, _) => Import();
        io.Children.Add(export);
        io.Children.Add(import);
        head.Children.Add(io);
        head.Children.Add(new TextBlock { Text = "Click a tool to draw with it; double-click to rename. Tools are kept on this computer, not in the PDF; export them to share a set.", TextWrapping = TextWrapping.Wrap, Foreground = Res.Muted, Margin = new(0, 8, 0, 0) });
        DockPanel.SetDock(head, Dock.Top);
        Children.Add(head);

        // Added last, so the DockPanel gives the scrolling list all space below the docked header.
        Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// A tooltip is set only when tip is non-empty.
    /// </summary>
    static Button Button(string text, string tip) => new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left }.Cls("secondary").Do(b =>
    {
        if (tip.Length > 0) b.Tip(tip);
    });

    public void AddSelection()
    {
        var (added, msg) = ToolChest.Add(w.Store.Selection);
        w.Notice(msg);
        // The side panel is switched only when something was added; the list is rebuilt either
        // way.
        if (added > 0) w.ScriptSide("chest");
        Render();
    }

    /// <summary>
    /// Rebuilds every row. The row whose Id matches the active preset gets a semibold name and the
    /// accent background.
    /// </summary>
    public void Render()
    {
        list.Children.Clear();
        if (ToolChest.Tools.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "No tools yet. Select markups formatted the way you like and add them here.", TextWrapping = TextWrapping.Wrap, Foreground = Res.Muted });
            return;
        }
        var currentId = w.Tools.Preset?.Id;
        foreach (var t in ToolChest.Tools.ToList())
        {
            // The icon is looked up by the type's JSON name (empty when unknown) and tinted with
            // the preset's stroke color.
            var glyph = new ContentControl { Content = Icons.Make(Icons.Tools.GetValueOrDefault(Json.Name(t.Type), ""), 18), Foreground = BrushOf(t.Style.Stroke), Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
            var remove = new Button { Content = "✕", Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new(0), Padding = new(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center }.Tip("Remove from My Tools");
            var row = new DockPanel();
            DockPanel.SetDock(glyph, Dock.Left);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(glyph);
            row.Children.Add(remove);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = t.Name, FontWeight = t.Id == currentId ? FontWeight.SemiBold : FontWeight.Normal, TextTrimming = TextTrimming.CharacterEllipsis });
            // The second line shows the kind's default subject, not the preset's subject.
            text.Children.Add(new TextBlock { Text = Markups.DefaultSubject(t.Type), FontSize = 11.5, Foreground = Res.Muted });
            row.Children.Add(text);
            var border = new Border { Child = row, Padding = new Avalonia.Thickness(6, 5, 4, 5), CornerRadius = new(6), Cursor = Res.Hand, Margin = new Avalonia.Thickness(0, 0, 0, 2),
                Background = t.Id == currentId ? Res.AccentSoft : Avalonia.Media.Brushes.Transparent }
                .Tip(Markups.DefaultSubject(t.Type) + (t.Subject != t.Name ? " · " + t.Subject : ""));
            // If the removed preset is the active one, the same kind stays selected without a
            // preset.
            remove.Click += (_, e) => { e.Handled = true; ToolChest.Remove(t); if (ReferenceEquals(w.Tools.Preset, t)) w.Tools.SetTool(Json.Name(t.Type)); Render(); };
            border.Tapped += (_, _) =>
            {
                var kind = Json.Name(t.Type);
                // Kinds not listed in Interaction.Ready show a notice instead of switching tools.
                if (!Interaction.Ready.Contains(kind)) { w.Notice(Markups.DefaultSubject(t.Type) + " is not in this build yet"); return; }
                w.Tools.SetTool(kind, t);
            };
            border.PointerReleased += (_, e) =>
            {
                // A right-click opens the quick bar menu keyed by "chest:" plus the preset id.
                if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Right) { e.Handled = true; w.QuickBar.Menu("chest:" + t.Id, false); }
            };
            border.DoubleTapped += (_, e) =>
            {
                e.Handled = true;
                // A cancelled or empty answer keeps the old name. The 60-character limit matches
                // the limit SanitizePreset applies to names.
                if (Ask.Text(w, "Rename tool", t.Name, "", 60) is { Length: > 0 } name) { t.Name = name; ToolChest.Save(); Render(); w.Props.Sync(); }
            };
            list.Children.Add(border);
        }
    }

    /// <summary>
    /// An unparseable color string falls back to gray.
    /// </summary>
    static Avalonia.Media.IBrush BrushOf(string c)
    {
        try { return new ImmutableSolidColorBrush(Color.Parse(c)); }
        catch { return Avalonia.Media.Brushes.Gray; }
    }

    void Export()
    {
        if (ToolChest.Tools.Count == 0) { w.Notice("No tools saved in My Tools yet"); return; }
        var d = new SaveFileDialog { FileName = "my-tools.json", Filter = "Tool sets (*.json)|*.json", DefaultExt = ".json" };
        if (d.ShowDialog(w) != true) return;
        // Write errors are reported as a notice rather than thrown.
        try { File.WriteAllText(d.FileName, ToolChest.ExportJson()); w.Notice($"Exported {ToolChest.Tools.Count} tools"); }
        catch (Exception e) { w.Notice("Export failed: " + e.Message); }
    }

    void Import()
    {
        var d = new OpenFileDialog { Filter = "Tool sets (*.json)|*.json|All files|*.*" };
        if (d.ShowDialog(w) != true) return;
        ImportFile(d.FileName);
    }

    /// <summary>
    /// Success and failure are both reported as a notice, and the list is re-rendered either way.
    /// </summary>
    public void ImportFile(string path)
    {
        try { var n = ToolChest.Import(File.ReadAllText(path)); w.Notice($"Imported {n} tool{(n == 1 ? "" : "s")}"); }
        catch (Exception e) { w.Notice("Import failed: " + e.Message); }
        Render();
    }
}
