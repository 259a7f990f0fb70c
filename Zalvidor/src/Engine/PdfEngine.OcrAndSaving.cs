using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Zalvidor.Model;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    // ===== OCR =====

    // Replaces one page's recognised text
    public void SetOcr(int docId, int pageIndex, IReadOnlyList<OcrText>? lines, byte[]? font)
    {
        var d = Get(docId);
        var pg = Pdfium.FPDF_LoadPage(d.Ptr, pageIndex);
        if (pg == 0) throw new InvalidOperationException("The page could not be read");
        try
        {
            var orig = d.OcrOrig.GetValueOrDefault(pageIndex);

            // Nothing to remove and nothing to add
            if (lines is null && orig is null) return;

            // A null orig means this page has not been changed yet, so its own OCR objects are
            // still on it.
            if (orig is null)
            {
                // The page's own OCR objects: remember them so they can be put
                // back, then remove them
                var added = new List<IntPtr>();
                int n = Pdfium.FPDFPage_CountObjects(pg);
                for (int i = 0; i < n; i++)
                {
                    var o = Pdfium.FPDFPage_GetObject(pg, i);
                    if (o == 0 || !Marked(o, EngineTypes.OcrMark)) continue;
                    added.Add(o);
                }
                // Objects are removed only after the scan. Taking one off while counting through
                // the page would shift the indices still to be read.
                foreach (var o in added) Pdfium.FPDFPage_RemoveObject(pg, o);
                // The list is stored even when empty. Later calls then take the other branch and
                // never mistake OCR written here for the page's own.
                d.OcrOrig[pageIndex] = added;
                if (added.Count > 0) Pdfium.FPDFPage_GenerateContent(pg);
            }
            else
                StripMarked(pg, EngineTypes.OcrMark);

            if (lines is null)
            {
                // Back the way it was
                foreach (var o in d.OcrOrig[pageIndex]) Pdfium.FPDFPage_InsertObject(pg, o);
                // Dropping the entry matters twice over. The objects are back on the page, so
                // CloseOcr must no longer destroy them. The page also counts as untouched on the
                // next call.
                d.OcrOrig.Remove(pageIndex);
                Pdfium.FPDFPage_GenerateContent(pg);
                return;
            }

            // An empty list leaves the page with no OCR text. The page's own objects stay kept, so
            // a later call with null can put them back.
            if (lines.Count == 0) return;

            // The fonts are loaded once per document and kept on it until CloseOcr frees them.
            if (d.OcrHelv == 0) d.OcrHelv = Pdfium.FPDFText_LoadStandardFont(d.Ptr, "Helvetica");
            // A custom font is loaded only the first time bytes are given, and later bytes are
            // ignored while it stays loaded. Without one, the handle passed on is zero.
            if (d.OcrFont.Font == 0 && font is not null) d.OcrFont = LoadFontInto(d.Ptr, font);
            WriteOcr(d.Ptr, pg, lines, d.OcrHelv, d.OcrFont.Font);
        }
        finally { Pdfium.FPDF_ClosePage(pg); }
    }

    // How much of a page's text is genuine: the visible glyphs under no OCR mark
    // are counted, and whether any glyph is under the mark is noted. The page is
    // loaded as it is shown.
    public PageTextKind TextKind(int docId, int pageIndex)
    {
        var pg = Pdfium.FPDF_LoadPage(Shown(Get(docId), pageIndex), pageIndex);
        var tp = Pdfium.FPDFText_LoadPage(pg);
        try
        {
            // Many glyphs share one text object, so the mark is looked up once per object.
            var under = new Dictionary<IntPtr, bool>();
            int real = 0;
            bool sure = false;
            int n = Pdfium.FPDFText_CountChars(tp);
            for (int i = 0; i < n; i++)
            {
                uint c = Pdfium.FPDFText_GetUnicode(tp, i);
                // Zero, surrogate values and numbers past the Unicode range are skipped before the
                // conversion below, which throws on them.
                if (c is 0 or (>= 0xD800 and <= 0xDFFF) or > 0x10FFFF) continue;
                if (string.IsNullOrWhiteSpace(char.ConvertFromUtf32((int)c))) continue;
                var text = Pdfium.FPDFText_GetTextObject(tp, i);
                if (!under.TryGetValue(text, out var mine))
                    under[text] = mine = text != 0 && Marked(text, EngineTypes.OcrMark);
                if (mine) sure = true; else real++;
            }
            return new(real, sure);
        }
        finally
        {
            Pdfium.FPDFText_ClosePage(tp);
            Pdfium.FPDF_ClosePage(pg);
        }
    }

    // Frees the page objects kept to restore a page's OCR text, and the OCR fonts
    private static unsafe void CloseOcr(Doc d)
    {
        // Only objects still off any page are held here. SetOcr removes the entry when it puts
        // objects back, so none is destroyed twice.
        foreach (var list in d.OcrOrig.Values)
            foreach (var o in list) Pdfium.FPDFPageObj_Destroy(o);
        d.OcrOrig.Clear();
        if (d.OcrHelv != 0) { Pdfium.FPDFFont_Close(d.OcrHelv); d.OcrHelv = 0; }
        if (d.OcrFont.Font != 0)
        {
            Pdfium.FPDFFont_Close(d.OcrFont.Font);
            NativeMemory.Free((void*)d.OcrFont.Bytes);
            // Resetting the handles makes a second call do nothing.
            d.OcrFont = default;
        }
    }

    // The font an OCR line is drawn in, loaded into the current document once
    // and reused after
    private IntPtr OcrFontFor(byte[] bytes)
    {
        if (fontHandles.TryGetValue(" ocr", out var f)) return f.Font;
        var l = LoadFontInto(curDoc, bytes);
        // Only a successful load is cached, so a failed one is tried again on the next call. Once
        // cached, later bytes are ignored.
        if (l.Font != 0) fontHandles[" ocr"] = l;
        return l.Font;
    }

    public OpenResult Blank(double width, double height)
    {
        var native = Pdfium.FPDF_CreateNewDocument();
        try
        {
            // The page is closed at once. Only the written bytes are opened, so the native
            // document can be closed afterwards.
            Pdfium.FPDF_ClosePage(Pdfium.FPDFPage_New(native, 0, width, height));
            return Open(WriteDoc(native), true, true);
        }
        finally { Pdfium.FPDF_CloseDocument(native); }
    }

    // The annotations of a page that are taken off a copy of it: those the
    // document imported from elsewhere, form fields, and links that point at a
    // page. The fields and links are counted for the result-notice.
    private static (List<int> Remove, Dropped Tally) LeftBehind(Doc d, IntPtr page, int index)
    {
        int n = Pdfium.FPDFPage_GetAnnotCount(page);
        // Annotations the document brought in from elsewhere
        var imported = (index < d.Imported.Count ? d.Imported[index] : new List<ImportedSlot>())
            .Select(s => s.Index)
            .ToHashSet();
        // The annotations to take off, in ascending index order.
        var remove = new List<int>();
        int fields = 0, links = 0;
        for (int i = 0; i < n; i++)
        {
            var annot = Pdfium.FPDFPage_GetAnnot(page, i);
            if (annot == 0) continue;
            int subtype = Pdfium.FPDFAnnot_GetSubtype(annot);
            // The imported check comes first, so an imported field or link is taken off but not
            // counted. Subtype 20 is a form widget and 2 a link, as PDFium numbers them.
            if (imported.Contains(i))
                remove.Add(i);
            else if (subtype == 20)
            {
                fields++;
                remove.Add(i);
            }
            else if (subtype == 2 && LinksToPage(d.Ptr, annot))
            {
                links++;
                remove.Add(i);
            }
            // Every handle is closed, whichever branch it went through.
            Pdfium.FPDFPage_CloseAnnot(annot);
        }
        return (remove, new(fields, links));
    }

    // Pages copied out of a document as it was first read into a new one.
    // Imported annotations, form fields and links to pages are taken off the
    // copies, and the fields and links are reported.
    public unsafe (OpenResult Opened, Dropped Dropped) CopiedPages(int docId, IReadOnlyList<int> indices)
    {
        var d = Get(docId);
        var native = Pdfium.FPDF_CreateNewDocument();
        try
        {
            var idx = indices.ToArray();
            // Pages come from the document as first read, not as shown.
            var src = PristineOf(d);
            fixed (int* ip = idx)
                if (Pdfium.FPDF_ImportPagesByIndex(native, src, ip, (uint)idx.Length, 0) == 0)
                    throw new InvalidOperationException("Could not copy the pages");

            int fields = 0, links = 0;
            for (int i = 0; i < idx.Length; i++)
            {
                // Page i of the new document is the copy of idx[i], so annotations are read on the
                // source page.
                var page = Pdfium.FPDF_LoadPage(src, idx[i]);
                if (page == 0) continue;
                var (remove, drop) = LeftBehind(d, page, idx[i]);
                Pdfium.FPDF_ClosePage(page);
                fields += drop.Fields;
                links += drop.Links;
                // A page with nothing to take off is not loaded again.
                if (remove.Count == 0) continue;

                var p = Pdfium.FPDF_LoadPage(native, i);
                if (p == 0) continue;
                // The indices were found on the source page and are used on the copy as they
                // stand.
                RemoveAnnots(p, remove, null);
                Pdfium.FPDF_ClosePage(p);
            }
            // The header and footer settings go with the pages
            var hf = GetMeta(src, EngineTypes.HfKey);
            if (hf != null && hf.Length > 0) SetMeta(native, EngineTypes.HfKey, hf);

            return (Open(WriteDoc(native), true, false), new(fields, links));
        }
        finally { Pdfium.FPDF_CloseDocument(native); }
    }

    // Pages copied out of their documents one after another onto pages of the
    // same size, each centred: scaled to fit whole when fit is set, otherwise
    // kept at its size and cut at the page's edges. The move each page took is
    // returned with the result.
    // Imported annotations, fields and links are taken off first, as for the
    // other copies.
    public unsafe (OpenResult Opened, List<double[]> Moves, Dropped Dropped) ResizedPages(
        IReadOnlyList<(int Doc, int Page)> reqs, double width, double height, bool fit)
    {
        var native = Pdfium.FPDF_CreateNewDocument();
        var moves = new List<double[]>();
        int fields = 0, links = 0;
        try
        {
            for (int n = 0; n < reqs.Count; n++)
            {
                var d = Get(reqs[n].Doc);
                int i = reqs[n].Page;
                var src = Shown(d, i);
                var pg = Pdfium.FPDF_LoadPage(src, i);
                if (pg == 0)
                    throw new InvalidOperationException($"Page {n + 1} could not be copied");
                // The annotations to take off are found on the source page before it is copied.
                var (remove, drop) = LeftBehind(d, pg, i);
                Pdfium.FPDF_ClosePage(pg);
                fields += drop.Fields;
                links += drop.Links;

                // The copy goes in at position n, so page n of the new document always matches
                // request n, and the moves list lines up with it.
                if (Pdfium.FPDF_ImportPagesByIndex(native, src, &i, 1, n) == 0)
                    throw new InvalidOperationException($"Page {n + 1} could not be copied");
                var page = Pdfium.FPDF_LoadPage(native, n);
                if (page == 0)
                    throw new InvalidOperationException($"Page {n + 1} could not be copied");
                try
                {
                    RemoveAnnots(page, remove, null);
                    if (d.HfOff) StripHeaderFooter(page);

                    // A crop or a turn shows the page's own box; scaling the
                    // visible part, centred, fills the frame
                    int rotation = Pdfium.FPDFPage_GetRotation(page);
                    Pdfium.FS_RECTF cb;
                    Pdfium.FPDF_GetPageBoundingBox(page, &cb);
                    double sl = cb.Left, st = cb.Top, sr = cb.Right, sb = cb.Bottom;
                    // A turned page takes the frame turned, so it shows the size
                    // asked for
                    (double w, double h) = rotation is 1 or 3 ? (height, width) : (width, height);
                    double bw = sr - sl, bh = st - sb;
                    // Without fit the page keeps its size and is only centred
                    double zoom = fit && bw > 0 && bh > 0 ? Math.Min(w / bw, h / bh) : 1;
                    // Subtracting the scaled left and bottom edges also centres a box that does
                    // not start at the origin.
                    double tx = (w - bw * zoom) / 2 - sl * zoom;
                    double ty = (h - bh * zoom) / 2 - sb * zoom;

                    var mtx = new Pdfium.FS_MATRIX { A = (float)zoom, B = 0, C = 0, D = (float)zoom, E = (float)tx, F = (float)ty };
                    // The clip is the box after the move, so content drawn outside it is cut.
                    var clip = new Pdfium.FS_RECTF
                    {
                        Left = (float)(sl * zoom + tx), Top = (float)(st * zoom + ty),
                        Right = (float)(sr * zoom + tx), Bottom = (float)(sb * zoom + ty),
                    };
                    if (Pdfium.FPDFPage_CountObjects(page) > 0 &&
                        Pdfium.FPDFPage_TransFormWithClip(page, &mtx, &clip) == 0)
                        throw new InvalidOperationException($"Page {n + 1} could not be resized");

                    // Annotations take the same move
                    Pdfium.FPDFPage_TransformAnnots(page, zoom, 0, 0, zoom, tx, ty);
                    // Every box is set to the frame at the origin, which is what the move above
                    // was worked out for.
                    Pdfium.FPDFPage_SetMediaBox(page, 0, 0, (float)w, (float)h);
                    Pdfium.FPDFPage_SetCropBox(page, 0, 0, (float)w, (float)h);
                    float bl, bb, br, bt;
                    // The trim, bleed and art boxes are reset only where the page already has one,
                    // so none is added.
                    if (Pdfium.FPDFPage_GetTrimBox(page, &bl, &bb, &br, &bt) != 0)
                        Pdfium.FPDFPage_SetTrimBox(page, 0, 0, (float)w, (float)h);
                    if (Pdfium.FPDFPage_GetBleedBox(page, &bl, &bb, &br, &bt) != 0)
                        Pdfium.FPDFPage_SetBleedBox(page, 0, 0, (float)w, (float)h);
                    if (Pdfium.FPDFPage_GetArtBox(page, &bl, &bb, &br, &bt) != 0)
                        Pdfium.FPDFPage_SetArtBox(page, 0, 0, (float)w, (float)h);
                    // The move the page took
                    moves.Add([zoom, tx, ty]);
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
            return (Open(WriteDoc(native), true, true), moves, new(fields, links));
        }
        finally { Pdfium.FPDF_CloseDocument(native); }
    }

    // ===== PDF assembly =====

    // A document of image pages, each exactly as big as its picture at its
    // resolution - for making a PDF out of scans and other whole-page pictures
    public unsafe byte[] PicturesPdf(IReadOnlyList<PictureSource> pictures)
    {
        var native = Pdfium.FPDF_CreateNewDocument();
        try
        {
            for (int i = 0; i < pictures.Count; i++)
            {
                var pic = pictures[i];
                var obj = Pdfium.FPDFPageObj_NewImageObj(native);

                int set;
                fixed (byte* pb = pic.Bytes)
                    set = pic.Jpeg
                        ? Pdfium.EPDFImageObj_SetJpeg(null, 0, obj, pb, (uint)pic.Bytes.Length)
                        : Pdfium.EPDFImageObj_SetPng(null, 0, obj, pb, (uint)pic.Bytes.Length);
                uint w = 0, h = 0;
                // The image object is not on a page yet, so it is destroyed here or it would be
                // left over.
                if (set == 0 || Pdfium.FPDFImageObj_GetImagePixelSize(obj, &w, &h) == 0 || w == 0 || h == 0)
                {
                    Pdfium.FPDFPageObj_Destroy(obj);
                    throw new InvalidOperationException($"Picture {i + 1} could not be read");
                }

                // Points per pixel; a picture with no resolution is taken at 96 dpi
                double point = 72.0 / (pic.Dpi > 0 ? pic.Dpi : 96);
                double width = w * point, height = h * point;
                var page = Pdfium.FPDFPage_New(native, i, width, height);
                // An image is drawn into the unit square, so this matrix stretches it over the
                // whole page.
                Pdfium.FPDFImageObj_SetMatrix(obj, width, 0, 0, height, 0, 0);
                Pdfium.FPDFPage_InsertObject(page, obj);
                Pdfium.FPDFPage_GenerateContent(page);
                Pdfium.FPDF_ClosePage(page);
            }
            return WriteDoc(native);
        }
        finally { Pdfium.FPDF_CloseDocument(native); }
    }

    // ===== Splitting, saving and producing a PDF file =====

    // One PDF per group of pages, from a single build and with the same changes
    // as a save; groups keep the order they were given in
    public unsafe List<byte[]> Split(int docId, SaveRequest req, IReadOnlyList<IReadOnlyList<int>> groups)
    {
        // Every group copies from this one build, so each file shows the same changes.
        var (native, buf, _, _) = BuildDoc(docId, req);
        try
        {
            var slots = new List<byte[]>();
            for (int i = 0; i < groups.Count; i++)
            {
                var doc = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    var idx = groups[i].ToArray();
                    fixed (int* p = idx)
                        if (Pdfium.FPDF_ImportPagesByIndex(doc, native, p, (uint)idx.Length, 0) == 0)
                            throw new InvalidOperationException($"Could not copy the pages of file {i + 1}");

                    // Scales follow their pages into the new document, the way
                    // annotations do when the copy is made
                    var taken = idx.Select((src, j) => (Src: src, Out: j))
                        .Where(x => req.Scales.ContainsKey(x.Src))
                        .ToDictionary(x => x.Out.ToString(), x => req.Scales[x.Src]);
                    // Scales are rekeyed by position in the new file. In group [4, 7], a scale on
                    // page 7 is written under "1".
                    if (taken.Count > 0)
                        SetMeta(doc, EngineTypes.ScalesKey, Json.Write(taken));
                    if (req.Layers.Count > 0)
                        SetMeta(doc, EngineTypes.LayersKey, Json.Write(req.Layers));
                    // Labels are picked by built-document page. A page past the end of the list
                    // gets none.
                    slots.Add(Labelled(PdfPost.WithSpecRd(WriteDoc(doc), calloutsWritten),
                        req.Labels is { } labels ? idx.Select(k => k < labels.Count ? labels[k] : null).ToList() : null));
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            return slots;
        }
        finally { buf.CloseDocument(native); }
    }

    // The same build and changes as a save, but only the pages chosen are kept.
    // The whole-document post-passes do not run on a part of a document.
    public unsafe byte[] Extract(int docId, SaveRequest req, IReadOnlyList<int> indices)
    {
        var (native, buf, _, _) = BuildDoc(docId, req);
        try
        {
            var doc = Pdfium.FPDF_CreateNewDocument();
            try
            {
                var idx = indices.ToArray();
                fixed (int* p = idx)
                    if (Pdfium.FPDF_ImportPagesByIndex(doc, native, p, (uint)idx.Length, 0) == 0)
                        throw new InvalidOperationException("Could not copy the pages");
                // Picked pages keep their scales and layers, carried the way
                // annotations are when the copy is made
                var taken = idx.Select((src, j) => (Src: src, Out: j))
                    .Where(x => req.Scales.ContainsKey(x.Src))
                    .ToDictionary(x => x.Out.ToString(), x => req.Scales[x.Src]);
                if (taken.Count > 0)
                    SetMeta(doc, EngineTypes.ScalesKey, Json.Write(taken));
                if (req.Layers.Count > 0)
                    SetMeta(doc, EngineTypes.LayersKey, Json.Write(req.Layers));
                return Labelled(PdfPost.WithSpecRd(WriteDoc(doc), calloutsWritten),
                    req.Labels is { } labels ? idx.Select(k => k < labels.Count ? labels[k] : null).ToList() : null);
            }
            finally { Pdfium.FPDF_CloseDocument(doc); }
        }
        finally { buf.CloseDocument(native); }
    }

    // The document with the changes applied and the pages given (all of them
    // when none are) flattened, their annotations and fields drawn into the
    // page. With only set, just the pages given are kept.
    public unsafe byte[] Flatten(int docId, SaveRequest req, IReadOnlyList<int>? indices, bool only = false)
    {
        var (native, buf, _, moves) = BuildDoc(docId, req);
        try
        {
            int count = Pdfium.FPDF_GetPageCount(native);
            // Distinct keeps a page given twice from being flattened twice, and pages out of range
            // are skipped.
            foreach (int p in (indices ?? Enumerable.Range(0, count).ToList()).Distinct())
            {
                if (p < 0 || p >= count) continue;
                var pg = Pdfium.FPDF_LoadPage(native, p);
                if (pg == 0) continue;
                // Flag 1 flattens for print.
                Pdfium.FPDFPage_Flatten(pg, 1);
                Pdfium.FPDF_ClosePage(pg);
            }
            // Without indices, only has no effect and the whole document is returned.
            if (only && indices is not null)
            {
                // Only the chosen pages, in the order chosen
                var idx = indices.Where(i => i >= 0 && i < count).ToArray();
                var doc = Pdfium.FPDF_CreateNewDocument();
                try
                {
                    fixed (int* p = idx)
                        if (idx.Length == 0 || Pdfium.FPDF_ImportPagesByIndex
                            (doc, native, p, (uint)idx.Length, 0) == 0)
                            throw new InvalidOperationException("Could not copy the pages");
                    return Labelled(
                        PdfPost.WithoutLostFields(WriteDoc(doc)),
                        req.Labels is { } labels
                            ? idx.Select(i => i < labels.Count ? labels[i] : null).ToList() : null);
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
            return Labelled(
                PdfPost.WithStandIns(
                    PdfPost.WithoutLostFields(WriteDoc(native)), moves),
                req.Labels);
        }
        finally { buf.CloseDocument(native); }
    }

    public byte[] Save(int docId, SaveRequest req)
    {
        var (native, buf, _, moves) = BuildDoc(docId, req);
        try
        {
            var bytes = PdfPost.WithSpecRd(WriteDoc(native), calloutsWritten);
            return Labelled(
                PdfPost.WithStandIns(PdfPost.WithoutLostFields(bytes), moves),
                req.Labels);
        }
        finally { buf.CloseDocument(native); }
    }

    // The document with everything a save carries: the pages in their order and turns, from
    // whichever document each comes, the markups written as annotations, redactions, OCR text,
    // header and footer, bookmarks and the stored settings. The caller writes it out and closes
    // it through buf. Owned tells that a page of the document's own was left out, so form fields
    // may have lost their widgets; moves point the pages that stand in for pages of its own at
    // them.
    private unsafe (nint Native, NativeBuffer Buf, bool Owned, List<PageMove> Moves) BuildDoc(int docId, SaveRequest req)
    {
        var d = Get(docId);
        // An edited copy holds the whole file with the text edits in it.
        var buf = d.Edited?.Buf ?? d.Bytes;
        var native = buf.OpenDocument(out var error);
        if (native == 0) throw new InvalidOperationException($"PDFium could not open the file (error {error})");
        CloseFonts();
        (curDoc, images, fonts) = (native, req.Images, new(req.Fonts));
        calloutsWritten.Clear();
        try
        {
            int own = Pdfium.FPDF_GetPageCount(native), count = req.Pages.Count;
            var order = new int[count];
            var kept = new HashSet<int>();
            for (int k = 0; k < count; k++)
            {
                var p = req.Pages[k];
                // A page of the document's own is used in place the first time; any other page, or
                // a repeat, is copied in at the end.
                if (p.DocId == docId && p.Index < own && kept.Add(p.Index)) { order[k] = p.Index; continue; }
                int ix = p.Index, at = Pdfium.FPDF_GetPageCount(native);
                if (Pdfium.FPDF_ImportPagesByIndex(native, Shown(Get(p.DocId), ix), &ix, 1, at) == 0)
                    throw new InvalidOperationException($"Page {k + 1} could not be copied");
                order[k] = at;
            }
            // The pages that stand-ins take the place of, read before anything moves.
            var was = req.Pages.Select(p => p.Was is { } w && w.Src == docId && w.Index < own
                ? Pdfium.EPDFDoc_GetPageObjectNumberByIndex(native, w.Index) : 0u).ToArray();
            fixed (int* o = order)
                if (count > 0 && Pdfium.FPDF_MovePages(native, o, (uint)count, 0) == 0)
                    throw new InvalidOperationException("The pages could not be put in order");
            for (int i = Pdfium.FPDF_GetPageCount(native) - 1; i >= count; i--) Pdfium.FPDFPage_Delete(native, i);
            var moves = new List<PageMove>();
            for (int k = 0; k < count; k++)
            {
                var p = req.Pages[k];
                var src = Get(p.DocId);
                uint to = was[k] != 0 ? Pdfium.EPDFDoc_GetPageObjectNumberByIndex(native, k) : 0u;
                if (was[k] != 0 && to != 0 && to != was[k]) moves.Add(new PageMove((int)was[k], (int)to, p.Was!.Map));
                var page = Pdfium.FPDF_LoadPage(native, k);
                if (page == 0) throw new InvalidOperationException($"Page {k + 1} could not be read");
                try
                {
                    var onPage = req.Markups.Where(m => m.Page == k).ToList();
                    var unchanged = new HashSet<string>();
                    if (order[k] < own)
                    {
                        // An annotation read in as a markup stays as it is while the markup is
                        // unchanged and needs no rewrite; a measurement is rewritten, since the
                        // scale may have changed under it. Every other one gives way to its markup.
                        var slots = d.Imported.ElementAtOrDefault(p.Index) ?? [];
                        foreach (var g in slots.GroupBy(s => s.Id))
                            if (!g.Any(s => s.Rewrite) && onPage.Find(m => m.Id == g.Key) is { } m
                                && Model.Markups.SnapOf(m) == g.First().Snap && Measure.MeasurementOf(m, EngineTypes.NoScale).Length == 0)
                                unchanged.Add(g.Key);
                        RemoveAnnots(page, slots.Where(s => !unchanged.Contains(s.Id)).Select(s => s.Index).ToList());
                    }
                    else RemoveAnnots(page, LeftBehind(src, page, p.Index).Remove);
                    if (src.HfOff) StripHeaderFooter(page);
                    if (p.Rotate % 4 != 0) Pdfium.FPDFPage_SetRotation(page, ((Pdfium.FPDFPage_GetRotation(page) + p.Rotate) % 4 + 4) % 4);
                    foreach (var r in req.Redactions ?? []) if (r.Page == k && r.Redact is { Count: > 0 } rd) RedactText(page, Model.Markups.Bbox(rd));
                    if (req.Ocr?.FirstOrDefault(o => o.DocId == p.DocId && o.Index == p.Index) is { } ocr)
                    {
                        StripMarked(page, EngineTypes.OcrMark);
                        WriteOcr(native, page, ocr.Lines, StandardFont("Helvetica"), req.OcrFont is { } of ? OcrFontFor(of) : 0);
                    }
                    // From and To count pages from 1, and a To of 0 runs to the last page.
                    if (req.HeaderFooter is { } hf && k + 1 >= hf.From && (hf.To == 0 || k + 1 <= hf.To))
                        WriteHeaderFooter(native, page, k, count, hf, req.FileName);
                    var pageScale = req.Scales.GetValueOrDefault(k) ?? req.DefaultScale;
                    foreach (var m in onPage.Where(m => !unchanged.Contains(m.Id)))
                    {
                        // A viewport's scale measures what lies in it, and is not stored as the page's.
                        var vp = Measure.ViewportAt(req.Viewports ?? [], k, m.Points.Count > 0 ? m.Points[0] : null)?.Scale;
                        WriteAnnot(page, m, vp ?? pageScale, null, null, vp is null);
                        WriteMeasureLabels(page, m, vp ?? pageScale);
                    }
                }
                finally { Pdfium.FPDF_ClosePage(page); }
            }
            if (req.Bookmarks is not null) WriteOutline(native, req.Bookmarks);
            // Written even when empty, so settings the file had before do not come back.
            SetMeta(native, EngineTypes.ScalesKey, Json.Write(req.Scales.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value)));
            SetMeta(native, EngineTypes.LayersKey, Json.Write(req.Layers));
            SetMeta(native, EngineTypes.HfKey, req.HeaderFooter is { } h ? Json.Write(h) : "");
            // The fonts are closed while their document is still open.
            CloseFonts();
            return (native, buf, kept.Count < own, moves);
        }
        catch { CloseFonts(); buf.CloseDocument(native); throw; }
    }

    // The file being written by WriteDoc on this thread.
    [ThreadStatic] private static MemoryStream? writing;

    [UnmanagedCallersOnly]
    private static unsafe int WriteBlock(Pdfium.FPDF_FILEWRITE* self, void* data, CULong size)
    {
        writing!.Write(new ReadOnlySpan<byte>(data, (int)size.Value));
        return 1;
    }

    // The whole document as a file.
    private static unsafe byte[] WriteDoc(nint doc)
    {
        var sink = new Pdfium.FPDF_FILEWRITE { version = 1, WriteBlock = &WriteBlock };
        writing = new MemoryStream();
        try
        {
            if (Pdfium.FPDF_SaveAsCopy(doc, &sink, Pdfium.FPDF_NO_INCREMENTAL) == 0)
                throw new InvalidOperationException("The PDF could not be written");
            return PdfPost.WithNamedFonts(writing.ToArray());
        }
        finally { writing = null; }
    }

    // Page labels, where the document has any given; the bytes unchanged where it
    // does not, so a document with none written comes out as it always has
    private static byte[] Labelled(byte[] bytes, IReadOnlyList<string?>? labels)
        => labels is null ? bytes : PdfPost.WithPageLabels(bytes, labels);

    // Writes the bookmark tree, top level first, each child under its parent
    private static void WriteOutline(IntPtr doc, IReadOnlyList<RawBookmark> tree)
    {
        // Start from nothing: an outline the document already has is removed,
        // so it does not end up in the saved file along with this tree
        while (true)
        {
            // Parent 0 is the outline root. Its first child is deleted each round until none is
            // left.
            var first = Pdfium.FPDFBookmark_GetFirstChild(doc, 0);
            if (first == 0) break;
            uint obj = Pdfium.EPDFOutline_GetObjectNumber(first);
            // The loop stops once an item cannot be numbered or deleted, so it cannot spin on one
            // that will not go.
            if (obj == 0 || Pdfium.EPDFOutline_DeleteItem(doc, obj) == 0) break;
        }
        int pages = Pdfium.FPDF_GetPageCount(doc);

        void Add(uint parent, IReadOnlyList<RawBookmark> nodes)
        {
            foreach (var b in nodes)
            {
                var item = Pdfium.EPDFOutline_AddItem(doc, parent, b.Title);
                // An item that cannot be added is skipped along with all its children.
                if (item == 0) continue;
                // Only entries still inside the document get a destination
                int dest = b.Page is int p && p < pages ? p : -1;
                Pdfium.EPDFOutline_SetDest(doc, item, dest, b.Top, b.Left);

                var z = b.Color;
                // The components pack as 0xRRGGBB, so [255, 128, 0] becomes 0xFF8000. A non-empty
                // colour needs at least three entries.
                if (z.Length > 0)
                    Pdfium.EPDFOutline_SetColor(doc, item,
                        ((uint)z[0] << 16) | ((uint)z[1] << 8) | z[2]);
                // Italic is bit 1 and bold bit 2, as in PDF outline flags.
                int flags = (b.Italic ? 1 : 0) | (b.Bold ? 2 : 0);
                if (flags != 0) Pdfium.EPDFOutline_SetFlags(doc, item, flags);

                if (b.Children is { Count: > 0 }) Add(item, b.Children);
            }
        }
        Add(0, tree);
    }

    /// <summary>
    /// Header and footer text for one page, placed in its slot by the text's
    /// measured width and kept upright in the page's own frame. Drawn as marked
    /// artifacts, so they can be taken off again.
    /// </summary>
    private unsafe void WriteHeaderFooter(IntPtr doc, IntPtr page, int index, int count,
        Model.HeaderFooter hf, string file)
    {
        var handle = StandardFont("Helvetica");
        if (handle == 0) return;
        var page_info = PageGeometry.Of(page, index, 0);
        var m = page_info.Matrix;
        // The inverse of the page's matrix, back into the page's own frame
        double det = m.A * m.D - m.B * m.C;
        // A singular page matrix has no inverse, so nothing is drawn.
        if (det == 0) return;
        double ia = m.D / det, ib = -m.B / det, ic = -m.C / det, id = m.A / det, e = m.E, f = m.F;
        var frame = new PaintFrame { ia = ia, ib = ib, ic = ic, id = id, e = e, f = f, hf = hf };

        for (int i = 0; i < hf.Text.Length; i++)
        {
            // Page numbers are filled in counting from 1. A slot whose text is empty after
            // trimming is skipped.
            string text = Model.HeaderFooter.Fill(hf.Text[i], index + 1, count, file).Trim();
            if (text.Length == 0) continue;
            var (top, side) = Model.HeaderFooter.Slot(i);

            var text_object = Pdfium.FPDFPageObj_CreateTextObj(doc, handle, (float)hf.Size);
            if (text_object == 0) continue;
            Pdfium.FPDFText_SetText(text_object, text);
            float l, b, r, t;
            // The bounds are measured before any move, and only the width is used, to place the
            // text in its slot.
            Pdfium.FPDFPageObj_GetBounds(text_object, &l, &b, &r, &t);
            double width = r - l;

            // On a 612 point page with a 36 point margin and 100 point text, left gives x 36,
            // right 476 and centre 256.
            double x = side == "left" ? hf.Margin
                : side == "right" ? page_info.Width - hf.Margin - width
                : (page_info.Width - width) / 2;
            double y = hf.Baseline(top, page_info.Height);

            // Into the page's own frame, the text kept upright on screen
            var (nx, ny) = ToPage(x, y, ref frame);
            Pdfium.FPDFPageObj_Transform(text_object, ia, ib, -ic, -id, nx, ny);

            Pdfium.FPDFPageObj_SetFillColor(text_object,
                HfInk(1, ref frame), HfInk(3, ref frame), HfInk(5, ref frame), 0xFF);
            // The Artifact mark with PMKP_HF set is what lets this text be found and taken off
            // again.
            var item = Pdfium.FPDFPageObj_AddMark(text_object, "Artifact");
            if (item != 0) Pdfium.FPDFPageObjMark_SetIntParam(doc, text_object, item, EngineTypes.HfMark, 1);

            Pdfium.FPDFPage_InsertObject(page, text_object);
        }
        // Content is regenerated once, after every slot is placed.
        Pdfium.FPDFPage_GenerateContent(page);
    }
}
