using System.IO.Pipes;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using OpenFileDialog = Zalvidor.Desktop.Ui.OpenFileDialog;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>Tells the user that an assistant must start again before it sees the change.</summary>
    void RestartNeeded(string name, string what, string again)
        => MessageBox.Show(this, $"{name} needs to start again to {what} ZALVIDOR's tools.\n\nPlease {again}.", name, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Writes a settings file whole: first beside it, then moved over it; a
    /// Store package writes a file that is already there in place.
    /// </summary>
    static void WriteSettings(string file, string text)
    {
        // A packaged app writes over an existing file directly. In every other case the text goes
        // to a file beside it first, so a failed write never leaves the settings half written.
        if (Packaged && File.Exists(file))
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file begins with its first
            // character.
            File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
            return;
        }
        string temp = file + ".zalvidor-new";
        File.WriteAllText(temp, text, new System.Text.UTF8Encoding(false));
        // Passing true lets the move replace the existing settings file. The temporary name sits
        // in the same folder, so the move does not cross volumes.
        File.Move(temp, file, true);
    }

    static string ClaudeHome
    {
        get
        {
            if (!string.IsNullOrEmpty(ScriptedClaudeHome)) return ScriptedClaudeHome;
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
            // The roaming folder comes first, and the Store package folder is searched only when
            // the roaming one is absent.
            if (Directory.Exists(home)) return home;
            try
            {
                // A Store install of Claude keeps the same files in its
                // package's own folder.
                string packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                // The first Claude_* package that has the folder is used. A failure while listing
                // packages falls back to the roaming path.
                if (Directory.Exists(packages))
                    foreach (string dir in Directory.EnumerateDirectories(packages, "Claude_*"))
                    {
                        string cache = Path.Combine(dir, "LocalCache", "Roaming", "Claude");
                        if (Directory.Exists(cache)) return cache;
                    }
            }
            catch { }
            return home; // not there: caller reports "no Claude here"
        }
    }

    /// <summary>
    /// Empty or whitespace-only text counts as an empty object. Text that parses to an array, a
    /// number, or "null" throws instead of being overwritten.
    /// </summary>
    static System.Text.Json.Nodes.JsonObject ClaudeConfig(string config)
        => config.Trim().Length == 0 ? new() :
           System.Text.Json.Nodes.JsonNode.Parse(config) as System.Text.Json.Nodes.JsonObject
           ?? throw new InvalidDataException("the file is not a JSON object");

    /// <summary>
    /// The config with the ZALVIDOR entry set to this executable's own tools (or
    /// removed when null): every other setting and every other server is
    /// kept, however Claude wrote them.
    /// </summary>
    public static string ClaudeConfigWith(string config, string? program, IReadOnlyList<string> args)
    {
        var root = ClaudeConfig(config);
        if (program is null)
        {
            // Remove the entry, keep everything else exactly as written.
            if (root["mcpServers"] is System.Text.Json.Nodes.JsonObject removed) removed.Remove("zalvidor");
        }
        else
        {
            var servers = root["mcpServers"] as System.Text.Json.Nodes.JsonObject;
            if (servers is null)
            {
                // A mcpServers that exists but is not an object stops the write, because replacing
                // it would lose the other servers.
                if (root["mcpServers"] is not null) throw new InvalidDataException("its mcpServers is not an object");
                root["mcpServers"] = servers = new();
            }
            // The whole zalvidor entry is replaced, so any keys Claude added inside it are dropped.
            servers["zalvidor"] = new System.Text.Json.Nodes.JsonObject
            {
                ["command"] = program,
                ["args"] = new System.Text.Json.Nodes.JsonArray(args.Select(a => (System.Text.Json.Nodes.JsonNode?)a).ToArray())
            };
        }
        return root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }) + Environment.NewLine;
    }

    /// <summary>
    /// What tools were chosen from this config: ours only (another program's
    /// settings are not shown), and none when there is no entry.
    /// </summary>
    public static List<string> ClaudeArgs(string config)
        => ClaudeConfig(config) is { } root
            && root["mcpServers"] is System.Text.Json.Nodes.JsonObject servers
            && servers["zalvidor"] is System.Text.Json.Nodes.JsonObject zalvidor
            && zalvidor["args"] is System.Text.Json.Nodes.JsonArray array
                ? [.. array.Select(a => a is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : "")]
                : [];

    /// <summary>
    /// Adds this executable to Claude Desktop's settings (any of this file's
    /// tools, chosen in a list).
    /// </summary>
    public void ConnectToClaude() => ConnectAssistant("Claude Desktop", ClaudeHome, "claude_desktop_config.json",
        "close Claude Desktop completely (also its icon by the clock: Quit) and open it again", ClaudeArgs, ClaudeConfigWith);

    /// <summary>
    /// Where Codex keeps its settings: CODEX_HOME, else .codex in the user's
    /// folder (codex.exe names its data folder the same way).
    /// </summary>
    static string CodexHome
    {
        get
        {
            string? home = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrEmpty(home)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex")
                : home;
        }
    }

    /// <summary>
    /// A TOML string that stays a literal one: single quotes (the kind written
    /// without escapes) hold backslashes and quotes alike; a line break or a
    /// single quote inside falls back to the escaped form, which Codex also reads.
    /// </summary>
    static string Toml(string s)
        => s.Contains('\'') || s.Contains('\n') || s.Contains('\r')
            ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\""
            : "'" + s + "'";

    /// <summary>This line heads our entry's table or one of its sub-tables.</summary>
    static bool IsZalvidorTable(string line)
        => System.Text.RegularExpressions.Regex.IsMatch(line.Trim(),
            @"^\[\s*mcp_servers\s*\.\s*(zalvidor|""zalvidor""|'zalvidor')\s*(\.[^\]]*)?\]");

    /// <summary>
    /// The config with the ZALVIDOR entry set to this executable's own tools (or
    /// removed when null): every other line is kept however Codex edited it,
    /// including any sub-tables of our entry (a Codex leftover), which go too
    /// rather than re-attach to the fresh entry under another name.
    /// </summary>
    public static string CodexConfigWith(string config, string? program, IReadOnlyList<string> args)
    {
        // If any CRLF appears in the file, every line is written back with CRLF.
        string eol = config.Contains("\r\n") ? "\r\n" : "\n";
        var kept = new List<string>();
        bool skipping = false;
        foreach (string raw in config.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // Skipping changes only at a table header. Every line under one of our tables,
            // comments included, is dropped up to the next header.
            if (line.TrimStart().StartsWith('[')) skipping = IsZalvidorTable(line);
            if (!skipping) kept.Add(line);
        }
        while (kept.Count > 0 && kept[^1].Trim().Length == 0) kept.RemoveAt(kept.Count - 1);
        // When the file held only our entry, removing it gives "" rather than a lone line break.
        if (program is null) return kept.Count == 0 ? "" : string.Join(eol, kept) + eol;

        if (kept.Count > 0) kept.Add("");
        // The entry is always appended last, after every other table, so no later key can land
        // inside it.
        kept.Add("[mcp_servers.zalvidor]");
        kept.Add("command = " + Toml(program));
        // An argument starting with "--" and holding no double quote is written in double quotes.
        // For example, --folder becomes "--folder".
        kept.Add("args = [" + string.Join(", ", args.Select(a =>
            a.StartsWith("--") && !a.Contains('"') ? "\"" + a + "\"" : Toml(a))) + "]");
        return string.Join(eol, kept) + eol;
    }

    /// <summary>
    /// What tools were chosen from this config: ours only, and none when the
    /// entry is not part of it.
    /// </summary>
    public static List<string> CodexArgs(string config)
    {
        bool inZalvidor = false;
        foreach (string raw in config.Split('\n'))
        {
            string line = raw.Trim();
            // Every header resets the state. A header mentioning .env is not searched for args.
            if (line.StartsWith('['))
                inZalvidor = IsZalvidorTable(line) && !line.Contains(".env");
            else if (inZalvidor && System.Text.RegularExpressions.Regex.IsMatch(line, @"^args\s*="))
                return [.. System.Text.RegularExpressions.Regex.Matches(line, @"'([^']*)'|""((?:[^""\\]|\\.)*)""")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value
                        : System.Text.RegularExpressions.Regex.Unescape(m.Groups[2].Value))];
        }
        return [];
    }

    /// <summary>
    /// Turns automatic work in the shown PDF on or off, for every open
    /// window: Claude and Codex may only then change a file behind a live
    /// PDF.
    /// </summary>
    public void SetAssistantLive(bool on)
    {
        // The flag is set before the ribbons refresh, so every window shows the new state.
        Automation.SetAllowed(on);
        foreach (var w in windows) w.ribbon.AssistantLive();
        Notice(on ? "Assistants may now work in the PDF shown here (Claude or Codex, once connected): each time one does, it says so here"
            : "Assistants can no longer work in the PDF shown here, only on saved files");
    }

    /// <summary>
    /// Registers this executable with Codex's config.toml, the same way (its
    /// other content is kept). Asks first, since the next Codex chat gets
    /// these tools too; which ones is chosen in a list.
    /// </summary>
    public void ConnectToCodex() => ConnectAssistant("Codex", CodexHome, "config.toml",
        "start a new Codex chat (start Codex again if it is open)", CodexArgs, CodexConfigWith);

    /// <summary>One short line for the assistants diagnostic's save dialog.</summary>
    public string DescribeAssistants()
    {
        static string State(string home, string file, Func<string, List<string>> argsOf)
        {
            // A missing assistant folder is reported before the settings file is looked for.
            if (!Directory.Exists(home)) return "not found";
            string path = Path.Combine(home, file);
            try
            {
                // A missing settings file counts as not connected. A file that cannot be read or
                // parsed reports its error message instead.
                var current = File.Exists(path) ? argsOf(File.ReadAllText(path)) : new List<string>();
                // The any-folder argument takes precedence over any folder list.
                return current.Contains(AnyFolderArg) ? "connected for any PDF"
                    : (FoldersIn(current) is { Count: > 0 } folders ? "connected for " + string.Join("; ", folders) : "not connected");
            }
            catch (Exception ex) { return "settings not readable: " + ex.Message; }
        }
        return $"tools {(HasAssistantTools ? "here" : "not here")}{(Packaged ? " (Store package)" : "")} · Claude {State(ClaudeHome, "claude_desktop_config.json", ClaudeArgs)} · Codex {State(CodexHome, "config.toml", CodexArgs)} · shown PDF {(Automation.Allowed ? "allowed" : "not allowed")}";
    }

    static string ExtOf(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    /// <summary>The kind a file is shown as: null when ZALVIDOR does not take it.</summary>
    static string? KindOf(string name)
    {
        string ext = ExtOf(name);
        if (ext == "pdf") return "PDF";
        if (PictureExt.Contains(ext)) return "Picture";
        // Any Office kind other than word or excel is shown as PowerPoint.
        if (OfficeBridge.OfficeExt.TryGetValue(ext, out string? kind)) return kind switch
        {
            "word" => "Word",
            "excel" => "Excel",
            _ => "PowerPoint",
        };
        return null;
    }

    /// <summary>
    /// The dots-per-inch a PNG file declares; 0 when it leaves that open.
    /// </summary>
    static double PngDpi(byte[] b)
    {
        // Each chunk is a 4-byte big-endian length, a 4-byte kind, the data, then a 4-byte CRC, so
        // 12 bytes surround the data.
        int at = 8; // chunks after the 8-byte signature
        while (at + 12 <= b.Length)
        {
            uint len = (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]);
            string kind = System.Text.Encoding.ASCII.GetString(b, at + 4, 4);
            // pHYs data holds 4 bytes of X pixels per unit, 4 of Y, and 1 unit byte. Only X is
            // used here.
            if (kind == "pHYs" && len >= 9)
            {
                int o = at + 8; // the chunk's data, after length and kind
                uint px = (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
                if (b[o + 8] != 1) return 0; // a pixel ratio, not a size
                // 30, not 30.00000: the file stores metres, so the round trip
                // comes back with float dust that would print "30.000001".
                double d = Math.Round(px * 0.0254, MidpointRounding.AwayFromZero);
                return d;
            }
            // pHYs always comes before the image data, so the search stops at IDAT. It also stops
            // once a declared length would run past the end of the bytes.
            if (kind == "IDAT" || kind == "IEND" || len > (uint)(b.Length - at - 12)) break;
            at += (int)len + 12;
        }
        return 0;
    }

    /// <summary>The dots-per-inch a phone photograph declares (the JFIF block).</summary>
    static double JpegDpi(byte[] b)
    {
        // Only a JFIF APP0 segment placed directly after the start marker is read. Bytes 4–5 are
        // the segment length, 6–10 are "JFIF\0", 11–12 are the version, 13 is the unit and 14–15
        // are the X density.
        if (b.Length < 16 || b[0] != 0xFF || b[1] != 0xD8 || b[2] != 0xFF || b[3] != 0xE0) return 0;
        if (System.Text.Encoding.ASCII.GetString(b, 6, 4) != "JFIF") return 0;
        int unit = b[13]; // 1 per inch, 2 per centimetre
        int value = (b[14] << 8) | b[15];
        // For example, 118 per centimetre × 2.54 = 299.72, which rounds to 300. Unit 0 is only an
        // aspect ratio, so it gives 0.
        return unit switch { 2 => Math.Round(value * 2.54, MidpointRounding.AwayFromZero), 1 => value, _ => 0 };
    }

    /// <summary>
    /// Every page of the picture as PNG bytes and its declared dots-per-inch
    /// (0 when it leaves that open): a TIFF through libtiff, anything else
    /// decoded with Avalonia as one page.
    /// </summary>
    static List<(byte[] Png, double Dpi)> FramesAsPng(byte[] bytes)
    {
        // These four bytes are the TIFF byte-order header, "II" for little-endian or "MM" for
        // big-endian, each followed by 42. Only files that start this way go to libtiff; anything
        // else goes to Avalonia as a single page.
        if (bytes.Length >= 4 && (bytes[0] == 0x49 && bytes[1] == 0x49 && bytes[2] == 0x2A && bytes[3] == 0
            || bytes[0] == 0x4D && bytes[1] == 0x4D && bytes[2] == 0 && bytes[3] == 0x2A)) return TiffPages(bytes);
        using var bitmap = new Bitmap(new MemoryStream(bytes));
        // A decoded 96 (within 0.5) counts as undeclared and becomes 0, so it is not taken as the
        // picture's real size.
        return [(PngOf(bitmap), Math.Round(bitmap.Dpi.X, MidpointRounding.AwayFromZero) is var dpi && Math.Abs(dpi - 96) > 0.5 ? dpi : 0)];
    }

    /// <summary>
    /// Every page of a TIFF, decoded with libtiff, each as PNG bytes with its
    /// dots-per-inch.
    /// </summary>
    static List<(byte[] Png, double Dpi)> TiffPages(byte[] bytes)
    {
        // No host console window: a library that cannot read the file would
        // otherwise print its own complaint to stderr (and the library's
        // shared handler holds whatever sink it was given last).
        BitMiracle.LibTiff.Classic.Tiff.SetErrorHandler(new QuietTiff());
        using var tiff = BitMiracle.LibTiff.Classic.Tiff.ClientOpen("picture", "r", new MemoryStream(bytes),
            new BitMiracle.LibTiff.Classic.TiffStream()) ?? throw new InvalidOperationException("This TIFF picture could not be read");
        var pages = new List<(byte[], double)>();
        do
        {
            int w = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEWIDTH)[0].ToInt();
            int h = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGELENGTH)[0].ToInt();
            // A page with zero width or height is skipped and not counted. If every page is like
            // that, the result below is the "no pages" error.
            if (w >= 1 && h >= 1)
            {
                // Bounded before the allocation: a forged size would
                // otherwise claim the memory.
                if ((long)w * h > MaxTiffPixels)
                    throw new InvalidOperationException($"Page {pages.Count + 1} of this TIFF is too large ({w} × {h} pixels)");
                // The product cannot overflow here, because the long check above has already
                // bounded it by MaxTiffPixels.
                var raster = new int[w * h];
                // TOPLEFT makes raster row 0 the top of the page. Each int packs all four
                // channels, and the Get* calls pull them apart into the B, G, R, A order that
                // Bgra8888 expects.
                if (!tiff.ReadRGBAImageOriented(w, h, raster, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT))
                    throw new InvalidOperationException($"Page {pages.Count + 1} of this TIFF could not be read");
                double dpi = 0;
                var dim = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.XRESOLUTION);
                if (dim is not null)
                {
                    var unit = tiff.GetField(BitMiracle.LibTiff.Classic.TiffTag.RESOLUTIONUNIT);
                    // When RESOLUTIONUNIT is missing, the file is read as inches (2). A value of 3
                    // means centimetres, so 118 per cm becomes 299.72, which rounds to 300. Unit 1
                    // gives no size, which leaves 0.
                    int u = unit is not null ? unit[0].ToInt() : 2; // inch
                    double d = dim[0].ToDouble();
                    dpi = u switch { 3 => d * 2.54, 2 => d, _ => 0 };
                    dpi = Math.Round(dpi, MidpointRounding.AwayFromZero);
                }
                using var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
                using (var frame = bmp.Lock())
                {
                    var row = new byte[w * 4];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            int px = raster[y * w + x];
                            row[x * 4] = (byte)BitMiracle.LibTiff.Classic.Tiff.GetB(px);
                            row[x * 4 + 1] = (byte)BitMiracle.LibTiff.Classic.Tiff.GetG(px);
                            row[x * 4 + 2] = (byte)BitMiracle.LibTiff.Classic.Tiff.GetR(px);
                            row[x * 4 + 3] = (byte)BitMiracle.LibTiff.Classic.Tiff.GetA(px);
                        }
                        // The copy is made one row at a time because a locked row is RowBytes
                        // long, which can be more than w * 4.
                        System.Runtime.InteropServices.Marshal.Copy(row, 0, frame.Address + y * frame.RowBytes, row.Length);
                    }
                }
                pages.Add((PngOf(bmp), dpi));
            }
        } while (tiff.ReadDirectory());
        return pages.Count > 0 ? pages : throw new InvalidOperationException("This TIFF picture has no pages");
    }

    /// <summary>
    /// The file's own pages as PDF bytes: a PDF as is, a picture through the
    /// engine (its own size at its own dots-per-inch), Office through Microsoft
    /// Office.
    /// </summary>
    async Task<byte[]> SourcePdf(string path)
    {
        string ext = ExtOf(path);
        if (ext == "pdf") return await File.ReadAllBytesAsync(path);
        if (OfficeBridge.OfficeExt.ContainsKey(ext)) return await OfficeBridge.OfficeToPdf(path);
        // JPEG and PNG go to the engine as they are; anything else (a TIFF)
        // is decoded here first.
        var bytes = await File.ReadAllBytesAsync(path);
        if (ext is "jpg" or "jpeg")
        {
            // A JPEG the engine refuses is decoded here instead.
            try { return await engine.PicturesPdf([new(true, bytes, JpegDpi(bytes))]); }
            catch { /* decoded below instead */ }
        }
        // A PNG that the engine refuses is not retried; the error goes to the caller.
        if (ext == "png") return await engine.PicturesPdf([new(false, bytes, PngDpi(bytes))]);
        // Decoding runs off the UI thread, since a TIFF can hold many large pages.
        var pages = await Task.Run(() => FramesAsPng(bytes));
        // Only TIFF pages keep their declared dots-per-inch. Every other decoded picture goes as
        // 0, which means undeclared.
        return await engine.PicturesPdf([.. pages.Select(f => new PictureSource(false, f.Png, ext is "tif" or "tiff" ? f.Dpi : 0))]);
    }

    /// <summary>
    /// A file's first page, for the combine box: the picture of it, and the
    /// number of pages.
    /// </summary>
    async Task<(Bitmap? Picture, int Pages)> PdfPreview(byte[] bytes)
    {
        var res = await engine.Open(bytes, false, true);
        try
        {
            if (res.Pages.Count == 0) return (null, 0);
            var p = res.Pages[0];
            // The page is fitted into 140 wide by CmbThumbH high, then scaled by the screen
            // density, capped at 2. A 612-wide page gets at most 140 / 612 ≈ 0.23 before that
            // scale.
            double z = Math.Min(140 / p.Width, CmbThumbH / p.Height) * Math.Min(2, Dpr);
            var rendered = await engine.Render($"cmb:{res.DocId}", new(res.DocId, 0, z), 1);
            return (rendered?.Image as Bitmap, res.Pages.Count);
        }
        finally { engine.Close(res.DocId); }
    }

    /// <summary>
    /// Menu command: arrange files in an order, with a live page view that
    /// animates moves, and combine them into one PDF.
    /// </summary>
    public async Task CombineDialog(IEnumerable<string>? initial = null)
    {
        // Files of a kind ZALVIDOR does not take are left out without a message.
        var list = (initial ?? []).Where(p => KindOf(p) is not null).Select(p => new CombineItem { Path = p }).ToList();
        bool open = true, cancelled = false;
        Task officeQueue = Task.CompletedTask;
        // Pictures and Office files each need their own engine, spawned and
        // waited on: a handful at once is what the machine can take, not one
        // per dropped page.
        var gate = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount / 2, 2, 6));
        var d = new Options(this, "Combine files", "Combine");
        d.Note("PDFs, pictures and Office files, in this order, become one PDF (one file: it is converted). Drag the files to reorder them. Pictures keep their size; Office files are converted by Microsoft Office" + (OperatingSystem.IsWindows() ? "." : " (on Windows only)."));
        var box = new WrapPanel { Background = Brushes.Transparent };
        DragDrop.SetAllowDrop(box, true);
        var scroller = new ScrollViewer { Content = box, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, MinHeight = 140 };
        // The ghost layer ignores the pointer, so moves still reach the cards beneath the dragged
        // copy. Clipping keeps the ghost inside the area.
        var ghostLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        var area = new Grid { Margin = new(16, 0, 16, 0), Children = { scroller, ghostLayer } };
        var empty = new TextBlock { Text = "No files yet: Add files…, or drop them here", Foreground = Brushes.Gray, Margin = new(8, 40, 8, 40) };
        var cards = new Dictionary<CombineItem, CombineCard>();
        CombineItem? dragItem = null;
        bool dragging = false;
        Point pressAt = default, grab = default, lastAt = default;
        Border? ghost = null;
        int edgeDir = 0; // -1 up, 1 down, 0 off
        // A drag at the box's edge scrolls it on a timer, so a tall list can
        // be ordered without the pointer ever leaving the box.
        var edgeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // Each tick moves the scroller 6 pixels, about 375 per second, kept between 0 and the
        // scroller's maximum.
        edgeTimer.Tick += (_, _) => scroller.Offset = new(scroller.Offset.X,
            Math.Clamp(scroller.Offset.Y + edgeDir * 6, 0, scroller.ScrollBarMaximum.Y));
        DragDrop.AddDragOverHandler(box, (_, e) =>
        {
            // Only file drops are accepted. Anything else is left unhandled and shows no drop
            // effect.
            if (e.DataTransfer.Contains(DataFormat.File)) { e.DragEffects = DragDropEffects.Copy; e.Handled = true; }
        });
        DragDrop.AddDropHandler(box, OnNewFiles); // files from Explorer join the order
        void Refresh()
        {
            // Refresh rebuilds the panel from the list. Cards come from the dictionary, so they
            // are reused rather than built again.
            box.Children.Clear();
            empty.IsVisible = list.Count == 0;
            if (empty.IsVisible) box.Children.Add(empty);
            foreach (var it in list) box.Children.Add(cards[it].Root);
            NoteTotal();
        }
        // The total number of pages so far, in the dialog's title.
        void NoteTotal() => d.Title = list.Count == 0 ? "Combine files" : $"Combine files: {list.Count} files, {list.Sum(x => x.Pages)} pages";
        // The card's opacity eases from one value to the other.
        void Animate(CombineCard c, double to, double from, int ms = 120)
        {
            c.Root.Transitions = null;
            c.Root.Opacity = from;
            c.Root.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(ms) }];
            c.Root.Opacity = to;
        }
        void CardPress(CombineItem item, PointerPressedEventArgs e)
        {
            dragItem = item;
            pressAt = grab = e.GetPosition(box);
        }
        void StopDrag()
        {
            edgeTimer.Stop();
            dragging = false;
            ghostLayer.Children.Clear();
            // The card that was dragged fades back to full opacity.
            if (dragItem is not null && cards.TryGetValue(dragItem, out var c)) Animate(c, 1, .1, 160);
        }
        void CardMove(PointerEventArgs e)
        {
            if (dragItem is null) return;
            lastAt = e.GetPosition(box);
            if (!dragging)
            {
                // One click, however long: a drag needs to travel first.
                if (Math.Sqrt(Math.Pow(lastAt.X - pressAt.X, 2) + Math.Pow(lastAt.Y - pressAt.Y, 2)) < 6) return;
                dragging = true;
            }
            if (!cards.TryGetValue(dragItem, out var active)) return;
            if (ghost is null)
            {
                ghost = new Border
                {
                    Width = active.Root.Bounds.Width, Height = active.Root.Bounds.Height,
                    Background = (IBrush?)active.Root.FindResource(active.Root.ActualThemeVariant, "Surface") ?? Brushes.White,
                    BorderBrush = (IBrush?)active.Root.FindResource(active.Root.ActualThemeVariant, "Accent") ?? Brushes.Gray,
                    BorderThickness = new(2), CornerRadius = new(4), Opacity = .9, Child = new Avalonia.Controls.Shapes.Rectangle { Fill = new VisualBrush(active.Root) },
                };
                ghostLayer.Children.Add(ghost);
                Animate(active, 1, .45);
            }
            Canvas.SetLeft(ghost, lastAt.X - grab.X);
            Canvas.SetTop(ghost, lastAt.Y - grab.Y);
            // A pointer past every card moves the item to the end.
            int slot = list.Count - 1;
            for (int i = 0; i < list.Count; i++)
            {
                if (!cards.TryGetValue(list[i], out var c)) continue;
                var center = c.Root.Bounds.Center;
                // This follows reading order: the item goes before the first card whose centre is
                // below the pointer, or before a card in the pointer's row whose centre is to its
                // right.
                if (lastAt.Y < center.Y || (lastAt.Y < c.Root.Bounds.Bottom && lastAt.X < center.X)) { slot = i; break; }
            }
            // A pointer within 36 pixels of the top or bottom edge starts the edge scroll.
            double viewY = e.GetPosition(scroller).Y;
            edgeDir = viewY < 36 ? -1 : viewY > scroller.Bounds.Height - 36 ? 1 : 0;
            if (edgeDir != 0) { if (!edgeTimer.IsEnabled) edgeTimer.Start(); }
            else edgeTimer.Stop();
            int from = list.IndexOf(dragItem);
            // The insert index applies to the list after removal. In A, B, C, moving A to slot 2
            // gives B, C, A.
            if (slot != from) { list.RemoveAt(from); list.Insert(slot, dragItem); Refresh(); }
        }
        CombineCard Card(CombineItem it)
        {
            var pic = new Border { Height = CmbThumbH, Background = Brushes.White, Child = CardPreview(it) };
            var kind = new TextBlock { Text = CardCaption(it), Foreground = Brushes.Gray };
            var earlier = SmallButton("←", "Move earlier", () => Nudge(it, -1));
            var later = SmallButton("→", "Move later", () => Nudge(it, 1));
            var remove = SmallButton("✕", "Remove", () =>
            {
                // Taking the item out of list also makes a conversion that hasn't started cancel
                // itself.
                list.Remove(it);
                cards.Remove(it);
                Relayout(true);
            });
            var root = new Border
            {
                Width = 160, Margin = new Thickness(4), Padding = new Thickness(6),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                BorderBrush = Res.Line, Background = Res.Panel,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = new StackPanel
                {
                    Children =
                    {
                        pic,
                        new TextBlock
                        {
                            Text = it.Name, TextTrimming = TextTrimming.CharacterEllipsis,
                            FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0)
                        },
                        kind,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { earlier, later, remove }
                        }
                    }
                }
            }.Tip(it.Path);

            root.PointerPressed += (_, e) =>
            {
                // Only a left press on the card body starts a drag. Presses on the card's own
                // buttons are left to those buttons.
                if (!e.GetCurrentPoint(root).Properties.IsLeftButtonPressed
                    || (e.Source as Visual)?.FindAncestorOfType<Button>(true) != null) return;
                // Ends any drag still in progress before this one starts.
                EndDrag();
                dragItem = it;
                dragging = false;
                pressAt = e.GetPosition(area);
                grab = e.GetPosition(root);
                // Capture keeps moves and the release coming to this card after the pointer leaves
                // it.
                e.Pointer.Capture(root);
                e.Handled = true;
            };
            root.PointerMoved += (_, e) =>
            {
                if (dragItem != it) return;
                var p = e.GetPosition(area);
                if (!dragging)
                {
                    // tiny jitter on a click doesn't start a reorder
                    if (Math.Abs(p.X - pressAt.X) + Math.Abs(p.Y - pressAt.Y) < 6) return;
                    BeginDrag(root);
                }
                Track(p);
            };
            root.PointerReleased += (_, e) =>
            {
                if (dragItem != it) return;
                EndDrag();
                e.Pointer.Capture(null);
            };
            // If capture is taken away, such as when the window loses focus, the drag ends so
            // dragItem isn't left set.
            root.PointerCaptureLost += (_, _) =>
            {
                if (dragItem == it) EndDrag();
            };
            return new CombineCard { Root = root, Pic = pic, Kind = kind, Earlier = earlier, Later = later };
        }

        void AddCards(IEnumerable<CombineItem> added)
        {
            foreach (var it in added)
            {
                // RunContinuationsAsynchronously keeps code awaiting it.Pdf from running inline
                // inside TrySetResult while the gate is still held. The task is assigned before
                // any work starts, so every added item can be awaited right away, including Office
                // files still waiting their turn.
                var made = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                it.Pdf = made.Task;
                if (OfficeBridge.OfficeExt.ContainsKey(ExtOf(it.Name)))
                {
                    // Office files convert one after another; the rest wait in line.
                    officeQueue = officeQueue.ContinueWith(_ => Convert(it, made),
                        TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
                }
                else _ = Convert(it, made);
            }
        }

        async Task Convert(CombineItem it, TaskCompletionSource<byte[]> made)
        {
            await gate.WaitAsync();
            try
            {
                // An item removed or cancelled before its turn is cancelled rather than left
                // pending, so nothing awaiting its Pdf hangs.
                if (cancelled || !list.Contains(it))
                {
                    made.TrySetCanceled(); return;
                }
                try
                {
                    var pdf = await SourcePdf(it.Path);
                    // The PDF result is set before the preview is made, so combining needn't wait
                    // for the thumbnail. If the preview then throws, TrySetException does nothing
                    // and only Error records it.
                    made.TrySetResult(pdf);
                    (it.Thumb, it.Pages) = await PdfPreview(pdf);
                }
                catch (Exception ex) { made.TrySetException(ex); it.Error = ex.Message; }
            }
            finally { gate.Release(); it.Done = true; }
            // Runs after the gate is released and Done is set, whether the item succeeded, failed
            // or was cancelled.
            if (open) RefreshCard(it);
        }

        void HandleNewFiles(IEnumerable<string> paths)
        {
            // Unsupported files are dropped silently when at least one file is usable. The notice
            // appears only when none are.
            var added = paths.Where(p => KindOf(p) != null)
                             .Select(p => new CombineItem { Path = p }).ToList();
            if (added.Count == 0)
            {
                Notice("Those files can't be combined (PDFs, pictures and Office files can)"); return;
            }
            list.AddRange(added);
            AddCards(added);
            Relayout(false);
        }

        void OnNewFiles(object? sender, DragEventArgs e)
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files != null && files.Length > 0)
            {
                e.Handled = true;
                // Dropped items without a local path are skipped.
                HandleNewFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
            }
        }

        void OnAdd(object? sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "PDF, pictures, Office files|" + string.Join(";",
                    new[] { "pdf" }.Concat(PictureExt).Concat(OfficeBridge.OfficeExt.Keys).Select(x => "*." + x))
            };
            if (dlg.ShowDialog(d).GetValueOrDefault()) HandleNewFiles(dlg.FileNames);
        }

        /// <summary>
        /// Items that never got a card are skipped. Otherwise only the thumbnail and kind text are
        /// redone.
        /// </summary>
        void RefreshCard(CombineItem it) { if (!cards.TryGetValue(it, out var c)) return; c.Pic.Child = CardPreview(it); c.Kind.Text = CardCaption(it); }
        /// <summary>
        /// Cards slide from their old place to the new one. When slide is set, each card's position
        /// is recorded first. Existing cards are moved within box rather than removed and re-added.
        /// After UpdateLayout, each card gets a translate equal to old minus new, which then eases
        /// back to zero. Moves under half a pixel are skipped. An empty list shows only the
        /// placeholder. Earlier is disabled on the first card and Later on the last.
        /// </summary>
        void Relayout(bool slide = false) { if (list.Count == 0) { box.Children.Clear(); box.Children.Add(empty); return; } box.Children.Remove(empty); var before = slide ? box.Children.OfType<Border>().ToDictionary(x => x, x => x.TranslatePoint(default, box) ?? default) : null; var cardsNow = list.Select(CardOf).ToList(); foreach (var x in box.Children.ToList().Except(cardsNow.Select(x => (Control)x.Root)).ToList()) box.Children.Remove(x); for (var k = 0; k < cardsNow.Count; k++) { var cd = cardsNow[k]; var at = box.Children.IndexOf(cd.Root); if (at < 0) box.Children.Insert(k, cd.Root); else if (at != k) box.Children.Move(at, k); cd.Earlier.IsEnabled = k > 0; cd.Later.IsEnabled = k < cardsNow.Count - 1; } if (before == null) return; box.UpdateLayout(); foreach (var cd in cardsNow) { if (!before.TryGetValue(cd.Root, out var p0)) continue; var now = cd.Root.Bounds.Position; var delta = p0 - now; if (Math.Abs(delta.X) < 0.5 && Math.Abs(delta.Y) < 0.5) continue; var tr = new TranslateTransform(delta.X, delta.Y); cd.Root.RenderTransform = tr; tr.Transitions = [new DoubleTransition { Property = TranslateTransform.XProperty, Duration = CardSlide, Easing = new CubicEaseOut() }, new DoubleTransition { Property = TranslateTransform.YProperty, Duration = CardSlide, Easing = new CubicEaseOut() }]; tr.X = 0; tr.Y = 0; } }
        /// <summary>
        /// Each item's card is built once and cached, so Layout can move the same control.
        /// </summary>
        CombineCard CardOf(CombineItem it) => cards.TryGetValue(it, out var c) ? c : cards[it] = Card(it);
        /// <summary>
        /// Swaps the item with its neighbour by the given step. An unknown item or a move past
        /// either end is ignored.
        /// </summary>
        void Nudge(CombineItem it, int by) { var i = list.IndexOf(it); var k = i + by; if (i < 0 || k < 0 || k >= list.Count) return; (list[i], list[k]) = (list[k], list[i]); Relayout(true); }

        // The dragged card turns into a floating copy that follows the pointer,
        // and the stack scrolls at its own edge.
        void BeginDrag(Border root) { dragging = true; var sc = d.RenderScaling; var sz = root.Bounds.Size; var img = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Ceiling(sz.Width * sc)), Math.Max(1, (int)Math.Ceiling(sz.Height * sc))), new Vector(96 * sc, 96 * sc)); var tr = root.RenderTransform; root.RenderTransform = null; img.Render(root); root.RenderTransform = tr; ghost = new Border { Width = sz.Width, Height = sz.Height, CornerRadius = new CornerRadius(6), Opacity = 0.9, BoxShadow = BoxShadows.Parse("0 6 18 0 #55000000"), Child = new Image { Source = img, Width = sz.Width, Height = sz.Height } }; ghostLayer.Children.Add(ghost); root.Opacity = 0.35; ToolTip.SetIsOpen(root, false); ToolTip.SetServiceEnabled(box, false); }
        /// <summary>
        /// The ghost keeps the offset where the card was grabbed. Hovering over another card puts
        /// the dragged item at that card's index. The index is taken before removal, so dragging A
        /// over C in A,B,C gives B,C,A, and dragging C over A gives C,A,B. Within 32 px of the
        /// scroller's top or bottom, edge scrolling starts.
        /// </summary>
        void Track(Avalonia.Point at) { lastAt = at; if (ghost != null) { Canvas.SetLeft(ghost, at.X - grab.X); Canvas.SetTop(ghost, at.Y - grab.Y); } if (dragItem != null && area.TranslatePoint(at, box) is Avalonia.Point inBox && list.FirstOrDefault(x => !ReferenceEquals(x, dragItem) && cards.TryGetValue(x, out var c) && c.Root.Bounds.Contains(inBox)) is CombineItem other) { var k = list.IndexOf(other); list.Remove(dragItem); list.Insert(k, dragItem); Relayout(true); } var h = scroller.Bounds.Height; edgeDir = at.Y < 32 ? -1 : at.Y > h - 32 ? 1 : 0; if (edgeDir != 0 && !edgeTimer.IsEnabled) edgeTimer.Start(); }
        /// <summary>
        /// Timer tick: scrolls 12 px toward the edge, clamped to 0..extent minus viewport. It stops
        /// once the drag ends, the pointer leaves the edge zone, or the limit is reached. Track
        /// runs again because the cards moved under a pointer that stayed still.
        /// </summary>
        void Scroll(object? a, EventArgs b) { if (!dragging || edgeDir == 0) { edgeTimer.Stop(); return; } var max = Math.Max(0.0, scroller.Extent.Height - scroller.Viewport.Height); var to = Math.Clamp(scroller.Offset.Y + edgeDir * 12, 0.0, max); if (to == scroller.Offset.Y) { edgeTimer.Stop(); return; } scroller.Offset = new Vector(scroller.Offset.X, to); Track(lastAt); }
        /// <summary>
        /// Does nothing unless a drag is in progress. The ghost's rendered bitmap is disposed here.
        /// Card opacity and the tooltips turned off in BeginDrag are restored.
        /// </summary>
        void EndDrag() { if (dragItem == null) return; var dropped = dragItem; dragItem = null; edgeTimer.Stop(); edgeDir = 0; if (ghost != null) { ghostLayer.Children.Remove(ghost); if (ghost is Border gb && gb.Child is Image gi && gi.Source is IDisposable g) g.Dispose(); ghost = null; } if (cards.TryGetValue(dropped, out var dc)) dc.Root.Opacity = 1; ToolTip.SetServiceEnabled(box, true); dragging = false; }

        AddCards(list);
        Relayout(false);
        var panel = new StackPanel { Margin = new(16, 0) };
        var add = new Button { Content = "Add files…", Padding = new(10, 3), Margin = new(0, 6), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left }.Cls("secondary");
        add.Click += async (_, _) =>
        {
            var paths = await TopLevel.GetTopLevel(add)!.StorageProvider.OpenFilePickerAsync(new() { Title = "Add files", AllowMultiple = true });
            List<string> picked = [.. paths.Select(p => p.Path.LocalPath)];
            if (picked.Count > 0) HandleNewFiles(picked);
        };
        panel.Children.Add(add);
        // One setting beside the button, each combine: whether the combined
        // file starts with a bookmark per file.
        var withBookmarks = d.Named("bm", d.Check("A bookmark for each file", true, panel));
        d.Remember("combine", ("bm", withBookmarks));
        var store = d.Named("files", new TextBox { IsVisible = false });
        d.Body.Children.Add(store); // takes part in the dialog like any control
        d.Fill(area, panel, 820, 660);
        bool ok = d.Ask();
        // Paths placed in the hidden "files" box, separated by '|', are added whether or not the
        // dialog was confirmed.
        if (store.Text?.Length > 0) HandleNewFiles(store.Text.Split('|'));
        // The dialog is marked closed before the drag is stopped.
        open = false;
        StopDrag();
        if (!ok) { cancelled = true; return; }
        if (list.Count == 0) { Notice("Add the files to combine first"); return; }
        await RunCombine(list, withBookmarks.IsChecked == true);
    }
}
