using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

// the shape of a markup as the agent sees it: points and boxes in the page as the viewer shows
// it, through the page's rotation. The model keeps its points on the unrotated page, so they are
// mapped on the way out and mapped back on the way in.
internal static class MarkupJson
{
    private static readonly string[] PointLists = ["points", "outline", "redact"];
    private static readonly string[] PointListLists = ["strokes", "quads", "cutouts"];

    /// <summary>
    /// Two decimals, so 12.3456 becomes 12.35.
    /// </summary>
    private static double R(double v) => Math.Round(v, 2);

    private static void MapPoints(JsonObject o, Func<Pt, Pt> f, bool round)
    {
        var pt = (JsonNode n) =>
        {
            if (n is not JsonArray a) return null;
            var list = new JsonArray();
            foreach (var p in a)
            {
                // One bad point voids the whole list, so a key is never left half in shown and
                // half in page terms.
                if (p is not JsonArray xy || xy.Count < 2 || xy[0] is not JsonValue x ||
                    xy[1] is not JsonValue y || !x.TryGetValue(out double xd) || !y.TryGetValue(out double yd)) return null;
                var q = f(new Pt(xd, yd));
                list.Add(new JsonArray(round ? R(q.X) : q.X, round ? R(q.Y) : q.Y));
            }
            return list;
        };
        foreach (var k in PointLists)
        {
            var a = pt(o[k]);
            if (a != null) o[k] = a;
        }
        foreach (var k in PointListLists)
        {
            if (o[k] is not JsonArray outer) continue;
            // A list of lists is replaced only when every inner list maps; if one is malformed,
            // the whole key stays as given for Sanitize to judge.
            var all = outer.Select(pt).ToList();
            if (all.All(a => a != null)) o[k] = new JsonArray(all.ToArray());
        }
    }

    // what the viewer would show: the points in the displayed picture
    public static JsonObject Full(OpenDoc d, Markup m, bool round = true)
    {
        var map = d.Info(m.Page).Matrix;
        var o = JsonSerializer.SerializeToNode(m, Json.Options)!.AsObject();
        o.Remove("restacked");
        // The whole link object is replaced by one holding only the one-based page; its other
        // fields are not passed on.
        if (m.Link?.Page != null)      // the target's pages become page numbers the agent can read
            o["link"] = new JsonObject { ["page"] = d.Store.PageIndexOf(m.Link.Page) + 1 };
        MapPoints(o, map.Apply, round);
        o["page"] = m.Page + 1;
        var measurement = Measure.MeasurementOf(m, d.Store.ScaleOf(m));
        if (!string.IsNullOrEmpty(measurement)) o["measurement"] = measurement;
        return o;
    }

    // the listing form: the summary, not every vertex
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    public static JsonObject Brief(OpenDoc d, Markup m)
    {
        var map = d.Info(m.Page).Matrix;
        // The box is taken over the mapped points, so it is in the shown frame like the full form.
        var b = Zalvidor.Model.Markups.Bbox(m.Points.Select(map.Apply));
        var o = new JsonObject
        {
            ["id"] = m.Id, ["page"] = m.Page + 1, ["type"] = Json.Name(m.Type), ["subject"] = m.Subject,
            ["box"] = new JsonArray(R(b.X0), R(b.Y0), R(b.X1), R(b.Y1)),
            ["color"] = m.Style.Stroke, ["author"] = m.Author, ["modified"] = m.Modified,
        };
        if (m.Text.Length > 0)     o["text"] = Cut(m.Text, 300);
        if (m.Comment.Length > 0)  o["comment"] = Cut(m.Comment, 300);
        var measurement = Measure.MeasurementOf(m, d.Store.ScaleOf(m));
        if (!string.IsNullOrEmpty(measurement)) o["measurement"] = measurement;
        if (m.Status != null)      o["status"] = m.Status.ToString();
        if (m.Seq != null)         o["seq"] = m.Seq;
        if (m.Layer != null)       o["layer"] = m.Layer;
        if (d.Store.IsLocked(m))   o["locked"] = true;
        if (m.Replies is { Count: > 0 } replies) o["replies"] = replies.Count;
        return o;
    }

