using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalvidor.Model;

namespace Zalvidor.Engine {
    // PDF token utilities over Latin-1 text: value, dictionary and array tokens, indirect references, and
    // content-stream rewrites that leave literal and hex strings untouched.
    public static partial class PdfSyntax {
        /// <summary>
        /// A plain decimal such as -12, 3., 4.5 or .5, with no leading plus and no exponent.
        /// </summary>
        private const string NumP = @"(-?(?:[0-9]+\.?[0-9]*|\.[0-9]+))";

        public static string Latin1(ReadOnlySpan<byte> b) => Encoding.Latin1.GetString(b);
        /// <summary>
        /// An end before the start yields an empty string rather than a negative length.
        /// </summary>
        public static string Latin1(byte[] b, int from, int to) => Latin1(b.AsSpan(from, Math.Max(0, to - from)));
        public static byte[] BytesOf(string t) => Encoding.Latin1.GetBytes(t);

        /// <summary>
        /// Besides the ASCII whitespace this also counts vertical tab and U+00A0; NUL is not
        /// counted.
        /// </summary>
        private static bool IsSpace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0';
        private static bool IsDelim(char c) => IsSpace(c) || c is '%' or '(' or ')' or '/' or '<' or '>' or '[' or ']';

        // The dictionary entries in order, keys without their leading slash, values as raw tokens.
        public static List<KeyValuePair<string, string>> EntriesOf(string dict) {
            List<KeyValuePair<string, string>> elements = [];
            // Expects dict to begin with "<<". Parsing stops at the first token that is not a
            // name, including the closing ">>".
            int pos = 2; // after <<
            while (true) {
                int i = SkipSpace(dict, pos);
                if (i >= dict.Length || dict[i] != '/') break;
                int k = SkipValue(dict, i); // the /Name token
                int v = SkipSpace(dict, k);
                int end = SkipValue(dict, v);
                // A key with no value after it, or at the end of the text, ends the list.
                if (end <= v) break;
                elements.Add(new(dict[(i + 1)..k], dict[v..end]));
                pos = end;
            }

            return elements;
        }
        public static Dictionary<string, string> Entries(string dict) {
            // Duplicate keys resolve in favor of the latest entry.
            Dictionary<string, string> entries = [];
            foreach (KeyValuePair<string, string> entry in EntriesOf(dict)) {
                entries[entry.Key] = entry.Value;
            }

            return entries;
        }
        // The array elements as raw value tokens.
        public static List<string> ElementsOf(string arr) {
            List<string> elements = [];
            // Expects arr to begin with "[". A token that cannot be consumed, such as a stray ")",
            // ends the list.
            int pos = 1; // after [
            while (true) {
                int j = SkipSpace(arr, pos);
                if (j >= arr.Length || arr[j] == ']') break;
                int k = SkipValue(arr, j);
                if (k <= j) break;
                elements.Add(arr[j..k]);
                pos = k;
            }

            return elements;
        }

        [GeneratedRegex(@"^([0-9]+)[ \t\r\n\f]+([0-9]+)[ \t\r\n\f]+R$")]
        private static partial Regex RefRx();

        // "12 0 R" → (12, 0); null for anything that is not an indirect reference.
        public static (int Num, int Gen)? RefOf(string? v) {
            if (v == null) return null;
            Match m = RefRx().Match(v.Trim());
            return m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null;
        }

        /// <summary>
        /// Entries are joined with no separator, since each key's slash already delimits:
        /// [("Type","/Page"),("Count","3")] gives "&lt;&lt;/Type /Page/Count 3&gt;&gt;".
        /// </summary>
        public static string DictText(IEnumerable<KeyValuePair<string, string>> e) => "<<" + string.Concat(e.Select(kv => "/" + kv.Key + " " + kv.Value)) + ">>";

        /// <summary>
        /// The lookahead keeps an operator such as "RG" after two numbers from reading as a
        /// reference.
        /// </summary>
        [GeneratedRegex(@"^[0-9]+[ \t\r\n\f]+[0-9]+[ \t\r\n\f]+R(?![A-Za-z])")]
        private static partial Regex RefHead();

