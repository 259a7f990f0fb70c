using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Zalvidor.Model;

/// <summary>
/// The document's in-memory markup state <b>plus its history</b> (undo/redo).
/// The raw asset map (markups/scales/pages/bookmarks/edits, JSON-shaped like
/// the viewer's <c>{ kind: 'zalvidor-markups', ... }</c> document) goes through
/// here so undo still covers every mutation. Every mutation checkpoints and
/// emits — so the same loop serves edit and view mode.
/// </summary>
public sealed class MarkupStore
{
    /// <summary>
    /// Snapshots are kept compressed and bounded <i>by bytes as much as by
    /// count</i>, so a handful of large documents can't stack up to gigabytes.
    /// </summary>
    private const int HistorySteps = 200;
    /// <summary>
    /// 128L &lt;&lt; 20 is 134,217,728 bytes, and it caps the undo stack and the redo stack
    /// separately. The shift is done on a long, so the sums in Push cannot overflow int.
    /// </summary>
    private const long HistoryBudget = 128L << 20; // 128 MiB
    private static byte[] Pack(string snap)
    {
        using var output = new MemoryStream();
        // The DeflateStream must be disposed before ToArray so its final block gets flushed into
        // output. leaveOpen keeps output readable after that.
        using (var zip = new DeflateStream(output, CompressionLevel.Fastest, leaveOpen: true))
            zip.Write(Encoding.UTF8.GetBytes(snap));
        return output.ToArray();
    }
    private static string Unpack(byte[] packed)
    {
        using var zip = new DeflateStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var reader = new StreamReader(zip, Encoding.UTF8);
        return reader.ReadToEnd();
    }
    private static void Push(List<byte[]> stack, string snap)
    {
        stack.Add(Pack(snap));
        long used = 0;
        foreach (var x in stack) used += x.Length;
        // The total includes the entry just pushed, and the oldest entries go first. At least one
        // entry always stays, even if that one alone exceeds the byte budget. Example: a 201st
        // step drops one entry from the front.
        while (stack.Count > 1 && (stack.Count > HistorySteps || used > HistoryBudget))
        {
            used -= stack[0].Length;
            stack.RemoveAt(0);
        }
    }

    /// <summary>Fires after persisted mutations; carries a live hint when only
    /// <c>Modified</c> changed (drag-in-progress), else null for full redraw.</summary>
    public event Action<LiveHint?>? Changed;
    public List<Markup> Markups { get; private set; } = [];
    public Dictionary<int, PageScale> Scales { get; private set; } = [];
    /// Page wrappers, one per slot. Index = slot.
    public List<PageRef> Pages { get; private set; } = [];
    /// Outline tree — edited via <see cref="SetBookmarks"/>.
    public List<Bookmark> Bookmarks { get; private set; } = [];

    /// <summary>Optional-content layers, bottom-most first.</summary>
    public List<Layer> Layers { get; private set; } = [];

    /// <summary>Edits to the source's text runs.</summary>
    public List<TextEditRef> TextEdits { get; private set; } = [];

    /// <summary>The document's header/footer settings.</summary>
    public HeaderFooter? HeaderFooter { get; private set; }

    /// <summary>Per-page OCR results: page key (<c>src:index</c>) → content
    /// asset id in <see cref="OcrLines"/>.</summary>
    public Dictionary<string, string> Ocr { get; private set; } = [];
    public readonly Dictionary<string, List<OcrText>> OcrLines = [];
    public readonly Dictionary<string, ImageAsset> Images = [];

    public List<string> SelectedIds { get; private set; } = [];
    /// Markup types toggled off in the sidebar — session state, outside the
    /// undo history.
    public HashSet<MarkupType> HiddenTypes { get; private set; } = [];
    /// Authors toggled off in that same panel — by exact name.
    public HashSet<string> HiddenAuthors { get; private set; } = [];

    private List<byte[]> undoStack = [], redoStack = [];

    /// How many user units a page's defaults are. Set by the host.
    public Func<int, double> UserUnitOf { get; set; } = _ => 1.0;

    /// <summary>
    /// The empty starting state is the saved baseline, so a new store is not Dirty.
    /// </summary>
    public MarkupStore() => savedSnap = Snap();

    /// <summary>
    /// Whether a markup is drawn: not excluded by a type or author toggle, and
    /// not on a hidden layer.
    /// </summary>
    public bool IsVisible(Markup m) => !HiddenTypes.Contains(m.Type) && !HiddenAuthors.Contains(m.Author)
        && (Layer(m.Layer) is not { } layer || layer.Hidden != true);

    /// <summary>Whether a markup is uneditable: its own <c>Locked</c>, else its
    /// layer's.</summary>
    public bool IsLocked(Markup m) =>
        m.Locked == true || Layer(m.Layer) is { Locked: true };

    /// A declared layer by name.
    public Layer? Layer(string? name) => name is null ? null : Layers.FirstOrDefault(l => l.Name == name);

    /// <summary>Notify views. Pass a <see cref="LiveHint"/> during high-frequency
    /// in-place mutations so views can take a cheap partial path.</summary>
    public void Emit(LiveHint? live = null) => Changed?.Invoke(live);

