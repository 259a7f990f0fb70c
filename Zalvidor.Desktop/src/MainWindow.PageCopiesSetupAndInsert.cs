using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, Ui.IInteractionHost
{
    /// <summary>Duplicate the pages at these positions within the shown document.
    /// The copies are made in new documents in the engine, holding the source's
    /// text page, so the copies take markups, and their scale, independently.</summary>
    public async Task Duplicate(IReadOnlyList<int> indices)
    {
        var tab = shown;
        // A page picked twice is copied once, and the copies follow page order.
        var sel = indices.Distinct().Order().ToList();
        // References are taken before any await, so the pages can be found again after the
        // positions have shifted.
        var refs = sel.Select(i => store.Pages[i]).ToList();
        if (refs.Count == 0) return;
        if (await CopiesOf(refs, "The pages could not be duplicated") is not var (copies, made, dropped))
            return;
        // Making the copies doesn't touch the undo stack, so check explicitly that
        // the document is still shown and its pages still there.
        if (!PageDialogs.LeaveOutOk(this, dropped, sel.Count == 1 ? "the copy" : "the copies", "Duplicate"))
        {
            CloseAll(made);
            return;
        }
        if (!StillShown(tab, "Duplicate") || PlacesOf(refs, "Duplicate") is not { } at) { CloseAll(made); return; }
        // PlacesOf returns positions in the order of refs; sorting by position keeps each copy's
        // index k, so every page is still paired with its own copy.
        var places = at.Select((i, k) => (at: i, doc: k)).OrderBy(x => x.at).ToList();
        // The new documents join the tab only once the duplicate goes ahead; on every earlier
        // return they are closed instead.
        tab!.Sources.AddRange(made);
        store.DuplicatePages(places.Select(x => x.at).ToList(), places.Select(x => copies[x.doc]).ToList());
    }

    /// <summary>Close the documents a copy took, when the copy did not happen.</summary>
    void CloseAll(IEnumerable<int> docs)
    {
        foreach (var d in docs) _ = engine.Close(d);
    }

    /// <summary>New documents holding copies of the given pages. Pages that share
    /// a source are copied together rather than one each. null on failure, the
    /// copies already made being closed again.</summary>
    async Task<(List<(int Doc, int Page)> Copies, List<int> Made, Dropped Dropped)?> CopiesOf(
        IReadOnlyList<PageRef> refs, string what)
    {
        var copies = new (int Doc, int Page)[refs.Count];
        var made = new List<int>();
        int fields = 0, links = 0;
        try
        {
            // Each ref keeps its place k in refs, and a source with several chosen pages makes a
            // single new document.
            foreach (var group in refs.Select((r, k) => (r, k)).GroupBy(x => x.r.Src))
            {
                var ks = group.Select(x => x.k).ToList();
                var (got, dropped) = await engine.CopiedPages(group.Key, ks.Select(k => refs[k].Index).ToList());
                made.Add(got.DocId);
                fields += dropped.Fields;
                links += dropped.Links;
                // Page r of the new document is the r-th ref of the group and goes back to that
                // ref's place. For sources A, B, A this gives copies [(docA,0), (docB,0),
                // (docA,1)], aligned with refs.
                for (int r = 0; r < ks.Count; r++)
                    copies[ks[r]] = (got.DocId, r);
            }
            return (copies.ToList(), made, new Dropped(fields, links));
        }
        catch (Exception x)
        {
            // Only documents from the groups that finished are in made, and these are closed.
            CloseAll(made);
            Notice($"{what}: {x.Message}");
            return null;
        }
    }

    /// <summary>Set how big the chosen pages are. A page is not stretched: the
    /// engine makes the page again at the new size, the drawing kept as it lies,
    /// and the markups and measurement scale are carried over to it.</summary>
    public async Task PageSetup(IReadOnlyList<int> indices)
    {
        var tab = shown;
        // Every selected page takes the same size; with none selected it is the one shown.
        var sel = indices.Count > 0 ? indices.ToList() : [viewer.CurrentPage()];
        if (tab is null || sel.Any(i => i >= store.Pages.Count)) return;
        var pages = sel.Select(i => store.Pages[i]).ToList();
        // Only the first page's size is read; it fills the dialog for every selected page.
        var info = (await engine.PageInfos(new[] { (pages[0].Src, pages[0].Index, pages[0].Rotate) }))[0];
        // The size of the paper the page now sits on, named when it matches one.
        var sheet = PageDialogs.SheetOf(info.Width, info.Height);
        var note = $"Page {sel[0] + 1} is {PageDialogs.MmText(info.Width)} × {PageDialogs.MmText(info.Height)} mm" +
            $"{(sheet.Length > 0 ? " (" + sheet + ")" : "")}. The page is made again at the new size; its drawing is " +
            "kept as it is, and its markups and measurement scale move with it.";
        if (PageDialogs.AskSize(this, "Page setup: " + (sel.Count > 1 ? $"{sel.Count} pages" : $"page {sel[0] + 1}"),
            note, info.Width, info.Height, null, true, out var fit, out _) is not var (w, h))
            return;
        if (!StillShown(tab, "Page setup") || PlacesOf(pages, "Page setup") is null) return;
        var made = new List<int>();
        int fields = 0, links = 0;
        // A page keeps its orientation, so the new size turns it only where it
        // is turned now: each orientation group takes the size its own way up.
        var refs = new PageRef[sel.Count];
        var maps = new double[sel.Count][];
        try
        {
            // Upright pages go first, then turned ones. Each group makes one new document.
            foreach (var odd in new[] { false, true })
            {
                var group = Enumerable.Range(0, sel.Count)
                    .Where(k => pages[k].Rotate % 2 is 1 == odd)
                    .ToList();
                if (group.Count == 0) continue;
                // A page with an odd Rotate takes the size swapped. With w=210 and h=297 it is
                // made 297 by 210, so it shows 210 wide once turned.
                var (pageW, pageH) = odd ? (h, w) : (w, h);
                var (res, mapped, dropped) = await engine.ResizedPages(
                    group.Select(k => (pages[k].Src, pages[k].Index)).ToList(), pageW, pageH, fit);
                made.Add(res.DocId);
                fields += dropped.Fields;
                links += dropped.Links;
                for (int r = 0; r < group.Count; r++)
                {
                    // refs and maps are filled by place in sel, so they line up with the places
                    // found for pages.
                    refs[group[r]] = RefOf(res, r) with { Rotate = pages[group[r]].Rotate };
                    maps[group[r]] = mapped[r];
                }
            }
        }
        catch (Exception x)
        {
            CloseAll(made);
            Notice($"Page setup failed: {x.Message}");
            return;
        }
        if (!PageDialogs.LeaveOutOk(this, new Dropped(fields, links),
            sel.Count == 1 ? "the resized page" : "the resized pages", "Page setup"))
        {
            CloseAll(made);
            return;
        }
        // Places are found again because the pages may have moved while the engine worked or the
        // warning was open.
        if (!StillShown(tab, "Page setup") || PlacesOf(pages, "Page setup") is not { } at2)
        {
            CloseAll(made);
            return;
        }
        tab.Sources.AddRange(made);
        store.ResizePages(at2, refs.ToList(), maps.ToList());
        // Said in the same units the dialog prefilled with, so it does not read
        // back as the setting having missed.
        var paper = PageDialogs.SheetOf(w, h);
        Notice($"{sel.Count} page(s) set to {PageDialogs.MmText(w)} × {PageDialogs.MmText(h)} mm" +
            $"{(paper.Length > 0 ? " (" + paper + ")" : "")} · Ctrl+Z undoes it");
    }

    /// <summary>Put the pages of another document in at a position.</summary>
    public async Task InsertFile(int at, string? path = null)
    {
        if (shown is not { } tab || (path ?? PickPdf()) is not { } from) return;
        var res = await OpenSource(await File.ReadAllBytesAsync(from));
        if (res is null) return;
        if (PageDialogs.AskRange(this, $"Insert pages from {Path.GetFileName(from)}", res.Pages.Count) is not var (first, last))
            return;
        if (!StillShown(tab, "Insert pages")) return;
        // first and last are both included. first 2, last 4 gives the pages 2, 3 and 4.
        var refs = Enumerable.Range(first, last - first + 1).Select(k => RefOf(res, k)).ToList();
        // The markups are changed in place so that the first inserted page is 0. With first 2, a
        // markup on page 3 moves to 1.
        var added = res.Markups.Where(m => m.Page >= first && m.Page <= last)
            .Select(m => { m.Page -= first; return m; }).ToList();
        ResolveLinkPages(added, refs, first);
        // Scales are keyed by the same rebased page number.
        var scales = res.Scales.Where(kv => kv.Key >= first && kv.Key <= last)
            .ToDictionary(kv => kv.Key - first, kv => kv.Value);
        store.InsertPages(at, refs, added, scales, res.Layers);
        store.AddOcr(FileOcr(res, first, last));
        Notice($"Inserted {refs.Count} page(s)");
    }

    /// <summary>Put pages of another document in place of the selected ones,
    /// bringing their markups along.</summary>
    public async Task ReplaceFromFile(IReadOnlyList<int> indices, string? path = null)
    {
        var tab = shown;
        // The replaced pages, held so they can be found again once the new pages
        // are ready.
        var was = indices.Select(i => store.Pages[i]).ToList();
        if (tab is null || (path ?? PickPdf()) is not { } from) return;
        var res = await OpenSource(await File.ReadAllBytesAsync(from));
        if (res is null) return;
        if (PageDialogs.AskRange(this, $"Replace {indices.Count} page(s) with pages of {Path.GetFileName(from)}",
            res.Pages.Count, indices.Count) is not var (first, last)) return;
        if (!StillShown(tab, "Replace pages")) return;
        var refs = Enumerable.Range(first, last - first + 1).Select(k => RefOf(res, k)).ToList();
        // Links in the document being taken in are about that document's pages.
        var added = res.Markups.Where(m => m.Page >= first && m.Page <= last)
            .Select(m => { m.Page -= first; return m; }).ToList();
        ResolveLinkPages(added, refs, first);
        if (PlacesOf(was, "Replace pages") is not { } at2) return;
        store.ReplacePages(at2, refs, added, res.Layers);
        store.AddOcr(FileOcr(res, first, last));
        Notice($"Replaced {refs.Count} page(s); their markups were kept");
    }

    public async Task Extract(IReadOnlyList<int> indices, string? to = null)
    {
        if (shown is not { } tab || indices.Count == 0) return;
        // The name uses the first and last index as given, so [4, 5, 6] gives "p5-7".
        var tag = indices.Count == 1 ? $"p{indices[0] + 1}" : $"p{indices[0] + 1}-{indices[^1] + 1}";
        if (to is null)
        {
            var dialog = new Ui.SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                FileName = Path.GetFileNameWithoutExtension(tab.Name) + "-" + tag + ".pdf",
            };
            if (dialog.ShowDialog(this) != true) return;
            to = dialog.FileName;
        }
        try
        {
            var req = SaveRequestOf(tab);
            req.Fonts = UsedFonts(out _);
            if (!FreeToWrite(to, "extracted copy")) return;
            var bytes = await engine.Extract(tab.Result!.DocId, req, indices);
            // Checked again after the await, since the file may have been taken while the engine
            // ran.
            if (!FreeToWrite(to, "extracted copy")) return;
            await WriteFile(to, bytes);
            // The size is whole KB, rounded down. 1500 bytes shows as 1 KB.
            Notice($"Saved {Path.GetFileName(to)} ({indices.Count} page(s), {bytes.Length / 1024} KB)");
        }
        catch (Exception x) { Notice($"Extract failed: {x.Message}"); }
    }

    /// <summary>Whether pages have been copied or cut and are waiting to be pasted.</summary>
    public bool PagesCopied => pageClip is not null;

    /// <summary>The pages set aside, every page reference rewritten to the copy
    /// made of it, its OCR and text edits moving with it.</summary>
    static TakenPages Moved(TakenPages t, IReadOnlyList<(int Doc, int Page)> copies)
    {
        var ocr = new Dictionary<string, List<OcrText>>();

        // Where a page of a source was copied to, if it was among those taken.
        (int Doc, int Page)? CopyOf(int src, int page) =>
            t.Pages.Select((p, k) => (p, k)).FirstOrDefault(x => x.p.Src == src && x.p.Index == page, (default, -1)) is var (_, k) && k >= 0 ? copies[k] : null;
        foreach (var (key, v) in t.Ocr)
        {
            // OCR is keyed "doc:page". A key not in two parts, or one whose page was not taken, is
            // left out. int.Parse throws on a part that is not a number.
            if (key.Split(':') is not [var a, var b] || CopyOf(int.Parse(a), int.Parse(b)) is not { } copy)
                continue;
            ocr[$"{copy.Doc}:{copy.Page}"] = v;
        }

        // Pages are matched to copies by position, so copies must follow the order of t.Pages.
        // Text edits on pages not taken are dropped.
        return t with
        {
            Pages = [.. t.Pages.Select((x, k) => (copies[k].Doc, copies[k].Page,
                t.Pages[k].Rotate, x.Label, x.Uid))],
            TextEdits = [.. t.TextEdits.Select(e => t.Pages.Select((p, k) => (p, k)).FirstOrDefault(x => x.p.Src == e.Src && x.p.Index == e.Index, (default, -1)) is var (_, eo) && eo >= 0 ? e with { Src = copies[eo].Doc, Index = copies[eo].Page } : (Model.TextEditRef?)null).OfType<Model.TextEditRef>()],
            Ocr = ocr,
        };
    }

    /// <summary>Copy or cut the selected pages for pasting; cutting every page is
    /// refused since a document needs at least one page.</summary>
    public async Task CopyPages(IReadOnlyList<int> indices, bool cut)
    {
        if (shown is not { } tab) return;
        var sel = indices.Distinct().Order().ToList();
        if (sel.Count == 0) return;
        if (cut && sel.Count >= store.Pages.Count)
        {
            Notice("A document needs at least one page: copy them instead of cutting them all");
            return;
        }
        var refs = sel.Select(i => store.Pages[i]).ToList();
        // The pages are taken before the await while the indices still name them.
        var taken = TakePages(sel);
        if (await CopiesOf(refs, "The pages could not be " + (cut ? "cut" : "copied")) is not var (copies, made, dropped))
            return;
        int n = sel.Count;
        if (!PageDialogs.LeaveOutOk(this, dropped,
            cut ? "the pasted page" + (n == 1 ? "" : "s") : n == 1 ? "the copy" : "the copies",
            cut ? "Cut" : "Copy"))
        {
            CloseAll(made);
            return;
        }
        if (cut)
        {
            // The pages may have moved, or their document closed, while the copies
            // were being made or the warning above was open.
            if (!StillShown(tab, "Cut") || PlacesOf(refs, "Cut") is not { } at || at.Count >= store.Pages.Count)
            {
                CloseAll(made);
                return;
            }
            store.DeletePages(at);
        }
        // The clipboard being replaced closes the documents it held.
        if (pageClip is not null) CloseAll(pageClip.Docs);
        // The new documents are kept with the clipboard so that replacing it later can close them.
        pageClip = Moved(taken, copies) with { Docs = made };
        Notice($"{n} page{(n == 1 ? "" : "s")} {(cut ? "cut" : "copied")} · Ctrl+V in the Pages panel pastes {(n == 1 ? "it" : "them")}");
    }
}
