/*
 * Rewrites the bytes of a printed PDF, one independent job per public method, so that callers can
 * chain the methods in any order. Most public entry points wrap a private worker in try/catch and
 * return the input when the worker returns null or throws. The workers read the object layout
 * either through ReadXref (the last classic xref section) or through PdfObjects. They edit
 * dictionary text as ordered key/value lists using Get, Has and Set. They then append the changed
 * objects, either as a hand-built incremental update or through PdfObjects.WithObjects.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvidor.Engine;

/// <summary>
/// The post-processing of Chromium's PDF. It merges value covers onto their
/// <c>FreeText</c> boxes, corrects FreeText /RD insets, writes or removes page
/// labels, retargets destinations at pages that moved, and prunes form fields
/// whose widgets were lost.
/// <para>
/// It parses the PDF's own structure directly. Every step is best-effort: on any
/// doubt it returns the original bytes, so the file is never worse than what
/// Chromium printed.
/// </para></summary>
public static partial class PdfPost
{
    /// <summary>
    /// Number parsing uses the invariant culture so that "0.5" reads the same whatever the
    /// machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Linear search that returns the first entry with the key, or null when the key is absent; the
    /// list keeps the dictionary's order and any duplicate keys.
    /// </summary>
    private static string? Get(List<KeyValuePair<string, string>> e, string k)
    {
        foreach (var kv in e) if (kv.Key == k) return kv.Value;
        return null;
    }
    private static bool Has(List<KeyValuePair<string, string>> e, string k) => e.Exists(kv => kv.Key == k);
    /// <summary>
    /// Replaces the first entry with the key in place, so the key order is kept, and appends the
    /// entry at the end when the key is missing.
    /// </summary>
    private static void Set(List<KeyValuePair<string, string>> e, string k, string v)
    {
        int i = e.FindIndex(kv => kv.Key == k);
        if (i >= 0) e[i] = new(k, v); else e.Add(new(k, v));
    }
    /// <summary>
    /// Returns a new array holding the original bytes followed by the text's bytes; the input array
    /// is left untouched.
    /// </summary>
    private static byte[] Concat(byte[] pdf, string text)
    {
        var add = PdfSyntax.BytesOf(text);
        var o = new byte[pdf.Length + add.Length];
        pdf.CopyTo(o, 0);
        add.CopyTo(o, pdf.Length);
        return o;
    }
    // A PDF string object: (literal) with its escapes, or <hex>; UTF-16BE when it starts with a BOM.
    private static string? StringOf(string? v)
    {
        // Returns null for a null or empty value, and also for anything that is neither a literal
        // string nor a hex string, such as a name or a reference.
        if (string.IsNullOrEmpty(v)) return null;
        var bytes = new List<int>();
        if (v[0] == '(')
        {
            // The loop runs from 1 to Length-2 so the outer parentheses are skipped; each plain
            // character is kept as its own code.
            for (int i = 1; i < v.Length - 1; i++)
            {
                char c = v[i];
                if (c != '\\') { bytes.Add(c); continue; }
                char e = v[++i];
                // An octal escape takes up to three digits and is masked to 8 bits, so "\101"
                // gives 65 and "\7" gives 7.
                if (e is >= '0' and <= '7')
                {
                    string oct = e.ToString();
                    while (oct.Length < 3 && i + 1 < v.Length && v[i + 1] is >= '0' and <= '7') oct += v[++i];
                    bytes.Add(Convert.ToInt32(oct, 8) & 0xFF);
                }
                else switch (e)
                {
                    case 'n': bytes.Add('\n'); break;
                    case 'r': bytes.Add('\r'); break;
                    case 't': bytes.Add('\t'); break;
                    case 'b': bytes.Add(8); break;
                    case 'f': bytes.Add(0x0C); break;
                    case '\n': continue;      // backslash-EOL splices the two lines
                    // A backslash before CR, or before CRLF, also joins the two lines, and the
                    // line break adds nothing.
                    case '\r':
                        if (i + 1 < v.Length && v[i + 1] == '\n') i++;
                        continue;
                    // Any other escaped character stands for itself, so "\(" gives '(' and "\\"
                    // gives a single backslash.
                    default: bytes.Add(e); break;
                }
            }
        }
        else if (v[0] == '<' && !(v.Length >= 2 && v[1] == '<'))
        {
            // Whitespace and any other non-hex characters between the angle brackets are dropped
            // before the digits are paired.
            string hex = new(v[1..^1].Where(Uri.IsHexDigit).ToArray());
            // An odd trailing digit is padded with 0, so "<ABC>" gives the bytes AB and C0.
            for (int i = 0; i < hex.Length; i += 2)
                bytes.Add(Convert.ToInt32(hex.Substring(i, Math.Min(2, hex.Length - i)).PadRight(2, '0'), 16));
        }
        else return null;
        // With the FE FF mark, the following bytes are read as big-endian 16-bit units; a final
        // odd byte is ignored.
        if (bytes.Count >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            var sb = new StringBuilder();
            for (int i = 2; i + 1 < bytes.Count; i += 2) sb.Append((char)(bytes[i] * 256 + bytes[i + 1]));
            return sb.ToString();
        }
        // Without the mark, each byte becomes the character with the same code.
        return new string(bytes.Select(b => (char)(b & 0xFF)).ToArray());
    }
    /// <summary>
    /// Matches signed integers and decimals such as "3.", ".5" and "-2.25"; exponents are not part
    /// of PDF number syntax and are not matched.
    /// </summary>
    [GeneratedRegex(@"[+-]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)")] private static partial Regex NumRx();
    /// <summary>
    /// Only array values give numbers; a reference or any other value gives an empty array, which
    /// BoxOf then rejects.
    /// </summary>
    private static double[] NumsOf(string? v) => v is { Length: > 0 } && v[0] == '['
        ? NumRx().Matches(v).Select(m => double.Parse(m.Value, Inv)).ToArray()
        : Array.Empty<double>();
    /// <summary>
    /// A rectangle normalised so that X0 &lt;= X1 and Y0 &lt;= Y1.
    /// </summary>
    private readonly record struct Box(double X0, double Y0, double X1, double Y1);
    /// <summary>
    /// Requires exactly four finite numbers and orders the corners, so [10 50 0 20] becomes (0, 20,
    /// 10, 50).
    /// </summary>
    private static Box? BoxOf(double[] n) => n.Length == 4 && n.All(double.IsFinite)
        ? new(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]))
        : null;
    /// <summary>
    /// Two rectangles count as the same when every edge differs by at most tol, which is 0.1 by
    /// default.
    /// </summary>
    private static bool Same(Box a, Box b, double tol = 0.1) =>
        Math.Abs(a.X0 - b.X0) <= tol && Math.Abs(a.Y0 - b.Y0) <= tol
        && Math.Abs(a.X1 - b.X1) <= tol && Math.Abs(a.Y1 - b.Y1) <= tol;
    /// <summary>
    /// The number format used for the rewritten BBox and /RD values, with five decimal places
    /// passed to PdfSyntax.Fixed.
    /// </summary>
    private static string Num(double v) => PdfSyntax.Fixed(v, 5);
    [GeneratedRegex(@"startxref\s+([0-9]+)")] private static partial Regex StartXref();
    /// <summary>
    /// Matches "num gen obj" at the start of an object's text, after optional whitespace, and
    /// captures the object number and the generation.
    /// </summary>
    [GeneratedRegex(@"^\s*([0-9]+)\s+([0-9]+)\s+obj")] private static partial Regex ObjHead();
    // ---------------------------------------------------------------------------------
    // Classic xref table of the last section, the trailer dict from its own text.
    // ---------------------------------------------------------------------------------
    private static (int XrefOff, Dictionary<int, (int Off, int Gen)> Xref, List<KeyValuePair<string, string>> Trailer)? ReadXref(byte[] pdf)
    {
        // Only the last 1024 bytes are searched, and the last "startxref" there is used, so the
        // newest section wins.
        var tail = PdfSyntax.Latin1(pdf, Math.Max(0, pdf.Length - 1024), pdf.Length);
        int sIdx = tail.LastIndexOf("startxref", StringComparison.Ordinal);
        var sm = sIdx < 0 ? null : StartXref().Match(tail[sIdx..]);
        // The offset must lie strictly inside the file, otherwise nothing is read.
        if (sm is null || !sm.Success || !int.TryParse(sm.Groups[1].Value, out int xrefOff)
            || xrefOff <= 0 || xrefOff >= pdf.Length)
            return null;
        var text = PdfSyntax.Latin1(pdf, xrefOff, pdf.Length);
        if (!text.StartsWith("xref", StringComparison.Ordinal)) return null; // XrefStm
        int tIdx = text.IndexOf("trailer", StringComparison.Ordinal);
        if (tIdx < 0) return null;
        // The tokens between the "xref" keyword and "trailer" form subsections: a "first count"
        // header, then count triples of offset, generation and n/f.
        var toks = text[4..tIdx].Split([' ', '\t', '\r', '\n', '\f'], StringSplitOptions.RemoveEmptyEntries);
        var xref = new Dictionary<int, (int, int)>();
        int p = 0;
        while (p + 1 < toks.Length)
        {
            // A header that would read past the tokens fails the whole read rather than giving a
            // partial table.
            if (!int.TryParse(toks[p], out int first) || !int.TryParse(toks[p + 1], out int count)
                || p + 2 + count * 3 > toks.Length) return null;
            p += 2;
            for (int j = 0; j < count; j++)
            {
                if (!int.TryParse(toks[p], out int off) || !int.TryParse(toks[p + 1], out int gen)) return null;
                // Only in-use "n" entries are recorded; free "f" entries take a slot but no key.
                // For example, "5 2" followed by two "n" rows maps objects 5 and 6.
                if (toks[p + 2] == "n") xref[first + j] = (off, gen);
                p += 3;
            }
        }
        // The trailer dictionary is the first "<<" after "trailer", cut at the end of that value.
        int bIdx = text.IndexOf("<<", tIdx, StringComparison.Ordinal);
        if (bIdx < 0) return null;
        var trailer = PdfSyntax.EntriesOf(text[bIdx..PdfSyntax.SkipValue(text, bIdx)]);
        // Incremental updates, encryption and hybrid xref streams are not handled.
        if (Has(trailer, "Prev") || Has(trailer, "Encrypt") || Has(trailer, "XRefStm")
            || !Has(trailer, "Root") || !Has(trailer, "Size"))
            return null;
        return (xrefOff, xref, trailer);
    }
    /// <summary>
    /// Merges each value cover (a stamp named "&lt;id&gt;-font") onto the
    /// <c>FreeText</c> box named "&lt;id&gt;": the box gets a new appearance that
    /// paints its own appearance and the cover's, and the cover is cut from the
    /// page's /Annots. The result is appended as an incremental update.
    /// </summary>
    public static byte[] WithTextInBoxes(byte[] pdf)
    {
        // A null result (nothing to merge) and any exception both give back the unchanged input.
        try { return MergeTextInBoxes(pdf) ?? pdf; }
        catch { return pdf; }
    }
    private static byte[]? MergeTextInBoxes(byte[] pdf)
    {
        // -- where the value covers are -----------------------------------------
        const string tag = "-font)";
        const string PaintOps = "/PMKBox Do /PMKText Do";
        // Offsets of every "-font)" in the raw bytes, that is, every literal string ending in
        // "-font"; the search moves on by one byte after each hit.
        var ends = new List<int>();
        for (int p = 0; ;)
        {
            int hit = pdf.AsSpan(p).IndexOf(PdfSyntax.BytesOf(tag));
            if (hit < 0) break;
            ends.Add(p + hit);
            p += hit + 1;
        }
        if (ends.Count == 0) return null;               // no value cover was drawn: leave the file alone
        // Only a file whose last section is a classic xref table is handled; otherwise the file is
        // left alone.
        if (ReadXref(pdf) is not { } x0) return null;
        var (xrefOff, xref, trailer) = x0;
        var starts = xref.Select(kv => (Num: kv.Key, Off: kv.Value.Off, Gen: kv.Value.Gen))
                         .OrderBy(o => o.Off).ToList();  // an object ends where the next one starts
        // -- the objects the covers live in -------------------------------------
        var inObj = new HashSet<int>();
        // Each hit is assigned to the object with the greatest offset at or before it; a hit
        // before the first object is dropped.
        foreach (int end in ends)
        {
            int? n = null;
            foreach (var (num, off, _) in starts) { if (off > end) break; n = num; }
            if (n is int v) inObj.Add(v);
        }
        // -- the page tree: leaves whose /Annots list a cover -------------------
        var holders = new List<int>();
        // Page-tree nodes already visited, which stops a cyclic /Kids from recursing forever.
        var seenNodes = new HashSet<int>();
        // Returns the value text (a dictionary or array) of a table-listed object, or null when
        // the offset does not lead to that object's header.
        string? ObjectText(int n)
        {
            if (!xref.TryGetValue(n, out var o)) return null;
            // The smallest object offset after this one, capped at the xref offset; starts is
            // sorted, so the first larger offset is the next object.
            int end()                                     // bounded by the next object by xref offset
            {
                foreach (var (_, so, _) in starts) if (so > o.Off) return Math.Min(so, xrefOff);
                return xrefOff;
            }
            // a first window of 64 KB, then the whole span up to the next object
            foreach (int cut in (int[])[Math.Min(end(), o.Off + 65536), end()])
            {
                // A window that does not reach past the offset means there is nothing to read.
                if (cut <= o.Off) return null;
                string head = PdfSyntax.Latin1(pdf, o.Off, cut);
                var hm = ObjHead().Match(head);
                // The header must carry the requested number, which catches an offset that points
                // at some other object.
                if (!hm.Success || int.Parse(hm.Groups[1].Value) != n) return null;
                int sv = PdfSyntax.SkipSpace(head, hm.Length), ev = PdfSyntax.SkipValue(head, sv);
                string body = head[sv..Math.Min(ev, head.Length)];
                // A value is accepted when its parse ended inside the 64 KB window, or when the
                // window already is the whole span; a dictionary cut off by the first window is
                // read again over the full span.
                if ((body.StartsWith("<<") && body.EndsWith(">>") || body.StartsWith('[') && body.EndsWith(']'))
                    && (ev < head.Length || cut == end()))
                    return body;
                if (cut == end()) return null;
            }
            return null;
        }
        // The page-space box of a form XObject: its /BBox corners mapped through /Matrix, then
        // bounded.
        Box? FormBox((int Num, int Gen)? r)
        {
            if ((r is { } fr ? ObjectText(fr.Num) : null) is not { } form || !form.StartsWith("<<")) return null;
            var fe = PdfSyntax.EntriesOf(form);
            if (Get(fe, "Subtype") != "/Form" || BoxOf(NumsOf(Get(fe, "BBox"))) is not { } fb) return null;
            double[] mx = Has(fe, "Matrix") ? NumsOf(Get(fe, "Matrix")) : [1, 0, 0, 1, 0, 0];
            if (mx.Length != 6 || !mx.All(double.IsFinite)) return null;
            // For example, BBox [0 0 10 20] with Matrix [0 1 -1 0 0 0] maps the corners to (0,0),
            // (0,10), (-20,10) and (-20,0), which gives the box (-20, 0, 0, 10).
            var bp = new[] { (fb.X0, fb.Y0), (fb.X1, fb.Y0), (fb.X1, fb.Y1), (fb.X0, fb.Y1) }
                .Select(p => (X: mx[0] * p.Item1 + mx[2] * p.Item2 + mx[4],
                              Y: mx[1] * p.Item1 + mx[3] * p.Item2 + mx[5])).ToList();
            return new Box(bp.Min(p => p.X), bp.Min(p => p.Y), bp.Max(p => p.X), bp.Max(p => p.Y));
        }
        // Depth-first walk of the page tree from /Pages that fills holders; it stops past depth 64
        // or on a node it has already seen.
        void CollectHolders(string? v, int depth)
        {
            if (depth > 64 || PdfSyntax.RefOf(v) is not { } r || !seenNodes.Add(r.Num)) return;
            if (ObjectText(r.Num) is not { } dict || !dict.StartsWith("<<")) return;
            var de = PdfSyntax.EntriesOf(dict);
            // An intermediate node: /Kids may be an inline array or a reference to one, and a
            // missing target reads as empty.
            if (Get(de, "Kids") is { } kidsV)
            {
                foreach (var kid in PdfSyntax.ElementsOf((PdfSyntax.RefOf(kidsV) is { } kr ? ObjectText(kr.Num) : kidsV) ?? "[]"))
                    CollectHolders(kid, depth + 1);
                return;
            }
            if (Get(de, "Annots") is not { } annots) return;
            // the /Annots array is either inline in the page or an object of its own
            int annotsObj = r.Num;
            string av = annots;
            if (PdfSyntax.RefOf(annots) is { } ar)
            {
                annotsObj = ar.Num;
                av = ObjectText(ar.Num) ?? "";
            }
            // The holder qualifies when a cover hit lies inside the holder object itself (an
            // inline annotation dictionary) or inside any annotation object the array references;
            // a holder is added only once.
            if ((inObj.Contains(annotsObj) || PdfSyntax.ElementsOf(av).Any(x => PdfSyntax.RefOf(x) is { } ax && inObj.Contains(ax.Num)))
                && !holders.Contains(annotsObj))
                holders.Add(annotsObj);
        }
        var rootRef = PdfSyntax.RefOf(Get(trailer, "Root"));
        string? root = rootRef is { } rr ? ObjectText(rr.Num) : null;
        if (root is not null && root.StartsWith("<<")) CollectHolders(Get(PdfSyntax.EntriesOf(root), "Pages"), 0);
        // /Size gives the next free object number for the new forms; a missing or non-positive
        // value stops the merge.
        if (!int.TryParse(Get(trailer, "Size")?.Trim(), out int size) || size <= 0) return null;
        // The objects to append: each new form, and each replacement box, holder and array body,
        // with its generation.
        var changed = new List<(int Num, int Gen, string Body)>();
        foreach (int h in holders)
        {
            if (ObjectText(h) is not { } holder) continue;
            // The character span of the /Annots array inside the holder; for a standalone array
            // object the span is the whole text.
            int avv = 0, btr = holder.Length;            // /Annots value span, within the object
            // a page dictionary: find its inline /Annots array
            if (holder.StartsWith("<<"))
            {
                // Scans only the page dictionary's top-level key/value pairs and stops at the
                // first entry that does not parse as a name key with a value.
                avv = -1;
                for (int q = 2; ;)
                {
                    int ks = PdfSyntax.SkipSpace(holder, q);
                    if (ks >= holder.Length || holder[ks] != '/') break;
                    int kn = PdfSyntax.SkipValue(holder, ks), vs = PdfSyntax.SkipSpace(holder, kn), ve = PdfSyntax.SkipValue(holder, vs);
                    if (ve <= vs) break;
                    if (holder[ks..kn] == "/Annots" && holder[vs] == '[') { avv = vs; btr = ve; break; }
                    q = ve;
                }
                // A page with no inline /Annots array is skipped.
                if (avv < 0) continue;
            }
            var elems = PdfSyntax.ElementsOf(holder[avv..btr]);
            // Inline annotation dictionaries are parsed up front; referenced ones are null here
            // and are loaded on demand through Target.
            var own = elems.Select(e => e.StartsWith("<<") ? PdfSyntax.EntriesOf(e) : null).ToList();
            var targets = new Dictionary<int, List<KeyValuePair<string, string>>?>();
            // Loads and parses the annotation an element references, caching the result per index,
            // including a null result for a non-dictionary.
            List<KeyValuePair<string, string>>? Target(int i)
            {
                if (targets.TryGetValue(i, out var m)) return m;
                string? t = PdfSyntax.RefOf(elems[i]) is { } r && ObjectText(r.Num) is { } dd && dd.StartsWith("<<") ? dd : null;
                targets[i] = t is null ? null : PdfSyntax.EntriesOf(t);
                return targets[i];
            }
            var drop = new HashSet<int>();
            var replaced = new Dictionary<int, string>();
            for (int i = 0; i < elems.Count; i++)
            {
                // A referenced annotation is loaded only when its object contains a cover hit, so
                // the other annotations on the page are not read.
                var d = own[i] ?? (PdfSyntax.RefOf(elems[i]) is { } er && inObj.Contains(er.Num) ? Target(i) : null);
                // A cover is a /Stamp that carries EngineTypes.LeaderKey and whose decoded /NM
                // ends with EngineTypes.FontTextSuffix.
                string? boxId = d is not null && Get(d, "Subtype") == "/Stamp" && Has(d, EngineTypes.LeaderKey)
                    ? StringOf(Get(d, "NM")) : null;
                if (d is null || boxId is null || !boxId.EndsWith(EngineTypes.FontTextSuffix, StringComparison.Ordinal)) continue;
                // Cutting the suffix gives the name of the FreeText box that the cover belongs to.
                string baseId = boxId[..^EngineTypes.FontTextSuffix.Length];
                bool IsSlab(List<KeyValuePair<string, string>>? e)
                        => e is not null && Get(e, "Subtype") == "/FreeText" && StringOf(Get(e, "NM")) == baseId;
                // the FreeText box with the cover's name: inline entries first, then referenced ones
                int target = -1;
                // Indices already in replaced are skipped, so two covers with the same base name
                // never merge into the same box.
                for (int o = 0; o < own.Count && target < 0; o++)
                    if (!replaced.ContainsKey(o) && IsSlab(own[o])) target = o;
                for (int k = 0; k < elems.Count && target < 0; k++)
                    if (own[k] is null && !replaced.ContainsKey(k) && IsSlab(Target(k))) target = k;
                if (target < 0) continue;
                var slab = own[target] ?? Target(target)!;
                // both appearances must fill their annotation's /Rect
                var ssRef = PdfSyntax.RefOf(Get(PdfSyntax.EntriesOf(Get(slab, "AP") ?? ""), "N"));
                var cvRef = PdfSyntax.RefOf(Get(PdfSyntax.EntriesOf(Get(d, "AP") ?? ""), "N"));
                var sBox = BoxOf(NumsOf(Get(slab, "Rect")));
                var cBox = BoxOf(NumsOf(Get(d, "Rect")));
                var sBBox = FormBox(ssRef);
                var cBBox = FormBox(cvRef);
                // The new form uses the box's Rect as its BBox with no Matrix. Nested forms
                // therefore draw in page space, and the cover lands where it was printed only
                // because each form's mapped BBox equals its own Rect.
                if (ssRef is null || cvRef is null || sBox is null || cBox is null
                    || sBBox is null || cBBox is null || !Same(sBBox.Value, sBox.Value)
                    || !Same(cBBox.Value, cBox.Value)) continue;
                // a new form that paints the box's appearance, then the cover's
                int form = size++;
                changed.Add((form, 0, $"<</Type/XObject/Subtype/Form/FormType 1/BBox[{Num(sBox.Value.X0)} {Num(sBox.Value.Y0)} {Num(sBox.Value.X1)} {Num(sBox.Value.Y1)}]"
                    + $"/Resources<</XObject<</PMKBox {ssRef.Value.Num} {ssRef.Value.Gen} R/PMKText {cvRef.Value.Num} {cvRef.Value.Gen} R>>>>/Length {PaintOps.Length}>>\nstream\n{PaintOps}\nendstream"));
                // The box's entries are copied in order, with /AP replaced by a single /N pointing
                // at the new form, so any other appearance states in /AP are dropped.
                string nd = "<<" + string.Concat(slab.Select(kv => kv.Key == "AP"
                    ? $"/AP<</N {form} 0 R>>" : "/" + kv.Key + " " + kv.Value)) + ">>";
                // A referenced box is replaced as its own object, under the generation from the
                // xref when the object is listed there; an inline box is replaced inside the array
                // instead.
                var tv = PdfSyntax.RefOf(elems[target]);
                if (tv is { } tr)
                    changed.Add((tr.Num, xref.TryGetValue(tr.Num, out var to) ? to.Gen : tr.Gen, nd));
                replaced[target] = tv is null ? nd : elems[target];
                drop.Add(i);                                       // the cover itself
            }
            if (drop.Count == 0) continue;
            // The array is rebuilt: covers are left out, and merged inline boxes are swapped for
            // their new text.
            string nv = "[" + string.Join(" ", elems.Select((e, i) => drop.Contains(i) ? null : replaced.GetValueOrDefault(i) ?? e)
                                                    .Where(e => e is not null)) + "]";
            // The holder's text keeps everything outside the /Annots span and takes the new array
            // inside it.
            changed.Add((h, xref[h].Gen, holder[..avv] + nv + holder[btr..]));
        }
        if (changed.Count == 0) return null;
        // -- append: new/replacement objects, their xref section, trailer ---------
        byte[] lastb = pdf;
        // A newline is added first when the file does not already end in an end-of-line, so that
        // the first "obj" header starts a line.
        var app = new StringBuilder(lastb[^1] == '\n' || lastb[^1] == '\r' ? "" : "\n");
        var offsets = new Dictionary<int, (long Off, int Gen)>();
        foreach (var (num, gen, body) in changed)
        {
            // Each object's offset is the original file length plus the length of the text
            // appended before it.
            offsets[num] = (pdf.Length + app.Length, gen);
            app.Append($"{num} {gen} obj\n{body}\nendobj\n");
        }
        long xrefAt = pdf.Length + app.Length;
        // Sorted object numbers are grouped into runs of consecutive numbers, so 7, 8 and 12
        // become the subsections "7 2" and "12 1".
        var all = offsets.Keys.OrderBy(x => x).ToList();
        app.Append("xref\n");
        for (int i = 0; i < all.Count;)
        {
            int j = i;
            while (j + 1 < all.Count && all[j + 1] == all[j] + 1) j++;
            app.Append($"{all[i]} {j - i + 1}\n");
            for (int k = i; k <= j; k++)
            {
                var o = offsets[all[k]];
                // Each entry is the fixed 20-byte form: a 10-digit offset, a 5-digit generation,
                // "n" and CRLF.
                app.Append(o.Off.ToString().PadLeft(10, '0') + " " + o.Gen.ToString().PadLeft(5, '0') + " n\r\n");
            }
            i = j + 1;
        }
        // Root, Info and ID are carried over, and /Prev points at the previous table so that
        // readers chain to the older objects.
        var rest = new[] { "Root", "Info", "ID" }.Where(k => Has(trailer, k)).Select(k => "/" + k + " " + Get(trailer, k));
        app.Append($"trailer\n<</Size {size} {string.Join(" ", rest)} /Prev {xrefOff}>>\nstartxref\n{xrefAt}\n%%EOF\n");
        return Concat(pdf, app.ToString());
    }
    /// <summary>
    /// Swaps the bottom and top /RD insets of the <c>FreeText</c> annotations whose
    /// /NM is one of <paramref name="ids"/>.
    /// </summary>
    /// <returns><c>pdf</c> when nothing applies or anything fails.</returns>
    public static byte[] WithSpecRd(byte[] pdf, IReadOnlyCollection<string> ids)
    {
        // An empty id set returns the input at once; nothing is parsed.
        if (ids.Count == 0) return pdf;
        try { return SpecRd(pdf, ids) ?? pdf; }
        catch { return pdf; }
    }
    private static byte[]? SpecRd(byte[] pdf, IReadOnlyCollection<string> ids)
    {
        // PdfObjects.Of returns null when it cannot read the file, and then nothing changes.
        var o = PdfObjects.Of(pdf);
        if (o is null) return null;
        var starts = o.Objs.Select(kv => (Num: kv.Key, Off: kv.Value.offset)).OrderBy(x => x.Off).ToList();
        var names = ids.ToHashSet(); var changed = new Dictionary<int, string>(); var done = new HashSet<int>();
        // Scans the raw bytes for every "/NM" key rather than parsing every object.
        var text = PdfSyntax.BytesOf("/NM"); int p = 0;
        while (true)
        {
            int h = pdf.AsSpan(p).IndexOf(text); if (h < 0) break; int off = p + h; p = off + text.Length;
            // Skips the PDF whitespace bytes NUL, TAB, LF, FF, CR and space before the value.
            int i = p; while (i < pdf.Length && pdf[i] is 0 or 9 or 10 or 12 or 13 or 32) i++;
            // Only literal-string names are looked at here; a hex-string /NM is skipped.
            if (i >= pdf.Length || pdf[i] != '(') continue;
            int end = i + 1; bool literal = true;        // a nested or \-escaped paren is decoded below instead
            while (end < pdf.Length && end - i <= 600 && pdf[end] != ')')
            { if (pdf[end] is (byte)'(' or (byte)'\\') literal = false; end++; }
            // A plain literal must end within the file and match an id exactly, otherwise the scan
            // moves on.
            if (literal && (end >= pdf.Length || pdf[end] != ')' || !names.Contains(PdfSyntax.Latin1(pdf, i + 1, end))))
                continue;
            // the object the name sits in: the last start at or before it
            int lo = 0, hi = starts.Count;
            // Binary search: lo ends as the count of starts at or before off, so starts at 10, 200
            // and 900 with off 350 give lo 2, which selects the object at 200.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (starts[mid].Off > off) hi = mid; else lo = mid + 1; }
            // A match before the first object belongs to no object.
            if (lo == 0) continue;
            int a = starts[lo - 1].Num;
            if (!done.Add(a) || o.Plain(a) is not { } src || !src.StartsWith("<<")) continue;
            var ed = PdfSyntax.EntriesOf(src);
            // The dictionary itself must be a FreeText annotation whose decoded /NM is in the set,
            // which also confirms a name caught by the raw scan.
            if (Get(ed, "Subtype") != "/FreeText" || StringOf(Get(ed, "NM")) is not { } nm || !names.Contains(nm)) continue;
            var rd = NumsOf(Get(ed, "RD"));
            // /RD is [left bottom right top]; the bottom and top swap, so [1 2 3 4] becomes [1 4 3
            // 2], and equal insets are skipped because swapping them would change nothing.
            if (rd.Length == 4 && rd[1] != rd[3])
            {
                Set(ed, "RD", $"[{Num(rd[0])} {Num(rd[3])} {Num(rd[2])} {Num(rd[1])}]");
                changed[a] = PdfSyntax.DictText(ed);
            }
        }
        return changed.Count > 0 ? o.WithObjects(changed) : null;
    }
    /// <summary>
    /// A dictionary's text with one key's entry removed, and whether it was there.
    /// </summary>
    public static (string Dict, bool Removed) WithoutEntry(string dict, string key)
    {
        // Rebuilds the dictionary entry by entry, with each kept entry written as " key value",
        // trimmed, before the closing " >>".
        var sb = new StringBuilder("<<");
        int p = 2;                                          // past "<<"
        bool removed = false;
        while (true)
        {
            int s = PdfSyntax.SkipSpace(dict, p);
            // Stops at the end of the text or at the top-level ">>".
            if (s >= dict.Length || (dict[s] == '>' && s + 1 < dict.Length && dict[s + 1] == '>')) break;
            int n = PdfSyntax.SkipValue(dict, s);           // "/Key"
            // The key is compared exactly, so every "/PageLabels" entry is removed but
            // "/PageLabelsX" is kept.
            if (dict[s..n] == "/" + key) { removed = true; p = PdfSyntax.SkipValue(dict, n); continue; }
            int v = PdfSyntax.SkipValue(dict, n);
            sb.Append(' ').Append(dict[s..v].Trim());
            p = v;
        }
        return (sb.Append(" >>").ToString(), removed);
    }
    [GeneratedRegex(@"/Root\s+([0-9]+)\s+([0-9]+)\s+R")] private static partial Regex RootRx();
    [GeneratedRegex(@"/Size\s+([0-9]+)")] private static partial Regex SizeRx();
    [GeneratedRegex(@"/Info\s+[0-9]+\s+[0-9]+\s+R")] private static partial Regex InfoRx();
    /// <summary>
    /// A UTF-16BE hex text string with a BOM: each char becomes four hex digits, so "A" gives
    /// &lt;FEFF0041&gt;.
    /// </summary>
    private static string TextString(string s) =>
        "<FEFF" + string.Concat(s.Select(c => ((int)c).ToString("X4"))) + ">";
    /// <summary>
    /// The /PageLabels number tree for the given labels: a prefix-only range for each
    /// labelled page, and a decimal range where an unlabelled run begins.
    /// </summary>
    public static string PageLabelsDict(IReadOnlyList<string> labels)
    {
        // For example, ["i", "", "", "x"] gives 0 <</P <FEFF0069>>> 1 <</S /D /St 2>> 3 <</P
        // <FEFF0078>>>; page 2 continues the decimal range that starts at page 1.
        var nums = new List<string>();
        for (int i = 0; i < labels.Count; i++)
        {
            var l = labels[i];
            // A labelled page gets a prefix-only range; an unlabelled run restarts decimals at its
            // physical page number, i + 1. An empty list gives <</Nums []>>.
            if (!string.IsNullOrEmpty(l)) nums.Add($"{i} <</P {TextString(l)}>>");
            else if (i == 0 || !string.IsNullOrEmpty(labels[i - 1])) nums.Add($"{i} <</S /D /St {i + 1}>>");
        }
        return "<</Nums [" + string.Join(" ", nums) + "]>>";
    }
    /// <summary>
    /// Adds the catalogue's /PageLabels, or removes existing ones when no page has a
    /// label, as an incremental update of the catalogue.
    /// </summary>
    public static byte[] WithPageLabels(byte[] pdf, IReadOnlyList<string> labels)
    {
        bool any = labels.Any(l => !string.IsNullOrEmpty(l));
        // With labels, LabelPages runs outside any try, so its exceptions reach the caller.
        if (any) return LabelPages(pdf, labels, true);
        // no labels: only run where there is something to remove
        if (!PdfObjects.Has(pdf, "/PageLabels")) return pdf;
        try { return LabelPages(pdf, labels, false); }
        catch { return pdf; }      // best-effort; the output stands unlabelled
    }
    private static byte[] LabelPages(byte[] pdf, IReadOnlyList<string> labels, bool any)
    {
        var text = PdfSyntax.Latin1(pdf);
        // Uses the last startxref in the file and the last "trailer" before it.
        int sIdx = text.LastIndexOf("startxref", StringComparison.Ordinal), tIdx = sIdx < 0 ? -1 : text.LastIndexOf("trailer", sIdx, StringComparison.Ordinal);
        if (sIdx < 0 || tIdx < 0) return pdf;
        // The startxref offset is read from a window of at most 40 characters.
        var sm = StartXref().Match(text.Substring(sIdx, Math.Min(40, text.Length - sIdx)));
        int bIdx = text.IndexOf("<<", tIdx, StringComparison.Ordinal);
        if (!sm.Success || bIdx < 0) return pdf;
        long prevXref = long.Parse(sm.Groups[1].Value);
        string dict = text[bIdx..PdfSyntax.SkipValue(text, bIdx)];
        var rm = RootRx().Match(dict); var szm = SizeRx().Match(dict);
        // The catalogue must be an indirect /Root, and /Size must be present and not "0";
        // otherwise the file is left alone.
        if (!rm.Success || !szm.Success || szm.Groups[1].Value == "0") return pdf;
        string root = rm.Groups[1].Value, rootGen = rm.Groups[2].Value;
        // the catalogue's last indirect definition
        var defRx = new Regex(@"(?:^|[ \t\r\n\f>])" + root + @"[ \t\r\n\f]+" + rootGen + @"[ \t\r\n\f]+obj\b");
        int defEnd = -1;
        // The pattern requires the start of the text, whitespace or '>' before the number, so with
        // root 2 it does not match "12 0 obj"; the last match is the catalogue's newest
        // definition.
        for (var m = defRx.Match(text); m.Success; m = m.NextMatch()) defEnd = m.Index + m.Length;
        if (defEnd < 0) return pdf;
        // The catalogue must be a dictionary directly after "obj".
        int vs = PdfSyntax.SkipSpace(text, defEnd);
        if (vs + 2 > text.Length || text.Substring(vs, 2) != "<<") return pdf;
        var (inner, removed) = WithoutEntry(text[vs..PdfSyntax.SkipValue(text, vs)], "PageLabels");
        // a file without labels and nothing asked of it is already where it belongs
        if (!any && !removed) return pdf;
        // inner ends in " >>", so dropping its last two characters keeps the space, appends the
        // new /PageLabels entry and closes again.
        string innerOut = any
            ? inner[..^2] + "/PageLabels " + PageLabelsDict(labels) + " >>"
            : inner;
        // The new trailer repeats /Info when the old one had it as a reference.
        var im = InfoRx().Match(dict); string infoR = im.Success ? im.Value : "";
        int idx = dict.IndexOf("/ID", StringComparison.Ordinal);
        // /ID is copied from its key through the end of the array that follows it.
        string idV = idx < 0 ? "" : dict[idx..PdfSyntax.SkipValue(dict, idx + 3)];
        // the appended object needs a line of its own
        string lead = text.EndsWith('\n') ? "" : "\n";
        // The catalogue's new offset sits after the optional leading newline.
        long off = pdf.Length + lead.Length;
        string body = lead + root + " " + rootGen + " obj\n" + innerOut + "\nendobj\n";
        long xref = pdf.Length + body.Length;
        // One xref entry replaces the catalogue under its own number and generation; /Size stays
        // unchanged because no new number is used.
        string tail = "xref\n" + root + " 1\n"
            + off.ToString().PadLeft(10, '0') + " " + rootGen.PadLeft(5, '0') + " n\r\n"
            + "trailer\n<</Size " + szm.Groups[1].Value + " /Root " + root + " " + rootGen + " R "
            + infoR + " " + idV + " /Prev " + prevXref + ">>\nstartxref\n" + xref + "\n%%EOF\n";
        return Concat(pdf, body + tail);
    }
    /// <summary>
    /// Matches a whole token that is a plain number, such as "12", "-3.5" or ".25", but not "null".
    /// </summary>
    [GeneratedRegex(@"^[+-]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)$")] private static partial Regex IsNumRx();
    /// <summary>
    /// Points every explicit destination at a moved page to the page it moved to —
    /// the open action, named destinations, outline items and link annotations —
    /// and maps its coordinates where the move carries a transform.
    /// </summary>
    public static byte[] WithStandIns(byte[] pdf, IReadOnlyList<PageMove> moves)
    {
        if (moves.Count == 0) return pdf;       // nothing moved: the output stands as it is.
        // A null result or any exception keeps the input.
        try { return Retarget(pdf, moves) ?? pdf; }
        catch { return pdf; }
    }
    /// <summary>
    /// "/A" followed by whitespace, '&lt;', '[' or a digit, so keys such as /AP or /AS do not count
    /// as an action.
    /// </summary>
    [GeneratedRegex(@"/A[ \t\r\n\f<0-9\[]")] private static partial Regex ActionKeyRx();
    private static byte[]? Retarget(byte[] pdf, IReadOnlyList<PageMove> moves)
    {
        var o = PdfObjects.Of(pdf);
        if (o is null) return null;
        // Maps a source page object number to its move.
        var by = new Dictionary<int, PageMove>();     // the first move of a page wins
        foreach (var m in moves) by.TryAdd(m.From, m);
        var changed = new Dictionary<int, string>();
        // Each indirect object is rewritten at most once, which also ends cycles through
        // references.
        var done = new HashSet<int>();
        var rootRef = PdfSyntax.RefOf(o.Trailer.GetValueOrDefault("Root"));
        string? root = rootRef is { } rr ? o.Plain(rr.Num) : null;
        if (rootRef is null || root is null || !root.StartsWith("<<")) return null;
        // The catalogue text is updated in memory step by step and written once at the end.
        string dnew = root;
        dnew = RewriteEntry(dnew, "OpenAction", OpenAction);   // destination-or-action
        dnew = RewriteEntry(dnew, "Dests", Dests);             // PDF 1.1 catalogue dict
        dnew = RewriteEntry(dnew, "Names", Names);             // name tree, value = destination
        // /Outlines is resolved, direct or referenced, from the catalogue as updated so far.
        var outlines = o.Resolve(Get(PdfSyntax.EntriesOf(dnew), "Outlines"));
        if (outlines?.StartsWith("<<") == true)
        {
            int budget = 50_000;                  // bounds a damaged or cyclic outline
            var seen = new HashSet<int>();
            Outline(Get(PdfSyntax.EntriesOf(outlines), "First"), 0);
            // Walks one sibling chain through /Next, descending into each item's /First before
            // moving on.
            void Outline(string? first, int depth)
            {
                var r = PdfSyntax.RefOf(first);
                while (r is { } it)
                {
                    // Stops at a repeated item, when the shared budget runs out, or at depth 64.
                    if (seen.Contains(it.Num) || budget-- <= 0 || depth >= 64) return;
                    seen.Add(it.Num);
                    Rewrite(it.Num, Item);
                    var ie = PdfSyntax.EntriesOf(o.ValueOf(it.Num) ?? "<<>>");
                    Outline(Get(ie, "First"), depth + 1);   // children before the siblings
                    r = PdfSyntax.RefOf(Get(ie, "Next"));
                }
            }
        }
        // Every leaf page's /Annots is rewritten, so link annotations point at the moved pages.
        Walk(Get(PdfSyntax.EntriesOf(dnew), "Pages"), 0);
        // The catalogue is compared with its original text because its edits bypass Rewrite.
        if (dnew != root) changed[rootRef.Value.Num] = dnew;
        return changed.Count > 0 ? o.WithObjects(changed) : null;

        // Applies fn to an object's text and records the result only when it differs; marking the
        // object first also stops fn from re-entering the same object.
        void Rewrite(int n, Func<string, string> fn)
        {
            if (!done.Add(n) || o.Plain(n) is not { } src) return;
            string dst = fn(src);
            if (dst != src) changed[n] = dst;
        }
        // Returns the same string when the key is absent or its value is unchanged, so callers can
        // detect a no-op by comparison; otherwise the dictionary is rebuilt with DictText.
        string RewriteEntry(string dict, string key, Func<string, string> fn)
        {
            var e = PdfSyntax.EntriesOf(dict);
            if (Get(e, key) is not { } v) return dict;
            string nv = fn(v);
            if (nv == v) return dict;
            Set(e, key, nv);
            return PdfSyntax.DictText(e);
        }
        bool IsNum(string? t) => t is not null && IsNumRx().IsMatch(t);
        string Coord(double v) => PdfSyntax.Fixed(v, 4);
        // an explicit destination array whose page moved: the new page, and its coordinates mapped
        string Arr(string arr)
        {
            var el = PdfSyntax.ElementsOf(arr);
            if (el.Count == 0 || PdfSyntax.RefOf(el[0]) is not { } pg || !by.TryGetValue(pg.Num, out var move)) return arr;
            // The map [s, e, f] gives x' = s*x + e and y' = s*y + f; for example, [0.5, 10, 20]
            // turns [/XYZ 100 200 0] into x 60, y 120, with the zoom 0 kept.
            double s = 1, e = 0, f = 0;
            if (move.Map is { Length: 3 } map) { s = map[0]; e = map[1]; f = map[2]; }
            var p = el.Skip(2).ToList();
            IEnumerable<string?> rest = p;
            if (move.Map is not null)
            {
                // Which operands are coordinates depends on the fit type; /Fit and /FitB have
                // none, and an unknown type keeps its operands as they are.
                switch (el.ElementAtOrDefault(1))
                {
                    case "/XYZ": rest = new[] { X(At(0)), Y(At(1)) }.Concat(p.Skip(2)); break;
                    case "/FitH":
                    case "/FitBH": rest = new[] { Y(At(0)) }.Concat(p.Skip(1)); break;
                    case "/FitV":
                    case "/FitBV": rest = new[] { X(At(0)) }.Concat(p.Skip(1)); break;
                    case "/FitR": rest = new[] { X(At(0)), Y(At(1)), X(At(2)), Y(At(3)) }.Concat(p.Skip(4)); break;
                }
            }
            // The new page reference uses the generation the table lists for move.To, or 0 when it
            // is not listed.
            var g = new List<string?> { $"{move.To} {(o.Objs.TryGetValue(move.To, out var to) ? to.gen : 0)} R" };
            g.AddRange(el.Skip(1).Take(1));
            g.AddRange(rest);
            // At returns null past the end, and nulls are dropped, so missing operands are not
            // invented.
            return "[" + string.Join(" ", g.Where(x => x is not null)) + "]";

            string? At(int i) => i >= p.Count ? null : p[i];
            // A token that is not a number, such as "null", passes through unchanged.
            string? X(string? t) => IsNum(t) ? Coord(s * double.Parse(t!, Inv) + e) : t;
            string? Y(string? t) => IsNum(t) ? Coord(s * double.Parse(t!, Inv) + f) : t;
        }
        // An indirect destination is rewritten in its own object; an array is mapped; a dictionary
        // is treated as a named-destination value and its /D is rewritten.
        string Destination(string v)
        {
            if (PdfSyntax.RefOf(v) is { } r) { Rewrite(r.Num, Destination); return v; }
            if (v.StartsWith('[')) return Arr(v);
            if (!v.StartsWith("<<")) return v;
            return RewriteEntry(v, "D", Destination);
        }
        // Only a /GoTo action is changed; other actions, and chained /Next actions, keep their
        // text.
        string GoToAction(string v)
        {
            if (PdfSyntax.RefOf(v) is { } r) { Rewrite(r.Num, GoToAction); return v; }
            if (!v.StartsWith("<<") || Get(PdfSyntax.EntriesOf(v), "S") != "/GoTo") return v;
            return RewriteEntry(v, "D", Destination);
        }
        // an outline item or annotation: its /Dest and its goto /A
        string Item(string t)
        {
            // A cheap text check skips dictionaries with neither /Dest nor an /A key; the
            // destination is rewritten first, then the action.
            if (!t.StartsWith("<<") || !t.Contains("/Dest", StringComparison.Ordinal) && !ActionKeyRx().IsMatch(t)) return t;
            return RewriteEntry(RewriteEntry(t, "Dest", Destination), "A", GoToAction);
        }
        // pick selects which indices fn sees; a referenced array is rewritten as its own object,
        // and the original string comes back when no element changed.
        string ArrayRewrite(string v, Func<string, string> fn, Func<int, bool>? pick = null)
        {
            pick ??= _ => true;
            if (PdfSyntax.RefOf(v) is { } r) { Rewrite(r.Num, t => ArrayRewrite(t, fn, pick)); return v; }
            if (!v.StartsWith('[')) return v;
            var el = PdfSyntax.ElementsOf(v);
            var l = el.Select((x, i) => pick(i) ? fn(x) : x).ToList();
            return l.Where((x, i) => x != el[i]).Any() ? "[" + string.Join(" ", l) + "]" : v;
        }
        // A referenced dictionary is rewritten in place as its own object, an inline one directly;
        // other values pass through.
        string DictRewrite(string v, Func<string, string> fn)
        {
            if (PdfSyntax.RefOf(v) is { } r) { Rewrite(r.Num, fn); return v; }
            return v.StartsWith("<<") ? fn(v) : v;
        }
        // An open action that is, or resolves to, an array is a destination; anything else is
        // treated as an action.
        string OpenAction(string v) =>
            o.Resolve(v) is { } a && a.StartsWith('[') ? Destination(v) : GoToAction(v);
        string Dests(string v) => DictRewrite(v, DestsDict);
        // Each entry of the catalogue /Dests dictionary has a destination value; the keys come
        // from the original text, the edits go into a.
        string DestsDict(string d)
        {
            string a = d;
            foreach (var kv in PdfSyntax.EntriesOf(d)) a = RewriteEntry(a, kv.Key, Destination);
            return a;
        }
        // a /Dests name tree node: its key/value /Names and its /Kids
        Func<string, string> NameNode(int depth) => node =>
        {
            // Past depth 64 a node is left as it is, which bounds a cyclic or damaged tree.
            if (depth > 64) return node;                // damaged-tree guard
            string nn = RewriteEntry(node, "Names", NameValues);
            return RewriteEntry(nn, "Kids", v => ArrayRewrite(v, kid => DictRewrite(kid, NameNode(depth + 1))));
        };
        // A /Names array alternates key and value, so only the odd indices are destinations: in
        // [(a) [3 0 R /Fit] (b) 9 0 R] those are indices 1 and 3.
        string NameValues(string v) => ArrayRewrite(v, Destination, i => i % 2 == 1);
        string Names(string v) => DictRewrite(v, NamesDict);
        // Only the /Dests tree of the /Names dictionary holds destinations; the other name trees
        // are left alone.
        string NamesDict(string names) => RewriteEntry(names, "Dests", NameTree);
        string NameTree(string d) => DictRewrite(d, NameNode(0));
        // Page, /Annots, then each annotation: the chain by which Walk rewrites links.
        string PageAnnots(string page) => RewriteEntry(page, "Annots", Annots);
        string Annots(string v) => ArrayRewrite(v, Annot);
        string Annot(string a) => DictRewrite(a, Item);
        // Depth-first walk from /Pages; only leaves (nodes without /Kids) get their annotations
        // rewritten.
        void Walk(string? v, int depth)
        {
            var r = PdfSyntax.RefOf(v);
            // Past depth 64, or for a non-dictionary, the branch is dropped.
            string? nv = r is { } nr && depth < 64 ? o.ValueOf(nr.Num) : null;
            if (r is null || nv is null || !nv.StartsWith("<<")) return;
            var ne = PdfSyntax.EntriesOf(nv);
            if (Has(ne, "Kids"))
            {
                foreach (var kid in PdfSyntax.ElementsOf(o.Resolve(Get(ne, "Kids")) ?? "[]")) Walk(kid, depth + 1);
                return;
            }
            Rewrite(r.Value.Num, PageAnnots);
        }
    }
    /// <summary>
    /// Removes form fields whose widgets are on no page: a widget is kept only when a
    /// page's /Annots lists it, a field only while one of its kids is kept. /Kids, a
    /// button field's /Opt, the AcroForm's /Fields and /CO are pruned to match.
    /// </summary>
    public static byte[] WithoutLostFields(byte[] pdf)
    {
        // A null result or any exception keeps the input.
        try { return CleanFields(pdf) ?? pdf; }
        catch { return pdf; }
    }
    private static byte[]? CleanFields(byte[] pdf)
    {
        // A file that never mentions /AcroForm is not parsed at all.
        if (!PdfObjects.Has(pdf, "/AcroForm")) return null;
        var o = PdfObjects.Of(pdf);
        if (o is null) return null;
        var rr = PdfSyntax.RefOf(o.Trailer.GetValueOrDefault("Root"));
        if (rr is not { } root || o.ValueOf(root.Num) is not { } cat || !cat.StartsWith("<<")) return null;
        var ce = PdfSyntax.EntriesOf(cat);
        // Set when /AcroForm is indirect, so that the changed dictionary can replace that object.
        var acr = PdfSyntax.RefOf(Get(ce, "AcroForm"));
        if (o.Resolve(Get(ce, "AcroForm")) is not { } af || !af.StartsWith("<<")) return null;
        var ae = PdfSyntax.EntriesOf(af);
        // Set when /Fields is an indirect array, which is then rewritten as its own object.
        var fieldsR = PdfSyntax.RefOf(Get(ae, "Fields"));
        // /Fields is required: a form without it (as PDFium starts one for a text box's font) gets
        // an empty one.
        bool noFields = !Has(ae, "Fields");
        if ((noFields ? "[]" : o.Resolve(Get(ae, "Fields"))) is not { } fs || !fs.StartsWith('[')) return null;
        // who is in the file: every leaf page's /Annots
        var onPages = new HashSet<int>();
        // A page tree deeper than 64 throws, and the caller's catch then keeps the input.
        void Pages(string? v, int depth)
        {
            if (depth > 64) throw new InvalidOperationException("page tree too deep");
            if (PdfSyntax.RefOf(v) is not { } r || o.ValueOf(r.Num) is not { } nv || !nv.StartsWith("<<")) return;
            var ne = PdfSyntax.EntriesOf(nv);
            if (Has(ne, "Kids"))
            {
                foreach (var x in PdfSyntax.ElementsOf(o.Resolve(Get(ne, "Kids")) ?? "[]"))
                    Pages(x, depth + 1);
                return;
            }
            // Only referenced annotations count; an inline widget dictionary has no number to
            // match a field against.
            foreach (var x in PdfSyntax.ElementsOf(o.Resolve(Get(ne, "Annots")) ?? "[]"))
                if (PdfSyntax.RefOf(x) is { } ar) onPages.Add(ar.Num);
        }
        Pages(Get(ce, "Pages"), 0);
        var changed = new Dictionary<int, string>();
        // Each field object's verdict; kids shared by several parents are decided once.
        var memo = new Dictionary<int, bool>();
        // The objects judged lost, used to filter /CO.
        var gone = new HashSet<int>();
        // Looks for /FT up to 16 levels up the /Parent chain, since the type may be inherited.
        string? FT(List<KeyValuePair<string, string>>? e)
        {
            for (int i = 0; i < 16 && e is not null; i++)
            {
                if (Get(e, "FT") is { } v) return v;                        // /FT may be inherited
                var p = o.Resolve(Get(e, "Parent"));
                e = PdfSyntax.RefOf(Get(e, "Parent")) is not null && p?.StartsWith("<<") == true
                    ? PdfSyntax.EntriesOf(p) : null;
            }
            return null;
        }
        // Decides whether a field or widget stays and prunes its /Kids along the way; an inline
        // entry always stays.
        bool Stays(string v, int depth)
        {
            if (PdfSyntax.RefOf(v) is not { } r) return true;
            if (memo.TryGetValue(r.Num, out bool m)) return m;
            memo[r.Num] = true;                                             // cycles resolve to "stays"
            if (depth > 64) throw new InvalidOperationException("field tree too deep");
            var nv = o.ValueOf(r.Num);
            if (nv is null || !nv.StartsWith("<<")) return true;
            var e = PdfSyntax.EntriesOf(nv);
            var kidsR = PdfSyntax.RefOf(Get(e, "Kids"));
            var kids = o.Resolve(Get(e, "Kids"));
            bool keep;
            if (kids is not null && kids.StartsWith('['))
            {
                // Each kid is judged first; stays and live keep the order of /Kids.
                var stays = PdfSyntax.ElementsOf(kids).Select(k => Stays(k, depth + 1)).ToList();
                var live = PdfSyntax.ElementsOf(kids).Where((_, i) => stays[i]).ToList();
                // /Kids is rewritten only when some kids but not all are lost; when every kid is
                // lost, the field itself goes.
                if (live.Count > 0 && live.Count != stays.Count)
                {
                    bool direct = false;
                    // An indirect /Kids array is replaced as its own object; an inline one changes
                    // the field dictionary.
                    if (kidsR is { } kr) changed[kr.Num] = "[" + string.Join(" ", live) + "]";
                    else { Set(e, "Kids", "[" + string.Join(" ", live) + "]"); direct = true; }
                    // outside a choice field, /Opt is indexed by the kids
                    var opt = o.Resolve(Get(e, "Opt"));
                    // Outside choice fields, /Opt pairs with /Kids by index and is pruned the same
                    // way when the counts match, so kids [A B C] and Opt [(x)(y)(z)] with B lost
                    // become [A C] and [(x)(z)].
                    if (opt?.StartsWith('[') == true && FT(e) != "/Ch")
                    {
                        var opts = PdfSyntax.ElementsOf(opt);
                        if (opts.Count == stays.Count)
                        {
                            Set(e, "Opt", "[" + string.Join(" ", opts.Where((_, i) => stays[i])) + "]");
                            direct = true;
                        }
                    }
                    if (direct) changed[r.Num] = PdfSyntax.DictText(e);
                }
                // Without a /Kids array, a widget stays only if some page lists it; any other leaf
                // stays.
                keep = live.Count > 0 || stays.Count == 0;                  // kidless non-widgets stay
            }
            else keep = Get(e, "Subtype") == "/Widget" ? onPages.Contains(r.Num) : true;
            // The final verdict replaces the provisional true set before the recursion.
            memo[r.Num] = keep;
            if (!keep) gone.Add(r.Num);
            return keep;
        }
        bool Keep(string f) => Stays(f, 0);

        var fs2 = PdfSyntax.ElementsOf(fs);
        var keep2 = fs2.Where(Keep).ToList();
        // Nothing to write when every top-level field stays, no kid list changed, and /Fields
        // already exists.
        if (keep2.Count == fs2.Count && changed.Count == 0 && !noFields) return null;
        string arr = "[" + string.Join(" ", keep2) + "]";
        // the calculation order loses the removed fields too
        string? co = Get(ae, "CO");
        string? cor = co is null ? null : o.Resolve(co);
        if (cor is not null && cor.StartsWith('['))
        {
            // References to lost fields are dropped from /CO; non-reference entries are kept.
            string cov = "[" + string.Join(" ", PdfSyntax.ElementsOf(cor)
                .Where(x => PdfSyntax.RefOf(x) is not { } xr || !gone.Contains(xr.Num))) + "]";
            if (PdfSyntax.RefOf(co!) is { } cr) changed[cr.Num] = cov; else Set(ae, "CO", cov);
        }
        // An indirect /Fields array is replaced as its own object; an inline one goes into the
        // AcroForm entries.
        if (fieldsR is { } fr) changed[fr.Num] = arr; else Set(ae, "Fields", arr);
        // the AcroForm dictionary itself changed when /Fields or /CO is held inline
        if (fieldsR is null || (co is not null && PdfSyntax.RefOf(co) is null))
        {
            // An indirect AcroForm is replaced as its own object; an inline one forces the
            // catalogue to be rewritten.
            if (acr is { } ar) changed[ar.Num] = PdfSyntax.DictText(ae);
            else { Set(ce, "AcroForm", PdfSyntax.DictText(ae)); changed[root.Num] = PdfSyntax.DictText(ce); }
        }
        return o.WithObjects(changed);
    }
    /// <summary>
    /// Names again the fonts that PDFium drops from a page's resources when it writes the page's
    /// objects anew (OCR text) though the page's own content still sets them with no text shown, as
    /// reportlab's "BT /F1 12 Tf 14.4 TL ET": each points at a font the page kept, so that other
    /// readers find every font the content names.
    /// </summary>
    public static byte[] WithNamedFonts(byte[] pdf)
    {
        // A null result or any exception keeps the input.
        try { return NameFonts(pdf) ?? pdf; }
        catch { return pdf; }
    }
    /// <summary>
    /// Captures a font name used by a Tf operator, without its slash: "/F1 12 Tf" gives "F1",
    /// matching how the entry keys are stored.
    /// </summary>
    [GeneratedRegex(@"/([^\s/\[\]()<>{}%]+)\s+[-+.0-9]+\s+Tf\b")] private static partial Regex FontSet();
    private static byte[]? NameFonts(byte[] pdf)
    {
        // PDFium names the fonts it adds FXF1, FXF2...: only the pages it wrote can have lost one.
        if (!PdfObjects.Has(pdf, "/FXF") || PdfObjects.Of(pdf) is not { } o) return null;
        // Opened only to read and decode the pages' content streams.
        var f = ContentEdit.PdfFile.Open(pdf);
        var changed = new Dictionary<int, string>();
        // Every object is checked; only dictionaries with /Type /Page and a resolvable /Resources
        // dictionary go on.
        foreach (int num in o.Objs.Keys)
        {
            if (o.Plain(num) is not { } pv || !pv.StartsWith("<<")) continue;
            var pe = PdfSyntax.EntriesOf(pv);
            if (Get(pe, "Type")?.Trim() != "/Page" || o.Resolve(Get(pe, "Resources")) is not { } rv || !rv.StartsWith("<<")) continue;
            var re = PdfSyntax.EntriesOf(rv);
            if (o.Resolve(Get(re, "Font")) is not { } fv || !fv.StartsWith("<<")) continue;
            var fe = PdfSyntax.EntriesOf(fv);
            // Only pages whose /Font dictionary has an FXF-prefixed key are looked at.
            if (!fe.Exists(kv => kv.Key.StartsWith("FXF", StringComparison.Ordinal))) continue;
            var content = new StringBuilder();
            // A single /Contents reference is wrapped in brackets so that both forms read as a
            // list of streams.
            foreach (var c in PdfSyntax.ElementsOf(o.Resolve(Get(pe, "Contents")) is { } cv && cv.StartsWith('[') ? cv : $"[{Get(pe, "Contents")}]"))
                if (PdfSyntax.RefOf(c) is { } cr && f.Get(cr.Num) is { Val: ContentEdit.VDict d, Data: { } data })
                {
                    // reportlab's content is ASCII85 over Flate; ContentEdit reads the Flate alone.
                    bool a85 = d.V.GetValueOrDefault("Filter") is ContentEdit.VArr { V: [ContentEdit.VName { V: "ASCII85Decode" }, ..] };
                    var flate = new Dictionary<string, ContentEdit.Val> { ["Filter"] = new ContentEdit.VName("FlateDecode") };
                    content.Append(PdfSyntax.Latin1(a85 ? f.Decode(flate, Ascii85(data)) : f.Decode(d.V, data))).Append('\n');
                }
            // The names set by Tf in this page's content that are missing from its /Font
            // dictionary, each listed once.
            var lost = FontSet().Matches(content.ToString()).Select(m => m.Groups[1].Value).Distinct().Where(n => !Has(fe, n)).ToList();
            if (lost.Count == 0) continue;
            // Every lost name takes the value of the first FXF entry, so it names the same font.
            string kept = fe.First(kv => kv.Key.StartsWith("FXF", StringComparison.Ordinal)).Value;
            foreach (var n in lost) Set(fe, n, kept);
            // The innermost dictionary that is an object of its own takes the change.
            if (PdfSyntax.RefOf(Get(re, "Font")) is { } fr) { changed[fr.Num] = PdfSyntax.DictText(fe); continue; }
            // With an inline /Font, the change moves out to /Resources, or to the page when
            // /Resources is inline too.
            Set(re, "Font", PdfSyntax.DictText(fe));
            if (PdfSyntax.RefOf(Get(pe, "Resources")) is { } rr) changed[rr.Num] = PdfSyntax.DictText(re);
            else { Set(pe, "Resources", PdfSyntax.DictText(re)); changed[num] = PdfSyntax.DictText(pe); }
        }
        // All the changes are written at once through WithObjects.
        return changed.Count == 0 ? null : o.WithObjects(changed);
    }
    // ASCII base-85 as PDF writes it: five characters a four-byte group, "z" for four zeros, "~>" at the end.
    private static byte[] Ascii85(byte[] data)
    {
        var o = new List<byte>();
        // v collects base-85 digits; n counts the digits of the current group.
        long v = 0; int n = 0;
        foreach (byte b in data)
        {
            // '~' starts the "~>" end marker, and decoding stops there.
            if (b == '~') break;
            // 'z' counts only at a group boundary and stands for four zero bytes.
            if (b == 'z' && n == 0) { o.AddRange([0, 0, 0, 0]); continue; }
            // Whitespace and any other byte outside '!'..'u' are skipped.
            if (b < '!' || b > 'u') continue;
            v = v * 85 + (b - '!');
            // Five digits give four big-endian bytes, so "!!!!!" decodes to four zero bytes.
            if (++n == 5) { for (int k = 3; k >= 0; k--) o.Add((byte)(v >> (8 * k))); v = 0; n = 0; }
        }
        // A final group of n digits is padded with the top digit 'u' (84) and yields n - 1 bytes;
        // a lone leftover digit yields nothing.
        if (n > 1)
        {
            for (int k = n; k < 5; k++) v = v * 85 + 84;
            // The loop keeps the top n - 1 bytes: with n = 3, k runs 3 and 2, which gives two
            // bytes.
            for (int k = 3; k > 4 - n; k--) o.Add((byte)(v >> (8 * k)));
        }
        return [.. o];
    }
}