    /// <summary>Replace everything with loaded state: fresh (empty) history.
    /// Envelope-derived state outside the markup map (scales, pages, outline)
    /// rides along — the caller reads it from the envelope on load and passes it here.</summary>
    public void Reset(List<Markup> markups, Dictionary<int, PageScale> scales,
        List<PageRef>? pages = null, List<Bookmark>? bookmarks = null,
        List<Layer>? layers = null, HeaderFooter? headerFooter = null,
        Dictionary<string, List<OcrText>>? ocr = null)
    {
        // The markups and scales collections are stored as given, not copied, so this store's
        // later changes show up in the caller's lists.
        Markups = markups; HeaderFooter = headerFooter; Ocr = []; OcrLines.Clear();
        Scales = scales;
        foreach (var (k, list) in ocr ?? [])
        {
            // Each page's OCR list gets a fresh content id. Ocr maps the page key to that id, and
            // OcrLines maps the id to the lines.
            var id = Zalvidor.Model.Markups.NewId(); OcrLines[id] = list; Ocr[k] = id;
        }
        Pages = pages ?? [];
        Bookmarks = bookmarks ?? [];
        // Copied so that declaring missing layers below never modifies the caller's list.
        Layers = [.. layers ?? []];
        // A markup may carry a layer the document never declared (the toggle has
        // nothing to flip then — defaulting it hidden would strand the markup).
        foreach (var m in markups)
            if (m.Layer is not null && Layer(m.Layer) is null) Layers.Add(new Layer(m.Layer));
        TextEdits = [];
        SelectedIds = [];
        // History is cleared before MarkSaved, so the loaded state is both the baseline and the
        // oldest reachable state.
        undoStack = []; redoStack = [];
        // Type toggles are session state, not document state — a freshly opened
        // document shows everything.
        HiddenTypes = [];
        HiddenAuthors = [];
        MarkSaved();                // open/load state is the baseline, not an edit
        Emit();
    }

    /// <summary>Capture the whole editorial state, selection and history
    /// included. For handing an in-flight document off to another store.</summary>
    public StoreState TakeState() => new(Snap(), new(undoStack), new(redoStack), savedSnap,
        [.. SelectedIds], new(OcrLines), new(Images), [.. HiddenTypes], [.. HiddenAuthors]);

    /// <summary>Overwrite all editorial state, selection and history included,
    /// from <see cref="TakeState"/>.</summary>
    public void UseState(StoreState s)
    {
        // Restore has to run first so that the Get calls below see the handed-off markups. The
        // selection is then replaced outright, keeping only ids that still exist.
        Restore(s.Snap);
        undoStack = [.. s.Undo]; redoStack = [.. s.Redo]; savedSnap = s.Saved;
        SelectedIds = [.. s.Selected.Where(id => Get(id) is not null)];
        // OcrLines and Images are readonly fields, so they are refilled in place rather than
        // reassigned.
        OcrLines.Clear(); foreach (var (k, v) in s.OcrLines) OcrLines[k] = v;
        Images.Clear(); foreach (var (k, v) in s.Images) Images[k] = v;
        HiddenTypes = [.. s.HiddenTypes];
        HiddenAuthors = [.. s.HiddenAuthors];
        Emit();
    }

    // ---- snapshots (whole state as one JSON blob) ----

    private string? savedSnap;
    /// <summary>
    /// This serializes the whole state on every read, so the cost grows with document size.
    /// </summary>
    public bool Dirty => Snap() != savedSnap;
    public void MarkSaved(string? snap = null) => savedSnap = snap ?? Snap();

    /// <summary>
    /// A page with no explicit scale gets the default for its user unit. That default is never
    /// stored here.
    /// </summary>
    public PageScale ScaleFor(int page) =>
        Scales.TryGetValue(page, out var s) ? s : Measure.DefaultScaleFor(UserUnitOf(page));
    public PageScale ScaleOf(Markup m) => Measure.ScaleOf(m, ScaleFor(m.Page), Markups);
    /// <summary>
    /// A viewport markup containing the point takes precedence over the page's scale.
    /// </summary>
    public PageScale ScaleAt(int page, Pt p) => Measure.ViewportAt(Markups, page, p)?.Scale ?? ScaleFor(page);

    public Markup? Get(string? id) => id is null ? null : Markups.FirstOrDefault(m => m.Id == id);
    /// <summary>
    /// Null when nothing or more than one markup is selected.
    /// </summary>
    public string? SelectedId => SelectedIds.Count == 1 ? SelectedIds[0] : null;
    public Markup? Selected => Get(SelectedId);
    public List<Markup> Selection => SelectedIds.Select(Get).Where(m => m is not null).ToList()!;
    public bool IsSelected(string id) => SelectedIds.Contains(id);

