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
    // ---- combine ----
    private sealed partial class CombineSession
    {
        internal CombineCard Card(CombineItem it)
        {
            var pic = new Border { Height = CmbThumbH, Background = Brushes.White, Child = acj(it) };
            var kind = new TextBlock { Text = ack(it), Foreground = Brushes.Gray };
            var earlier = acl("←", "Move earlier", () => brg(it, -1));
            var later = acl("→", "Move later", () => brg(it, 1));
            var remove = acl("✕", "Remove", () =>
            {
                // Taking the item out of list also makes a conversion that hasn't started cancel
                // itself.
                list.Remove(it);
                cards.Remove(it);
                bre(true);
            });
            var root = new Border
            {
                Width = 160, Margin = new Thickness(4), Padding = new Thickness(6),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                BorderBrush = Res.Line, Background = Res.Panel,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = new StackPanel
                {
                    Children =
                    {
                        pic,
                        new TextBlock
                        {
                            Text = it.Name, TextTrimming = TextTrimming.CharacterEllipsis,
                            FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0)
                        },
                        kind,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { earlier, later, remove }
                        }
                    }
                }
            }.Tip(it.Path);

            root.PointerPressed += (_, e) =>
            {
                // Only a left press on the card body starts a drag. Presses on the card's own
                // buttons are left to those buttons.
                if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed
                    || (e.Source as Visual)?.FindAncestorOfType<Button>(true) != null) return;
                // Ends any drag still in progress before this one starts.
                brk();
                dragItem = it;
                dragging = false;
                pressAt = e.GetPosition(area);
                grab = e.GetPosition(root);
                // Capture keeps moves and the release coming to this card after the pointer leaves
                // it.
                e.Pointer.Capture(root);
                e.Handled = true;
            };
            root.PointerMoved += (_, e) =>
            {
                if (dragItem != it) return;
                var p = e.GetPosition(area);
                if (!dragging)
                {
                    // tiny jitter on a click doesn't start a reorder
                    if (Math.Abs(p.X - pressAt.X) + Math.Abs(p.Y - pressAt.Y) < 6) return;
                    brh(root);
                }
                bri(p);
            };
            root.PointerReleased += (_, e) =>
            {
                if (dragItem != it) return;
                brk();
                e.Pointer.Capture(null);
            };
            // If capture is taken away, such as when the window loses focus, the drag ends so
            // dragItem isn't left set.
            root.PointerCaptureLost += (_, _) =>
            {
                if (dragItem == it) brk();
            };
            return new CombineCard { Root = root, Pic = pic, Kind = kind, Earlier = earlier, Later = later };
        }

        internal void StartConversions(IEnumerable<CombineItem> added)
        {
            foreach (var it in added)
            {
                // RunContinuationsAsynchronously keeps code awaiting it.Pdf from running inline
                // inside TrySetResult while the gate is still held. The task is assigned before
                // any work starts, so every added item can be awaited right away, including Office
                // files still waiting their turn.
                var made = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                it.Pdf = made.Task;
                if (OfficeBridge.OfficeExt.ContainsKey(ExtOf(it.Name)))
                {
                    // Office files convert one after another; the rest wait in line.
                    officeQueue = officeQueue.ContinueWith(_ => Convert(it, made),
                        TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
                }
                else _ = Convert(it, made);
            }
        }

        internal async Task Convert(CombineItem it, TaskCompletionSource<byte[]> made)
        {
            await gate.WaitAsync();
            try
            {
                // An item removed or cancelled before its turn is cancelled rather than left
                // pending, so nothing awaiting its Pdf hangs.
                if (cancelled || !list.Contains(it))
                {
                    made.TrySetCanceled(); return;
                }
                try
                {
                    var pdf = await brc.SourcePdf(it.Path);
                    // The PDF result is set before the preview is made, so combining needn't wait
                    // for the thumbnail. If the preview then throws, TrySetException does nothing
                    // and only Error records it.
                    made.TrySetResult(pdf);
                    (it.Thumb, it.Pages) = await brc.PdfPreview(pdf);
                }
                catch (Exception ex) { made.TrySetException(ex); it.Error = ex.Message; }
            }
            finally { gate.Release(); it.Done = true; }
            // Runs after the gate is released and Done is set, whether the item succeeded, failed
            // or was cancelled.
            if (open) brd(it);
        }

        internal void AddPaths(IEnumerable<string> paths)
        {
            // Unsupported files are dropped silently when at least one file is usable. The notice
            // appears only when none are.
            var added = paths.Where(p => KindOf(p) != null)
                             .Select(p => new CombineItem { Path = p }).ToList();
            if (added.Count == 0)
            {
                brc.Notice("Those files can't be combined (PDFs, pictures and Office files can)"); return;
            }
            list.AddRange(added);
            StartConversions(added);
            bre(false);
        }

        internal void OnDrop(object? sender, DragEventArgs e)
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files != null && files.Length > 0)
            {
                e.Handled = true;
                // Dropped items without a local path are skipped.
                AddPaths(files.Select(f => f.TryGetLocalPath()).OfType<string>());
            }
        }

        internal void OnAdd(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "PDF, pictures, Office files|" + string.Join(";",
                    new[] { "pdf" }.Concat(PictureExt).Concat(OfficeBridge.OfficeExt.Keys).Select(x => "*." + x))
            };
            if (dlg.ShowDialog(d).GetValueOrDefault()) AddPaths(dlg.FileNames);
        }
    }

    // ---- table editor ----
    private sealed class TableDialog
    {
        public StackPanel row = null!;
        public Options d = null!;
        public TableData t;
        public List<List<TextBox>> boxes = null!;
        public UniformGrid2 grid = null!;
        public NumberBox rowsIn = null!;
        public NumberBox colsIn = null!;
        public CheckBox hdr = null!;
        public TableData data;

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
        /// Line breaks are stored as \n only.
        /// </summary>
        internal void Save()
        {
            for (var r = 0; r < boxes.Count; r++)
                for (var c = 0; c < boxes[r].Count; c++)
                    t.Cells[r][c] = (boxes[r][c].Text ?? "").Replace("\r", "");
        }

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
            // Saves typed text first so it survives the rebuild.
            Save();
            rows = Math.Max(1, Math.Min(100, rows));
            cols = Math.Max(1, Math.Min(MaxCols, cols));
            // Overlapping cells are kept and new ones start empty. For example, 2×3 resized to 3×2
            // keeps the top-left 2×2 and leaves the third row blank.
            t.Cells = Enumerable.Range(0, rows)
                .Select(r => Enumerable.Range(0, cols)
                    .Select(c => r < t.Cells.Count && c < t.Cells[r].Count ? t.Cells[r][c] : "").ToList())
                .ToList();
            // Column widths no longer match once the column count changes.
            if (cols != t.Cols) t.ColW = null;
            t.Rows = rows;
            t.Cols = cols;
            // t.Rows and t.Cols are already updated here, so if setting these fires RowsChanged or
            // ColsChanged, the equality check there stops a second resize.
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
                text = clip != null ? Sync.Wait(clip.TryGetTextAsync()) : null;
            }
            catch { text = null; }
            if (text == null) return;
            // Text with no tab, and no newline besides one trailing newline, falls through to a
            // normal paste. For example, "abc\n" pastes as usual and "a\tb" fills cells.
            if (!Regex.IsMatch(Regex.Replace(text, "\r?\n$", ""), "[\t\n]")) return;
            e.Handled = true;
            // Trailing newlines are dropped so no empty last row appears. For example, "a\tb\nc\n"
            // gives 2 rows, the widest having 2 cells.
            var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n').Select(l => l.Split('\t')).ToList();
            var (r0, c0) = at;
            // The table only grows. Pasting that example at (1,1) needs at least 3 rows and 3
            // columns.
            Resize(Math.Max(t.Rows, r0 + lines.Count), Math.Max(t.Cols, c0 + lines.Max(x => x.Length)));
            for (var r = 0; r < lines.Count; r++)
                for (var c = 0; c < lines[r].Length; c++)
                    if (r0 + r < t.Rows && c0 + c < t.Cols)
                        t.Cells[r0 + r][c0 + c] = lines[r][c].Trim();
            // Resize built the boxes before the pasted values were written.
            Build();
        }

        internal void RowsChanged(object? sender, EventArgs e)
        {
            if (rowsIn.Number is double v && (int)v != t.Rows) Resize((int)v, t.Cols);
        }

        internal void ColsChanged(object? sender, EventArgs e)
        {
            if (colsIn.Number is double v && (int)v != t.Cols) Resize(t.Rows, (int)v);
        }

        internal void HeaderChanged(object? sender, RoutedEventArgs e)
        {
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
                // If the key was removed while loading, the result is discarded.
                if (!owner.pageTexts.ContainsKey(key)) return;
                owner.pageTexts[key] = text;
                owner.DrawToolLayers(null);
                owner.markupsList.Render();
                owner.ResolvePendingSel();
            }
            catch
            {
                // A failed load removes the key entirely.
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
            if (!quiet) owner.Notice(t);
        }

        internal TextOutcome Cover(string why) =>
            owner.CoverText(page, info, value, why, quiet) ? TextOutcome.Covered : TextOutcome.Failed;
    }
}
