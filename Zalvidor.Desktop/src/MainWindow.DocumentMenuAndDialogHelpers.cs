/*
 * Small helper classes nested in MainWindow hold dialog and menu state in fields that the caller
 * fills in, then hand their methods out as event handlers or delegates. They serve the options,
 * split, print, export, folder-access, eye-dropper, markup-menu and OCR code. Some state is shared
 * between helpers. OptionsLayout.last is written by FocusTracker when a box gains focus and read
 * by TextInserter on click. SplitNaming.seen keeps growing across FileNameFor calls, and
 * EyeDropper keeps its pan state between press, move and release. Several helpers read owner.store
 * or owner.viewer directly at call time rather than taking a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using BitMiracle.LibTiff.Classic;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;
using Zalvidor.Office;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    private sealed partial class Selectors
    {
        /// <summary>
        /// Takes Src from the group's first element; every group that GroupBy produces has at least
        /// one element, so First does not run out.
        /// </summary>
        internal int SourceOf(IGrouping<string, (int Src, PageRef Ref, List<(Box B, ImageAsset Asset, double Deg, string Nm)>)> g) { return g.First().Src; }
        internal bool IsNotEmpty(string v) { return v.Length > 0; }
        internal string TextOf(KeyValuePair<int, TextBox> kv) { return kv.Value.Text; }
        internal bool HasImage(Markup m) { return m.ImageId != null; }
        internal string ImageIdOf(Markup m) { return m.ImageId; }
        internal string KindOf((string Kind, int Page, double? Fs, string Frag) r) { return r.Kind; }
        internal string FragmentOf((string Kind, int Page, double? Fs, string Frag) r) { return r.Frag; }
        internal bool HasFontSize((string Kind, int Page, double? Fs, string Frag) t) { return t.Fs != null; }
        /// <summary>
        /// Builds the visual for a RadioButton shown as a tab: a Border named "b" around a
        /// ContentPresenter named "cp". The presenter's content and template and the border's
        /// padding are bound to the button, so changes to the button flow through.
        /// </summary>
        internal Control BuildTab(RadioButton rb, INameScope a)
        {
            var cp = new ContentPresenter { Name = "cp" };
            cp.Bind(ContentPresenter.ContentProperty, rb.GetObservable(ContentControl.ContentProperty));
            cp.Bind(ContentPresenter.ContentTemplateProperty, rb.GetObservable(ContentControl.ContentTemplateProperty));
            var dec = new Border
            {
                Name = "b", BorderThickness = new Thickness(0, 0, 0, 2), BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                Child = cp
            };
            dec.Bind(Decorator.PaddingProperty, rb.GetObservable(TemplatedControl.PaddingProperty));
            void Upd(bool on)
            {
                // A checked tab gets an accent bottom rule and a 14% accent fill. An unchecked tab
                // draws the rule in the "Fg" resource, looked up for the button's current theme
                // variant, with a transparent fill.
                dec.BorderBrush = new SolidColorBrush(on ? Ui.Theme.Accent : (Color)rb.FindResource(rb.ActualThemeVariant, "Fg")!);
                dec.Background = on ? new SolidColorBrush(Ui.Theme.Accent, 0.14) : Brushes.Transparent;
            }
            // PropertyChanged reports only later changes, so the call after it applies the
            // starting checked state once.
            rb.PropertyChanged += (_, ev) => { if (ev.Property == RadioButton.IsCheckedProperty) Upd(ev.GetNewValue<bool?>() == true); };
            Upd(rb.IsChecked == true);
            return dec;
        }
        internal bool IsLocked(Markup x) { return x.Locked == true; }
    }
    private sealed class OptionsLayout
    {
        public Grid grid;
        public TextBox? last;
        public Options d;
        internal void Place(Control e, int r, int c)
        {
            Grid.SetRow(e, r); Grid.SetColumn(e, c);
            grid.Children.Add(e);
        }
        internal NumberBox AddNumber(StackPanel row, string label, string name, double v, double min, double max, double step, string? unit = null)
        {
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // The right margin is 14 when there is no unit; with a unit it is 4, and the unit
            // label carries the 14. The gap before the next field is therefore the same either
            // way.
            var tb = d.Named(name, new NumberBox(min, max, step, null, step == 1) { Number = v, Width = 90, Margin = new Thickness(0, 0, unit == null ? 14 : 4, 0) });
            row.Children.Add(tb);
            if (unit != null) row.Children.Add(new TextBlock { Text = unit, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
            return tb;
        }
    }
    private sealed class FocusTracker
    {
        public TextBox t;
        public MainWindow.OptionsLayout layout;
        internal void OnGotFocus(object? a, FocusChangedEventArgs b) { layout.last = t; }
    }
    private sealed class TextInserter
    {
        public string text;
        public MainWindow.OptionsLayout layout;
        internal void OnClick(object? a, RoutedEventArgs b)
        {
            // Needs a box to have gained focus first through FocusTracker, because layout.last is
            // dereferenced without a check.
            var s = layout.last!.Text ?? "";
            // Selection ends can come in either order, so the lower one is the insert point,
            // clamped into the text. The length is the selection width, capped at what remains.
            // Example: for "abc" with start 3 and end 1, i = 1 and len = 2, so the result is "a"
            // followed by the inserted text.
            var i = Math.Clamp(Math.Min(layout.last.SelectionStart, layout.last.SelectionEnd), 0, s.Length);
            var len = Math.Min(s.Length - i, Math.Abs(layout.last.SelectionEnd - layout.last.SelectionStart));
            layout.last.Text = s.Remove(i, len).Insert(i, text);
            // Focus returns to the box, and the caret and an empty selection sit just after the
            // inserted text, so repeated clicks append in order.
            layout.last.Focus(); layout.last.CaretIndex = i + text.Length; layout.last.SelectionStart = layout.last.SelectionEnd = i + text.Length;
        }
    }
    private sealed class SplitNaming
    {
        public RadioButton ranges;
        public MainWindow owner;
        public bool useNames;
        public string bas;
        public int n;
        public Dictionary<string, int> seen;
        internal void OnRangesFocused(object? a, FocusChangedEventArgs b) { ranges.IsChecked = true; }
        internal string NameFor(List<int> g)
        {
            // g holds 0-based page indices in order, so g[0] and g[^1] are the first and last
            // pages of the group.
            var first = owner.store.Pages[g[0]].Label; var last = owner.store.Pages[g[^1]].Label;
            // With names on and a first label, the result is "base - label", or "base - first to
            // last" when the group has two distinct labels; SafeName is applied to that part.
            // Otherwise pages are numbered from 1. Example: "Report" with g = [2,3,4] gives
            // "Report-p3-5".
            return useNames && first is not null
                ? bas + " - " + SafeName(g.Count > 1 && last is not null && last != first ? first + " to " + last : first)
                : $"{bas}-p{g[0] + 1}" + (g.Count > 1 ? $"-{g[^1] + 1}" : "");
        }
        internal string FileNameFor(string nm)
        {
            // Counts are keyed case-insensitively, so a repeat in any casing gets a suffix.
            // Example: "A" gives "A.pdf", then "a" gives "a (2).pdf".
            var c = seen.GetValueOrDefault(nm.ToLowerInvariant()) + 1; seen[nm.ToLowerInvariant()] = c;
            return nm + (c > 1 ? $" ({c})" : "") + ".pdf";
        }
    }
    private sealed class IndexMatch
    {
        public int i;
        internal bool Matches((string Page, int Index) m) { return m.Index == i; }
    }
    private sealed class PageChunks
    {
        public int k;
        public MainWindow.SplitNaming naming;
        /// <summary>
        /// Chunk j starts at j*k and takes k pages, or fewer at the end. Example: n = 10, k = 4, j
        /// = 2 gives Range(8, 2) = [8, 9].
        /// </summary>
        internal List<int> Chunk(int j) { return Enumerable.Range(j * k, Math.Min(k, naming.n - j * k)).ToList(); }
    }
    private sealed class PageMapper
    {
        public OpenResult res;
        internal Zalvidor.Desktop.Viewer.ViewPage ToViewPage(PageInfo p) { return new(p, res.DocId, p.Index, 0); }
    }
    private sealed class PrintCheck
    {
        public MainWindow owner;
        public Func<List<int>?> pagesOf;
        public Options d;
        internal bool IsHidden(Markup m) { return !owner.store.IsVisible(m); }
        internal bool PagesValid()
        {
            // pagesOf returns null when the typed pages can't be used. The dialog then stays open
            // with a message quoting the current page count.
            if (pagesOf() is not null) return true;
            MessageBox.Show(d, $"Enter pages from 1 to {owner.store.Pages.Count}, e.g. 1-3, 5", "Print");
            return false;
        }
    }
    private sealed class PictureEncoder
    {
        public Bitmap bmp;
        internal byte[] EncodePng() { return MainWindow.Encode(bmp, true); }
    }
    private sealed class ExportChoices
    {
        public MainWindow owner;
        public StackPanel picRow;
        public RadioButton pics;
        public StackPanel wordBox;
        public RadioButton word;
        public TextBlock pptNote;
        public RadioButton ppt;
        public TextBlock xlsNote;
        public RadioButton xls;
        public StackPanel dpiRow;
        public CheckBox marks;
        public RadioButton editable;
        public Func<List<int>?> pagesOf;
        public Options d;
        public EventHandler<RoutedEventArgs> changed;
        internal bool IsHidden(Markup m) { return !owner.store.IsVisible(m); }
        internal void UpdateVisibility()
        {
            picRow.IsVisible = pics.IsChecked == true; wordBox.IsVisible = word.IsChecked == true;
            pptNote.IsVisible = ppt.IsChecked == true; xlsNote.IsVisible = xls.IsChecked == true;
            // The chained assignment hides both the DPI row and the markup checkbox for the
            // spreadsheet choice.
            dpiRow.IsVisible = marks.IsVisible = !(xls.IsChecked == true);
            // Runs after the line above on purpose, so Word with editable output also hides the
            // DPI row, overriding what was just set.
            if (word.IsChecked == true && editable.IsChecked == true) dpiRow.IsVisible = false;
        }
        internal void OnChoiceChanged(object? a, RoutedEventArgs b) { UpdateVisibility(); }
        internal bool PagesValid()
        {
            if (pagesOf() is not null) return true;
            MessageBox.Show(d, "Pages: e.g. 1-3, 5", "Export");
            return false;
        }
    }
    private sealed class PictureSaver
    {
        public string baseName;
        public Dictionary<int, string> nameOf;
        public IReadOnlyList<int> pages;
        public bool png;
        public string to;
        public List<string> names;
        internal async Task SaveAsync(int k, PagePicture pic)
        {
            // The file name is the base plus the page's entry in nameOf. Characters that Windows
            // forbids in file names are replaced with "_".
            var nm = baseName + " - " + Regex.Replace(nameOf[pages[k]], @"[\\/:*?""<>|]", "_");
            var extension = png ? ".png" : ".jpg";
            // An existing file is never overwritten; the number counts up from 2. Example: if "Doc
            // - 1.png" and "Doc - 1 (2).png" exist, the picture goes to "Doc - 1 (3).png".
            var path = Path.Combine(to, nm + extension); for (int c = 2; File.Exists(path); c++) path = Path.Combine(to, $"{nm} ({c}){extension}");
            await File.WriteAllBytesAsync(path, pic.Data);
            // Only the final file name is recorded, not the folder, in the order the saves finish.
            names.Add(Path.GetFileName(path));
        }
    }
    private sealed class SheetColumns
    {
        public List<List<object>> rows;
        /// <summary>
        /// Width is the longest invariant-culture text in column c plus 2, clamped to 6..40. Rows
        /// shorter than c count as 0. Example: a longest value of 10 characters gives 12; one of 50
        /// gives 40.
        /// </summary>
        internal double WidthOf(int c) { return Math.Min(40, Math.Max(6, rows.Max(r => c < r.Count ? (Convert.ToString(r[c], CultureInfo.InvariantCulture) ?? "").Length + 2 : 0))); }
    }
    private sealed class EyeDropper
    {
        public MainWindow owner;
        public Canvas pick;
        public TaskCompletionSource<string?> tcs;
        public Point? panFrom;
        public Border loupe;
        public Image mag;
        public Border sw;
        public TextBlock label;
        public double sl;
        public double st;
        internal void Finish(string? hex)
        {
            // Removes the overlay canvas, restores the hint for the current tool and completes the
            // task with a hex colour, or null when cancelled. TrySetResult means only the first
            // call sets the result.
            owner.ViewHost.Children.Remove(pick); owner.Hint(Interaction.Hints.GetValueOrDefault(owner.tools.Tool, "")); tcs.TrySetResult(hex);
        }
        internal void ShowLoupe(Point p)
        {
            // No sample is taken while a middle-button pan is in progress, so the loupe stays
            // hidden during panning.
            var bmp = panFrom == null && pick.TranslatePoint(p, owner.viewer.Viewport) is { } vp ? owner.SampleAt(vp) : null;
            if (bmp is null) { loupe.IsVisible = false; return; }
            mag.Source = bmp; var hex = HexOf(bmp); sw.Background = new SolidColorBrush(ColorField.Parse(hex)); label.Text = hex;
            loupe.IsVisible = true; loupe.Measure(Size.Infinity); var w = loupe.DesiredSize.Width; var h = loupe.DesiredSize.Height;
            // The loupe sits 18 px right of and below the pointer, and flips to the other side
            // when it would cross the overlay's edge. Example: X = 900, w = 120 and a width of
            // 1000 give 1038 > 1000, so left = 762.
            Canvas.SetLeft(loupe, p.X + 18 + w > pick.Bounds.Width ? p.X - 18 - w : p.X + 18);
            Canvas.SetTop(loupe, p.Y + 18 + h > pick.Bounds.Height ? p.Y - 18 - h : p.Y + 18);
        }
        internal void OnKeyDown(object? a, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return; e.Handled = true; Finish(null);
        }
        internal void OnWheel(object? a, PointerWheelEventArgs e)
        {
            // Delta.Y is scaled by 120 per notch. With Ctrl or Meta held, zoom is multiplied by
            // exp(delta*0.0025), which is about 1.35 per notch, around the pointer. Otherwise the
            // view scrolls by the delta, and a positive delta moves up.
            e.Handled = true; var delta = e.Delta.Y * 120;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                owner.viewer.SetZoom(owner.viewer.Zoom * Math.Exp(delta * 0.0025), e.GetPosition(owner.viewer.Viewport));
            else owner.viewer.Viewport.ScrollToVerticalOffset(owner.viewer.Viewport.VerticalOffset - delta);
            // The loupe is resampled at Background priority, after higher-priority work queued by
            // the zoom or scroll, so it reflects the new view.
            var at = e.GetPosition(pick); Dispatcher.UIThread.Post(() => ShowLoupe(at), DispatcherPriority.Background);
        }
        internal void OnPressed(object? a, PointerPressedEventArgs e)
        {
            var pt = e.GetCurrentPoint(pick); var props = pt.Properties;
            if (props.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
            {
                // A middle press starts a pan. It stores the pointer start and the scroll offsets,
                // and captures the pointer so moves keep arriving outside the overlay.
                panFrom = e.GetPosition(pick); sl = owner.viewer.Viewport.HorizontalOffset; st = owner.viewer.Viewport.VerticalOffset;
                e.Pointer.Capture(pick); loupe.IsVisible = false; return;
            }
            if (props.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            if (pick.TranslatePoint(e.GetPosition(pick), owner.viewer.Viewport) is not { } vp) return;
            // A left press ends picking only when a sample exists at that point. Otherwise the
            // press is ignored and picking goes on.
            if (owner.SampleAt(vp) is { } bmp) Finish(HexOf(bmp));
        }
        internal void OnMoved(object? a, PointerEventArgs e)
        {
            var at = e.GetPosition(pick);
            // While panning, the offsets are the start offsets minus the pointer's travel, so the
            // content follows the pointer.
            if (panFrom is { } f) { owner.viewer.Viewport.ScrollToHorizontalOffset(sl - (at.X - f.X)); owner.viewer.Viewport.ScrollToVerticalOffset(st - (at.Y - f.Y)); }
            else ShowLoupe(at);
        }
        internal void OnReleased(object? a, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton == MouseButton.Middle)
            {
                // Ending a pan releases the capture and shows the loupe again at the release
                // point.
                panFrom = null; e.Pointer.Capture(null); ShowLoupe(e.GetPosition(pick));
            }
        }
        /// <summary>
        /// While panning the loupe is already hidden, so leaving the overlay doesn't change it.
        /// </summary>
        internal void OnExited(object? a, PointerEventArgs b) { if (panFrom is null) loupe.IsVisible = false; }
        /// <summary>
        /// Focus goes to the overlay when it loads, so that Escape reaches OnKeyDown.
        /// </summary>
        internal void OnLoaded(object? a, RoutedEventArgs b) { pick.Focus(); }
    }
    private sealed class FolderAccess
    {
        public TextBox folders;
        public string name;
        public Options d;
        public Button add;
        public RadioButton only;
        public TextBlock problem;
        /// <summary>
        /// One folder per line. Trimming also strips a trailing "\r", and blank lines are dropped.
        /// </summary>
        internal List<string> Folders() { return (folders.Text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList(); }
        internal void OnAdd(object? a, RoutedEventArgs b)
        {
            var dlg = new Ui.OpenFolderDialog { Title = "A folder " + name + " may use" };
            // The dialog opens at the last listed folder that still exists, if there is one.
            var cur = Folders().LastOrDefault(Directory.Exists);
            if (cur != null) dlg.InitialDirectory = cur;
            // The chosen folder is appended only if PathComparer finds it is not already listed.
            if (dlg.ShowDialog(d) == true && !Folders().Contains(dlg.FolderName, MainWindow.PathComparer)) folders.Text = string.Join("\n", Folders().Append(dlg.FolderName));
        }
        internal void OnModeChanged(object? a, RoutedEventArgs b) { add.IsEnabled = folders.IsEnabled = only.IsChecked == true; }
        internal bool Validate()
        {
            // An empty string means valid. Outside "only" mode there is nothing to check.
            // Otherwise the list must be non-empty, and the first folder that doesn't exist is
            // reported.
            var e = only.IsChecked != true ? ""
                : Folders() is { Count: > 0 } f ? f.FirstOrDefault(l => !Directory.Exists(l)) is { } missing ? "This folder is not there: " + missing : ""
                : "Give at least one folder (one on each line)";
            problem.Text = e; problem.IsVisible = e.Length > 0;
            return e.Length == 0;
        }
    }
    private sealed class LinkMatch
    {
        public int src;
        public PageLink l;
        internal bool IsTarget(PageRef r) { return r.Src == src && r.Index == l.Page; }
        /// <summary>
        /// r.Was?.Src is null when Was is null, which makes the comparison false, so r.Was.Index is
        /// reached only when Was is set.
        /// </summary>
        internal bool WasTarget(PageRef r) { return r.Was?.Src == src && r.Was.Index == l.Page; }
    }
    private sealed class DocumentMenu
    {
        public ContextMenu menu;
        public MainWindow owner;
        public TextBox authorBox;
        public Func<Task> exportHandler;
        public Func<Task> importHandler;
        public Func<Task> exportFlaggedHandler;
        /// <summary>
        /// Adds the item to the menu at once and returns it, so callers can change it later. It is
        /// enabled unless on is false.
        /// </summary>
        internal MenuItem Add(string text, Action a, bool on = true, string? keys = null)
        {
            var mi = new MenuItem { Header = text, IsEnabled = on };
            if (keys != null) mi.InputGesture = KeyGesture.Parse(keys);
            mi.Click += (_, _) => a();
            menu.Items.Add(mi);
            return mi;
        }
        internal void SaveCopy() { owner.SavePdf(true); }
        /// <summary>
        /// The author name is saved both when the box loses focus and when Enter is pressed; Enter
        /// also closes the menu.
        /// </summary>
        internal void OnAuthorLostFocus(object? a, FocusChangedEventArgs b) { owner.SetAuthor(authorBox.Text ?? ""); }
        internal void OnAuthorKeyDown(object? a, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return; owner.SetAuthor(authorBox.Text ?? ""); menu.Close();
        }
        internal Task ExportMarkups() { return owner.ExportMarkups(null, false); }
        internal Task ImportMarkups() { return owner.ImportMarkupsAsync(null); }
        /// <summary>
        /// The two export entries differ only in the second argument, which is true for the flagged
        /// export.
        /// </summary>
        internal Task ExportMarkupsFlagged() { return owner.ExportMarkups(null, true); }
    }
    private sealed class RecentFile
    {
        public string p;
        public MainWindow.DocumentMenu parent;
        /// <summary>
        /// Each recent-file item gets its own instance holding its path.
        /// </summary>
        internal void Open() { parent.owner.OpenPath(p); }
    }
    private sealed partial class OcrJob
    {
        public Rgba rgba;
        public IReadOnlyList<(Box B, ImageAsset Asset, double Deg, string Nm)> pics;
        public PageInfo info;
        public double R;
        public OcrReader reader;
        public OcrLang lang;
        public OcrReader.Progress progress;
        public System.Threading.CancellationToken ct;
        public Mat m;
        public double det;
        /// <summary>
        /// The placed pictures are drawn into the raster before it is read. The reader gets
        /// Math.Max(1, floor(R/1.8)). Example: R = 3.6 gives 2, and R = 1 gives floor(0.55) = 0,
        /// raised to 1.
        /// </summary>
        internal List<OcrLine> Read() { MainWindow.DrawPictures(rgba, pics, info.Matrix, R, 0, 0); return reader.Read(rgba, lang, Math.Max(1, (int)Math.Floor(R / 1.8)), progress, ct); }
    }
}
