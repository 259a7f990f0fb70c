using ModelContextProtocol;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Fonts;

namespace Zalvidor.Mcp;

// The save request for a document, with the installed fonts that its markups and text edits
// name embedded.
public sealed partial class Workspace
{
    public static SaveRequest RequestOf(OpenDoc d, out string note) => RequestOf(d.Store, d.Name, d.OpenedBookmarks, out note);
    public static SaveRequest RequestOf(MarkupStore store, string name, string openedBookmarks, out string note)
    {
        var req = SaveRequests.Of(store, name, openedBookmarks, OcrRead.Font);
        note = "";
        var names = store.Markups.Select(m => m.Style.Font).OfType<string>()
            .Concat(store.TextEdits.Select(e => e.Font).OfType<string>()).Distinct().ToList();
        // With no font named by any markup or text edit, nothing is looked up and the note stays
        // empty.
        if (names.Count == 0) return req;
        InstalledFonts.List();
        var (fonts, refused) = InstalledFonts.Bytes(names);
        req.Fonts = fonts;
        // Named but neither got nor refused.
        var missing = names.Where(n => !fonts.ContainsKey(n) && !refused.Contains(n)).ToList();
        // Refused fonts are listed with the missing ones, so the note names every font that fell
        // back.
        if (missing.Count > 0 || refused.Count > 0)
            note = "Font(s) " + string.Join(", ", missing.Concat(refused).Select(InstalledFonts.NameOf)) + " not available or not allowed to be embedded: saved as Helvetica";
        return req;
    }
    /// Writes a file so that no reader can see it half written, and two runs of this server
    /// cannot write one at once. A lock file held exclusively and deleted on close, the bytes
    /// in a temporary file beside it, then a rename over the target: the rename is the only
    /// moment the target's contents change.
    public static async Task WriteFile(string path, byte[] bytes)
    {
        var lk = path + ".zalvidor-lock";
        FileStream? lockFile = null;
        for (int tries = 0; lockFile == null; tries++)
        {
            try { lockFile = new FileStream(lk, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) when (tries < 200) { await Task.Delay(50); }
        }
        try
        {
            // The temporary file sits beside the target, so the rename stays within one folder and
            // volume.
            var temp = $"{path}.{Environment.ProcessId}.saving";
            try { await File.WriteAllBytesAsync(temp, bytes); File.Move(temp, path, overwrite: true); }
            catch { try { File.Delete(temp); } catch { } throw; }
        }
        finally { await lockFile.DisposeAsync(); }
    }

    /// Where a save goes, checked before the work it precedes: an output extension, nothing in
    /// the way unless overwrite is passed, no other open document under that name, and no change
    /// on disk to a document saved over itself since it was opened.
    public string Target(OpenDoc? d, string path, bool overwrite, string ext, out bool own)
    {
        var full = Allowed(path);
        if (!full.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) throw new McpException("The file name must end in " + ext);
        own = d != null && SamePath(full, d.Path);
        if (File.Exists(full) && !overwrite)
            throw new McpException(full + " exists: pass overwrite=true to replace it, or choose another name");
        var already = docs.Values.FirstOrDefault(x => x != d && SamePath(x.Path, full));
        if (already != null) throw new McpException(full + " is open here as document " + already.Id + ": close it first, or choose another name");
        // Checked only when saving over its own file and both stamps are known; a file now gone
        // from disk skips it. Any size change, or a write time more than 1 ms off, counts as
        // another writer.
        if (own && d!.Stamp is { } s0 && StampOf(full) is { } now && (now.Length != s0.Length || Math.Abs((now.Modified - s0.Modified).TotalMilliseconds) > 1))
            throw new McpException(d.Name + " has changed on disk since it was opened here (another program saved it): save under another name, or close and open it again");
        return full;
    }

    /// The result of opening the clean, saved form of a document: what the review tools render.
    public async Task<OpenResult> ViewOf(OpenDoc d)
    {
        var snap = d.Store.Snap();
        if (d.View is { } v && v.Snap == snap) return v.View;
        // The stale view is closed before a new one opens, so the engine holds at most one parked
        // copy per document.
        if (d.View is { } old) { d.View = null; await Engine.Close(old.View.DocId); }
        // Unchanged since open: the loaded bytes already are the clean copy, so no save runs.
        var bytes = snap == d.OpenedSnap ? d.Bytes : await Engine.Save(d.Result.DocId, RequestOf(d, out _));
        var res = await Engine.Open(bytes, editAnnots: false);
        d.View = (snap, res);
        return res;
    }

    /// What a tool needs before it reads a document's content: the pending text edits applied,
    /// and the pending OCR text synced.
    public async Task<string?> SyncEngine(OpenDoc d)
    {
        // Text edits are applied before OCR text is synced; only the text-edit error is returned.
        var err = await TextEdits.Sync(this, d);
        await OcrRead.Sync(this, d);
        return err;
    }
}
