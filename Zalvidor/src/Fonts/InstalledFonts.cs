namespace Zalvidor.Fonts;

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// The fonts installed on this machine. It walks the font folders and reads
/// what every file says about itself: its names and its embedding rights.
/// </summary>
public static partial class InstalledFonts
{
	// What a usable PostScript name looks like.
	[GeneratedRegex("^[A-Za-z0-9 ._+-]{1,100}$")]
	public static partial Regex FontName();

	/// <summary>The common font folders, per operating system.</summary>
	private static IEnumerable<(string Path, bool Recurse)> Folders()
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		if (OperatingSystem.IsWindows())
		{
			yield return (Environment.GetFolderPath(Environment.SpecialFolder.Fonts), false);
			yield return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Microsoft", "Windows", "Fonts"), false);
		}
		else if (OperatingSystem.IsMacOS())
		{
			yield return ("/System/Library/Fonts", true);
			yield return ("/Library/Fonts", true);
			yield return (Path.Combine(home, "Library", "Fonts"), true);
		}
		else                                                  // Linux and BSD
		{
			yield return ("/usr/share/fonts", true);
			yield return ("/usr/local/share/fonts", true);
			yield return (Path.Combine(home, ".local", "share", "fonts"), true);
			yield return (Path.Combine(home, ".fonts"), true);
		}
	}

	/// <summary>True when the bytes start with a TrueType signature.</summary>
	public static bool IsTrueType(ReadOnlySpan<byte> b) =>
		b.Length >= 4 &&
		((b[0] == 0 && b[1] == 1 && b[2] == 0 && b[3] == 0) || (b[0] == 't' && b[1] == 'r' && b[2] == 'u' && b[3] == 'e'));

	/// <summary>
	/// The embedding rights as the file states them: restrictions are honoured,
	/// so a file that says no embedding is never embedded.
	/// </summary>
	public static bool EmbeddingAllowed(int? fsType)
	{
		// A missing fsType counts as 0, which allows embedding.
		var t = fsType ?? 0;
		// The bitmap-only bit refuses embedding whatever else is set.
		if ((t & 0x200) != 0) return false;                   // Bitmap embedding only
		// Bits 0x4 or 0x8 allow embedding even with 0x2 set. For example, 0x6 is allowed and 0x2
		// is refused.
		if ((t & 0xC) != 0) return true;                      // Preview & Print or Editable
		return (t & 0x2) == 0;                                // Restricted License
	}

	// --- reading ------------------------------------------------------------

	private static (int offset, int length)? Table(byte[] head, string tag)
	{
		// The table count sits at bytes 4–5. Directory records are 16 bytes each from offset 12,
		// and the loop stops at the end of the buffer, so only the first 64 tables are seen.
		int n = (head[4] << 8) | head[5];
		for (int i = 0; i < n && 12 + i * 16 + 16 <= head.Length; i++)
		{
			int t = 12 + i * 16;
			if (Encoding.ASCII.GetString(head, t, 4) != tag) continue;
			// Each record holds the table's offset at bytes 8–11 and its length at 12–15, both
			// big-endian.
			return ((head[t + 8] << 24) | (head[t + 9] << 16) | (head[t + 10] << 8) | head[t + 11],
					(head[t + 12] << 24) | (head[t + 13] << 16) | (head[t + 14] << 8) | head[t + 15]);
		}
		return null;
	}

	/// <summary>
	/// Full name and PostScript name, preferring the Windows English naming
	/// records, plus the file's embedding flags.
	/// </summary>
	private static (string? Ps, string? Name, int? FsType) Read(string path)
	{
		using var f = File.OpenRead(path);
		// The header plus room for 64 table records.
		var head = new byte[12 + 16 * 64];
		// A file shorter than the 12-byte header, or without a TrueType signature, yields nothing.
		if (f.Read(head, 0, head.Length) < 12 || !IsTrueType(head)) return (null, null, null);

		int? fsType = null;
		// fsType is the 16-bit field at offset 8 of OS/2, so the table must be at least 10 bytes
		// long.
		if (Table(head, "OS/2") is var os2 && os2.HasValue && os2.Value.length >= 10)
		{
			var b = new byte[2];
			f.Position = os2.Value.offset + 8;
			if (f.Read(b, 0, 2) == 2) fsType = (b[0] << 8) | b[1];
		}

		// The 6-byte header is the minimum; the upper bound caps the buffer allocated below.
		if (Table(head, "name") is not { } nm || nm.length is < 6 or > 4000000)
			return (null, null, fsType);

		var d = new byte[nm.length];
		f.Position = nm.offset;
		// This throws if the file ends before the table does; List skips such files.
		f.ReadExactly(d);

		// n is the record count; so is where string storage starts.
		int n = (d[2] << 8) | d[3], so = (d[4] << 8) | d[5];
		string? ps = null, name = null;
		// 9 ranks below every readable record, so any candidate wins over nothing
		int bestPs = 9, bestName = 9;
		for (int i = 0; i < n && 6 + i * 12 + 12 <= d.Length; i++)
		{
			int t = 6 + i * 12;
			int platform = (d[t] << 8) | d[t + 1];
			int encoding = (d[t + 2] << 8) | d[t + 3];
			int lang = (d[t + 4] << 8) | d[t + 5];
			int id = (d[t + 6] << 8) | d[t + 7];
			int len = (d[t + 8] << 8) | d[t + 9];
			int off = (d[t + 10] << 8) | d[t + 11];
			// 4 is the full name, 6 the PostScript name
			if (id is not (4 or 6) || so + off + len > d.Length) continue;

			// Lower rank wins: Windows US English is 0, other Windows languages 1, Mac Roman 2. On
			// a tie, the first record is kept.
			bool windows = platform == 3 && encoding is 1 or 10;
			int rank = windows ? (lang == 0x0409 ? 0 : 1)
					 : platform == 1 && encoding == 0 ? 2
					 : 9;
			if (rank == 9) continue;                          // an encoding we cannot read
			string text = platform == 3
				? Encoding.BigEndianUnicode.GetString(d, so + off, len)
				: Encoding.Latin1.GetString(d, so + off, len);
			if (id == 6 && rank < bestPs) { ps = text; bestPs = rank; }
			if (id == 4 && rank < bestName) { name = text; bestName = rank; }
		}
		return (ps, name, fsType);
	}

	// --- scanning -----------------------------------------------------------

	private static List<FontEntry>? list;
	// PostScript names that were found but whose files refuse embedding.
	private static HashSet<string> refusedPs = new();
	/// <summary>
	/// It stays empty until List has run, so NameOf returns its input and Find returns null.
	/// </summary>
	private static Dictionary<string, FontEntry> byPs = new();
	private static readonly System.Threading.Lock gate = new();

	/// <summary>
	/// The installed fonts that may be embedded, sorted by name. The scan runs
	/// once per process; later calls get the same list.
	///
	/// The scan result can be kept between runs through <paramref name="loadCache"/>
	/// and <paramref name="saveCache"/>, which load and store it as JSON; it is
	/// reused only while the font files look unchanged. Pass null to scan anew.
	/// </summary>
	public static IReadOnlyList<FontEntry> List(Func<string?>? loadCache = null, Action<string>? saveCache = null)
	{
		lock (gate)
		{
			// Once the list is built, later calls ignore both callbacks.
			if (list is not null) return list;

			// The signature the cache is keyed by: the number of files and their
			// total size, nothing inside the fonts.
			var files = Folders().Where(f => Directory.Exists(f.Path))
				.SelectMany(f => Directory.EnumerateFiles(f.Path, "*.ttf", new EnumerationOptions
				{
					RecurseSubdirectories = f.Recurse, MatchCasing = MatchCasing.CaseInsensitive,
					IgnoreInaccessible = true
				}))
				.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
			// For example, three files totalling 1,500,000 bytes give "v2:3:1500000". Changing the
			// prefix makes every stored cache miss.
			var sig = $"v2:{files.Count}:{files.Sum(x => new FileInfo(x).Length)}";

			List<FontEntry>? fromCache = null;
			try
			{
				var raw = loadCache?.Invoke();
				if (!string.IsNullOrEmpty(raw))
				{
					using var doc = JsonDocument.Parse(raw);
					var root = doc.RootElement;
					if (root.GetProperty("sig").GetString() == sig)
					{
						fromCache = root.GetProperty("list").EnumerateArray().Select(e => new FontEntry(
							e.GetProperty("ps").GetString()!, e.GetProperty("name").GetString()!,
							e.GetProperty("file").GetString()!)).ToList();
						refusedPs = root.GetProperty("refused").EnumerateArray()
							.Select(e => e.GetString()!).ToHashSet();
					}
				}
			}
			catch { fromCache = null; }

			// without the cache, read every face and keep those whose file says it
			// may be embedded; the rest are remembered as refused
			var found = fromCache ?? new List<FontEntry>();
			if (fromCache is null)
			{
				// This drops any refused set loaded from a cache whose list then failed to parse.
				refusedPs = new HashSet<string>();
				foreach (var path in files)
				{
					try
					{
						var (ps, name, fsType) = Read(path);
						// When two files share a PostScript name, the first in path order wins,
						// and it is never also counted as refused.
						if (ps is null || !FontName().IsMatch(ps) || found.Any(c => c.Ps == ps)) continue;
						if (!EmbeddingAllowed(fsType)) { refusedPs.Add(ps); continue; }
						found.Add(new FontEntry(ps, name ?? ps, path));
					}
					catch { }
				}
				// The cache keeps this culture-dependent order.
				found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
				// The cache is written only after a fresh scan.
				saveCache?.Invoke(JsonSerializer.Serialize(new
				{
					sig,
					list = found.Select(c => new { ps = c.Ps, name = c.Name, file = c.File }),
					refused = refusedPs
				}));
			}

			list = found;
			byPs = list.ToDictionary(x => x.Ps);
			return list;
		}
	}

	public static string NameOf(string ps)
	{
		lock (gate) { return byPs.TryGetValue(ps, out var fe) ? fe.Name : ps; }
	}

	public static FontEntry? Find(string ps)
	{
		lock (gate) { return byPs.GetValueOrDefault(ps); }
	}

	// The PostScript names an installed face may carry for a font a PDF names.
	public static List<string> InstalledNamesFor(string pdfName)
	{
		// This strips a subset tag, so "ABCDEF+Arial,Bold" becomes "Arial,Bold".
		var nameWithoutPrefix = Regex.Replace(pdfName, "^[A-Z]{6}\\+", "").Trim();
		// The family runs up to the first comma, hyphen or space. A name starting with one of
		// these gives no candidates.
		var parts = Regex.Match(nameWithoutPrefix, "^([^,\\- ]+)[,\\- ]*(.*)$");
		if (!parts.Success) return new List<string>();

		var family = Regex.Replace(parts.Groups[1].Value, "MT$|PS$", "");
		var suffix = Regex.Replace(
			Regex.Replace(Regex.Replace(parts.Groups[2].Value, "MT$|PS$", ""), "[\\s,-]", ""),
			"^(Regular|Roman|Normal|Book)$", "", RegexOptions.IgnoreCase);

		var names = new List<string>
		{
			nameWithoutPrefix, Regex.Replace(nameWithoutPrefix, "[ ,]", "-"),
		};
		// "Arial,Bold" gives Arial-Bold, Arial-BoldMT, ArialBold and Arial-BoldPS. The comma form
		// fails FontName.
		if (suffix.Length > 0)
			names.AddRange([$"{family}-{suffix}MT", $"{family}-{suffix}", $"{family}{suffix}", $"{family}-{suffix}PS"]);
		else
			names.AddRange([$"{family}MT", family, $"{family}-Regular", $"{family}PSMT"]);

		// Order is kept, because ForPdfFont takes the first match.
		return names.Distinct().Where(n => FontName().IsMatch(n)).ToList();
	}

	/// <summary>
	/// The bytes of those faces, by the PostScript name they were asked for. Faces
	/// that are installed but whose files refuse embedding come back separately
	/// and are not read.
	/// </summary>
	public static (Dictionary<string, byte[]> Bytes, List<string> Refused) Bytes(IEnumerable<string> ps)
	{
		var bytes = new Dictionary<string, byte[]>();
		var refused = new List<string>();
		foreach (var name in ps.Distinct())
		{
			var fe = Find(name);
			// Only names the scan recorded as refused are reported. Unknown names are dropped.
			if (fe is null) { lock (gate) { if (refusedPs.Contains(name)) refused.Add(name); } continue; }
			// A file that cannot be read is dropped from both results.
			try
			{
				var all = File.ReadAllBytes(fe.File);
				// The rights are checked again on the bytes read now.
				if (EmbeddingAllowed(Engine.PdfEngine.FsTypeOf(all))) bytes[name] = all;
				else refused.Add(name);
			}
			catch { }
		}
		return (bytes, refused);
	}

	/// <summary>
	/// How a font the document asks for is resolved: the installed TrueType face
	/// if the machine has one that may be embedded, else the name of a matching
	/// face that is installed but refuses embedding, else nothing.
	/// <para>
	/// <c>Refused</c> is set when the machine has the face but its file forbids
	/// embedding; then no bytes are returned.
	/// </para>
	/// </summary>
	public static (string Name, byte[]? Bytes, bool Refused)? ForPdfFont(string pdfName)
	{
		var names = InstalledNamesFor(pdfName);
		var (bytes, refused) = Bytes(names);
		foreach (var n in names)
			if (bytes.TryGetValue(n, out var b) && IsTrueType(b)) return (n, b, false);
		// This is the first candidate, in order, that the machine has but may not embed.
		var asking = names.FirstOrDefault(refused.Contains);
		return asking is null ? null : (asking, null, true);
	}
}
