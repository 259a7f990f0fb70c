/*
 * Small helper objects nested in the main window, each holding state a caller fills in so that its
 * methods can serve as event handlers, callbacks or thread bodies. They support reading text from
 * pages, copying a text box, dragging out a page region, keying page layout by source, index and
 * rotation, and remapping pages copied elsewhere. They also run print jobs on a thread set up for
 * Pdfium, run a print command with a time cap, filter imported markups, build totals rows and
 * drive the measurement units dialog. All fields are public and none is set here, so the creator
 * must fill every field a method reads before calling it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;
using Zalvidor.Native;
using Zalvidor.Ocr;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    // ============ Read text (OCR) ============
    private sealed class OcrPass
    {
        public MainWindow owner;
        public List<int> todo;

        /// <summary>
        /// Builds a key from the page's source and index, for example source 2 and index 5 give
        /// "2:5".
        /// </summary>
        internal string KeyOf(int i) => $"{owner.store.Pages[i].Src}:{owner.store.Pages[i].Index}";

        /// <summary>
        /// Pairs the page number with its page reference and the pictures PicturesOn finds on it.
        /// </summary>
        internal (int Index, PageRef Page, List<(Box, ImageAsset, double, string)> Pics) PageAt(int i) =>
            (i, owner.store.Pages[i], owner.PicturesOn(i));
    }

    // Progress of one page: k is its place in the pass, i its page number.
    private sealed class OcrPageProgress
    {
        public OcrPass pass;
        public int k;
        public int i;

        internal void Report(double part, string label)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (pass.owner.ocrProgress.IsVisible)
                    pass.owner.ShowProgress($"OCR page {i + 1} ({k + 1} of {pass.todo.Count}): {label}", (k + part) / pass.todo.Count);
            });
        }

        /// <summary>
        /// Detection fills the first 30% of a page and later stages fill the rest: reading 5 of 10
        /// lines gives 0.3 + 0.7 × 0.5 = 0.65. The label caps the line shown at the total.
        /// </summary>
        internal void OnStage(string stage, int done, int total)
        {
            Report(stage == "detect" ? 0.3 * done / total : 0.3 + 0.7 * done / Math.Max(1, total),
                stage == "detect" ? "finding text…" : $"reading line {Math.Min(done, total)} of {total}…");
        }
    }

    // The read text as plain pages, each under its own page header.
    private sealed class OcrTextDump
    {
        public Dictionary<string, int> placeOf;

        /// <summary>
        /// A key missing from the map gives -1, so its header reads "Page 0".
        /// </summary>
        internal int PlaceOf(string k) => placeOf.GetValueOrDefault(k, -1);

        /// <summary>
        /// Each read line goes on its own line under the page header.
        /// </summary>
        internal string PageText(KeyValuePair<string, List<OcrText>> kv) =>
            $"--- Page {PlaceOf(kv.Key) + 1} ---\n{string.Join("\n", kv.Value.Select(l => l.Text))}";
    }

    // One region of a page read on its own, with the pictures drawn in first.
    private sealed class OcrRegion
    {
        public Rgba rgba;
        public IReadOnlyList<(Box, ImageAsset, double, string)> pics;
        public Mat mx;
        /// <summary>
        /// R scales page units to pixels, and X0 and Y0 are subtracted to reach the pixel grid of
        /// rgba.
        /// </summary>
        public double R;
        public int X0;
        public int Y0;
        public OcrReader reader;
        public OcrLang lang;
        public CancellationToken ct;
        /// <summary>
        /// rx0, rx1, ry0 and ry1 bound the region in page units.
        /// </summary>
        public double rx0;
        public double rx1;
        public double ry0;
        public double ry1;

        internal List<OcrLine> Read()
        {
            // Pictures are drawn into the pixels before reading, so the reader sees them along
            // with the page.
            DrawPictures(rgba, pics, mx, R, X0, Y0);
            return reader.Read(rgba, lang, 1, null, ct);
        }

        /// <summary>
        /// Tests a pixel point against the region converted to the same grid: with rx0 = 100, R = 2
        /// and X0 = 150 the left edge is 50. Both edges count as inside.
        /// </summary>
        internal bool Inside(double x, double y) =>
            x >= rx0 * R - X0 && x <= rx1 * R - X0 && y >= ry0 * R - Y0 && y <= ry1 * R - Y0;
    }

    // ============ Copy a text box ============
    private sealed class TextBoxCopy
    {
        public TextBox box;
        public MainWindow owner;

        /// <summary>
        /// Being async void, it catches every failure itself; any error, including a missing
        /// clipboard, selects all the text so the user can copy it by hand.
        /// </summary>
        internal async void OnCopy(object? sender, RoutedEventArgs e)
        {
            try
            {
                var clipboard = TopLevel.GetTopLevel(box)?.Clipboard;
                if (clipboard == null) throw new InvalidOperationException("No clipboard");
                await clipboard.SetTextAsync(box.Text ?? "");
                owner.Notice("Text copied");
            }
            catch
            {
                box.SelectAll();
                owner.Notice("Could not copy: press Ctrl+C");
            }
        }
    }

    // ============ Pick a region of a page ============
    private sealed class RegionPicker
    {
        public MainWindow owner;
        public Canvas pick;
        /// <summary>
        /// The hint shown before picking, used when the current tool has no hint of its own.
        /// </summary>
        public string before;
        public TaskCompletionSource<(int, double[])?> tcs;
        /// <summary>
        /// Set on a left press over a page; null while no drag is under way.
        /// </summary>
        public (Point At, int Page)? start;
        public Rectangle box;

        /// <summary>
        /// Removes the overlay, restores the hint and completes the wait; TrySetResult makes a
        /// second call harmless.
        /// </summary>
        internal void Finish((int, double[])? result)
        {
            owner.ViewHost.Children.Remove(pick);
            owner.Hint(Interaction.Hints.GetValueOrDefault(owner.tools.Tool, before));
            tcs.TrySetResult(result);
        }

        internal Point InViewport(PointerEventArgs e) => e.GetPosition(owner.viewer.Viewport);

        internal void OnKey(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape ends the pick with a null result.
                e.Handled = true;
                Finish(null);
            }
        }

        internal void OnWheel(object? sender, PointerWheelEventArgs e)
        {
            e.Handled = true;
            // Scales the wheel delta to 120 per step. With Ctrl or Meta one step up multiplies
            // zoom by e^0.3, about 1.35; otherwise it scrolls, with a positive delta moving up.
            double delta = e.Delta.Y * 120;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                owner.viewer.SetZoom(owner.viewer.Zoom * Math.Exp(delta * 0.0025), null);
                return;
            }
            owner.viewer.Viewport.ScrollToVerticalOffset(owner.viewer.Viewport.VerticalOffset - delta);
        }

        internal void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left press starts a drag, and a press that lands on no page is ignored.
            // Capture keeps moves and the release coming even when the pointer leaves the overlay.
            if (e.GetCurrentPoint(pick).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            var page = owner.viewer.PageAt(InViewport(e));
            if (page == null) return;
            start = (e.GetPosition(pick), page.Info.Index);
            e.Pointer.Capture(pick);
        }

        internal void OnMoved(object? sender, PointerEventArgs e)
        {
            if (start is not { } s) return;
            var c = e.GetPosition(pick);
            box.IsVisible = true;
            // Min and Abs let the drag run in any direction.
            Canvas.SetLeft(box, Math.Min(s.At.X, c.X));
            Canvas.SetTop(box, Math.Min(s.At.Y, c.Y));
            box.Width = Math.Abs(c.X - s.At.X);
            box.Height = Math.Abs(c.Y - s.At.Y);
        }

        internal void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            // A drag under 4 pixels in either direction is dropped and the pick stays open for
            // another try.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            e.Pointer.Capture(null);
            if (start is not { } s) return;
            var c = e.GetPosition(pick);
            if (Math.Abs(c.X - s.At.X) < 4 || Math.Abs(c.Y - s.At.Y) < 4)     // too small to be a region
            {
                start = null;
                box.IsVisible = false;
                return;
            }
            var page = owner.viewer.Pages[s.Page];
            // Both corners go from overlay to viewport coordinates, falling back to the raw point
            // when TranslatePoint gives null, then to page coordinates. They are stored as left,
            // top, right, bottom, for example [10, 20, 80, 60].
            Pt a = owner.viewer.ToPage(page, pick.TranslatePoint(s.At, owner.viewer.Viewport) ?? s.At);
            Pt b = owner.viewer.ToPage(page, pick.TranslatePoint(c, owner.viewer.Viewport) ?? c);
            Finish((s.Page, new[] { Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y) }));
        }

        /// <summary>
        /// Focus lets the overlay receive Escape.
        /// </summary>
        internal void OnLoaded(object? sender, RoutedEventArgs e) => pick.Focus();
    }

    // ============ Page layout ============
    private sealed class PageLayout
    {
        public DocTab t;
        public MainWindow owner;

        /// <summary>
        /// Adds the page's rotation to the tab's and wraps to 0–3: 3 plus 2 gives 1.
        /// </summary>
        internal int Turn(PageRef p) => (p.Rotate + t.ViewRotate) % 4;

        /// <summary>
        /// The cache is keyed with the rotation, so each rotation of a page needs its own entry.
        /// </summary>
        internal bool Unknown(PageRef p) => !owner.infoCache.ContainsKey((p.Src, p.Index, Turn(p)));

        internal (int, int, int) KeyOf(PageRef p) => (p.Src, p.Index, Turn(p));

        /// <summary>
        /// Needs a cached entry, since the indexer throws otherwise; the copy gets i as its index.
        /// </summary>
        internal ViewPage ViewOf(PageRef p, int i) =>
            new ViewPage(owner.infoCache[(p.Src, p.Index, Turn(p))] with { Index = i }, p.Src, p.Index, Turn(p));
    }

    // Pages taken elsewhere: where each one landed.
    private sealed class PageCopies
    {
        public TakenPages t;
        /// <summary>
        /// Runs parallel to t.Pages: the page at position k landed at copies[k].
        /// </summary>
        public IReadOnlyList<(int, int)> copies;

        internal (int, int)? CopyOf(int src, int index)
        {
            // Gives null when the page was not among those taken.
            int at = t.Pages.FindIndex(p => p.Item1 == src && p.Item2 == index);
            if (at < 0) return null;
            return copies[at];
        }

        /// <summary>
        /// Replaces the source and index with those at position k and keeps the other three items.
        /// </summary>
        internal (int, int, int, string, string) Moved((int, int, int, string, string) p, int k) =>
            (copies[k].Item1, copies[k].Item2, p.Item3, p.Item4, p.Item5);

        internal TextEditRef? Moved(TextEditRef e)
        {
            // Edits on pages that were not taken give null.
            if (CopyOf(e.Src, e.Index) is not { } to) return null;
            return e with { Src = to.Item1, Index = to.Item2 };
        }
    }

    // ============ Print ============
    private sealed class PrintJob
    {
        public nint dc;
        public byte[] pdf;
        public string title;
        public int copies;
        public Progress<string> progress;
        public TaskCompletionSource<int> done;

        internal void Run()
        {
            // Pdfium is set up for this thread and shut down in finally, even on failure. The page
            // count or the exception goes to done, so the waiting caller gets it.
            Pdfium.EPDF_InitThread();
            try
            {
                done.SetResult(DrawOnPrinter(dc, pdf, title, copies, progress, null));
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                Pdfium.EPDF_ShutdownThread();
            }
        }
    }

    private sealed class PrintToFileJob
    {
        public nint dc;
        public byte[] pdf;
        public MainWindow owner;
        public string output;
        public TaskCompletionSource<int> done;

        internal void Run()
        {
            Pdfium.EPDF_InitThread();
            try
            {
                // Prints one copy to the output path, discarding the progress messages.
                done.SetResult(DrawOnPrinter(dc, pdf, owner.BaseName, 1, new Progress<string>(), output));
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                Pdfium.EPDF_ShutdownThread();
            }
        }
    }

    private sealed class PrintToCommand
    {
        public TextBox copies;
        public Options d;
        public ProcessStartInfo psi;

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, Fail runs only when parsing or the 1–99 check
        /// fails, for example for "0" or "abc", and then shows the message and yields false.
        /// </summary>
        internal bool CopiesOk() =>
            int.TryParse(copies.Text, out int n) && n >= 1 && n <= 99 || Fail("Copies: a number from 1 to 99");

        internal bool Fail(string message)
        {
            MessageBox.Show(d, message, "Print to", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }

        internal (int ExitCode, string Error) Run()
        {
            using var process = Process.Start(psi);
            // Reading the error stream before waiting keeps a command that writes a lot of errors
            // from blocking on a full pipe.
            var error = process.StandardError.ReadToEndAsync();
            // The wait is capped at 30 s, and a command still running after that is reported with
            // exit code 0 and goes on.
            return process.WaitForExit(30000) ? (process.ExitCode, error.Result.Trim()) : (0, "");
        }
    }

    // ============ Markups ============
    // An imported markup only counts where its page is one of the document's.
    private sealed class MarkupImport
    {
        public int n;

        internal Markup? FromJson(JsonElement x)
        {
            // n is the page count, so the page must lie in 0 to n−1; a missing, non-integer or
            // out-of-range page gives null.
            if (!x.TryGetProperty("page", out var pageProp) || !pageProp.TryGetInt32(out int page) || page < 0 || page >= n) return null;
            return Sanitize.Markup(x, page);
        }
    }

    private sealed class TotalsLookup
    {
        public Dictionary<string, (string, int, double?, string)> t;

        /// <summary>
        /// A missing key throws.
        /// </summary>
        internal (string, int, double?, string) Get(string k) => t[k];
    }

    private sealed class TotalRows
    {
        public double[] cols;

        /// <summary>
        /// The third item must have a value, or .Value throws.
        /// </summary>
        internal Grid Row((string, int, double?, string) t) =>
            Table(cols, null, new[]
            {
                Cell($"Total {t.Item1} ({t.Item2})", false, true, 2),
                Cell(FmtQty(t.Item3!.Value, t.Item4) + " " + t.Item4, true, true, 1),
                Cell("", false, false, 4)
            });
    }

    // ============ Measurement units ============
    private sealed partial class ScaleOptions
    {
        public Options d;
        public ComboBox unitSel;
        public ComboBox precSel;
        public AreaUnit[] areas;
        public ComboBox areaSel;
        public PageScale s;
        public TextBlock example;
        public LengthUnit unit;
        public int prec;
        public AreaUnit area;

        /// <summary>
        /// Adds a labelled row to dialog d and returns its combo box.
        /// </summary>
        internal ComboBox Combo(string label, string name)
        {
            var row = d.Row();
            row.Children.Add(new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center });
            var combo = d.Named(name, new ComboBox { Width = 200 });
            row.Children.Add(combo);
            return combo;
        }

        /// <summary>
        /// An empty selection (-1) falls back to the first unit.
        /// </summary>
        internal LengthUnit Unit() => UnitNames[Math.Max(0, unitSel.SelectedIndex)].Item1;

        // Inches step in fractions, every other unit in decimals.
        internal void FillPrecision(LengthUnit u, int sel)
        {
            precSel.Items.Clear();
            string[] steps = u == LengthUnit.In
                ? new[] { "1\"", "1/2\"", "1/4\"", "1/8\"", "1/16\"" }
                : new[] { "0", "0.0", "0.00", "0.000", "0.0000" };
            for (int i = 0; i < steps.Length; i++)
                precSel.Items.Add(new ComboBoxItem { Content = steps[i], Tag = i.ToString() });
            // The caller gives the selection back after the list is rebuilt.
            precSel.SelectedIndex = sel;
        }

        internal AreaUnit Area() => areas[Math.Max(0, areaSel.SelectedIndex)];

        internal int IndexOfArea(AreaUnit a) => Array.IndexOf(areas, a);

        internal PageScale Scale() =>
            Zalvidor.Model.Measure.WithUnits(s, Unit(), Math.Max(0, precSel.SelectedIndex), Area());

        internal void ShowExample()
        {
            // Does nothing until all three combo boxes have a selection.
            if (unitSel.SelectedIndex < 0 || precSel.SelectedIndex < 0 || areaSel.SelectedIndex < 0) return;
            var scale = Scale();
            // The sample length is 12.3456 divided by MPer of the chosen unit and by
            // UnitsPerPoint. Its square feeds the area sample, so the example follows every choice
            // in the dialog.
            double length = 12.3456 / Zalvidor.Model.Measure.MPer(scale.Unit) / scale.UnitsPerPoint;
            double areaValue = Zalvidor.Model.Measure.AreaValue(length * length, scale);
            example.Text = $"Example: {Zalvidor.Model.Measure.FmtLength(length, scale)} · "
                + $"{areaValue.ToString("F" + Zalvidor.Model.Measure.AreaDecimals(scale), CultureInfo.InvariantCulture)} "
                + $"{Zalvidor.Model.Measure.UnitName(Zalvidor.Model.Measure.AreaUnitOf(scale))}²";
        }
    }
}
