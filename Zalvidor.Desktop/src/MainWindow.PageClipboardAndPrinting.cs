/*
 * Moves sets of pages between documents by thumbnail drag or by cut, copy and paste, and sends PDF
 * bytes to each platform's printer. TakePages snapshots the chosen pages together with their
 * markups, scales, images, layers, text edits and recognised text. DragPagesStart keeps that
 * snapshot with its source tab, and DropPages or PastePages hand it to PutPages, which copies the
 * sources, opens a blank document when none is shown, gives markups new ids and inserts everything
 * through the store. SendToPrinter chooses PrintPdf on Windows, Preview on macOS and CUPS lp
 * elsewhere, while DrawOnPrinter renders pages with Pdfium onto a Windows device context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Native;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    //--- Thumbnail cut, copy and paste between documents ---

    TakenPages TakePages(IReadOnlyList<int> indices)
    {
        // dedup and ascending
        var slots = indices.Distinct().Order().ToList();
        // pos maps each original page index to its place in the taken set: taking pages 7, 2, 7
        // gives slots [2, 7] and pos {2: 0, 7: 1}.
        var refs = slots.Select(i => store.Pages[i]).ToList();
        var pos = slots.Select((x, k) => (x, k)).ToDictionary(x => x.x, x => x.k);
        // Markups on pages outside the set are dropped, and clones are renumbered to their place
        // in the set, so a markup on page 7 gets Page 1.
        var markups = store.Markups.Where(m => pos.ContainsKey(m.Page)).Select(m =>
        {
            var c = m.Clone();
            c.Page = pos[m.Page];
            return c;
        }).ToList();
        // Scales are rekeyed by place in the set, like the markups.
        var scales = slots.Where(p => store.Scales.ContainsKey(p)).ToDictionary(p => pos[p], p => store.Scales[p]);
        // Only images that a taken markup uses and the store holds are carried, each id once.
        var images = markups.Where(m => m.ImageId != null && store.Images.ContainsKey(m.ImageId))
            .DistinctBy(m => m.ImageId).ToDictionary(m => m.ImageId, m => store.Images[m.ImageId]);
        // A layer is kept only when some taken markup names it.
        var layers = store.Layers.Where(l => markups.Any(m => m.Layer == l.Name)).ToList();
        // Text edits and recognised text belong to the underlying source page, so they are matched
        // by (Src, Index) rather than by place, with OCR keyed as "src:index".
        var srcs = refs.Select(r => (r.Src, r.Index)).ToHashSet();
        var edits = store.TextEdits.Where(e => srcs.Contains((e.Src, e.Index))).ToList();
        var ocr = new Dictionary<string, List<OcrText>>();
        foreach (var (s, i) in srcs)
            if (store.OcrOf($"{s}:{i}") is { } o) ocr[$"{s}:{i}"] = o;
        return new TakenPages(refs.Select(r => (r.Src, r.Index, r.Rotate, r.Label, r.Uid)).ToList(),
            markups, scales, images, layers, new List<int>(), edits, ocr);
    }

    /// <summary>A thumbnail drag begins: remember what it grabs.</summary>
    public void DragPagesStart(IReadOnlyList<int> indices)
    {
        // An empty selection, no shown document or any index past the page count leaves the drag
        // carrying nothing.
        draggedPages = shown != null && indices.Count > 0 && indices.All(i => i < store.Pages.Count)
            ? (shown, TakePages(indices))
            : null;
    }

    public void DragPagesEnd() => draggedPages = null;

    /// <summary>A dragged set is between documents when it came from another document or another window; within one document dropping is a move.</summary>
    public bool DragIsCopy => draggedPages is { } d && d.Item1 != shown;

    /// <summary>Dropped here: out of another document or window, a copy.</summary>
    public bool DropPages(int at)
    {
        // The drag is cleared before the checks, so a drop consumes it even when refused; a drop
        // back into its own document returns false and copies nothing.
        var taken = draggedPages;
        draggedPages = null;
        if (taken is not (var src, var pages) || src == shown) return false;
        // PutPages is not awaited, so true means the copy was started, not that it finished.
        PutPages(pages, at, "Copy");
        return true;
    }

    /// <summary>Paste after the thumbnail that opened the menu, in this document or as a new one.</summary>
    public async Task PastePages(int at)
    {
        if (pageClip is not { } t)
        {
            Notice("No pages to paste: cut or copy pages first");
            return;
        }
        await PutPages(t, at, "Paste");
    }

    async Task PutPages(TakenPages t, int at, string what)
    {
        // The tab is captured before any await; null means no document is shown and the pages will
        // become a new document.
        var tab = shown;
        // Any result from CopiesOf that does not deconstruct into a triple ends the paste here.
        if (await CopiesOf(t.Pages.Select(p => new PageRef("", p.Src, p.Index, p.Rotate)).ToList(),
                "The pages could not be " + (what == "Paste" ? "pasted" : "copied")) is not var (copies, sources, _))
            return;
        // The user may switch tabs during the await: with a tab, StillShown decides; without one,
        // any document opened meanwhile cancels. Either way the copied sources are closed, since
        // nothing will own them.
        if (tab != null ? !StillShown(tab, what) : shown != null)
        {
            if (tab == null) Notice(what + " was not done: a document was opened meanwhile");
            CloseAll(sources);
            return;
        }
        if (tab == null)
        {
            // 595 by 842 points is A4 portrait.
            var res = await engine.Blank(595, 842);
            var taken = tabs.Select(x => x.Name).ToHashSet();
            var name = "Untitled.pdf";
            // Picks the first free name: Untitled.pdf, then Untitled 2.pdf, Untitled 3.pdf and so
            // on.
            for (var k = 2; taken.Contains(name); name = $"Untitled {k++}.pdf") { }
            var made = new DocTab { Name = name, Path = null, Result = res,
                Pages = res.Pages.Select(p => new ViewPage(p, res.DocId, p.Index, 0)).ToList() };
            tabs.Add(made);
            Show(made);
        }
        var doc = shown;
        // Show may still leave nothing shown, and then the copies are closed rather than leaked.
        if (doc == null)
        {
            CloseAll(sources);
            return;
        }
        // the document owns the copied sources from now on
        doc.Sources.AddRange(sources);
        var taken2 = Moved(t, copies);
        // Each pasted page gets a fresh id, taking its source and index from the set that Moved
        // returns for the copies.
        var refs = taken2.Pages.Select(p => new PageRef(Model.Markups.NewId(), p.Src, p.Index, p.Rotate, p.Label)).ToList();
        // each taken page's identity maps to its pasted copy
        var uidOf = t.Pages.Select((p, k) => (old: p.Uid, @new: refs[k].Uid)).DistinctBy(x => x.old).ToDictionary(x => x.old, x => x.@new);
        var idOf = new Dictionary<string, string>();
        var markups = taken2.Markups.Select(m =>
        {
            var c = m.Clone();
            // idOf records old to new markup ids so recognised text tied to a markup can follow it
            // below.
            c.Id = idOf[m.Id] = Model.Markups.NewId();
            if (c.Link?.Page is { } to)
            {
                // a link to a pasted page follows it; one to a page of this document stays, any other is cleared
                c.Link = uidOf.TryGetValue(to, out var inside) ? new LinkTarget { Page = inside }
                    : store.PageIndexOf(to) >= 0 ? c.Link : new LinkTarget();
            }
            return c;
        }).ToList();
        // TryAdd keeps an image already stored under the same id.
        foreach (var (k, v) in taken2.Images) store.Images.TryAdd(k, v);
        // recognised text tied to a markup follows the markup's new id
        var ocr = taken2.Ocr.ToDictionary(kv => kv.Key, kv => kv.Value.Select(l =>
            l.From != null && idOf.TryGetValue(l.From, out var f) ? l with { From = f } : l).ToList());
        // Inserts at the chosen place in an existing document, or at 0 in a new one; the last
        // argument tells the store whether the document is new.
        store.PastePages(tab != null ? at : 0, refs, markups,
            taken2.Scales.ToDictionary(kv => kv.Key, kv => kv.Value),
            taken2.TextEdits.ToList(), ocr, taken2.Layers.ToList(),
            tab == null);
        if (tab == null)
        {
            // a new document starts its history here
            store.ClearHistory();
            store.MarkSaved("");
            SyncDirty(false);
            SyncUndo();
        }
        viewer.GoToPage(tab != null ? at : 0);
        var n = refs.Count;
        // For example, one page pasted gives "1 page pasted", and three dropped into a new
        // document give "3 pages copied in as a new document".
        Notice($"{n} page{(n == 1 ? "" : "s")} {(what == "Paste" ? "pasted" : "copied in")}{(tab != null ? "" : " as a new document")}");
    }

    // Send bytes to whatever printer each OS has: native on Windows, otherwise hand the file over
    async Task<string> SendToPrinter(byte[] pdf, string title)
    {
        // Windows prints from the bytes; elsewhere they are first written to the path from
        // PrintFile.
        if (OperatingSystem.IsWindows()) return await PrintPdf(pdf, title);
        var path = PrintFile(title);
        await System.IO.File.WriteAllBytesAsync(path, pdf);
        if (OperatingSystem.IsMacOS()) return await PrintMac(path);
        return await PrintLinux(path, title);
    }

    /// <summary>
    /// Prints copies of every page of the PDF onto the device context and returns the page count of
    /// one copy; output goes into lpszOutput of the DOCINFOW.
    /// </summary>
    unsafe static int DrawOnPrinter(nint dc, byte[] pdf, string title, int copies, IProgress<string> progress, string? output = null)
    {
        // The array stays pinned while Pdfium reads it, and the document is closed in the inner
        // finally before the pin is released.
        fixed (byte* p = pdf)
        {
            var doc = Pdfium.FPDF_LoadMemDocument64(p, (nuint)pdf.Length, null);
            if (doc == 0) throw new InvalidOperationException("The pages to print could not be read");
            try
            {
                var n = Pdfium.FPDF_GetPageCount(doc);
                var cw = Win.GetDeviceCaps(dc, Win.HORZRES); // printable area size in device units
                var ch = Win.GetDeviceCaps(dc, Win.VERTRES);
                double dpiX = Win.GetDeviceCaps(dc, Win.LOGPIXELSX), dpiY = Win.GetDeviceCaps(dc, Win.LOGPIXELSY);
                var doc_info = new Win.DOCINFOW { cbSize = Marshal.SizeOf<Win.DOCINFOW>(), lpszDocName = title, lpszOutput = output };
                if (Win.StartDocW(dc, ref doc_info) <= 0) throw new InvalidOperationException("The printer could not start the print job");
                try
                {
                    // Copies are collated: every page of copy 1 prints before copy 2. With copies
                    // at 0 a job still starts and ends with no pages.
                    for (var c = 0; c < copies; c++)
                    for (var i = 0; i < n; i++)
                    {
                        progress.Report($"Printing page {i + 1} of {n}{(copies > 1 ? $" (copy {c + 1} of {copies})" : "")}…");
                        if (Win.StartPage(dc) <= 0) throw new InvalidOperationException("The printer could not start a page");
                        var page = Pdfium.FPDF_LoadPage(doc, i);
                        // A page Pdfium cannot load still uses a sheet, because StartPage and
                        // EndPage run either way.
                        if (page != 0)
                        {
                            try
                            {
                                double w = Pdfium.FPDF_GetPageWidthF(page), h = Pdfium.FPDF_GetPageHeightF(page);
                                bool rotate = (w > h) != (cw > ch); // turn the page when its orientation differs from the paper's
                                // Example: an A4 page of 595 by 842 points on a landscape area
                                // with cw 3300, ch 2550 at 300 dpi rotates, giving pdfW ≈ 3508 and
                                // pdfH ≈ 2479; scale = min(0.941, 1.029) = 0.941, so rx = 3300, ry
                                // ≈ 2332, centred at (0, 109).
                                double pdfW = (rotate ? h : w) * dpiX / 72.0, pdfH = (rotate ? w : h) * dpiY / 72.0;
                                double scale = Math.Min(cw / pdfW, ch / pdfH); // fit the page to the printable area
                                int rx = (int)Math.Round(pdfW * scale), ry = (int)Math.Round(pdfH * scale);
                                // Rotate flag 1 asks Pdfium for a quarter turn clockwise, matching
                                // the swapped width and height above.
                                Pdfium.FPDF_RenderPage(dc, page, (cw - rx) / 2, (ch - ry) / 2, rx, ry, rotate ? 1 : 0,
                                    Pdfium.FPDF_ANNOT | Pdfium.FPDF_PRINTING);
                            }
                            finally { Pdfium.FPDF_ClosePage(page); }
                        }
                        if (Win.EndPage(dc) <= 0) throw new InvalidOperationException("The printer could not finish a page");
                    }
                }
                catch
                {
                    // Any failure inside the job aborts it before the exception goes on, so no
                    // partial job is left open.
                    Win.AbortDoc(dc);
                    throw;
                }
                if (Win.EndDoc(dc) <= 0)
                    throw new InvalidOperationException("The printer could not finish the print job: it was not printed");
                // n counts pages in one copy, not sheets printed.
                return n;
            }
            finally { Pdfium.FPDF_CloseDocument(doc); }
        }
    }

    // Open in Preview with its own print dialog: AppleScript's "print with print dialog"; opening in Preview is the fallback where Automation is refused
    static async Task<string> PrintMac(string path)
    {
        // \"...\" so a path with quote marks cannot end the string early
        var text = "tell application \"Preview\"\nactivate\nprint POSIX file \"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\" with print dialog\nend tell";
        try
        {
            var info = new ProcessStartInfo("osascript", new[] { "-e", text }) { UseShellExecute = false,
                RedirectStandardError = true, CreateNoWindow = true };
            var p = Process.Start(info);
            // Waits up to 8 seconds off the UI thread. Only a finished run with a nonzero exit
            // throws; a run still going after 8 seconds counts as success.
            if (p != null && await Task.Run(() => p.WaitForExit(8000)) && p.ExitCode != 0)
                throw new InvalidOperationException(p.StandardError.ReadToEnd().Trim());
            return "Print: in Preview's print dialog";
        }
        catch (Exception e)
        {
            // Fallback chain: open the file in Preview, and if starting that throws, with whatever
            // opens the file.
            try { Process.Start(new ProcessStartInfo("open", new[] { "-a", "Preview", path }) { UseShellExecute = false }); }
            catch { Shell.Open(path); } // no Preview: whatever opens .pdf here
            return "Opened in Preview: print it there with ⌘P (" + e.Message + ")";
        }
    }

    async Task<string> PrintLinux(string path, string title)
    {
        // CupsPrinters runs on a worker thread. Null names means no CUPS and an empty list means
        // no printer; both just open the file.
        var (names, def) = await Task.Run(CupsPrinters);
        if (names == null)
        {
            Shell.Open(path);
            return "No CUPS printing here: the PDF was opened to print from your viewer";
        }
        if (names.Count == 0)
        {
            Shell.Open(path);
            return "No printer is set up: the PDF was opened to print from your viewer";
        }
        var dialog = new Options(this, "Print to", "Print");
        // The default printer is preselected only when listed, otherwise the first name.
        var printer = dialog.Named("printer", new ComboBox { ItemsSource = names, SelectedItem = def is not null && names.Contains(def) ? def : names[0], MinWidth = 260 });
        var copies = dialog.Named("copies", new TextBox { Text = "1", Width = 60 });
        // A saved paper is reused only if Papers still holds it, otherwise A4.
        var savedPaper = Zalvidor.Desktop.Ui.AppSettings.Get("pmk.printPaper") is { } p && Papers.Contains(p) ? Zalvidor.Desktop.Ui.AppSettings.Get("pmk.printPaper")! : "A4";
        var paper = dialog.Named("paper", new ComboBox { ItemsSource = Papers, SelectedItem = savedPaper, MinWidth = 120 });
        foreach (var (label, c) in new (string, Control)[] { ("Printer", printer), ("Copies", copies), ("Paper", paper) })
        {
            var row = dialog.Row();
            row.Children.Add(new TextBlock { Text = label, Width = 70, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(c);
        }
        dialog.Note("Each page is fitted to the paper.");
        dialog.Remember("printTo", ("printer", printer));
        // Copies must parse as a positive integer, with a missing text counting as 1; surrounding
        // spaces parse, and the text is trimmed before it goes to lp.
        dialog.Valid = () => int.TryParse(copies.Text ?? "1", out var k) && k > 0;
        if (!dialog.Ask()) return "Print cancelled";
        var media = (string)paper.SelectedItem!;
        // The paper is remembered once the dialog is accepted, before lp runs.
        Zalvidor.Desktop.Ui.AppSettings.Set("pmk.printPaper", media);
        var psi = new ProcessStartInfo("lp", new[] { "-d", (string)printer.SelectedItem!, "-n", copies.Text!.Trim(),
            "-t", title, "-o", "media=" + media, "-o", "fit-to-page", path })
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true };
        // Run waits up to 20 seconds; a timeout yields code 0, so it is reported as sent.
        var (code, err) = await Task.Run(delegate { return Run(Process.Start(psi)!, 20000); });
        return code == 0 ? $"Sent to {(string)printer.SelectedItem!}" : "Print failed: " + (err.Length > 0 ? err : "lp could not print it");
    }

    /// <summary>Waits for a started command, at most ms milliseconds: its exit code (0 while it still runs) and its error output.</summary>
    static (int Code, string Error) Run(Process process, int ms)
    {
        // Reading the error output starts before waiting, so the wait is not held up by a full
        // error pipe; on a timeout the read is left and (0, "") is returned.
        using (process)
        {
            var error = process.StandardError.ReadToEndAsync();
            return process.WaitForExit(ms) ? (process.ExitCode, error.Result.Trim()) : (0, "");
        }
    }
}
