using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>In-place table editing on the viewer's edit layer. While open, the
/// table owns the pane: click a cell to select, double-click to type, drag a line
/// to size, or use the floating toolbar. The PDF itself keeps zooming, scrolling
/// and panning underneath (clicking outside the table finishes the edit); Esc, the
/// toolbar's Done, or locking or removing the table closes it. Open / Close / the
/// drag calls / the toolbar commands are UI-thread only.</summary>
public sealed class TableEditor : ITablePointer
{
  private readonly PageViewer viewer;
  private readonly MarkupStore store;
  private readonly ITableEditHost host;
  private readonly Canvas layer;
  private string? id;
  private CellRange sel = new(0, 0, 0, 0);
  private (int R, int C) anchor = (0, 0);
  private (int R, int C, string Text)? editing;
  private (string Type, int I)? drag;
  private (string Id, Axis Kind, int I)? resizing;
  private bool cursorSet;
  private string last = "";
  private bool ticking;
  private readonly Border box = new();
  private readonly TextBox ta = new();
  private readonly Border bar = new()
  {
    CornerRadius = new CornerRadius(6),
    BorderThickness = new Thickness(1),
    Padding = new Thickness(3),
    IsVisible = false
  };
  private readonly Dictionary<string, Button> cmds = [];
  private readonly NumberBox size;
  private readonly ColorField color;
  private readonly ColorField fill;
  private static readonly Cursor SizeWE = new(StandardCursorType.SizeWestEast);
  private static readonly Cursor SizeNS = new(StandardCursorType.SizeNorthSouth);
  private static readonly Cursor Cross = new(StandardCursorType.Cross);
  private const string HintText = "Table: double-click a cell to type (Enter: next cell, Shift+Enter: new line) · drag to select cells · drag a grid line to size it · Esc: done";

