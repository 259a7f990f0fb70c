using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Office;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window
{
    public async Task SummaryWorkbook(string by, bool withPictures, bool shownOnly, string to)
    {
        var (all, keys, groups) = Grouped(by, shownOnly);
        // The first letter of by is capitalised. An empty by throws here.
        string title = char.ToUpperInvariant(by[0]) + by[1..];
        var sum = new List<List<object?>> { new() { title, "Subject", "Markups", "Total", "Unit" } };
        var bold = new List<int>();
        foreach (var k in keys)
            foreach (var (unit, n, total, unitLabel) in TotalsOf(groups[k]))
                sum.Add(new List<object?> { k, unit, (double)n, total is { } t ? Fixed4(t) : null, unitLabel });
        // This records the zero-based row index of the "All" row about to be added. Row 0 is the
        // header.
        bold.Add(sum.Count);
        sum.Add(new List<object?> { "All", null, (double)all.Count, null, null });
        foreach (var (unit, n, total, unitLabel) in TotalsOf(all))
            sum.Add(new List<object?> { "All", unit, (double)n, total is { } t ? Fixed4(t) : null, unitLabel });
        var head = new List<object?> { "Page", "Number", "Subject", "Type", "Measurement",
            "Quantity", "Unit", "Volume", "Volume unit", "Text", "Comment", "Replies", "Author",
            "Status", "Status by", "Layer", "Locked", "Created", "Modified" };
        var list = new List<List<object?>> { head };
        foreach (var m in all)
        {
            var q = QuantityOf(m);
            var v = VolumeOf(m);
            list.Add(new List<object?>
            {
                (double)(m.Page + 1), m.Seq ?? "", m.Subject, Model.Markups.DefaultSubject(m.Type),
                Zalvidor.Model.Measure.MeasurementOf(m, store.ScaleOf(m)),
                q is { } qq ? Fixed4(qq.Item1) : null, q is { } qq2 ? qq2.Item2 : null,
                v is { } vv2 ? Fixed4(vv2.Item1) : null, v is { } vv3 ? vv3.Item2 : null,
                m.Text, m.Comment, RepliesText(m), m.Author,
                m.Status is { } st ? st.ToString() : "", m.StatusBy ?? "", m.Layer ?? "",
                m.Locked == true ? "yes" : "",
                m.Created, m.Modified,
            });
        }
        // an image markup has its cut-out at the end of its own row
        var ids = all.Select(m => m.Id).ToList();
        Dictionary<string, SheetPicture>? pics = null;
        if (withPictures)
        {
            pics = await MarkupPictures(Clone.Deep(all));
            // A null result ends the export without writing a file.
            if (pics == null)
                return;
        }
        Hint("Ready");
        if (pics != null) head.Add("Picture");
        // There is one width per column of head, 19 in all. The Picture column adds a 20th.
        var widths = new List<double> { 6, 10, 24, 12, 16, 10, 7, 10, 8, 24, 30, 30, 14, 11, 14, 14, 7, 22, 22 };
        if (pics != null) widths.Add(36);
        // Rows in ids match the Markups rows. Row i + 1 skips the header, and the picture goes in
        // the last column. Markups without a picture are dropped.
        var sheetPics = pics == null ? null : ids.Select((id, i) => pics.TryGetValue(id, out var p)
            ? p with { Row = i + 1, Col = head.Count - 1 } : null).OfType<SheetPicture>().ToList();
        var xlsx = OfficeFiles.Xlsx([
            new Sheet("Summary", sum, [22, 26, 10, 14, 8], bold),
            new Sheet("Markups", list, widths, null, sheetPics)
        ]);
        await WriteFile(to, xlsx);
        Notice($"Summary saved: {ids.Count} markup(s) in {keys.Count} group(s){(sheetPics != null ? $", {sheetPics.Count} picture(s)" : "")}");
    }

    // The on-screen version of the summary, used only to take a picture of it: one table body per group with
    // that group's count, and the group totals across every markup at the end
    public List<Control> SummaryReport(string by, bool shownOnly)
    {
        var (all, keys, groups) = Grouped(by, shownOnly);
        var blocks = new List<Control>
        {
            Para("Markup summary", 20, true, null, new Thickness(0, 0, 0, 2)),
            Para($"{shown?.Name} · {all.Count} markup{(all.Count == 1 ? "" : "s")} · {DateTime.Now.ToString("g", System.Globalization.CultureInfo.CurrentCulture)}",
                10, false, Brushes.Gray)
        };
        // These are relative widths for the 7 columns.
        double[] colWidths = [0.5, 1.6, 1.2, 3, 1.2, 0.9, 0.9];
        foreach (var k in keys)
        {
            blocks.Add(Para($"{k} ({groups[k].Count})", 13, true, null, new Thickness(0, 14, 0, 4)));
            blocks.AddRange(SummaryBodies(groups[k]));
        }
        // a second block under the subjects: two loose "All" tables, one under each other with nothing
        // between, would read as one table and the subject in each row would be mistaken for its group
        if (keys.Count > 1)
        {
            blocks.Add(Para("All markups", 13, true, null, new Thickness(0, 14, 0, 4)));
            double[] allWidths = [1, 1, 1, 1, 1, 1, 1];
            var totals = SummaryTotals(allWidths, all).ToList();
            // With nothing measured, a placeholder row spanning all 7 columns stands in for the
            // totals.
            if (totals.Count == 0)
                blocks.Add(Table(allWidths, null, Cell("Nothing measured", false, false, 7)));
            blocks.AddRange(totals);
        }
        return blocks;

        /// <summary>
        /// Only totals that have a value get a row. The spans 2 + 1 + 4 cover the seven header
        /// columns.
        /// </summary>
        IEnumerable<Grid> SummaryTotals(double[] cols, List<Markup> l) =>
            TotalsOf(l).Where(t => t.Item3.HasValue).Select(t => Table(cols, null, new[]
            {
                Cell($"Total {t.Item1} ({t.Item2})", false, true, 2),
                Cell(FmtQty(t.Item3!.Value, t.Item4) + " " + t.Item4, true, true, 1),
                Cell("", false, false, 4)
            }));

        IEnumerable<Control> SummaryBodies(List<Markup> l)
        {
            yield return Table(colWidths, new SolidColorBrush(Color.FromRgb(238, 241, 245), 1), new[]
            {
                Cell("Page", false, true, 1), Cell("Subject", false, true, 1), Cell("Measurement", true, true, 1),
                Cell("Comment / text", false, true, 1), Cell("Author", false, true, 1), Cell("Status", false, true, 1),
                Cell("Layer", false, true, 1)
            });
            foreach (var c in l)
            {
                // Text, comment and replies are joined with blank parts left out, and each reply
                // is marked with ↳ and its author.
                string text = string.Join("\n", new[] { c.Text, c.Comment }
                    .Concat((c.Replies ?? new List<Reply>()).Select(r => "↳ " + r.Author + ": " + r.Text))
                    .Where(x => x.Trim().Length > 0));
                yield return Table(colWidths, null, new[]
                {
                    Cell((c.Page + 1).ToString(Inv), false, false, 1),
                    Cell(c.Subject, false, false, 1),
                    Cell(Zalvidor.Model.Measure.MeasurementOf(c, store.ScaleOf(c)), true, false, 1),
                    Cell(text, false, false, 1),
                    Cell(c.Author, false, false, 1),
                    Cell(c.Status?.ToString() ?? "", false, false, 1),
                    Cell(c.Layer ?? "", false, false, 1)
                });
            }
            foreach (var total in SummaryTotals(colWidths, l))
                yield return total;
        }
    }

    // the report's paper: A4 where the region is metric, Letter otherwise, at 96 pixels an inch
    static (double W, double H) ReportPaper()
    {
        // There are 96/25.4 pixels per millimetre, so A4 is about 793.7 × 1122.5 px and Letter is
        // 816 × 1056 px.
        const double mm = 96.0 / 25.4;
        var a4 = RegionInfo.CurrentRegion.IsMetric;
        return a4 ? (210 * mm, 297 * mm) : (8.5 * 96, 11 * 96);
    }

    // lays the blocks out on pages of that paper in reading order, a block staying whole on one page.
    // Each page is drawn separately afterwards
    static List<RenderTargetBitmap> ReportPages(List<Control> blocks, double w, double h, double scale = 2)
    {
        const double margin = 36;   // three eighths of an inch
        var width = w - 2 * margin;
        var bodyH = h - 2 * margin;
        var lefts = new List<List<Control>>();
        var left = new List<Control>();
        double usedH = 0;
        foreach (var b in blocks)
        {
            b.Measure(new Size(width, double.PositiveInfinity));
            var bh = b.DesiredSize.Height;
            // The left.Count check puts a block taller than the page alone on a new page instead
            // of leaving an empty page before it; ClipToBounds then cuts off what does not fit.
            if (left.Count > 0 && usedH + bh > bodyH)
            {
                lefts.Add(left);
                left = [];
                usedH = 0;
            }
            left.Add(b);
            usedH += bh;
        }
        // There is always at least one page, even with no blocks, so pages[0] in ScriptReportXps
        // exists.
        if (left.Count > 0 || lefts.Count == 0) lefts.Add(left);
        var pages = new List<RenderTargetBitmap>();
        foreach (var ls in lefts)
        {
            var stack = new StackPanel();
            foreach (var c in ls) stack.Children.Add(c);
            var page = new Border { Background = Brushes.White, Padding = new Thickness(margin), Width = w, Height = h, Child = stack, ClipToBounds = true };
            page.Measure(new Size(w, h));
            page.Arrange(new Rect(0, 0, w, h));
            // At scale 2, A4's 793.7 px width renders as 1588 pixels at 192 dpi.
            var bmp = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)), new Vector(96 * scale, 96 * scale));
            bmp.Render(page);
            pages.Add(bmp);
            // This detaches the blocks from the page's panel, so they have no parent and can be
            // placed again.
            stack.Children.Clear();
        }
        return pages;
    }

    Task<byte[]> PagesPdf(IEnumerable<Bitmap> pages, double w)
        => engine.PicturesPdf(pages.Select(p => new PictureSource(false, Encode(p, true), p.PixelSize.Width * 96.0 / w)).ToList());

    async Task<byte[]> ReportPdf(List<Control> blocks, double w, double h)
    {
        var pages = ReportPages(blocks, w, h);
        try
        {
            return await PagesPdf(pages, w);
        }
        finally
        {
            // The bitmaps are disposed even when building the PDF fails.
            foreach (var p in pages) p.Dispose();
        }
    }

    // writes the report on A4 as a PDF at the path and its first page as a PNG beside it; returns the page count
    public int ScriptReportXps(string by, string path)
    {
        // A4 is always used here, whatever the region.
        const double w = 210 * 96 / 25.4, h = 297 * 96 / 25.4;
        var pages = ReportPages(SummaryReport(by, false), w, h);
        try
        {
            var pdf = Ui.Sync.Wait(PagesPdf(pages, w));
            if (File.Exists(path)) File.Delete(path);
            File.WriteAllBytes(path, pdf);
            File.WriteAllBytes(Path.ChangeExtension(path, ".png"), Encode(pages[0], true));
            return pages.Count;
        }
        finally
        {
            foreach (var p in pages) p.Dispose();
        }
    }

    // Saves run one after another: each waits for the save or open queued ahead of it. The tab saved is
    // the one shown when the save was asked for
    public Task<bool> SavePdf(bool @as = false, string? to = null)
    {
        // The shown tab is captured now, since another tab may be shown before this save's turn
        // comes.
        var asked = shown;
        // ContinueWith runs whether the earlier work succeeded or failed, so one failed save does
        // not block later ones. Unwrap gives a task that ends when SavePdfNow itself ends, not
        // when it starts.
        var done = fileWork.ContinueWith(_ => SavePdfNow(@as, asked, to),
            TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        // Each later save chains onto this one, so they run in the order they were asked for.
        fileWork = done;
        return done;
    }

    async Task<bool> SavePdfNow(bool @as, DocTab? asked, string? to)
    {
        // a pending PDF text edit is written first
        if (pdfTextEditing != null || !pdfTextWrites.IsCompleted)
            await ClosePdfTextEditor(true);
        // the tab asked for is no longer the one shown: it is not saved
        if (asked == null || asked != shown)
        {
            if (asked != null && tabs.Contains(asked)) Notice($"{asked.Name} was not saved: another tab was shown before its turn came. Save it again");
            return false;
        }
        // an open text box is committed first, so the markup saved holds what was typed
        CloseTextEditor(true);
        try
        {
            var tab = asked;
            var snap = store.Snap();
            var req = SaveRequestOf(tab);
            var missing = req.Markups.Count(m => m.ImageId != null && !req.Images.ContainsKey(m.ImageId));
            var note = missing > 0 ? $"; {missing} image markup(s) had no picture and were left out" : "";
            req.Fonts = UsedFonts(out var fontNote);
            if (fontNote.Length > 0) note += "; " + fontNote;
            Hint("Saving…");
            var sw = Stopwatch.StartNew();
            var bytes = await engine.Save(tab.Result!.DocId, req);
            // This is checked after the await, since tabs can be closed while the engine writes.
            if (!tabs.Contains(tab))
            {
                // the tab was closed while the engine was writing: the bytes belong to a document nobody keeps
                Hint("Save cancelled: the document was closed while saving");
                return false;
            }
            var path = to;
            bool over = false, replace = false;
            // An explicit path wins. Save As, or a document with no path yet, goes to the dialog.
            if (path == null && !@as && tab.Path != null)
            {
                // saving over the file it was opened from: ask first if it has changed on disk since
                path = tab.Path;
                over = true;
                if (ChangedOnDisk(tab))
                {
                    var choice = Ui.MessageBox.Choose(this,
                        $"{tab.Name} has changed on disk since you opened it.",
                        "Another window or program has saved it since. Replacing it loses those changes; Save As keeps both.",
                        "Changed on disk", ["Save As…", "Replace it", "Cancel"]);
                    // The indices follow the button list: 0 is Save As, 1 is Replace, 2 is Cancel.
                    if (choice == 2) { Hint("Ready"); return false; }
                    if (choice == 0) { path = null; over = false; }
                    else replace = true;
                }
            }
            if (path == null)
            {
                var dlg = new Ui.SaveFileDialog
                {
                    Filter = "PDF files (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    FileName = tab.Path != null ? tab.Name : Path.GetFileNameWithoutExtension(tab.Name) + "-markup.pdf",
                    InitialDirectory = tab.Path != null ? Path.GetDirectoryName(tab.Path) : null
                };
                if (dlg.ShowDialog(this) != true) { Hint("Ready"); return false; }
                path = dlg.FileName!;
            }
            // Save As onto a file another open document has would put markups into a document that was not asked for
            {
                var full = Path.GetFullPath(path);
                var elsewhere = OpenIn(full);
                // Saving onto the file this same tab already has is allowed.
                if (elsewhere is { } open && open.Item2 != tab)
                {
                    Hint("Ready");
                    var place = open.Item1 != this ? "another window" : "another tab";
                    Ui.MessageBox.Show(this, $"{open.Item2.Name} is open in {place}.\n\nClose it there first, or save under another name.",
                        "Open in " + place, Ui.MessageBoxButton.OK, Ui.MessageBoxImage.Warning);
                    return false;
                }
            }
            // The check and the write both happen under the file's save lock, so two saves cannot both pass
            // the timestamp check and then write over each other
            await using (var fileLock = await SaveLock(Path.GetFullPath(path)))
            {
                // This is checked again under the lock, because another writer may have saved
                // since the first check. If the user already chose to replace, the check is
                // skipped.
                if (over && !replace && ChangedOnDisk(tab))
                {
                    Hint("Ready");
                    Ui.MessageBox.Show(this, $"{tab.Name} was saved by another window or program just now, so it was not replaced.\n\nSave again to choose what to do.",
                        "Changed on disk", Ui.MessageBoxButton.OK, Ui.MessageBoxImage.Warning);
                    return false;
                }
                await WriteFile(path, bytes);
                // The stamp is taken after our own write, so the next save over this file does not
                // count that write as a change on disk.
                tab.Stamp = StampOf(Path.GetFullPath(path));
            }
            // The tab may no longer be the one shown after the awaits above. In that case its
            // stored record is marked saved instead of the live store.
            if (tab == shown) store.MarkSaved(snap);
            else if (tab.State != null) tab.State = tab.State with { Saved = snap };
            tab.Path = Path.GetFullPath(path);
            AddRecent(tab.Path);
            tab.Name = Path.GetFileName(path);
            if (tab == shown) Title = $"{tab.Name} — Yet Another PDF";
            RenderTabs();
            // Forced, because the name and saved state change even when the dirty flag stays the
            // same.
            SyncDirty(force: true);
            // The size uses integer division, so 1500 bytes shows as 1 KB.
            Hint($"Saved {tab.Name} ({bytes.Length / 1024} KB) in {sw.Elapsed.TotalMilliseconds:F0} ms{note}");
            return true;
        }
        catch (Exception e)
        {
            Hint("Ready");
            Ui.MessageBox.Show(this, "Save failed: " + e.Message, "ZALVIDOR",
                Ui.MessageBoxButton.OK, Ui.MessageBoxImage.Warning);
            return false;
        }
    }

    // A destination that another open document has is refused
    bool FreeToWrite(string path, string what)
    {
        var elsewhere = OpenIn(Path.GetFullPath(path));
        if (elsewhere == null) return true;
        var (win, other) = elsewhere.Value;
        var place = win != this ? "another window" : other == shown ? "this tab" : "another tab";
        Hint("Ready");
        Ui.MessageBox.Show(this, $"{other.Name} is open in {place}: the {what} was not saved over it.\n\nSave the {what} under another name.",
            "Open in " + place, Ui.MessageBoxButton.OK, Ui.MessageBoxImage.Warning);
        return false;
    }

    // Writes to a temporary file and moves it over the target, so the target is never half written.
    // A read-only file is refused
    static async Task WriteFile(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        // The temporary file sits beside the target, so the move is a rename on the same volume.
        // The process id keeps two copies of the program from sharing one temporary file.
        var temp = $"{full}.{Environment.ProcessId}.saving";
        UnixFileMode? mode = null;
        if (!OperatingSystem.IsWindows() && File.Exists(full))
        {
            try
            {
                // opened for writing only, to tell a read-only file apart
                using (new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
            }
            catch (UnauthorizedAccessException)
            {
                throw new IOException(Path.GetFileName(full) + " is read-only: save it under another name");
            }
            // The mode is read before the temporary file is created, because that file gets
            // default permissions.
            mode = File.GetUnixFileMode(full);
        }
        try
        {
            await File.WriteAllBytesAsync(temp, bytes);
            // before the replace, so the file keeps its permissions
            if (mode is { } m && !OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, m);
            File.Move(temp, full, overwrite: true); // atomic
        }
        catch
        {
            // A failed cleanup is ignored so that the original exception is the one rethrown.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    // A lock file beside the target, held while saving, so saves from these windows and other copies of the
    // program take turns; other programs are checked by the timestamps in SavePdfNow
    static async Task<FileStream> SaveLock(string path)
    {
        var lk = path + ".zalvidor-lock";
        for (int tries = 0; ; tries++)
        {
            // FileShare.None is what makes this exclusive. DeleteOnClose removes the lock file
            // when the stream is disposed. After 200 waits of 50 ms, about 10 s, the IOException
            // escapes and SavePdfNow reports the save as failed.
            try { return new FileStream(lk, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) when (tries < 200) { await Task.Delay(50); } // a save is quick; never forever
        }
    }

    static bool ChangedOnDisk(DocTab t)
    {
        // A tab with no path, no stamp, or no stamp readable now is never treated as changed.
        if (t.Path != null && t.Stamp is { } seen && StampOf(t.Path) is { } now)
            return now.Item1 != seen.Item1
                || Math.Abs((now.Item2 - seen.Item2).TotalMilliseconds) > 1; // Linux file times are not exact enough to compare
        return false;
    }

    SaveRequest SaveRequestOf(DocTab tab) => SaveRequests.Of(store, tab.Name, tab.OpenedBookmarks, ocrFont);

    // the font files of the fonts the markups and text edits use; the note says which could not be embedded
    Dictionary<string, byte[]> UsedFonts(out string note)
    {
        Ui.FontLook.List();
        var names = store.Markups.Select(m => m.Style.Font).OfType<string>()
            .Concat(store.TextEdits.Select(e => e.Font).OfType<string>()).Distinct().ToList();
        var (fonts, refused) = Zalvidor.Fonts.InstalledFonts.Bytes(names);
        // Names that were neither found nor refused are fonts not installed here.
        var gone = names.Where(n => !fonts.ContainsKey(n) && !refused.Contains(n))
            .Select(Zalvidor.Fonts.InstalledFonts.NameOf).ToList();
        refused = refused.Select(Zalvidor.Fonts.InstalledFonts.NameOf).ToList();
        var notes = new List<string>();
        if (gone.Count > 0) notes.Add($"Font{(gone.Count > 1 ? "s" : "")} {string.Join(", ", gone)} not available here");
        if (refused.Count > 0) notes.Add(string.Join(", ", refused) + " " + (refused.Count > 1 ? "don't" : "doesn't") + " allow embedding in documents");
        note = notes.Count > 0 ? string.Join("; ", notes) + ": saved as Helvetica" : "";
        return fonts;
    }

    void SyncDirty(bool force = false)
    {
        bool dirty = shown != null && store.Dirty;
        BtnSave.IsEnabled = shown != null;
        // The tabs are redrawn only when the dirty state changed, unless forced.
        if (dirty == shownDirty && !force) return;
        shownDirty = dirty;
        RenderTabs();
    }

    public void CloseWithoutAsking()
    {
        // The loop runs over a copy, so it is unaffected if closing a window changes the list.
        foreach (var w in windows.ToList())
        {
            w.closingConfirmed = true;
            w.Close();
        }
    }

    // the store's flag is the truth for the tab on show, but its record is only brought back to date
    // when the tab is switched away from: the flag seen here is the one from the last switch
    static bool IsDirty(DocTab t, MarkupStore store, DocTab? shown)
        => t != shown ? t.State?.Dirty == true : store.Dirty;
}
