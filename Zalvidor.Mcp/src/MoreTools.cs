/*
 * Provides four MCP tools over the shared Workspace: replacing text in a document's PDF text and
 * markups, OCR of scanned pages, combining PDFs and pictures into a new file, and a sheet-by-sheet
 * comparison with an earlier revision. Each tool runs its body through _ws.Run, resolves its
 * document with _ws.Doc or opens files through _ws.Engine, and answers with a JSON object built by
 * ZalvidorTools.J. Edits to an open document go through its MarkupStore, so replies report
 * d.Store.Dirty as unsaved. Engine documents opened only for one call are closed in finally
 * blocks. The nested CompareEngine adapts EngineClient for RevisionCompare, and PngDpi and JpegDpi
 * give pictures a resolution before they become PDF pages.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Zalvidor.Compare;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;

namespace Zalvidor.Mcp;

/// <summary>More document tools: replacing text, reading scanned pages for the text on
/// them, combining several files into one, and listing what changed since an earlier
/// revision.</summary>
[McpServerToolType]
public sealed class MoreTools(Workspace ws)
{
    /// <summary>
    /// Shared session state: open documents, the engine connection and path checks all come from
    /// here.
    /// </summary>
    private Workspace _ws = ws;

    // OCR is slow: one call reads a bounded run of pages.
    private const int OcrPagesMax = 20;
    /// <summary>
    /// Also caps how many unreplaced matches zalvidor_replace_text lists.
    /// </summary>
    private const int ComparePagesMax = 30;

    /// <summary>Every engine call a <see cref="RevisionCompare"/> needs, onto
    /// <see cref="EngineClient"/>.</summary>
    private sealed class CompareEngine(EngineClient engine) : ICompareEngine
    {
        /// <summary>
        /// Renders through the engine and converts the returned Pixels to RGBA bytes with
        /// OcrRead.RgbaOf; a missing result, or one without a Pixels image, gives null instead of
        /// throwing.
        /// </summary>
        public async Task<RawRender?> Render(string key, RenderRequest req,
            int priority = 1)
        {
            return (await engine.Render(key, req, priority))?.Image is Pixels image
                ? new RawRender(image.Width, image.Height, OcrRead.RgbaOf(image).Data)
                : null;
        }
        /// <summary>
        /// The remaining members pass straight through to the engine with the same arguments.
        /// </summary>
        public Task<LineWork> Geometry(int docId, int page, double[]? within = null)
            => engine.Geometry(docId, page, within);
        public Task<PageText> Text(int docId, int page) => engine.Text(docId, page);
        public Task<IReadOnlyList<PageInfo>> PageInfos(
            IReadOnlyList<(int docId, int from, int to)> reqs)
            => engine.PageInfos(reqs);
    }

    /// <summary>
    /// Finds every match first, page by page, then makes all edits inside one d.Store.Batch call,
    /// markups before PDF text, each list worked from its last match back. The reply counts matches
    /// found, edited in place, covered, replaced in markups and not replaced.
    /// </summary>
    [McpServerTool(Name = "zalvidor_replace_text", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false), Description(
        "Replaces found text in the PDF's own text (rewritten in place, in its own " +
        "font) and in markups. Where the font lacks a character, the text is covered " +
        "by a white text box and removed on save. A match that can't be edited in " +
        "place (restricted font, spans two text pieces, part of a drawing, OCR page) " +
        "is reported, or covered too with whenNotEditable=\"cover\". One undo step.")]
    public Task<string> ReplaceText(
        [Description("Document id.")] string doc,
        [Description("Text to find (as zalvidor_find).")] string find,
        [Description("Replacement.")] string? replace,
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("Which match of the PDF's text (from 1); 0: all.")] int occurrence = 0,
        [Description("Also in markups' text (when all are replaced).")] bool inMarkups = true,
        [Description("skip (report it) or cover (white text box).")] string whenNotEditable = "skip",
        [Description("Author; empty: the login name.")] string? author = null)
        => _ws.Run(async () =>
        {
            OpenDoc d = _ws.Doc(doc);
            // A null SearchRegex means the text to find yields no pattern to search for; this is
            // checked before any page is read.
            if (TextGeom.SearchRegex(find) == null)
                throw new McpException("Nothing to find: the text to find has no words");
            // Only these two exact lowercase words are accepted; anything else fails before any
            // change is made.
            if (whenNotEditable is not ("skip" or "cover"))
                throw new McpException("whenNotEditable is skip or cover");
            // A null replacement deletes the matched text.
            replace ??= "";

            string who = ZalvidorTools.AuthorOr(author);
            // which holds zero-based view page indexes; an empty or null pages string selects all
            // of them.
            var which = Workspace.Pages(d, pages);

            // Find first, read every match, write in one undo step.
            var pdfHits = new List<(int I, int Number, int End)>();
            foreach (int i in which)
            {
                // Each view page is searched in the engine text of its source file and source
                // page, so hits are recorded in view order across the document.
                PageText pt = await _ws.Engine.Text(d.Store.Pages[i].Src, d.Store.Pages[i].Index);
                foreach ((int number, int end) m in TextGeom.FindAll(pt, find))
                    pdfHits.Add((i, m.number, m.end));
            }
            // occurrence counts over the combined list: with 2 matches on page 1 and 3 on page 4,
            // occurrence 4 picks the second match on page 4.
            if (occurrence > 0)
            {
                if (occurrence > pdfHits.Count)
                    throw new McpException(pdfHits.Count == 0
                        ? "'" + find + "' was not found in the PDF's text"
                        : $"There are only {pdfHits.Count} match(es) of '{find}' in the PDF's text");
                pdfHits = [pdfHits[occurrence - 1]];
            }

            var set = which.ToHashSet();
            var mkHits = new List<(string MarkupId, int Number, int End, (int Row, int Col)? Cell)>();
            // Markups are searched only when every match is replaced, since occurrence numbers
            // refer to the PDF text alone; only markups on the selected pages count.
            if (occurrence <= 0 && inMarkups)
                foreach (Markup m in d.Store.Markups.Where(m => set.Contains(m.Page)))
                {
                    // Free text is searched only for markup types with a text box, while a table's
                    // cells are searched whatever the type.
                    if (Model.Markups.HasTextBox(m.Type))
                        foreach ((int number, int end) in TextGeom.FindIn(m.Text, find))
                            mkHits.Add((m.Id, number, end, null));
                    // The cells of a table as well.
                    TableData? tb = m.Table;
                    if (tb == null) continue;
                    // Each cell hit keeps its row and column, so the edit later goes to that cell
                    // rather than to the markup's Text.
                    for (int r = 0; r < tb.Cells.Count; r++)
                        for (int c = 0; c < tb.Cells[r].Count; c++)
                            foreach ((int number, int end) in TextGeom.FindIn(tb.Cells[r][c], find))
                                mkHits.Add((m.Id, number, end, (r, c)));
                }

            // found counts hits before any edit, so it stays the same even when some are later
            // skipped.
            int found = pdfHits.Count + mkHits.Count;
            if (found == 0) throw new McpException("'" + find + "' was not found");

            int edited = 0, covered = 0, inMk = 0, notCount = 0;
            JsonArray not = [];
            var notes = new List<string>();
            // Keeps up to ten distinct, non-empty notes from edit results, so a reason repeated by
            // many hits appears once.
            void More(string? s)
            {
                if (!string.IsNullOrEmpty(s) && !notes.Contains(s) && notes.Count < 10)
                    notes.Add(s);
            }

            // Every skipped match is counted, but only the first ComparePagesMax (30) get a
            // one-based page and a reason in notReplacedWhy.
            void Skipped(int page, string why)
            {
                notCount++;
                if (not.Count < ComparePagesMax)
                    not.Add(new JsonObject { ["page"] = page + 1, ["why"] = why });
            }

            // All edits happen inside this batch, which the tool's description presents as one
            // undo step.
            await d.Store.Batch(async () =>
            {
                // Last match first: the offsets before an edit hold.
                foreach ((string markupId, int number, int end, (int Row, int Col)? cell)
                    in mkHits.AsEnumerable().Reverse())
                {
                    // The markup is looked up again inside the batch; one that no longer exists is
                    // passed over without a report.
                    Markup? m = d.Store.Get(markupId);
                    if (m == null) continue;
                    // The end offset is inclusive: for "abcdef" with number 2 and end 3, s[2..4]
                    // is "cd". An end past the current string, or a slice that no longer matches,
                    // is skipped silently.
                    string s = cell is { } l ? m.Table!.Cells[l.Row][l.Col] : m.Text;
                    if (end >= s.Length || !TextEdits.MatchesWhole(
                        s[number..(end + 1)], find)) continue;   // an overlapping edit moved it
                    // Locked markups are left unchanged and reported with their page.
                    if (d.Store.IsLocked(m)) { Skipped(m.Page, "the markup is locked"); continue; }
                    // The splice replaces characters number through end with the replacement, in
                    // the cell or in Text as the hit recorded.
                    d.Store.Update(markupId, x =>
                    {
                        if (cell is { } l2)
                            x.Table!.Cells[l2.Row][l2.Col]
                                = TextEdits.Spliced(x.Table.Cells[l2.Row][l2.Col], number, end, replace);
                        else x.Text = TextEdits.Spliced(x.Text, number, end, replace);
                    });
                    inMk++;
                }

                // PDF hits are replaced from the last one back, each by TextEdits.ReplacePdfHit
                // with the view page index, offsets and author.
                foreach ((int i, int number, int end) in pdfHits.AsEnumerable().Reverse())
                {
                    TextEdits.Result result = await TextEdits.ReplacePdfHit(_ws, d, i,
                        number, end, find, replace, who);
                    // Edited and Covered are counted and may add a note; Unchanged is neither
                    // counted nor reported.
                    switch (result.Outcome)
                    {
                        case TextEdits.Outcome.Edited:
                            edited++;
                            More(result.Why);
                            break;
                        case TextEdits.Outcome.Covered:
                            covered++;
                            More(result.Why);
                            break;
                        case TextEdits.Outcome.Unchanged:
                            break;
                        // Any other outcome: a Skipped result means the text at those offsets no
                        // longer reads as found; a null outcome in cover mode tries CoverHit and
                        // counts as covered when it returns true; everything else is reported with
                        // the result's reason or a general one.
                        default:
                            if (result.Skipped)
                                Skipped(i, "it no longer reads so");
                            else if (result.Outcome == null && whenNotEditable == "cover"
                                && await TextEdits.CoverHit(_ws, d, i, number, end,
                                    replace, who))
                            {
                                covered++;
                                More(result.Why);
                            }
                            else
                                Skipped(i, result.Why ?? "it could not be changed");
                            break;
                    }
                }
                return true;
            });

            // unsaved is read after the batch, so it reflects every edit made above.
            var j = new JsonObject
            {
                ["doc"] = d.Id, ["found"] = found, ["replacedInPdfText"] = edited,
                ["coveredByTextBox"] = covered, ["replacedInMarkups"] = inMk,
                ["notReplaced"] = notCount, ["unsaved"] = d.Store.Dirty,
            };
            if (not.Count > 0) j["notReplacedWhy"] = not;
            if (notes.Count > 0) j["notes"] = ZalvidorTools.Arr(notes.Select(n => (JsonNode)n));
            // The note is added only when at least one match was covered rather than rewritten.
            if (covered > 0) j["covered"] =
                "a covered text is under a white text box (a markup) until the file " +
                "is saved; saving takes the text itself off the page";
            return ZalvidorTools.J(j);
        });

    /// <summary>
    /// Picks distinct source pages, leaves out pages with text of their own or with text edits,
    /// OCRs at most OcrPagesMax of the rest in order, and stores every result at once with SetOcr
    /// followed by OcrRead.Sync. Pages not reached, past the cap or after a failure, come back
    /// one-based in pagesLeft.
    /// </summary>
    [McpServerTool(Name = "zalvidor_ocr", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false), Description(
        "Reads scanned pages (OCR) and puts the text on them invisibly, so it can be " +
        "found, read, marked up and saved. Pages with text of their own are skipped. " +
        "Returns the text. Slow (seconds to a minute a page); at most 20 pages a call. " +
        "One undo step.")]
    public Task<string> Ocr(
        [Description("Document id.")] string doc,
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("en, or ar (Arabic and English).")] string language = "en",
        [Description("Most text to return (default 20000).")] int maxChars = 20000)
        => _ws.Run(async () =>
        {
            OpenDoc d = _ws.Doc(doc);
            // Null, empty or blank input selects English after trimming and lowercasing; only en
            // and ar are accepted.
            OcrLang lang = language?.Trim().ToLowerInvariant() switch
            {
                "en" or "" or null => OcrLang.English,
                "ar" => OcrLang.Arabic,
                _ => throw new McpException("language is en or ar"),
            };

            // Distinct (file, page) pairs: the same source page listed twice OCRs once.
            var which = Workspace.Pages(d, pages)
                .GroupBy(i => $"{d.Store.Pages[i].Src}:{d.Store.Pages[i].Index}")
                .Select(g => g.Last()).ToList();

            // Pages with text of their own, or with edits to their text, are left alone.
            var edited = d.Store.TextEdits.Select(e => (e.Src, e.Index)).ToHashSet();
            // read maps "src:index" to the OCR lines of that source page; its count is the number
            // of pages read so far and drives the cap.
            var read = new Dictionary<string, List<OcrText>>();
            var pagesOut = new JsonArray();
            var left = new List<int>();
            // budget is how many characters of text the reply may still carry, clamped to
            // 0..200000; a zero or negative maxChars returns no text at all.
            int skipped = 0, budget = Math.Clamp(maxChars, 0, 200000);
            string failed = "";
            // The reader is made on the first page that needs reading, so a call where every page
            // is left out never needs OCR to be available.
            OcrReader? reader = null;

            foreach (int i in which)
            {
                PageRef r = d.Store.Pages[i];
                // A page is left out when TextKind reports an Own value above OcrPagesMax, or when
                // the store holds text edits for that source page; such pages are only counted.
                if ((await _ws.Engine.TextKind(r.Src, r.Index)).Own > OcrPagesMax
                    || edited.Contains((r.Src, r.Index)))
                {
                    skipped++;
                    continue;
                }
                // After OcrPagesMax pages have been read, or once a page has failed, remaining
                // pages are listed one-based in pagesLeft instead of read.
                if (read.Count >= OcrPagesMax || failed.Length > 0)
                {
                    left.Add(i + 1);
                    continue;
                }

                if (reader == null)
                {
                    (OcrReader? made, string note) = OcrRead.Reader();
                    // Without a reader OCR cannot run at all, so the whole call fails with the
                    // reader's note and nothing is stored.
                    reader = made ?? throw new McpException("OCR is not available: " + note);
                }

                try
                {
                    // The pictures on this view page and the chosen language go with the request.
                    List<OcrText> lines = await OcrRead.ReadPage(_ws.Engine, reader, r.Src,
                        r.Index, OcrRead.PicturesOn(d.Store, i), lang);
                    OcrRead.NeedFont(lines);
                    // Results are kept under the source page key, matching the distinct pairs
                    // chosen above.
                    read[$"{r.Src}:{r.Index}"] = lines;

                    string page = string.Join("\n", lines.Select(l => l.Text));
                    var po = new JsonObject { ["page"] = i + 1, ["lines"] = lines.Count };
                    // With a budget of 20000, a 15000-character page is returned whole and leaves
                    // 5000; an 8000-character page next is cut to its first 5000 and later pages
                    // return counts only.
                    if (budget > 0)
                    {
                        po["text"] = page.Length > budget ? page[..budget] : page;
                        budget -= Math.Min(budget, page.Length);
                    }
                    pagesOut.Add(po);
                }
                catch (Exception e)
                {
                    // A failure stops reading for the rest of the call, but pages read before it
                    // are still stored below; its message is returned as stopped.
                    failed = e.Message;
                    left.Add(i + 1);
                }
            }

            // The store is changed only when at least one page was read.
            if (read.Count > 0)
            {
                d.Store.SetOcr(read);
                await OcrRead.Sync(_ws, d);
            }

            var j = new JsonObject
            {
                ["doc"] = d.Id, ["pagesRead"] = read.Count,
                ["linesRead"] = read.Values.Sum(l => l.Count),
                ["pagesWithTextOfTheirOwnLeftOut"] = skipped,
                ["pages"] = pagesOut, ["unsaved"] = d.Store.Dirty,
            };
            if (left.Count > 0) j["pagesLeft"] = ZalvidorTools.Arr(left.Select(p => (JsonNode)p));
            if (failed.Length > 0) j["stopped"] = failed;
            // Also set when maxChars was zero or less, since then no text was returned for any
            // page read.
            if (budget <= 0 && read.Count > 0)
                j["truncated"] = "the text returned was cut: read the rest with zalvidor_get_text";
            return ZalvidorTools.J(j);
        });

    /// <summary>A revision cloud around a change and, with a tag, a revision triangle
    /// carrying the tag beside the change's top-right corner. Coordinates are the
    /// page's own; the caller adds them.</summary>
    private static List<Markup> RevisionClouds(int page, PageInfo info, Change c,
        string comment, string? tag, string author)
    {
        // All markups made for one change share one timestamp.
        string now = Iso.Now();
        // The rectangle kind's default style is cloned into every markup; Base runs only after the
        // fill lines below, so each clone has no fill.
        MarkupStyle style = Markups.Kinds.Of(MarkupType.Rect).DefaultStyle();
        Markup Base(MarkupType type, List<Pt> pts, string at) => new()
        {
            Id = Model.Markups.NewId(), Page = page, Type = type, Points = pts,
            Style = style.Clone(), Text = "", Comment = at,
            Subject = "Revision change", Author = author, Created = now, Modified = now,
        };

        style.FillOpacity = null;
        style.Fill = null;

        // A rectangular change gets a Rect over its box corners; any other change gets a polygon
        // along its outline, drawn cloudy.
        Markup cloud = c.Rect
            ? Base(MarkupType.Rect, [c.Box.A, c.Box.B], comment)
            : Base(MarkupType.Polygon, [.. c.Outline], comment);
        if (!c.Rect) cloud.Cloudy = 1;
        // Without a tag, only the cloud is returned.
        if (tag == null) return [cloud];

        Mat inv = info.Matrix.Invert();
        // Placement works in shown coordinates: the outline point with the largest X - Y, the
        // top-right-most one where Y grows down the shown page, is the anchor, and inv maps each
        // placed point back to the page's own coordinates.
        Pt start = c.Outline.Select(info.Matrix.Apply).Aggregate((b, p) => p.X - p.Y > b.X - b.Y ? p : b);
        Pt At(double bx, double es) => inv.Apply(new Pt(bx, es));
        const double S = 22;
        // S is the triangle's size; from an anchor at (100, 200), x is 119 and y is 181, giving
        // vertices (119, 168.9), (132.2, 190.9) and (105.8, 190.9).
        double x = start.X + 8 + S / 2, y = start.Y - 8 - S / 2;

        var triangle = Base(MarkupType.Polygon,
            [At(x, y - S * 0.55), At(x + S * 0.6, y + S * 0.45), At(x - S * 0.6, y + S * 0.45)],
            "Revision " + tag);

        // The tag label is a borderless, unfilled, opaque text box at size 8, centred, with the
        // rectangle style's stroke as its colour.
        MarkupStyle ts = Markups.Kinds.Of(MarkupType.Text).DefaultStyle();
        ts.Stroke = style.Stroke;
        ts.TextColor = style.Stroke;
        ts.Fill = null;
        ts.Border = false;
        ts.FontSize = 8;
        ts.Align = TextAlign.Center;
        ts.Opacity = 1;
        ts.Tight = true;
        // The label box runs from (x - 11, y - 5.5) to (x + 11, y + 9.9), over the triangle drawn
        // above.
        Markup label = Base(MarkupType.Text,
            [At(x - S * 0.5, y - S * 0.25), At(x + S * 0.5, y + S * 0.45)], "");
        label.Text = tag;
        label.Style = ts;

        return [cloud, triangle, label];
    }

    /// <summary>
    /// Fallback wording for a change with an empty Detail, used in the reply and in the cloud
    /// comment alike.
    /// </summary>
    private static readonly Dictionary<ChangeKind, string> KindWords = new()
    {
        [ChangeKind.Added] = "Line work added",
        [ChangeKind.Removed] = "Line work removed",
        [ChangeKind.Changed] = "Line work changed",
        [ChangeKind.Text] = "Text changed",
        [ChangeKind.Moved] = "Line work moved",
    };

    /// <summary>
    /// A sheet's name for the reply: its sheet number when known, else its page label, else "Page
    /// n" counted from 1.
    /// </summary>
    internal static string SheetLabel(SheetKey k, int i) => k.Number ?? k.Label ?? $"Page {i + 1}";

    /// <summary>
    /// Opens every source in the engine, builds one MarkupStore from the first file's store by
    /// appending the pages and markups of the others, then saves through the first engine document
    /// and writes the bytes to the target path. Sources are read from disk, so open documents'
    /// unsaved changes are not included; the reply names those documents.
    /// </summary>
    [McpServerTool(Name = "zalvidor_combine", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false), Description(
        "Makes one PDF of PDFs (with their markups, as on disk) and PNG or JPEG " +
        "pictures (a page each), in the order given. Writes a new file.")]
    public Task<string> Combine(
        [Description("Paths, in order.")] string[] files,
        [Description("PDF to write.")] string path,
        [Description("A bookmark for each file.")] bool bookmarks = true,
        [Description("Replace an existing file.")] bool overwrite = false)
        => _ws.Run(async () =>
        {
            // A call needs between 1 and 200 files.
            if (files == null || files.Length == 0)
                throw new McpException("Say which files to combine");
            if (files.Length > 200)
                throw new McpException("At most 200 files in one call");
            // Each path goes through _ws.Allowed before use, and only the four extensions are
            // accepted, compared case-insensitively.
            var sources = files.Select(_ws.Allowed).ToList();
            foreach (string f in sources)
            {
                if (!File.Exists(f)) throw new McpException("No file at " + f);
                string x = Path.GetExtension(f).ToLowerInvariant();
                if (x is not (".pdf" or ".png" or ".jpg" or ".jpeg"))
                    throw new McpException(Path.GetFileName(f) +
                        ": only PDFs and PNG or JPEG pictures are combined here (others in ZALVIDOR itself)");
            }
            // Target resolves the output path with a .pdf extension and the overwrite choice.
            string full = _ws.Target(null, path, overwrite, ".pdf", out _);
            // The output may not be one of the sources, compared case-sensitively on Linux and
            // case-insensitively elsewhere.
            if (sources.Any(f => string.Equals(f, full, OperatingSystem.IsLinux()
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
                throw new McpException("The file to write is one of the files to combine: choose another name");
            EngineClient engine = _ws.Engine;
            // Every engine document opened here is recorded so the finally block closes it,
            // whether combining succeeds or fails.
            var opened = new List<int>();
            try
            {
                // A PDF is used as read; a picture becomes a one-page PDF made by the engine with
                // its metadata resolution, treated as JPEG for any extension other than .pdf or
                // .png.
                async Task<byte[]> PdfOf(string f)
                {
                    byte[] b = await File.ReadAllBytesAsync(f);
                    try
                    {
                        return Path.GetExtension(f).ToLowerInvariant() switch
                        {
                            ".pdf" => b,
                            ".png" => await engine.PicturesPdf([new PictureSource(false, b,
                                MoreTools.PngDpi(b))]),
                            _ => await engine.PicturesPdf([new PictureSource(true, b,
                                MoreTools.JpegDpi(b))]),
                        };
                    }
                    catch (Exception e) { throw new McpException(Path.GetFileName(f) + " could not be read as a picture: " + e.Message); }
                }

                // McpExceptions, the picture message among them, pass through unchanged; other
                // failures are wrapped with the file's name.
                async Task<OpenResult> Open(string f)
                {
                    try
                    {
                        byte[] pdf = await PdfOf(f);
                        OpenResult o = await engine.Open(pdf);
                        opened.Add(o.DocId);
                        return o;
                    }
                    catch (McpException) { throw; }
                    catch (Exception e) { throw new McpException(Path.GetFileName(f) + " could not be opened: " + e.Message); }
                }

                OpenResult first = await Open(sources[0]);
                MarkupStore store = Workspace.StoreOf(first);
                var units = new Dictionary<int, IReadOnlyList<PageInfo>>
                    { [first.DocId] = first.Pages };
                // UserUnitOf looks up a page's UserUnit through its source document in units,
                // which fills as each file opens; an out-of-range index or unknown source gives 1.
                store.UserUnitOf = i => i >= 0 && i < store.Pages.Count
                    && units.TryGetValue(store.Pages[i].Src, out var infos)
                    ? infos[store.Pages[i].Index].UserUnit : 1;
                // The bookmarks as first opened are serialised before any change and later handed
                // to RequestOf along with the final store.
                string openedBookmarks = Json.Write(store.Bookmarks);
                // The uid of each file's first page, for its bookmark.
                var firsts = new List<string?> { store.Pages.FirstOrDefault()?.Uid };
                foreach (string f in sources.Skip(1))
                {
                    OpenResult res = await Open(f);
                    units[res.DocId] = res.Pages;
                    // Ids already in the store are replaced with new ones so appended markups
                    // never clash; images keep the first asset stored under a given key.
                    var ids = store.Markups.Select(m => m.Id).ToHashSet();
                    foreach (Markup m in res.Markups)
                        if (ids.Contains(m.Id)) m.Id = Model.Markups.NewId();
                    foreach ((string key, RawImage img) in res.Images)
                        store.Images.TryAdd(key, new ImageAsset(img.W, img.H, img.Data));
                    // Each appended page gets a fresh uid, its engine document and page index,
                    // rotation 0 and the file's label for it when there is one.
                    var refs = Enumerable.Range(0, res.Pages.Count).Select(k =>
                        new PageRef(Model.Markups.NewId(), res.DocId, k, 0,
                            res.Labels.ElementAtOrDefault(k))).ToList();
                    // Links in the new markups are pointed at the new page refs before the pages
                    // are appended at the end.
                    Workspace.LinksToPages(res.Markups, refs);
                    store.InsertPages(store.Pages.Count, refs, res.Markups, res.Scales, res.Layers);
                    firsts.Add(refs.FirstOrDefault()?.Uid);
                }
                // With more than one file, bookmarks are rebuilt as one per file, named after it
                // and pointing at its first page's uid; the first file's own bookmarks become
                // children of its entry, and the other entries have none.
                if (bookmarks && sources.Count > 1)
                {
                    var own = store.Bookmarks.ToList();
                    store.SetBookmarks([.. sources.Select((f, i) => new Bookmark(Model.Markups.NewId(),
                        Path.GetFileNameWithoutExtension(f), firsts[i], i == 0 ? own : []))]);
                }
                string note;
                SaveRequest req = Workspace.RequestOf(store,
                    Path.GetFileName(full), openedBookmarks, out note);
                // The combined store is saved through the first file's engine document.
                byte[] bytes = await engine.Save(first.DocId, req);
                await Workspace.WriteFile(full, bytes);
                var j = new JsonObject { ["saved"] = full, ["bytes"] = bytes.Length,
                    ["files"] = sources.Count, ["pages"] = store.Pages.Count,
                    ["markupCount"] = store.Markups.Count };
                if (note.Length > 0) j["note"] = note;
                // Open documents with unsaved changes whose path is one of the sources are listed
                // by name, paths compared case-insensitively.
                var skipped = _ws.Docs.Where(x => x.Store.Dirty && sources.Any(f
                    => string.Equals(f, x.Path, StringComparison.OrdinalIgnoreCase)))
                    .Select(x => x.Name).ToList();
                if (skipped.Count > 0)
                    j["unsavedNotIncluded"] = string.Join(", ", skipped) +
                        ": open here with unsaved changes, combined as on disk";
                return ZalvidorTools.J(j);
            }
            finally
            {
                foreach (int id in opened)
                    await engine.Close(id);
            }
        });

    /// <summary>
    /// Resolves the earlier revision, reads sheet keys for the chosen pages and for every earlier
    /// page, pairs sheets, compares each pair with RevisionCompare, and adds any clouds to this
    /// document in one AddMany call at the end.
    /// </summary>
    [McpServerTool(Name = "zalvidor_compare", ReadOnly = false, Destructive = false,
        Idempotent = false, OpenWorld = false), Description(
        "Lists what changed since an earlier revision: line work added, removed, " +
        "changed or moved, and reworded text, each with its box " +
        "[x0, y0, x1, y1]. Sheets are matched by sheet number, then page name, then " +
        "order. cloud=true adds a revision cloud to every change; revision adds a " +
        "tagged triangle beside each. Seconds a sheet; at most 30 pages a call.")]
    public Task<string> Compare(
        [Description("This revision's document id.")] string doc,
        [Description("Earlier revision: a PDF path, or an open document's id.")] string earlier,
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("Line work closer than this (points) counts as unchanged (default 0.5).")] double tolerance = 0.5,
        [Description("Cloud every change.")] bool cloud = false,
        [Description("Revision tag for the clouds, e.g. \"C\".")] string? revision = null,
        [Description("Most changes a sheet (default 100, max 300).")] int maxChanges = 100,
        [Description("Author; empty: the login name.")] string? author = null)
        => _ws.Run(async () =>
        {
            OpenDoc d = _ws.Doc(doc);
            var which = Workspace.Pages(d, pages);
            // The page limit is checked before any engine work.
            if (which.Count > ComparePagesMax)
                throw new McpException($"At most {ComparePagesMax} pages a call: say which with pages (this document has {d.PageCount})");
            if (!double.IsFinite(tolerance) || tolerance < 0 || tolerance > 50)
                throw new McpException("tolerance is between 0 and 50 points");
            // maxChanges of 0 becomes 1 and 500 becomes 300.
            int max = Math.Clamp(maxChanges, 1, 300);

            string who = ZalvidorTools.AuthorOr(author);
            // A tag counts only with cloud=true and a non-blank revision, trimmed; more than six
            // characters is refused.
            string? tag = cloud && !string.IsNullOrWhiteSpace(revision) ? revision.Trim() : null;
            if (tag != null && tag.Length > 6)
                throw new McpException("revision is a short tag such as C or 2");

            // The earlier revision: a file, or a document of this session already open.
            int? owned = null;
            // earlier is tried first as an open document id, then as a path matched against open
            // documents' paths, and only then opened from disk.
            OpenDoc? other = _ws.Docs.FirstOrDefault(x => x.Id == earlier);
            string name;
            List<(int Src, int Index, int Rotate, string? Label)> theirs;
            if (other == null)
            {
                string full = _ws.Allowed(earlier);
                if (!File.Exists(full))
                    throw new McpException($"No file at {full} (and no open document '{earlier}')");
                other = _ws.Docs.FirstOrDefault(x => string.Equals(x.Path, full, OperatingSystem.IsLinux()
                    ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
                if (other == null)
                {
                    OpenResult o;
                    try
                    {
                        EngineClient e = _ws.Engine;
                        byte[] b = await File.ReadAllBytesAsync(full);
                        OpenResult raw = await e.Open(b);
                        o = raw;
                    }
                    catch (Exception e) { throw new McpException(Path.GetFileName(full) + " could not be opened: " + e.Message); }
                    // owned marks the temporary engine document for closing in the finally block;
                    // its pages are taken in file order with rotation 0 and the file's labels.
                    owned = o.DocId;
                    name = Path.GetFileName(full);
                    theirs = [.. o.Pages.Select((_, i) => (o.DocId, i, 0, o.Labels.ElementAtOrDefault(i)))];
                }
                else
                {
                    name = other.Name;
                    // An open document contributes its pages in view order, with their rotation
                    // and labels.
                    theirs = [.. other.Store.Pages.Select(p => (p.Src, p.Index, p.Rotate, p.Label))];
                }
            }
            else
            {
                name = other.Name;
                theirs = [.. other.Store.Pages.Select(p => (p.Src, p.Index, p.Rotate, p.Label))];
            }
            // Checked after resolution, so giving this document's own path fails here too.
            if (other == d)
                throw new McpException("The earlier revision is this same document");

            try
            {
                EngineClient engine = _ws.Engine;
                // The sheets of both, with their numbers and names.
                var mineRefs = which.Select(i =>
                    { PageRef p = d.Store.Pages[i]; return (p.Src, p.Index, p.Rotate, p.Label); }).ToList();
                // mineInfos keeps the chosen pages' info for comparison, boxes and cloud
                // placement; the earlier side's infos are not needed.
                var (mine, mineInfos) = await SheetKeysOf(mineRefs);
                var (their, _) = await SheetKeysOf(theirs);
                // pairs[k] is the earlier page index matched to which[k], or null. With exactly
                // one page chosen, an unmatched page falls back to the earlier page at the same
                // index when that exists.
                int?[] pairs = RevisionCompare.PairSheets(mine, their, which.Count != 1);
                if (which.Count == 1 && pairs[0] == null && which[0] < theirs.Count)
                    pairs[0] = which[0];

                var ce = new CompareEngine(engine);
                var sheets = new JsonArray();
                var clouds = new List<Markup>();
                int total = 0;
                for (int k = 0; k < which.Count; k++)
                {
                    int i = which[k];
                    // Every chosen page gets an entry, with a one-based page number and its sheet
                    // name.
                    var so = new JsonObject { ["page"] = i + 1,
                        ["sheet"] = SheetLabel(mine[k], i) };
                    sheets.Add(so);
                    if (pairs[k] is not { } j)
                    {
                        so["earlier"] = null;
                        so["note"] = "a new sheet: no earlier sheet matches it";
                        continue;
                    }
                    so["earlier"] = TheirSheet(j);
                    PageInfo info = mineInfos[k];
                    CompareResult? r;
                    try
                    {
                        // Each pair is compared on its own; an exception or a null result is noted
                        // on that sheet and the loop moves to the next.
                        r = await RevisionCompare.ComparePages(ce,
                            new ShownPage(mineRefs[k].Src, mineRefs[k].Index,
                                mineRefs[k].Rotate, info, info.Matrix.Invert()),
                            theirs[j].Src, theirs[j].Index,
                            new RevisionCompareOptions
                            {
                                Tolerance = tolerance, Key = "mcpcmp" + d.Id, Priority = 1,
                            });
                    }
                    catch (Exception e)
                    {
                        so["note"] = "could not be compared: " + e.Message;
                        continue;
                    }
                    if (r == null)
                    {
                        so["note"] = "could not be compared (a page could not be drawn)";
                        continue;
                    }
                    so["linedUpBy"] = r.Alignment.Method switch
                    {
                        AlignMethod.Placed => "as placed",
                        AlignMethod.Lines => "matching line work",
                        AlignMethod.Image => "matching the drawn pages",
                        AlignMethod.Given => "given",
                        _ => "not lined up (compared as placed)",
                    };
                    // Only the first max changes are listed, counted in total and clouded; r.Found
                    // tells how many were found.
                    var list = r.Changes.Take(max).ToList();
                    total += list.Count;
                    so["changes"] = ZalvidorTools.Arr(list.Select((c, n) => (JsonNode)new JsonObject
                    {
                        ["n"] = n + 1, ["kind"] = c.Kind.ToString().ToLowerInvariant(),
                        ["what"] = c.Detail.Length > 0 ? c.Detail : KindWords[c.Kind],
                        ["box"] = MarkupJson.ShownBox(info, Model.Markups.Bbox([c.Box.A, c.Box.B])),
                    }));
                    if (r.Found > list.Count)
                        so["note"] = $"{r.Found} changed areas found, the first {list.Count} " +
                            "(top to bottom) listed: raise the tolerance to see fewer, smaller differences left out";
                    // Each listed change gets its own cloud, commented with the earlier revision's
                    // name and the change's wording.
                    if (cloud)
                        foreach (Change c in list)
                            clouds.AddRange(RevisionClouds(i, info, c,
                                "Changed since " + name + ": " + (c.Detail.Length > 0
                                    ? c.Detail : KindWords[c.Kind]), tag, who));
                }
                var j2 = new JsonObject
                {
                    ["doc"] = d.Id, ["earlier"] = name, ["changes"] = total,
                    ["sheets"] = sheets,
                };
                // Unpaired earlier sheets are listed only when all pages were compared, since a
                // page selection leaves the other earlier sheets unpaired anyway; at most 100 are
                // listed.
                if (string.IsNullOrWhiteSpace(pages))
                {
                    var used = pairs.OfType<int>().ToHashSet();
                    var missing = Enumerable.Range(0, theirs.Count)
                        .Where(j => !used.Contains(j)).Select(TheirSheet).ToList();
                    if (missing.Count > 0)
                        j2["earlierSheetsNotInThisRevision"] = ZalvidorTools.Arr(missing.Take(100));
                }
                if (clouds.Count > 0)
                {
                    d.Store.AddMany(clouds, null);
                    // clouded counts only the clouds, since triangles carry "Revision" comments
                    // and labels empty ones; markupsAdded counts all three kinds.
                    j2["clouded"] = clouds.Count(m => m.Subject == "Revision change" &&
                        m.Comment.StartsWith("Changed since "));
                    j2["markupsAdded"] = clouds.Count;
                    j2["unsaved"] = d.Store.Dirty;
                }
                return ZalvidorTools.J(j2);

                // Earlier sheets are named like this revision's, with the one-based page number
                // added when a number or label exists.
                JsonNode TheirSheet(int j) => their[j].Number == null && their[j].Label == null
                    ? $"Page {j + 1}" : $"{SheetLabel(their[j], j)} (page {j + 1})";

                // Makes one PageInfos request for the whole list, then a text read per page; each
                // key's sheet number comes from the page's words and info, and its label is kept
                // as given.
                async Task<(List<SheetKey>, IReadOnlyList<PageInfo>)> SheetKeysOf(
                    List<(int Src, int Page, int Rotate, string? Label)> list)
                {
                    IReadOnlyList<PageInfo> infos = await engine.PageInfos(list
                        .Select(p => (p.Src, p.Page, p.Rotate)).ToList());
                    List<SheetKey> keys = [];
                    for (int i = 0; i < list.Count; i++)
                    {
                        PageText t = await engine.Text(list[i].Src, list[i].Page);
                        keys.Add(new SheetKey(RevisionCompare.SheetNumberOf(
                            RevisionCompare.WordsOf(t), infos[i]), list[i].Label));
                    }
                    return (keys, infos);
                }
            }
            finally
            {
                // Only a document opened by this call is closed; an already open earlier revision
                // stays open.
                if (owned is { } dead)
                    await _ws.Engine.Close(dead);
            }
        });

    // The resolution a picture's own metadata gives, in dots per inch; 0 when it gives
    // none (no pHYs chunk or JFIF density, or no unit).
    private static double PngDpi(byte[] b)
    {
        // Chunks start after the 8-byte signature; each is a 4-byte big-endian length, a 4-byte
        // type, the data and a 4-byte CRC, hence the step of len + 12.
        int at = 8;
        while (at + 12 <= b.Length)
        {
            uint len = (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
            string type = System.Text.Encoding.ASCII.GetString(b, at + 4, 4);
            // pHYs data holds X and Y pixels per unit, then a unit byte at offset 8 where 1 means
            // metres; only X is used. 2835 pixels per metre times 0.0254 is 72.009, rounded to 72.
            if (type == "pHYs" && len >= 9)
            {
                int d = at + 8;
                uint ppm = (uint)(b[d] << 24 | b[d + 1] << 16 | b[d + 2] << 8 | b[d + 3]);
                return b[d + 8] != 1 ? 0 : Math.Round(ppm * 0.0254, MidpointRounding.AwayFromZero);
            }
            // pHYs comes before the image data, so the search ends at IDAT, at IEND, or at a
            // length that would run past the array.
            if (type is "IDAT" or "IEND" || len > b.Length - at - 12) break;
            at += (int)len + 12;
        }
        return 0;
    }

    private static double JpegDpi(byte[] b)
    {
        // Only files that start with the SOI marker followed directly by an APP0 segment are read;
        // JFIF's identifier follows that segment's length, at offset 6.
        if (b.Length < 16 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF || b[3] != 0xE0) return 0;
        if (System.Text.Encoding.ASCII.GetString(b, 6, 4) != "JFIF") return 0;
        // Byte 13 is the density unit and bytes 14 and 15 the horizontal density, big-endian; 118
        // pixels per cm gives 299.72, rounded to 300.
        int unit = b[13], density = b[14] << 8 | b[15];
        return unit switch
        {
            2 => Math.Round(density * 2.54, MidpointRounding.AwayFromZero),   // pixels per cm
            1 => density,                                                     // pixels per inch
            _ => 0,
        };
    }
}
