// The assistant inside the app: these tools work in the document the user has open, with a
// window in front of them. ZALVIDOR has to be running and have its assistant bridge on; the other
// tools (ZalvidorTools.cs) work on files and need nothing.

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

/// <summary>
/// Runs tools against the document shown in the running app. Each tool runs inside ws.Run and talks
/// to the app through Live.Ask, which sends a named request with an optional JSON body and an
/// optional wait, and returns the app's JSON reply. Most tools first call Live.Shown to get the
/// local copy of the shown document, the user's name and the selected ids. Listing markups and
/// matching markups are worked out on that local copy, while page text, page search, view changes
/// and edits go to the app. Inputs are checked here before anything is sent, and replies are
/// serialised with ZalvidorTools.J.
/// </summary>
[McpServerToolType]
public sealed class LiveTools(Workspace ws)
{
    /// <summary>
    /// Wraps each id as a JsonNode so the list can go into a reply or request; used for the
    /// selection in ListMarkups and for the ids sent to remove and select.
    /// </summary>
    static JsonArray Ids(IEnumerable<string> ids) => ZalvidorTools.Arr(ids.Select(x => (JsonNode)x));

    /// <summary>
    /// Turns a pages spec such as "1-3, 5" into the page indices for this document. GetText and
    /// Find add 1 to the page the app reports, so these indices are zero-based.
    /// </summary>
    static JsonArray Indices(OpenDoc d, string pages) =>
        [.. Workspace.Pages(d, pages).Select(i => (JsonNode)i)];

    /// <summary>
    /// A null reply to "state" becomes an empty object, so the tool still returns JSON.
    /// </summary>
    [McpServerTool(Name = "zalvidor_live_status", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Whether ZALVIDOR is open with its assistant bridge on, its tabs and, of the document "
        + "in front: pages, the user's page and zoom, tool, selected markup ids, unsaved changes. "
        + "The zalvidor_live_ tools work in that document as it is in the window.")]
    public Task<string> Status() => ws.Run(async () =>
        ZalvidorTools.J(await Live.Ask("state") ?? new JsonObject()));

    [McpServerTool(Name = "zalvidor_live_list_markups", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("As zalvidor_list_markups, for the document shown in ZALVIDOR. selectedOnly=true: only "
        + "the user's selection.")]
    public Task<string> ListMarkups(
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("Only this type.")] string? type = null,
        [Description("Only by this author.")] string? author = null,
        [Description("Only if text, comment or subject contain this.")] string? contains = null,
        [Description("Only the selected markups.")] bool selectedOnly = false,
        [Description("Every field.")] bool detail = false,
        [Description("Skip this many.")] int offset = 0,
        [Description("Default 100, at most 1000.")] int limit = 100) =>
        ws.Run(async () =>
        {
            // Shown gives the document in front, the user's name set in ZALVIDOR and the ids of the
            // selected markups.
            var (d, _, selected) = await Live.Shown();
            // Filtering and paging run on the local copy of the document, not in the app. With
            // selectedOnly the selected ids restrict the list, and otherwise null means no
            // restriction.
            JsonObject o = ZalvidorTools.ListOf(d, pages, type, author, contains, detail, offset, limit,
                only: selectedOnly ? selected : null);
            o["doc"] = d.Name;
            // The selection is returned even when selectedOnly is false, so the caller can see
            // what the user has picked.
            o["selected"] = Ids(selected);
            return ZalvidorTools.J(o);
        });