        public static int SkipValue(string s, int i) => SkipValue(s, i, 0);
        /// <summary>
        /// Returns the index just past the value that starts at or after i, skipping leading space
        /// and comments. Keys and values both count as values.
        /// </summary>
        private static int SkipValue(string s, int i, int nest) {
            i = SkipSpace(s, i);
            if (i >= s.Length) return i;
            // Deeply nested input ends the scan instead of exhausting the stack.
            const int MaxNesting = 512;
            if (nest > MaxNesting) return s.Length;
            char c = s[i];
            if (c == '<' && i + 1 < s.Length && s[i + 1] == '<') {
                for (i += 2; ; ) {
                    i = SkipSpace(s, i);
                    if (i >= s.Length) return i;
                    if (s[i] == '>' && i + 1 < s.Length && s[i + 1] == '>') return i + 2;
                    int k = SkipValue(s, i, nest + 1);
                    if (k <= i) return s.Length;
                    i = k;
                }
            }
            if (c == '[') {
                for (i++; ; ) {
                    i = SkipSpace(s, i);
                    if (i >= s.Length) return s.Length;
                    if (s[i] == ']') return i + 1;
                    int k = SkipValue(s, i, nest + 1);
                    if (k <= i) return s.Length;
                    i = k;
                }
            }
            if (c == '(') {
                int depth = 0;
                // Counts parentheses so balanced inner pairs stay in the string; a backslash skips
                // the next character.
                for (; i < s.Length; i++)
                    if (s[i] == '\\') i++;
                    else if (s[i] == '(') depth++;
                    else if (s[i] == ')' && --depth == 0) return i + 1;
                return i;
            }
            // A hex string ends at the first '>'.
            if (c == '<') { int gt = s.IndexOf('>', i); return gt < 0 ? s.Length : gt + 1; }
            // Names stop at delimiters and also at braces.
            if (c == '/') { for (i++; i < s.Length && !IsDelim(s[i]) && s[i] is not ('{' or '}'); i++) {; } return i; }
            // A reference is only sought in a 40-character window from i.
            Match indirect = RefHead().Match(s.Substring(i, Math.Min(40, s.Length - i)));
            if (indirect.Success) return i + indirect.Length;
            while (i < s.Length && !IsDelim(s[i])) i++;
            return i;
        }
        /// <summary>
        /// Skips whitespace and % comments up to the line end, repeatedly.
        /// </summary>
        public static int SkipSpace(string s, int i) {
            while (true) {
                while (i < s.Length && IsSpace(s[i])) i++;
                if (i < s.Length && s[i] == '%') { while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++; continue; }
                return i;
            }
        }

        /// <summary>
        /// Strings come first in the alternation, so their text is consumed whole and group 1 only
        /// captures exponent numbers outside them.
        /// </summary>
        [GeneratedRegex(@"\((?:\\[\s\S]|[^\\()])*\)|<[0-9A-Fa-f\s]*>|(?<![A-Za-z0-9_.])(-?(?:[0-9]+\.?[0-9]*|\.[0-9]+)[eE][+-]?[0-9]+)(?![A-Za-z0-9_.])")]
        private static partial Regex ExponentOrString();

        // Rounds to n decimals, then formats the result the way Measure.Js does.
        public static string Fixed(double v, int n) => Measure.Js(double.Parse(v.ToString("F" + n, Inv), Inv));
        // Rewrites exponent-form numbers in content streams as fixed decimals; tiny values become 0.
        // Numbers inside string or hex-string operands are left alone.
        public static string PlainNumbers(string content) => ExponentOrString().Replace(content, m => {
            // A string or hex string; kept verbatim.
            if (!m.Groups[1].Success) return m.Value;
            double v = double.Parse(m.Groups[1].Value, Inv);
            // Anything under 5e-7 in magnitude rounds to zero at six decimals anyway.
            return Math.Abs(v) < 5e-7 ? "0" : Fixed(v, 6);
        });

