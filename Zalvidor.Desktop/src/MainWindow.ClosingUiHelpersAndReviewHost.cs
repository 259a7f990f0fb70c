using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BitMiracle.LibTiff.Classic;
using Zalvidor.Compare;
using Zalvidor.Engine;
using Zalvidor.Fonts;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using static Zalvidor.Desktop.Ui.Res;
using static Zalvidor.Desktop.Ui.UiExt;

namespace Zalvidor.Desktop;

/// <summary>The whole app: a PDF canvas with every editing surface hanging off it.</summary>
public partial class MainWindow : Window, IInteractionHost {
    void OnLiveInvalidate(LiveHint? live) {
        DrawMarkups(live?.Page);
        DrawToolLayers(live?.Page);
        SyncUndo();
        // A live hint redraws just that page and the undo state. The other panels resync only on a
        // call without a hint.
        if (live is not null) return;
        SyncDirty(false); SyncSide(); SyncStructure(); SyncNative(); SyncTextEdits(); SyncScaleSelect(); SyncOcr();
        if (shown is not null) ribbon.SetPage(viewer.CurrentPage(), viewer.Pages.Count, shown);
    }

    void OnMarkupsChanged(int _) => SyncScaleSelect();
    void Undo(object? _, RoutedEventArgs __) => store.Undo();
    void Redo(object? _, RoutedEventArgs __) => store.Redo();
    void SaveNow(object? _, RoutedEventArgs __) => SavePdf();

    /// <summary>Closing must not strand a dirty document: every unsaved tab is asked about in turn.
    /// Closing either closes everything or nothing.
    /// <para>The first question comes only after any PDF text edit still being written has landed;
    /// until then the window stays open and keeps handling other input.</para></summary>
    async void Closing(object? _, WindowClosingEventArgs e) {
        // Close() at the end raises Closing again. This flag lets that second pass through without
        // asking a second time.
        if (closingConfirmed) return;
        if (!IsEnabled) {
            // A modal is already up on this window. Starting another would ask twice in a row.
            e.Cancel = true;
            return;
        }
        // Each tab's view is kept before the dirty check, so nothing seen on screen is lost even
        // on a close that asks nothing.
        foreach (DocTab t in tabs) KeepView(t);
        // Saving the open text editor first lets its pending edit count toward the dirty check
        // below.
        CloseTextEditor(commit: true);
        // No dirty document and no edit in flight: close without asking.
        if (pdfTextEditing is null && pdfTextWrites.IsCompleted && !tabs.Any(t => IsDirty(t, store, shown))) return;
        // The handler is async void, so Avalonia reads e.Cancel as soon as the first await yields.
        // Cancel has to be set here, before awaiting, or the window would close while the
        // questions are still pending.
        e.Cancel = true;
        // Waits for in-flight PDF text writes before the first question. The UI thread stays free
        // while it waits.
        await PdfTextIn();
        // discarded: tab -> its content marker when the discard was decided. A document that
        // changes after that decision stops the close.
        var discarded = new Dictionary<DocTab, string>();
        // The list is copied because ConfirmClose may remove tabs while it runs. A false answer
        // returns with Cancel still set, so the window and every tab stay open.
        foreach (DocTab t in tabs.ToList()) if (!await ConfirmClose(t, discarded)) return;
        // Edits that arrived while the questions were open are written before closing.
        CloseTextEditor(true);
        await PdfTextIn();
        // If any discarded document changed after its question was answered, the close is
        // abandoned and the window stays open.
        if (ChangedSinceAsked(discarded)) return;
        closingConfirmed = true;
        Close();
    }

    void Open(object? _, RoutedEventArgs __) => OpenDialog();

    void TogglePanel(object? _, RoutedEventArgs __) => ShowSide(BtnPanel.IsChecked == true);

    void AppKeyUp(object? _, KeyEventArgs e) => tools.KeyUp(e.Key);

    /// <summary>A number box read back: the typed value, or the caller's default when nothing usable is in it.</summary>
    internal static double Num(Ui.NumberBox t, double dflt) => t.Number ?? dflt;

    /// <summary>A menu item with a header, an action and an enabled state.</summary>
    internal static MenuItem Item(string header, Action act, bool on = true) {
        var item = new MenuItem { Header = header, IsEnabled = on };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>The page in slot i of the document's page list.</summary>
    PageRef Self(int i) => store.Pages[i];

    /// <summary>The id of the page a label box is for.</summary>
    string KeyOf(KeyValuePair<int, TextBox> kv) => store.Pages[kv.Key].Uid;

    bool IsLabeled(int i) => store.Pages[i].Label is not null;

    /// <summary>Run lpstat with the given arguments and return what it writes to standard output.</summary>
    internal static string Lpstat(params string[] args) {
        var si = new ProcessStartInfo("lpstat") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (string a in args) si.ArgumentList.Add(a);
        using Process p = Process.Start(si)!;
        // Output is read to the end before waiting. Waiting first could block if lpstat fills the
        // output pipe. The 10 second wait bounds only the exit after that.
        string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); return o;
    }

