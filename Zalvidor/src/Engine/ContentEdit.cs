/*
 * Reads a PDF by finding its last startxref, walking the cross-reference chain backwards through
 * Prev links into one map in which the newest entry for each object number wins, and then
 * resolving objects at file offsets or inside object streams. PageContent joins a page's decoded
 * content streams, ShowOps lexes that content into text-showing operators with their byte spans,
 * and RewriteOp rebuilds one operator from RunPatch edits. AppendUpdate writes the new content
 * streams and page objects after the unchanged bytes, followed by a cross-reference section of the
 * same kind as the newest one, linked back with Prev. Only FlateDecode streams are decoded, with
 * PNG predictors, and Open refuses encrypted files.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalvidor.Engine;

/// <summary>
/// Reads a PDF's cross-reference data and page content and rewrites the text-showing operators of a page
/// glyph by glyph: glyphs that are kept keep their own codes, and only the edited pieces are written anew.
/// The result is saved as an incremental update: the original bytes are written on unchanged and the new
/// objects are added after them.
/// </summary>
public static partial class ContentEdit
{
    /// <summary>
    /// Depth limit for ParseVal: arrays or dictionaries nested deeper than this throw a
    /// ContentEditError instead of recursing further.
    /// </summary>
    private const int MaxNesting = 512;

    /// <summary>
    /// Latin-1 maps each byte to one char from 0 to 255 and back, so byte offsets in the file equal
    /// string indices, which the regex scans over file text rely on.
    /// </summary>
    private static byte[] L1(string s) => Encoding.Latin1.GetBytes(s);
    /// <summary>
    /// A reversed range is clamped to an empty string instead of throwing.
    /// </summary>
    private static string Str(byte[] b, int from, int to) => Encoding.Latin1.GetString(b, from, Math.Max(0, to - from));
    /// <summary>
    /// Builds the error without throwing it, so callers write throw Fail(...) and the compiler
    /// still sees the throw.
    /// </summary>
    private static Exception Fail(string why) => new ContentEditError(why);

    public static byte[] Inflate(byte[] b)
    {
        // ZLibStream expects the two-byte zlib header and the checksum that FlateDecode data
        // carries; corrupt input throws while copying.
        using var z = new ZLibStream(new MemoryStream(b), CompressionMode.Decompress);
        var result = new MemoryStream();
        z.CopyTo(result);
        return result.ToArray();
    }

    public static byte[] Deflate(byte[] b)
    {
        var result = new MemoryStream();
        // leaveOpen keeps result usable after disposal; disposing the zlib stream at the end of
        // the using statement writes the final block and checksum, so ToArray must come after it.
        using (var z = new ZLibStream(result, CompressionLevel.Optimal, leaveOpen: true)) z.Write(b);
        return result.ToArray();
    }

    /// <summary>
    /// The PDF white-space bytes: NUL, tab, line feed, form feed, carriage return and space.
    /// </summary>
    private static bool Ws(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// Bytes that end a bare word or a name, so "/F1/F2" lexes as two names and "12[" as a number
    /// then an array.
    /// </summary>
    private static bool Delim(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    public enum T { Num, Name, Str, Kw, OpenArr, CloseArr, OpenDict, CloseDict, OpenBrace, CloseBrace }

    /// <summary>
    /// S and E are byte offsets into the lexed buffer, E exclusive; Num is set for numbers, Text
    /// for names (escapes decoded, no slash) and keywords, Bytes for decoded strings.
    /// </summary>
    public sealed record Tok(T T, int S, int E, double Num = 0, string? Text = null, byte[]? Bytes = null);

    /// <summary>
    /// Tokenizes the bytes from pos up to end (the whole buffer when end is negative). Pos is
    /// public so callers can save and restore it for lookahead, as ParseVal does, or jump over
    /// binary data, as ShowOps does after ID.
    /// </summary>
    public sealed class Lexer
    {
        public readonly byte[] B;
        public int Pos;
        private readonly int end;
        public Lexer(byte[] b, int pos = 0, int end = -1) { B = b; Pos = pos; this.end = end < 0 ? b.Length : end; }

        public Tok? Next()
        {
            // Scan reports bytes that start no token as stray; they are skipped here, so Next
            // returns null only when the range is used up.
            while (true)
            {
                var t = Scan(out var stray);
                if (!stray) return t;
            }
        }

        private Tok? Scan(out bool stray)
        {
            stray = false;
            // White space and comments can alternate, so both are skipped again until a real token
            // start or the end is reached; a comment runs to the next CR or LF.
            while (true)
            {
                while (Pos < end && Ws(B[Pos])) Pos++;
                if (Pos >= end) return null;
                if (B[Pos] != '%') break;
                while (Pos < end && B[Pos] is not 10 and not 13) Pos++;
            }

            var s = Pos;
            var c = B[s];
            switch (c)
            {
                case (byte)'(':
                    {
                        Literal(out var v);
                        return new Tok(T.Str, s, Pos, Bytes: v);
                    }
                // The two-byte dictionary opener is tested before the single '<' of a hex string,
                // and only when a second byte is inside the range.
                case (byte)'<' when s + 1 < end && B[s + 1] == '<':
                    Pos += 2; return new Tok(T.OpenDict, s, Pos);
                case (byte)'<':
                    {
                        var b = Hex();
                        return new Tok(T.Str, s, Pos, Bytes: b);
                    }
                case (byte)'>' when s + 1 < end && B[s + 1] == '>':
                    Pos += 2; return new Tok(T.CloseDict, s, Pos);
                case (byte)'>':
                    // A lone '>' has no meaning on its own: one byte is consumed and reported as
                    // stray.
                    Pos += 1; stray = true; return null;
                case (byte)'[' or (byte)']' or (byte)'{' or (byte)'}':
                    Pos++; return new Tok(c switch { (byte)'[' => T.OpenArr, (byte)']' => T.CloseArr, (byte)'{' => T.OpenBrace, _ => T.CloseBrace }, s, Pos);
                case (byte)'/':
                    {
                        Pos++;
                        while (Pos < end && !Ws(B[Pos]) && !Delim(B[Pos])) Pos++;
                        // The name ends at white space or a delimiter, and each #xx escape becomes
                        // the char with that hex code, so "/A#20B" gives the text "A B".
                        return new Tok(T.Name, s, Pos, Text: NameEsc().Replace(Str(B, s + 1, Pos), m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(CultureInfo.InvariantCulture)));
                    }
            }

            while (Pos < end && !Ws(B[Pos]) && !Delim(B[Pos])) Pos++;
            // A delimiter with no case above, such as a lone ')', makes an empty word: it is
            // skipped as stray so the lexer still moves forward.
            if (Pos == s) { Pos++; stray = true; return null; }
            var word = Str(B, s, Pos);
            // NumRx accepts an optional sign with digits and an optional point, or a leading
            // point: "3", "-.5" and "4." are numbers, while "1e5" or "true" become keywords.
            return NumRx().IsMatch(word)
                ? new Tok(T.Num, s, Pos, Num: double.Parse(word, CultureInfo.InvariantCulture))
                : new Tok(T.Kw, s, Pos, Text: word);
        }

        /// <summary>
        /// Entered with Pos on the opening '('. Unescaped nested parentheses stay part of the
        /// string and are tracked by depth; the string ends at the matching ')' or, if
        /// unterminated, at the end of the range. The result is always true.
        /// </summary>
        private bool Literal(out byte[] v)
        {
            var sb = new List<byte>();
            var depth = 0;
            Pos++;
            while (Pos < end)
            {
                var c = B[Pos++];
                if (c == '\\')
                {
                    if (Pos >= end) break;
                    var d = B[Pos++];
                    if (d is >= (byte)'0' and <= (byte)'7')
                    {
                        var n = d - '0';
                        // Up to three octal digits: "\101" gives 65, "\0" followed by a non-digit
                        // gives 0, and "\777" (511) is masked to 255.
                        for (var i = 0; i < 2 && Pos < end && B[Pos] is >= (byte)'0' and <= (byte)'7'; i++) n = n * 8 + B[Pos++] - '0';
                        sb.Add((byte)(n & 255));
                        continue;
                    }

                    switch (d)
                    {
                        case (byte)'n': sb.Add(10); continue;
                        case (byte)'r': sb.Add(13); continue;
                        case (byte)'t': sb.Add(9); continue;
                        case (byte)'b': sb.Add(8); continue;
                        case (byte)'f': sb.Add(12); continue;
                        case (byte)'(' or (byte)')' or (byte)'\\': sb.Add(d); continue;
                        // A backslash before a line end continues the string on the next line and
                        // adds nothing; CR LF is consumed as one line end.
                        case 10: continue;
                        case 13: if (Pos < end && B[Pos] == 10) Pos++; continue;
                        // An unknown escape keeps the escaped byte and drops the backslash, so
                        // "\q" gives q.
                        default: sb.Add(d); continue;
                    }
                }

                if (c == '(') { depth++; sb.Add(c); }
                else if (c == ')')
                {
                    // The test is made before the decrement: a ')' at depth 0 ends the string and
                    // is not added, while a deeper one is kept.
                    if (depth-- == 0) break;
                    sb.Add(c);
                }
                else sb.Add(c);
            }

            v = sb.ToArray();
            return true;
        }

        /// <summary>
        /// Bytes that are not hex digits, such as white space, are skipped, and an odd count of
        /// digits is padded with a trailing 0, so "&lt;4142 3&gt;" gives 41 42 30.
        /// </summary>
        private byte[] Hex()
        {
            var d = new List<int>();
            Pos++;
            while (Pos < end && B[Pos] != '>')
            {
                var c = B[Pos++];
                var v = c is >= (byte)'0' and <= (byte)'9' ? c - '0' : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10 : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10 : -1;
                if (v >= 0) d.Add(v);
            }

            // Steps over the closing '>'; on an unterminated string Pos ends one past the range,
            // which the lexer's end checks tolerate.
            Pos++;
            if (d.Count % 2 == 1) d.Add(0);
            var b = new byte[d.Count / 2];
            for (var i = 0; i < b.Length; i++) b[i] = (byte)(d[2 * i] * 16 + d[2 * i + 1]);
            return b;
        }
    }

    [GeneratedRegex("^[+-]?([0-9]+\\.?[0-9]*|\\.[0-9]+)$")]
    private static partial Regex NumRx();
    [GeneratedRegex("#([0-9a-fA-F]{2})")]
    private static partial Regex NameEsc();

    /// <summary>
    /// Parsed PDF values: VKw holds bare keywords such as true, false or null, and VRef holds an
    /// object number and generation.
    /// </summary>
    public abstract record Val;
    public sealed record VNum(double V) : Val;
    public sealed record VName(string V) : Val;
    public sealed record VStr(byte[] V) : Val;
    public sealed record VKw(string V) : Val;
    public sealed record VRef(int Num, int Gen) : Val;
    public sealed record VArr(List<Val> V) : Val;
    /// <summary>
    /// Spans holds, for each key, the byte range from its name token to the end of its value in the
    /// source, in first-seen order. AppendUpdate copies these ranges unchanged to rebuild a page
    /// dictionary.
    /// </summary>
    public sealed record VDict(Dictionary<string, Val> V, List<(string Key, int S, int E)> Spans) : Val;

    /// <summary>
    /// Parses one value; first lets a caller hand over a token it has already read. Returns null at
    /// the end of input or on a token that starts no value, such as a closing bracket or brace.
    /// </summary>
    private static Val? ParseVal(Lexer lx, Tok? first = null, int depth = 0)
    {
        if (depth > MaxNesting) throw Fail("the PDF is nested too deeply to read");
        var t = first ?? lx.Next();
        if (t == null) return null;
        switch (t.T)
        {
            case T.Num:
                {
                    var save = lx.Pos;
                    var g = lx.Next();
                    // Two tokens of lookahead tell a reference from a number: "12 0 R" gives
                    // VRef(12, 0), while "12 0 obj" fails the test, and Pos is put back so the 0
                    // is read again as its own value.
                    if (g is { T: T.Num } && lx.Next() is { T: T.Kw, Text: "R" }) return new VRef((int)t.Num, (int)g.Num);
                    lx.Pos = save;
                    return new VNum(t.Num);
                }
            case T.Name: return new VName(t.Text!);
            case T.Str: return new VStr(t.Bytes!);
            case T.Kw: return new VKw(t.Text!);
            case T.OpenArr:
                {
                    var a = new List<Val>();
                    // An array ends at ']' or at the end of input; elements that parse as null,
                    // such as a stray '>>', are dropped.
                    for (var n = lx.Next(); n != null && n.T != T.CloseArr; n = lx.Next())
                    {
                        var v = ParseVal(lx, n, depth + 1);
                        if (v != null) a.Add(v);
                    }

                    return new VArr(a);
                }
            case T.OpenDict:
                {
                    var d = new Dictionary<string, Val>();
                    var spans = new List<(string, int, int)>();
                    for (var n = lx.Next(); n != null && n.T != T.CloseDict; n = lx.Next())
                    {
                        // A token where a key should be that is not a name is skipped, and the
                        // parse goes on with the next token.
                        if (n.T != T.Name)
                            continue;
                        var val = ParseVal(lx, null, depth + 1);
                        // When input ends before a value, the dictionary is returned with the
                        // entries read so far.
                        if (val == null)
                            break;
                        d[n.Text!] = val;
                        // For a duplicate key the later value wins, and its span replaces the
                        // earlier one in place, keeping the first key's position in the order.
                        var i = spans.FindIndex(sp => sp.Item1 == n.Text);
                        if (i >= 0)
                            spans[i] = (n.Text!, n.S, lx.Pos);
                        else
                            spans.Add((n.Text!, n.S, lx.Pos));
                    }

                    return new VDict(d, spans);
                }
            default: return null;
        }
    }

    /// <summary>
    /// A missing entry, or one that is not a direct number, such as a reference, gives the default.
    /// </summary>
    private static double NumOf(Val? v, double dflt = 0) => v is VNum n ? n.V : dflt;
    /// <summary>
    /// Array elements that are not numbers count as 0; a value that is not an array gives an empty
    /// array.
    /// </summary>
    private static double[] ArrNums(Val? v) => v is VArr a ? a.V.Select(x => x is VNum n ? n.V : 0).ToArray() : [];

    /// <summary>
    /// Reverses PNG predictors: each row is a filter-type byte followed by cols data bytes, rebuilt
    /// against already decoded output. The left neighbour is the previous byte of the same row.
    /// Leftover bytes that make no full row are dropped: 17 bytes with cols 4 give 3 rows and 12
    /// output bytes.
    /// </summary>
    private static byte[] Unpredict(byte[] data, int cols)
    {
        if (cols < 1) throw Fail("a stream of the PDF uses a predictor this app does not read");
        var rows = data.Length / (cols + 1);
        var outData = new byte[rows * cols];
        for (var r = 0; r < rows; r++)
        {
            // Filter 1 is Sub, 2 Up, 3 Average and 4 Paeth; type 0 or an unknown type copies the
            // byte unchanged.
            var f = data[r * (cols + 1)];
            for (var i = 0; i < cols; i++)
            {
                const byte RP = 4;
                var x = data[(r * (cols + 1)) + 1 + i];
                var left = i > 0 ? outData[(r * cols) + i - 1] : (byte)0;
                var up = r > 0 ? outData[((r - 1) * cols) + i] : (byte)0;
                var ul = r > 0 && i > 0 ? outData[((r - 1) * cols) + i - 1] : (byte)0;
                int v = x;
                if (f == 1) v = x + left;
                else if (f == 2) v = x + up;
                else if (f == 3) v = x + ((left + up) >> 1);
                else if (f == RP)
                {
                    // Paeth picks the neighbour nearest to left + up - upper-left, preferring
                    // left, then up, on a tie. With left 10, up 20 and upper-left 15, p is 15, so
                    // pa and pb are 5 and pc is 0, and upper-left is chosen.
                    var p = left + up - ul;
                    var pa = Math.Abs(p - left);
                    var pb = Math.Abs(p - up);
                    var pc = Math.Abs(p - ul);
                    v = x + (pa <= pb && pa <= pc ? left : pb <= pc ? up : ul);
                }

                outData[(r * cols) + i] = (byte)(v & 255);
            }
        }

        return outData;
    }

    /// <summary>
    /// Kind is the operator keyword; S to E spans from its first operand (the '[' of a TJ, the
    /// string, or the first number of a ") to the end of the operator, so splicing that range
    /// replaces the whole operation. Rise and Tfs are the Ts and Tf values in force, and Spacing is
    /// the raw text of a " operator's two numbers.
    /// </summary>
    public sealed record ShowOp(string Kind, int S, int E, List<Item> Items, double Rise, double Tfs, string? Spacing = null);

    /// <summary>
    /// A run piece: bytes to be shown, or a displacement (in the operator's unit, text space units)
    /// applied between shows.
    /// </summary>
    public readonly record struct Item(byte[]? Code, double Kern);

    /// <summary>
    /// The text-showing operators on the page, in the order the reader encounters them. Inline images
    /// are skipped: their binary content is not operators.
    /// </summary>
    public static List<ShowOp> ShowOps(byte[] content)
    {
        // One pass over the content: non-keyword tokens pile up as operands until a keyword, which
        // is then handled with them.
        var lx = new Lexer(content);
        var ops = new List<ShowOp>();
        var operands = new List<Tok>();
        // Only the operand just before the operator counts: "/F1 12 Tf" gives 12, and a Ts or Tf
        // without a number keeps the previous value.
        double? lastNum()
        {
            if (operands.Count > 0 && operands[^1].T == T.Num) return operands[^1].Num;
            return null;
        }

        var leading = 0.0;
        var tfs = 0.0;
        // q pushes and Q pops the Ts value (held in leading) and the font size together; a Q with
        // nothing saved is ignored.
        var stack = new Stack<(double Leading, double Tfs)>();
        for (var t = lx.Next(); t != null; t = lx.Next())
        {
            if (t.T != T.Kw) { operands.Add(t); continue; }
            switch (t.Text)
            {
                case "q": stack.Push((leading, tfs)); break;
                case "Q": if (stack.Count > 0) { var s2 = stack.Pop(); leading = s2.Leading; tfs = s2.Tfs; } break;
                case "Ts": leading = lastNum() ?? leading; break;
                case "Tf": tfs = lastNum() ?? tfs; break;
            }

            if (t.Text == "ID")
            {
                // Inline image data is binary, so it is skipped without lexing: the scan starts
                // after ID and stops at an "EI" with white space before it and white space, or the
                // end of the content, after it, and lexing resumes past the EI.
                var i = t.E + 1;
                while (i < content.Length - 2 && (!Ws(content[i - 1]) || content[i] != 'E' || content[i + 1] != 'I' || (i + 2 < content.Length && !Ws(content[i + 2])))) i++;
                lx.Pos = i + 2;
            }
            else if (t.Text is "Tj" or "'" or "\"" or "TJ")
            {
                if (t.Text == "TJ")
                {
                    // Operands are cleared at every keyword, so the first '[' belongs to this TJ;
                    // strings and numbers after it become items, and the ']' is ignored. Without a
                    // '[' every operand is used and the span starts at the operator.
                    var p = operands.FindIndex(o => o.T == T.OpenArr);
                    var items = new List<Item>();
                    foreach (var o in operands.Skip(p + 1))
                        if (o.T == T.Str) items.Add(new Item(o.Bytes, 0));
                        else if (o.T == T.Num) items.Add(new Item(null, o.Num));
                    var start = p >= 0 ? operands[p].S : t.S;
                    // A TJ that shows no bytes, only numbers or empty strings, is not recorded.
                    if (items.Any(x => x.Code is { Length: > 0 })) ops.Add(new ShowOp("TJ", start, t.E, items, leading, tfs));
                }
                else
                {
                    // Tj and ' take their string as the last operand; a string that is empty or
                    // missing records nothing.
                    var s = operands.Count > 0 ? operands[^1] : null;
                    if (s is { T: T.Str, Bytes.Length: > 0 })
                    {
                        // For " the span starts at the first spacing number, and Spacing is the
                        // trimmed text from there to the string: "2 0.5 (Hi) \"" gives "2 0.5".
                        // With fewer than three operands the span starts at the string and Spacing
                        // is empty.
                        var str = t.Text == "\"" && operands.Count >= 3 ? operands[^3] : s;
                        ops.Add(new ShowOp(t.Text, str.S, t.E, [new Item(s.Bytes!, 0)], leading, tfs, t.Text == "\"" ? Str(content, str.S, s.S).Trim() : null));
                    }
                }
            }

            // Reset after every keyword, including ones not handled above such as Td, so each
            // operator sees only its own operands.
            operands = [];
        }

        return ops;
    }

    /// <summary>
    /// A run split into pieces: each one either the code of one glyph, in the font's code length, or a
    /// displacement.
    /// </summary>
    private readonly record struct Piece(byte[]? Code, double Kern);

    /// <summary>
    /// Splits each string into codeLen-byte glyph codes, keeping displacements as their own pieces.
    /// Trailing bytes shorter than codeLen are dropped: a 5-byte string with codeLen 2 gives two
    /// codes.
    /// </summary>
    private static List<Piece> Pieces(ShowOp op, int codeLen)
    {
        var p = new List<Piece>();
        foreach (var it in op.Items)
        {
            if (it.Code == null) { p.Add(new Piece { Kern = it.Kern }); continue; }
            for (var i = 0; i + codeLen <= it.Code.Length; i += codeLen) p.Add(new Piece { Code = it.Code[i..(i + codeLen)] });
        }

        return p;
    }

    /// <summary>The glyph codes the operator shows, in the order they are shown (positions included).</summary>
    public static List<byte[]> CodesOf(ShowOp op, int codeLen) => Pieces(op, codeLen).Where(p => p.Code != null).Select(p => p.Code!).ToList();

    /// <summary>How many bytes of glyph codes the operator shows (a displacement has none).</summary>
    public static int CodeCount(ShowOp op) => op.Items.Sum(x => x.Code?.Length ?? 0);

    /// <summary>One edit of a run: the glyphs from From up to To are kept or replaced by Codes, and Kern is added after them.</summary>
    public sealed class RunPatch
    {
        /// <summary>Glyphs in the run (positions), not counting displacements.</summary>
        public int From, To;
        /// <summary>
        /// Each entry is one glyph code, written unchanged; ignored when Keep is true.
        /// </summary>
        public required List<byte[]> Codes;
        /// <summary>
        /// Zero adds no displacement.
        /// </summary>
        public double Kern;
        /// <summary>False: the glyphs between From and To are replaced.</summary>
        public bool Keep;
    }

    /// <summary>
    /// All codes go into one lowercase hex string: 00 41 and 00 42 give "&lt;00410042&gt;".
    /// </summary>
    private static string HexOf(IEnumerable<byte[]> codes) => "<" + string.Concat(codes.Select(c => string.Concat(c.Select(x => x.ToString("x2"))))) + ">";
    // A PDF number, written with at most 3 decimal places, so a Ts of 1/3 is not written as 0.333333.
    private static string NumText(double n) => Zalvidor.Model.Measure.Js(Math.Round(n * 1000, MidpointRounding.AwayFromZero) / 1000);

    /// <summary>
    /// The operator written again with <paramref name="runs"/> applied: kept glyphs keep their codes, and
    /// a rise given with <paramref name="move"/> is set before the operator and restored after it.
    /// </summary>
    public static byte[] RewriteOp(ShowOp op, int codeLen, IReadOnlyList<RunPatch> runs, (double, double)? move = null)
    {
        // move's first value is a displacement placed before the first glyph, its second a rise.
        var bytes = RewriteRuns(op, codeLen, runs, move?.Item1 ?? 0);
        // Without move, or with a rise equal to the current one, the rewritten run is returned
        // alone. Otherwise a rise of 2 over a current 0 gives "2 Ts <...> Tj 0 Ts", so text after
        // the operator keeps its old rise.
        if (move is not (_, var rise) || rise == op.Rise) return bytes;
        var lead = L1(NumText(rise) + " Ts ");
        var tail = L1(" " + NumText(op.Rise) + " Ts");
        var r = new byte[lead.Length + bytes.Length + tail.Length];
        Buffer.BlockCopy(lead, 0, r, 0, lead.Length);
        Buffer.BlockCopy(bytes, 0, r, lead.Length, bytes.Length);
        Buffer.BlockCopy(tail, 0, r, lead.Length + bytes.Length, tail.Length);
        return r;
    }

    /// <summary>
    /// Applies each patch by splicing the piece list, then writes the pieces back as an operator of
    /// the same kind where it can. Positions count only glyph pieces; displacements keep their
    /// places between glyphs outside the patched ranges.
    /// </summary>
    private static byte[] RewriteRuns(ShowOp op, int codeLen, IReadOnlyList<RunPatch> runs, double lead)
    {
        var pieces = Pieces(op, codeLen);
        // Later edits first, so the positions of the ones before stay the same.
        foreach (var run in runs.OrderByDescending(x => x.From))
        {
            var start = -1;
            var from = -1;
            var to = -1;
            // After this loop start is the piece index of glyph From and to that of glyph To - 1:
            // with pieces A, -50, B, C and From 1, To 3, start is 2 and to is 3.
            for (var i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].Code == null) continue;
                from++;
                if (from == run.From) { start = i; }

                if (from == run.To - 1) to = i;
            }

            // A From beyond the last glyph, or a To not greater than From, throws, so a patch
            // cannot insert at an empty range.
            if (start < 0 || to < start) throw Fail("the text to edit was not found in the page content");
            // Kept glyphs are copied with the displacements between them; replaced glyphs lose
            // them, and the new codes are written side by side.
            var newPieces = run.Keep
                ? pieces.Skip(start).Take(to - start + 1).ToList()
                : run.Codes.Select(c => new Piece { Code = c }).ToList();
            var tail = pieces.Skip(to + 1).ToList();
            // A tail that starts with -50 and a run Kern of 20 gives one displacement of -30.
            if (run.Kern != 0)
            {
                // The edit's displacement goes after it, merged into one that is already there.
                if (tail.Count > 0 && tail[0].Code == null) tail[0] = new Piece { Kern = tail[0].Kern + run.Kern };
                else tail.Insert(0, new Piece { Kern = run.Kern });
            }

            var list = new List<Piece>();
            list.AddRange(pieces.Take(start));
            list.AddRange(newPieces);
            list.AddRange(tail);
            pieces = list;
        }

        // lead is the displacement from move, added before any glyph.
        if (lead != 0)
        {
            // The leading displacement goes at the front, merged into one that is already there.
            if (pieces.Count > 0 && pieces[0].Code == null) pieces[0] = new Piece { Kern = pieces[0].Kern + lead };
            else pieces.Insert(0, new Piece { Kern = lead });
        }

        // Consecutive codes are collected into one hex string, and each displacement ends the
        // current string. A zero displacement writes no number but still splits the string in two.
        var parts = new List<string>();
        var run2 = new List<byte[]>();
        void flush()
        {
            if (run2.Count > 0) parts.Add(HexOf(run2));
            run2 = [];
        }

        foreach (var p in pieces)
            if (p.Code != null) run2.Add(p.Code);
            else
            {
                flush();
                if (p.Kern != 0) parts.Add(NumText(p.Kern));
            }

        flush();
        // Exactly one string and no numbers allows the short forms of Tj, ' and ".
        var plain = parts.Count == 1 && parts[0].StartsWith('<');
        var arr = "[" + string.Join(" ", parts) + "] TJ";
        // With nothing left to show, the short forms write the empty string "<>".
        var first = parts.Count > 0 ? parts[0] : "<>";
        // Because ' means T* then Tj, its long form writes T* before the TJ, as in "T* [<0041>
        // -120 <0042>] TJ". A Tj with no parts becomes "[] TJ".
        return L1(op.Kind switch
        {
            "Tj" when plain => first + " Tj",
            "Tj" => arr,
            "'" when plain => first + " '",
            "'" => "T* " + arr,
            "\"" => SpacingForm(op, plain, first, arr),
            _ when parts.Count > 0 => arr,
            _ => "[<>] TJ"
        });
    }

    /// <summary>
    /// The form of a <code>"</code> operator: its word and character spacing are written again, either with
    /// the run as one string or as Tw, Tc and T* before a TJ.
    /// </summary>
    private static string SpacingForm(ShowOp op, bool plain, string first, string arr)
    {
        // Missing spacing counts as "0 0", and a missing second value as 0.
        var v = (op.Spacing ?? "0 0").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var aw = v.ElementAtOrDefault(0) ?? "0";
        var cw = v.ElementAtOrDefault(1) ?? "0";
        // The long form sets Tw and Tc as separate operators; they stay set after it, just as "
        // leaves them set.
        if (!plain) return $"{aw} Tw {cw} Tc T* {arr}";
        return $"{aw} {cw} {first} \"";
    }

    /// <summary>
    /// Val is the parsed value, Src the buffer it was read from (the file or a decoded object
    /// stream), From to To its byte range there, and Data the raw, undecoded stream bytes, or null
    /// when it is not a stream.
    /// </summary>
    public sealed record PdfObj(Val Val, byte[] Src, int From, int To, byte[]? Data = null);

    /// <summary>
    /// Gen -1 marks a free or unusable entry; Off is a file offset, while Stm and Idx name the
    /// object stream and index of a compressed object.
    /// </summary>
    private sealed record XrefEntry(int Gen, int? Off = null, int? Stm = null, int? Idx = null);

    public sealed partial class PdfFile
    {
        /// <summary>
        /// LastXref is the newest section's offset, written as Prev by AppendUpdate; Size is one
        /// above the highest object number, the first number free for new objects.
        /// </summary>
        public int LastXref, Size;
        /// <summary>
        /// Records the kind of the newest section, which sets the kind AppendUpdate writes.
        /// </summary>
        public bool XrefIsStream;
        /// <summary>
        /// Sections are read newest first and an entry is only added when its number is absent, so
        /// each number keeps its newest entry.
        /// </summary>
        private readonly Dictionary<int, XrefEntry> xref = [];
        public Dictionary<string, Val> Trailer = [];
        public readonly byte[] Bytes;
        /// <summary>
        /// Decoded object streams by object number: their bytes, a map from object number to offset
        /// relative to First, and First.
        /// </summary>
        private readonly Dictionary<int, (byte[], Dictionary<int, int>, int)> objStms = [];

        private PdfFile(byte[] bytes) => Bytes = bytes;

        [GeneratedRegex(@"startxref\s+([0-9]+)")]
        private static partial Regex StartXref();

        public static PdfFile Open(byte[] bytes)
        {
            var f = new PdfFile(bytes);
            f.ReadXref();
            // Strings and streams of an encrypted PDF are enciphered, so they could not be read or
            // rewritten.
            if (f.Trailer.ContainsKey("Encrypt")) throw Fail("the PDF is encrypted");
            return f;
        }

        private void ReadXref()
        {
            var b = Bytes;
            // Only the last 2048 bytes are searched, and the last match is taken, so after earlier
            // incremental updates the final startxref is the one followed.
            var tailStr = Str(b, Math.Max(0, b.Length - 2048), b.Length);
            Match? last = null;
            foreach (Match m in StartXref().Matches(tailStr)) last = m;
            if (last == null) throw Fail("the PDF has no cross-reference table");
            LastXref = int.Parse(last.Groups[1].Value);
            var seen = new HashSet<int>();
            // seen stops a Prev chain that loops back to a section already read.
            for (int? off = LastXref; off.HasValue && seen.Add(off.Value);)
                off = ReadSection(off.Value, off.Value == LastXref);
            // Size is the larger of the trailer's Size and one above the highest number in the
            // map.
            Size = Math.Max((int)NumOf(Trailer.GetValueOrDefault("Size"), 0), (xref.Keys.DefaultIfEmpty(-1).Max() + 1));
        }

        /// <summary>
        /// Reads the section at off, either a classic "xref" table or an "n g obj" cross-reference
        /// stream, and returns its Prev offset or null.
        /// </summary>
        private int? ReadSection(int off, bool newest)
        {
            if (off < 0 || off >= Bytes.Length) throw Fail("the cross-reference table cannot be read");
            var lx = new Lexer(Bytes, off);
            var t = lx.Next();
            Dictionary<string, Val> tr;
            if (t is { T: T.Kw, Text: "xref" })
            {
                while (true)
                {
                    var n = lx.Next();
                    if (n is not { T: T.Num })
                    {
                        if (n is { T: T.Kw, Text: "trailer" })
                            break;
                        throw Fail("the cross-reference table cannot be read");
                    }

                    var count = lx.Next();
                    if (count is not { T: T.Num })
                        throw Fail("the cross-reference table cannot be read");
                    // Each subsection is a start number and a count, then one "offset generation
                    // n|f" triple per object, numbered from the start; an f entry is recorded as
                    // free.
                    for (var i = 0; i < (int)count.Num; i++)
                    {
                        var o = lx.Next();
                        var g = lx.Next();
                        var k = lx.Next();
                        if (o is not { T: T.Num } || g is not { T: T.Num } || k is not { T: T.Kw })
                            throw Fail("the cross-reference table cannot be read");
                        var num = (int)n.Num + i;
                        if (!xref.ContainsKey(num)) xref[num] = k.Text == "n" ? new XrefEntry((int)g.Num, (int)o.Num) : new(-1);
                    }
                }

                if (ParseVal(lx) is not VDict d)
                    throw Fail("the PDF trailer cannot be read");
                tr = d.V;
                if (newest) XrefIsStream = false;
                // A hybrid file's XRefStm is read after the table, so table entries take
                // precedence for the same number; its Prev result is not followed.
                if (tr.GetValueOrDefault("XRefStm") is VNum xs) ReadSection((int)xs.V, false);
            }
            else
            {
                var gen = lx.Next();
                var kw = lx.Next();
                if (t is not { T: T.Num } || gen is not { T: T.Num } || kw is not { T: T.Kw } || kw.Text != "obj") throw Fail("the cross-reference table cannot be read");
                var obj = ReadStreamAt(lx, Bytes);
                if (obj.Val is not VDict sd || obj.Data == null) throw Fail("the cross-reference stream cannot be read");
                tr = sd.V;
                var data = Decode(sd.V, obj.Data);
                var w = ArrNums(sd.V.GetValueOrDefault("W")).Select(x => (int)x).ToArray();
                var size = (int)NumOf(sd.V.GetValueOrDefault("Size"));
                // Index holds start and count pairs; without it the stream covers 0 to Size.
                var ranges = sd.V.ContainsKey("Index") ? ArrNums(sd.V["Index"]).Select(x => (int)x).ToArray() : [0, size];
                // Reads a big-endian field of width w[wi]: bytes 01 2C give 300, and a width of 0
                // gives 0.
                int Field(int wi, int @from)
                {
                    var v = 0;
                    for (var k = 0; k < w[wi]; k++) v = v * 256 + data[@from + k];
                    return v;
                }

                // Widths must be non-negative and one record must fit in the data, or the stream
                // is rejected.
                if (w.Length < 3 || w[0] < 0 || w[1] < 0 || w[2] < 0 || (long)w[0] + w[1] + w[2] > data.Length)
                    throw Fail("the cross-reference stream cannot be read");
                var rec = w[0] + w[1] + w[2];
                var p = 0;
                for (var r = 0; r + 1 < ranges.Length; r += 2)
                    for (var i = 0; i < ranges[r + 1] && p + rec <= data.Length; i++, p += rec)
                    {
                        // A zero-width type field defaults to type 1, an offset entry.
                        var type = w[0] > 0 ? Field(0, p) : 1;
                        var f1 = Field(1, p + w[0]);
                        var f2 = Field(2, p + w[0] + w[1]);
                        var num2 = ranges[r] + i;
                        // Type 2 is a compressed object (object stream, index), type 1 an offset
                        // with generation, and any other type is free.
                        if (!xref.ContainsKey(num2))
                            xref[num2] = type switch
                            {
                                2 => new XrefEntry(0, null, f1, f2),
                                1 => new XrefEntry(f2, f1),
                                _ => new XrefEntry(-1)
                            };
                    }

                if (newest) XrefIsStream = true;
            }

            // Only the newest trailer is kept; its Root, Info and ID are what AppendUpdate copies.
            if (newest) Trailer = tr;
            return tr.GetValueOrDefault("Prev") is VNum pv ? (int)pv.V : null;
        }

        [GeneratedRegex(@"^\s*endstream")]
        private static partial Regex EndStream();

        /// <summary>
        /// Parses the value at Pos. When it is a dictionary followed by "stream", returns the raw
        /// data too; otherwise Pos goes back to just after the value and Data is null.
        /// </summary>
        private PdfObj ReadStreamAt(Lexer lx, byte[] src)
        {
            var from = lx.Pos;
            var val = ParseVal(lx) ?? throw Fail("an object of the PDF cannot be read");
            var to = lx.Pos;
            var sp = lx.Pos;
            var t = lx.Next();
            if (val is not VDict d || t is not { T: T.Kw, Text: "stream" })
            {
                lx.Pos = sp;
                return new PdfObj(val, src, from, to, null);
            }

            var p = t.E;
            // The data starts after the line end following "stream": CR LF, LF or a lone CR.
            if (p < src.Length && src[p] == 13) p++;
            if (p < src.Length && src[p] == 10) p++;
            var len = ResolveNum(d.V.GetValueOrDefault("Length"));
            var end = len.HasValue ? p + len.Value : -1;
            // Length may be missing, indirect and unresolvable, or wrong. It is trusted only if
            // "endstream" follows it after optional white space.
            if (end < p || end > src.Length || !EndStream().IsMatch(Str(src, end, Math.Min(src.Length, end + 32))))
            {
                // Otherwise the first "endstream" within 64 MiB marks the end, and line-end bytes
                // before it are trimmed.
                var k = Str(src, p, (int)Math.Min(src.Length, (long)p + 64 * 1024 * 1024)).IndexOf("endstream", StringComparison.Ordinal);
                if (k < 0) throw Fail("a stream of the PDF has no end");
                end = p + k;
                while (end > p && (src[end - 1] == 10 || src[end - 1] == 13)) end--;
            }

            return new PdfObj(val, src, from, to, src[p..end]);
        }

        private int? ResolveNum(Val? v)
        {
            if (v is VNum n) return (int)n.V;
            // An indirect Length, such as "5 0 R", is resolved through GetSync; any result that is
            // not a number gives null.
            if (v is VRef r) return GetSync(r.Num)?.Val is VNum vn ? (int)vn.V : null;
            return null;
        }

        /// <summary>
        /// Reads an object without loading object streams: a compressed object is found only if Get
        /// has already cached its stream. Free or unknown numbers give null.
        /// </summary>
        private PdfObj? GetSync(int num)
        {
            if (!xref.TryGetValue(num, out var e) || e.Gen < 0)
                return null;
            if (e.Off is int off)
                return ObjAt(num, off);
            if (e is { Stm: int stm } && objStms.TryGetValue(stm, out var stmData) && stmData.Item2.TryGetValue(num, out var idx))
            {
                // The object's position in the decoded stream is First plus its offset from the
                // stream's header.
                var start = (long)stmData.Item3 + idx;
                if (start < 0 || start > stmData.Item1.Length) return null;
                var lx = new Lexer(stmData.Item1, (int)start);
                var v = ParseVal(lx);
                return v == null ? null : new PdfObj(v, stmData.Item1, (int)start, lx.Pos, null);
            }

            return null;
        }

        private PdfObj? ObjAt(int num, int off)
        {
            // Accepts the offset only if it holds "num gen obj" for this object number; the
            // generation is not compared.
            Lexer? OpenAt(int o)
            {
                if (o < 0 || o >= Bytes.Length) return null;
                var lx = new Lexer(Bytes, o);
                var n = lx.Next();
                var g = lx.Next();
                var t = lx.Next();
                return n is not { T: T.Num } || (int)n.Num != num || g is not { T: T.Num } || t is not { T: T.Kw } || t.Text != "obj" ? null : lx;
            }

            var lxOpt = OpenAt(off);
            if (lxOpt == null)
            {
                // A stale offset: find the object by a scan of the file and read it there.
                var num_ = $"(?:^|[^0-9]){num}\\s+[0-9]+\\s+obj";
                foreach (var s in new[] { Bytes })
                {
                    int last_ = -1;
                    // When the match begins with the non-digit byte, 1 is added so the offset
                    // lands on the number: "\n12 0 obj" starts one byte later.
                    foreach (Match m in new Regex(num_).Matches(Str(s, 0, s.Length))) last_ = m.Index + (char.IsAsciiDigit(m.Value[0]) ? 0 : 1);
                    if (last_ >= 0)
                    {
                        lxOpt = OpenAt(last_);
                        if (lxOpt != null) break;
                    }
                }

                if (lxOpt == null) return null;
            }

            return ReadStreamAt(lxOpt, Bytes);
        }

        /// <summary>
        /// The generation as it is on the open xref chain now. The edited objects take it, so two edits
        /// that write the same object keep one entry, the last one written, instead of two with
        /// different generations that a reader might follow to the older version.
        /// </summary>
        public int XrefGen(int num) => Math.Max(0, xref.TryGetValue(num, out var e) ? e.Gen : 0);

        /// <summary>
        /// The object, wherever it lives: on its own, or inside an object stream.
        /// </summary>
        public PdfObj? Get(int num)
        {
            // An object stream is decoded and its header parsed once, then cached, so that GetSync
            // can find compressed objects.
            if (xref.TryGetValue(num, out var e))
            {
                if (e.Stm.HasValue)
                {
                    var stm = e.Stm.Value;
                    if (!objStms.ContainsKey(stm))
                    {
                        // The object stream must itself be a stream with a dictionary; otherwise
                        // the object cannot be reached.
                        if (GetSync(stm) is not { Val: VDict d, Data: { } data })
                            return null;
                        var full = Decode(d.V, data);
                        var n = (int)NumOf(d.V.GetValueOrDefault("N"));
                        var first = (int)NumOf(d.V.GetValueOrDefault("First"));
                        var lx = new Lexer(full);
                        var offs = new Dictionary<int, int>();
                        // The header holds N pairs of object number and offset; parsing stops
                        // early at a token that is not a number.
                        for (var i = 0; i < n; i++)
                        {
                            var a = lx.Next();
                            var b = lx.Next();
                            if (a is not { T: T.Num } || b is not { T: T.Num }) break;
                            offs[(int)a.Num] = (int)b.Num;
                        }

                        objStms[stm] = (full, offs, first);
                    }
                }
            }

            return GetSync(num);
        }

        public byte[] Decode(Dictionary<string, Val> dict, byte[] data)
        {
            var f = dict.GetValueOrDefault("Filter");
            // Filter may be one name or an array; names that are not names count as "?" and are
            // rejected below.
            List<string> filters = f is VName n ? [n.V] : f is VArr a ? a.V.Select(x => x is VName m ? m.V : "?").ToList() : [];
            // Without a filter the same data array is returned.
            if (filters.Count == 0) return data;
            // Only a single FlateDecode, or its abbreviation Fl, is decoded; any other filter or
            // chain throws.
            if (filters.Count > 1 || filters[0] is not "FlateDecode" and not "Fl")
                throw Fail("a stream of the PDF is encoded in a way this app does not read (" + string.Join(", ", filters) + ")");
            byte[] v;
            try { v = Inflate(data); }
            catch { throw Fail("a stream of the PDF cannot be decompressed"); }
            var parms = dict.GetValueOrDefault("DecodeParms");
            // For an array of parameters only the first entry is used, matching the single filter.
            if (parms is VArr pa) parms = pa.V.FirstOrDefault();

            if (parms is VDict parms2)
            {
                var pred = (int)NumOf(parms2.V.GetValueOrDefault("Predictor"), 1);
                // Predictors of 10 and above are PNG; the row width is Columns times Colors times
                // bytes per component. Columns 5, Colors 1 and 8 bits give 5; 4 bits gives 0.5,
                // raised to 1. Predictor 2 (TIFF) throws.
                if (pred >= 10) v = Unpredict(v, (int)(NumOf(parms2.V.GetValueOrDefault("Columns"), 1) * NumOf(parms2.V.GetValueOrDefault("Colors"), 1) * Math.Max(1, NumOf(parms2.V.GetValueOrDefault("BitsPerComponent"), 8) / 8)));
                else if (pred != 1) throw Fail("a stream of the PDF uses a predictor this app does not read");
            }

            return v;
        }
    }

    /// <summary>
    /// The whole content of a page: each of its content streams decoded, in order, each one followed by
    /// a line feed.
    /// </summary>
    public static byte[] PageContent(PdfFile f, int pageNum)
    {
        if (f.Get(pageNum)?.Val is not VDict pd) throw Fail("the page cannot be found in the PDF");
        var contents = pd.V.GetValueOrDefault("Contents");
        // Contents may be one reference or an array; a page without Contents gives empty content.
        List<Val> refs = contents is VRef r ? [r] : contents is VArr a ? a.V : [];
        var ms = new MemoryStream();
        foreach (var x in refs)
        {
            var o = x is VRef c ? f.Get(c.Num) : null;
            // Every entry must be a reference to a stream; a direct value fails.
            if (o is not { Val: VDict d, Data: { } data }) throw Fail("the page content cannot be read");
            ms.Write(f.Decode(d.V, data));
            // The line feed keeps tokens at the end of one stream and the start of the next from
            // running together.
            ms.WriteByte(10);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Saves the edited pages as an incremental update: for each page a new content stream and a new
    /// version of the page object that points at it, with the page's other entries as they were, then a
    /// cross-reference section of the file's own kind that links to the previous one.
    /// </summary>
    public static byte[] AppendUpdate(PdfFile f, IReadOnlyList<(int Num, byte[] Content)> updates)
    {
        // With nothing to save the original bytes are returned as they are.
        if (updates.Count == 0) return f.Bytes;
        var objs = new List<(int Num, int Gen, byte[] Body)>();
        // New content streams take numbers from Size up, one per page, so they cannot clash with
        // existing objects.
        var next = f.Size;
        foreach (var (pageNum, content) in updates)
        {
            var page = f.Get(pageNum);
            if (page?.Val is not VDict pd) throw Fail("the page cannot be found in the PDF");
            var sid = next++;
            var stream = Deflate(content);
            // Length is the compressed size, the bytes actually between stream and endstream.
            byte[] streamBody = [.. L1($"<< /Length {stream.Length} /Filter /FlateDecode >>\nstream\n"), .. stream, .. L1("\nendstream")];
            objs.Add((sid, 0, streamBody));
            // The page is rebuilt from its key spans, with Contents replaced by the new stream, or
            // added when it was missing; the page keeps its object number.
            var body = new List<string> { "<<" };
            foreach (var (key, s, e) in pd.Spans)
                if (key == "Contents") body.Add($"/Contents {sid} 0 R");
                else body.Add(Str(page.Src, s, e).Trim());
            // The new Contents goes last when the page had none.
            if (!pd.Spans.Any(x => x.Key == "Contents")) body.Add($"/Contents {sid} 0 R");
            body.Add(">>");
            // The new object takes the generation that is on the chain now, so replacing the same page
            // twice leaves one entry, the last (and so latest) one, for it.
            objs.Add((pageNum, f.XrefGen(pageNum), L1(string.Join("\n", body))));
        }

        var orig = f.Bytes;
        // A line end is added when the file does not end with one, so the first "n g obj" starts
        // on its own line.
        var nl = orig.Length > 0 && (orig[^1] == 10 || orig[^1] == 13) ? "" : "\n";
        var add = new MemoryStream();
        add.Write(L1(nl));
        // Offsets in the new section count from the start of the whole file, hence the original
        // length plus the line end.
        long pos = orig.Length + nl.Length;
        // Sorted by object number, so consecutive numbers can be grouped into subsections.
        var at = new SortedDictionary<int, (long, int)>();
        foreach (var (num, gen, body) in objs)
        {
            byte[] chunk = [.. L1($"{num} {gen} obj\n"), .. body, .. L1("\nendobj\n")];
            at[num] = (pos, gen);
            add.Write(chunk);
            pos += chunk.Length;
        }

        // Only Root, Info and ID are carried from the newest trailer into the new one.
        var trailerKeys = new[] { "Root", "Info", "ID" }.Where(f.Trailer.ContainsKey).Select(k => "/" + k + " " + ValText(f.Trailer[k]));
        if (!f.XrefIsStream)
        {
            // A PDF that still uses the plain cross-reference table gets a plain one again, with the old one linked under it.
            var nums = at.Keys.ToList();
            // Consecutive numbers share a subsection: objects 5, 6 and 9 give "5 2" with two
            // entries, then "9 1".
            var sb = new StringBuilder("xref\n");
            for (var i = 0; i < nums.Count;)
            {
                var j = i;
                while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
                sb.Append($"{nums[i]} {j - i + 1}\n");
                for (var k = i; k <= j; k++)
                {
                    var (o, g) = at[nums[k]];
                    // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n"
                    // and CR LF.
                    sb.Append($"{o.ToString().PadLeft(10, '0')} {g.ToString().PadLeft(5, '0')} n\r\n");
                }

                i = j + 1;
            }

            // startxref points at the "xref" keyword just written, and Size is the next unused
            // number.
            sb.Append($"trailer\n<< /Size {next} {string.Join(" ", trailerKeys)} /Prev {f.LastXref} >>\nstartxref\n{pos}\n%%EOF\n");
            add.Write(L1(sb.ToString()));
        }
        else
        {
            // A compressed cross-reference table gets a new one of the same kind, in the same way.
            var xid = next++;
            // The cross-reference stream lists itself, at the offset of its own "obj" line.
            at[xid] = (pos, 0);
            var keys = at.Keys.ToList();
            var idx = new List<int>();
            var data = new List<byte>();
            for (var i = 0; i < keys.Count;)
            {
                var j = i;
                while (j + 1 < keys.Count && keys[j + 1] == keys[j] + 1) j++;
                // Index gets a start and count pair for each run of consecutive numbers, in the
                // same grouping as the plain table.
                idx.Add(keys[i]);
                idx.Add(j - i + 1);
                for (var k = i; k <= j; k++)
                {
                    var (o, g) = at[keys[k]];
                    // W [1 4 2]: type 1, a big-endian 4-byte offset and a 2-byte generation. The
                    // stream has no filter, so Length is the raw record count times 7.
                    data.AddRange([1, (byte)(o >> 24), (byte)(o >> 16 & 255), (byte)(o >> 8 & 255), (byte)(o & 255), (byte)(g >> 8 & 255), (byte)(g & 255)]);
                }

                i = j + 1;
            }

            add.Write(L1($"{xid} 0 obj\n<< /Type /XRef /Size {next} /W [1 4 2] /Index [{string.Join(" ", idx)}] {string.Join(" ", trailerKeys)} /Prev {f.LastXref} /Length {data.Count} >>\nstream\n"));
            add.Write(data.ToArray());
            add.Write(L1($"\nendstream\nendobj\nstartxref\n{pos}\n%%EOF\n"));
        }

        var res = new byte[orig.Length + (int)add.Length];
        orig.CopyTo(res, 0);
        // GetBuffer avoids a copy; only the first add.Length bytes are valid.
        Buffer.BlockCopy(add.GetBuffer(), 0, res, orig.Length, (int)add.Length);
        return res;
    }

    /// <summary>
    /// Writes a trailer value back in PDF syntax: strings as hex, so an ID array becomes
    /// "[&lt;...&gt; &lt;...&gt;]", and numbers to at most 3 decimal places.
    /// </summary>
    private static string ValText(Val v) => v switch
    {
        VNum n => NumText(n.V),
        VName n => "/" + n.V,
        VStr s => HexOf([s.V]),
        VKw k => k.V,
        VRef r => $"{r.Num} {r.Gen} R",
        VArr a => "[" + string.Join(" ", a.V.Select(ValText)) + "]",
        VDict d => "<< " + string.Join(" ", d.V.Select(kv => "/" + kv.Key + " " + ValText(kv.Value))) + " >>",
        _ => "",
    };
}
