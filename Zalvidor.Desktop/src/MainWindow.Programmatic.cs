namespace Zalvidor.Desktop;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;

/// <summary>
/// Programmatic export and import.
/// </summary>
public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>The given pages as page pictures (<c>fmt=pictures</c>: PNG with
    /// <paramref name="png"/> set, JPEG otherwise, one file per page in the folder
    /// <paramref name="to"/>), as an editable Word document converted by Microsoft Word
    /// (<c>word-editable</c>), as a Word or PowerPoint file of page pictures (<c>word</c>,
    /// <c>powerpoint</c>), or else as a workbook holding one sheet of text per page.</summary>
    public async Task ExportOfficeAsync(IReadOnlyList<int> pages, string to, double dpi, string fmt, bool png, bool withMarkups)
    {
        var baseName = BaseName;
        // Distinct keeps a page listed twice from making ToDictionary throw on a duplicate key.
        // Each page index gets one name for its file or sheet.
        var nameOf = pages.Distinct().ToDictionary(i => i, PageName);
        try
        {
            if (fmt == "pictures")
            {
                var names = new List<string>();
                await PagePictures(pages, withMarkups, dpi, png, "Exporting", async (page, picture) =>
                {
                    var file = Path.Combine(to, $"{nameOf[page]}.{(png ? "png" : "jpg")}");
                    await File.WriteAllBytesAsync(file, picture.Data);
                    names.Add(Path.GetFileName(file));
                });
                Notice($"{names.Count} picture(s) saved in {to}");
                return;
            }
            if (fmt == "word-editable")
            {
                Hint("Microsoft Word is converting the pages…");
                var req = SaveRequestOf(shown!);
                req.Fonts = UsedFonts(out _);
                // Without markups the list is emptied, so none reach Word.
                req.Markups = withMarkups ? req.Markups.Where(m => store.IsVisible(m)).ToList() : [];
                byte[] bytes = withMarkups
                    ? await engine.Flatten(shown!.Result!.DocId, req, pages, only: true)
                    : await engine.Extract(shown!.Result!.DocId, req, pages);
                var editable = await OfficeBridge.PdfToWord(bytes);
                await WriteFile(to, editable);
                Notice("Word document saved (made by Microsoft Word: check its layout)");
                return;
            }
            if (fmt is "word" or "powerpoint")
            {
                // Office files always get PNG pictures, whatever png says.
                var slides = await PagePictures(pages, withMarkups, dpi, true, "Exporting");
                var doc = fmt == "word" ? Zalvidor.Office.OfficeFiles.Docx(slides, baseName)
                                        : Zalvidor.Office.OfficeFiles.Pptx(slides, baseName);
                await WriteFile(to, doc);
                Notice($"{(fmt == "word" ? "Word document" : "Presentation")} saved: {slides.Count} page(s)");
                return;
            }
            var opened = await SavedCopy(withMarkups: false);
            var sheets = new List<Zalvidor.Office.Sheet>();
            // The saved copy is closed in the finally below, even when reading text fails.
            try
            {
                for (var si = 0; si < pages.Count; si++)
                {
                    var page = pages[si];
                    // Pages are zero-based, so one is added for display.
                    Hint($"Exporting: page {page + 1} ({si + 1} of {pages.Count})…");
                    var text = await engine.Text(opened.DocId, page);
                    var rows = Zalvidor.Office.OfficeFiles.TextGrid(text.Text, text.Boxes, opened.Pages[page].Matrix);
                    // With no rows there are no columns, which avoids Max on an empty sequence.
                    var cols = rows.Count > 0 ? rows.Max(r => r.Count) : 0;
                    // Each column is as wide, in characters, as its longest text (Excel takes at most 255).
                    var widths = Enumerable.Range(0, cols).Select(c => (double)Math.Min(255, rows.Max(r => c < r.Count ? r[c].ToString()!.Length : 0) + 1)).ToList();
                    var name = nameOf[page];
                    // The first row is a title. A page with no text still gets a sheet holding
                    // just a note.
                    List<List<object>> cells = rows.Count > 0
                        ? [[$"{name} — {baseName}"], .. rows]
                        : [[$"{name}: no text on this page (scanned? read it with OCR first)"]];
                    // Excel limits sheet names to 31 characters, and 28 stays under that.
                    sheets.Add(new Zalvidor.Office.Sheet(name.Length > 28 ? name[..28] : name, cells, widths));
                }
            }
            finally { engine.Close(opened.DocId); }
            await WriteFile(to, Zalvidor.Office.OfficeFiles.Xlsx(sheets));
            Notice($"Workbook saved: {sheets.Count} sheet(s)");
        }
        catch (Exception ex) { Notice("Export failed: " + ex.Message); }
    }

    /// <summary>Bakes the markups into copies of the given pages and saves the result to
    /// <paramref name="to"/>. With <paramref name="shownOnly"/> clear every markup is burned
    /// in; with it set only the markups the canvas currently shows go into the copy.</summary>
    public async Task FlattenAsync(IReadOnlyList<int> pages, string to, bool shownOnly)
    {
        try
        {
            var req = SaveRequestOf(shown!);
            req.Fonts = UsedFonts(out _);
            if (shownOnly)
                req.Markups = req.Markups.Where(m => store.IsVisible(m)).ToList();
            if (FreeToWrite(to, "flattened copy"))
            {
                var bytes = await engine.Flatten(shown!.Result!.DocId, req, pages, only: false);
                // The target is checked again after the awaited flatten, so the write happens only
                // if it is still free then.
                if (FreeToWrite(to, "flattened copy"))
                {
                    await WriteFile(to, bytes);
                    Notice($"Saved {Path.GetFileName(to)} ({bytes.Length / 1024} KB): the markups are part of its pages");
                }
            }
        }
        catch (Exception ex) { Notice("Flatten failed: " + ex.Message); }
    }

    /// <summary>Pulls the markups of a markups JSON file into the open document, with the
    /// images carried inside it, its layers and its page scales. With no
    /// <paramref name="path"/> the file is picked in a dialog.</summary>
    public async Task ImportMarkupsAsync(string? path)
    {
        var tab = shown;
        if (tab == null) return;
        if (path == null)
        {
            var dialog = new Ui.OpenFileDialog { Filter = "Markups (*.json)|*.json|All files|*.*" };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            path = dialog.FileName;
        }
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(path));
            // The parse is awaited, so the tab may have changed. Stop before touching the store
            // unless it is still shown.
            if (!StillShown(tab, "Import")) return;
            var root = doc.RootElement;
            // This is caught below and shown as "Import failed".
            if (!root.TryGetProperty("markups", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new InvalidDataException("no markups array");
            var pageCount = store.Pages.Count;
            // Entries that Json.Markup turns into null are dropped, so the count reported below
            // covers only accepted markups.
            var incoming = arr.EnumerateArray().Select(j => Json.Markup(j, pageCount)).OfType<Markup>().ToList();
            ResolveLinkPages(incoming, store.Pages);
            // The images travel inside the file, under the markups that need them.
            if (root.TryGetProperty("images", out var images))
                foreach (var (key, asset) in ImportedImages(images, incoming.Select(m => m.ImageId).OfType<string>().ToHashSet()))
                    store.Images[key] = asset;
            // This is counted after the images are merged, so it covers only markups whose picture
            // is neither in the file nor already in the store.
            var orphaned = incoming.Count(m => m.ImageId != null && !store.Images.ContainsKey(m.ImageId));
            var layers = root.TryGetProperty("layers", out var lys) ? Sanitize.Layers(lys) : [];
            var scales = new Dictionary<int, PageScale>();
            if (root.TryGetProperty("scales", out var ss) && ss.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var p in ss.EnumerateObject())
                    if (int.TryParse(p.Name, out var at) && at >= 0 && at < pageCount
                        && Sanitize.Scale(p.Value) is { } sv)
                        scales[at] = sv;
            store.ImportMarkups(incoming, layers, scales);
            Notice($"Imported {incoming.Count} markup(s)" +
                   $"{(orphaned > 0 ? $"; {orphaned} image markup(s) came without their picture and will not be saved" : "")}");
        }
        catch (Exception ex) { Notice("Import failed: " + ex.Message); }
    }
}
