/*
 * Runs two commands of the main window: OCR of scanned pages and printing. RunOcr gathers choices
 * in a dialog, reduces the chosen pages to one per source page, and skips pages that carry their
 * own text or hold text edits. It reads each remaining page one at a time, posting progress to the
 * UI thread. It then gives the results to the store of the tab in view, or to the kept state of a
 * tab in the background. Print asks for pages and whether to include markups, has the engine build
 * the PDF bytes, and sends them to the printer.
 */
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    internal async Task RunOcr()
    {
        if (shown is not { } tab) { Notice("Open a PDF first"); return; }
        // The progress bar doubles as the busy flag; the finally block below hides it again, so a
        // second run can start once this one ends.
        if (ocrProgress.IsVisible) { Notice("OCR is already reading pages"); return; }
        var total = store.Pages.Count;
        var current = viewer.CurrentPage();
        var selected = pagesPanel?.Targets() ?? [];
        var o = new Options(this, "OCR: read the text of scanned pages", "Read");
        o.Note("The text is read on this computer and put on the pages as invisible text over the scan: it can then be found, selected, copied and marked up, and is saved in the PDF. Pages with text of their own are left out.");
        o.Named("which=current", o.Radio($"Current page ({current + 1})", "which", true));
        // The "selected" choice is offered only when more than one page is selected, so
        // selectedRadio may be null.
        var selectedRadio = selected.Count > 1
            ? o.Named("which=selected", o.Radio($"Selected pages ({selected.Count})", "which")) : null;
        var allRadio = o.Named("which=all", o.Radio($"All pages ({total})", "which"));
        var areaRadio = o.Named("which=area", o.Radio("An area I draw on a page (its text shown in a window; the page is not changed)", "which"));
        var languageRow = o.Row();
        languageRow.Children.Add(new TextBlock { Text = "Language", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0) });
        var language = o.Named("lang", new ComboBox { Width = CmbThumbH });
        language.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
        language.Items.Add(new ComboBoxItem { Content = "Arabic and English", Tag = "ar" });
        language.SelectedIndex = 0;
        languageRow.Children.Add(language);
        var show = o.Named("show", o.Check("Show the text read in a window", false));
        o.Remember("ocr", ("lang", language), ("show", show));
        if (!o.Ask()) return;
        // Only the tag "ar" gives Arabic; any other tag falls back to English.
        var lang = (string?)((ComboBoxItem)language.SelectedItem!).Tag == "ar" ? OcrLang.Arabic : OcrLang.English;

        // Reading an area returns before the reader is checked, leaving OcrArea to handle its own
        // availability.
        if (areaRadio.IsChecked == true) { await OcrArea(lang); return; }
        var (read, why) = Reader();
        if (read is null) { Notice("OCR is not available: " + why); return; }
        List<int> order;
        if (allRadio.IsChecked == true) order = [.. Enumerable.Range(0, total)];
        else if (selectedRadio?.IsChecked == true) order = selected.ToList();
        else order = [current];
        // Pages sharing a source and index are read once. For example, if order is [2, 5] and both
        // show the same source page, the group keeps only 5, the last.
        var todo = order.GroupBy(p => store.Pages[p].Src + ":" + store.Pages[p].Index).Select(g => g.Last()).ToList();
        var drawn = todo.Select(p => (p, Pdf: store.Pages[p], PicturesOn(p))).ToList();
        var edited = store.TextEdits.Select(e => (e.Src, e.Index)).ToHashSet();
        ocrCancel = new CancellationTokenSource();
        var cancel = ocrCancel.Token;
        var readByPage = new Dictionary<string, List<OcrText>>();
        var skipped = 0; var failWhy = "";
        ShowProgress("Preparing…", 0);
        try
        {
            for (var k = 0; k < todo.Count; k++)
            {
                // The tab captured at the start is checked, so switching tabs lets the run go on,
                // but closing the tab ends it.
                if (cancel.IsCancellationRequested || !tabs.Contains(tab)) break;
                var (i, pdf, images) = drawn[k];
                // A page is skipped when TextKind reports an Own count above 20, or when it has
                // text edits.
                if ((await engine.TextKind(pdf.Src, pdf.Index)).Own > 20 || edited.Contains((pdf.Src, pdf.Index)))
                {
                    skipped++; continue;   // keep its own words; what you have put on it is worth more
                }
                // Reports come from the reading thread, and can land after the bar has closed.
                void progress(double fraction, string stage) => Dispatcher.UIThread.Post(() =>
                {
                    // Posts can arrive after the finally block hid the bar, and this check keeps
                    // them from showing it again.
                    if (ocrProgress.IsVisible)
                        ShowProgress("Page " + (i + 1) + ", " + (k + 1) + " of " + todo.Count + ": " + stage, (k + fraction) / todo.Count);
                });
                progress(0, "preparing…");
                try
                {
                    var found = await ReadPage(read, pdf.Src, pdf.Index, images, lang,
                        new OcrReader.Progress((stage, done, all) => progress(all > 0 ? (double)done / all : 0, stage)), cancel);
                    if (cancel.IsCancellationRequested) break;   // a little finished, never half a page
                    NeedOcrFont(found);
                    // Uses the same "Src:Index" key as the grouping above, and placeOf relies on
                    // it to name pages later.
                    readByPage[pdf.Src + ":" + pdf.Index] = found;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { failWhy = ex.Message; break; }   // one bad page does not lose the ones read
            }
        }
        finally { ocrProgress.IsVisible = false; }
        var cancelled = cancel.IsCancellationRequested;
        // When the tab has closed, the text read so far is dropped.
        if (!tabs.Contains(tab)) { Notice("OCR of " + tab.Name + " was stopped: it is no longer open in this window"); return; }
        var inBackground = shown != tab;
        // For a background tab, a fresh MarkupStore loads the kept state, takes the OCR text, and
        // its state is stored back. If the tab has no kept state, the text is not applied.
        if (readByPage.Count > 0)
        {
            // the tab in view takes the text at once; a tab in the background takes it into its kept state
            if (!inBackground) store.SetOcr(readByPage);
            else if (tab.State is { } state) { var m = new MarkupStore(); m.UseState(state); m.SetOcr(readByPage); tab.State = m.TakeState(); RenderTabs(); }
        }
        var lines = readByPage.Values.Sum(l => l.Count);
        // Only the non-empty parts are joined, for example "3 page(s) read: 40 line(s) of text · 1
        // with text of their own left out".
        Notice(string.Join(" · ", new[] { readByPage.Count > 0 ? readByPage.Count + " page(s) read: " + lines + " line(s) of text" : "No page read",
                skipped > 0 ? skipped + " with text of their own left out" : "", cancelled ? "cancelled" : "",
                failWhy.Length > 0 ? "stopped: " + failWhy : "" }.Where(x => x.Length > 0))
            + (inBackground ? " (in " + tab.Name + ")" : ""));
        if (show.IsChecked == true && readByPage.Count > 0)
        {
            // Maps each "Src:Index" key back to its first position in the page list, so the
            // headings show window page numbers.
            var placeOf = drawn.GroupBy(t => t.Pdf.Src + ":" + t.Pdf.Index).ToDictionary(g => g.Key, g => g.First().p);
            ShowTextWindow("Text read from " + readByPage.Count + " page(s)", string.Join("\n\n", readByPage.Select(kv =>
                "— page " + (placeOf[kv.Key] + 1) + " —\n" + TextOf(kv.Value))));
        }
    }

    /// <summary>Lines read by OCR as plain text, one a line.</summary>
    static string TextOf(IEnumerable<OcrText> lines) => string.Join("\n", lines.Select(l => l.Text));

    internal async Task Print()
    {
        if (shown is null) return;
        var o = new Options(this, "Print", "Print…");
        // PageChoice returns a function that yields null while the typed pages are not valid.
        var (pagesOf, _) = PageChoice(o);
        var marks = new CheckBox
        {
            Content = "Print markups" + (store.Markups.Any(m => !store.IsVisible(m)) ? " (hidden ones are left out)" : ""),
            IsChecked = true, Margin = new Thickness(0, 6, 0, 0)
        };
        o.Body.Children.Add(marks);
        o.Remember("print", ("marks", marks));
        // Keeps the dialog open with a message until the page text gives a valid set of pages.
        o.Valid = () =>
        {
            if (pagesOf() is not null) return true;
            MessageBox.Show(o, $"Enter pages from 1 to {store.Pages.Count}, e.g. 1-3, 5", "Print", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        };
        if (o.ShowDialog() != true) return;
        var pages = pagesOf();
        try
        {
            Hint("Preparing to print…");
            var withMarkups = marks.IsChecked == true;
            var request = SaveRequestOf(shown);
            // Hidden markups are left out; without markups, the list is emptied so the engine gets
            // none.
            request.Markups = withMarkups ? request.Markups.Where(store.IsVisible).ToList() : [];
            if (withMarkups) request.Fonts = UsedFonts(out _);
            // Flatten burns the markups into the pages, while Extract only copies the chosen
            // pages.
            var bytes = withMarkups
                ? await engine.Flatten(shown.Result!.DocId, request, pages, true)
                : await engine.Extract(shown.Result!.DocId, request, pages);
            Notice(await SendToPrinter(bytes, BaseName));
        }
        catch (Exception ex) { Notice("Print failed: " + ex.Message); }
        finally
        {
            // Resets the hint only if it still shows the preparing message, so any hint set in the
            // meantime stays.
            if (HintText.StartsWith("Preparing", StringComparison.Ordinal)) Hint("Ready");
        }
    }
}
