/*
 * Exposes opened PDFs to an MCP client as tools for opening, listing and closing documents,
 * reading and searching page text, rendering pages to PNG, listing, adding, changing, deleting and
 * undoing markups, and writing PDFs or markup exports. Each tool hands its body to the shared
 * Workspace's Run, looks up the document by its id through that Workspace, and returns JSON text
 * built from JsonNode objects and serialized by J. New or changed markups go through
 * MarkupJson.Take, which returns a Markup or a reason for refusing it. Accepted markups are stored
 * with a single AddMany or Update call, so a failed check leaves the store untouched.
 * Caller-supplied counts, sizes and limits are clamped to fixed ranges before use.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

/// <summary>
/// Marks the class for the MCP server, which exposes each method carrying McpServerTool as a tool
/// under that attribute's Name.
/// </summary>
[McpServerToolType]
public sealed class ZalvidorTools
{
    /// <summary>
    /// The one state every tool shares: open documents, their stores, the engine and the allowed
    /// folders are all reached through it.
    /// </summary>
    private readonly Workspace workspace;

    /// <summary>
    /// Kept as const so they can be used inside Description attribute arguments, which must be
    /// compile-time constants.
    /// </summary>
    internal const string DocHelp = "Document id.";
    internal const string PagesHelp = "Pages, e.g. \"1-3, 5\"; empty: all.";
    internal const string Author = "Author; empty: the login name.";

    /// <summary>
    /// The workspace is taken as given; no check is made here for null.
    /// </summary>
    public ZalvidorTools(Workspace ws)
    {
        workspace = ws;
    }

    // ---------------------------------------------------------------- JSON

    internal static readonly JsonSerializerOptions Out = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    internal static string J(JsonNode n) => n.ToJsonString(Out);

    /// <summary>
    /// Builds a JsonArray with a collection expression; a null item becomes a JSON null.
    /// </summary>
    internal static JsonArray Arr(IEnumerable<JsonNode> items) => [.. items];

    /// <summary>
    /// Null, empty or white-space input falls back to the login name; anything else is trimmed, so
    /// "  x  " becomes "x".
    /// </summary>
    internal static string AuthorOr(string? a) => string.IsNullOrWhiteSpace(a) ? Environment.UserName : a.Trim();

    // ================================================================ server

    [McpServerTool(Name = "zalvidor_version", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Server and tools version, and the folders it may use.")]
    public string Version() => J(new JsonObject
    {
        ["zalvidor"] = Workspace.Version,
        ["tools"] = 2,
        ["roots"] = Arr(workspace.Roots.Select(r => (JsonNode)r)),
        ["anyFolder"] = workspace.AnyFolder,
    });

    // ================================================================ documents

    [McpServerTool(Name = "zalvidor_open", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Opens a PDF. Returns its document id, pages (label, size in points, rotation), bookmarks, layers, scales and markup count.")]
    public Task<string> Open([Description("PDF path.")] string path) =>
        workspace.Run(async () =>
        {
            // Opening and describing are both done inside the Run body, so the description
            // reflects the document as just opened.
            var d = await workspace.Open(path);
            return J(Describe(d));
        });

    // What a description of the opened PDF holds, for starting on it.
    private JsonObject Describe(OpenDoc d)
    {
        // The store holds the page list, bookmarks, layers, scales and markups that the
        // description reads.
        var s = d.Store;
        // At most 500 pages are described; a 720-page file lists pages 1 to 500 and gets the
        // pagesNote set further down.
        var pages = Arr(Enumerable.Range(0, Math.Min(d.PageCount, 500)).Select(i =>
        {
            var info = d.Info(i);
            var o = new JsonObject
            {
                ["page"] = i + 1,
                ["width"] = Math.Round(info.Width, 2),
                ["height"] = Math.Round(info.Height, 2),
            };
            // The label comes from the store's page entry, and the pattern test leaves out both
            // null and empty labels.
            var label = s.Pages[i].Label;
            if (label is { Length: > 0 }) o["label"] = label;
            // The stored rotation is multiplied by 90, so a stored 1 is reported as 90 degrees; an
            // unrotated page has no rotation key.
            if (info.Rotation != 0) o["rotation"] = info.Rotation * 90;
            return (JsonNode)o;
        }));

        // Bookmarks are flattened depth-first into one list, each entry carrying its nesting
        // level, with 1 for the top.
        var marks = new JsonArray();
        void Add(IEnumerable<Bookmark> list, int level)
        {
            foreach (var b in list)
            {
                // The cap is checked before every entry; once 300 are listed each remaining call
                // returns at its first entry, so outer loops add nothing more either.
                if (marks.Count >= 300) return; // at most 300 listed
                // A bookmark whose target page the store cannot place gives a negative index and
                // is listed with a null page.
                var at = s.PageIndexOf(b.Page);
                marks.Add(new JsonObject
                {
                    ["title"] = b.Title,
                    ["page"] = at >= 0 ? at + 1 : null,
                    ["level"] = level,
                });
                // Children follow their parent straight away, so the list reads in outline order.
                Add(b.Children, level + 1);
            }
        }
        Add(s.Bookmarks, 1);

        // Optional parts are only added when they have content, keeping the reply short for plain
        // files.
        var o = new JsonObject
        {
            ["doc"] = d.Id,
            ["file"] = d.Name,
            ["path"] = d.Path,
            ["pageCount"] = d.PageCount,
            ["markupCount"] = s.Markups.Count,
            ["unsaved"] = s.Dirty,
            ["pages"] = pages,
        };
        if (d.PageCount > 500) o["pagesNote"] = $"first 500 of {d.PageCount} pages listed";
        if (marks.Count > 0) o["bookmarks"] = marks;
        // The == true comparisons give plain booleans, false unless the flag is set.
        if (s.Layers.Count > 0)
            o["layers"] = Arr(s.Layers.Select(l => (JsonNode)new JsonObject
            {
                ["name"] = l.Name,
                ["hidden"] = l.Hidden == true,
                ["locked"] = l.Locked == true,
            }));
        // Scales are keyed by zero-based page index, sorted by it and reported one-based, with the
        // unit written through Json.Name.
        if (s.Scales.Count > 0)
            o["scales"] = Arr(s.Scales.OrderBy(kv => kv.Key).Select(kv => (JsonNode)new JsonObject
            {
                ["page"] = kv.Key + 1,
                ["scale"] = kv.Value.Label,
                ["unit"] = Json.Name(kv.Value.Unit),
            }));
        return o;
    }

    /// <summary>
    /// Gives the same summary fields as zalvidor_open, without pages, bookmarks, layers or scales.
    /// </summary>
    [McpServerTool(Name = "zalvidor_list_open", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Open documents: id, file, pages, markups, unsaved changes.")]
    public Task<string> ListOpen() => workspace.Run(() => Task.FromResult(J(Arr(workspace.Docs.Select(d => (JsonNode)new JsonObject
    {
        ["doc"] = d.Id,
        ["file"] = d.Name,
        ["path"] = d.Path,
        ["pageCount"] = d.PageCount,
        ["markupCount"] = d.Store.Markups.Count,
        ["unsaved"] = d.Store.Dirty,
    })))));

    [McpServerTool(Name = "zalvidor_close", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Closes a document; with unsaved changes only if discard=true.")]
    public Task<string> Close(
        [Description(DocHelp)] string doc,
        [Description("Lose unsaved changes.")] bool discard = false) =>
        workspace.Run(async () =>
        {
            // The document is looked up before the unsaved check so the error message can name its
            // file.
            var d = workspace.Doc(doc);
            // A document with unsaved changes is refused unless discard is set; nothing is closed
            // in that case.
            if (d.Store.Dirty && !discard)
                throw new McpException($"{d.Name} has unsaved changes: save them with zalvidor_save_as, or pass discard=true to lose them");
            await workspace.CloseDoc(d);
            // Only the closed document's id is returned.
            return J(new JsonObject { ["closed"] = d.Id });
        });

    // ================================================================ text & find

    [McpServerTool(Name = "zalvidor_get_text", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Text of pages (the PDF's own; a scan without OCR has none), cut at maxChars.")]
    public Task<string> GetText(
        [Description(DocHelp)] string doc,
        [Description(PagesHelp)] string? pages = null,
        [Description("Default 20000, at most 200000.")] int maxChars = 20000) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // The budget counts characters after line-ending normalization: a maxChars of 50
            // becomes 100, and 500000 becomes 200000.
            var budget = Math.Clamp(maxChars, 100, 200_000);
            var outPages = new JsonArray();
            // Set when text was left out, either by cutting a page or by stopping before further
            // pages.
            var cut = false;
            foreach (var i in Workspace.Pages(d, pages))
            {
                // Tested before fetching text, so no page is read once the budget is spent; this
                // only happens when the previous page used up the budget exactly.
                if (budget <= 0)
                {
                    cut = true;
                    break;
                }
                // CRLF and lone CR become LF, so every line break counts as one character against
                // the budget.
                var t = (await TextOf(d, i)).Text.Replace("\r\n", "\n").Replace('\r', '\n');
                // With a budget of 100, a 60-character page 1 leaves 40, and a 240-character page
                // 2 is cut to 40 and ends the loop.
                if (t.Length > budget)
                {
                    t = t[..budget];
                    cut = true;
                }
                // Reduced by the kept length, so a cut page brings the budget to zero.
                budget -= t.Length;
                outPages.Add(new JsonObject { ["page"] = i + 1, ["text"] = t });
                if (cut) break;
            }
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["pages"] = outPages,
            };
            // Whenever cut is set at least one page has been added, as the budget starts at 100 or
            // more, so outPages[^1] exists; that last page may itself be partial.
            if (cut)
                o["truncated"] = $"cut at {Math.Clamp(maxChars, 100, 200_000)} characters: " +
                    $"ask for the pages after page {((JsonObject)outPages[^1]!)["page"]}";
            return J(o);
        });

    /// <summary>
    /// Text is asked of the engine through the store page's Src and Index, so i is a position in
    /// the store's page list, not necessarily in the source file.
    /// </summary>
    private Task<PageText> TextOf(OpenDoc d, int i) =>
        workspace.Engine.Text(d.Store.Pages[i].Src, d.Store.Pages[i].Index);

    [McpServerTool(Name = "zalvidor_find", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Finds text on pages (case-insensitive; a space matches any white space) and in markups. Hits give text, context and line boxes [x0, y0, x1, y1].")]
    public Task<string> Find(
        [Description(DocHelp)] string doc,
        [Description("Text to find.")] string query,
        [Description(PagesHelp)] string? pages = null,
        [Description("Default 50, at most 500.")] int maxHits = 50) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // Rejecting a query with no words here means no page text is read for it.
            if (TextGeom.SearchRegex(query) == null)
                throw new McpException("Nothing to find: the query has no words");
            var max = Math.Clamp(maxHits, 1, 500);
            // Counts every hit on the selected pages, including those past the listing cap, so
            // pageHits reports the true number.
            var total = 0;
            var hits = new JsonArray();
            var which = Workspace.Pages(d, pages);
            foreach (var i in which)
            {
                var txt = await TextOf(d, i);
                var info = d.Info(i);
                foreach (var (start, end) in TextGeom.FindAll(txt, query))
                {
                    total++;
                    // Skipping instead of breaking keeps the count going over the remaining hits
                    // and pages.
                    if (hits.Count >= max) continue;
                    // The context reaches 40 characters either side of the hit, held within the
                    // page text.
                    var from = Math.Max(0, start - 40);
                    var to = Math.Min(txt.Text.Length - 1, end + 40);
                    // Each hit carries one box per text line it spans, converted with the page's
                    // info by ShownBox.
                    hits.Add(new JsonObject
                    {
                        ["page"] = i + 1,
                        ["text"] = TextGeom.RangeText(txt, start, end),
                        ["context"] = TextGeom.RangeText(txt, from, to).Replace('\n', ' '),
                        ["boxes"] = Arr(TextGeom.LineBoxes(txt, start, end)
                            .Select(bx => (JsonNode)MarkupJson.ShownBox(info, bx))),
                    });
                }
            }
            // Over markups too: their text, comment and subject.
            var set = which.ToHashSet();
            // The same regex the page search used; the null check above makes the ! safe to rely
            // on here.
            var re = TextGeom.SearchRegex(query)!;
            // Markups match when their text, comment or subject matches, and only those on the
            // selected pages count; they have no maxHits limit, but at most 100 are listed.
            var marks = d.Store.Markups
                .Where(m => set.Contains(m.Page) && (re.IsMatch(m.Text) || re.IsMatch(m.Comment) || re.IsMatch(m.Subject)))
                .ToList();
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["query"] = query,
                ["pageHits"] = total,
                ["hits"] = hits,
            };
            // Tells the caller the listing stopped at maxHits while more hits exist.
            if (total > hits.Count) o["note"] = $"{total} page hits, the first {hits.Count} listed";
            if (marks.Count > 0)
                o["markups"] = Arr(marks.Take(100).Select(m => (JsonNode)MarkupJson.Brief(d, m)));
            return J(o);
        });

    // ================================================================ markups

    [McpServerTool(Name = "zalvidor_list_markups", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Markups in stacking order, filtered. Brief: id, page, type, subject, box, colour, author, text, comment, measurement, status, layer. detail=true: every field, in the form zalvidor_add_markups takes.")]
    public Task<string> ListMarkups(
        [Description(DocHelp)] string doc,
        [Description(PagesHelp)] string? pages = null,
        [Description("Only this type, e.g. cloud, text, length.")] string? type = null,
        [Description("Only by this author.")] string? author = null,
        [Description("Only if text, comment or subject contain this.")] string? contains = null,
        [Description("Every field.")] bool detail = false,
        [Description("Skip this many.")] int offset = 0,
        [Description("Default 100, at most 1000.")] int limit = 100) =>
        workspace.Run(() => Task.FromResult(J(ListOf(workspace.Doc(doc), pages, type, author, contains, detail, offset, limit))));

    /// <summary>
    /// All filters must hold together; a null filter lets everything through, and only, when given,
    /// keeps just those ids; markups keep the store's order.
    /// </summary>
    internal static JsonObject ListOf(OpenDoc d, string? pages, string? type, string? author,
        string? contains, bool detail, int offset, int limit, IReadOnlyCollection<string>? only = null)
    {
        var set = Workspace.Pages(d, pages).ToHashSet();
        var all = d.Store.Markups.Where(m =>
            set.Contains(m.Page)
            && (only == null || only.Contains(m.Id))
            && (type == null || Json.Name(m.Type) == type.Trim().ToLowerInvariant())
            && (author == null || string.Equals(m.Author, author, StringComparison.OrdinalIgnoreCase))
            && (contains == null || new[] { m.Text, m.Comment, m.Subject }
                .Any(x => x.Contains(contains, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        // A negative offset counts as 0; limit is held between 1 and 1000.
        var skip = Math.Max(0, offset);
        var take = Math.Clamp(limit, 1, 1000);
        // detail gives every field in the form Take reads; otherwise the brief form.
        var marks = Arr(all.Skip(skip).Take(take)
            .Select(m => detail ? MarkupJson.Full(d, m, true) : MarkupJson.Brief(d, m)));
        var o = new JsonObject
        {
            ["doc"] = d.Id,
            ["total"] = all.Count,
            ["offset"] = skip,
            ["markups"] = marks,
        };
        // With 250 matches, offset 0 and limit 100, next is 100; at offset 200 no next is set
        // because 300 is past the end.
        if (skip + take < all.Count) o["next"] = skip + take;
        return o;
    }

    // ================================================================ render

    [McpServerTool(Name = "zalvidor_render_page", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("PNG of a page, or an area of it, with its markups. Point (x, y) is at pixel ((x - originX) * scale, (y - originY) * scale).")]
    public Task<CallToolResult> RenderPage(
        [Description(DocHelp)] string doc,
        [Description("Page number.")] int page,
        [Description("Default 100.")] double dpi = 100,
        [Description("Longest side at most (default 1600, max 4000).")] int maxPixels = 1600,
        [Description("Only this area: [x0, y0, x1, y1].")] double[]? region = null) =>
        workspace.Run(async () =>
        {
            // page is one-based; PageIndex turns it into the store index used below.
            var d = workspace.Doc(doc);
            var i = Workspace.PageIndex(d, page);
            // Page size for the area comes from the view's page info, not from d.Info.
            var res = await workspace.ViewOf(d);
            var info = res.Pages[i];

            // The area, in PDF points, cut to the page.
            double x0 = 0, y0 = 0, x1 = info.Width, y1 = info.Height;
            // Corners may come in any order and are cut to the page; [600, 500, -20, 100] on a 612
            // by 792 page becomes x 0 to 600 and y 100 to 500.
            if (region != null)
            {
                // Four finite numbers are required, so NaN or infinity never reaches the clamping.
                if (region.Length != 4 || region.Any(v => !double.IsFinite(v)))
                    throw new McpException("region is [x0, y0, x1, y1]");
                x0 = Math.Clamp(Math.Min(region[0], region[2]), 0, info.Width);
                x1 = Math.Clamp(Math.Max(region[0], region[2]), 0, info.Width);
                y0 = Math.Clamp(Math.Min(region[1], region[3]), 0, info.Height);
                y1 = Math.Clamp(Math.Max(region[1], region[3]), 0, info.Height);
                // An area wholly off the page collapses to a zero width or height when clamped,
                // and is refused here with any area under 1 point.
                if (x1 - x0 < 1 || y1 - y0 < 1)
                    throw new McpException("region is outside the page or empty");
            }
            // PDF points are 1/72 inch, so 100 dpi gives a scale of 100/72, about 1.389 pixels per
            // point.
            var scale = Math.Clamp(dpi, 10, 1200) / 72;
            // The longest side of the area may not exceed maxPixels: a 612 by 792 page at 300 dpi
            // would be 3300 pixels high, so the scale drops to 1600/792, about 2.02.
            scale = Math.Min(scale, Math.Clamp(maxPixels, 100, 4000) / Math.Max(x1 - x0, y1 - y0));

            // For an area, the pixel rectangle starts at the floored corner and is at least 1
            // pixel each way; for the whole page no rectangle is passed.
            PixelRect? rect = region == null ? null : new PixelRect(
                (int)Math.Floor(x0 * scale), (int)Math.Floor(y0 * scale),
                Math.Max(1, (int)Math.Round((x1 - x0) * scale)), Math.Max(1, (int)Math.Round((y1 - y0) * scale)));
            // A fresh Guid in the key makes each call's render request distinct; a null result
            // becomes an error.
            var r = await workspace.Engine.Render($"mcp:{res.DocId}:{i}:{Guid.NewGuid():N}",
                new RenderRequest(res.DocId, i, scale, 0, rect, false, 0), 1)
                ?? throw new McpException("The page could not be drawn");

            // The rendered image is encoded to PNG bytes for the image block.
            var png = Png.Encode((Pixels)r.Image, true);
            // Where a point lies in the picture.
            var info2 = new JsonObject
            {
                ["doc"] = d.Id,
                ["page"] = page,
                ["scale"] = Math.Round(scale, 6),
                ["width"] = r.Width,
                ["height"] = r.Height,
                ["originX"] = rect is { } rr ? Math.Round(rr.X / scale, 3) : 0,
                ["originY"] = rect is { } rr2 ? Math.Round(rr2.Y / scale, 3) : 0,
                ["pageWidth"] = Math.Round(info.Width, 2),
                ["pageHeight"] = Math.Round(info.Height, 2),
            };
            // The image block comes first, then the JSON giving scale and origin, computed from
            // the floored pixel corner, so the caller can map points to pixels.
            return new CallToolResult
            {
                Content =
                [
                    ImageContentBlock.FromBytes(png, "image/png"),
                    new TextContentBlock { Text = J(info2) },
                ],
            };
        });

    // ================================================================ markups: add

    [McpServerTool(Name = "zalvidor_add_markups", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description(
        "Adds markups (one undo step). Each: {type, page, points, text?, comment?, subject?, author?, layer?, style?: {stroke, fill, width, opacity, fontSize, textColor, dash, endings…}}; colours \"#rrggbb\"; points [[x, y], …]. " +
        "Points by type: rect/ellipse/cloud/text/highlight/stamp: two opposite corners; line/arrow/arrow2/length: start, end; polyline/perimeter: vertices; polygon/area: 3+ vertices; ink: stroke points; callout: arrow tip, text box corner, opposite corner; cloudcallout: cloud corner, opposite corner, text box corner, opposite corner, leader knee (a point between the two); angle: arm end, vertex, arm end; radius: centre, point on the circle; count: a point per item. " +
        "Style defaults to ZALVIDOR's for the type. For found text use zalvidor_mark_text.")]
    public Task<string> AddMarkups(
        [Description(DocHelp)] string doc,
        [Description("Array of markup objects.")] JsonElement markups,
        [Description(Author)] string? author = null) =>
        workspace.Run(() =>
        {
            // The document is found before the input is checked, so a bad id is reported first.
            var d = workspace.Doc(doc);
            // Anything other than a JSON array is refused as a whole, before any markup is read.
            if (markups.ValueKind != JsonValueKind.Array)
                throw new McpException("markups must be an array of markup objects");
            // The size limit is checked before any element is parsed.
            if (markups.GetArrayLength() > 1000)
                throw new McpException("At most 1000 markups in one call");
            // One author is resolved for the whole batch; Take receives it as the default for each
            // markup.
            var who = AuthorOr(author);

            var made = new List<Markup>();
            var rejected = new JsonArray();
            var index = 0;
            // Each element is judged on its own, so one bad markup does not stop the others.
            foreach (var el in markups.EnumerateArray())
            {
                // Each goes through the same checks a hand-drawn one does.
                var node = JsonNode.Parse(el.GetRawText()) as JsonObject;
                // Non-objects are rejected through Fail, which sets why so both branches of the
                // conditional assign it; objects first lose caller-supplied ids, timestamps and
                // measurement in Fresh.
                var m = node != null ? MarkupJson.Take(d, Fresh(node), who, out var why) : Fail("not an object", out why);
                // Checked after Take so the layer is the one Take settled on; a layer the store
                // does not return is not refused here.
                if (m?.Layer is { } lay && d.Store.Layer(lay) is { Locked: true })
                {
                    m = null;
                    why = $"layer '{lay}' is locked";
                }
                // index counts rejected and accepted elements alike, so it matches the element's
                // position in the caller's array.
                if (m != null) made.Add(m);
                else rejected.Add(new JsonObject { ["index"] = index, ["problem"] = why });
                index++;
            }
            // All accepted markups go in through one AddMany call.
            d.Store.AddMany(made, null); // one undo step
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["added"] = Arr(made.Select(m => (JsonNode)m.Id)),
                ["unsaved"] = d.Store.Dirty,
            };
            // rejected is left out of the reply when every element was taken.
            if (rejected.Count > 0) o["rejected"] = rejected;
            return Task.FromResult(J(o));
        });

    /// <summary>
    /// Changes the given object in place and returns it, so it can be used inline; a missing key is
    /// simply skipped by Remove.
    /// </summary>
    internal static JsonObject Fresh(JsonObject o)
    {
        // Ids and timestamps are made here, not taken from the caller.
        o.Remove("id");
        o.Remove("created");
        o.Remove("modified");
        o.Remove("measurement");
        return o;
    }

    /// <summary>
    /// Lets a failure be written as an expression that also fills the out reason, as the
    /// conditional in AddMarkups needs.
    /// </summary>
    private static Markup? Fail(string why, out string problem)
    {
        problem = why;
        return null;
    }

    [McpServerTool(Name = "zalvidor_mark_text", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Highlights, underlines or strikes out found text. The marked text becomes the comment unless one is given.")]
    public Task<string> MarkText(
        [Description(DocHelp)] string doc,
        [Description("Text to find.")] string query,
        [Description("highlight, underline or strikeout.")] string kind = "highlight",
        [Description(PagesHelp)] string? pages = null,
        [Description("Which hit (from 1); 0: all (at most 200).")] int occurrence = 0,
        [Description("\"#rrggbb\"; empty: the default.")] string? color = null,
        [Description("Comment; empty: the marked text.")] string? comment = null,
        [Description(Author)] string? author = null) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // Any other kind is refused before the document's text is read.
            if (kind is not ("highlight" or "underline" or "strikeout"))
                throw new McpException("kind is highlight, underline or strikeout");
            if (TextGeom.SearchRegex(query) == null)
                throw new McpException("Nothing to find: the query has no words");
            var who = AuthorOr(author);
            var made = new List<Markup>();
            var rejected = new List<string>();
            // seen counts hits across all selected pages in order, so occurrence is global: with 2
            // hits on page 1 and 4 on page 2, occurrence 3 is the first hit on page 2.
            var seen = 0;
            foreach (var i in Workspace.Pages(d, pages))
            {
                var txt = await TextOf(d, i);
                var info = d.Info(i);
                foreach (var (start, end) in TextGeom.FindAll(txt, query))
                {
                    seen++;
                    // Hits before the wanted one are only counted.
                    if (occurrence > 0 && seen != occurrence) continue;
                    var lines = TextGeom.LineBoxes(txt, start, end);
                    // A hit with no line boxes is still counted in seen but makes no markup.
                    if (lines.Count == 0) continue;
                    // Each point is passed through the page info's Matrix before it goes into the
                    // node.
                    JsonNode P(Pt p)
                    {
                        var s = info.Matrix.Apply(p);
                        return new JsonArray(s.X, s.Y);
                    }
                    JsonArray Points(IEnumerable<Pt> pts) => Arr(pts.Select(P));
                    // One quad per text line; their shared bounding box gives the two corners used
                    // as the markup's points.
                    var quads = lines.Select(TextGeom.QuadOf).ToList();
                    // The box around all the quads.
                    var whole = Model.Markups.Bbox(quads.SelectMany(q => q));
                    // The node has the same shape a caller would send to zalvidor_add_markups, so
                    // it passes the same Take checks.
                    var node = new JsonObject
                    {
                        ["type"] = kind,
                        ["page"] = i + 1,
                        ["points"] = Points(new Pt[] { new(whole.X0, whole.Y0), new(whole.X1, whole.Y1) }),
                        ["quads"] = Arr(quads.Select(q => (JsonNode)Points(q))),
                        ["comment"] = string.IsNullOrEmpty(comment) ? TextGeom.RangeText(txt, start, end) : comment,
                    };
                    // A colour, when given, is only set as the stroke; the other style fields stay
                    // at Take's defaults.
                    if (!string.IsNullOrEmpty(color)) node["style"] = new JsonObject { ["stroke"] = color };
                    var m = MarkupJson.Take(d, node, who, out var why);
                    if (m != null) made.Add(m);
                    else rejected.Add(why ?? "");
                    // Stops at 200 made markups, rejected ones not counting, or once the wanted
                    // hit has been handled.
                    if (made.Count >= 200 || occurrence > 0 && seen == occurrence) break;
                }
                // The outer loop needs its own test, as the inner break only leaves the current
                // page.
                if (made.Count >= 200 || occurrence > 0 && seen >= occurrence) break;
            }
            // With occurrence 5 and 3 hits in all, nothing is made and the message says there are
            // only 3.
            if (made.Count == 0 && rejected.Count == 0)
                throw new McpException(seen == 0
                    ? $"'{query}' was not found"
                    : $"There are only {seen} hit(s) of '{query}'");
            // All marks from one call are added together.
            d.Store.AddMany(made, null);
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["added"] = Arr(made.Select(m => (JsonNode)m.Id)),
                ["unsaved"] = d.Store.Dirty,
            };
            if (rejected.Count > 0) o["rejected"] = Arr(rejected.Select(r => (JsonNode)r));
            return J(o);
        });

    [McpServerTool(Name = "zalvidor_update_markup", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Changes a markup: given fields replace its own (style fields one by one), e.g. {\"text\": \"…\"}, {\"style\": {\"stroke\": \"#0000ff\"}}, {\"status\": \"Accepted\"}, or new points. Locked markups are refused.")]
    public Task<string> UpdateMarkup(
        [Description(DocHelp)] string doc,
        [Description("Markup id.")] string id,
        [Description("Fields to change.")] JsonElement changes) =>
        workspace.Run(() =>
        {
            var d = workspace.Doc(doc);
            // An unknown id is refused before the changes are looked at.
            var m = d.Store.Get(id) ?? throw new McpException($"No markup '{id}' in {d.Name}");
            // Changed does all checks and throws before the store is touched, so a refused change
            // leaves the markup as it was.
            var taken = Changed(d, m, changes);
            // Take's result is applied to the stored markup through Assign inside the store's
            // Update.
            d.Store.Update(id, x => Model.Markups.Assign(x, taken), true);
            // The markup is read back from the store, so the reply shows it as stored after the
            // update.
            return Task.FromResult(J(new JsonObject
            {
                ["doc"] = d.Id,
                ["markup"] = MarkupJson.Brief(d, d.Store.Get(id)!),
                ["unsaved"] = d.Store.Dirty,
            }));
        });

    // The markup as the changes would leave it: given fields replace its own
    // (style fields one by one). Refused if it is locked or would move to a
    // locked layer.
    internal static Markup Changed(OpenDoc d, Markup m, JsonElement changes)
    {
        // The lock test comes first, so a locked markup is refused whatever the changes are.
        if (d.Store.IsLocked(m)) throw new McpException("That markup is locked (or on a locked layer)");
        if (changes.ValueKind != JsonValueKind.Object)
            throw new McpException("changes must be an object of fields");
        // The markup's current fields in the form Take reads, without measurement, so the changes
        // are merged onto a complete markup.
        var node = MarkupJson.Full(d, m, false);
        node.Remove("measurement");
        // Top-level keys replace the markup's own; id, timestamps and measurement cannot be set by
        // the caller.
        foreach (var (key, value) in JsonNode.Parse(changes.GetRawText())!.AsObject())
        {
            if (key is "id" or "created" or "modified" or "measurement") continue;
            // Style is merged key by key when both sides are objects: {stroke: "#ff0000", width:
            // 2} with {stroke: "#0000ff"} gives {stroke: "#0000ff", width: 2}; otherwise a given
            // style replaces the whole field.
            if (key == "style" && value is JsonObject style && node["style"] is JsonObject cur)
            {
                // DeepClone is needed because a JsonNode can belong to only one parent, and these
                // values already belong to the parsed object.
                foreach (var (k, v) in style) cur[k] = v?.DeepClone();
                continue;
            }
            node[key] = value?.DeepClone();
        }
        // The markup's own author is given as the default, not the login name.
        var taken = MarkupJson.Take(d, node, m.Author, out var why)
            ?? throw new McpException("Not changed: " + why);
        // Only a move to another layer is checked here; staying on a locked layer was already
        // refused by the lock test.
        if (taken.Layer is { } lay && lay != m.Layer && d.Store.Layer(lay) is { Locked: true })
            throw new McpException($"Layer '{lay}' is locked");
        return taken;
    }

    // ================================================================ markups: delete

    [McpServerTool(Name = "zalvidor_delete_markups", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Deletes markups by id (locked ones are left).")]
    public Task<string> DeleteMarkups(
        [Description(DocHelp)] string doc,
        [Description("Markup ids.")] string[] ids) =>
        workspace.Run(() =>
        {
            var d = workspace.Doc(doc);
            // Unknown ids give null from Get and are dropped by OfType.
            var found = ids.Select(d.Store.Get).OfType<Markup>().ToList();
            // Locked markups are kept and reported, not deleted.
            var locked = found.Where(d.Store.IsLocked).Select(m => m.Id).ToList();
            // Except also removes repeated ids, so a markup listed twice is deleted once.
            var deleted = found.Select(m => m.Id).Except(locked).ToList();
            // All unlocked ones go in a single RemoveMany call.
            d.Store.RemoveMany(deleted);
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["deleted"] = Arr(deleted.Select(x => (JsonNode)x)),
                ["unsaved"] = d.Store.Dirty,
            };
            if (locked.Count > 0) o["locked"] = Arr(locked.Select(x => (JsonNode)x));
            // Ids matching no markup are reported; Except lists each once.
            var missing = ids.Except(found.Select(m => m.Id)).ToList();
            if (missing.Count > 0) o["notFound"] = Arr(missing.Select(x => (JsonNode)x));
            return Task.FromResult(J(o));
        });

    [McpServerTool(Name = "zalvidor_undo", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Takes back the last change to a document.")]
    public Task<string> Undo([Description(DocHelp)] string doc) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // With nothing to undo, an error is returned and the engine is not touched.
            if (!d.Store.CanUndo) throw new McpException("Nothing to undo");
            d.Store.Undo();
            // The engine is synced after the store undo; a failure there gives a note, while the
            // undo itself stays done.
            var note = await workspace.SyncEngine(d);
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["markupCount"] = d.Store.Markups.Count,
                ["unsaved"] = d.Store.Dirty,
                ["canUndo"] = d.Store.CanUndo,
            };
            if (note != null)
                o["note"] = "The page's text edits could not be shown again: " + note;
            return J(o);
        });

    // ================================================================ save as, extract, flatten, export

    [McpServerTool(Name = "zalvidor_save_as", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = false)]
    [Description("Writes the document with its markups to a PDF (annotations nobody changed are kept exactly). Replaces a file only with overwrite=true. Afterwards the document is that file.")]
    public Task<string> SaveAs(
        [Description(DocHelp)] string doc,
        [Description("PDF to write.")] string path,
        [Description("Replace an existing file.")] bool overwrite = false) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // Target checks the path, extension and overwrite rule; writing over the document's
            // own file is allowed here.
            var full = workspace.Target(d, path, overwrite, ".pdf", out _);
            // The snapshot is taken before the save request is built and awaited, and MarkSaved is
            // given it rather than the store's state afterwards.
            var snap = d.Store.Snap();
            // note carries anything RequestOf could not include; it is returned to the caller when
            // not empty.
            var req = Workspace.RequestOf(d, out var note);
            var bytes = await workspace.Engine.Save(d.Result.DocId, req);
            await Workspace.WriteFile(full, bytes);
            // After writing, the document takes on the new file's path, name and stamp.
            d.Path = full;
            d.Name = Path.GetFileName(full);
            d.Stamp = Workspace.StampOf(full);
            d.Store.MarkSaved(snap);
            var o = new JsonObject
            {
                ["doc"] = d.Id,
                ["saved"] = full,
                ["bytes"] = bytes.Length,
                ["markupCount"] = req.Markups.Count,
            };
            if (note.Length > 0) o["note"] = note;
            return J(o);
        });

    [McpServerTool(Name = "zalvidor_extract_pages", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Writes some pages, with their markups, to a new PDF.")]
    public Task<string> ExtractPages(
        [Description(DocHelp)] string doc,
        [Description("Pages, e.g. \"1-3, 5\".")] string pages,
        [Description("PDF to write.")] string path,
        [Description("Replace an existing file.")] bool overwrite = false) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // Empty pages are refused because Pages would take empty to mean all of them.
            if (string.IsNullOrWhiteSpace(pages)) throw new McpException("Say which pages, e.g. \"1-3, 5\"");
            var which = Workspace.Pages(d, pages);
            var full = workspace.Target(d, path, overwrite, ".pdf", out var same);
            // Writing the extract over the source file is refused.
            if (same) throw new McpException("That is the document's own file: write the pages to another file");
            // The request's note is dropped here; only the chosen pages are written.
            var bytes = await workspace.Engine.Extract(d.Result.DocId, Workspace.RequestOf(d, out _), which);
            await Workspace.WriteFile(full, bytes);
            return J(new JsonObject { ["doc"] = d.Id, ["saved"] = full, ["bytes"] = bytes.Length, ["pages"] = which.Count });
        });

    [McpServerTool(Name = "zalvidor_flatten", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Writes a copy with the markups burnt into the pages (no longer editable).")]
    public Task<string> Flatten(
        [Description(DocHelp)] string doc,
        [Description("PDF to write.")] string path,
        [Description(PagesHelp)] string? pages = null,
        [Description("Leave out hidden markups.")] bool visibleOnly = true,
        [Description("Replace an existing file.")] bool overwrite = false) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // null stands for all pages in the engine call.
            var which = string.IsNullOrWhiteSpace(pages) ? null : Workspace.Pages(d, pages);
            var full = workspace.Target(d, path, overwrite, ".pdf", out var same);
            if (same) throw new McpException("That is the document's own file: write the flattened copy to another file");
            // The request is built from the document's current markups.
            var req = Workspace.RequestOf(d, out _);
            // Only the request's list is replaced; the store keeps its hidden markups.
            if (visibleOnly) req.Markups = req.Markups.Where(d.Store.IsVisible).ToList();
            var bytes = await workspace.Engine.Flatten(d.Result.DocId, req, which, false);
            await Workspace.WriteFile(full, bytes);
            return J(new JsonObject { ["doc"] = d.Id, ["saved"] = full, ["bytes"] = bytes.Length });
        });

    [McpServerTool(Name = "zalvidor_export_markups", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Writes the markups list to a file: json (ZALVIDOR can import it) or csv (a row per markup).")]
    public Task<string> ExportMarkups(
        [Description(DocHelp)] string doc,
        [Description("File to write (.json or .csv).")] string path,
        [Description("json or csv; empty: from the name.")] string? format = null,
        [Description("Replace an existing file.")] bool overwrite = false) =>
        workspace.Run(async () =>
        {
            var d = workspace.Doc(doc);
            // With no format the file extension decides, so "out.CSV" gives csv.
            var fmt = (string.IsNullOrWhiteSpace(format) ? Path.GetExtension(path).TrimStart('.') : format).Trim().ToLowerInvariant();
            if (fmt is not ("json" or "csv")) throw new McpException("format is json or csv");
            // The extension passed to Target is the chosen format's.
            var full = workspace.Target(d, path, overwrite, "." + fmt, out _);
            var text = fmt == "csv" ? Exports.Csv(d) : Exports.MarkupsJson(d);
            // UTF8Encoding(false) writes no byte-order mark.
            await Workspace.WriteFile(full, new UTF8Encoding(false).GetBytes(text));
            // markupCount is every markup in the store, as both exports take the whole list.
            return J(new JsonObject { ["doc"] = d.Id, ["saved"] = full, ["markupCount"] = d.Store.Markups.Count });
        });
}
