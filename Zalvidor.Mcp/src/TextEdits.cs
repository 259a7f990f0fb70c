using System.Text.RegularExpressions;
using Zalvidor.Engine;
using Zalvidor.Fonts;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

/// <summary>
/// Replaces text in a PDF itself.
/// </summary>
internal static class TextEdits
{
    /// <summary>True if the whole of <paramref name="s"/> matches the search pattern of <paramref name="q"/>.</summary>
    public static bool MatchesWhole(string s, string q)
    {
        Regex? r = TextGeom.SearchRegex(q);
        // ToString gives only the pattern, so the case and culture options are added again here.
        // The anchors make a partial match fail.
        return r is not null && new Regex("^(?:" + r.ToString() + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).IsMatch(s);
    }

    /// <summary><paramref name="s"/> with its characters <paramref name="a"/>..<paramref name="b"/> (inclusive) replaced by <paramref name="by"/>.</summary>
    public static string Spliced(string s, int a, int b, string by) => s[..a] + by + s[(b + 1)..];

    /// <summary>The text, one unit (a character, a surrogate pair counting as one) at a time.</summary>
    private static IEnumerable<string> Chars(string s)
    {
        for (int i = 0; i < s.Length; i++)
            // a valid surrogate pair is two units: halving it lists the emoji's two undefined halves as missing glyphs
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length)
            {
                yield return s[i..(i + 2)];
                i++;
            }
            else yield return s[i].ToString();
    }

    /// <summary>The font's name without the six uppercase letters and the plus a font embedded in a subset is given (AAAAAA+Arial).</summary>
    private static string NoTag(string font) => Regex.Replace(font, @"^[A-Z]{6}\+", "");

    /// <summary>Null if the page's text can be edited in place; otherwise why not.</summary>
    private static string? PageNotEditable(OpenDoc d, int page)
    {
        PageRef pr = d.Store.Pages[page];
        // Edits are keyed by source and page index, so every copy of a duplicated page would show
        // them.
        if (d.Store.Pages.Count(r => r.Src == pr.Src && r.Index == pr.Index) > 1) return "the page appears more than once (duplicated): editing its text in place would change every copy";
        if (d.Store.Ocr.ContainsKey($"{pr.Src}:{pr.Index}")) return "the page has text read by OCR: its text cannot be edited in place";
        return null;
    }

    /// <summary>How one of a page's text lines is edited: its first run (carrying the whole line's text and box), the installed font to set it in instead, and the line itself.</summary>
    private sealed record Run(TextObjectInfo Info, (string Font, byte[] File)? Instead, TextLineInfo Line);

    /// <summary>Why the text of <paramref name="line"/>'s first run cannot be edited in place, or its editable run.</summary>
    private static object RunOf(TextLineInfo line)
    {
        // The first run takes the whole line's text and box, so splicing and covering work on the
        // whole line.
        TextObjectInfo info = line.First with { Text = line.Text, Box = line.Box };
        (string Font, byte[] File)? instead = null;  // the installed font the text is set in, when its file allows editing
        if (!PdfEngine.EditingAllowed(info.FsType))
        {
            InstalledFonts.List(null, null);
            (string Name, byte[]? File, bool Refused)? found = info.Whole && info.Font.Length > 0 ? InstalledFonts.ForPdfFont(info.Font) : null;
            // The installed font is used only when its file exists and its own embedding flags
            // allow editing.
            if (found is (var name, { } file, _) && PdfEngine.EditingAllowed(PdfEngine.FsTypeOf(file)))
                instead = (name, file);
            if (instead is null)
                return $"the font {(NoTag(info.Font) is { Length: > 0 } f ? f : "of this text")} is {PdfEngine.EditingRestriction(info.FsType)}: its text can't be edited in place";
        }
        return new Run(info, instead, line);
    }

    /// <summary>Replaces the match at <paramref name="a"/>..<paramref name="b"/> in the page's text with <paramref name="by"/>. A result without an outcome, with a reason, when the match cannot be edited in place.</summary>
    public static async Task<Result> ReplacePdfHit(Workspace ws, OpenDoc d, int page, int a, int b, string q, string by, string author)
    {
        PageRef pr = d.Store.Pages[page];
        PageText? t = await ws.Engine.Text(pr.Src, pr.Index);
        // the page's text may have changed since the search found the match (another replace or edit): the match is skipped rather than replacing other text
        if (b >= t.Text.Length || !MatchesWhole(t.Text[a..(b + 1)], q))
            return new Result(null, true);
        string? noThis = PageNotEditable(d, page);
        if (noThis is not null) return new(null, false, noThis);
        TextLineInfo? line = await ws.Engine.TextLineAt(pr.Src, pr.Index, a);
        if (line is null) return new(null, false, "the text cannot be edited in place (it is part of a drawing)");
        object run = RunOf(line);
        if (run is string whyNot) return new Result(null, false, whyNot);
        var (info, _, _) = (Run)run;
        // where the run's text starts in the page's text, at or before the match: the match must lie within the run
        int k = info.Text.Length;
        int len = b - a + 1;
        int at = -1;
        for (int s = Math.Max(0, a - k + 1); s <= a && at < 0; s++)
            if (string.CompareOrdinal(t.Text, s, info.Text, 0, k) == 0 && s + k <= t.Text.Length) at = a - s;
        if (at < 0 || at + len > k)
            return new Result(null, false, "the match runs across two pieces of the PDF's text: it cannot be replaced in place");
        try { return await WritePdfText(ws, d, page, (Run)run, Spliced(info.Text, at, at + len - 1, by), author); }
        catch (Exception e) { return new Result(null, false, e.Message); }
    }

    /// <summary>
    /// The order is: the installed font chosen for a restricted font, then the PDF's own font, then
    /// an installed match for missing glyphs, and covering last.
    /// </summary>
    private static async Task<Result> WritePdfText(Workspace ws, OpenDoc d, int page, Run run, string value, string author)
    {
        var (info, instead, line) = run;
        EngineClient engine = ws.Engine;
        if (value == info.Text) return new(Outcome.Unchanged);
        // A blank value is refused, not covered.
        if (value.Trim().Length == 0) return new(Outcome.Failed, Why: "the PDF's text cannot be emptied in place");
        PageRef pr = d.Store.Pages[page];

        if (instead is (var font, var file))
        {
            /* The text is set in a font installed on this computer: the installed file is stored with the edit, and the engine embeds that font on save. */
            GlyphCheck by = await engine.MissingInFont(pr.Src, pr.Index, font, file, value);
            if (by.Missing.Length > 0)
                return Fallback($"{FontName(font)} has no \"{string.Join("\", \"", Chars(by.Missing))}\".");
            // The file is kept under its name because Sync later passes on only fonts found here.
            d.EditFonts[font] = file;
            string? gone = await Apply(font, new() { [font] = file });
            return gone is null
                ? new(Outcome.Edited, false, $"the line uses {FontName(font)} from this computer (embedded on save)")
                : Fallback("It could not be changed in the PDF: " + gone + ".");
        }

        /* Every character already in the run's glyphs, its original text, the line's original text or the run's current text (and the space) can be rewritten freely; the rest is checked against the font. */
        var known = new HashSet<string>(Chars(info.Glyphs).Concat(Chars(info.Original)).Concat(Chars(line.Original)).Concat(Chars(info.Text)).Append(" "));
        // Each new character is asked about once. When there is none, the engine is not called.
        string unknown = string.Concat(Chars(value).Distinct().Where(ch => !known.Contains(ch)));
        GlyphCheck? check = unknown.Length > 0 ? await engine.MissingGlyphs(pr.Src, pr.Index, info.Obj, unknown) : null;
        if (check is { Missing.Length: > 0 } missing)
        {
            /* An installed font matching the PDF's font, tried only when the run holds the whole text: the rest of a partly edited text would stay in the PDF's font. */
            string show = string.Join("\", \"", Chars(missing.Missing));
            InstalledFonts.List(null, null);
            (string Name, byte[]? File, bool Refused)? installed = info.Whole && missing.Font.Length > 0 ? InstalledFonts.ForPdfFont(missing.Font) : null;
            string? refused = installed is (var r, _, true) ? r : null;
            (string Name, byte[] File)? local = installed is (var n, { } f, _) ? (n, f) : null;
            // The installed font must have every character of the value, not only the missing
            // ones, because the whole run is set in it.
            if (local is (var ps, var file2) && await engine.MissingInFont(pr.Src, pr.Index, ps, file2, value) is { Missing.Length: 0 })
            {
                d.EditFonts[ps] = file2;
                string? gone = await Apply(ps, new() { [ps] = file2 });
                if (gone is null)
                    return new Result(Outcome.Edited, false, $"the PDF's {missing.Font} has no \"{show}\": the text uses {FontName(ps)} from this computer (embedded on save)");
            }
            return Fallback($"The font {(missing.Font.Length > 0 ? missing.Font : "of this text")} has no \"{show}\"{(local is not null ? $" (nor has {FontName(local.Value.Name)})" : refused is not null ? $" (the installed {FontName(refused)} does not allow embedding)" : info.Whole ? " and is not installed here" : "")}.");
        }

        string? fail = await Apply(null);
        return fail is null ? new Result(Outcome.Edited) : Fallback("It could not be changed in the PDF: " + fail + ".");

        Result Fallback(string why) => Covered(why, d, page, info, value, author);

        Task<string?> Apply(string? withFont, Dictionary<string, byte[]>? fonts = null)
        {
            TextEditRef edit = new(pr.Src, pr.Index, info.Op, info.From, info.To, value, withFont, info.Move);
            if (line.Rest.Count == 0)
                return ApplyTextEdits(ws, d, [(edit, info.Original)], fonts);
            // the line's other pieces: written back as they were when the value is the file's own line text, blanked otherwise (the value then holds the whole line)
            bool asFile = withFont is null && value == line.Original;
            List<(TextEditRef Ref, string Shown)> es = [(asFile ? edit with { Text = info.Original } : edit, info.Original)];
            es.AddRange(line.Rest.Select(p => (new TextEditRef(pr.Src, pr.Index, p.Op, 0, p.Count, asFile ? p.Original : " ", null, asFile ? info.Move : null), p.Original)));
            return ApplyTextEdits(ws, d, es, fonts);
        }
    }

    private static bool CoverText(OpenDoc d, int page, TextObjectInfo info, string value, string author)
    {
        // a text box does not turn: rotated or upside-down text cannot be covered by one
        if (Math.Abs(Math.Sin(info.Angle)) > 0.01 || Math.Cos(info.Angle) < 0) return false;
        CoverArea(d, page, [new(info.Box[0], info.Box[1]), new(info.Box[2], info.Box[3])], value, info.Size, true, author, info.Color);
        return true;
    }

    private static Result Cover(string why) => new(Outcome.Covered, false, why);
    private static Result Covered(string why, OpenDoc d, int page, TextObjectInfo info, string value, string author) => CoverText(d, page, info, value, author) ? Cover(why) : new Result(Outcome.Failed, Why: why + " Nothing was changed (rotated text cannot be covered by a text box)");

    /// <summary>
    /// Covers a region of the page with <paramref name="text"/> (a white fill underneath and a text box over it, width growing with the text), and marks what lies
    /// underneath for redaction when <paramref name="remove"/> is true. The markup is added to the document's store. <paramref name="color"/> is the ink of the text;
    /// null keeps the style's own colours.
    /// </summary>
    public static Markup CoverArea(OpenDoc d, int page, IReadOnlyList<Pt> area, string text, double fontSize, bool remove, string author, string? color = null)
    {
        Box b = Model.Markups.Bbox(area);
        string[] lines = text.Split('\n');
        // The box is never smaller than the region. It widens by about 0.55 em per character plus
        // 8 and deepens by 1.15 em per line plus 6. For example, 10 characters at 12 pt give 74
        // wide, and 2 lines at 12 pt give 33.6 high.
        double w = Math.Max(b.X1 - b.X0, lines.Max(l => l.Length) * fontSize * 0.55 + 8), h = Math.Max(b.Y1 - b.Y0, lines.Length * fontSize * 1.15 + 6);
        MarkupStyle style = Markups.Kinds.Of(MarkupType.Text).DefaultStyle();
        style.Fill = "#ffffff";
        style.Opacity = 1;  // the white fill must be opaque: the text and the region (which may be removed) are what it hides
        style.FontSize = fontSize;
        style.Border = false;
        if (color is not null) { style.TextColor = color; style.Stroke = color; }
        string now = Iso.Now();
        // The box hangs down and to the right from the region's top-left corner. Only the original
        // region is redacted, not the grown box.
        Markup m = new() { Id = Model.Markups.NewId(), Page = page, Type = MarkupType.Text, Points = [new(b.X0, b.Y1 - h), new(b.X0 + w, b.Y1)], Style = style, Text = text, Comment = "", Subject = Model.Markups.DefaultSubject(MarkupType.Text), Author = author, Created = now, Modified = now, Redact = remove ? [new(b.X0, b.Y0), new(b.X1, b.Y1)] : null };
        d.Store.Add(m);
        return m;
    }

    /// <summary>Covers and removes the text of a page character range, with <paramref name="by"/> in its place; false if it has no box, <paramref name="by"/> is blank or the text is rotated.</summary>
    public static async Task<bool> CoverHit(Workspace ws, OpenDoc d, int page, int a, int b, string by, string author)
    {
        PageRef pr = d.Store.Pages[page];
        PageText? t = await ws.Engine.Text(pr.Src, pr.Index);
        List<Box> boxes = TextGeom.LineBoxes(t, a, b);
        if (boxes.Count == 0 || by.Trim().Length == 0) return false;  // nothing to cover with
        TextLineInfo? lineA = await ws.Engine.TextLineAt(pr.Src, pr.Index, a);
        // Only the angle of the line at the match's start is checked.
        if (lineA is not null && (Math.Abs(Math.Sin(lineA.First.Angle)) > 0.01 || Math.Cos(lineA.First.Angle) < 0)) return false;
        Box first = boxes[0];
        // The font size is 0.75 of the smaller of the first box's height and width, in half points
        // and never below 4. The width counts only when positive. For example, height 16 and width
        // 40 gives 12, height 10 gives 7.5, and height 4 gives 4.
        double size = Math.Max(4, Math.Round(Math.Min(first.Y1 - first.Y0, first.X1 > first.X0 ? first.X1 - first.X0 : double.PositiveInfinity) * 0.75 * 2) / 2);
        Box u = Model.Markups.Bbox(boxes.SelectMany(TextGeom.QuadOf));
        // The half-point margin lets the fill hide glyph edges that stick out of their boxes.
        CoverArea(d, page, [new(u.X0 - 0.5, u.Y0 - 0.5), new(u.X1 + 0.5, u.Y1 + 0.5)], by, size, true, author);
        return true;
    }

    private static TextEdit EngineEdit(TextEditRef e) => new(e.Op, e.From, e.To, e.Text, e.Font, e.Move);

    /// <summary>Writes <paramref name="es"/> (edit, shown text) through the engine for their common (source, page) pair, together with the store's other edits of that pair, records what is shown and stores the edits. Null if ok, else the engine's error.</summary>
    private static async Task<string?> ApplyTextEdits(Workspace ws, OpenDoc d, List<(TextEditRef Ref, string Shown)> es, Dictionary<string, byte[]>? fonts)
    {
        TextEditRef r = es[0].Ref;
        string key = $"{r.Src}:{r.Index}";
        // Every edit the store holds for this (source, page) pair is sent with the new ones.
        // Sending only the new edits would leave the engine with part of the page's edits.
        List<TextEdit> edits = d.Store.WithTextEdits(es).Where(x => x.Src == r.Src && x.Index == r.Index).Select(EngineEdit).ToList();
        string? msg = await ws.Engine.SetTextEdits(r.Src, r.Index, edits, fonts);
        if (msg is not null) return msg;
        // What is shown is recorded as the same list that Sync compares against, so Sync skips
        // this page afterwards. The store is only changed once the engine has accepted the edits.
        if (edits.Count > 0) d.ShownTextEdits[key] = Json.Write(edits);
        else d.ShownTextEdits.Remove(key);
        d.Store.EditTexts(es);
        return null;
    }

    /// <summary>
    /// Applies the text edits recorded in the doc's store to the document's pages whose edits differ from what is shown (one rewrite per page; untouched pages are left alone) and records what is shown. Null if everything worked; the engine's error otherwise.
    /// </summary>
    public static async Task<string?> Sync(Workspace ws, OpenDoc d)
    {
        // the store's text edits, grouped by (source, page)
        Dictionary<string, List<TextEdit>> want = d.Store.TextEdits.GroupBy(e => $"{e.Src}:{e.Index}").ToDictionary(g => g.Key, g => g.Select(EngineEdit).ToList());
        Dictionary<int, List<TextEdit>> done = [];
        foreach (string key in want.Keys.Concat(d.ShownTextEdits.Keys).Distinct().ToList())
        {
            var w = want.GetValueOrDefault(key) ?? [];
            string json = Json.Write(w);
            // A page with no record counts as "[]", so a page that never had edits and still has
            // none is skipped.
            if ((d.ShownTextEdits.GetValueOrDefault(key) ?? "[]") == json) continue;  // this page's text is already as wanted
            string[] parts = key.Split(':');
            int src = int.Parse(parts[0]), page = int.Parse(parts[1]);
            // The record of another source is left as it is, so that key is compared again on
            // every call.
            if (src != d.Result.DocId) continue;  // edits of other source documents are left alone
            // The record is updated before the engine call, and done is keyed by page alone
            // because the source is always the document's own.
            if (w.Count > 0) d.ShownTextEdits[key] = json;
            else d.ShownTextEdits.Remove(key);
            done[page] = w;
        }
        if (done.Count == 0) return null;
        // Only fonts named by the pages being rewritten and stored with a file are passed on.
        Dictionary<string, byte[]> kept = done.Values.SelectMany(x => x).Select(x => x.Font).OfType<string>().Distinct().Where(d.EditFonts.ContainsKey).ToDictionary(ps => ps, ps => d.EditFonts[ps]);
        return await ws.Engine.SetTextEditsOf(d.Result.DocId, done, kept);
    }

    /// <summary>How a PDF's own text changed, as the edit-text tools report it.</summary>
    public enum Outcome { Edited, Covered, Unchanged, Failed }
    /// <summary>What replacing a PDF's text came to: how it changed and why (no outcome when nothing was done), or that it Skipped (the match is no longer in the page's text).</summary>
    public sealed record Result(Outcome? Outcome, bool Skipped = false, string? Why = null);

    /// <summary>A font's local name for a message.</summary>
    internal static string FontName(string ps) => InstalledFonts.NameOf(ps);
}
