/*
 * Three small state holders nested in the main window. TableDialog mirrors a TableData grid into
 * TextBoxes, and it always calls Save before Build, because Build throws the old boxes away.
 * PageTextLoad fetches a page's text from the engine and stores it in the owner's pageTexts, then
 * redraws. TextEdit carries what one text edit needs and sends notices and cover requests back to
 * the owner, keeping quiet in effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using OpenFileDialog = Zalvidor.Desktop.Ui.OpenFileDialog;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    // ---- table editor ----
    private sealed class TableDialog
    {
        public StackPanel row = null!;
        public Options d = null!;
        public TableData t;
        public List<List<TextBox>> boxes = null!;
        public Grid grid = null!;
        public NumberBox rowsIn = null!;
        public NumberBox colsIn = null!;
        public CheckBox hdr = null!;
        public TableData data;

        /// <summary>
        /// Appends a label and a NumberBox starting at v to the shared row, registers the box under
        /// name through d.Named, and returns it.
        /// </summary>
        internal NumberBox Field(string label, string name, int v, int max)
        {
            row.Children.Add(new TextBlock
            {
                Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            var box = d.Named(name, new NumberBox(1, max, 1, null, true)
            {
                Number = v, Width = 90, Margin = new Thickness(0, 0, 12, 0)
            });
            row.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Copies each box's text back into the cell at the same position, stripping carriage
        /// returns so multi-line cells keep only newlines; edits made since the last Build would be
        /// lost otherwise.
        /// </summary>
        internal void Save()
        {
            for (var r = 0; r < boxes.Count; r++)
                for (var c = 0; c < boxes[r].Count; c++)
                    t.Cells[r][c] = (boxes[r][c].Text ?? "").Replace("\r", "");
        }

        /// <summary>
        /// Recreates the whole grid from t, with one auto-width column per t.Cols and one row per
        /// t.Rows; the first row is bold when Header is set.
        /// </summary>
        internal void Build()
        {
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            boxes = new List<List<TextBox>>();
            for (var c = 0; c < t.Cols; c++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MinWidth = 90 });
            for (var r = 0; r < t.Rows; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var line = new List<TextBox>();
                for (var c = 0; c < t.Cols; c++)
                {
                    var box = new TextBox
                    {
                        Text = t.Cells[r][c], AcceptsReturn = true,
                        MinWidth = 90, MaxWidth = 260, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(1),
                        FontWeight = t.Header && r == 0 ? FontWeight.Bold : FontWeight.Normal,
                        Tag = (r, c)
                    };
                    box.PastingFromClipboard += Paste;
                    Grid.SetRow(box, r);
                    Grid.SetColumn(box, c);
                    grid.Children.Add(box);
                    line.Add(box);
                }
                boxes.Add(line);
            }
        }

        internal void Resize(int rows, int cols)
        {
            Save();
            // Clamps both sizes to at least 1 and at most MaxRows or MaxCols.
            rows = Math.Max(1, Math.Min(MaxRows, rows));
            cols = Math.Max(1, Math.Min(MaxCols, cols));
            // Keeps cells that fit in the new shape and fills new ones with "": resizing 2x3 to
            // 3x2 keeps the top-left 2x2 and leaves row three empty.
            t.Cells = Enumerable.Range(0, rows)
                .Select(r => Enumerable.Range(0, cols)
                    .Select(c => r < t.Cells.Count && c < t.Cells[r].Count ? t.Cells[r][c] : "").ToList())
                .ToList();
            if (cols != t.Cols) t.ColW = null;
            // t.Rows and t.Cols are set before the number boxes, so change events they raise see
            // equal values and do not resize again.
            t.Rows = rows;
            t.Cols = cols;
            rowsIn.Number = rows;
            colsIn.Number = cols;
            Build();
        }

        internal void Paste(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box || box.Tag is not ValueTuple<int, int> at) return;
            string? text;
            try
            {
                var clip = TopLevel.GetTopLevel(box)?.Clipboard;
                // Any clipboard failure counts as no text, and the default paste goes ahead.
                text = clip != null ? Sync.Wait(clip.TryGetTextAsync()) : null;
            }
            catch { text = null; }
            if (text == null) return;
            // One trailing newline is ignored; only text still holding a tab or newline is pasted
            // as a table, so "a\n" pastes plainly and "a\tb" fills two cells.
            if (!Regex.IsMatch(Regex.Replace(text, "\r?\n$", ""), "[\t\n]")) return;
            e.Handled = true;
            // Rows split on newlines and cells on tabs, after trailing newlines are dropped.
            var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToList();
            var (r0, c0) = at;
            // The table only grows: pasting 2 lines of 3 cells at (1,1) into a 2x2 table resizes
            // it to 3x4. The clamp in Resize can still leave it smaller, so the loop below skips
            // cells beyond it.
            Resize(Math.Max(t.Rows, r0 + lines.Count), Math.Max(t.Cols, c0 + lines.Max(x => x.Length)));
            for (var r = 0; r < lines.Count; r++)
                for (var c = 0; c < lines[r].Length; c++)
                    if (r0 + r < t.Rows && c0 + c < t.Cols)
                        t.Cells[r0 + r][c0 + c] = lines[r][c].Trim();
            // Rebuilt again because the cells changed after Resize built the boxes.
            Build();
        }

        internal void RowsChanged(object? sender, EventArgs e)
        {
            // The value is truncated to int and compared with t.Rows, which breaks the loop with
            // Resize.
            if (rowsIn.Number is double v && (int)v != t.Rows) Resize((int)v, t.Cols);
        }

        internal void ColsChanged(object? sender, EventArgs e)
        {
            if (colsIn.Number is double v && (int)v != t.Cols) Resize(t.Rows, (int)v);
        }

        internal void HeaderChanged(object? sender, RoutedEventArgs e)
        {
            // Saves first because Build recreates every box.
            Save();
            t.Header = hdr.IsChecked == true;
            Build();
        }

        internal void Apply(Markup x) => x.Table = data;
    }

    // ---- page text ----
    private sealed class PageTextLoad
    {
        public MainWindow owner = null!;
        public string key = "";
        public PageRef pr;

        internal async Task Load()
        {
            try
            {
                var text = await owner.engine.Text(pr.Src, pr.Index);
                // If the key was removed while the text was loading, the result is dropped.
                if (!owner.pageTexts.ContainsKey(key)) return;
                owner.pageTexts[key] = text;
                owner.DrawToolLayers(null);
                owner.markupsList.Render();
                owner.ResolvePendingSel();
            }
            catch
            {
                // On failure, the entry is removed from pageTexts.
                owner.pageTexts.Remove(key);
            }
        }
    }

    // ---- text edit ----
    private sealed partial class TextEdit
    {
        public bool quiet;
        public MainWindow owner = null!;
        public int page;
        public TextObjectInfo info;
        public string value = "";
        public PageRef pr;
        public TextLineInfo line;
        public HashSet<string> known = null!;

        internal void Say(string t)
        {
            // Quiet edits show no notices.
            if (!quiet) owner.Notice(t);
        }

        /// <summary>
        /// Turns the bool from CoverText into Covered or Failed, passing quiet through.
        /// </summary>
        internal TextOutcome Cover(string why) =>
            owner.CoverText(page, info, value, why, quiet) ? TextOutcome.Covered : TextOutcome.Failed;
    }
}
