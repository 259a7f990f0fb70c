/*
 * Turns a page's native PDF annotations into editable markups and controls which native
 * annotations stay visible when the page renders. ImportAnnots walks the page's annots once,
 * decodes embedded tagged JSON where present and otherwise reads the annot generically. After that
 * loop it merges grouped cloud callouts and attaches deferred leader annots, then returns the
 * markups, their slots, the page scale and the callouts still needing extra lines. NativePageOf
 * maps annot object numbers to markup ids and original flags. ShowNative records the set of ids to
 * display, and ApplyNative turns that set into the Hidden flag on each annot. ReadCalloutLines
 * consumes the document's Aux list, then updates snapshots in both the imported slots and the
 * native map.
 */
using System.Text.Json;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;
using static Zalvidor.Engine.EngineTypes;

namespace Zalvidor.Engine;

/// <summary>
/// The annotation import and native-annotation slice of PdfEngine.
/// </summary>
public sealed partial class PdfEngine
{
    private nint curDoc;
    private const string LabelSuffix = "-label";
    private readonly RenderPool pool;
    private const string OcrQuadKey = "PMKP_OCRQuad";
    private const string OcrTextKey = "PMKP_OCRText";
    private const string OcrFromKey = "PMKP_OCRFrom";
    private const int FontTrueType = 2;

    // ---- Native rendering -------------------------------------------------------------------
    // A page's native annots are suppressed per the active native set: on the page as seen by
    // Pdfium they get the "Hidden" flag.

    /// <summary>Marks exactly <paramref name="ids"/> (ids from an import response) as the native
    /// annots to show on the page; all others are suppressed. Returns false when the page has no
    /// native annots or the set is unchanged.</summary>
    public bool ShowNative(int docId, int pageIndex, IReadOnlyCollection<string> ids)
    {
        // An unknown document, or a page without a native record, reports no change.
        if (!docs.TryGetValue(docId, out var d) || !d.Native.TryGetValue(pageIndex, out var np))
            return false;
        // Requested ids outside this page's native objects are dropped by the filter on the next
        // line.
        var allIds = np.Objs.Values.Select(o => o.Id).ToHashSet();
        var shown = ids.Where(allIds.Contains).ToHashSet();
        // A null Shown means every native annot is shown, so it compares as allIds. For example,
        // with ids {a,b}, Shown null and a request of [a,b,x], shown is {a,b}, which equals
        // allIds, and the call returns false.
        if (shown.SetEquals(np.Shown ?? allIds))
            return false;
        np.Shown = shown;
        // The render pool is told only when the set actually changed.
        pool.SetPresent(docId, PresentOf(d));
        return true;
    }

    /// <summary>Points native annots at their import-time markup ids.</summary>
    private static NativePage? NativePageOf(nint page, List<ImportedSlot> slots)
    {
        // Keyed by annot object number, holding the owning markup id and the flags read at import,
        // so ApplyNative can restore the original flags.
        var objs = new Dictionary<uint, (string Id, int Flags)>();
        var indices = new HashSet<int>();
        // One markup id can own several slots. If any slot of a markup is not native, the whole
        // markup is skipped, so no markup is left partly native.
        foreach (var g in slots.GroupBy(s => s.Id))
        {
            var group = g.ToList();
            if (!group.All(s => s.Native))
                continue;
            var hits = new List<(int Index, uint Obj, int Flags)>();
            foreach (var s in group)
            {
                var a = Pdfium.FPDFPage_GetAnnot(page, s.Index);
                // Breaking here leaves hits shorter than the group, so the count check below
                // discards the whole group.
                if (a == 0)
                    break;
                var obj = Pdfium.EPDFAnnot_GetObjectNumber(a);
                // An annot without a positive object number also shortens hits, which excludes its
                // group.
                if (obj > 0)
                    hits.Add((s.Index, obj, Pdfium.FPDFAnnot_GetFlags(a)));
                Pdfium.FPDFPage_CloseAnnot(a);
            }
            if (hits.Count != group.Count)
                continue;
            foreach (var (index, obj, flags) in hits)
            {
                objs[obj] = (g.Key, flags);
                indices.Add(index);
            }
        }
        // Returns null rather than an empty page when no group qualified.
        return objs.Count > 0 ? new NativePage { Objs = objs, Indices = indices } : null;
    }