    [McpServerTool(Name = "zalvidor_live_get_text", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("As zalvidor_get_text, for the document shown in ZALVIDOR.")]
    public Task<string> GetText(
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("Default 20000, at most 200000.")] int maxChars = 20000) =>
        ws.Run(async () =>
        {
            OpenDoc d = (await Live.Shown()).Doc;
            // The budget is kept between 100 and 200000 characters: maxChars 50 gives 100, and
            // 500000 gives 200000.
            var budget = Math.Clamp(maxChars, 100, 200_000);
            var outPages = new JsonArray();
            var cut = false;
            // Pages are asked for 20 at a time with a wait of 120, so a large document is not sent
            // in one reply and reading stops as soon as the budget runs out.
            foreach (var chunk in Workspace.Pages(d, pages).Chunk(20))
            {
                // A reply that is not an array counts as no pages for this chunk rather than an
                // error.
                var r = await Live.Ask("text", new JsonObject { ["pages"] = new JsonArray(
                    chunk.Select(i => (JsonNode)i).ToArray()) }, 120) as JsonArray ?? new JsonArray();
                foreach (var e in r)
                {
                    var text = (string?)e!["text"] ?? "";
                    // Line endings become "\n" before counting, so each CRLF costs one character
                    // of budget instead of two.
                    text = text.Replace("\r\n", "\n").Replace('\r', '\n');
                    // Example: with 100 characters left, a page of 150 is cut to its first 100,
                    // and cut is set.
                    if (text.Length > budget) { text = text[..budget]; cut = true; }
                    budget -= text.Length;
                    outPages.Add(new JsonObject { ["page"] = (int)e["page"]! + 1, ["text"] = text });
                    // Running out of budget also sets cut, even when the last page fitted exactly.
                    // Because of this, the truncation note is added and no further pages are asked
                    // for.
                    if (cut || budget <= 0) { cut = true; break; }
                }

                // Leaves the chunk loop too, so no more requests go to the app.
                if (cut) break;
            }

            var o = new JsonObject { ["doc"] = d.Name, ["pages"] = outPages };
            // The note repeats the clamped limit and names the last page listed (1-based), so the
            // caller knows where to go on.
            if (cut && outPages.Count > 0)
                o["truncated"] = $"cut at {Math.Clamp(maxChars, 100, 200_000)} characters: ask for the "
                    + "pages after page " + outPages[^1]!["page"];
            return ZalvidorTools.J(o);
        });