    /// <summary>One value as a quoted token, with its own quotes doubled.</summary>
    internal static string Tok(object? v) => "\"" + Convert.ToString(v, MainWindow.Inv)!.Replace("\"", "\"\"") + "\"";

    /// <summary>Does an image markup point at a picture with no bitmap?</summary>
    bool BrokenImage(Markup m) => m.ImageId is not null && !store.Images.ContainsKey(m.ImageId);

    /// <summary>A wrapping paragraph in the UI font, black unless another ink is given.</summary>
    internal static TextBlock Para(string t, double size = 10, bool bold = false, IBrush? ink = null, Thickness? margin = null) => new() {
        Text = t, FontFamily = Res.UiFont, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        Foreground = ink ?? Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 0, 0, 10),
    };

    /// <summary>One table cell: its text, whether it is a right-aligned value, whether it is bold, and how many columns it spans.</summary>
    internal static (string Text, bool Num, bool Bold, int Span) Cell(string t, bool num = false, bool bold = false, int span = 1) => (t, num, bold, span);

    /// <summary>A table of cells laid out left to right over star-sized columns; cells past the last column are dropped.</summary>
    internal static Grid Table(double[] cols, IBrush background, params (string Text, bool Num, bool Bold, int Span)[] cells) {
        var grid = new Grid { Background = background };
        foreach (double w in cols) grid.ColumnDefinitions.Add(new ColumnDefinition(w, GridUnitType.Star));
        int col = 0;
        foreach (var (text, num, bold, span) in cells) {
            // Cells that start past the last column are dropped silently.
            if (col >= cols.Length) break;
            var cell = new Border {
                Padding = new Thickness(3, 2, 3, 2),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                Child = new TextBlock {
                    Text = text, FontFamily = Res.UiFont, FontSize = 10, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, TextAlignment = num ? TextAlignment.Right : TextAlignment.Left,
                },
            };
            Grid.SetColumn(cell, col);
            // A span is cut to the columns left. With 4 columns, a span of 3 starting at column 2
            // becomes 2.
            Grid.SetColumnSpan(cell, Math.Max(1, Math.Min(span, cols.Length - col)));
            grid.Children.Add(cell);
            // The uncut span is added, so a cell that overran the last column ends the table at
            // the next check.
            col += span;
        }
        return grid;
    }

    void RowClick(int i) => pagesPanel.SetCurrent(i);

    void MarkupsAttached(object? _, VisualTreeAttachmentEventArgs __) => markupsList.Render();
    void LayersAttached(object? _, VisualTreeAttachmentEventArgs __) => layersPanel.Render();
    void ChestAttached(object? _, VisualTreeAttachmentEventArgs __) => chestPanel.Render();

    /// <summary>A right-button release over the page opens the context menu there.</summary>
    void PointerReleased(object? _, PointerReleasedEventArgs e) {
        if (e.InitialPressMouseButton == MouseButton.Right && ContextMenuAt(e.GetPosition(viewer.Viewport)))
            e.Handled = true;
    }

    /// <summary>
    /// Only exactly 1 is singular, so 0 reads "0 lines".
    /// </summary>
    internal static string Lines(int n) => n == 1 ? "1 line" : $"{n} lines";

    internal static string FontName(string ps) => InstalledFonts.NameOf(ps);

    /// <summary>Swallows every LibTiff warning and error.</summary>
    sealed class QuietTiff : TiffErrorHandler {
        public override void WarningHandler(Tiff tif, string method, string format, params object[] args) { }
        public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
        public override void ErrorHandler(Tiff tif, string method, string format, params object[] args) { }
        public override void ErrorHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
    }

    /// <summary>A file to combine, with its loaded PDF, thumbnail and page count.</summary>
    sealed class CombineItem { public required string Path; public Task<byte[]>? Pdf; public Bitmap? Thumb; public int Pages; public string? Error; public bool Done;
        public string Name => System.IO.Path.GetFileName(Path); }

    /// <summary>The controls of one file's card.</summary>
    sealed class CombineCard { public required Border Root, Pic; public required TextBlock Kind; public required Button Earlier, Later; }

    /// <summary>The render engine as the comparison sees it; renders come back as straight RGBA.</summary>
    private sealed class CompareEngine(EngineClient engine) : ICompareEngine {
        public async Task<RawRender?> Render(string key, RenderRequest req, int priority = 1) {
            // A result that is not a Bitmap is treated the same as no render.
            var bitmap = (await engine.Render(key, req, priority))?.Image as Bitmap;
            if (bitmap is null) return null;
            int w = bitmap.PixelSize.Width, h = bitmap.PixelSize.Height;
            (byte[] whole, bool meaningful) = BitmapBytes.Bgra(bitmap);
            for (int i = 0; i < whole.Length; i += 4) {
                byte blue = whole[i], green = whole[i + 1], red = whole[i + 2], alpha = whole[i + 3];
                // Alpha 0 is skipped to avoid dividing by zero, and 255 would be unchanged.
                // Rounding example: alpha 128 and red 64 give (16320 + 64) / 128 = 128. The Min
                // clamps a channel that exceeds its alpha.
                if (meaningful && alpha != 0 && alpha != 255) {     // unpremultiply
                    red = (byte)Math.Min(255, (red * 255 + alpha / 2) / alpha);
                    green = (byte)Math.Min(255, (green * 255 + alpha / 2) / alpha);
                    blue = (byte)Math.Min(255, (blue * 255 + alpha / 2) / alpha);
                }
                // All four bytes are read before any is written, so swapping red and blue in place
                // is safe.
                whole[i] = red; whole[i + 1] = green; whole[i + 2] = blue; whole[i + 3] = alpha;   // BGRA to RGBA
            }
            return new RawRender(w, h, whole);
        }
        public Task<LineWork> Geometry(int docId, int page, double[]? within = null) => engine.Geometry(docId, page, within);
        public Task<PageText> Text(int docId, int page) => engine.Text(docId, page);
        public Task<IReadOnlyList<PageInfo>> PageInfos(IReadOnlyList<(int docId, int from, int to)> reqs) => engine.PageInfos(reqs);
    }

    /// <summary>What this window offers the review view, and nothing more.</summary>
    private sealed class ReviewHost(MainWindow w) : IReviewHost {
        public ICompareEngine Engine { get; } = new CompareEngine(w.engine);
        public PageViewer Viewer => w.viewer;
        public Task<(int Page, double[] R)?> PickRegion(string hint) => w.PickRegion(hint);
        public List<Markup> CloudMarkups(int page, Change c, string comment, string tag) => w.RevisionClouds(page, c, comment, tag);
        public void AddMarkups(List<Markup> ms, IReadOnlyCollection<string> replacing) => w.store.AddMany(ms, replacing);
        public bool HasMarkup(string id) => w.store.Get(id) is not null;
        public Task SaveCopy(List<Markup> extra, string suffix, IReadOnlyCollection<string> without) => w.SaveCopyWith(extra, suffix, without, null);
        public bool HasSelection => w.store.SelectedIds.Count > 0;
        public string ThisName => w.shown?.Name ?? "document.pdf";
        public void Notice(string text) => w.Notice(text);
        public void ShowTab(bool show) => w.ShowCompareTab(show);
        public Task OpenSide(string title, IReadOnlyList<(int, int, int)> pages, Func<int, SidePageLink> left, Func<int, SidePageLink> right, Action onClose) =>
            w.OpenSide(title, pages, left, right, onClose);
        public void CloseSide() => w.CloseSide();
        public bool SideActive => w.SideActive;
        public PageViewer SideViewer => w.sideViewer;
        public Task<string?> SaveFileName(string name, string filter) {
            var d = new Ui.SaveFileDialog { FileName = name, Filter = filter };
            // A dismissed dialog returns null from ShowDialog, and that is treated like Cancel.
            return Task.FromResult(d.ShowDialog(w).GetValueOrDefault() ? d.FileName : null);
        }
    }

    /// <summary>Where one combined page came from: the source file, the page index in it, its rotation and its label.</summary>
    sealed record EarlierRef(int Src, int Index, int Rotate, string Label);

    /// <summary>A render already started for a page, with the key and scale it is for.</summary>
    public sealed record Predrawn(string Key, int Page, double Scale, Task<RenderResult?> Picture);

    /// <summary>A tab being dragged along the tab strip.</summary>
    sealed class TabDrag { public required DocTab Tab; public double X; public bool On; public int To = -1; }

    /// <summary>A dialog with a body of options, an OK and a Cancel button, and optional extra buttons.</summary>
    internal sealed partial class Options : DialogWindow {
        public readonly StackPanel Body = new() { Margin = new Thickness(16, 14, 16, 6), MinWidth = 380, MaxWidth = 480 };
        public Func<bool>? Valid;
        readonly StackPanel buttons;
        string? rememberKey;
        (string Key, Control Box)[] remembered = [];
        readonly Dictionary<string, Control> named = [];

        public string? Chosen { get; private set; }

        public Options(Window owner, string title, string ok) {
            Title = title;
            OwnerWindow = owner;
            var (row, okButton, _) = Buttons(ok, "Cancel");
            okButton.MinWidth = 80;
            row.Margin = new Thickness(16, 6, 16, 14);
            okButton.Click += (_, _) => {
                // A missing Valid counts as valid. A failing check leaves the dialog open with
                // nothing remembered.
                if (Valid?.Invoke() ?? true) {
                    // Remembered values are stored only on an accepted OK, never on Cancel.
                    KeepRemembered();
                    DialogResult = true;
                }
            };
            buttons = row;
            Content = new StackPanel { Children = { Body, row } };
        }

        /// <summary>An extra button left of OK; pressing it closes the dialog with its text as the choice.</summary>
        public Button Extra(string text) {
            var b = new Button { Content = text, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0), HorizontalContentAlignment = HorizontalAlignment.Center }.Cls("secondary");
            b.Click += (_, _) => {
                Chosen = text;
                DialogResult = true;
            };
            // Each extra button is inserted at the front, so the most recently added one ends up
            // leftmost.
            buttons.Children.Insert(0, b);
            return b;
        }
    }
}