    private sealed record Snapshot(
        List<Markup> Markups,
        Dictionary<int, PageScale> Scales,
        List<PageRef> Pages,
        List<Bookmark> Bookmarks,
        List<TextEditRef> TextEdits,
        List<Layer> Layers,
        HeaderFooter? HeaderFooter,
        Dictionary<string, string> Ocr);
    /// <summary>
    /// Selection, hidden toggles, OcrLines and Images are not in the snapshot. Undo restores only
    /// the page-key-to-id map for OCR, which is why OCR content is always stored under new ids and
    /// never overwritten.
    /// </summary>
    public string Snap() => JsonSerializer.Serialize(
        new Snapshot(Markups, Scales, Pages, Bookmarks, TextEdits, Layers, HeaderFooter, Ocr), Json.Options);
    private void Restore(string s)
    {
        var snap = JsonSerializer.Deserialize<Snapshot>(s, Json.Options)!;
        Markups = snap.Markups;
        Scales = snap.Scales;
        Pages = snap.Pages;
        Bookmarks = snap.Bookmarks;
        TextEdits = snap.TextEdits;
        Layers = snap.Layers;
        HeaderFooter = snap.HeaderFooter;
        Ocr = snap.Ocr;
        // Selection only prunes (never grows) here — snapshots don't store it.
        SelectedIds = [.. SelectedIds.Where(id => Get(id) is not null)];
    }

    // ---- undo/redo ----

    /// <summary>Call BEFORE a mutation to record the current state.
    /// No-op while <see cref="Batch"/> is open — the whole gesture is ONE step.</summary>
    public void Checkpoint()
    {
        // Nested checkpoints also skip clearing redo; the outer Batch checkpoint has already done
        // that.
        if (batching > 0) return;
        Push(undoStack, Snap());
        // Any new step makes the redo branch unreachable.
        redoStack = [];
    }
    private int batching;

    /// <summary>Run <paramref name="fn"/> as ONE history step: the single
    /// <see cref="Checkpoint"/> at the start, every nested checkpoint
    /// swallowed. For gestures that're committed step by step but undone as a
    /// whole.</summary>
    public async Task<T> Batch<T>(Func<Task<T>> fn)
    {
        // Only the outermost Batch snapshots and checkpoints. Nested Batch calls never add or
        // remove a step.
        var before = batching == 0 ? Snap() : null;
        if (before is not null) Checkpoint();
        batching++;
        try { return await fn(); }
        finally
        {
            batching--;
            // Empty gesture (dragged out and back, typed-then-retyped the same):
            // don't leave a mutationless step to re-apply.
            if (before is not null && Snap() == before && undoStack.Count > 0
                && Unpack(undoStack[^1]) == before)
                undoStack.RemoveAt(undoStack.Count - 1);
        }
    }

    public void Undo()
    {
        if (undoStack.Count == 0) return;
        var snap = Pop(undoStack);
        // The current state goes to redo before restoring. Push may trim the oldest redo entries
        // under the same limits.
        Push(redoStack, Snap());
        Restore(snap);
        Emit();
    }
    public void Redo()
    {
        if (redoStack.Count == 0) return;
        var snap = Pop(redoStack);
        Push(undoStack, Snap());
        Restore(snap);
        Emit();
    }
    /// <summary>Return to the most recent history checkpoint and discard it —
    /// for mutations that turned out to be no-ops
    /// (a drag that ended where it started).</summary>
    public void Rollback()
    {
        // Unlike Undo, nothing is pushed to redo, so the discarded step cannot be redone.
        if (undoStack.Count == 0) return;
        Restore(Pop(undoStack));
        Emit();
    }

    private static string Pop(List<byte[]> l)
    {
        // Unpacking before removal means a failing decompress leaves the stack unchanged.
        var snap = Unpack(l[^1]);
        l.RemoveAt(l.Count - 1);
        return snap;
    }

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    // ---- mutations (each: checkpoint → apply → emit) ----

    public void Add(Markup m)
    {
        Checkpoint();
        Markups.Add(m);
        SelectedIds = [m.Id];
        Emit();
    }

    // ---- text-edit ops (shown by the Edit Text panel) ----

    static bool SameRun(TextEditRef a, TextEditRef b) => a.Src == b.Src && a.Index == b.Index
        && a.Op == b.Op && a.From == b.From && a.To == b.To;
    /// No move at all (absent or next to zero)?
    private static bool Unmoved(double[]? m) => m is null || (Math.Abs(m[0]) < 0.001 && Math.Abs(m[1]) < 0.001);
    /// <summary>
    /// Two moves that are both absent or near zero count as equal. Otherwise both must be present
    /// and exactly equal.
    /// </summary>
    private static bool SameMove(double[]? a, double[]? b) => Unmoved(a) && Unmoved(b)
        || (a is not null && b is not null && a[0] == b[0] && a[1] == b[1]);

    /// Add/replace/remove one text run's edit record; an unedited run drops its entry.
    public List<TextEditRef> WithTextEdit(TextEditRef e, string original) => With(TextEdits, e, original);

    /// A run's edit, unless it's nothing: back at the source text AND font AND position.
    private static List<TextEditRef> With(List<TextEditRef> edits, TextEditRef e, string original)
    {
        // Any existing entry for the same run is dropped first, so each (Src, Index, Op, From, To)
        // has at most one entry.
        var rest = edits.Where(x => !SameRun(x, e)).ToList();
        // A near-zero move is normalized to null, so a run dragged back to its origin can drop its
        // entry.
        if (Unmoved(e.Move)) e = e with { Move = null };
        // The entry disappears only when the text equals the source text, there is no font, and
        // there is no move.
        return e.Text == original && e.Font is null && e.Move is null ? rest : [.. rest, e];
    }