    [McpServerTool(Name = "zalvidor_live_find", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("As zalvidor_find, for the document shown in ZALVIDOR.")]
    public Task<string> Find(
        [Description("Text to find.")] string query,
        [Description("Pages, e.g. \"1-3, 5\"; empty: all.")] string? pages = null,
        [Description("Default 50, at most 500.")] int maxHits = 50) =>
        ws.Run(async () =>
        {
            // The regex is used only for markups below, and the app gets the raw query. A query
            // with no words fails here before the app is asked.
            var re = TextGeom.SearchRegex(query)
                ?? throw new McpException("Nothing to find: the query has no words");
            (OpenDoc d, _, _) = await Live.Shown();
            var which = Workspace.Pages(d, pages);
            // The hit cap sent to the app is kept between 1 and 500.
            var scanCap = Math.Clamp(maxHits, 1, 500);
            // A reply that is not an object becomes empty, which gives no hits and a total of 0.
            JsonObject na = await Live.Ask("find", new JsonObject
            {
                ["query"] = query,
                ["max"] = scanCap,
                ["pages"] = Indices(d, pages),
            }, 120) as JsonObject ?? [];
            JsonArray page = [];
            JsonArray hits = na["hits"] as JsonArray ?? [];
            foreach (JsonObject h in hits.Cast<JsonObject>())
            {
                var i = (int)h["page"]!;
                if (i < 0 || i >= d.PageCount) continue;    // a stale index against a changed document
                // Each box the app reports is passed through MarkupJson.ShownBox with this page's
                // info before it is returned.
                PageInfo info = d.Info(i);
                page.Add(new JsonObject
                {
                    ["page"] = i + 1,
                    ["text"] = (string?)h["text"],
                    ["context"] = (string?)h["context"],
                    ["boxes"] = ZalvidorTools.Arr((h["boxes"] as JsonArray ?? []).Select(b =>
                        MarkupJson.ShownBox(info, new Box((double)b![0]!, (double)b[1]!, (double)b[2]!, (double)b[3]!)))),
                });
            }
            // The app's total counts every hit it found. If it gives none, the number listed is
            // used.
            int total = (int?)na["total"] ?? page.Count;
            HashSet<int> want = [.. which];
            // Markups are matched locally on the requested pages, against their text, comment or
            // subject.
            var hitMarks = d.Store.Markups.Where(m => want.Contains(m.Page)
                && (re.IsMatch(m.Text) || re.IsMatch(m.Comment) || re.IsMatch(m.Subject))).ToList();
            var r = new JsonObject { ["doc"] = d.Name, ["query"] = query, ["pageHits"] = total, ["hits"] = page };
            // Example: a total of 80 with 50 listed gives "80 page hits, the first 50 listed".
            if (total > page.Count) r["note"] = $"{total} page hits, the first {page.Count} listed";
            if (hitMarks.Count > 0)
                r["markups"] = ZalvidorTools.Arr(hitMarks.Take(100).Select(m => (JsonNode)MarkupJson.Brief(d, m)));
            return ZalvidorTools.J(r);
        });

    [McpServerTool(Name = "zalvidor_live_add_markups", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false)]
    [Description("As zalvidor_add_markups, in the document shown in ZALVIDOR: the user sees them at once "
        + "(one undo step there). Not saved until the user, or zalvidor_live_save, saves.")]
    public Task<string> AddMarkups(
        [Description("Array of markup objects.")] JsonElement markups,
        [Description("Author; empty: the name set in ZALVIDOR.")] string? author = null) =>
        ws.Run(async () =>
        {
            // The shape and size of the input are checked before the app is contacted.
            if (markups.ValueKind != JsonValueKind.Array)
                throw new McpException("markups must be an array of markup objects");
            if (markups.GetArrayLength() > 1000) throw new McpException("At most 1000 markups in one call");
            var (d, name, _) = await Live.Shown();
            // A blank or whitespace-only author falls back to the name set in ZALVIDOR.
            var by = string.IsNullOrWhiteSpace(author) ? name : author.Trim();
            var send = new JsonArray();
            var refused = new JsonArray();
            var n = 0;
            foreach (JsonElement e in markups.EnumerateArray())
            {
                // This default reason stands for elements that are not JSON objects.
                // MarkupJson.Take replaces it through its out parameter when it rejects an object.
                var why = "not an object";
                // Each element is re-parsed into a JsonObject and passed through
                // ZalvidorTools.Fresh before MarkupJson.Take builds a markup. Take returns null
                // when the markup is not accepted.
                Markup? m = System.Text.Json.Nodes.JsonNode.Parse(e.GetRawText()) is JsonObject o
                    ? MarkupJson.Take(d, ZalvidorTools.Fresh(o), by, out why) : null;
                // A markup on a locked layer of the document is refused, naming the layer.
                if (m is { Layer: { } uli } && d.Store.Layer(uli) is { Locked: true })
                {
                    m = null;
                    why = $"layer '{uli}' is locked";
                }

                // Accepted markups are written with Json.Write and parsed back into nodes for the
                // request body.
                if (m != null) send.Add(System.Text.Json.Nodes.JsonNode.Parse(Json.Write(m)));
                else refused.Add(new JsonObject { ["index"] = n, ["problem"] = why });
                // n counts every element, accepted or not, so each rejected entry's index matches
                // its position in the input array.
                n++;
            }

            // When nothing was accepted, the app is not asked at all and "added" comes back empty.
            JsonObject? shown = send.Count == 0 ? null : await Live.Ask("add", new JsonObject { ["markups"] = send })
                as JsonObject;
            // The reply's "added" node is deep-cloned, since a JsonNode that already has a parent
            // cannot be added to another object.
            var r = new JsonObject { ["doc"] = d.Name, ["added"] = shown?["added"]?.DeepClone() ?? new JsonArray() };
            // refusedByZalvidor is set only when the app reports a positive count.
            if ((int?)shown?["refused"] is > 0 and var junked) r["refusedByZalvidor"] = junked;
            // rejected lists the ones this tool refused; refusedByZalvidor is the count the app
            // itself refused.
            if (refused.Count > 0) r["rejected"] = refused;
            return ZalvidorTools.J(r);
        });

    [McpServerTool(Name = "zalvidor_live_update_markup", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false)]
    [Description("As zalvidor_update_markup, in the document shown in ZALVIDOR.")]
    public Task<string> UpdateMarkup(
        [Description("Markup id.")] string id,
        [Description("Fields to change.")] JsonElement changes) =>
        ws.Run(async () =>
        {
            var (d, _, _) = await Live.Shown();
            // Unknown ids fail against the local copy before anything is sent to the app.
            Markup m = d.Store.Get(id) ?? throw new McpException($"No markup '{id}' in {d.Name}");
            // ZalvidorTools.Changed builds the changed markup as a separate value, taken. The
            // stored markup m is handed to Model.Markups.Assign only below.
            Markup taken = ZalvidorTools.Changed(d, m, changes);
            // The request is awaited before the local copy is touched, so a failing request leaves
            // m as it was.
            await Live.Ask("update", new JsonObject
            {
                ["id"] = id,
                ["markup"] = System.Text.Json.Nodes.JsonNode.Parse(Json.Write(taken)),
            });
            // After Assign, Brief reports m.
            Model.Markups.Assign(m, taken);
            return ZalvidorTools.J(new JsonObject { ["doc"] = d.Name, ["markup"] = MarkupJson.Brief(d, m) });
        });

    [McpServerTool(Name = "zalvidor_live_delete_markups", ReadOnly = false, Destructive = true, Idempotent = false,
        OpenWorld = false)]
    [Description("Deletes markups of the document shown in ZALVIDOR by id (locked ones are left; Ctrl+Z "
        + "there brings them back).")]
    public Task<string> DeleteMarkups([Description("Markup ids.")] string[] ids) =>
        ws.Run(async () => ZalvidorTools.J(await Live.Ask("remove", new JsonObject { ["ids"] = Ids(ids ?? []) })
            ?? new JsonObject()));

    /// <summary>
    /// A null ids array is sent as an empty list, and the reply is passed through.
    /// </summary>
    [McpServerTool(Name = "zalvidor_live_select", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = false)]
    [Description("Selects markups in ZALVIDOR and, unless reveal=false, scrolls the first into view. An "
        + "empty list clears the selection.")]
    public Task<string> Select(
        [Description("Markup ids.")] string[] ids,
        [Description("Scroll the first into view.")] bool reveal = true) =>
        ws.Run(async () => ZalvidorTools.J(await Live.Ask("select",
            new JsonObject { ["ids"] = Ids(ids ?? []), ["reveal"] = reveal }) ?? new JsonObject()));

    [McpServerTool(Name = "zalvidor_live_go_to", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = false)]
    [Description("Moves the user's view in ZALVIDOR to a page, optionally centring a region. Changes nothing "
        + "in the document.")]
    public Task<string> GoTo(
        [Description("Page number.")] int page,
        [Description("Area to centre: [x0, y0, x1, y1].")] double[]? region = null,
        [Description("Factor (1 = 100%); 0 with a region: fill the view; empty: unchanged.")] double? zoom = null) =>
        ws.Run(async () =>
        {
            OpenDoc d = (await Live.Shown()).Doc;
            // The user's page number is mapped to the index that is sent to the app.
            var i = Workspace.PageIndex(d, page);
            var o = new JsonObject { ["page"] = i };
            if (region != null)
            {
                if (region.Length != 4 || region.Any(v => !double.IsFinite(v)))
                    throw new McpException("region is [x0, y0, x1, y1]");
                // The region is taken in the coordinates the page matrix maps to. Its two corners
                // are mapped back through the inverted matrix, and the box of the mapped points is
                // sent.
                Mat toPage = d.Info(i).Matrix.Invert();
                Box pb = Model.Markups.Bbox(new[] { new Pt(region[0], region[1]), new Pt(region[2], region[3]) }
                    .Select(toPage.Apply));
                o["box"] = new JsonArray(pb.X0, pb.Y0, pb.X1, pb.Y1);
            }

            if (zoom is { } z)
            {
                // Zoom must be a finite factor from 0 to 64, where 0 means fill the view.
                if (!double.IsFinite(z) || z < 0 || z > 64)
                    throw new McpException("zoom is a factor up to 64 (1 = 100%), or 0 with a region");
                if (z == 0 && region == null) throw new McpException("zoom 0 (fill the view) needs a region");
                // The app gets the string "fit" for 0 and the number otherwise.
                o["zoom"] = z == 0 ? "fit" : z;
            }

            return ZalvidorTools.J(await Live.Ask("goto", o) ?? new JsonObject());
        });

    [McpServerTool(Name = "zalvidor_live_screenshot", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("PNG of the ZALVIDOR window as the user sees it. To look at a place, move the view there "
        + "first with zalvidor_live_go_to.")]
    public Task<CallToolResult> Screenshot(
        [Description("Longest side at most (default 1600, max 4000).")]
        int maxPixels = 1600) =>
        ws.Run(async () =>
        {
            // The size limit is kept between 200 and 4000 pixels. A reply that is not an object is
            // an error.
            var a = await Live.Ask("shot", new JsonObject { ["max"] = Math.Clamp(maxPixels, 200, 4000) })
                as JsonObject ?? throw new McpException("ZALVIDOR gave no picture");
            var png = Convert.FromBase64String((string?)a["png"] ?? "");
            // The picture and its size are returned as two content blocks. Width and height are
            // deep-cloned out of the reply tree.
            return new CallToolResult
            {
                Content =
                [
                    ImageContentBlock.FromBytes(png, "image/png"),
                    new TextContentBlock { Text = ZalvidorTools.J(new JsonObject
                        { ["width"] = a["width"]?.DeepClone(), ["height"] = a["height"]?.DeepClone() }) },
                ],
            };
        });

    [McpServerTool(Name = "zalvidor_live_open", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = false)]
    [Description("Opens a PDF in ZALVIDOR in a tab of its own, or with tab shows another of its tabs.")]
    public Task<string> Open(
        [Description("PDF path; empty with tab.")] string? path = null,
        [Description("Tab number (from zalvidor_live_status) to show instead.")]
        int tab = 0) =>
        ws.Run(async () =>
        {
            // Tab numbers are 1-based for the caller and sent zero-based, so tab 2 becomes index
            // 1. A tab of 0 or less means open the path instead.
            if (tab > 0)
                return ZalvidorTools.J(await Live.Ask("tab", new JsonObject { ["index"] = tab - 1 })
                    ?? new JsonObject());
            // A missing path is passed to ws.Allowed as an empty string. The existence and
            // extension checks then run on the path Allowed returns.
            var p = ws.Allowed(path ?? "");
            if (!File.Exists(p)) throw new McpException($"No file at {p}");
            if (!p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                throw new McpException("Only PDFs are opened this way");
            // Opening waits 120, as reading page text does.
            return ZalvidorTools.J(await Live.Ask("open", new JsonObject { ["path"] = p }, 120) ?? new JsonObject());
        });

    [McpServerTool(Name = "zalvidor_live_undo", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false)]
    [Description("Undoes the last change in the document shown in ZALVIDOR, whoever made it; redo=true redoes.")]
    public Task<string> Undo([Description("Redo instead.")] bool redo = false) =>
        ws.Run(async () => ZalvidorTools.J(await Live.Ask(redo ? "redo" : "undo") ?? new JsonObject()));

    [McpServerTool(Name = "zalvidor_live_save", ReadOnly = false, Destructive = true, Idempotent = false,
        OpenWorld = false)]
    [Description("Saves the document shown in ZALVIDOR: without a path as Save (ZALVIDOR may ask its user "
        + "first), with a path as Save As. Only when the user asked to save.")]
    public Task<string> Save(
        [Description("PDF to save as; empty: Save.")] string? path = null,
        [Description("With a path: replace an existing file.")] bool overwrite = false) =>
        ws.Run(async () =>
        {
            // An empty body means a plain Save, and a path turns the request into Save As.
            var o = new JsonObject();
            if (!string.IsNullOrWhiteSpace(path))
                o["path"] = ws.Target(null, path, overwrite, ".pdf", out _);
            // Save waits longer than the other requests, since ZALVIDOR may ask its user first.
            var r = await Live.Ask("save", o, 180) as JsonObject ?? [];
            // A reply without saved=true is treated as failure. The app's "said" text is added to
            // the message when it is not empty.
            if (!((bool?)r["saved"] ?? false))
                throw new McpException("ZALVIDOR did not save the document"
                    + ((string?)r["said"] is { Length: > 0 } said ? ": " + said : ""));
            return ZalvidorTools.J(r);
        });
}