    /// <summary>Applies the page's native set (all hidden when <paramref name="hideAll"/>): adds
    /// the Hidden flag to annots the set doesn't include. Cheap when nothing changes.</summary>
    private static void ApplyNative(nint page, NativePage np, bool hideAll = false)
    {
        // Every annot on the page is visited, but only those whose object number is in Objs are
        // touched.
        var n = Pdfium.FPDFPage_GetAnnotCount(page);
        for (var ai = 0; ai < n; ai++)
        {
            var a = Pdfium.FPDFPage_GetAnnot(page, ai);
            if (a == 0)
                continue;
            if (np.Objs.TryGetValue(Pdfium.EPDFAnnot_GetObjectNumber(a), out var o))
            {
                // The ternary wraps the whole || condition, and 2 is the PDF Hidden annotation
                // flag. For example, stored flags 4 give 6 when the annot is hidden and 4 when it
                // is shown, which also clears a Hidden bit set earlier.
                var want = hideAll || np.Shown is not null && !np.Shown.Contains(o.Id)
                    ? o.Flags | 2 : o.Flags;
                // Writing only on a difference keeps repeated calls cheap.
                if (Pdfium.FPDFAnnot_GetFlags(a) != want)
                    Pdfium.FPDFAnnot_SetFlags(a, want);
            }
            Pdfium.FPDFPage_CloseAnnot(a);
        }
    }

    /// <summary>Copies each recognized callout's extra BsiCLAux leader lines from its raw object
    /// in the file into the imported markup.</summary>
    private void ReadCalloutLines(Doc d, List<Markup> markups, Dictionary<string, (int, string)> native)
    {
        // Aux is cleared before any parsing, so the work runs at most once even if it throws.
        if (d.Aux is not { Count: > 0 } aux)
            return;
        d.Aux = null;
        try
        {
            var file = PdfObjects.Of(d.Bytes.Span.ToArray());
            if (file is null)
                return;
            foreach (var (objNum, id, pageIndex) in aux)
            {
                var m = markups.FirstOrDefault(x => x.Id == id);
                // Only callout markups are looked up, and the raw object must be a dictionary.
                var raw = m?.Type == MarkupType.Callout ? file.ValueOf((int)objNum) : null;
                if (m is null || raw is null || !raw.TrimStart().StartsWith("<<", StringComparison.Ordinal))
                    continue;
                var dict = PdfSyntax.Entries(raw.Trim());
                // The CL numbers are joined into text so the main leader line can be recognised
                // below and not added twice.
                var rot = string.Join(" ", NumbersOf(file, dict.GetValueOrDefault("CL")));
                var blob = file.Resolve(dict.GetValueOrDefault(AuxLinesKey));
                // The aux value must resolve to an array of line arrays.
                if (blob is null || !blob.TrimStart().StartsWith('['))
                    continue;
                var others = new List<List<Pt>>();
                foreach (var el in PdfSyntax.ElementsOf(blob.Trim()))
                {
                    var x = NumbersOf(file, el);
                    // A line needs at least four finite numbers, which is two points, and must
                    // differ from the CL line. NaN from a non-number rejects the line.
                    if (x.Count >= 4 && x.All(double.IsFinite) && string.Join(" ", x) != rot)
                        others.Add(Pts(x));
                }
                if (others.Count == 0)
                    continue;
                // Because lines were added, the markup's snapshot is recomputed so the imported
                // slots and the native map match the new geometry.
                FreeText.AddCalloutLines(m, others);
                var snap = Model.Markups.SnapOf(m);
                foreach (var s in d.Imported[pageIndex])
                    if (s.Id == m.Id) s.Snap = snap;
                // Keeps the first tuple item and replaces only the snapshot.
                if (native.TryGetValue(m.Id, out var nat))
                    native[m.Id] = (nat.Item1, snap);
            }
            // Pairs numbers into points, and an odd trailing number is dropped: [1 2 3 4 5] gives
            // (1,2),(3,4).
            static List<Pt> Pts(List<double> v) => [.. Enumerable.Range(0, v.Count / 2).Select(i => new Pt(v[2 * i], v[2 * i + 1]))];
        }
        catch { /* the coarse geometry stands */ }
    }

    /// <summary>The numbers of an array value, direct or referenced, each element resolved; an
    /// element that is not a number reads as NaN, and a value that is not an array gives none.</summary>
    private static List<double> NumbersOf(PdfObjects file, string? value) =>
        file.Resolve(value)?.Trim() is { } a && a.StartsWith('[')
            ? [.. PdfSyntax.ElementsOf(a).Select(e => double.TryParse(file.Resolve(e)?.Trim(), System.Globalization.NumberStyles.Float, Inv, out var n)
                ? n : double.NaN)]
            : [];