    /// Several runs at once (a fill spanning five runs is five edits, not one).
    public List<TextEditRef> WithTextEdits(IEnumerable<(TextEditRef Edit, string Original)> es) =>
        es.Aggregate(TextEdits, (l, x) => With(l, x.Edit, x.Original));

    /// Apply a batch of run edits as ONE checkpoint — the Edit Text panel's Apply.
    /// No change at all (every edit matches what's already there) → no step.
    public void EditTexts(IReadOnlyList<(TextEditRef Edit, string Original)> es)
    {
        bool IsChange((TextEditRef Edit, string Original) x)
        {
            var cur = TextEdits.FirstOrDefault(y => SameRun(y, x.Edit));
            return !(x.Edit.Text == (cur?.Text ?? x.Original) && x.Edit.Font == cur?.Font
                && SameMove(x.Edit.Move, cur?.Move));
        }
        // Each edit is compared with the run's current entry, or with the original text when it
        // has none. If every edit matches, no step is recorded.
        if (!es.Any(IsChange)) return;
        Checkpoint();
        TextEdits = WithTextEdits(es);
        Emit();
    }

    public void EditText(TextEditRef e, string original)
    {
        var cur = TextEdits.FirstOrDefault(x => SameRun(x, e));
        if (e.Text == (cur?.Text ?? original) && e.Font == cur?.Font && SameMove(e.Move, cur?.Move)) return;
        Checkpoint();
        TextEdits = WithTextEdit(e, original);
        Emit();
    }

    /// <summary>Add several as one step, optionally replacing the markups in
    /// <paramref name="replacing"/>; select the added ones.</summary>
    public void AddMany(List<Markup> ms, IReadOnlyCollection<string>? replacing = null)
    {
        // An empty list records nothing, even when replacing is non-empty.
        if (ms.Count == 0) return;
        Checkpoint();
        // Replaced markups are removed before the additions. Ids in replacing that match no markup
        // are ignored.
        if (replacing is { Count: > 0 })
        {
            var drop = replacing.ToHashSet();
            Markups = Markups.Where(m => !drop.Contains(m.Id)).ToList();
        }
        // Markups can arrive wearing a layer that isn't on the stack (repasted
        // under a different name, an imported set): declare it rather than stranding
        // it off-panel — same rule Reset applies on a full load.
        foreach (var m in ms)
            if (m.Layer is not null && Layer(m.Layer) is null)
                Layers = [.. Layers, new Layer(m.Layer)];
        Markups.AddRange(ms);
        // The previous selection is dropped, and only the added markups end up selected.
        SelectedIds = [.. ms.Select(m => m.Id)];
        Emit();
    }

    public void Update(string id, Action<Markup> fn, bool checkpoint = true)
    {
        var m = Get(id);
        if (m is null) return;
        if (checkpoint) Checkpoint();
        fn(m);
        m.Modified = Iso.Now();
        // Modified is stamped even without a checkpoint. A non-checkpointed update sends a
        // LiveHint for the markup's page instead of a full redraw.
        Emit(checkpoint ? null : new LiveHint(m.Page));
    }

    public void UpdateMany(IEnumerable<string> ids, Action<Markup> fn, bool checkpoint = true)
    {
        // Unknown ids are skipped. If none resolve, there is no checkpoint and no emit.
        var ms = ids.Select(Get).Where(m => m is not null).ToList()!;
        if (ms.Count == 0) return;
        if (checkpoint) Checkpoint();
        var now = Iso.Now();
        foreach (var m in ms) { fn(m!); m!.Modified = now; }
        // && binds tighter than ?:, so the hint is sent only when nothing was checkpointed and
        // every markup is on one page.
        Emit(ms.All(m => m.Page == ms[0].Page)
            && !checkpoint ? new LiveHint(ms[0].Page) : null);
    }

    /// <summary>Reorder markups within their pages (z-order). Each page's list
    /// is exactly the old markups on that page, regrouped in <paramref name="orders"/>'s
    /// order — so pages absent from <paramref name="orders"/> are untouched.
    /// <paramref name="restacked"/> (the markups the front/back action actually
    /// moved) get <c>Restacked = true</c> in the same checkpoint. All one undo step.</summary>
    public void Restack(Dictionary<int, List<string>> orders, IEnumerable<string> restacked)
    {
        // With no orders there is no step, and restacked flags are not set either.
        if (orders.Count == 0) return;
        Checkpoint();
        // ToDictionary throws on duplicate markup ids, and byId[id] below throws on an id in
        // orders that matches no markup.
        var byId = Markups.ToDictionary(m => m.Id);
        var next = orders.ToDictionary(o => o.Key, o => o.Value.Select(id => byId[id]).ToList());
        var at = new Dictionary<int, int>();
        // The k-th markup of page p in list order is replaced by orders[p][k], so each list needs
        // at least that page's markup count. Example: page 2 holds A at position 0 and B at
        // position 3; orders [B, A] puts B at 0 and A at 3.
        Markups = Markups.Select(m =>
        {
            if (!next.TryGetValue(m.Page, out var list)) return m;
            var k = at.GetValueOrDefault(m.Page);
            at[m.Page] = k + 1;
            return list[k];
        }).ToList();
        // These are the same objects placed in the new list, so the flag shows up there.
        foreach (var id in restacked)
            if (byId.TryGetValue(id, out var m)) m.Restacked = true;
        Emit();
    }

