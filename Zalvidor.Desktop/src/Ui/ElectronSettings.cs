/*
 * Reads the settings a Chromium-based build of the app left on disk, and maps font names to
 * Avalonia faces. ElectronSettings scans every LevelDB log and table file in the app's Local
 * Storage folder. Each record passes through a shared put callback, which keeps the
 * highest-sequence value per key. Only the listed keys are returned, decoded as text, along with
 * up to ten recent paths from recent.json. FontLook parses a font file's name and OS/2 tables for
 * family, weight and italic, and memoizes the result per name in a lock-guarded dictionary.
 */
namespace Zalvidor.Desktop.Ui;using System.Buffers.Binary;using System.Text;using System.Text.Json;
/// <summary>Import the signatures / colours / recents / toggle state Electron kept in its Chromium LevelDB
/// (<c>~/Library/Application Support/Yet Another PDF/Local Storage/leveldb</c>). Uncompressed and
/// Snappy-compressed blocks are both decoded; the recent files come from <c>recent.json</c>.</summary>
internal static class ElectronSettings
{
    /// <summary>
    /// Only these names are looked up; any other Local Storage entry is ignored even when present.
    /// </summary>
    static readonly string[] Keys = ["pmk.signatures", "pmk.sigName", "pmk.toolChest", "pmk.toolStyles", "pmk.sequences",
        "pmk.customColors", "pmk.quickAccess", "pmk.author", "pmk.stampTitle", "pmk.theme", "pmk.leftPanel",
        "pmk.sideTab", "pmk.textEditMode", "pmk.findScope", "pmk.cmpTol", "pmk.cmpView", "pmk.snap.markups", "pmk.snap.content"];
    /// <summary>
    /// Each stored key is this origin, then byte 0x01, then the name; the trailing NUL belongs to
    /// the prefix.
    /// </summary>
    const string Origin = "_app://pdf-markups\0";
    /// <summary>
    /// macOS keeps app data under Library/Application Support; other systems use the roaming
    /// ApplicationData folder.
    /// </summary>
    static string Folder => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Yet Another PDF")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Yet Another PDF");
    /// <summary>
    /// Each source has its own try, so a corrupt database still lets recent.json load and vice
    /// versa; missing folders give an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> Read()
    {
        var o = new Dictionary<string, string>();
        try
        {
            var dir = Path.Combine(Folder, "Local Storage", "leveldb");
            if (Directory.Exists(dir))
            {
                var db = LevelDb.Read(dir);
                foreach (var key in Keys)
                    if (db.TryGetValue(Origin + "\x01" + key, out var v))
                    {
                        // Values with an unknown leading tag or no bytes come back null and are
                        // left out of the result.
                        var s = Text(v);
                        if (s != null) o[key] = s;
                    }
            }
        }
        catch { }
        try
        {
            var p = Path.Combine(Folder, "recent.json");
            if (File.Exists(p))
            {
                var r = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(p));
                // Blank entries are dropped and the first ten kept, re-serialized as a JSON array:
                // ["a"," ","b"] becomes ["a","b"]; a JSON null or empty list adds nothing.
                if (r is { Count: > 0 }) o["pmk.recent"] = JsonSerializer.Serialize(r.Where(x => !string.IsNullOrWhiteSpace(x)).Take(10));
            }
        }
        catch { }
        return o;
    }
    /// <summary>
    /// Example: bytes 01 41 42 read as Latin-1 give "AB", while bytes 00 41 00 give "A" as
    /// UTF-16LE.
    /// </summary>
    static string Text(byte[] v) => v.Length == 0 ? null : v[0] == 0 ? Encoding.Unicode.GetString(v, 1, v.Length - 1) : v[0] == 1 ? Encoding.Latin1.GetString(v, 1, v.Length - 1) : null;// Chromium Local Storage stores UTF-16LE (0) or Latin-1 (1)
    /// <summary>The subset of LevelDB Chromium needs here: log files and sorted tables, as documented
    /// by LevelDB and Snappy.</summary>
    static class LevelDb
    {
        /// <summary>
        /// Files are merged in directory order; a key's highest sequence wins, and a tie goes to
        /// the file read later. Deletions are stored as null values, so a newer deletion hides an
        /// older value and is then filtered out.
        /// </summary>
        public static Dictionary<string, byte[]> Read(string dir)
        {
            var newest = new Dictionary<string, (ulong seq, byte[] value)>();
            void put(byte[] key, ulong seq, byte[] value)
            {
                // Latin-1 maps every byte to one char, so raw byte keys round-trip exactly as
                // dictionary strings.
                var ks = Encoding.Latin1.GetString(key);
                if (!newest.TryGetValue(ks, out var cur) || seq >= cur.seq) newest[ks] = (seq, value);
            }
            foreach (var f in Directory.GetFiles(dir))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext is not (".ldb" or ".sst" or ".log")) continue;
                byte[] b;
                // Sharing ReadWrite and Delete lets the file be read while another process still
                // has the database open.
                try { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); b = new byte[s.Length]; s.ReadExactly(b); }
                catch { continue; }// unreadable → skip
                try { if (ext == ".log") ReadLog(b, put); else ReadTable(b, put); }
                catch { }// malformed → skip that file rather than lose the rest
            }
            return newest.Where(kv => kv.Value.value != null).ToDictionary(kv => kv.Key, kv => kv.Value.value);
        }
        /// <summary>
        /// The log is split into 32768-byte blocks of records with a 7-byte header. Bytes 0–3 are
        /// skipped, 4–5 give the little-endian length and byte 6 gives the type: 1 full, 2 first, 3
        /// middle, 4 last.
        /// </summary>
        static void ReadLog(byte[] b, Sink put)
        {
            var rec = new List<byte>();int p = 0;
            while (p + 7 <= b.Length)
            {
                // Example: at p = 32765 only 3 bytes remain in the block, so p jumps to 32768.
                int space = 32768 - p % 32768;
                // a header can't straddle a block boundary — if less than 7 bytes remain the writer
                // padded with zeros, which read as a zero-length FULL record, so skip to the next block
                if (space < 7) { p += space;continue; }
                var len = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p + 4));
                var ty = b[p + 6];
                if (ty == 0 && len == 0) { p += space;continue; }
                // A record cut short by the end of the file stops the scan instead of throwing.
                if (p + 7 + len > b.Length) break;
                var pl = b.AsSpan(p + 7, len);p += 7 + len;
                switch (ty)
                {
                    // A full record also discards any half-assembled fragments left from before.
                    case 1: ReadBatch(pl, put);rec.Clear();break;
                    case 2: rec.Clear();rec.AddRange(pl.ToArray());break;
                    case 3: rec.AddRange(pl.ToArray());break;
                    // last fragment completes the record
                    case 4: rec.AddRange(pl.ToArray());ReadBatch(rec.ToArray(), put);rec.Clear();break;
                }
            }
        }
        /// <summary>
        /// A batch starts with an 8-byte sequence and a 4-byte count; entry i gets sequence seq +
        /// i. Tag 1 is a put with key and value, tag 0 a deletion with key only.
        /// </summary>
        static void ReadBatch(ReadOnlySpan<byte> d, Sink put)
        {
            if (d.Length < 12) return;
            var seq = BinaryPrimitives.ReadUInt64LittleEndian(d);
            var n = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(8));
            int p = 12;
            for (uint i = 0; i < n && p < d.Length; i++)
            {
                var t = d[p++];var k = Slice(d, ref p);
                var v = t == 1 ? Slice(d, ref p) : null;
                // Any other tag leaves the rest of the batch unparseable, so reading stops there.
                if (t > 1) return;
                put(k, seq + i, v);
            }
        }
        /// <summary>
        /// The table ends in a 48-byte footer whose last 8 bytes are the magic number. It holds the
        /// metaindex handle, which is skipped, and then the index handle. Each index entry's value
        /// is the offset and size of one data block.
        /// </summary>
        static void ReadTable(byte[] b, Sink put)
        {
            if (b.Length < 48 || BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(b.Length - 8)) != 0xdb4775248b80fb57u) return;
            int p = b.Length - 48;
            Varint(b, ref p);Varint(b, ref p);
            var io = Varint(b, ref p);var isz = Varint(b, ref p);
            foreach (var (_, val) in Entries(BlockAt(b, io, isz)))
            {
                int q = 0;
                var off = Varint(val, ref q);var sz = Varint(val, ref q);
                foreach (var (k, v) in Entries(BlockAt(b, off, sz)))
                {
                    if (k.Length < 8) continue;
                    // Stored keys end in an 8-byte trailer, seq << 8 | type; trailer 0x501 means
                    // type 1 (value) at sequence 5. Type 0 becomes a null deletion.
                    var t = BinaryPrimitives.ReadUInt64LittleEndian(k.AsSpan(k.Length - 8));var ty = (byte)(t & 0xff);
                    if (ty > 1) continue;
                    put(k[..^8], t >> 8, ty == 1 ? v : null);
                }
            }
        }
        /// <summary>
        /// A block is followed by a one-byte compression type, where 1 means Snappy. The checked
        /// casts and span bounds throw on bad handles, and Read's catch then skips the file.
        /// </summary>
        static byte[] BlockAt(byte[] b, ulong off, ulong size)
        {
            var blk = b.AsSpan(checked((int)off), checked((int)size));
            return b[checked((int)(off + size))] == 1 ? Snappy(blk) : blk.ToArray();
        }
        // Block entries, each key rebuilt from the prefix it shares with the previous one
        static IEnumerable<(byte[], byte[])> Entries(byte[] blk)
        {
            if (blk.Length < 4) yield break;
            // The last 4 bytes give the restart count n, and n 4-byte restart offsets sit just
            // before them. Entries fill the bytes before that area and are decoded one after
            // another without using the restarts.
            int n = (int)BinaryPrimitives.ReadUInt32LittleEndian(blk.AsSpan(blk.Length - 4)), end = blk.Length - 4 - 4 * n, p = 0;
            byte[] last = [];
            while (p < end)
            {
                int shared = (int)Varint(blk, ref p), unshared = (int)Varint(blk, ref p), vlen = (int)Varint(blk, ref p);
                // Example: after "pmk.a", shared 4 with unshared "b" rebuilds "pmk.b".
                var key = new byte[shared + unshared];Array.Copy(last, key, shared);Array.Copy(blk, p, key, shared, unshared);
                p += unshared;var v = blk.AsSpan(p, vlen).ToArray();p += vlen;
                last = key;yield return (key, v);
            }
        }
        static byte[] Slice(ReadOnlySpan<byte> d, ref int p) { var n = (int)Varint(d, ref p);var r = d.Slice(p, n).ToArray();p += n;return r; }
        /// <summary>
        /// Little-endian base-128 with 7 bits per byte, where a set high bit means more bytes
        /// follow. Bytes AC 02 give 0x2C + (2 &lt;&lt; 7) = 300. A value over 10 bytes throws.
        /// </summary>
        static ulong Varint(ReadOnlySpan<byte> d, ref int p)
        {
            ulong r = 0;for (int i = 0; i < 64; i += 7) { var c = d[p++];r |= (ulong)(c & 127) << i;if (c < 128) return r; }
            throw new InvalidDataException("varint");
        }
        /// <summary>Snappy's raw block decoder: output length, literals, and copies with
        /// 1-, 2- or 4-byte offsets that may overlap their own output.</summary>
        static byte[] Snappy(ReadOnlySpan<byte> s)
        {
            // The leading varint is the exact decompressed size, so writing beyond it throws.
            int r = 0;var o = new byte[checked((int)Varint(s, ref r))];int w = 0;
            while (r < s.Length)
            {
                byte tag = s[r++];int len, off;
                switch (tag & 3)
                {
                    case 0:
                        // Literal length minus one is in the upper six bits; 60–63 mean the next
                        // 1–4 bytes hold it little-endian. Tag 0x0C gives 3 + 1 = 4 literal bytes.
                        len = tag >> 2;
                        if (len >= 60) { int n = len - 59;len = 0;for (int i = 0; i < n; i++) len |= s[r++] << 8 * i; }
                        len++;s.Slice(r, len).CopyTo(o.AsSpan(w));r += len;w += len;
                        continue;
                    // Tag 0x25 followed by 0x10 gives length (9 & 7) + 4 = 5 and offset (1 << 8) |
                    // 0x10 = 272.
                    case 1: len = (tag >> 2 & 7) + 4;off = tag >> 5 << 8 | s[r++];break;
                    case 2: len = (tag >> 2) + 1;off = BinaryPrimitives.ReadUInt16LittleEndian(s[r..]);r += 2;break;
                    default: len = (tag >> 2) + 1;off = (int)BinaryPrimitives.ReadUInt32LittleEndian(s[r..]);r += 4;break;
                }
                // An offset of zero, or one reaching before the start of the output, cannot name
                // earlier bytes.
                if (off <= 0 || off > w) throw new InvalidDataException("snappy");
                // overlapping copies repeat earlier output, so a byte must be written before the next one reads it
                for (int i = 0; i < len; i++) { o[w] = o[w - off];w++; }
            }
            return o;
        }
        /// <summary>
        /// Receives the raw key, its sequence number, and the value, or null for a deletion.
        /// </summary>
        delegate void Sink(byte[] key, ulong seq, byte[] value);
    }
}
/// <summary>Installed-font lookup for annotation text: families, weights and styles are read from
/// the font files themselves.</summary>
public static class FontLook
{
    /// <summary>
    /// Results are keyed by the requested name, and failed lookups are cached too, so each name
    /// opens its file at most once.
    /// </summary>
    static readonly Dictionary<string, (Avalonia.Media.FontFamily family, Avalonia.Media.FontWeight weight, Avalonia.Media.FontStyle style)> faces = new();
    public static readonly Avalonia.Media.FontFamily Helvetica = new("Helvetica, Arial, Liberation Sans, Arimo");
    /// <summary>
    /// The installed-font list is cached in AppSettings under this key through the getter and
    /// setter passed to List.
    /// </summary>
    const string CacheKey = "pmk.ttfFonts.desktop";
    public static IReadOnlyList<Zalvidor.Fonts.FontEntry> List()
        => Zalvidor.Fonts.InstalledFonts.List(() => AppSettings.Get(CacheKey), v => AppSettings.Set(CacheKey, v));
    public static Avalonia.Media.FontFamily Family(string ps) => ps == null ? Helvetica : Face(ps).family;
    /// <summary>
    /// The bold and italic flags apply only to the null fallback; a named font always uses the
    /// weight and style read from its file.
    /// </summary>
    public static Avalonia.Media.Typeface Typeface(string ps, bool bold = false, bool italic = false)
    {
        if (ps == null) return new Avalonia.Media.Typeface(Helvetica, italic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
            bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal);
        var f = Face(ps);
        return new Avalonia.Media.Typeface(f.family, f.style, f.weight);
    }
    /// <summary>Open the installed font's own file and read its real family plus weight/style; without
    /// one the guess is regular weight and normal style. Memoized, as Typeface() runs on every draw.</summary>
    static (Avalonia.Media.FontFamily family, Avalonia.Media.FontWeight weight, Avalonia.Media.FontStyle style) Face(string ps)
    {
        lock (faces)
        {
            if (faces.TryGetValue(ps, out var f)) return f;
            // Runs the installed-font listing, with its settings cache, before Find; its return
            // value is unused here.
            List();
            // Default when no file is found or parsing fails: the name itself with Helvetica and
            // Arial as fallbacks, at normal weight and style.
            f = (new Avalonia.Media.FontFamily(ps + ", Helvetica, Arial"), Avalonia.Media.FontWeight.Normal, Avalonia.Media.FontStyle.Normal);
            var lf = Zalvidor.Fonts.InstalledFonts.Find(ps);
            if (lf != null && File.Exists(lf.File))
            {
                try
                {
                    var b = File.ReadAllBytes(lf.File);
                    var family = FamilyOf(b);
                    // Weight and style replace the defaults only when a family name was found.
                    if (family != null) f = (new Avalonia.Media.FontFamily(family + ", Helvetica, Arial"),
                        (Avalonia.Media.FontWeight)WeightOf(b), ItalicOf(b) ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal);
                }
                catch { }
            }
            return faces[ps] = f;
        }
    }
    /// <summary>
    /// The sfnt table directory holds numTables at offset 4 and 16-byte records from offset 12:
    /// tag, checksum, offset, length. Returns the table's offset, or -1 when the tag is absent.
    /// </summary>
    static int Table(byte[] b, string tag)
    {
        int n = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(4));
        for (int i = 0; i < n; i++)
        {
            int r = 12 + i * 16;
            if (Encoding.ASCII.GetString(b, r, 4) == tag)
                return (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(r + 8));
        }
        return -1;
    }
    static string FamilyOf(byte[] b)
    {
        int t = Table(b, "name");
        if (t < 0) return null;
        // typographic family (16), else family (1)
        int count = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(t + 2)), strings = t + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(t + 4));
        string Read(int id)
        {
            string fallback = null;
            for (int i = 0; i < count; i++)
            {
                int r = t + 6 + i * 12;
                int plat = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(r)), lang = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(r + 4));
                if (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(r + 6)) != id) continue;
                int len = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(r + 8)), off = strings + BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(r + 10));
                // Platforms 0 and 3 store UTF-16BE; any other platform is read as Latin-1.
                string s = plat is 0 or 3 ? Encoding.BigEndianUnicode.GetString(b, off, len) : Encoding.Latin1.GetString(b, off, len);
                if (plat == 3 && lang == 0x409) return s;// MS Windows US-English is the preferred spelling
                fallback ??= s;
            }
            return fallback;
        }
        return Read(16) ?? Read(1);
    }
    /// <summary>usWeightClass from the OS/2 table, clamped to 100–950; 400 without the table.</summary>
    static int WeightOf(byte[] b)
    {
        int t = Table(b, "OS/2");
        // usWeightClass sits at offset 4; 700 becomes Bold, and 1000 is clamped to 950.
        return t < 0 ? 400 : Math.Clamp((int)BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(t + 4)), 100, 950);
    }
    /// <summary>fsSelection bit 0 (italic) of the OS/2 table.</summary>
    static bool ItalicOf(byte[] b)
    {
        int t = Table(b, "OS/2");
        // fsSelection sits at offset 62 of the OS/2 table.
        return t >= 0 && (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(t + 62)) & 1) != 0;
    }
}
