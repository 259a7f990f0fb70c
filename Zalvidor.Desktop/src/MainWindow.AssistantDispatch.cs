/*
 * Carries out one named assistant request against this window and returns its answer as JSON.
 * Requests read the open document (state, doc, text, find), change its markups through the store
 * (add, update, remove, select, undo, redo), move the view or switch documents (goto, open, tab),
 * save it, or picture the window. Most cases call AutoDoc(scope) first, and those that change or
 * move the window also call AutoFree(), before they touch the shared store, viewer and tabs. A
 * refused request throws InvalidOperationException, and the exception's message says what went
 * wrong.
 */
namespace Zalvidor.Desktop;

using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Model;
using Ui;

/// <summary>
/// The assistant's connection to THIS window. Every request becomes an action on the open document's store,
/// so each change is announced and Ctrl+Z undoes it.
/// </summary>
public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>Carries out one assistant request on this window and returns its answer.</summary>
    internal async Task<JsonNode?> Dispatch(string cmd, JsonObject args, AutoScope scope)
    {
        // Each case returns its own answer; a name that matches no case reaches the default and
        // throws.
        switch (cmd)
        {
            case "state": return AutoState(scope);
            case "doc":
            {
                var tab = AutoDoc(scope);
                Notice("Assistant: reading " + tab.Name);
                // The loop below reads the viewer's page and the store's page at the same index,
                // so both lists must be the same length before any page is read.
                if (viewer.Pages.Count != store.Pages.Count) throw new InvalidOperationException("ZALVIDOR is still laying out the document: try again");
                var pages = new JsonArray();
                for (var p = 0; p < store.Pages.Count; p++)
                {
                    // The matrix goes out as its six coefficients A to F, the same matrix that
                    // goto applies with mx.Apply to turn page coordinates into view coordinates.
                    var pi = viewer.Pages[p].Info; var m = pi.Matrix;
                    pages.Add(new JsonObject
                    {
                        ["uid"] = store.Pages[p].Uid, ["label"] = store.Pages[p].Label,
                        ["width"] = pi.Width, ["height"] = pi.Height, ["rotation"] = pi.Rotation,
                        ["matrix"] = new JsonArray(m.A, m.B, m.C, m.D, m.E, m.F),
                        ["userUnit"] = pi.UserUnit,
                    });
                }
                // Markups, scales and layers are written with the model's own Json.Write and
                // parsed back into nodes, so they appear in the answer in the same form as the
                // model's own JSON.
                return new JsonObject
                {
                    ["name"] = tab.Name, ["path"] = tab.Path, ["author"] = Author,
                    ["pages"] = pages,
                    ["markups"] = JsonNode.Parse(Json.Write(store.Markups)),
                    ["scales"] = JsonNode.Parse(Json.Write(store.Scales)),
                    ["layers"] = JsonNode.Parse(Json.Write(store.Layers)),
                    ["selected"] = new JsonArray(store.SelectedIds.Select(x => (JsonNode?)x).ToArray()),
                    ["unsaved"] = store.Dirty,
                };
            }
            case "text":
            {
                AutoDoc(scope);
                var pages = new JsonArray();
                // AutoPages chooses the page indices from the arguments; a page whose text comes
                // back null is reported with empty text.
                foreach (var p in AutoPages(args, store.Pages.Count))
                {
                    var text = await TextAsync(p);
                    pages.Add(new JsonObject { ["page"] = p, ["text"] = text?.Text ?? "" });
                }
                return pages;
            }
            case "find":
            {
                AutoDoc(scope);
                // With no query the search string is empty, and with no max at most 50 hits are
                // returned.
                var query = (string?)args["query"] ?? "";
                var max = (int?)args["max"] ?? 50;
                var total = 0;
                var hits = new JsonArray();
                foreach (var p in AutoPages(args, store.Pages.Count))
                {
                    var text = await TextAsync(p);
                    if (text is null) continue;
                    // Every match is counted in total, but only the first max matches become hits,
                    // so 120 matches with max 50 give total 120 and 50 hits.
                    foreach (var (start, end) in TextGeom.FindAll(text, query))
                    {
                        total++;
                        if (hits.Count >= max) continue;
                        // The context runs up to 40 characters on each side, clamped to the text:
                        // a match starting at 10 takes its context from 0, and one ending near the
                        // end stops at the last character.
                        var from = Math.Max(0, start - 40);
                        var to = Math.Min(text.Text.Length - 1, end + 40);
                        // Boxes come one per text line the match covers, each as [X0, Y0, X1, Y1].
                        hits.Add(new JsonObject
                        {
                            ["page"] = p,
                            ["text"] = TextGeom.RangeText(text, start, end),
                            ["context"] = TextGeom.RangeText(text, from, to).Replace('\n', ' '),
                            ["boxes"] = new JsonArray(TextGeom.LineBoxes(text, start, end)
                                .Select(b => (JsonNode?)new JsonArray(b.X0, b.Y0, b.X1, b.Y1)).ToArray()),
                        });
                    }
                }
                return new JsonObject { ["total"] = total, ["hits"] = hits };
            }
            case "add":
            {
                AutoDoc(scope); AutoFree();
                var made = new List<Markup>();
                var refused = 0;
                var list = args["markups"] ?? new JsonArray();
                // The markups are parsed again as a JsonDocument because Sanitize.Markup reads a
                // JsonElement; the using releases the document when the case returns.
                using var doc = JsonDocument.Parse(list.ToJsonString());
                foreach (var node in doc.RootElement.EnumerateArray())
                {
                    // A markup is only sanitized when it has an integer page inside the document;
                    // without one it counts as refused.
                    var mk = node.TryGetProperty("page", out var pp) && pp.TryGetInt32(out var ip) && ip >= 0 && ip < store.Pages.Count ? Sanitize.Markup(node, ip) : null;
                    // Markups that fail sanitizing or name a locked layer are counted in refused
                    // and skipped, while the rest of the batch still goes in.
                    if (mk is null || (mk.Layer is { } lay && store.Layer(lay) is { Locked: true })) { refused++; continue; }
                    // An id already in the store or earlier in this batch gets a fresh one, so two
                    // incoming markups both with id "a" are both added, the second under a new id.
                    if (store.Get(mk.Id) is not null || made.Any(x => x.Id == mk.Id)) mk.Id = Markups.NewId();
                    made.Add(mk);
                }
                // All accepted markups go to the store in one AddMany call.
                store.AddMany(made);
                if (made.Count > 0) Notice($"Assistant: {made.Count} markup{(made.Count == 1 ? "" : "s")} added · Ctrl+Z undoes it");
                // The returned ids are the ones actually stored, which may differ from the ids in
                // the request.
                return new JsonObject { ["added"] = new JsonArray(made.Select(m => (JsonNode?)m.Id).ToArray()), ["refused"] = refused };
            }
            case "update":
            {
                AutoDoc(scope); AutoFree();
                var id = (string?)args["id"] ?? "";
                var current = store.Get(id) ?? throw new InvalidOperationException("That markup is no longer in the document");
                // A missing id or a locked markup stops the request before the incoming markup is
                // parsed.
                if (store.IsLocked(current)) throw new InvalidOperationException("That markup is locked (or on a locked layer)");
                var node = args["markup"] ?? new JsonObject();
                using var doc = JsonDocument.Parse(node.ToJsonString());
                var root = doc.RootElement;
                // This markup's page when the request supplies none: the assistant edits WHERE in the document the markup sits,
                // never its identity.
                var keepAt = root.TryGetProperty("page", out var pe) && pe.TryGetInt32(out var pi) && pi >= 0 && pi < store.Pages.Count ? pi : current.Page;
                var taken = Sanitize.Markup(root, keepAt) ?? throw new InvalidOperationException("Not a well-formed markup");
                // A markup can be moved to another layer, but not onto a locked one.
                if (taken.Layer is { } want && want != current.Layer && store.Layer(want) is { Locked: true })
                    throw new InvalidOperationException($"Layer '{want}' is locked");
                // Assign copies the sanitized fields onto the stored markup; its replies are kept
                // unless the request brings a non-empty reply list.
                store.Update(id, x =>
                {
                    var had = x.Replies;
                    Markups.Assign(x, taken);
                    x.Replies = taken.Replies?.Count > 0 ? taken.Replies : had;
                }, true);
                Notice("Assistant: a markup changed · Ctrl+Z undoes it");
                return new JsonObject { ["updated"] = id };
            }
            case "remove":
            {
                AutoDoc(scope); AutoFree();
                var ids = ((args["ids"] as JsonArray) ?? []).Select(x => (string?)x ?? "").ToList();
                // The ids are split three ways: with a requested a locked, b free and c unknown,
                // the answer is deleted [b], locked [a], notFound [c].
                var found = ids.Select(store.Get).OfType<Markup>().ToList();
                var locked = found.Where(store.IsLocked).Select(m => m.Id).ToList();
                var deletable = found.Select(m => m.Id).Except(locked).ToList();
                if (deletable.Count > 0) { store.RemoveMany(deletable); Notice($"Assistant: {deletable.Count} markup{(deletable.Count == 1 ? "" : "s")} deleted · Ctrl+Z undoes it"); }
                return new JsonObject { ["deleted"] = Ids(deletable), ["locked"] = Ids(locked), ["notFound"] = Ids(ids.Except(found.Select(m => m.Id))) };
            }
            case "select":
            {
                AutoDoc(scope); AutoFree();
                // Unknown ids and markups that are not visible are dropped without error; only the
                // rest are passed to SetSelection.
                var ids = ((args["ids"] as JsonArray) ?? []).Select(x => store.Get((string)x!)).OfType<Markup>()
                    .Where(store.IsVisible).ToList();
                store.SetSelection(ids.Select(m => m.Id).ToList());
                // The view moves to the first selected markup's bounding box unless reveal is
                // explicitly false.
                if (ids.Count > 0 && args["reveal"]?.GetValue<bool>() != false) viewer.Reveal(ids[0].Page, Markups.Bbox(ids[0].Points));
                return new JsonObject { ["selected"] = new JsonArray(ids.Select(m => (JsonNode?)m.Id).ToArray()) };
            }
            case "goto":
            {
                AutoDoc(scope); AutoFree();
                // Without a page the current page is used.
                var p = (int?)args["page"] ?? viewer.CurrentPage();
                if (p < 0 || p >= viewer.Pages.Count) throw new InvalidOperationException("That page is not in the document");
                var bx = args["box"] as JsonArray;
                // A box is only used when it has exactly four numbers.
                Box? rect = bx is { Count: 4 } ? new Box((double)bx[0]!, (double)bx[1]!, (double)bx[2]!, (double)bx[3]!) : null;
                double? zoom = args["zoom"] as JsonValue is { } zv && zv.TryGetValue<double>(out var z) ? z : null;
                // Fit is computed only when zoom is the string "fit" and a box is given; a numeric
                // zoom is used as it is.
                if (zoom is null && rect is { } r && (string?)args["zoom"] == "fit")
                {
                    // Fit the rectangle to the viewport, less a margin so the markup isn't against the edge.
                    var mx = viewer.Pages[p].Info.Matrix;
                    var pts = new[] { new Pt(r.X0, r.Y0), new Pt(r.X1, r.Y0), new Pt(r.X1, r.Y1), new Pt(r.X0, r.Y1) }
                        .Select(mx.Apply).ToList();
                    // Width and height are at least 1, so a zero-size box cannot divide by zero. A
                    // 200 by 100 box in a 1000 by 800 viewport gives min(5, 8) times 0.7, a zoom
                    // of 3.5.
                    var w = Math.Max(1, pts.Max(q => q.X) - pts.Min(q => q.X));
                    var h = Math.Max(1, pts.Max(q => q.Y) - pts.Min(q => q.Y));
                    zoom = Math.Min(viewer.Viewport.ViewportWidth / w, viewer.Viewport.ViewportHeight / h) * 0.7;
                }
                // A zoom that is not finite is ignored, and any other zoom is clamped to 0.05
                // through 64.
                if (zoom is { } fit && double.IsFinite(fit))
                {
                    viewer.SetZoom(Math.Clamp(fit, 0.05, 64));
                    // The layout is asynchronous: the page's matrix is only known once it has been built at this zoom.
                    await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
                // With a box the view reveals that rectangle; otherwise it only goes to the page.
                if (rect is { } rr) viewer.Reveal(p, rr); else viewer.GoToPage(p);
                return AutoState(scope);
            }
            case "open":
            {
                AutoFree();
                var path = (string?)args["path"] ?? "";
                // The folder check comes before the existence check, so a path outside the allowed
                // folders is refused whether or not a file is there.
                if (!scope.Allows(path)) throw new InvalidOperationException(path + " is not in the folders the assistant may use");
                if (!File.Exists(path)) throw new InvalidOperationException("No file at " + path);
                await OpenPath(path);
                Notice("Assistant: opened " + Path.GetFileName(path));
                return AutoState(scope);
            }
            case "tab":
            {
                AutoFree();
                // A missing index becomes -1 and is refused as "No such tab".
                var index = (int?)args["index"] ?? -1;
                if (index < 0 || index >= tabs.Count) throw new InvalidOperationException("No such tab");
                if (!scope.Allows(tabs[index].Path)) throw new InvalidOperationException("That tab's document is not in the folders the assistant may use");
                Show(tabs[index]);
                // Waiting at background priority lets the work Show queued run first, so the state
                // returned describes the new tab.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                return AutoState(scope);
            }
            case "undo": case "redo":
            {
                AutoDoc(scope); AutoFree();
                // Undo and redo with nothing to do throw instead of doing nothing, and the
                // requester is told why.
                var can = cmd == "undo" ? store.CanUndo : store.CanRedo;
                if (!can) throw new InvalidOperationException(cmd == "undo" ? "Nothing to undo" : "Nothing to redo");
                if (cmd == "undo") store.Undo(); else store.Redo();
                Notice(cmd == "undo" ? "Assistant: undid the last change" : "Assistant: redid a change");
                return AutoState(scope);
            }
            case "save":
            {
                var tab = AutoDoc(scope);
                AutoFree();
                var dest = (string?)args["path"];
                // A document with no file path can only be saved when a destination is given.
                if (dest is null && tab.Path is null) throw new InvalidOperationException(tab.Name + " has no file yet: a path to save it to is needed");
                if (dest is not null && !scope.Allows(dest)) throw new InvalidOperationException(dest + " is not in the folders the assistant may use");
                // SavePdf's first argument is true exactly when a destination was supplied; the
                // answer reports its result, the shown tab's path and HintText.
                var done = await SavePdf(dest is not null, dest);
                return new JsonObject { ["saved"] = done, ["path"] = shown?.Path, ["said"] = HintText };
            }
            case "shot":
            {
                // What is on screen, rendered from the window itself.
                if (scope.Folders is not null) AutoDoc(scope);
                Notice("Assistant: took a picture of this window");
                var ceiling = (double?)args["max"] ?? 1600;
                // The scale is the smaller of the screen scaling and max divided by the window's
                // longer side: a 2000 by 1000 window at scaling 2 with max 1600 gives 0.8, a 1600
                // by 800 image.
                var size = Math.Min((RenderScaling), ceiling / Math.Max(1, Math.Max(Bounds.Width, Bounds.Height)));
                var pixels = new PixelSize(Math.Max(1, (int)(Bounds.Width * size)), Math.Max(1, (int)(Bounds.Height * size)));
                // The DPI follows the same scale, so the window is drawn at that size, and the
                // bitmap is disposed once its PNG has been encoded.
                using var shot = new RenderTargetBitmap(pixels, new Vector(96 * size, 96 * size));
                shot.Render(this);
                return new JsonObject { ["png"] = Convert.ToBase64String(PngOf(shot)), ["width"] = pixels.Width, ["height"] = pixels.Height };
            }
            default: throw new InvalidOperationException("Unknown request '" + cmd + "'");
        }
    }

    /// <summary>
    /// Turns a sequence of ids into a JSON array of strings for the remove answer.
    /// </summary>
    static JsonArray Ids(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)x).ToArray());
}