        /// <summary>
        /// Group 1 is a dash operator "[...] phase d", group 2 a line cap "0|1|2 J", group 3 a bare
        /// q; strings match first so their text is never rewritten.
        /// </summary>
        [GeneratedRegex(@"\((?:\\[\s\S]|[^\\()])*\)|<[0-9A-Fa-f\s]*>|(?<![A-Za-z0-9_.])(\[[^\[\]()<>]*\]\s*-?(?:[0-9]+\.?[0-9]*|\.[0-9]+)\s+d)(?![A-Za-z0-9_])|(?<![A-Za-z0-9_.])([012]\s+J)(?![A-Za-z0-9_])|(?<![A-Za-z0-9_.])(q)(?![A-Za-z0-9_])")]
        private static partial Regex DashOrString();

        // Replaces every dash operator with the given pattern (prepending it when there is none), turns line caps
        // into butt caps, and with solidHeads resets the dash after each q.
        public static string WithDash(string content, IReadOnlyList<double> pattern, bool solidHeads = false) {
            // Each entry is rounded to three decimals and the phase is always 0.
            string op = $"[{string.Join(" ", pattern.Select(x => Fixed(x, 3)))}] 0 d";
            bool found = false;
            string result = DashOrString().Replace(content, m => {
                if (m.Groups[2].Success) return "0 J";
                // The inserted "[] 0 d" is the optional part EndingOrString accepts after q, so
                // WithEndScales still finds these runs.
                if (m.Groups[3].Success) return solidHeads ? "q [] 0 d" : m.Value;
                if (!m.Groups[1].Success) return m.Value;
                found = true;
                return op;
            });
            // With no dash operator in the content, the pattern goes first so it applies from the
            // start.
            return found ? result : $"{op}\n{result}";
        }

        /// <summary>
        /// Group 1 is the optional dash reset after q; groups 2–7 are the six matrix numbers. NumP
        /// has no exponent form, so runs written with exponents only match after PlainNumbers.
        /// </summary>
        [GeneratedRegex(@"\((?:\\[\s\S]|[^\\()])*\)|<[0-9A-Fa-f\s]*>|(?<![A-Za-z0-9_.])q((?:\s*\[\]\s*0\s+d)?)\s+" + NumP + @"\s+" + NumP + @"\s+" + NumP + @"\s+" + NumP + @"\s+" + NumP + @"\s+" + NumP + @"\s+cm(?![A-Za-z0-9_])")]
        private static partial Regex EndingOrString();

        // Scales the matrix of each q..cm run by its factor and sets the line width to w divided by that factor;
        // the content is returned unchanged unless there is exactly one factor per run.
        public static string WithEndScales(string content, IReadOnlyList<double> factors, double w) {
            // Group 2 separates q..cm runs from string matches, and a count mismatch leaves the
            // content untouched.
            if (EndingOrString().Matches(content).Count(m => m.Groups[2].Success) != factors.Count) return content;
            int i = 0;
            return EndingOrString().Replace(content, m => {
                if (!m.Groups[2].Success) return m.Value;
                // Factors are used in match order, one per run.
                double f = factors[i++];
                double[] n = Enumerable.Range(2, 6).Select(j => double.Parse(m.Groups[j].Value, Inv)).ToArray();
                // Scales a, b, c and d but keeps the translation e, f. With f = 2 and w = 1 the
                // run ends "cm 0.5 w", which strokes 1 unit wide once scaled. A factor of 1 keeps
                // the run as written and adds no width.
                return f == 1 ? m.Value : $"q{m.Groups[1].Value} {Fixed6(n[0] * f)} {Fixed6(n[1] * f)} {Fixed6(n[2] * f)} {Fixed6(n[3] * f)} {Fixed6(n[4])} {Fixed6(n[5])} cm {Fixed6(w / f)} w";
            });
        }
        public static bool HasExponent(string content) => ExponentOrString().Matches(content).Any(m => m.Groups[1].Success);
        /// <summary>
        /// Every parse and format uses the invariant culture so the decimal separator is always
        /// '.'.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static string Fixed6(double x) => Fixed(x, 6);
    }
}
