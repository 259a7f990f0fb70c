using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

/// A document's markups written out as the desktop writes them: the interchange JSON (with the
/// pictures the markups use) and spreadsheet rows.
internal static class Exports
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string MarkupsJson(OpenDoc d)
    {
        var store = d.Store;
        var images = new JsonObject();
        // Each image is written once, however many markups use it; an id with no asset is skipped.
        foreach (Markup m in store.Markups)
            if (m.ImageId != null && !images.ContainsKey(m.ImageId) && store.Images.TryGetValue(m.ImageId, out ImageAsset? a))
                images[m.ImageId] = new JsonObject
                {
                    ["w"] = a.W, ["h"] = a.H,
                    ["png"] = "data:image/png;base64," + Convert.ToBase64String(Png.Encode(new Pixels(a.W, a.H, a.W * 4, a.Data), false)),
                };
        // A link to a PDF page exports as that page's index; the in-file target is ours alone.
        var exported = store.Markups.Select(m =>
        {
            if (m.Link?.Page == null) return m;
            Markup x = m.Clone();
            int i = store.PageIndexOf(m.Link.Page);
            x.Link = i < 0 ? new() : new() { Index = i };
            return x;
        }).ToList();
        var doc = new JsonObject
        {
            ["format"] = "pdf-markups", ["version"] = 2, ["file"] = d.Name,
            // Scales are keyed by page number: through the serializer, never a node's writer.
            ["scales"] = JsonNode.Parse(Json.Write(store.Scales.ToDictionary(kv => kv.Key.ToString(Inv), kv => kv.Value))),
            ["layers"] = JsonNode.Parse(Json.Write(store.Layers)),
            ["markups"] = JsonNode.Parse(Json.Write(exported)),
            ["images"] = images,
        };
        return doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = ZalvidorTools.Out.Encoder });
    }

    public static string Csv(OpenDoc d)
    {
        var store = d.Store;
        string[] headers =
        {
            "Page", "Number", "Subject", "Type", "Measurement", "Text", "Comment", "Author",
            "Created", "Modified", "Colour", "Status", "Status by", "Locked", "Layer", "Replies",
        };
        var rows = store.Markups.Select(m => string.Join(",", new object?[]
        {
            m.Page + 1, m.Seq ?? "", m.Subject, Json.Name(m.Type),
            Measure.MeasurementOf(m, store.ScaleOf(m)), m.Text,
            m.Comment, m.Author, m.Created, m.Modified, m.Style.Stroke, m.Status?.ToString() ?? "",
            m.StatusBy ?? "", m.Locked == true ? "yes" : "", m.Layer ?? "",
            string.Join("\n", (m.Replies ?? new()).Select(r => $"{r.Author}: {r.Text}")),
        }.Select(Cell)));
        // Rows end in CRLF, header row first.
        return string.Join("\r\n", new[] { string.Join(",", headers) }.Concat(rows));
    }

    // A cell is quoted when it holds a comma, a quote or a line break; its quotes are doubled.
    private static string Cell(object? v)
    {
        var s = Convert.ToString(v, Inv) ?? "";
        return s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
