using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static System.Math;

namespace Zalvidor.Engine {
    // A rectangle in pixels.
    public readonly record struct PixelRect(int X, int Y, int W, int H);

    // Object table of a PDF file read from its classic xref chain.
    public sealed partial class PdfObjects {
        /// <summary>
        /// At is the startxref offset of the newest xref section; starts holds every object offset,
        /// sorted, to bound reads.
        /// </summary>
        public int At { get; } private readonly byte[] pdf; private readonly int[] starts;

        // Parsed object table (n → offset,generation) merged over the xref chain.
        public Dictionary<int, (int offset, int gen)> Objs { get; }
        // The first trailer dictionary in the chain.
        public Dictionary<string, string> Trailer { get; }

        private PdfObjects(byte[] pdf, int at, Dictionary<int, (int offset, int gen)> objs, Dictionary<string, string> trailer)
            => (At, this.pdf, Objs, Trailer, starts) = (at, pdf, objs, trailer, objs.Values.Select(e => e.offset).OrderBy(x => x).ToArray());

        // First occurrence at or after `from`; byte-exact.
        public static int IndexOf(byte[] pdf, string text, int from = 0) {
            int at = pdf.AsSpan(Min(from, pdf.Length)).IndexOf(PdfSyntax.BytesOf(text));
            return at < 0 ? -1 : at + Min(from, pdf.Length);
        }

        public static bool Has(byte[] pdf, string text) => IndexOf(pdf, text) >= 0;

        [GeneratedRegex(@"startxref\s+([0-9]+)")]
        private static partial Regex StartXref();
        [GeneratedRegex(@"^\s*([0-9]+)\s+([0-9]+)\s+obj")]
        private static partial Regex ObjHead();

        // Parses the startxref chain into one object table, guarding against looping chains and damaged tables;
        // returns null for any table this bounded reader cannot trust.
        public static PdfObjects? Of(byte[] pdf) {
            // Only the last 1024 bytes are searched, and the last startxref there is used.
            string tail = PdfSyntax.Latin1(pdf, Max(0, pdf.Length - 1024), pdf.Length);
            int sx = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            Match? start = sx < 0 ? null : StartXref().Match(tail[sx..]);
            if (start is not { Success: true } || !int.TryParse(start.Groups[1].Value, out int at) || at <= 0 || at >= pdf.Length) return null;
            Dictionary<int, (int offset, int gen)> objs = [];
            Dictionary<string, string>? trailer = null;
            HashSet<int> seen = [];
            int? offset = at;
            while (offset is { } o) {
                // A repeated offset, one outside the file, or more than 64 sections rejects the
                // file.
                if (!seen.Add(o) || o <= 0 || o >= pdf.Length || seen.Count > 64) return null;
                // The trailer follows the table.
                int tr = IndexOf(pdf, "trailer", o);
                if (tr < 0) return null;
                // The slice covers the table plus up to 64 KiB after "trailer" for its dictionary;
                // size is also the index of "trailer" within head.
                string head = PdfSyntax.Latin1(pdf, o, Min(pdf.Length, tr + 65536));
                int size = tr - o;
                if (!head.StartsWith("xref", StringComparison.Ordinal)) return null;
                string[] tok = head.Substring(4, size - 4).Split(new[] { ' ', '\t', '\r', '\n', '\f' }, StringSplitOptions.RemoveEmptyEntries);
                for (var s = 0; s + 1 < tok.Length;) {
                    // Each subsection is "start count" followed by count triples; "0 3" needs nine
                    // more tokens or the table is rejected.
                    if (!int.TryParse(tok[s], out int start_) || !int.TryParse(tok[s + 1], out int n) || s + 2 + n * 3 > tok.Length) return null;
                    s += 2;
                    for (var j = 0; j < n; j++, s += 3) {
                        if (!int.TryParse(tok[s], out int ol) || !int.TryParse(tok[s + 1], out int gn)) return null;
                        // The chain walks newest → oldest and the newest xref wins: the first table's entry shadows an older one that re-declares the same object.
                        if (tok[s + 2] == "n" && !objs.ContainsKey(start_ + j)) objs[start_ + j] = (ol, gn);
                    }
                }
                // The trailer dictionary is the first "<<" after the trailer keyword.
                int d = head.IndexOf("<<", size, StringComparison.Ordinal);
                if (d < 0) return null;
                Dictionary<string, string> t = PdfSyntax.Entries(head[d..PdfSyntax.SkipValue(head, d)]);
                // Encrypted files and xref streams are not read here.
                if (t.ContainsKey("Encrypt") || t.ContainsKey("XRefStm")) return null;
                // Only the newest trailer is kept.
                trailer ??= t;
                // A missing or non-numeric /Prev ends the chain.
                offset = t.TryGetValue("Prev", out string? prev) && int.TryParse(prev.Trim(), out int p) ? p : null;
            }
            // Root and Size are required because WithObjects writes both into its trailer.
            return trailer != null && trailer.ContainsKey("Root") && trailer.ContainsKey("Size") ? new(pdf, at, objs, trailer) : null;
        }