    public void Remove(string id) => RemoveMany([id]);

    public void RemoveMany(IEnumerable<string> ids)
    {
        // Only ids that exist count. If none do, there is no step.
        var drop = ids.Where(id => Get(id) is not null).ToHashSet();
        if (drop.Count == 0) return;
        Checkpoint();
        Markups = Markups.Where(m => !drop.Contains(m.Id)).ToList();
        SelectedIds = [.. SelectedIds.Where(id => !drop.Contains(id))];
        Emit();
    }

    /// <summary>Select markups without touching the undo stack.</summary>
    public void Select(string? id) => SetSelection(id is null ? [] : [id]);

    public void SetSelection(List<string> ids)
    {
        // The comparison is order-sensitive, so the same ids in a new order still emit.
        if (ids.SequenceEqual(SelectedIds)) return;
        SelectedIds = [.. ids];
        Emit();
    }

    // ---- document-level (per page; also undoable) ----

    /// <summary>Assign <paramref name="s"/> to <paramref name="page"/> and to
    /// every page listed in <paramref name="allPages"/> — in ONE checkpoint.</summary>
    public void SetScale(int page, PageScale s, IEnumerable<int>? allPages = null)
    {
        Checkpoint();
        Scales[page] = s;
        foreach (var p in allPages ?? []) Scales[p] = s;
        Emit();
    }

    /// <summary>Assign several pages' scales in ONE checkpoint.</summary>
    public void SetScales(Dictionary<int, PageScale> scales)
    {
        Checkpoint();
        foreach (var (p, s) in scales) Scales[p] = s;
        Emit();
    }

    /// <summary>Transform the scales of <paramref name="pages"/> (e.g. multiply
    /// the drawn unit by a factor for resize) and every viewport on those pages
    /// in ONE checkpoint, as such an edit must undo as a unit. (Markup
    /// coordinates are the caller's business.)</summary>
    public void ChangeScales(IReadOnlyCollection<int> pages,
        Func<PageScale, PageScale> fn)
    {
        Checkpoint();
        // fn receives ScaleFor(p), so a page without an explicit scale has its default transformed
        // and stored explicitly.
        foreach (var p in pages) Scales[p] = fn(ScaleFor(p));
        var set = pages.ToHashSet();
        foreach (var m in Markups)
            if (m.Type == MarkupType.Viewport && m.Scale is not null && set.Contains(m.Page))
                m.Scale = fn(m.Scale);
        Emit();
    }

    /// <summary>Replace the document's layer stack (order = z order, bottom
    /// first); <paramref name="renamed"/> carries renames (old → new name)
    /// onto the markups that still wear the old name.
    /// One checkpoint.</summary>
    public void SetLayers(List<Layer> layers, Dictionary<string, string>? renamed = null)
    {
        Checkpoint();
        Layers = layers;
        foreach (var m in Markups)
            if (m.Layer is not null && renamed?.TryGetValue(m.Layer, out var n) == true)
                m.Layer = n;
        // Deselect exactly the ones that stopped being visible.
        SelectedIds = [.. SelectedIds.Where(id => Get(id) is { } m && IsVisible(m))];
        Emit();
    }

    /// <summary>Replace every listed page's OCR text in ONE checkpoint (repeat
    /// snapshots of a big document are megabytes apiece — never per page).</summary>
    public void SetOcr(Dictionary<string, List<OcrText>> pages)
    {
        Checkpoint();
        var fresh = new Dictionary<string, string>(Ocr);
        foreach (var (p, list) in pages)
        {
            // A fresh id per page leaves older OcrLines entries intact, so an undone Ocr map still
            // resolves.
            var id = Zalvidor.Model.Markups.NewId(); OcrLines[id] = list; fresh[p] = id;
        }
        Ocr = fresh;
        Emit();
    }

    public List<OcrText>? OcrOf(string key) =>
        Ocr.TryGetValue(key, out var id) ? OcrLines.GetValueOrDefault(id) : null;

    /// <summary>Assign several pages' printed labels (ONE checkpoint);
    /// empty/whitespace removes one, back to the physical index.</summary>
    public void SetLabels(Dictionary<string, string?> names)
    {
        Checkpoint();
        // Trim to the header-text cap: a huge label isn't crashy (the header
        // reserve already grows) but bloats every header and the history.
        Pages = [.. Pages.Select(p =>
        {
            // Pages missing from names keep their label. A null, empty or whitespace value clears
            // the label. Example: "  Intro  " becomes "Intro", and 250 characters are cut to 200.
            if (!names.TryGetValue(p.Uid, out var n)) return p;
            var t = n?.Trim();
            return p with { Label = string.IsNullOrEmpty(t) ? null : t.Length > 200 ? t[..200] : t };
        })];
        Emit();
    }

    /// <summary>The header/footer document settings; one checkpoint.</summary>
    public void SetHeaderFooter(HeaderFooter? hf)
    {
        Checkpoint();
        HeaderFooter = hf;
        Emit();
    }

    /// <summary>Replace the outline tree — one checkpoint.</summary>
    public void SetBookmarks(List<Bookmark> tree)
    {
        Checkpoint();
        Bookmarks = tree;
        Emit();
    }