  public TableEditor(PageViewer viewer, MarkupStore store, ITableEditHost host, Canvas layer)
  {
    this.viewer = viewer;
    this.store = store;
    this.host = host;
    this.layer = layer;
    bar.Background = Res.Panel;
    bar.BorderBrush = Res.Line;
    bar.BoxShadow = BoxShadows.Parse("0 2 8 0 #33000000");
    StackPanel row = new() { Orientation = Orientation.Horizontal };

    void Cmd(string cmd, object label, string tip, bool toggle = false)
    {
      Button b = toggle ? new ToggleButton() : new Button();
      b.Content = label;
      b.Tip(tip);
      b.Padding = new Thickness(6, 2);
      b.Margin = new Thickness(1);
      b.MinWidth = 26;
      if (!toggle) b.Cls("secondary");
      b.Focusable = false;
      b.Click += (_, _) => Command(cmd);
      cmds[cmd] = b;
      row.Children.Add(b);
    }
    Control Ico(string h) => Icons.Make($"<path d=\"{h}\"/>", 16);
    void Sep() => row.Children.Add(new Border { Width = 1, Margin = new Thickness(4, 2), Background = Res.Line });

    Cmd("bold", new TextBlock { Text = "B", FontWeight = FontWeight.Bold }, "Bold (Ctrl+B)", true);
    Cmd("italic", new TextBlock { Text = "I", FontStyle = FontStyle.Italic }, "Italic (Ctrl+I)", true);
    Sep();
    Cmd("h-l", Ico("M2 3.5h12M2 6.5h8M2 9.5h12M2 12.5h8"), "Align left", true);
    Cmd("h-c", Ico("M2 3.5h12M4 6.5h8M2 9.5h12M4 12.5h8"), "Centre", true);
    Cmd("h-r", Ico("M2 3.5h12M6 6.5h8M2 9.5h12M6 12.5h8"), "Align right", true);
    Sep();
    Cmd("v-t", Ico("M2 2.5h12M8 5v9M5 8l3-3 3 3"), "Top", true);
    Cmd("v-m", Ico("M2 8h12M8 2v3.5M8 10.5V14"), "Middle", true);
    Cmd("v-b", Ico("M2 13.5h12M8 11V2M5 8l3 3 3-3"), "Bottom", true);
    Sep();
    size = new NumberBox(2, 200, 0.5) { Width = 84 }.Tip("Font size (pt)");
    size.Committed += ApplySize;
    color = new ColorField().Tip("Text colour");
    color.Changed += v =>
    {
      Markup? m = Markup();
      if (m is not null)
        Change(t => TableKind.SetFormat(t, Range(t), f => f.Color = v == m.Style.Stroke ? null : v));
    };
    fill = new ColorField("No fill").Tip("Cell fill");
    // An empty value means "No fill" and is stored as null.
    fill.Changed += v => Change(t => TableKind.SetFormat(t, Range(t), f => f.Fill = v.Length > 0 ? v : null));
    row.Children.Add(size);
    row.Children.Add(color);
    row.Children.Add(fill);
    Sep();
    Cmd("merge", "Merge", "Merge the selected cells");
    Cmd("unmerge", "Unmerge", "Split merged cells");
    Sep();
    Cmd("row-above", Ico("M2 8.5h12V14H2zM6 8.5V14M10 8.5V14M8 1.5v5M5.5 4h5"), "Insert a row above");
    Cmd("row-below", Ico("M2 2h12v5.5H2zM6 2v5.5M10 2v5.5M8 9.5v5M5.5 12h5"), "Insert a row below");
    Cmd("col-left", Ico("M8.5 2H14v12H8.5zM8.5 6H14M8.5 10H14M4 5.5v5M1.5 8h5"), "Insert a column on the left");
    Cmd("col-right", Ico("M2 2h5.5v12H2zM2 6h5.5M2 10h5.5M12 5.5v5M9.5 8h5"), "Insert a column on the right");
    Cmd("del-rows", Ico("M2 2.5h12v5H2zM6 2.5v5M10 2.5v5M6 10l4 4M10 10l-4 4"), "Delete the selected rows");
    Cmd("del-cols", Ico("M2.5 2h5v12h-5zM2.5 6h5M2.5 10h5M10 6l4 4M14 6l-4 4"), "Delete the selected columns");
    Sep();
    Cmd("header", "Header", "First row is a header", true);
    Cmd("all", "All cells…", "Type or paste many cells at once");
    Cmd("done", "Done", "Finish editing the table (Esc)");
    bar.Child = row;

    ta.AcceptsReturn = true;
    ta.AcceptsTab = false;
    ta.TextWrapping = TextWrapping.Wrap;
    ta.BorderThickness = new Thickness(2);
    ta.BorderBrush = new SolidColorBrush(Color.FromRgb(31, 111, 235));
    ta.IsVisible = false;
    ta.MinWidth = ta.MinHeight = 0;
    ta.CornerRadius = new CornerRadius(0);
    ScrollViewer.SetVerticalScrollBarVisibility(ta, ScrollBarVisibility.Hidden);
    ta.AddHandler(InputElement.KeyDownEvent, TaKey, RoutingStrategies.Tunnel);
    ta.LostFocus += (_, e) =>
    {
      // Commit on losing focus, except while a drag is in progress or when focus moves into the
      // toolbar (the size or colour fields). Those apply to the cell being edited.
      if (editing is not null && drag is null && (e.NewFocusedElement is not Visual f || !bar.IsVisualAncestorOf(f)))
        Commit();
    };
    box.BorderBrush = new SolidColorBrush(Color.FromRgb(31, 111, 235));
    box.BorderThickness = new Thickness(2);
    box.Background = new SolidColorBrush(Color.FromArgb(34, 31, 111, 235));
    box.IsHitTestVisible = false;
    box.IsVisible = false;
    foreach (Control c in new Control[] { box, ta, bar }) layer.Children.Add(c);
    // the toolbar's buttons aren't keyboard-focusable, so clicking one leaves TextBox
    // focus intact; only a control taking focus elsewhere triggers the LostFocus commit above.
    viewer.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
    {
      pointer = e.Pointer;
      leftDown = e.GetCurrentPoint(viewer).Properties.IsLeftButtonPressed;
    }, RoutingStrategies.Tunnel, true);
    viewer.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
    {
      pointer = e.Pointer;
      leftDown = e.GetCurrentPoint(viewer).Properties.IsLeftButtonPressed;
    }, RoutingStrategies.Tunnel, true);
    viewer.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
    {
      pointer = e.Pointer;
      leftDown = e.GetCurrentPoint(viewer).Properties.IsLeftButtonPressed;
    }, RoutingStrategies.Tunnel, true);
    bar.AddHandler(InputElement.PointerPressedEvent, (_, e) => e.Handled = false, RoutingStrategies.Tunnel);
  }

  /// <summary>The pointer currently over the editor, for capturing it during a drag
  /// regardless of which control it later moves over.</summary>
  private IPointer? pointer;
  private bool leftDown;

  private void CaptureMouse() => pointer?.Capture(viewer.Viewport);

  private void ReleaseMouseCapture()
  {
    // Release only our own capture, never one another control holds.
    if (pointer?.Captured == viewer.Viewport) pointer.Capture(null);
  }

  /// <summary>The key modifiers, with Cmd (Meta) on macOS also counting as Ctrl.</summary>
  private static KeyModifiers ModsOf(KeyEventArgs e) =>
    OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta)
      ? e.KeyModifiers | KeyModifiers.Control
      : e.KeyModifiers;

  private void ApplySize()
  {
    Markup? m = Markup();
    // 2–200 matches the NumberBox limits. A size equal to the style's font size is stored as null,
    // so the cell keeps following the style.
    if (m is null || size.Number is not { } v || v is < 2 or > 200) return;
    Change(t => TableKind.SetFormat(t, Range(t), f =>
                f.Size = v == m.Style.FontSize ? null : v));
  }

  public bool Active => id is not null;
  public string? TableId => id;

  /// <summary>Start editing (or switch to) table <paramref name="tableId"/>; an
  /// explicit <paramref name="cell"/> selects that cell and <paramref name="type"/>
  /// opens its text box with the current text. UI thread only.</summary>
  public void Open(string tableId, (int R, int C)? cell, bool type)
  {
    Markup? m = store.Get(tableId);
    if (m?.Table is null) return;
    if (store.IsLocked(m))
    {
      host.Notice(m.Locked == true ? "Locked: unlock it in Properties to edit it" : $"Layer \"{m.Layer}\" is locked");
      return;
    }
    // Switching tables commits and closes the old one first.
    if (id is not null && id != tableId) Close();
    id = tableId;
    if (!store.IsSelected(tableId)) store.Select(tableId);
    // A cell inside a merged block maps to the block's top-left anchor.
    TableMerge b = TableKind.BlockAt(m.Table, cell?.R ?? 0, cell?.C ?? 0);
    Select(b.R, b.C);
    bar.IsVisible = true;
    host.Hint(HintText);
    last = "";
    StartTicking();
    if (type) StartEdit(b.R, b.C);
  }

  /// <summary>Done: finish (commit) and hide. UI thread only.</summary>
  public void Close()
  {
    if (id is null) return;
    if (editing is not null) Commit();
    id = null;
    // Only an in-table drag is cleared here; a resize outside edit mode ends in Up.
    drag = null;
    StopTicking();
    box.IsVisible = ta.IsVisible = bar.IsVisible = false;
    viewer.Viewport.Cursor = null;
    host.Hint(null);
  }

  /// <summary>Start the per-frame pass that keeps the overlay in place.</summary>
  private void StartTicking()
  {
    if (!ticking)
    {
      ticking = true;
      RequestFrame(++tickRun);
    }
  }

  private void StopTicking()
  {
    if (ticking) ticking = false;
  }

  /// <summary>Bumped on every start, so a ticker left behind by a quick Close/Open
  /// stops.</summary>
  private int tickRun;

  private void RequestFrame(int run)
  {
    if (TopLevel.GetTopLevel(layer) is { } top)
      top.RequestAnimationFrame(_ =>
      {
        // A callback from an earlier run sees a newer tickRun and stops. Without this, a quick
        // Close then Open would leave two tickers running side by side.
        if (!ticking || run != tickRun) return;
        Tick(null, EventArgs.Empty);
        if (ticking && run == tickRun) RequestFrame(run);
      });
    else
      Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        if (ticking && run == tickRun) RequestFrame(run);
      }, Avalonia.Threading.DispatcherPriority.Background);
  }
  /// <summary>Whether toolbar command <paramref name="cmd"/> makes sense right now.</summary>
  public bool Can(string cmd)
  {
    TableData? t = Markup()?.Table;
    if (t is null) return false;
    CellRange g = Range(t);
    return cmd switch
    {
      "merge" => TableKind.CanMerge(t, g),
      "unmerge" => TableKind.HasMerge(t, g),
      "del-rows" => g.R1 - g.R0 + 1 < t.Rows,
      "del-cols" => g.C1 - g.C0 + 1 < t.Cols,
      "row-above" or "row-below" => t.Rows < 100,
      "col-left" or "col-right" => t.Cols < 30,
      _ => true
    };
  }

  /// <summary>A toolbar button or shortcut-free action by name. UI thread only.</summary>
  public void Command(string cmd)
  {
    Markup? m = Markup();
    if (m?.Table is null || !Can(cmd)) return;
    if (editing is not null) Commit();
    // Commit may have replaced the table, so fetch the markup again before reading its range and
    // format.
    m = Markup()!;
    CellRange g = Range(m.Table);
    CellFormat f = TableKind.FmtOf(m.Table, g.R0, g.C0);
    bool header = m.Table.Header && g.R0 == 0;
    // The counts from before the change are needed to place the selection after a delete.
    int rows = m.Table.Rows, cols = m.Table.Cols;
    switch (cmd)
    {
      case "bold":
        // Effective bold is the explicit B, else bold only on a header row. A value is stored only
        // when it differs from that default, and null otherwise. Toggling a plain header cell
        // stores false.
        bool now = !(f.B ?? header);
        Change(t => TableKind.SetFormat(t, g, x => x.B = now != header ? now : null));
        return;
      case "italic":
        Change(t => TableKind.SetFormat(t, g, x => x.I = f.I == true ? null : true));
        return;
      case "h-l" or "h-c" or "h-r":
        // Left is the default and is stored as null; "c" and "r" come from the command name.
        Change(t => TableKind.SetFormat(t, g, x => x.H = cmd == "h-l" ? null : cmd[2..]));
        return;
      case "v-t" or "v-m" or "v-b":
        Change(t => TableKind.SetFormat(t, g, x => x.V = cmd[2..]));
        return;
      case "merge":
        Change(t => TableKind.MergeRange(t, g));
        Select(g.R0, g.C0);
        return;
      case "unmerge":
        Change(t => TableKind.UnmergeRange(t, g));
        return;
      case "row-above":
        Change(t => TableKind.InsertLine(t, Axis.Row, g.R0));
        Select(g.R0, g.C0);
        return;
      case "row-below":
        Change(t => TableKind.InsertLine(t, Axis.Row, g.R1 + 1));
        Select(g.R1 + 1, g.C0);
        return;
      case "col-left":
        Change(t => TableKind.InsertLine(t, Axis.Col, g.C0));
        Select(g.R0, g.C0);
        return;
      case "col-right":
        Change(t => TableKind.InsertLine(t, Axis.Col, g.C1 + 1));
        Select(g.R0, g.C1 + 1);
        return;
      case "del-rows":
        Change(t => TableKind.DeleteLines(t, Axis.Row, g.R0, g.R1));
        // Stay on R0 unless it now lies past the end. For example, with 5 rows, deleting rows 3–4
        // leaves the last index at 5-2-1 = 2, so row 2 is selected.
        Select(Math.Min(g.R0, rows - (g.R1 - g.R0 + 1) - 1), g.C0);
        return;
      case "del-cols":
        Change(t => TableKind.DeleteLines(t, Axis.Col, g.C0, g.C1));
        Select(g.R0, Math.Min(g.C0, cols - (g.C1 - g.C0 + 1) - 1));
        return;
      case "clear":
        Change(t => TableKind.ClearCells(t, g));
        return;
      case "header":
        Change(t =>
        {
          TableData x = t.Clone();
          x.Header = !t.Header;
          return x;
        });
        return;
      case "edit":
        StartEdit(anchor.R, anchor.C);
        return;
      case "all":
        // Close clears id, so keep the table's id for the dialog.
        string tid = m.Id;
        Close();
        host.EditAll(store.Get(tid));
        return;
      case "done":
        Close();
        return;
    }
  }

  private Markup? Markup()
  {
    Markup? m = id is null ? null : store.Get(id);
    return m?.Table is null ? null : m;
  }

  /// <summary>The selection clamped to the table and grown to whole cells.</summary>
  private CellRange Range(TableData t)
  {
    int Cl(int v, int n) => Math.Max(0, Math.Min(n - 1, v));
    // Clamp, because the table may have shrunk since the selection was made. WholeRange then grows
    // the range to cover every merged block it touches.
    return TableKind.WholeRange(t, new CellRange(Cl(sel.R0, t.Rows), Cl(sel.C0, t.Cols), Cl(sel.R1, t.Rows), Cl(sel.C1, t.Cols)));
  }

  private void Select(int r, int c, bool extend = false)
  {
    TableData? t = Markup()?.Table;
    if (t is null) return;
    r = Math.Max(0, Math.Min(t.Rows - 1, r));
    c = Math.Max(0, Math.Min(t.Cols - 1, c));
    // When extending, the anchor stays put and only the moving corner follows the pointer or the
    // arrow keys.
    if (!extend) anchor = (r, c);
    sel = new CellRange(anchor.R, anchor.C, r, c);
    last = "";
  }

  private void Change(Func<TableData, TableData> fn)
  {
    Markup? m = Markup();
    if (m is null) return;
    TableData next = fn(m.Table!);
    // Skip writing to the store when the serialized table is unchanged, so a command that changes
    // nothing leaves the markup as it was.
    if (JsonSerializer.Serialize(next, Json.Options) == JsonSerializer.Serialize(m.Table, Json.Options))
      return;
    store.Update(m.Id, x => x.Table = next, true);
    last = "";
  }

  private Rect? ScreenBox(Markup m, CellRange range)
  {
    if (m.Page >= viewer.Pages.Count) return null;
    PageView pv = viewer.Pages[m.Page];
    List<Avalonia.Point> pts = TableKind.RangeCorners(m, range)
      .Select(p =>
      {
        Avalonia.Point a = viewer.ToViewport(pv, p);
        return viewer.Viewport.TranslatePoint(a, layer) ?? a;
      })
      .ToList();
    Avalonia.Point lt = new(pts.Min(p => p.X), pts.Min(p => p.Y));
    return new Rect(lt, new Avalonia.Point(pts.Max(p => p.X), pts.Max(p => p.Y)));
  }

  private static void Place(Control el, Rect r)
  {
    Canvas.SetLeft(el, r.X);
    Canvas.SetTop(el, r.Y);
    el.Width = Math.Max(1, r.Width);
    el.Height = Math.Max(1, r.Height);
  }

  /// <summary>Position the frame, the toolbar and the in-cell editor, re-sync
  /// the toolbar to the selection's format. Cheap: signature-guarded.</summary>
  private void Tick(object? sender, EventArgs e)
  {
    Markup? m = Markup();
    if (m is null || store.IsLocked(m))
    {
      Close();
      return;
    }
    TableData t = m.Table!;
    CellRange range = Range(t);
    CellRange whole = new(0, 0, t.Rows - 1, t.Cols - 1);
    Rect? selBox = ScreenBox(m, range);
    Rect? wholeBox = ScreenBox(m, whole);
    // The frame is laid out again only when this signature changes. It covers the markup, the
    // selection and its screen box, the cell being typed in, the zoom and the layer size. Code
    // that changes anything else sets last to "" to force a pass.
    string s = JsonSerializer.Serialize(m, Json.Options) + "|" + range + "|" + selBox + "|" +
               editing?.R + "," + editing?.C + "|" + viewer.Zoom + "|" +
               layer.Bounds.Width + "x" + layer.Bounds.Height;
    if (s == last || selBox is null || wholeBox is null) return;
    last = s;
    Place(box, selBox.Value);
    box.IsVisible = editing is null;
    if (editing is not null) PlaceEditor(m);
    bar.Measure(new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity));
    double w = bar.DesiredSize.Width, h = bar.DesiredSize.Height;
    // The toolbar goes 6px above the whole table if that keeps it at least 4px from the top,
    // otherwise 6px below it, clamped to the layer's bottom. For example, table top 30 and bar
    // height 32 give 30-32-6 = -8, so it goes below.
    double y = wholeBox.Value.Top - h - 6 >= 4
      ? wholeBox.Value.Top - h - 6
      : Math.Min(layer.Bounds.Height - h - 4, wholeBox.Value.Bottom + 6);
    // Keep the bar 4px inside both sides. Max is applied last, so a bar wider than the layer
    // sticks to the left edge.
    Canvas.SetLeft(bar, Math.Max(4, Math.Min(layer.Bounds.Width - w - 4, wholeBox.Value.Left)));
    Canvas.SetTop(bar, Math.Max(4, y));
    SyncBar(m, range);
  }

  private void SyncBar(Markup m, CellRange g)
  {
    TableData t = m.Table!;
    CellFormat f = TableKind.FmtOf(t, g.R0, g.C0);
    bool header = t.Header && g.R0 == 0;
    Dictionary<string, bool> on = new()
    {
      ["bold"] = f.B ?? header,
      ["italic"] = f.I == true,
      ["h-l"] = f.H is null or "l",
      ["h-c"] = f.H == "c",
      ["h-r"] = f.H == "r",
      ["v-t"] = f.V == "t",
      ["v-m"] = f.V == "m",
      ["v-b"] = f.V == "b",
      ["header"] = t.Header
    };
    foreach (var (cmd, b) in cmds)
    {
      if (b is ToggleButton tb) tb.IsChecked = on.GetValueOrDefault(cmd);
      b.IsEnabled = Can(cmd);
    }
    size.Show(f.Size ?? m.Style.FontSize);
    color.Value = f.Color ?? m.Style.Stroke;
    fill.Value = f.Fill ?? "";
  }

  // ----- the in-cell editor ---------------------------------------------

  private void StartEdit(int r, int c, string? initial = null)
  {
    Markup? m = Markup();
    if (m is null) return;
    TableMerge b = TableKind.BlockAt(m.Table!, r, c);
    Select(b.R, b.C);
    // Keep the original text so Commit writes only when the text changed. An initial string, typed
    // over the selection, replaces the content the way a spreadsheet does.
    string old = m.Table!.Cells[b.R][b.C];
    editing = (b.R, b.C, old);
    ta.Text = initial ?? old;
    ta.IsVisible = true;
    last = "";
    StartTicking();
    // Lay the editor out now, so it never shows at its old place before it takes focus.
    Tick(null, EventArgs.Empty);
    ta.Focus();
    ta.CaretIndex = (ta.Text ?? "").Length;
  }

  /// <summary>The in-place editor, drawn over the cell with its own style, so the
  /// text does not appear/jump when editing starts.</summary>
  private void PlaceEditor(Markup m)
  {
    var (r, c, _) = editing!.Value;
    TableData t = m.Table!;
    TableMerge b = TableKind.BlockAt(t, r, c);
    Rect? box = ScreenBox(m, new CellRange(b.R, b.C, b.R + b.Rs - 1, b.C + b.Cs - 1));
    if (box is not { } cellBox) return;
    Place(ta, cellBox);
    CellFormat f = TableKind.FmtOf(t, b.R, b.C);
    double z = viewer.Zoom;
    // Font and padding scale with zoom to match the rendered cell. Two is taken off the padding
    // for the 2px border. For example, 10pt at zoom 1.5 gives font 15, pad 4.5 and padding 2.5.
    double fz = (f.Size ?? m.Style.FontSize) * z;
    double pad = Math.Max(1.5, (f.Size ?? m.Style.FontSize) * 0.3) * z;
    ta.FontSize = Math.Max(1, fz);
    ta.Padding = new Thickness(Math.Max(0, pad - 2));
    ta.FontWeight = f.B ?? (t.Header && b.R == 0) ? FontWeight.Bold : FontWeight.Normal;
    ta.FontStyle = f.I == true ? FontStyle.Italic : FontStyle.Normal;
    ta.TextAlignment = f.H == "c" ? TextAlignment.Center : f.H == "r" ? TextAlignment.Right : TextAlignment.Left;
    SolidColorBrush fg = new(ColorField.Parse(f.Color ?? m.Style.Stroke));
    // A header row without its own fill uses the style's fill if it has one; all other cells
    // default to white.
    SolidColorBrush bg = new(ColorField.Parse(f.Fill ?? (t.Header && b.R == 0 && m.Style.Fill != null ? m.Style.Fill : "#ffffff")));
    ta.Foreground = fg;
    ta.Background = bg;
    ta.CaretBrush = fg;
    // the theme's focus/hover brushes would otherwise replace these while the editor
    // has focus or the pointer is over it
    foreach (string key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
      ta.Resources[key] = bg;
    foreach (string key in new[] { "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
      ta.Resources[key] = fg;
    foreach (string key in new[] { "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
      ta.Resources[key] = ta.BorderBrush;
  }

  /// <summary>End the in-cell editor, writing its text to the model if changed.</summary>
  private void Commit()
  {
    if (editing is not { } e) return;
    // Clear the editing state before hiding the text box: hiding it can drop its focus and raise
    // LostFocus, which then finds nothing to commit instead of committing the same text twice.
    editing = null;
    ta.IsVisible = false;
    string text = (ta.Text ?? "").Replace("\r", "");
    // The same 2000-character cap as pasted cells.
    if (text.Length > 2000) text = text[..2000];
    if (text != e.Text) Change(t =>
    {
      TableData x = t.Clone();
      x.Cells[e.R][e.C] = text;
      return x;
    });
    last = "";
  }

  private void TaKey(object? sender, KeyEventArgs e)
  {
    // Meta has already been folded into Control on macOS, so Cmd+Enter doesn't count as a plain
    // Enter. Elsewhere Meta is ignored.
    KeyModifiers mods = ModsOf(e) & ~KeyModifiers.Meta;
    if (e.Key == Avalonia.Input.Key.Escape)
    {
      e.Handled = true;
      Commit();
      // Return focus to the pane so Key() sees the next shortcuts.
      viewer.Viewport.Focus();
    }
    else if (e.Key == Avalonia.Input.Key.Tab)
    {
      e.Handled = true;
      Commit();
      Step(mods.HasFlag(KeyModifiers.Shift) ? -1 : 1);
    }
    else if (e.Key == Avalonia.Input.Key.Enter && mods == KeyModifiers.None)
    {
      e.Handled = true;
      Commit();
      Step(1); // type = true: extend the table by one line at the edge
    }
    else if (e.Key == Avalonia.Input.Key.Enter && mods == KeyModifiers.Shift)
    {
      e.Handled = true;
      int i = ta.CaretIndex;
      ta.Text = (ta.Text ?? "").Insert(i, "\n");
      ta.CaretIndex = i + 1;
    }
  }

  /// <summary>Move the caret/selection one cell on the grid, stepping over
  /// merged blocks; type extends the table from the last cell.</summary>
  private void Step(int dir, bool type = true)
  {
    Markup? m = Markup();
    if (m is null) return;
    TableData t = m.Table!;
    TableMerge b = TableKind.BlockAt(t, anchor.R, anchor.C);
    // Forward steps begin past the anchor's whole block, so a merged block is left in one step.
    int r = b.R, c = dir > 0 ? b.C + b.Cs : b.C - 1;
    while (true)
    {
      if (c >= t.Cols)
      {
        r++;
        c = 0;
      }
      if (c < 0)
      {
        r--;
        c = t.Cols - 1;
      }
      // Stepping back from the first cell stays on it.
      if (r < 0)
      {
        r = 0;
        c = 0;
        break;
      }
      if (r >= t.Rows)
      {
        // At the row limit, or when not typing, stay on the last cell instead of adding a row.
        if (!type || t.Rows >= 100)
        {
          r = t.Rows - 1;
          c = t.Cols - 1;
          break;
        }
        Change(x => TableKind.InsertLine(x, Axis.Row, x.Rows));
        t = Markup()!.Table!;
        c = 0;
        break;
      }
      TableMerge nb = TableKind.BlockAt(t, r, c);
      if (nb.R == r && nb.C == c) break; // anchor cells only
      // Cells covered by a merge are skipped in the step direction until an anchor cell is found.
      c += dir;
    }
    if (type) StartEdit(r, c);
    else Select(r, c);
  }

  // ----- pointer input forwarded by the wrapper --------------------------

  /// <summary>A pointer point resolved against the open table's page: which
  /// cell (or grid line) it is over, the point in page coordinates, and X/Y in
  /// the table's own frame.</summary>
  private sealed record HitInfo(Markup M, Pt P, (int R, int C)? Cell, (Axis Kind, int I)? Edge,
    double X, double Y);

  /// <summary>The hit of a point against the table's frame, or null when the point
  /// is not on the table's page.</summary>
  private HitInfo? Hit(Avalonia.Point at, Markup? m = null)
  {
    m ??= Markup();
    if (m?.Table is null || m.Page >= viewer.Pages.Count) return null;
    PageView pv = viewer.Pages[m.Page];
    // A point on another page gives null, so Down treats it as a click outside the table.
    if (viewer.PageAt(at) != pv) return null;
    Pt p = viewer.ToPage(pv, at);
    (int R, int C)? cell = TableKind.CellAt(m, p);
    TableKind.Frame f = TableKind.TableFrame(m);
    (double x, double y) = f.Back(p);
    // Four screen pixels in page units, so the grab width stays the same at any zoom: at zoom 2 it
    // is 2 units.
    double slop = 4 / viewer.Zoom;
    (Axis, int i)? edge = null;
    if (x >= -slop && x <= f.W + slop && y >= -slop && y <= f.H + slop)
    {
      // Only inner lines count; the outer border is never an edge. Xs[i] is reported as line i-1.
      // At a crossing the vertical line wins, because the horizontal loop only fills an empty
      // edge.
      for (int i = 1; i < f.Xs.Length - 1; i++)
        if (Math.Abs(x - f.Xs[i]) <= slop) edge = (Axis.Col, i - 1);
      for (int i = 1; i < f.Ys.Length - 1; i++)
        if (edge is null && Math.Abs(y - f.Ys[i]) <= slop) edge = (Axis.Row, i - 1);
    }
    return new HitInfo(m, p, cell, edge, x, y);
  }

  /// <summary>The grid line under a pointer on an unlocked, visible table, for
  /// starting a resize outside of edit mode.</summary>
  private (Markup M, (Axis Kind, int I) Edge)? GridLineAt(Avalonia.Point at)
  {
    if (!host.ResizeTables()) return null;
    Markup? m = host.MarkupUnder(at);
    if (m?.Table is null || store.IsLocked(m) || !store.IsVisible(m)) return null;
    if (Hit(at, m)?.Edge is not { } edge) return null;
    return (m, edge);
  }

  /// <summary>Move grid line <paramref name="i"/> to the pointer's position between
  /// its neighbours.</summary>
  private void ResizeTo(HitInfo h, Axis kind, int i)
  {
    TableKind.Frame f = TableKind.TableFrame(h.M);
    TableData t = h.M.Table!;
    // The pointer's fraction of the way from line i to line i+2. Grid line i sits at Xs[i+1], and
    // its neighbours are Xs[i] and Xs[i+2]. For example, Xs = 0, 40, 100 with the pointer at 70
    // gives share 0.7. The Y form is the same ratio with both signs flipped.
    double share = kind == Axis.Col
      ? (h.X - f.Xs[i]) / (f.Xs[i + 2] - f.Xs[i])
      : (f.Ys[i] - h.Y) / (f.Ys[i] - f.Ys[i + 2]);
    // Moves go straight to the store with false rather than through Change. The press has already
    // taken a Checkpoint for the whole drag.
    store.Update(h.M.Id, x => x.Table = TableKind.MoveEdge(t, kind, i, share, 0.02), false);
  }

  public bool Down(Avalonia.Point at, int clicks, bool shift, bool right)
  {
    if (id is null)
    {
      // Outside edit mode, a left press on an inner grid line of an unlocked, visible table starts
      // a resize without opening the editor.
      if (!right && GridLineAt(at) is var line && line is not null)
      {
        (Markup m, (Axis Kind, int I) lineEdge) = line.Value;
        if (!store.IsSelected(m.Id)) store.Select(m.Id);
        store.Checkpoint();
        resizing = (m.Id, lineEdge.Kind, lineEdge.I);
        CaptureMouse();
        return true;
      }
      return false;
    }
    HitInfo? h = Hit(at);
    // A click off the table closes the editor. The host decides whether that click also does
    // anything else; a right-click is never consumed.
    if (h is null || (h.Cell is null && h.Edge is null))
    {
      Close();
      return !right && host.ClickOutsideOnlyFinishes();
    }
    if (right)
    {
      // a context menu first: select the cell under the pointer if it isn't selected
      // (the menu then offers the whole selection), then let it through
      if (h.Cell is { } c)
      {
        CellRange g = Range(h.M.Table!);
        if (c.R < g.R0 || c.R > g.R1 || c.C < g.C0 || c.C > g.C1)
        {
          if (editing is not null) Commit();
          Select(c.R, c.C);
        }
      }
      return true;
    }
    CaptureMouse();
    if (h.Edge is { } edge)
    {
      if (editing is not null) Commit();
      store.Checkpoint();
      drag = (edge.Kind == Axis.Row ? "row" : "col", edge.I);
      return true;
    }
    (int R, int C) cell = h.Cell!.Value;
    if (editing is { } ed)
    {
      TableMerge nb = TableKind.BlockAt(h.M.Table!, cell.R, cell.C);
      // A click in the cell being typed in belongs to the text box, for placing the caret.
      if (nb.R == ed.R && nb.C == ed.C)
      {
        ReleaseMouseCapture(); // the in-cell editor owns the press
        return true;
      }
      Commit();
    }
    if (clicks >= 2)
    {
      ReleaseMouseCapture(); // the in-cell editor owns the text from here
      StartEdit(cell.R, cell.C);
      return true;
    }
    Select(cell.R, cell.C, shift);
    drag = ("cells", 0);
    return true;
  }

  public bool Move(Avalonia.Point at)
  {
    if (id is null)
    {
      if (resizing is { } r)
      {
        if (store.Get(r.Id) is Markup m && Hit(at, m) is { } hr) ResizeTo(hr, r.Kind, r.I);
        return true;
      }
      // Show the sizing cursor only while the button is up. cursorSet makes sure only a cursor set
      // here is cleared.
      if (!leftDown && GridLineAt(at) is var line && line is not null)
      {
        viewer.Viewport.Cursor = line.Value.Edge.Kind == Axis.Col ? SizeWE : SizeNS;
        cursorSet = true;
        return true;
      }
      if (cursorSet)
      {
        viewer.Viewport.Cursor = null;
        cursorSet = false;
      }
      return false;
    }
    HitInfo? h = Hit(at);
    if (drag is not { } d)
    {
      viewer.Viewport.Cursor = h?.Edge is { } edge ? edge.Kind == Axis.Col ? SizeWE : SizeNS :
        h?.Cell is not null ? Cross : null;
      return h is not null;
    }
    // The pointer left the page mid-drag: nothing changes, but the move is still consumed.
    if (h is null) return true;
    if (d.Type == "cells")
    {
      if (h.Cell is { } c) Select(c.R, c.C, true);
      return true;
    }
    ResizeTo(h, d.Type == "col" ? Axis.Col : Axis.Row, d.I);
    return true;
  }

  public void Up()
  {
    if (resizing is not null || drag is not null) ReleaseMouseCapture();
    resizing = null;
    if (drag is not null)
    {
      drag = null; // the row/col positions settle on the next tick
      last = "";
    }
  }

  /// <summary>Keys typed over the PDF pane while open: Ctrl+C/V copy and paste,
  /// Ctrl+B/I format, arrows move (Shift extends), Tab steps, Enter/F2 type,
  /// Backspace/Delete clear, Esc closes. True if used. UI thread only.</summary>
  public bool Key(KeyEventArgs e)
  {
    // The text box and the size field keep their own keys, such as digits and Backspace.
    if (id is null || editing is not null || ReferenceEquals(e.Source, ta) || size.IsKeyboardFocusWithin)
      return false;
    KeyModifiers mods = ModsOf(e);
    bool ctrl = mods.HasFlag(KeyModifiers.Control), shift = mods.HasFlag(KeyModifiers.Shift);
    TableData? t = Markup()?.Table;
    if (t is null) return false;
    switch (e.Key)
    {
      case Avalonia.Input.Key.Escape:
        Close();
        return true;
      case Avalonia.Input.Key.Left or Avalonia.Input.Key.Right or Avalonia.Input.Key.Up or Avalonia.Input.Key.Down:
        // Arrows move the moving corner. Down and Right jump the full size of its block; Up and
        // Left go one cell, and Range grows the selection over any block they land in.
        TableMerge b = TableKind.BlockAt(t, sel.R1, sel.C1);
        int dr = e.Key == Avalonia.Input.Key.Down ? b.Rs : e.Key == Avalonia.Input.Key.Up ? -1 : 0;
        int dc = e.Key == Avalonia.Input.Key.Right ? b.Cs : e.Key == Avalonia.Input.Key.Left ? -1 : 0;
        Select(sel.R1 + dr, sel.C1 + dc, shift);
        return true;
      case Avalonia.Input.Key.Tab:
        Step(shift ? -1 : 1, false);
        return true;
      case Avalonia.Input.Key.Enter or Avalonia.Input.Key.F2:
        StartEdit(anchor.R, anchor.C);
        return true;
      case Avalonia.Input.Key.Back or Avalonia.Input.Key.Delete:
        Command("clear");
        return true;
      default:
        if (ctrl && e.Key == Avalonia.Input.Key.B) Command("bold");
        else if (ctrl && e.Key == Avalonia.Input.Key.I) Command("italic");
        else if (ctrl && e.Key == Avalonia.Input.Key.C) CopyCells();
        else if (ctrl && e.Key == Avalonia.Input.Key.V) _ = PasteFromClipboard();
        else return false;
        return true;
    }
  }

  /// <summary>The system clipboard, if any.</summary>
  private IClipboard? Board =>
    TopLevel.GetTopLevel(viewer)?.Clipboard;

  private async System.Threading.Tasks.Task PasteFromClipboard()
  {
    try
    {
      if (Board is not { } b || await b.TryGetTextAsync() is not { } text) return;
      PasteCells(text);
    }
    catch { /* clipboard unavailable; shortcuts are best-effort */ }
  }

  /// <summary>Text typed over the selection opens the editor at the anchor with it,
  /// like a spreadsheet. UI thread only.</summary>
  public bool TextInput(string text)
  {
    // Control characters such as backspace don't start typing.
    if (id is null || editing is not null || text.Length == 0 || char.IsControl(text[0])) return false;
    StartEdit(anchor.R, anchor.C, text);
    return true;
  }

  /// <summary>The selected cells as a TSV grid, quoting cells that hold tabs,
  /// newlines or quotes.</summary>
  public string CellsText()
  {
    TableData? t = Markup()?.Table;
    if (t is null) return "";
    CellRange r = Range(t);
    List<string> lines = [];
    for (int row = r.R0; row <= r.R1; row++)
      lines.Add(string.Join('\t', t.Cells[row].Skip(r.C0).Take(r.C1 - r.C0 + 1)
        .Select(v => v.IndexOfAny(['\t', '\n', '"']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
    return string.Join("\n", lines);
  }

  private void CopyCells()
  {
    try
    {
      if (Board is not { } b) { host.Notice("Could not copy the cells"); return; }
      // a copy that fails later is reported once it completes
      b.SetTextAsync(CellsText()).ContinueWith(
        x => { if (x.IsFaulted) Avalonia.Threading.Dispatcher.UIThread.Post(() => host.Notice("Could not copy the cells")); },
        System.Threading.Tasks.TaskScheduler.Default);
    }
    catch { host.Notice("Could not copy the cells"); }
  }

  /// <summary>A TSV block (tabs/newlines), pasted at the anchor, typed by the dialog or
  /// copied from a sheet; each line a row. The table grows to fit, within its limits.
  /// UI thread only.</summary>
  public void PasteCells(string text)
  {
    if (Markup()?.Table is null || editing is not null || string.IsNullOrEmpty(text)) return;
    // A trailing newline is dropped so it doesn't add an empty row. Lines may hold different
    // numbers of cells.
    List<string[]> rows = text.Replace("\r", "").TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToList();
    var (r0, c0) = anchor;
    Change(t =>
    {
      TableData x = t;
      while (x.Rows < Math.Min(100, r0 + rows.Count)) x = TableKind.InsertLine(x, Axis.Row, x.Rows);
      while (x.Cols < Math.Min(30, c0 + rows.Max(l => l.Length))) x = TableKind.InsertLine(x, Axis.Col, x.Cols);
      // When no line was inserted, x is still the store's own table. Writing into it directly
      // would make Change compare the object with itself, see no difference and drop the paste.
      x = x.Clone();
      for (int i = 0; i < rows.Count; i++)
        for (int j = 0; j < rows[i].Length; j++)
          if (r0 + i < x.Rows && c0 + j < x.Cols)
          {
            // Pasted values are trimmed of surrounding whitespace.
            string v = rows[i][j].Trim();
            x.Cells[r0 + i][c0 + j] = v.Length > 2000 ? v[..2000] : v;
          }
      return x;
    });
  }

  /// <summary>The editor's state for UI scripts: the table, the selection and the
  /// cell being typed in ("-" if none).</summary>
  public string Describe()
  {
    Markup? m = Markup();
    if (m is null) return "not editing";
    CellRange r = Range(m.Table!);
    // Assumes the id is at least 8 characters long.
    return $"editing {m.Id[..8]} sel r{r.R0}c{r.C0}-r{r.R1}c{r.C1} typing " +
      (editing is { } e ? $"r{e.R}c{e.C}" : "-");
  }

  /// <summary>Drive cell selection from UI scripts (testing server). UI thread only.</summary>
  public void ScriptSelect(int r0, int c0, int r1, int c1) { Select(r0, c0); Select(r1, c1, true); }

  /// <summary>Type as the cursor does (\n for a new line) and step like Tab for
  /// the next cell. UI thread only.</summary>
  public void ScriptType(string text, bool tab)
  {
    StartEdit(anchor.R, anchor.C, text.Replace("\\n", "\n")); // the shell may send real or backslash-n
    Commit();
    Step(1);
  }

  /// <summary>Move one grid line of a table to <paramref name="share"/> between its
  /// neighbours. UI thread only.</summary>
  public void ScriptMoveEdge(string kind, int i, double share)
  {
    if (Markup() is null) return;
    // Scripts move edges through Change, unlike the drag path.
    Change(t => TableKind.MoveEdge(t, kind == "col" ? Axis.Col : Axis.Row, i, share, 0.02));
  }
}