    /// <summary>Does the annotation reference the document itself — a GoTo destination or a
    /// local-jump action?</summary>
    private static bool LinksToPage(nint doc, nint a)
    {
        // A Dest entry alone counts as linking inside the document.
        if (Pdfium.FPDFAnnot_HasKey(a, "Dest") != 0)
            return true;
        var l = Pdfium.FPDFAnnot_GetLink(a);
        if (l == 0)
            return false;
        if (Pdfium.FPDFLink_GetDest(doc, l) != 0)
            return true;
        var act = Pdfium.FPDFLink_GetAction(l);
        // Action type 1 is Pdfium's GoTo action.
        return act != 0 && Pdfium.FPDFAction_GetType(act) == 1;
    }

    // ---- Native markup import ---------------------------------------------------------------
    /// <summary>Does the page carry native annots we can convert (not only Links)?</summary>
    private static bool HasImportable(nint doc, int index)
    {
        // Uses the raw annot accessors on the document rather than a loaded page.
        var count = Pdfium.EPDFPage_GetAnnotCountRaw(doc, index);
        for (var i = 0; i < count; i++)
        {
            var a = Pdfium.EPDFPage_GetAnnotRaw(doc, index, i);
            // An annot that cannot be loaded makes the page count as importable.
            if (a == 0)
                return true;
            var sub = Pdfium.FPDFAnnot_GetSubtype(a);
            // A Link only counts when it carries this editor's data string.
            var ok = EditableSubtypes.Contains(sub) && (sub != ST.Link || GetString(a, DataKey).Length > 0);
            Pdfium.FPDFPage_CloseAnnot(a);
            if (ok)
                return true;
        }
        return false;
    }