    // ---- page ops (recorded in the asset's <c>pages</c> list) ----
    //
    // Every op is one mechanism: build the new slot list over the current
    // refs (<c>Uid</c>s and the ops' own PageRefs re-found by index), apply
    // it, one checkpoint. Markups move WITH their pages; copies re-id'd.

    /// <summary>Set the slot layout to <paramref name="order"/>'s, appending
    /// <paramref name="extra"/> (this edit's additions) and taking the
    /// additional <paramref name="extraScales"/> too — the ONE structural-edit
    /// mechanism every page op and the paste reduce to. Markups on the SAME
    /// existing slot twice get re-id'd copies; first occurrences move.
    /// Page <c>Uid</c>s follow the same rule (and the optional <paramref name="own"/>
    /// source coordinates for copies): each slot keeps its own uid if it is its
    /// first bearer, else gets a fresh one.</summary>
    public void ReorderPages(List<PageSlot> order,
        List<Markup>? extra = null, Dictionary<int, PageScale>? extraScales = null,
        Dictionary<int, (int Src, int Index)>? own = null)
    {
        Checkpoint();
        // Text edits and OCR'd text are keyed by (source, index) — a copy's
        // entries must follow its new coordinate, or the copy loses them.
        foreach (var (i, c) in own ?? [])
            if (order[i] is { IsExisting: true, Existing: var e } && e < Pages.Count
                && Pages[e] is var from)
            {
                TextEdits = [..TextEdits, ..TextEdits
                    .Where(t => t.Src == from.Src && t.Index == from.Index)
                    .Select(t => t with { Src = c.Src, Index = c.Index })];
                if (Ocr.TryGetValue($"{from.Src}:{from.Index}", out var oid))
                    Ocr = new Dictionary<string, string>(Ocr) { [$"{c.Src}:{c.Index}"] = oid };
            }
        // The first slot naming an existing page is where that page and its markups move. Later
        // slots are copies. Example: order [0, 1, 0] makes slot 2 a copy of page 0.
        var first = new Dictionary<int, int>();
        for (int i = 0; i < order.Count; i++)
            if (order[i].IsExisting && !first.ContainsKey(order[i].Existing))
                first[order[i].Existing] = i;

        var repage = new List<Markup>();
        var scales = new Dictionary<int, PageScale>();
        var byPage = Markups.GroupBy(m => m.Page).ToDictionary(g => g.Key, g => g.ToList());
        for (int i = 0; i < order.Count; i++)
        {
            if (!order[i].IsExisting) continue;
            var img = order[i].Existing;
            // first always has img, since both loops walk the same order.
            bool isDuplicate = first[img] != i;
            foreach (var m in byPage.GetValueOrDefault(img) ?? [])
            {
                // Copies get a new id and slot i. Originals are retargeted in place.
                if (isDuplicate) { var c = m.Clone(); c.Id = Zalvidor.Model.Markups.NewId(); c.Page = i; repage.Add(c); }
                else { m.Page = i; repage.Add(m); }
            }
            // Scales are re-keyed by slot. Pages left out of order lose their scales, as they lose
            // their markups.
            if (Scales.TryGetValue(img, out var s)) scales[i] = s;
        }
        var old = Pages;
        Pages = [.. order.Select((s, j) => s.IsExisting
            ? (first[s.Existing] == j ? old[s.Existing]
                : own is not null && own.TryGetValue(j, out var c)
                    ? old[s.Existing] with { Src = c.Src, Index = c.Index, Uid = Zalvidor.Model.Markups.NewId() }
                    : old[s.Existing] with { Uid = Zalvidor.Model.Markups.NewId() })
            : s.New)];
        // Markups on pages absent from order are dropped. Extra markups must already carry their
        // final slot indices.
        Markups = [.. repage, .. extra ?? []];
        Scales = scales;
        // Scales for new slots overlay after the re-keying.
        foreach (var (p, s) in extraScales ?? []) Scales[p] = s;
        // Selection loses markups from deleted pages. Copies are never selected.
        SelectedIds = [.. SelectedIds.Where(id => Get(id) is not null)];
        Emit();
    }

    /// <summary>Move the pages in <paramref name="indices"/> (regrouped in
    /// their original order) to position <paramref name="to"/> of the result.
    /// One checkpoint.</summary>
    public void MovePages(IEnumerable<int> indices, int to)
    {
        var sel = indices.Distinct().OrderBy(i => i).ToList();
        var rest = Enumerable.Range(0, Pages.Count).Where(i => !sel.Contains(i)).ToList();
        // The target is a position among the remaining pages, clamped to 0..rest.Count. Example:
        // with 5 pages, moving [1, 3] to 1 gives [0, 1, 3, 2, 4].
        int at = Math.Max(0, Math.Min(to, rest.Count));
        var order = new List<PageSlot>();
        order.AddRange(rest.Take(at).Select(i => (PageSlot)i));
        order.AddRange(sel.Select(i => (PageSlot)i));
        order.AddRange(rest.Skip(at).Select(i => (PageSlot)i));
        ReorderPages(order);
    }

