using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Desktop.Ui;
using Dlg = Zalvidor.Desktop.Ui;
using Zalvidor.Model;
using Path = System.IO.Path;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, Ui.IInteractionHost
{
    /// CUPS printers, and the default one.
    private static (List<string> names, string? def) CupsPrinters()
    {
        try
        {
            // Destinations, one per line. When there are none, the first word of each line of the
            // accepting list is used instead.
            List<string> n = Lpstat(["-e"]).Split('\n',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (n.Count == 0)
                n = Lpstat(["-a"]).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Split(' ')[0]).Where(s => s.Length > 0).ToList();
            // Only the first colon splits, so a name with colons stays whole. "system default
            // destination: lab" gives "lab"; a reply starting "no " gives no default.
            string? def = Lpstat(["-d"]).Split(':', 2) is { Length: 2 } p && p[1].Trim() is { Length: > 0 } d
                && !d.StartsWith("no ", StringComparison.OrdinalIgnoreCase)
                    ? d : null;
            // A printer named by both lists would otherwise appear twice.
            return (n.Distinct().ToList(), def);
        }
        catch (Win32Exception) { return (null!, null); }
    }

    private void InitReplace()
    {
        // The replace half of the find panel - toggled with its triangle, like a text
        // editor.
        Button B(string t, string tip, Action a)
        {
            Button b = new Button
            {
                Content = t,
                Padding = new Thickness(8, 2),
                Margin = new Thickness(2, 0, 0, 0),
            }.Cls("secondary").Tip(tip);
            b.Click += (_, _) => a();
            return b;
        }
        var find = (StackPanel)findBar.Child!;
        ((StackPanel)find.Children[0]).Children.Insert(0, B("▸", "Replace (Ctrl+H)",
            () => ShowReplace(!replaceRow.IsVisible)));
        replaceRow.Children.Add(new Border { Width = 30 });       // aligned under the find field
        replaceRow.Children.Add(replaceInput);
        replaceRow.Children.Add(B("Replace", "Replace this match and go to the next (Enter)",
            () => _ = ReplaceCurrent()));
        replaceRow.Children.Add(B("Replace all", "Replace every match (one undo step)",
            () => _ = ReplaceAll()));
        // The replace row goes directly under the find row.
        find.Children.Insert(1, replaceRow);
        // Tunnel routing sees Enter and Escape before the text box handles them itself.
        replaceInput.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true; CloseSearch();                 // back to the document
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;                                // replace, then on to the next
                _ = ReplaceCurrent();
            }
        }, RoutingStrategies.Tunnel);
    }

    public void OpenReplace() { OpenSearch(); ShowReplace(true); }

    private void ShowReplace(bool on)
    {
        replaceRow.IsVisible = on;
        // With an empty query, focus stays in the find field.
        if (on && (findInput.Text ?? "").Length > 0)
            replaceInput.Focus();
    }

    /// <summary>Does `s` match `q` as a WHOLE (anchored), under the same matching
    /// rules as the search?</summary>
    private static bool MatchesWhole(string s, string q)
    {
        Regex? p = TextGeom.SearchRegex(q);
        // The group keeps an alternation in the pattern inside both anchors. A query with no
        // pattern never matches.
        return p != null && new Regex($"^(?:{p})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(s);
    }

    /// <summary>
    /// a and b are both inclusive. Spliced("cat", 1, 1, "u") gives "cut".
    /// </summary>
    private static string Spliced(string s, int a, int b, string by)
        => s[..a] + by + s[(b + 1)..];

    /// The text of the markup a hit points at, this instant - a cell, or running text.
    private static string HitText(Markup m, (int R, int C)? cell)
        => cell is { } rc ? m.Table!.Cells[rc.R][rc.C] : m.Text;

    /// <summary>The PDF-text prong: the replacement is spliced into the editable run's
    /// own show text, in place, once the hit is checked to still read as the query.
    /// A match that spans two pieces of the page's text is not replaced.</summary>
    private async Task<ReplaceResult> ReplacePdfHit(SearchHit h, string q, string by, bool quiet)
    {
        var at = PlaceOf(h.Page);
        // Verify against the page's current text before touching anything.
        PageText? text = await TextAsync(h.Page);
        if (text != null && h.B < text.Text.Length && MatchesWhole(text.Text[h.A..(h.B + 1)], q))
        {
            object rr = await EditableRun(h.Page, h.A, false);
            // The page may have moved while EditableRun was awaited; the place taken before the
            // awaits is checked so a stale run is never written.
            if (!StillAt(at, h.Page))
                return new(null, true, null);
            if (rr is string skip)
                return new(null, false, skip);
            PdfTextRun r = (PdfTextRun)rr; TextObjectInfo o = r.Info; int n = o.Text.Length, mlen = h.B - h.A + 1, off = -1;
            // The run's SHOW text against the page's own decode: the match stays inside
            // one editable piece (at most n-1 characters of it before the match), or it
            // spans pieces and there is nothing single to splice.
            for (int st = Math.Max(0, h.A - n + 1); st <= h.A && off < 0; st++)
                if (string.CompareOrdinal(text.Text, st, o.Text, 0, n) == 0 && st + n <= text.Text.Length)
                    off = h.A - st;
            // The match must also end inside the run. With off=3, mlen=3 and n=5 it would need six
            // characters, so it is refused.
            if (off < 0 || off + mlen > n)
                return new(null, false, "The match runs across two pieces of the PDF's text: it cannot be replaced in place (select it and use Replace to cover it)");
            try
            {
                return new(await WritePdfText(h.Page, r, Spliced(o.Text, off, off + mlen - 1, by),
                    true, quiet), false, null);
            }
            catch (Exception ex) { return new(null, false, ex.Message); }
        }
        return new(null, true, null);                                // it reads differently now
    }

    /// <summary>The markup prong: a markup's text in the store (a cell, or its
    /// running text).</summary>
    private ReplaceResult ReplaceMarkupHit(SearchHit h, string q, string by)
    {
        Markup? mo = h.Id is { } id ? store.Get(id) : null;
        if (mo == null)
            return new(null, true, null);                            // deleted under the search
        string target = HitText(mo, h.Cell);
        // The hit is read again from the stored markup and must still be exactly the query; a
        // bounds check comes first, since the text may have shrunk.
        if (h.B >= target.Length || !MatchesWhole(target[h.A..(h.B + 1)], q))
            return new(null, true, null);                            // someone else changed it
        if (store.IsLocked(mo))
            return new(null, false, "the markup is locked");
        store.Update(mo.Id, x =>
        {
            if (h.Cell is { } cell)                                  // the cell as it is now
                x.Table!.Cells[cell.R][cell.C] = Spliced(HitText(x, h.Cell), h.A, h.B, by);
            else                                                     // running text
                x.Text = Spliced(x.Text, h.A, h.B, by);
        }, true);
        return new(TextOutcome.Edited, false, null);
    }

    /// Replaces the current hit, then searches again: it stays at the same index when
    /// the replacement no longer matches, else moves past it. With no results yet it
    /// is a plain search.
    private async Task ReplaceCurrent()
    {
        string q = findInput.Text ?? "";
        // A changed query, or no current hit, only searches; nothing is replaced.
        if (q != search.Q || search.Cur < 0)
        {
            await RunSearch(q);                                      // no results yet
            return;
        }
        SearchHit h = search.Hits[search.Cur];
        int at = search.Cur;
        string by = replaceInput.Text ?? "";
        ReplaceResult r = h.Id != null
            ? ReplaceMarkupHit(h, q, by)                             // the markup's own text
            : await ReplacePdfHit(h, q, by, false);                  // the PDF's own text
        if (r.Why is { Length: > 0 } why)
            Notice(char.ToUpper(why[0]) + why[1..]);
        // The search stays at the same index only when the replacement holds no match of its own.
        // Replacing "cat" by "cats" leaves a match, so it moves on; a failed edit also moves on,
        // so the same hit is not retried.
        bool gone = r.Outcome == TextOutcome.Edited && TextGeom.FindIn(by, q).Count == 0;
        await RunSearch(q, gone ? at : at + 1);
    }

    /// Replace all: every markup hit, then every PDF-text hit, as one undo step.
    private async Task ReplaceAll()
    {
        string q = findInput.Text ?? "", by = replaceInput.Text ?? "";
        if (q.Trim().Length == 0) return;
        await RunSearch(q);
        // A copy is taken because the later RunSearch replaces the search results.
        List<SearchHit> hits = search.Hits.ToList();
        if (hits.Count == 0) return;
        findCount.Text = "Replacing…";
        int edited = 0, covered = 0, markups = 0, notReplaced = 0;
        string firstWhy = "";
        await store.Batch(async () =>
        {
            // Back to front, so an earlier splice never shifts a later hit.
            foreach (SearchHit h in hits.Where(x => x.Id != null).Reverse().ToList())
            {
                ReplaceResult m = ReplaceMarkupHit(h, q, by);
                if (m.Outcome == TextOutcome.Edited) markups++;
                else
                {
                    notReplaced++;
                    if (firstWhy.Length == 0 && m.Why != null) firstWhy = m.Why;
                }
            }
            foreach (SearchHit h in hits.Where(x => x.Id == null).Reverse().ToList())
            {
                ReplaceResult r = await ReplacePdfHit(h, q, by, true);
                if (r.Outcome == TextOutcome.Edited) edited++;
                else if (r.Outcome == TextOutcome.Covered) covered++;
                else if (r.Outcome != TextOutcome.Unchanged)
                {
                    notReplaced++;
                    if (firstWhy.Length == 0 && r.Why != null) firstWhy = r.Why;
                }
            }
            return true;
        });
        int done = edited + covered + markups;
        var how = new List<string>();
        if (edited > 0) how.Add($"{edited} in the PDF's text");
        if (covered > 0) how.Add($"{covered} covered by text boxes (the font lacks a character, or the text could not be changed in place; removed on save)");
        if (markups > 0) how.Add($"{markups} in markups");
        Notice($"Replaced {done} of {hits.Count}{(how.Count > 0 ? ": " + string.Join(", ", how) : "")}"
            + (notReplaced > 0 ? $" · {notReplaced} not replaced{(firstWhy.Length > 0 ? " (" + firstWhy + ")" : "")}" : "")
            + (done > 0 ? " · Ctrl+Z undoes it" : ""));
        await RunSearch(q);                                          // recount what's left
    }

    /// <summary>Scripted version of one search-and-replace round: open the panel, put the
    /// query and replacement in the fields, then replace the current hit or all of them.
    /// Returns a one-line readout with wall-clock times (search and replace separately),
    /// the search state after, and the last edit's engine-side ms.</summary>
    public async Task<string> ScriptReplace(string q, string by, bool all)
    {
        OpenReplace();
        // Setting the text starts the debounce; stopping it keeps a second search from racing this
        // one.
        findInput.Text = q;                          // sync: the debounce never fires
        findTimer.Stop();
        replaceInput.Text = by;
        var t = System.Diagnostics.Stopwatch.StartNew();
        long searchMs = 0;
        if (all)
            await ReplaceAll();
        else
        {
            await RunSearch(q);                      // find the hits...
            // With all set, this stays 0; only the total is timed.
            searchMs = t.ElapsedMilliseconds;        // ...user-perceived search latency (warm)
            await ReplaceCurrent();                  // ...then replace the current one
        }
        return $"{HintText} · now {DescribeSearch()} · search {searchMs} ms, last engine edit {LastEditMs:F0} ms, all {t.ElapsedMilliseconds} ms";
    }

    // ---- reviewer exports: JSON and CSV ----
    private static string RepliesText(Markup m)
        => string.Join("\n", (m.Replies ?? new()).Select(r => $"{r.Author}: {r.Text}"));

    /// An image asset's PNG bytes, as a base64 data URL.
    private static string PngDataUrl(ImageAsset a)
    {
        // Data is taken as 4 bytes per pixel, RGBA; only red and blue swap places.
        byte[] bgra = new byte[a.W * a.H * 4];
        for (int i = 0; i < a.W * a.H; i++)              // RGBA -> BGRA
        {
            bgra[i * 4] = a.Data[i * 4 + 2];
            bgra[i * 4 + 1] = a.Data[i * 4 + 1];
            bgra[i * 4 + 2] = a.Data[i * 4];
            bgra[i * 4 + 3] = a.Data[i * 4 + 3];
        }
        // The bitmap reads the pixels through a raw pointer, so the array stays pinned until the
        // PNG is encoded; the finally frees it even if encoding throws.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var bmp = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul,
                pin.AddrOfPinnedObject(), new PixelSize(a.W, a.H), new Avalonia.Vector(96, 96), a.W * 4);
            return "data:image/png;base64," + Convert.ToBase64String(Encode(bmp, true));
        }
        finally { pin.Free(); }
    }

    /// <summary>The interchange payload, for the headless test seam.</summary>
    public string MarkupsJson()
    {
        var images = new System.Text.Json.Nodes.JsonObject();
        // Each image is written once, however many markups use it; an id with no asset is skipped.
        foreach (Markup m in store.Markups)                    // export the images used
            if (m.ImageId != null && !images.ContainsKey(m.ImageId)
                && store.Images.TryGetValue(m.ImageId, out ImageAsset? a))
                images[m.ImageId] = new System.Text.Json.Nodes.JsonObject
                { ["w"] = a.W, ["h"] = a.H, ["png"] = PngDataUrl(a) };

        // A link to a PDF page exports as that page's index; the in-file target
        // (how our save records it) is ours alone.
        var exported = store.Markups.Select(m =>
        {
            if (m.Link?.Page == null)
                return m;
            // A clone, so the store's markup keeps its in-file target.
            Markup x = m.Clone();
            int i = store.PageIndexOf(m.Link.Page);
            // A page the store cannot find exports as an empty link.
            x.Link = i < 0 ? new() : new() { Index = i };
            return x;
        }).ToList();
        var doc = new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = "pdf-markups", ["version"] = 2, ["file"] = shown?.Name ?? "",
            // The scales are keyed by page number, and a JsonNode object's keys are
            // strings - so go through the serializer, never a node's writer.
            ["scales"] = System.Text.Json.Nodes.JsonNode.Parse(Json.Write(
                store.Scales.ToDictionary(kv => kv.Key.ToString(Inv), kv => kv.Value))),
            ["layers"] = System.Text.Json.Nodes.JsonNode.Parse(Json.Write(store.Layers)),
            ["markups"] = System.Text.Json.Nodes.JsonNode.Parse(Json.Write(exported)),
            ["images"] = images,
        };
        return doc.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    /// Spreadsheet-friendly rows, for the test seam.
    public string MarkupsCsv()
    {
        string[] headers =
        {
            "Page", "Number", "Subject", "Type", "Measurement", "Text", "Comment", "Author",
            "Created", "Modified", "Colour", "Status", "Status by", "Locked", "Layer", "Replies",
        };
        IEnumerable<string> rows = store.Markups.Select(m =>
            string.Join(",", new object[]
            {
                m.Page + 1, m.Seq ?? "", m.Subject, Json.Name(m.Type),
                Model.Measure.MeasurementOf(m, store.ScaleOf(m)), m.Text,
                m.Comment, m.Author, m.Created, m.Modified, m.Style.Stroke, m.Status?.ToString() ?? "",
                m.StatusBy ?? "", m.Locked == true ? "yes" : "", m.Layer ?? "", RepliesText(m),
            }.Select(Tok)));
        // Rows end in CRLF, header row first.
        return string.Join("\r\n", new[] { string.Join(",", headers) }.Concat(rows));
    }

    /// Write text as UTF-8, without a byte-order mark.
    private async Task WriteText(string path, string text)
        => await WriteFile(path, new UTF8Encoding(false).GetBytes(text));

    /// <summary>The markups, out: JSON with their image assets, or CSV for spreadsheets.</summary>
    public async Task ExportMarkups(string? to = null, bool csv = false)
    {
        // Without a document there is nothing to export.
        if (shown == null) return;                   // no document open
        if (to == null)
        {
            var dlg = new Dlg.SaveFileDialog
            {
                FileName = BaseName + "-markups." + (csv ? "csv" : "json"),
                Filter = csv ? "CSV files (*.csv)|*.csv" : "Markups (*.json)|*.json",
            };
            // A cancelled dialog writes nothing.
            if (dlg.ShowDialog(this) != true) return;
            to = dlg.FileName;
        }
        try
        {
            await WriteText(to, csv ? MarkupsCsv() : MarkupsJson());
            Notice($"Saved {Path.GetFileName(to)}: {store.Markups.Count} markup(s)");
        }
        catch (Exception e) { Notice("Export failed: " + e.Message); }
    }

    /// A placed image's id: characters of [A-Za-z0-9_-].
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex AssetId();

    /// The clipboard payload for the selection: the markups (their image ids
    /// intact) plus their PNGs, so copy/paste moves the images too. Returns the
    /// copied images and the markups-JSON.
    public (Dictionary<string, ImageAsset> Images, string Json) Copied(List<Markup> ms)
    {
        var copied = new Dictionary<string, ImageAsset>();
        var images = new System.Text.Json.Nodes.JsonObject();
        foreach (Markup m in ms)
            if (m.ImageId != null && !copied.ContainsKey(m.ImageId) && store.Images.TryGetValue(m.ImageId, out ImageAsset? a))
            {
                copied[m.ImageId] = a;
                images[m.ImageId] = new System.Text.Json.Nodes.JsonObject { ["w"] = a.W, ["h"] = a.H, ["png"] = PngDataUrl(a) };
            }
        var doc = new System.Text.Json.Nodes.JsonObject
        {
            ["format"] = "zalvidor-markups", ["version"] = 1,
            ["markups"] = System.Text.Json.JsonSerializer.SerializeToNode(ms, Json.Options),
            ["images"] = images,
        };
        return (copied, doc.ToJsonString());
    }

}
