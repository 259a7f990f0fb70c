/*
 * Turns markup JSON from the browser into model objects, checking and clamping field by field.
 * Markup is the main path: it resolves the type and points first, then calls Style, Replies, Scale
 * and Table for nested parts, and adds optional fields only when they pass their checks. Layers is
 * a separate entry point for the saved layer list. Small readers (IsNum, Num, Str, Clamp, ToPts)
 * return a default, an empty string or null for a missing or wrong-kind value, so callers can
 * either drop that field or reject the whole markup.
 */
namespace Zalvidor.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    /// <summary>The single trust boundary: a markup from the browser is clamped here. Never throws.</summary>
    public static partial class Sanitize
    {
        /// <summary>Cap on a table's rows; a bigger grid is rejected outright.</summary>
        public const int TableMaxRows = 100;

        /// <summary>Cap on a table's columns; a wider grid is rejected outright.</summary>
        public const int TableMaxCols = 30;

        /// <summary>
        /// Only the six-digit "#rrggbb" form, in either case, passes; short "#rgb" and named colors
        /// are refused.
        /// </summary>
        [GeneratedRegex("^#[0-9a-f]{6}$", RegexOptions.IgnoreCase)]
        private static partial Regex Hex();

        /// <remarks>A layer's name: one line, length-capped.</remarks>
        [GeneratedRegex("^[^\\u0000-\\u001f]{1,60}$")]
        public static partial Regex LayerName();

        /// <remarks>Letters, digits, spaces and a few punctuation marks: a bound on a string reflected into SVG markup.</remarks>
        [GeneratedRegex("^[A-Za-z0-9 ._+-]{1,100}$")]
        public static partial Regex FontName();

        /// <remarks>Allow-listed schemes only: <c>javascript:</c> and
        /// relative or protocol-relative targets are never accepted.</remarks>
        [GeneratedRegex(@"^(https?:\/\/|mailto:)[^\s""'<>]+$", RegexOptions.IgnoreCase)]
        public static partial Regex LinkUrl();

        /// <summary>
        /// Unlike PageUid, this has no length bound of its own; the caller cuts the string before
        /// matching.
        /// </summary>
        [GeneratedRegex("^[\\w-]+$")]
        private static partial Regex ImageKey();
        [GeneratedRegex("^[\\w-]{1,100}$")]
        private static partial Regex PageUid();

        /// <remarks>A cell key's two coordinates, re-emitted as ints so a stray key can't corrupt the JSON.</remarks>
        [GeneratedRegex("^([0-9]{1,4}),([0-9]{1,4})$")]
        private static partial Regex CellKey();

        /// <summary>
        /// A null string is not a colour and does not reach the regex.
        /// </summary>
        public static bool IsHex(string s) => s != null && Hex().IsMatch(s);

        /// <summary>
        /// A number that overflows a double, or is not finite, fails, with v left at 0.
        /// </summary>
        private static bool IsNum(JsonElement e, out double v)
        {
            v = 0;
            return e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out v) && double.IsFinite(v);
        }

        /// <summary>
        /// False for a missing key as well as for a non-number; v is 0 in both cases.
        /// </summary>
        private static bool Num(JsonElement o, string k, out double v)
        {
            v = 0;
            return o.TryGetProperty(k, out var e) && IsNum(e, out v);
        }

        /// <summary>
        /// A missing key or a non-string value yields "", never null, so callers can test Length
        /// directly.
        /// </summary>
        private static string Str(JsonElement o, string k, int max = 10000) =>
            o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? Cut(e.GetString(), max) : "";

        /// <returns>The string, cut to at most <paramref name="max"/> chars.</returns>
        private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

        /// <returns>Whether the property is <c>true</c>.</returns>
        private static bool True(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Out-of-range numbers are pinned, not rejected. For example, width 250 with range 0..100
        /// gives 100, and a width sent as the string "3" gives the default 1.
        /// </summary>
        private static double Clamp(JsonElement o, string k, double lo, double hi, double dflt) =>
            Num(o, k, out var v) ? Math.Min(hi, Math.Max(lo, v)) : dflt;

        /// <summary>
        /// A non-array, or any element that isn't an array of at least two finite numbers, fails
        /// the whole list with null. An empty array gives an empty list, and elements past the
        /// first two are ignored.
        /// </summary>
        private static List<Pt> ToPts(JsonElement v)
        {
            if (v.ValueKind != JsonValueKind.Array) return null;
            var pts = new List<Pt>();
            foreach (var p in v.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 2 || !IsNum(p[0], out var x) || !IsNum(p[1], out var y)) return null;
                pts.Add(new Pt(x, y));
            }
            return pts;
        }

        private static List<Pt> ToPts(JsonElement o, string k) =>
            o.TryGetProperty(k, out var v) ? ToPts(v) : null;

        /// <summary>Builds a markup from its browser form, clamped on every field; null when unsalvageable.</summary>
        public static Markup Markup(JsonElement r, int page)
        {
            // Rejection order: a non-object, then an unknown type name, then points that are
            // missing, malformed or fewer than the kind's minimum.
            if (r.ValueKind != JsonValueKind.Object) return null;
            if (!r.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || !TypeIds.TryGetValue(type.GetString(), out var t)) return null;
            var info = Markups.Info(t);
            var points = ToPts(r, "points");
            if (points == null || points.Count < info.MinPoints) return null;

            List<List<Pt>> strokes = null;
            // An ink markup needs a strokes array. One malformed stroke rejects the markup, an
            // empty stroke is dropped, and at least one stroke must remain.
            if (t == MarkupType.Ink)
            {
                if (!r.TryGetProperty("strokes", out var sv) || sv.ValueKind != JsonValueKind.Array) return null;
                strokes = [];
                foreach (var stroke in sv.EnumerateArray())
                {
                    var pts = ToPts(stroke);
                    if (pts == null) return null;
                    if (pts.Count > 0) strokes.Add(pts);
                }
                if (strokes.Count == 0) return null;
            }

            // The same timestamp fills both Created and Modified when either is absent, so a fresh
            // markup has equal dates.
            var now = Iso.Now();
            var subject = Str(r, "subject", 200);
            // A cloud that would still read "Cloud+" is stored without a subject, so the kind's default applies.
            if (t == MarkupType.CloudCallout && subject == "Cloud+") subject = "";
            // An empty or missing id gets a fresh one, and an empty subject falls back to the
            // kind's default subject.
            var m = new Markup
            {
                Id = Str(r, "id", 200) is { Length: > 0 } id ? id : Markups.NewId(),
                Page = page,
                Type = t,
                Points = points,
                Style = Style(r.TryGetProperty("style", out var sty) ? sty : default, t),
                Text = Str(r, "text"),
                Comment = Str(r, "comment"),
                Subject = subject.Length > 0 ? subject : info.Subject,
                Author = Str(r, "author", 200),
                Created = Str(r, "created", 40) is { Length: > 0 } c ? c : now,
                Modified = Str(r, "modified", 40) is { Length: > 0 } d ? d : now,
                Strokes = strokes,
            };

            // Enum.TryParse also accepts numeric text such as "1" and comma lists. IsDefined and
            // the exact round-trip comparison leave only a defined member spelled exactly by its
            // name.
            if (r.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String
                && Enum.TryParse<ReviewStatus>(status.GetString(), out var rs) && Enum.IsDefined(rs)
                && status.GetString() == rs.ToString())
            {
                m.Status = rs;
                var by = Str(r, "statusBy", 200);
                if (by.Length > 0) m.StatusBy = by;
            }
            if (True(r, "locked")) m.Locked = true;
            // Rounds to the nearest quarter turn and wraps into 0..3. For example, rot -1.2 gives
            // Floor(-0.7) = -1, then -1 % 4 = -1, then (-1 + 4) % 4 = 3.
            if (info.TextBox && Num(r, "rot", out var rot)) m.Rot = (int)Math.Floor(rot + 0.5) % 4 is var q1 ? (q1 + 4) % 4 : 0;
            if (Markups.AngleTypes.Contains(t) && Num(r, "angle", out var ang))
            {
                // Normalized degrees; a zero angle is left off.
                var a = Markups.NormDegrees(ang);
                if (a != 0) m.Angle = a;
            }
            // The type pattern binds before &&, so only these three kinds are checked. A positive
            // cloudy value is capped at 2, so 3.5 becomes 2, and zero or less leaves Cloudy unset.
            if (t is MarkupType.Polygon or MarkupType.Text or MarkupType.CloudCallout && Num(r, "cloudy", out var cl) && cl > 0)
                m.Cloudy = Math.Min(2, cl);

            // An outline of 3 to 1000 points replaces the first two points with its bounding box
            // corners, so the stored box encloses the outline.
            if (t == MarkupType.CloudCallout)
            {
                var outline = ToPts(r, "outline");
                if (outline != null && outline.Count > 2 && outline.Count <= 1000)
                {
                    m.Outline = outline;
                    var b = Markups.Bbox(outline);
                    m.Points[0] = new Pt(b.X0, b.Y0);
                    m.Points[1] = new Pt(b.X1, b.Y1);
                }
            }
            // Carried verbatim: the server only needs to store it.
            var seq = Str(r, "seq", 40).Trim();
            // Whitespace-only sequence labels are dropped after trimming.
            if (seq.Length > 0) m.Seq = seq;
            var replies = Replies(r.TryGetProperty("replies", out var rep) ? rep : default);
            if (replies.Count > 0) m.Replies = replies;
            // The name is trimmed before both the check and the store, so padded names are
            // accepted and stored without the padding.
            if (r.TryGetProperty("layer", out var lay) && lay.ValueKind == JsonValueKind.String && LayerName().IsMatch(lay.GetString().Trim())) m.Layer = lay.GetString().Trim();
            if (Markups.TextMarkupTypes.Contains(t) && r.TryGetProperty("quads", out var qv) && qv.ValueKind == JsonValueKind.Array)
            {
                // Each quad must be exactly four points. A single malformed or wrong-sized quad
                // drops all quads, but the markup is kept.
                var qs = qv.EnumerateArray().Select(ToPts).ToList();
                if (qs.Count > 0 && qs.All(q => q?.Count == 4)) m.Quads = qs;
            }
            // A missing or badly formed image key rejects the whole markup, since an image without
            // its key has nothing to show.
            if (t == MarkupType.Image)
            {
                var imageId = Str(r, "imageId", TableMaxRows);
                if (!ImageKey().IsMatch(imageId)) return null;
                m.ImageId = imageId;
            }
            // At most one knee per leader, each clamped to the unit square.
            if (t == MarkupType.Callout && r.TryGetProperty("knees", out var kn) && kn.ValueKind == JsonValueKind.Array)
            {
                // Every point after the first two is a leader anchor, so four points allow at most
                // two knees. Malformed entries stay as null to keep each knee aligned with its
                // leader.
                var anchors = points.Count - 2;
                var knees = kn.EnumerateArray().Take(anchors).Select(k =>
                {
                    if (k.ValueKind != JsonValueKind.Array || k.GetArrayLength() < 2 || !IsNum(k[0], out var kx) || !IsNum(k[1], out var ky)) return (Pt?)null;
                    return new Pt(Math.Min(1, Math.Max(0, kx)), Math.Min(1, Math.Max(0, ky)));
                }).ToList();
                // A knee list made only of nulls is not stored.
                if (knees.Any(k => k.HasValue)) m.Knees = knees;
            }
            // The range pattern relies on the enum's declared order, from Length through Angle.
            // For those kinds a bad scale is just left off, but a viewport without a usable scale
            // is rejected.
            if (t is >= MarkupType.Length and <= MarkupType.Angle or MarkupType.Viewport)
            {
                if (Scale(r.TryGetProperty("scale", out var sc) ? sc : default) is { } ps) m.Scale = ps;
                else if (t == MarkupType.Viewport) return null;
            }
            if (t == MarkupType.Area)
            {
                if (r.TryGetProperty("cutouts", out var cv) && cv.ValueKind == JsonValueKind.Array)
                {
                    var cutouts = new List<List<Pt>>();
                    // At most 200 cutouts are read. Each one is checked against the outline and
                    // the cutouts already kept, so a conflicting later cutout is dropped, not an
                    // earlier one.
                    foreach (var co in cv.EnumerateArray().Take(200))
                    {
                        var root = ToPts(co);
                        if (root != null && Measure.CutoutProblem(m.Points, cutouts, root) == null) cutouts.Add(root);
                    }
                    if (cutouts.Count > 0) m.Cutouts = cutouts;
                }
                // Depth is kept only when strictly between 0 and one million; otherwise it is left
                // unset.
                if (Num(r, "depth", out var depth) && depth > 0 && depth < 1e6) m.Depth = depth;
            }
            if (t == MarkupType.Link && r.TryGetProperty("link", out var lk) && lk.ValueKind == JsonValueKind.Object)
            {
                var target = new LinkTarget();
                var url = Str(lk, "url", 2000);
                // A URL that passes the scheme allow-list wins, and page and index are then
                // ignored. Otherwise the target is an internal page id and/or a floored,
                // non-negative index.
                if (LinkUrl().IsMatch(url)) target.Url = url;
                else
                {
                    if (lk.TryGetProperty("page", out var pv) && pv.ValueKind == JsonValueKind.String && PageUid().IsMatch(pv.GetString())) target.Page = pv.GetString();
                    if (Num(lk, "index", out var idx) && idx >= 0) target.Index = (int)Math.Floor(idx);
                }
                m.Link = target;
            }
            if (t == MarkupType.Table)
            {
                // A table markup whose grid is malformed or over the caps is rejected outright.
                if (Table(r.TryGetProperty("table", out var td) ? td : default) is not { } td2) return null;
                m.Table = td2;
            }
            // Redaction is read only for text markups and only as exactly two points.
            if (t == MarkupType.Text && ToPts(r, "redact") is { Count: 2 } red) m.Redact = red;
            return m;
        }

        /// <summary>
        /// Maps each type's JSON spelling under the shared serializer options to its value. The
        /// surrounding quotes are trimmed so the keys compare with the raw strings from the
        /// browser.
        /// </summary>
        private static readonly Dictionary<string, MarkupType> TypeIds =
            Enum.GetValues<MarkupType>().ToDictionary(x => JsonSerializer.Serialize(x, Json.Options).Trim('"'));

        /// <summary>Keeps only well-formed, non-empty notes, oldest first, capped per thread.</summary>
        public static List<Reply> Replies(JsonElement raw)
        {
            // A non-array gives an empty list rather than null, which lets Markup test Count.
            var keep = new List<Reply>();
            if (raw.ValueKind != JsonValueKind.Array) return keep;
            // At most 1000 entries are read. Non-objects and notes whose text is blank after
            // trimming are skipped, but kept text is stored untrimmed.
            foreach (var r in raw.EnumerateArray().Take(1000))
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var text = Str(r, "text");
                if (text.Trim().Length == 0) continue;
                keep.Add(new Reply(Str(r, "id", 200) is { Length: > 0 } id ? id : Markups.NewId(), Str(r, "author", 200), Str(r, "date", 40), text));
            }
            // Stored oldest first, ordered by the date string.
            return keep.OrderBy(r => r.Date, StringComparer.Ordinal).ToList();
        }

        /// <summary>The saved layers: well-formed, uniquely named, capped; an old save with none is an empty list.</summary>
        public static List<Layer> Layers(JsonElement raw)
        {
            // Names are compared after trimming and with exact, case-sensitive equality, so the
            // first "A" wins over a later "A" while "a" is kept as a separate layer.
            var keep = new List<Layer>();
            if (raw.ValueKind != JsonValueKind.Array) return keep;
            // At most 500 entries are examined, counting the ones that get skipped.
            foreach (var l in raw.EnumerateArray().Take(500))
            {
                if (l.ValueKind != JsonValueKind.Object) continue;
                var name = l.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString().Trim() : "";
                if (LayerName().IsMatch(name) && !keep.Any(x => x.Name == name))
                    keep.Add(new Layer(name, True(l, "hidden") ? true : null, True(l, "locked") ? true : null));
            }
            return keep;
        }

        /// <summary>Fills every style field a markup omitted with that kind's default, so the browser never has to.</summary>
        public static MarkupStyle Style(JsonElement s, MarkupType type)
        {
            // An empty object is parsed in so that every lookup below misses and takes its
            // default, instead of failing on a non-object element.
            if (s.ValueKind != JsonValueKind.Object) s = JsonDocument.Parse("{}").RootElement;
            Func<string, string> color = k => s.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String && IsHex(e.GetString()) ? e.GetString() : null;

            var info = Markups.Info(type);
            // Defaults are a red stroke, no fill, width 1 (0..100), opacity 1 (0..1) and font size
            // 10 (4..200).
            var st = new MarkupStyle
            {
                Stroke = color("stroke") ?? "#ff0000",
                Fill = color("fill"),
                Width = Clamp(s, "width", 0, 100, 1),
                Opacity = Clamp(s, "opacity", 0, 1, 1),
                FontSize = Clamp(s, "fontSize", 4, 200, 10),
            };
            if (info.TextBox && color("textColor") is { } tc) st.TextColor = tc;
            // Fill opacity is stored only below 1, with negatives raised to 0, so full opacity is
            // left implicit.
            if (Markups.FillOpacityTypes.Contains(type) && Num(s, "fillOpacity", out var fo) && fo < 1) st.FillOpacity = Math.Max(0, fo);
            // Box opacity is read only when a valid box fill colour was given.
            if (type == MarkupType.CloudCallout && color("boxFill") is { } bf)
            {
                st.BoxFill = bf;
                if (Num(s, "boxOpacity", out var bo) && bo < 1) st.BoxOpacity = Math.Max(0, bo);
            }
            if (info.Border == BorderKind.Optional && True(s, "border")) st.Border = true;
            if (type == MarkupType.Text && True(s, "tight")) st.Tight = true;

            if (s.TryGetProperty("dash", out var dash) && dash.ValueKind == JsonValueKind.String
                && ParseEnum<LineStyle>(dash.GetString()) is { } ls && ls != LineStyle.Solid)
            {
                st.Dash = ls;
                // The pattern is carried beside the kind: two to twelve numbers, an even count,
                // each between zero and a thousand, with some dash; anything else is dropped.
                if (s.TryGetProperty("dashArray", out var da) && da.ValueKind == JsonValueKind.Array)
                {
                    var parts = da.EnumerateArray().ToList();
                    var nums = parts.Select(x => IsNum(x, out var v) ? v : double.NaN).ToArray();
                    // For example, [4,2] is kept; [4] (odd count), [0,0] (no dash) and [5,"x"] (a
                    // non-number read as NaN) are all dropped, while the dash kind stays set.
                    if (parts.Count >= 2 && parts.Count <= 12 && parts.Count % 2 == 0
                        && nums.All(x => double.IsFinite(x) && x >= 0 && x <= 1000)
                        && nums.Any(x => x > 0)) st.DashArray = nums;
                }
            }
            if (Markups.LineEndTypes.Contains(type) && s.TryGetProperty("endings", out var ends)
                && ends.ValueKind == JsonValueKind.Array && ends.GetArrayLength() == 2)
            {
                var a = ends[0].ValueKind == JsonValueKind.String ? ParseEnum<LineEnd>(ends[0].GetString()) : null;
                var b = ends[1].ValueKind == JsonValueKind.String ? ParseEnum<LineEnd>(ends[1].GetString()) : null;
                // Both ends must name known values, and the kind's own EndingsFor must return a
                // result, before any endings are stored.
                if (a is { } e0 && b is { } e1 && Markups.EndingsFor(type, [e0, e1]) is { } ok) st.Endings = ok;
            }
            if (Markups.LineEndTypes.Contains(type) && s.TryGetProperty("endScales", out var es)
                && es.ValueKind == JsonValueKind.Array && es.GetArrayLength() == 2)
            {
                // A non-number is passed on as null for SizeFactor to handle. The pair is stored
                // only when either factor differs from 1.
                var a = Markups.SizeFactor(IsNum(es[0], out var v0) ? v0 : null);
                var b = Markups.SizeFactor(IsNum(es[1], out var v1) ? v1 : null);
                if (a != 1 || b != 1) st.EndScales = [a, b];
            }
            if (Markups.SymbolScaleTypes.Contains(type) && Num(s, "symbolScale", out var sym) && Markups.SizeFactor(sym) is var pin && pin != 1)
                st.SymbolScale = pin;
            if (info.TextBox && s.TryGetProperty("font", out var font) && font.ValueKind == JsonValueKind.String && FontName().IsMatch(font.GetString())) st.Font = font.GetString();
            if (info.TextBox)
            {
                if (True(s, "bold")) st.Bold = true;
                if (True(s, "italic")) st.Italic = true;
                var align = Str(s, "align");
                // Only "center" and "right" are stored; any other value keeps the default
                // alignment.
                if (align == "center") st.Align = TextAlign.Center; else if (align == "right") st.Align = TextAlign.Right;
                // A line height other than 1 is pinned to 0.8..3, so 5 becomes 3 and 0.5 becomes
                // 0.8.
                if (Num(s, "lineHeight", out var lh) && lh != 1) st.LineHeight = Math.Min(3, Math.Max(0.8, lh));
            }
            return st;
        }

        /// <summary>
        /// Scans every member and compares its serialized spelling by exact, case-sensitive
        /// equality, so a name matches only in its JSON form.
        /// </summary>
        private static TEnum? ParseEnum<TEnum>(string s) where TEnum : struct, Enum
        {
            foreach (var x in Enum.GetValues<TEnum>())
                if (JsonSerializer.Serialize(x, Json.Options).Trim('"') == s) return x;
            return null;
        }

        /// <summary>The page's calibration, or null when it's unusable.</summary>
        public static PageScale Scale(JsonElement r)
        {
            if (r.ValueKind != JsonValueKind.Object) return null;
            // A scale needs a positive unitsPerPoint and a known unit; without either, null means
            // the page is uncalibrated.
            if (!Num(r, "unitsPerPoint", out var upp) || upp <= 0) return null;
            if (!r.TryGetProperty("unit", out var unit) || unit.ValueKind != JsonValueKind.String || ParseEnum<LengthUnit>(unit.GetString()) is not { } u) return null;
            var ps = new PageScale { UnitsPerPoint = upp, Unit = u, Label = Str(r, "label", 40) is { Length: > 0 } l ? l : "Calibrated" };
            // Precision must be a whole number from 0 to 6. A value such as 2.5 is ignored, not
            // rounded.
            if (Num(r, "precision", out var pr) && pr == Math.Floor(pr) && pr >= 0 && pr <= 6) ps.Precision = (int)pr;
            if (r.TryGetProperty("areaUnit", out var a2) && a2.ValueKind == JsonValueKind.String && ParseEnum<AreaUnit>(a2.GetString()) is { } a) ps.AreaUnit = a;
            return ps;
        }

        /// <summary>The stored grid, or null when it's malformed or too big to store.</summary>
        public static TableData Table(JsonElement r)
        {
            if (r.ValueKind != JsonValueKind.Object) return null;
            // Counts are floored, so 3.9 rows becomes 3. A missing count becomes 0 and fails the
            // range check below.
            var rows = Num(r, "rows", out var nr) ? (int)Math.Floor(nr) : 0;
            var cols = Num(r, "cols", out var nc) ? (int)Math.Floor(nc) : 0;
            if (rows < 1 || cols < 1 || rows > TableMaxRows || cols > TableMaxCols) return null;
            var src = r.TryGetProperty("cells", out var cl) && cl.ValueKind == JsonValueKind.Array ? cl.EnumerateArray().ToList() : [];
            // Always builds a full rows-by-cols grid. Missing rows or cells and non-string values
            // become "", extra source rows or columns are ignored, and each cell is cut to 2000
            // chars.
            var cells = Enumerable.Range(0, rows).Select(i => Enumerable.Range(0, cols).Select(j =>
                i < src.Count && src[i].ValueKind == JsonValueKind.Array && j < src[i].GetArrayLength()
                    ? src[i][j] is { ValueKind: JsonValueKind.String } cj ? Cut(cj.GetString(), 2000) : "" : "").ToList()).ToList();
            var t = new TableData
            {
                Rows = rows, Cols = cols, Cells = cells,
                Header = True(r, "header"),
                Rot = Num(r, "rot", out var rot) ? (int)Math.Floor(rot + 0.5) % 4 is var q ? (q + 4) % 4 : 0 : 0,
                ColW = ColFracs(r, "colW", cols), RowH = ColFracs(r, "rowH", rows),
            };
            // Only a rectangle ≥2 cells, fully in range, first-come so none overlap, is a real merge.
            var taken = new HashSet<string>();
            var merges = new List<TableMerge>();
            if (r.TryGetProperty("merges", out var mg) && mg.ValueKind == JsonValueKind.Array)
                foreach (var g in mg.EnumerateArray().Take(rows * cols))
                {
                    if (g.ValueKind != JsonValueKind.Object || !Num(g, "r", out var mr) || !Num(g, "c", out var mc)
                        || !Num(g, "rs", out var rs) || !Num(g, "cs", out var cs)) continue;
                    var m = new TableMerge((int)Math.Floor(mr), (int)Math.Floor(mc), (int)Math.Floor(rs), (int)Math.Floor(cs));
                    // The span must fit inside the grid. For example, in a 3×3 table, r=1 with
                    // rs=2 fits because 2 ≤ 3 − 1, but rs=3 does not; a 1×1 span is not a merge.
                    if (m.R < 0 || m.C < 0 || m.Rs < 1 || m.Cs < 1 || m.Rs > rows - m.R || m.Cs > cols - m.C || m.Rs * m.Cs < 2) continue;
                    var keys = new List<string>();
                    for (int i = m.R; i < m.R + m.Rs; i++) for (int j = m.C; j < m.C + m.Cs; j++) keys.Add(i + "," + j);
                    // A merge that touches any cell already claimed is skipped whole, so the
                    // earlier of two overlapping merges wins.
                    if (keys.Any(taken.Contains)) continue;
                    keys.ForEach(k => taken.Add(k));
                    merges.Add(m);
                }
            if (merges.Count > 0) t.Merges = merges;
            var fmts = new Dictionary<string, CellFormat>();
            if (r.TryGetProperty("fmt", out var fm) && fm.ValueKind == JsonValueKind.Object)
                foreach (var p in fm.EnumerateObject())
                {
                    var mm = CellKey().Match(p.Name);
                    // Keys outside the grid, or with non-object values, are skipped. The regex's
                    // four-digit limit keeps int.Parse from overflowing.
                    if (!mm.Success || int.Parse(mm.Groups[1].Value) >= rows || int.Parse(mm.Groups[2].Value) >= cols || p.Value.ValueKind != JsonValueKind.Object) continue;
                    var c = p.Value;
                    var f = new CellFormat();
                    if (c.TryGetProperty("b", out var b) && b.ValueKind is JsonValueKind.True or JsonValueKind.False) f.B = b.GetBoolean();
                    if (c.TryGetProperty("i", out var i) && i.ValueKind is JsonValueKind.True or JsonValueKind.False) f.I = i.GetBoolean();
                    if (Str(c, "h") is "l" or "c" or "r") f.H = Str(c, "h");
                    if (Str(c, "v") is "t" or "m" or "b") f.V = Str(c, "v");
                    if (IsHex(Str(c, "color"))) f.Color = Str(c, "color").ToLowerInvariant();
                    if (IsHex(Str(c, "fill"))) f.Fill = Str(c, "fill").ToLowerInvariant();
                    if (Num(c, "size", out var sz) && sz >= 2 && sz <= 200) f.Size = sz;
                    // A format with no recognised field is not stored.
                    if (f.B == null && f.I == null && f.H == null && f.V == null && f.Color == null && f.Size == null && f.Fill == null) continue;
                    // The key is rebuilt from the parsed ints, so "007,2" is stored as "7,2"; a
                    // later key for the same cell replaces the earlier one.
                    fmts[int.Parse(mm.Groups[1].Value) + "," + int.Parse(mm.Groups[2].Value)] = f;
                }
            if (fmts.Count > 0) t.Fmt = fmts;
            return t;
        }

        /// <summary>One share per row or column, held only when it's the declared size, all positive and finite, normed to 1.</summary>
        private static double[] ColFracs(JsonElement o, string k, int n)
        {
            // The array length must equal the row or column count exactly, or no shares are
            // stored.
            if (!o.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != n) return null;
            var raw = v.EnumerateArray().Select(x => IsNum(x, out var w) ? w : double.NaN).ToArray();
            if (!raw.All(w => double.IsFinite(w) && w > 0)) return null;
            var sum = raw.Sum();
            // Widths are normalised to fractions of their sum. For example, [1,1,2] sums to 4 and
            // gives [0.25,0.25,0.5].
            return raw.Select(w => w / sum).ToArray();
        }
    }
}