    public void DuplicatePages(IEnumerable<int> indices,
        List<(int Src, int Index)>? copies = null /* fresh stream wrappers, ordered like indices */)
    {
        var src = indices.Distinct().OrderBy(i => i).ToList();
        var order = Enumerable.Range(0, Pages.Count).Select(i => (PageSlot)i).ToList();
        // Copies go right after the last selected page, in ascending order. Example: duplicating
        // [1, 3] of 5 pages gives [0, 1, 2, 3, 1, 3, 4]. At least one index is required, since
        // src[^1] is read.
        int at = src[^1] + 1;
        order.InsertRange(at, src.Select(i => (PageSlot)i));
        // copies[k] goes with the k-th sorted index, which lands at slot at + k.
        ReorderPages(order, own: copies == null ? null
            : src.Select((_, k) => (at + k, copies[k])).ToDictionary(x => x.Item1, x => x.Item2));
    }

    public void DeletePages(IEnumerable<int> indices)
    {
        var drop = indices.ToHashSet();
        // Indices outside the page range have no effect.
        ReorderPages(Enumerable.Range(0, Pages.Count).Where(i => !drop.Contains(i))
            .Select(i => (PageSlot)i).ToList());
    }

    /// <summary>Insert other assets' pages at <paramref name="at"/> with their
    /// markups; one step. Scales come along so the view and markup save don't
    /// have to extract anything first.</summary>
    public void InsertPages(int at, List<PageRef> refs, List<Markup>? markups = null,
        Dictionary<int, PageScale>? scales = null, IReadOnlyList<Layer>? layers = null)
    {
        var order = Enumerable.Range(0, Pages.Count).Select(i => (PageSlot)i).ToList();
        order.InsertRange(at, refs.Select(r => (PageSlot)r));
        // Page numbers are shifted from insert-local to document slots, in the caller's objects.
        // Example: at = 3 moves page 0 to page 3.
        foreach (var m in markups ?? []) m.Page += at;
        ReorderPages(order, markups, (scales ?? []).ToDictionary(kv => kv.Key + at, kv => kv.Value));
        // ReorderPages has already checkpointed, so the added layers belong to the same undo step.
        if (AddLayersOf(markups, layers)) Emit(); // same step — no checkpoint
    }

    /// Declare every layer a markup set wears that the document doesn't have yet,
    /// on top — the definition when the importer sent one, bare otherwise.
    /// A name already declared keeps what it has.
    private bool AddLayersOf(IEnumerable<Markup>? ms, IReadOnlyList<Layer>? defs)
    {
        bool added = false;
        foreach (var name in (ms ?? []).Select(m => m.Layer).OfType<string>().Distinct())
            if (Layer(name) is null)
            {
                // Appending puts the layer on top, since the stack is bottom-first.
                Layers = [.. Layers, defs?.FirstOrDefault(l => l.Name == name) ?? new Layer(name)];
                added = true;
            }
        return added;
    }

    /// <summary>Paste pages (copied out of <em>this</em> document) plus their
    /// markups/scales/text edits as one step.
    /// <paramref name="alone"/> replaces the document with just the pasted
    /// pages (paste of a whole-document range).</summary>
    public void PastePages(int at, List<PageRef> refs, List<Markup> markups, Dictionary<int, PageScale> scales,
        List<TextEditRef> textEdits, Dictionary<string, List<OcrText>> ocr, List<Layer> layers, bool alone = false)
    {
        var order = alone ? refs.Select(r => (PageSlot)r).ToList()
            : Enumerable.Range(0, Pages.Count).Select(i => (PageSlot)i).ToList();
        // With alone, the pasted pages are the whole document, so their page numbers are not
        // shifted.
        int bas = alone ? 0 : at;
        if (!alone) order.InsertRange(at, refs.Select(r => (PageSlot)r));
        foreach (var m in markups) m.Page += bas;
        ReorderPages(order, markups, scales.ToDictionary(kv => kv.Key + bas, kv => kv.Value));
        // Edits and OCR are added after the reorder's checkpoint, within the same step.
        TextEdits = [.. TextEdits, .. textEdits];
        if (ocr.Count > 0)
        {
            var fresh = new Dictionary<string, string>(Ocr);
            foreach (var (p, list) in ocr)
            {
                var id = Zalvidor.Model.Markups.NewId(); OcrLines[id] = list; fresh[p] = id;
            }
            Ocr = fresh;
        }
        AddLayersOf(markups, layers);
        Emit(); // same step — no checkpoint
    }

    /// Adopt documents' recognized text alongside the store's own (new ids,
    /// collision-free) — ops that copy pages but not their OCR (split/merge),
    /// so the result isn't text-less.
    public void AddOcr(Dictionary<string, List<OcrText>> pages)
    {
        // There is no checkpoint here, so this joins the current undo step.
        if (pages.Count == 0) return;
        var fresh = new Dictionary<string, string>(Ocr);
        foreach (var (p, list) in pages)
        {
            var id = Zalvidor.Model.Markups.NewId(); OcrLines[id] = list; fresh[p] = id;
        }
        Ocr = fresh;
        Emit();
    }

