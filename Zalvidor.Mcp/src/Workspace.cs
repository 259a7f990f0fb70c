using System.Text.Json;
using ModelContextProtocol;
using Zalvidor.Engine;
using Zalvidor.Fonts;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

/// An open document: its id, the loaded engine document, and its markup store.
public sealed class OpenDoc
{
    public required string Id, Path, Name;
    public required byte[] Bytes;                            // the file's bytes as loaded
    public required OpenResult Result;
    public required MarkupStore Store;
    public required string OpenedBookmarks;                  // outline snapshot at open (for save)
    public required string OpenedSnap;                       // Store.Snap() at load
    public (long Length, DateTime Modified)? Stamp;          // the file as last seen, to spot other writers
    public int PageCount => Store.Pages.Count;
    public PageInfo Info(int i) => Result.Pages[Store.Pages[i].Index];
    public (string Snap, OpenResult View)? View;             // the parked review copy
    public DateTime LastUsed = DateTime.UtcNow;              // when a tool last used it, for idle close
    public readonly Dictionary<string, byte[]> EditFonts = new();
    public readonly Dictionary<string, string> ShownTextEdits = new();
    public readonly Dictionary<string, string> ShownOcr = new();
}

/// The documents the server has open and the engine that loads them. Paths are confined to the
/// folders the server was given (the current directory by default; --root for more; --any-folder
/// turns the confinement off). Tool calls are serialised: the engine has one state per document,
/// and an edit followed by a query must see the edit.
public sealed partial class Workspace : IDisposable
{
    /// <summary>
    /// Three parts, such as 1.4.0; "0" when the assembly carries no version.
    /// </summary>
    public static readonly string Version = typeof(Workspace).Assembly.GetName().Version?.ToString(3) ?? "0";
    /// Bumps when a tool's parameters or return shape change, so a client holding a tracked
    /// schema can redo it.
    public const int ToolsVersion = 2;
    public EngineClient Engine { get; } = new(Png.Sink, 2);
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, OpenDoc> docs = new();
    private int next;
    /// A document nobody has used for this long is closed. A dirty one stays open: documents
    /// are never flushed, so closing it would lose its unsaved edits.
    private static readonly TimeSpan IdleClose = TimeSpan.FromMinutes(10);
    private static readonly StringComparison PathCase = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    public Workspace(IReadOnlyList<string> roots, bool anyFolder = false)
    {
        Roots = anyFolder ? [] : roots;
        AnyFolder = anyFolder;
    }
    public IReadOnlyList<string> Roots { get; }
    public bool AnyFolder { get; }

    public static bool AnyFolderFrom(string[] args) => args.Contains("--any-folder");
    /// Allowed folders: --root given more than once, else the current directory. Each root is
    /// stored full-pathed and separator-terminated.
    public static List<string> RootsFrom(string[] args)
    {
        var roots = new List<string>();
        // Stops one short of the end, so a trailing --root with no folder after it is ignored.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--root") roots.Add(args[i + 1]);
        if (roots.Count == 0) roots.Add(Environment.CurrentDirectory);
        return roots.Select(r => Path.GetFullPath(r).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).Distinct().ToList();
    }