        // An object's value token, read from the bytes between its offset and the next object's offset.
        public string? ValueOf(int n) => Read(n, false);

        private string? Read(int n, bool plainOnly) {
            if (!Objs.TryGetValue(n, out (int offset, int gen) entry)) return null;
            // The next object's offset in the table bounds this one's bytes.
            int lo = 0, hi = starts.Length;
            // Finds the first start past this object's offset: with starts [9, 120, 400] and
            // offset 120 the bound is 400.
            while (lo < hi) { int mid = (lo + hi) / 2; if (starts[mid] > entry.offset) hi = mid; else lo = mid + 1; }
            int next = Min(lo < starts.Length ? starts[lo] : pdf.Length, pdf.Length);
            if (entry.offset < 0 || entry.offset >= pdf.Length) return null;
            string s = PdfSyntax.Latin1(pdf, entry.offset, Min(next, entry.offset + 16777216));
            Match head = ObjHead().Match(s);
            // The header's object number must equal n; the generation is not compared.
            if (!head.Success || int.Parse(head.Groups[1].Value) != n) return null;
            int i = PdfSyntax.SkipSpace(s, head.Length);
            int e = PdfSyntax.SkipValue(s, i);
            if (e <= i) return null;
            int after = PdfSyntax.SkipSpace(s, e);
            // A "stream" keyword after the value marks a stream object, whose dictionary is what
            // ValueOf returns.
            if (plainOnly && after + 6 <= s.Length && s.Substring(after, 6) == "stream") return null;
            return s[i..e];
        }

        // Like ValueOf, but null when the object is a stream.
        public string? Plain(int n) => Read(n, true);

        // Follows an indirect reference "12 0 R" to the object's value; any other token is returned as it is.
        public string? Resolve(string? v) => PdfSyntax.RefOf(v) is (int n, _) ? ValueOf(n) : v;

        // Appends the changed objects, a fresh xref section and a trailer (/Prev → At) to the original bytes
        // as an incremental update.
        public byte[] WithObjects(IEnumerable<KeyValuePair<int, string>> changed) {
            // Ensures the first appended object starts on its own line.
            string lead = pdf.Length != 0 && (pdf[^1] == '\n' || pdf[^1] == '\r') ? "" : "\n";
            StringBuilder body = new(lead);
            SortedDictionary<int, (long offset, int gen)> written = new();
            foreach ((int n, string value) in changed) {
                // An existing object keeps its generation; a new one gets 0.
                int gen = Objs.TryGetValue(n, out (int offset, int gen) old) ? old.gen : 0;
                // Each character becomes one Latin-1 byte, so the character count is the byte
                // offset. A repeated object number is written twice, and the later offset wins.
                written[n] = (pdf.Length + body.Length, gen);
                body.Append($"{n} {gen} obj\n{value}\nendobj\n");
            }
            long xref = pdf.Length + body.Length;
            body.Append("xref\n");
            foreach ((int n, (long offset, int gen)) in written) {
                // One subsection per object with a 20-byte entry: offset 1234, generation 0 gives
                // "0000001234 00000 n\r\n".
                body.Append($"{n} 1\n{offset.ToString().PadLeft(10, '0')} {gen.ToString().PadLeft(5, '0')} n\r\n");
            }
            // Info and ID are carried over from the newest trailer.
            string extra = string.Join(" ", new[] { "Info", "ID" }.Where(Trailer.ContainsKey).Select(k => "/" + k + " " + Trailer[k]));
            // Size covers every written object number.
            string size = written.Count > 0 && int.TryParse(Trailer["Size"].Trim(), out int sz) ? Max(sz, written.Keys.Max() + 1).ToString() : Trailer["Size"];
            body.Append($"trailer\n<</Size {size} /Root {Trailer["Root"]} {extra} /Prev {At}>>\nstartxref\n{xref}\n%%EOF\n");
            byte[] tail = PdfSyntax.BytesOf(body.ToString());
            byte[] result = new byte[pdf.Length + tail.Length];
            pdf.CopyTo(result, 0);
            tail.CopyTo(result, pdf.Length);
            return result;
        }
    }
}
