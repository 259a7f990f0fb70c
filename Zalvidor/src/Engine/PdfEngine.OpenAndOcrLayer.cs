/*
 * Opens PDF bytes with PDFium and gathers, in one pass, everything the caller needs: page
 * geometry, imported markups, scales, images, native objects, an OCR text layer, bookmarks, labels
 * and layers. Pages that need nothing beyond geometry take a quick path. The others go to
 * ReadPages, where helper threads each open their own document over the shared NativeBuffer and
 * fill one slot per page in a shared array. Open then merges the slots in page order, gives
 * duplicate markup ids fresh values, registers the Doc in docs and publishes it to the render
 * pool. Close undoes that registration and frees the native resources. The OCR helpers write
 * hidden text objects whose marks carry the quad and text, and read those marks back.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Zalvidor.Native;
using Zalvidor.Model;
using Zalvidor.Ocr;
using static Zalvidor.Engine.EngineTypes;
using static Zalvidor.Native.Pdfium;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
	// opens one PDF, reads its pages, and reports everything needed up front
	public OpenResult Open(byte[] input, bool editAnnots = true, bool native = true)
	{
		// The buffer is released here if opening fails; otherwise the Doc owns it and Close
		// releases it.
		var bytes = new NativeBuffer(input);
		var ptr = bytes.OpenDocument(out var openError);
		if (ptr == 0) { bytes.Release(); throw new InvalidOperationException($"PDFium could not open the file (error {openError})"); }
		var total = FPDF_GetPageCount(ptr);
		var pages = new List<PageInfo>(total);
		var markups = new List<Markup>();
		var scales = new Dictionary<int, PageScale>();
		var imported = new List<List<ImportedSlot>>(total);

		var nativeByPage = new Dictionary<int, NativePage>();
		// Maps a markup id to its page index and snap, filled only for slots that belong to a
		// page's native objects.
		var snaps = new Dictionary<string, (int, string)>();
		var seen = new HashSet<string>();
		var images = new Dictionary<string, RawImage>();
		var aux = new List<(uint Obj, string Holder, int Page)>();
		HeaderFooter hf = null;
		if (editAnnots)
		{
			try
			{
				var hs = GetMeta(ptr, HfKey);
				// A parse failure is swallowed and leaves hf null, so no header/footer stripping
				// happens and pages stay eligible for the quick path.
				if (hs is { Length: > 0 }) { using var hj = JsonDocument.Parse(hs); hf = HeaderFooter.Sanitize(hj.RootElement); }
			}
			catch { }
		}
		var read = new PageRead[total];
		var toRead = new List<int>();
		for (int i = 0; i < total; i++)
		{
			// The quick path is allowed only with no header/footer to strip and either annotation
			// editing off or no importable annotations; PageGeometry.At can still return null,
			// which sends the page to the full read.
			var fast = hf == null && (!editAnnots || !HasImportable(ptr, i)) ? PageGeometry.At(ptr, i, 0, null) : null;
			if (fast != null) read[i] = new PageRead(fast, null, null, null, null);
			else toRead.Add(i);
		}
		// ReadPages writes read[] only at the indices listed in toRead, so together with the quick
		// path every page slot is filled, or ReadPages throws.
		ReadPages(bytes, toRead, read, hf != null, editAnnots, native);
		var textLayer = new Dictionary<int, List<OcrText>>();
		for (int index = 0; index < total; index++)
		{
			var one = read[index];
			pages.Add(one.Info);
			var r = one.Import;
			// A page with no import result still gets an empty slot list, so imported stays
			// aligned with page indices.
			if (r == null) { imported.Add(new List<ImportedSlot>()); continue; }
			foreach (var m in r.Markups)
				if (m.Scale is { } ls) m.Scale = Measure.ForUserUnit(ls, one.Info.UserUnit);
			foreach (var markup in r.Markups)
				if (!seen.Add(markup.Id))
				{ // a repeated id gets a fresh one
					var old = markup.Id; var fresh = Model.Markups.NewId();
					markup.Id = fresh; seen.Add(fresh);
					var freshSnap = Model.Markups.SnapOf(markup);
					foreach (var slot in r.Slots) if (slot.Id == old) { slot.Id = fresh; slot.Snap = freshSnap; }
					for (int k = 0; k < r.Aux.Count; k++) if (r.Aux[k].Holder == old) r.Aux[k] = (r.Aux[k].Obj, fresh);
					for (int k = 0; k < (one.Ocr?.Count ?? 0); k++) if (one.Ocr![k].From == old) one.Ocr[k] = one.Ocr[k] with { From = fresh };
				}
			markups.AddRange(r.Markups);
			// TryAdd keeps the first image stored under a key and ignores later ones.
			foreach (var pair in one.Images ?? new()) images.TryAdd(pair.Key, pair.Value);
			if (r.Scale != null) scales[index] = Measure.ForUserUnit(r.Scale, one.Info.UserUnit);
			if (one.Ocr != null) textLayer[index] = one.Ocr;
			imported.Add(r.Slots);
			aux.AddRange(r.Aux.Select(x => (x.Obj, x.Holder, Page: index)));
			var pageNative = one.Native;
			if (pageNative != null)
			{
				nativeByPage[index] = pageNative;
				// Only slots whose annotation index is among the native page's indices get a snap
				// entry.
				foreach (var s in r.Slots)
					if (pageNative.Indices.Contains(s.Index))
						snaps[s.Id] = (index, s.Snap);
			}
		}
		if (editAnnots)
		{
			try
			{
				var ss = GetMeta(ptr, ScalesKey);
				if (ss is { Length: > 0 })
				{
					using var sj = JsonDocument.Parse(ss);
					foreach (var prop in sj.RootElement.EnumerateObject())
					{
						// Stored scales replace the per-page scales from import; keys that are not
						// integers or fall outside 0..total-1 are skipped.
						if (!int.TryParse(prop.Name, out var p) || p < 0 || p >= total) continue;
						var sc = Sanitize.Scale(prop.Value); if (sc != null) scales[p] = Measure.ForUserUnit(sc, pages[p].UserUnit);
					}
				}
			}
			catch { }
		}
		// The Doc must be in docs before ReadCalloutLines and PublishSource, since PublishSource
		// looks it up by id.
		var docId = nextId++;
		var doc = new Doc { Ptr = ptr, Bytes = bytes, Pages = pages, Imported = imported, HfOff = hf != null, Native = nativeByPage, Aux = aux.Count > 0 ? aux : null };
		docs[docId] = doc;
		ReadCalloutLines(doc, markups, snaps);

		// layers a previous save stored in our meta
		var layers = new List<Layer>();
		// Missing or unreadable layer metadata leaves the empty list.
		if (editAnnots) { try { var ls = GetMeta(ptr, LayersKey); if (ls is { Length: > 0 }) { using var lj = JsonDocument.Parse(ls); layers = Sanitize.Layers(lj.RootElement); } } catch { } }
		PublishSource(docId);
		return new OpenResult(docId, pages, markups, scales, editAnnots ? ReadOutline(ptr) : [], images, layers, hf, ReadLabels(ptr, total), snaps, textLayer.Count > 0 ? textLayer : null);
	}

	// reads pages on helper threads, each with its own PDFium document over the same bytes
	void ReadPages(NativeBuffer bytes, List<int> which, PageRead[] read, bool hf, bool editAnnots, bool native)
	{
		if (which.Count == 0) return;
		// one importer per helper, between one and eight helpers
		var threads = Math.Clamp(Math.Min(Environment.ProcessorCount - 1, which.Count / 4), 1, 8);
		Exception failed = null;
		// Helper k takes entries k, k+threads, k+2·threads and so on, so each writes distinct read
		// slots and the array needs no lock.
		var crew = Enumerable.Range(0, threads).Select(k => new Thread(() =>
		{
			// EPDF_InitThread is paired with EPDF_ShutdownThread in the finally, and every PDFium
			// call on this thread falls between them.
			EPDF_InitThread();
			// Each helper has its own importer, so fonts loaded while importing stay on that
			// thread; they are closed in the finally.
			var importer = new PdfEngine(pool);
			nint d = bytes.OpenDocument(out _);
			try
			{
				for (int n = k; n < which.Count; n += threads)
				{
					var index = which[n];
					var page = FPDF_LoadPage(d, index);
					try
					{
						if (hf) StripHeaderFooter(page);
						var info = PageGeometry.Of(page, index, 0) with { UserUnit = PageGeometry.UserUnitOf(d, index) };
						if (!editAnnots) { read[index] = new PageRead(info, null, null, null, null); continue; }
						var imgs = new Dictionary<string, RawImage>();
						ImportResult r;
						// A failed import gives the page an empty result and drops any images
						// collected for it, so one bad page does not stop the read.
						try { r = importer.ImportAnnots(page, index, [], d, imgs); }
						catch { r = new ImportResult([], null, [], []); imgs = new Dictionary<string, RawImage>(); }
						read[index] = new PageRead(info, r, imgs, native ? NativePageOf(page, r.Slots) : null, OcrLinesOf(page));
					}
					finally { FPDF_ClosePage(page); }
				}
			}
			catch (Exception ex) { failed = ex; }
			finally { importer.CloseFonts(); if (d != 0) bytes.CloseDocument(d); EPDF_ShutdownThread(); }
		}) { IsBackground = true, Name = $"PDFium open {k + 1}" }).ToList();
		crew.ForEach(t => t.Start());
		crew.ForEach(t => t.Join());
		// All helpers are joined before throwing. If several fail, failed holds whichever
		// exception was assigned last.
		if (failed != null) throw new InvalidOperationException("The file's pages could not be read", failed);
	}

	// hands the render pool what it needs to draw this document's pages
	void PublishSource(int docId)
	{
		var doc = docs[docId];
		var hf = doc.HfOff;
		// Indices are captured now; at render time each page has its imported annotations removed,
		// along with that page's native indices or null.
		var remove = doc.Imported.Select(s => s.Select(x => x.Index).ToList()).ToArray();
		var nativeIdx = doc.Native.ToDictionary(kv => kv.Key, kv => kv.Value.Indices);
		pool.SetSource(new RenderSource(docId, doc.Bytes, doc.Pages,
			(_, index, page) =>
			{
				if (hf) StripHeaderFooter(page);
				if (index < remove.Length && remove[index].Count > 0) RemoveAnnots(page, remove[index], nativeIdx.GetValueOrDefault(index));
			},
			doc.Edited?.Buf, doc.Edited?.Pages) { Present = PresentOf(doc) });
	}

	// draws each page's native objects at render time, from a copy of the current state
	static Action<int, nint, bool> PresentOf(Doc d)
	{
		// Shown is copied into a new set, so later changes to the document's Shown sets do not
		// alter what this published source draws. Objs and Indices are shared by reference.
		var native = d.Native.ToDictionary(kv => kv.Key, kv => new NativePage { Objs = kv.Value.Objs, Indices = kv.Value.Indices, Shown = kv.Value.Shown?.ToHashSet() });
		return (index, page, plain) =>
		{ if (native.TryGetValue(index, out var n)) ApplyNative(page, n, plain); };
	}

	// drops a document: its render source, edits, OCR state and native documents and buffer
	public void Close(int docId)
	{
		if (!docs.Remove(docId, out var d)) return;
		// The render source is removed first, then edit and OCR state, then both PDFium documents,
		// and the buffer they read from is released last. An unknown id does nothing.
		pool.RemoveSource(docId);
		CloseEdited(d);
		CloseOcr(d);
		if (d.Pristine != 0) d.Bytes.CloseDocument(d.Pristine);
		d.Bytes.CloseDocument(d.Ptr);
		d.Bytes.Release();
	}
	public void CloseAll() { foreach (var id in docs.Keys.ToList()) Close(id); }
	Doc Get(int docId) => docs.TryGetValue(docId, out var d) ? d : throw new InvalidOperationException("Unknown document");

	// page labels are display strings only
	static unsafe IReadOnlyList<string> ReadLabels(IntPtr doc, int count)
	{
		var labels = new string[count];
		for (int i = 0; i < count; i++)
		{
			// Labels are trimmed and cut to 200 characters. An empty label, or one equal to the
			// 1-based page number, becomes null: page index 4 labelled "5" gives null, while "iv"
			// is kept.
			var s = ReadUtf16((p, n) => FPDF_GetPageLabel(doc, i, (void*)p, n)).Trim();
			if (s.Length > 200) s = s[..200];
			labels[i] = s.Length == 0 || s == (i + 1).ToString() ? null : s;
		}
		return labels;
	}

	// the original bookmark tree, including entries PDFium reports as having no destination
	static unsafe IReadOnlyList<RawBookmark> ReadOutline(IntPtr doc)
	{
		// The budget is shared across the whole tree. seen stops the walk when a handle repeats,
		// so a looping sibling or child chain ends. Nesting deeper than 30 levels is cut off with
		// empty child lists.
		var budget = 5000; // a hostile document could build an enormous tree
		var seen = new HashSet<IntPtr>();
		List<RawBookmark> Walk(IntPtr parent, int depth)
		{
			var list = new List<RawBookmark>();
			for (var item = FPDFBookmark_GetFirstChild(doc, parent); item != 0 && budget > 0 && seen.Add(item); item = FPDFBookmark_GetNextSibling(doc, item))
			{
				budget--;
				var title = ReadUtf16((p, n) => FPDFBookmark_GetTitle(item, (void*)p, n));
				var dest = FPDFBookmark_GetDest(doc, item);
				// When a bookmark has no direct destination, its action's destination is used
				// instead; no destination yields page -1, stored as null.
				if (dest == 0) { var action = FPDFBookmark_GetAction(item); if (action != 0) dest = FPDFAction_GetDest(doc, action); }
				var page = dest != 0 ? FPDFDest_GetDestPageIndex(doc, dest) : -1;
				list.Add(new RawBookmark(title.Length > 500 ? title[..500] : title, page < 0 ? null : page,
					depth < 30 ? Walk(item, depth + 1) : new List<RawBookmark>()));
			}
			return list;
		}
		return Walk(0, 0);
	}

	// page geometry for each (document, page, rotation) request
	public IReadOnlyList<PageInfo> PageInfos(IReadOnlyList<(int Doc, int Page, int Rotation)> reqs)
	{
		var result = new List<PageInfo>(reqs.Count);
		for (int i = 0; i < reqs.Count; i++)
		{
			var (doc, page, rot) = reqs[i];
			var d = Get(doc);
			// the quick path first, else the loaded page
			var lite = PageGeometry.At(d.Ptr, page, rot, i);
			if (lite != null) { result.Add(lite); continue; }
			// The loaded page is closed in the finally even if reading its geometry throws.
			var h = FPDF_LoadPage(d.Ptr, page);
			try { result.Add(PageGeometry.Of(h, i, rot) with { UserUnit = PageGeometry.UserUnitOf(d.Ptr, page) }); }
			finally { FPDF_ClosePage(h); }
		}
		return result;
	}

	// the page's line work as segments with flags, optionally limited to an area
	public LineWork Geometry(int docId, int pageIndex, double[] within = null)
	{
		var d = Get(docId);
		// The sink is passed by ref so the truncated flag set inside CollectLines is seen by the
		// loop condition.
		var sink = new SegmentSink { within = within, segs = new List<float>(), flags = new List<byte>() };
		var page = FPDF_LoadPage(d.Ptr, pageIndex);
		try
		{
			// Reading stops as soon as Walk reports truncation.
			for (int i = 0, n = FPDFPage_CountObjects(page); i < n && !sink.truncated; i++)
				CollectLines(FPDFPage_GetObject(page, i), Mat.Identity, 0, ref sink);
		}
		finally { FPDF_ClosePage(page); }
		return new LineWork(sink.segs.ToArray(), sink.flags.ToArray(), sink.truncated);
	}

	// lays our OCR text as real text, hidden, so it searches, reads and selects
	static unsafe void WriteOcr(IntPtr doc, IntPtr page, IReadOnlyList<OcrText> lines, IntPtr helv, IntPtr font)
	{
		foreach (var ln in lines)
		{
			var shown = Zalvidor.Ocr.OcrPipeline.HasArabic(ln.Text) ? Zalvidor.Ocr.OcrPipeline.ArabicOrder(ln.Text.Trim()) : ln.Text.Trim();
			// Text matching the WinAnsi pattern uses helv and anything else uses font; a zero font
			// skips the line.
			var f = WinAnsi().IsMatch(shown) ? helv : font;
			if (shown.Length == 0 || f == 0) continue;
			var q = ln.Quad;
			// w is the distance from q[3] to q[2] and h from q[3] to q[0]; (ax, ay) and (dx, dy)
			// are unit vectors along them. Example: bl (100,200), tr (300,200), tl (100,220) gives
			// w 200, h 20, a (1,0), d (0,1) and a font size of 12.4.
			var tl = q[0]; var tr = q[2]; var bl = q[3];
			var w = Math.Sqrt((tr.X - bl.X) * (tr.X - bl.X) + (tr.Y - bl.Y) * (tr.Y - bl.Y));
			var h = Math.Sqrt((tl.X - bl.X) * (tl.X - bl.X) + (tl.Y - bl.Y) * (tl.Y - bl.Y));
			if (w < 1 || h < 1) continue;
			double ax = (tr.X - bl.X) / w, ay = (tr.Y - bl.Y) / w, dx = (tl.X - bl.X) / h, dy = (tl.Y - bl.Y) / h;
			var o = FPDFPageObj_CreateTextObj(doc, f, (float)(h * 0.62));
			if (o == 0) continue;
			FPDFText_SetText(o, shown);
			FPDFTextObj_SetTextRenderMode(o, 3); // invisible, but still text
			float L, B, R, T;
			FPDFPageObj_GetBounds(o, &L, &B, &R, &T);
			var natural = R - L;
			// Only the along-line axis is scaled, to fit the text into 94% of w. Continuing the
			// example, a natural width of 150 gives 200·0.94/150 ≈ 1.253, with origin (106,
			// 204.8).
			var scale = natural > 0 ? w * 0.94 / natural : 1.0;
			// inset 3% along the line and 24% up from its bottom edge
			var ox = bl.X + ax * w * 0.03 + dx * h * 0.24;
			var oy = bl.Y + ay * w * 0.03 + dy * h * 0.24;
			FPDFPageObj_Transform(o, scale * ax, scale * ay, dx, dy, ox, oy);

			// The mark stores the OCR flag, the eight quad numbers in invariant form, the
			// untrimmed text as base64 UTF-8 and the optional From; OcrLinesOf reads these back.
			var mark = FPDFPageObj_AddMark(o, "Span");
			if (mark != 0)
			{
				FPDFPageObjMark_SetIntParam(doc, o, mark, OcrMark, 1);
				FPDFPageObjMark_SetStringParam(doc, o, mark, OcrQuadKey, string.Join(" ", ln.Quad.SelectMany(p => new[] { p.X, p.Y }).Select(v => v.ToString("0.###", Inv))));
				FPDFPageObjMark_SetStringParam(doc, o, mark, OcrTextKey, Convert.ToBase64String(Encoding.UTF8.GetBytes(ln.Text)));
				if (ln.From != null) FPDFPageObjMark_SetStringParam(doc, o, mark, OcrFromKey, ln.From);
			}
			FPDFPage_InsertObject(page, o);
		}
		// Content is regenerated once, after all objects are inserted.
		FPDFPage_GenerateContent(page);
	}

	// the first string value of the key among the object's marks
	static unsafe string MarkString(IntPtr o, string key)
	{
		for (uint k = 0, n = (uint)FPDFPageObj_CountMarks(o); k < n; k++)
		{
			var m = FPDFPageObj_GetMark(o, k);
			if (m == 0) continue;
			CULong b;
			// The first call, with no buffer, gets the byte size; under 2 bytes is treated as
			// absent. If the second call fails, the next mark is tried.
			if (FPDFPageObjMark_GetParamStringValue(m, key, null, new CULong(0u), &b) == 0 || b.Value < 2) continue;
			var buf = new byte[(int)b.Value];
			fixed (byte* q = buf)
				if (FPDFPageObjMark_GetParamStringValue(m, key, q, b, &b) == 0) continue;
			// The bytes are UTF-16; trailing nulls are trimmed.
			return Encoding.Unicode.GetString(buf).TrimEnd('\0');
		}
		return null;
	}

	static List<OcrText> OcrLinesOf(IntPtr page)
	{
		// Any OCR-marked object missing its quad or text, with other than eight valid numbers, or
		// with bad base64, makes the whole page's result null.
		List<OcrText> res = null;
		bool orphaned = false;
		for (int i = 0, n = FPDFPage_CountObjects(page); i < n; i++)
		{
			var o = FPDFPage_GetObject(page, i);
			if (o == 0 || !Marked(o, OcrMark)) continue;
			// only a complete valid quad/text pair is trustworthy
			var quad = MarkString(o, OcrQuadKey); var text64 = MarkString(o, OcrTextKey);
			if (quad == null || text64 == null) return null;
			var nums = quad.Split(' ').Select(s => double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : double.NaN).ToArray();
			if (nums.Length != 8 || nums.Any(double.IsNaN)) return null;
			string text;
			try { text = Encoding.UTF8.GetString(Convert.FromBase64String(text64)); } catch (FormatException) { return null; }
			var from = MarkString(o, OcrFromKey);
			orphaned |= from != null;
			(res ??= new()).Add(new OcrText(text, [new Pt(nums[0], nums[1]), new Pt(nums[2], nums[3]), new Pt(nums[4], nums[5]), new Pt(nums[6], nums[7])], from));
		}
		// The list is returned only if at least one line carries a From value; otherwise the
		// result is null even when lines were read.
		return orphaned ? res : null;
	}

	// loads a font from a native copy of its bytes; the caller frees that copy later
	static unsafe (IntPtr Font, IntPtr Bytes) LoadFontInto(IntPtr doc, byte[] bytes)
	{
		var mem = (nint)NativeMemory.Alloc((nuint)bytes.Length);
		bytes.CopyTo(new Span<byte>((void*)mem, bytes.Length));
		var font = FPDFText_LoadFont(doc, (byte*)mem, (uint)bytes.Length, 2, 1);
		// On failure the native copy is freed and (0, 0) is returned; on success the caller owns
		// mem.
		if (font == 0) { NativeMemory.Free((void*)mem); return (0, 0); }
		return (font, mem);
	}
}