    /// Resolves and containment-checks a path. MCP paths are plain path strings the client
    /// owns; accepting them unchecked would let a prompt read or overwrite any file the server
    /// can reach. Inside a root is the default; --any-folder removes it.
    public string Allowed(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new McpException("A file path is needed");
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) { throw new McpException("Not a usable path: " + ex.Message); }
        // Roots end in a separator, so a root of /data/a admits /data/a/x.pdf but not
        // /data/ab/x.pdf.
        if (!AnyFolder && !Roots.Any(r => full.StartsWith(r, PathCase)))
            throw new McpException(full + " is outside the folders this server may use (" + string.Join("; ", Roots) + ")");
        return full;
    }
    /// Whether two paths name the same file here: case-sensitive on Linux, not elsewhere.
    private static bool SamePath(string a, string b) => string.Equals(a, b, PathCase);

    /// Every tool runs under the lock: the engine's one per-document state must see an edit and
    /// the query that follows it as one.
    public async Task<T> Run<T>(Func<Task<T>> fn)
    {
        await gate.WaitAsync();
        try
        {
            // Close documents that have sat unused, but never a dirty one: they are never
            // flushed, so closing one would throw away an unsaved edit silently.
            foreach (var d in docs.Values.Where(d => DateTime.UtcNow - d.LastUsed > IdleClose && !d.Store.Dirty).ToList())
                await CloseDoc(d);
            return await fn();
        }
        finally { gate.Release(); }
    }

    public IEnumerable<OpenDoc> Docs => docs.Values;
    public OpenDoc Doc(string id)
    {
        if (!docs.TryGetValue(id ?? "", out var d))
            throw new McpException("No open document '" + id + "': open it with zalvidor_open (documents unused for 10 minutes are closed unless they have unsaved changes)");
        d.LastUsed = DateTime.UtcNow;
        return d;
    }

    public static int PageIndex(OpenDoc d, int page)
    {
        if (page < 1 || page > d.PageCount) throw new McpException($"Page {page} is not in {d.Name} (pages 1 to {d.PageCount})");
        // Tools number pages from 1; the store counts from 0.
        return page - 1;
    }
    /// Page numbers come as a list: "1-3,5". Empty means every page.
    public static List<int> Pages(OpenDoc d, string pages)
    {
        if (string.IsNullOrWhiteSpace(pages)) return [.. Enumerable.Range(0, d.PageCount)];
        var ix = new List<int>();
        foreach (var part in pages.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bits = part.Split('-', 2, StringSplitOptions.TrimEntries);
            // Each part is one number or two joined by a dash; "-2" splits into an empty start and
            // fails here.
            if (!int.TryParse(bits[0], out _) || (bits.Length == 2 && !int.TryParse(bits[1], out _)))
                throw new McpException("Pages: '" + pages + "' is not a list such as 1-3, 5");
            int start = int.Parse(bits[0]), end = bits.Length == 2 ? int.Parse(bits[1]) : start;
            // A reversed range counts: "5-3" gives pages 3, 4 and 5.
            if (start > end) (start, end) = (end, start);
            for (int p = start; p <= end; p++) ix.Add(PageIndex(d, p));
        }
        // Duplicates go and first mention keeps its place: "1-3,2" gives indexes 0, 1, 2.
        return [.. ix.Distinct()];
    }

    /// A file's size and modification time, or null when it cannot be looked at.
    public static (long Length, DateTime Modified)? StampOf(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : null;
        }
        catch { return null; }
    }

    /// Opens a PDF: loads the engine document, reads the existing content model, and creates
    /// the store. The original file stays on disk until save.
    public async Task<OpenDoc> Open(string path)
    {
        var full = Allowed(path);
        if (!File.Exists(full)) throw new McpException("No file at " + full);
        var already = docs.Values.FirstOrDefault(x => SamePath(x.Path, full));
        // A path already open returns that document, so one file never has two stores here.
        if (already != null) { already.LastUsed = DateTime.UtcNow; return already; }
        // The stamp is taken before the bytes are read, so a write landing between the two shows
        // as a change at save rather than being missed.
        var stamp = StampOf(full);
        var bytes = await File.ReadAllBytesAsync(full);
        OpenResult res;
        try { res = await Engine.Open(bytes, editAnnots: true); }
        catch (Exception ex) { throw new McpException(Path.GetFileName(full) + " could not be opened: " + ex.Message); }
        var store = StoreOf(res);
        var d = new OpenDoc
        {
            Id = "d" + (++next), Path = full, Name = Path.GetFileName(full),
            Bytes = bytes, Result = res, Store = store,
            OpenedBookmarks = Json.Write(store.Bookmarks), OpenedSnap = store.Snap(),
            Stamp = stamp,
        };
        docs[d.Id] = d;
        return d;
    }

    /// A store over a loaded document: one page per page, the extracted content model, the
    /// extracted bookmarks.
    public static MarkupStore StoreOf(OpenResult res)
    {
        var refs = res.Pages.Select(p => new PageRef(Model.Markups.NewId(), res.DocId, p.Index, 0,
            res.Labels.ElementAtOrDefault(p.Index))).ToList();
        var store = new MarkupStore();
        // Read at call time, so it follows later page moves; a page from another source, or an
        // index out of range, has unit 1.0.
        store.UserUnitOf = i => i >= 0 && i < store.Pages.Count && store.Pages[i].Src == res.DocId ? res.Pages[store.Pages[i].Index].UserUnit : 1.0;
        foreach (var (name, img) in res.Images)
            store.Images[name] = new(img.W, img.H, img.Data);
        LinksToPages(res.Markups, refs);
        store.Reset(res.Markups, res.Scales, refs, BookmarksOf(res.Bookmarks, refs), res.Layers, res.HeaderFooter);
        return store;
    }
    /// Internal link targets come back as a page index. The store points at the page's
    /// identity, so the markup is pointed there now.
    public static void LinksToPages(IEnumerable<Markup> ms, IReadOnlyList<PageRef> refs)
    {
        foreach (var m in ms)
            if (m.Link is { Url: null, Index: { } i })
                m.Link = new() { Page = i >= 0 && i < refs.Count ? refs[i].Uid : null };
    }
    private static List<Bookmark> BookmarksOf(IReadOnlyList<RawBookmark> raw, IReadOnlyList<PageRef> pages) =>
        [.. raw.Select(b => new Bookmark(Model.Markups.NewId(), b.Title,
            b.Page is { } p && p < pages.Count ? pages[p].Uid : null, BookmarksOf(b.Children, pages)))];

    public async Task CloseDoc(OpenDoc d)
    {
        // Removed before the engine closes anything, so a failing close still leaves no entry for
        // this id.
        docs.Remove(d.Id);
        if (d.View is { } v) await Engine.Close(v.View.DocId);
        await Engine.Close(d.Result.DocId);
    }

    public void Dispose() => Engine.Dispose();
}