    /// <summary>Converts the page's native markup annots into editable markup plus their
    /// appearance slots. Annots this editor wrote on an earlier load come back via the
    /// embedded tagged data; anything else converts heuristically and counts as native
    /// when it carries an appearance.</summary>
    private ImportResult ImportAnnots(nint page, int pageIndex, HashSet<string> usedIds, nint doc,
        Dictionary<string, RawImage> imgs)
    {
        var markups = new List<Markup>();
        var calloutAux = new List<(uint Obj, string Id)>();
        var slots = new List<ImportedSlot>();
        PageScale? scale = null;
        var tagged = new Dictionary<string, ImportedSlot>();
        var leaders = new List<(int Index, string Leader, int Subtype)>();
        var pendingReplies = new Dictionary<int, Markup>();
        var replyTo = new Dictionary<int, int>();
        var n = Pdfium.FPDFPage_GetAnnotCount(page);
        // Reply states and reply threads, both keyed by annot index, are read before the main
        // loop.
        var (states, replies) = ReplyThreads(page);
        // Masks the rotation to a quarter-turn count from 0 to 3.
        var rot = Pdfium.FPDFPage_GetRotation(page) & 3;
        for (var i = 0; i < n; i++)
        {
            var a = Pdfium.FPDFPage_GetAnnot(page, i);
            if (a == 0)
                continue;
            try
            {
                var sub = Pdfium.FPDFAnnot_GetSubtype(a);
                // The leader key is read only for subtypes in the FreeText to PolyLine range, and
                // for stamps.
                var leader = sub is >= ST.FreeText and <= ST.PolyLine or ST.Stamp
                    ? GetString(a, LeaderKey) : "";
                // A FreeText or Polygon grouped to a parent through IRT is recorded by index for
                // the cloud-callout merge after the loop.
                if ((sub == ST.FreeText || sub == ST.Polygon)
                    && GetString(a, "RT") == "Group" && Pdfium.FPDFAnnot_HasKey(a, "IRT") != 0)
                {
                    var parent = Pdfium.FPDFAnnot_GetLinkedAnnot(a, "IRT");
                    if (parent != 0)
                    {
                        var pi = Pdfium.FPDFPage_GetAnnotIndex(page, parent);
                        if (pi >= 0)
                            replyTo[i] = pi;
                        Pdfium.FPDFPage_CloseAnnot(parent);
                    }
                }
                // Leader annots are deferred and never imported in this loop, even when their
                // subtype is editable.
                if (leader.Length > 0)
                {
                    leaders.Add((i, leader, sub));
                    continue;
                }
                if (!EditableSubtypes.Contains(sub))
                    continue;
                var data = GetString(a, DataKey);
                Markup? m = null;
                var writeOnly = false;
                PageScale? fileScale = null;
                if (data.Length > 0)
                {
                    try
                    {
                        using var j = JsonDocument.Parse(data);
                        m = j.RootElement.TryGetProperty("markup", out var mj) ? Sanitize.Markup(mj, pageIndex) : null;
                        fileScale = j.RootElement.TryGetProperty("scale", out var sj) ? Sanitize.Scale(sj) : null;
                        if (m is not null)
                        {
                            if (m.Type == MarkupType.Image && m.ImageId is not null && sub == ST.Stamp
                                && !imgs.ContainsKey(m.ImageId))
                            {
                                if (ReadStampImage(doc, page, a) is { } stampImg)
                                    imgs[m.ImageId] = stampImg;
                            }
                            var written = j.RootElement.TryGetProperty("w", out var wj) ? Written.Valid(wj) : null;
                            // Without a valid "w" entry, stored values come from LegacyWritten,
                            // and Reconcile is told they are legacy.
                            if ((written ?? LegacyWritten(m, fileScale ?? m.Scale ?? EngineTypes.NoScale, imgs)) is { } stored)
                                (m, writeOnly) = Reconcile(a, sub, pageIndex, m, stored, written is null);
                        }
                        // The first annot that carries a file scale sets the page scale.
                        scale ??= fileScale;
                    }
                    catch { /* fall through to heuristic */ }
                }
                // readOnly is true exactly when the tagged data produced a markup.
                var readOnly = m is not null;
                // A generic read is round-tripped through JSON into Sanitize, so it goes through
                // the same validation as tagged data.
                m ??= ReadGeneric(a, sub, pageIndex) is { } g ? Sanitize.Markup(JsonDocument.Parse(Json.Write(g)).RootElement, pageIndex) : null;
                var repaired = false;
                // Fills in a missing text-box rotation. A tagged FreeText whose saved rotation
                // differs from the wanted one keeps the saved rotation. Otherwise a tagged markup
                // takes the page rotation and is flagged repaired if its saved rotation differs
                // from that. A generic markup takes the saved rotation.
                if (m is not null && m.Type.HasTextBox())
                {
                    if (m.Rot is null)
                    {
                        var saved = sub == ST.FreeText ? RotateOf(a) : 0;
                        var wanted = m.Type == MarkupType.Text ? rot : 0;
                        if (readOnly && sub == ST.FreeText && saved != wanted)
                            m.Rot = saved;
                        else
                        {
                            m.Rot = readOnly ? rot : saved;
                            repaired = readOnly && sub == ST.FreeText && saved != rot;
                        }
                    }
                    else if (readOnly && sub == ST.FreeText && m.Type.HasTextBox() && RotateOf(a) != m.Rot)
                        m.Rot = RotateOf(a);
                }
                if (m is not null && states.TryGetValue(i, out var state))
                {
                    m.Status = state.Item1;
                    // The author is kept only when a status exists and the name is non-empty.
                    m.StatusBy = state.Item1.HasValue && state.Item2.Length > 0 ? state.Item2 : null;
                }
                if (m is not null)
                {
                    // Replies are sorted by their date strings compared ordinally, and an empty
                    // thread is stored as null.
                    var thread = replies.TryGetValue(i, out var rs) ? rs.OrderBy(r => r.Date, StringComparer.Ordinal).ToList() : [];
                    m.Replies = thread.Count > 0 ? thread : null;
                }
                // A stamp must resolve to an image, except tagged markups of the other kinds a
                // stamp carries (stamps, counts, tables). Tables from any other subtype are dropped.
                if (m is not null && sub == ST.Stamp &&
                    !(readOnly && m.Type is not MarkupType.Image))
                {
                    // The image comes from the shared cache or from the stamp itself, and when
                    // neither gives one the markup is dropped.
                    var img = m.Type == MarkupType.Image && m.ImageId is not null
                        ? imgs.GetValueOrDefault(m.ImageId) ?? ReadStampImage(doc, page, a) : null;
                    if (img is not null && m.ImageId is not null)
                        imgs[m.ImageId] = img;
                    else
                        m = null;
                }
                else if (m is not null && sub != ST.Stamp &&
                         m.Type is MarkupType.Table)
                    m = null;
                if (m is not null)
                {
                    var priorId = m.Id;
                    // An id already used elsewhere gets a fresh one. priorId keeps the file's id
                    // so leaders that name it still find the slot through tagged.
                    if (usedIds.Contains(m.Id))
                        m.Id = Model.Markups.NewId();
                    // Only generic callouts that carry the aux-lines key are queued for
                    // ReadCalloutLines.
                    if (!readOnly && sub == ST.FreeText && m.Type == MarkupType.Callout && Pdfium.FPDFAnnot_HasKey(a, AuxLinesKey) != 0)
                    {
                        var objNum = Pdfium.EPDFAnnot_GetObjectNumber(a);
                        if (objNum > 0)
                            calloutAux.Add((objNum, m.Id));
                    }
                    var sourceChanged = readOnly && m.Type.HasTextBox() && m.Style.Fill is null && m.Style.Opacity < 1 && OpacityOf(a) < 1;
                    // The appearance stream is checked with PdfSyntax.HasExponent, which is one of
                    // the conditions that set Rewrite.
                    var hasBlendMode = readOnly && PdfSyntax.HasExponent(GetAP(a));
                    var drawsOpenLine = readOnly && Model.Markups.LineEndTypes.Contains(m.Type)
                        && Model.Markups.LineEnds(m.Type, m.Style).Any(Model.Markups.ClosedEnds.Contains) && sub == ST.Line
                        && ReadColor(a, 1) is null;
                    var slot = new ImportedSlot
                    {
                        Index = i, Id = m.Id, Snap = Model.Markups.SnapOf(m),
                        Rewrite = writeOnly || repaired || sourceChanged || hasBlendMode ||
                                  (readOnly && m.Type is MarkupType.Stamp) ||
                                  drawsOpenLine,
                        Native = !readOnly && HasAppearance(a),
                    };
                    usedIds.Add(m.Id);
                    markups.Add(m);
                    // Only generic imports are candidates for the cloud-callout merge.
                    if (!readOnly)
                        pendingReplies[i] = m;
                    slots.Add(slot);
                    // TryAdd keeps the first slot for each file id.
                    tagged.TryAdd(priorId, slot);
                }
            }
            catch { /* skip unreadable annots */ }
            finally { Pdfium.FPDFPage_CloseAnnot(a); }
        }
        // A cloudy polygon grouped with a callout becomes one cloud callout.
        foreach (var (from, to) in replyTo)
        {
            // The pair is oriented so the container is the polygon side. For example, replyTo[5]=2
            // with index 5 a polygon gives container 5 and child 2, and otherwise the two are
            // swapped.
            var (container, child) = pendingReplies.GetValueOrDefault(from)?.Type == MarkupType.Polygon ? (from, to) : (to, from);
            var host = pendingReplies.GetValueOrDefault(container);
            var reply = pendingReplies.GetValueOrDefault(child);
            // Merging needs a cloudy host, a callout reply and two distinct markups.
            if (host is not { Cloudy: > 0 } || reply?.Type != MarkupType.Callout || host.Id == reply.Id)
                continue;
            var ap = Pdfium.FPDFPage_GetAnnot(page, child);
            // The callout's leader points are read straight from its annot.
            var pts = ap != 0 ? CalloutLine(ap) : new List<Pt>();
            if (ap != 0)
                Pdfium.FPDFPage_CloseAnnot(ap);
            Markup? cloud;
            try
            {
                cloud = Model.Markups.CloudCalloutOf(host, reply, pts);
            }
            catch
            {
                continue;
            }
            if (cloud is null)
                continue;
            // Removing both entries keeps a later pairing from merging them again.
            pendingReplies.Remove(container);
            pendingReplies.Remove(child);
            markups[markups.IndexOf(host)] = cloud;
            markups.Remove(reply);
            var snap = Model.Markups.SnapOf(cloud);
            // The slots of both source markups now point to the cloud and its snapshot.
            foreach (var s in slots)
                if (s.Id == host.Id || s.Id == reply.Id)
                    { s.Id = cloud.Id; s.Snap = snap; }
        }
        foreach (var (idx, leader, sub) in leaders)
        {
            // A leader naming a tagged markup's file id joins that markup as an extra slot at this
            // index, instead of creating a markup of its own.
            if (tagged.TryGetValue(leader, out var match))
            {
                slots.Add(match.With(idx));
                continue;
            }
            var lp = Pdfium.FPDFPage_GetAnnot(page, idx);
            if (lp == 0)
                continue;
            try
            {
                // Otherwise the leader is converted on its own, in the same way as a generic
                // import.
                if (ReadGeneric(lp, sub, pageIndex) is not { } g)
                {
                    continue;
                }
                var ld = Sanitize.Markup(JsonDocument.Parse(Json.Write(g)).RootElement, pageIndex);
                if (ld is not null)
                {
                    if (usedIds.Contains(ld.Id))
                        ld.Id = Model.Markups.NewId();
                    usedIds.Add(ld.Id);
                    markups.Add(ld);
                    // The slot is native exactly when the leader annot has an appearance.
                    slots.Add(new ImportedSlot { Index = idx, Id = ld.Id, Snap = Model.Markups.SnapOf(ld), Native = HasAppearance(lp) });
                }
            }
            catch { }
            finally { Pdfium.FPDFPage_CloseAnnot(lp); }
        }
        return new ImportResult(markups, scale, slots, calloutAux);
    }
}