    /// Adopt markup sets (conversion tools): replace this store's markups whose
    /// ids recur in <paramref name="valid"/> (a redo lands on its earlier self),
    /// add the rest, declare their layers, and carry their pages'
    /// scales. One checkpoint — undo takes the lot.
    public void ImportMarkups(List<Markup> valid, IEnumerable<Layer> layers,
        IReadOnlyDictionary<int, PageScale> scales)
    {
        Checkpoint();
        var ids = valid.Select(m => m.Id).ToHashSet();
        // Re-imported markups are removed and appended, so they end up last in the list.
        Markups = [.. Markups.Where(m => !ids.Contains(m.Id)), .. valid];
        foreach (var l in layers)
            if (Layer(l.Name) is null) Layers = [.. Layers, l];
        // A markup wearing a layer that still isn't declared gets a bare one.
        foreach (var m in valid)
            if (m.Layer is not null && Layer(m.Layer) is null)
                Layers = [.. Layers, new Layer(m.Layer)];
        foreach (var (p, s) in scales) Scales[p] = s;
        Emit();
    }

    /// Drop the whole undo/redo history; the current state stays as it is.
    /// Distinct from <see cref="MarkSaved"/> (which keeps the history and sets
    /// the dirty baseline).
    public void ClearHistory() { undoStack = []; redoStack = []; }

    /// <summary>Replace several pages' content with fresh source wrappers
    /// (<see cref="PageRef.Was"/> names each page's PREVIOUS content), carrying
    /// markups along: a markup's page is its position in
    /// <paramref name="indices"/>. One checkpoint.</summary>
    public void ReplacePages(List<int> indices, List<PageRef> refs, List<Markup>? markups = null,
        IReadOnlyList<Layer>? layers = null /* def'd by the new content's sets */)
    {
        Checkpoint();
        // Only the first n pairs are used. Extra indices or refs are ignored.
        var n = Math.Min(indices.Count, refs.Count);
        Pages = [.. Pages.Select((p, i) =>
        {
            int k = indices.IndexOf(i);
            // The page keeps its Uid. Was keeps the earliest content, dropping any map, so
            // repeated replacement still names the original page.
            return k < 0 || k >= n ? p :
                refs[k] with { Uid = p.Uid, Was = p.Was is not null ? new(p.Was.Src, p.Was.Index, null) : new(p.Src, p.Index, null) };
        })];
        // A markup's page indexes into indices, and those at n or above are discarded. Existing
        // markups on replaced pages stay.
        var placed = (markups ?? []).Where(m => m.Page < n).ToList();
        foreach (var m in placed)
        {
            m.Page = indices[m.Page];
            Markups.Add(m);
        }
        AddLayersOf(placed, layers);
        Emit();
    }

    /// <summary>Rewrite several pages' geometry (ONE checkpoint):
    /// <paramref name="refs"/> is parallel to <paramref name="indices"/>; each
    /// carries the realized content and <paramref name="maps"/> the mapping
    /// that produced it — markups placed on the old geometry ride them, the
    /// drawn scales absorb the scale factors, and <c>Was</c> records the
    /// previous source with the mapping composed onto any earlier one.</summary>
    public void ResizePages(List<int> indices, List<PageRef> refs, List<double[]> maps)
    {
        Checkpoint();
        // Maps a page slot to its position in refs and maps. Duplicate indices throw.
        var at = indices.Select((i, k) => (I: i, k)).ToDictionary(x => x.I, x => x.k);
        Pages = [.. Pages.Select((p, i) =>
        {
            if (!at.TryGetValue(i, out var k)) return p;
            var map = maps[k];
            // Maps compose with the new one applied after the earlier one. Example: earlier [2,
            // 10, 0] then [0.5, 5, 5] gives [1, 10, 5]. An earlier Was without a map stays without
            // one.
            var was = p.Was is { } w
                ? new PageWas(w.Src, w.Index, w.Map is not null
                    ? new[] { w.Map[0] * map[0], map[0] * w.Map[1] + map[1], map[0] * w.Map[2] + map[2] }
                    : null)
                : new PageWas(p.Src, p.Index, map);
            // Uid, rotation and label carry over onto the new content.
            return refs[k] with { Uid = p.Uid, Rotate = p.Rotate, Label = p.Label, Was = was };
        })];
        Markups = Markups.Select(m => at.TryGetValue(m.Page, out var k)
            ? Zalvidor.Model.Markups.RemapMarkup(m, maps[k][0], maps[k][1], maps[k][2]) : m).ToList();
        // Scales are rewritten only for factors other than exactly 1.
        foreach (var (i, k) in at)
            if (maps[k][0] != 1) Scales[i] = Measure.DrawnAt(ScaleFor(i), maps[k][0], UserUnitOf(i));
        Emit();
    }

    /// <summary>Rotate several pages by quarter turns (ONE checkpoint). Pure
    /// relabeling: markups stay where they are, drawn scales don't move.
    /// Turns compose, kept within 0..3.</summary>
    public void RotatePages(IEnumerable<int> indices, int quarterTurns)
    {
        Checkpoint();
        var set = indices.ToHashSet();
        Pages = [.. Pages.Select((p, i) => !set.Contains(i) ? p
            : p with { Rotate = ((p.Rotate + quarterTurns) % 4 + 4) % 4 })];
        Emit();
    }

    /// <summary>
    /// Returns -1 for a null or unknown uid.
    /// </summary>
    public int PageIndexOf(string? uid) => uid is null ? -1 : Pages.FindIndex(p => p.Uid == uid);
}