    // a proposed markup: right on this page's picture, points back in the page's own terms
    public static Markup? Take(OpenDoc d, JsonObject input, string author, out string? problem)
    {
        problem = null;
        // The caller's object is cloned because the steps below rewrite points, style, page and
        // link in place.
        var j = (JsonObject)input.DeepClone();
        if (j["type"] is not JsonValue tv || !tv.TryGetValue(out string? type))
        {
            problem = "type is missing";
            return null;
        }
        // Pages are one-based here, from 1 to PageCount inclusive.
        if (j["page"] is not JsonValue pv || !pv.TryGetValue(out int shown) || shown < 1 || shown > d.PageCount)
        {
            problem = $"page must be a number from 1 to {d.PageCount}";
            return null;
        }
        MarkupType kind;
        // Serializing the string first gives a JSON string literal, so the enum is read under its
        // JSON name through the same options.
        try { kind = JsonSerializer.Deserialize<MarkupType>(JsonSerializer.Serialize(type), Json.Options); }
        catch (JsonException) { problem = $"unknown type '{type}'"; return null; }
        // a hand-made markup starts from this type's prescribed style; settings the agent did
        // give (a colour, a width) win
        var style = JsonSerializer.SerializeToNode(Kinds.Of(kind).DefaultStyle(), Json.Options)!.AsObject();
        if (j["style"] is JsonObject gave)
            foreach (var (key, val) in gave)
                style[key] = val?.DeepClone();                 // a node keeps hold of its own parent
        j["style"] = style;
        var page = shown - 1;
        var info = d.Info(page);
        // Input points stay unrounded so the inverse mapping loses no precision; only output is
        // rounded.
        MapPoints(j, info.Matrix.Invert().Apply, false);
        // The page becomes zero-based only after its matrix has been taken from the shown number.
        j["page"] = page;
        // an ink markup given only as points is read as a single stroke
        if (type == "ink" && j["strokes"] == null && j["points"] is JsonArray pts)
            j["strokes"] = new JsonArray((JsonNode)pts.DeepClone());
        // a link lands under its target's stable id, so a page inserted or moved afterwards
        // cannot strand it
        if (j["link"] is JsonObject link && link["page"] is JsonValue tp && tp.TryGetValue(out int lp))
            j["link"] = new JsonObject
            {
                ["page"] = lp >= 1 && lp <= d.PageCount ? d.Store.Pages[lp - 1].Uid : null
            };
        // An author given in the input is kept; the caller's author is only a fallback.
        if (j["author"] == null) j["author"] = author;
        // Sanitize reads a JsonElement, so the node is written out and parsed again.
        using var doc = JsonDocument.Parse(j.ToJsonString());
        var m = Sanitize.Markup(doc.RootElement, page);
        if (m == null)
        {
            problem = $"not a well-formed {type} markup (points: {PointRule(type)})";
            return null;
        }
        // a markup with a text box that gives no turn of its own is set upright on the page as
        // shown, so the agent does not have to know the flag exists
        if (Zalvidor.Model.Markups.HasTextBox(m.Type) && j["rot"] == null)
            m.Rot = Zalvidor.Markups.TableKind.UprightTurn(info.Matrix);
        return m;
    }

    // the shape each type wants (feedback on a refusal)
    public static string PointRule(string type) => type switch
    {
        "rect" or "text" or "link" or "ellipse" or "cloud" or "stamp" or "image" or "highlight"
            or "underline" or "strikeout" => "two opposite corners",
        "line" or "span" or "arrow" or "arrow2" or "length" => "start and end",
        "perimeter" or "polyline" => "two or more vertices",
        "area" or "polygon" => "three or more vertices",
        "ink" => "the stroke's points (or strokes: a list of point lists)",
        "callout" => "arrow tip, text box corner, text box opposite corner",
        "cloudcallout" => "cloud corner, cloud opposite corner, text box corner, text box opposite corner, leader knee",
        "angle" => "arm end, vertex, arm end",
        "radius" => "centre, a point on the circle",
        "count" => "one point per item",
        "table" => "two opposite corners, and table: {rows, cols, cells}",
        _ => "see the markup types",
    };

    // a proposal box on the images: [left, top, right, bottom] in the page as the viewer draws it
    public static JsonArray ShownBox(PageInfo info, Box userBox)
    {
        // A rotation can swap which corner is left or top, so the min and max of both mapped
        // corners give [left, top, right, bottom].
        var a = info.Matrix.Apply(new Pt(userBox.X0, userBox.Y0));
        var b = info.Matrix.Apply(new Pt(userBox.X1, userBox.Y1));
        return new JsonArray(R(Math.Min(a.X, b.X)), R(Math.Min(a.Y, b.Y)),
                             R(Math.Max(a.X, b.X)), R(Math.Max(a.Y, b.Y)));
    }
}
