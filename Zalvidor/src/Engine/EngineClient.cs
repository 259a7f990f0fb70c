/*
 * Wraps a PdfEngine so that each document operation is queued on one PdfThread and comes back as a
 * Task, while tile renders go straight to the RenderPool that the engine is also built with. Every
 * engine-bound method passes through one of the two private Call overloads. These notify the pool
 * with NoteChange before queuing the work. Render and CancelRenders skip both the engine thread
 * and NoteChange. Dispose stops the engine thread before the pool.
 */
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;
using static Zalvidor.Engine.EngineTypes;

namespace Zalvidor.Engine;

/// <summary>
/// Serialises every PDFium call onto one dedicated thread (PDFium is
/// not thread-safe) and hands tile renders to the render pool.
/// </summary>
public sealed class EngineClient : IDisposable
{
    /// <summary>
    /// Used only inside the lambdas that Call queues on the engine thread, and through the Closing
    /// hook, so any new engine operation should also go through Call.
    /// </summary>
    readonly PdfEngine engine;

    /// <summary>UI-side renders are submitted through <see cref="Render"/>.</summary>
    public RenderPool Pool { get; }
    /// <summary>
    /// Owns the single thread that every engine operation is queued on.
    /// </summary>
    readonly PdfThread thread = new("PDFium engine");

    public EngineClient(RenderPool.PixelSink sink, int renderThreads = 0)
    {
        // The pool is created first because the engine below is constructed with it, and
        // renderThreads is passed through unchanged for the pool to interpret.
        Pool = new RenderPool(sink, renderThreads);
        engine = new PdfEngine(Pool);
        // CloseAll is subscribed to the thread's Closing event, so the engine's own cleanup is
        // tied to the thread's lifetime rather than to this class.
        thread.Closing += engine.CloseAll;
    }

    /// <summary>
    /// NoteChange runs on the caller's thread at submission time, before the work is queued. It
    /// runs for every call, read-only ones such as Text included, not when the delegate later
    /// executes.
    /// </summary>
    Task<T> Call<T>(Func<PdfEngine, T> fn)
    {
        Pool.NoteChange();
        return thread.Invoke(() => fn(engine));
    }

    /// <summary>
    /// Counterpart of the generic overload for operations with no result, with the same
    /// NoteChange-then-queue order.
    /// </summary>
    Task Call(Action<PdfEngine> fn)
    {
        Pool.NoteChange();
        return thread.Invoke(() => fn(engine));
    }

    /// <summary>
    /// The defaults for editAnnots and native are forwarded as given. Opening a document and making
    /// a blank one both yield an OpenResult from the engine thread.
    /// </summary>
    public Task<OpenResult> Open(byte[] bytes, bool editAnnots = true, bool native = true)
        => Call(e => e.Open(bytes, editAnnots, native));

    /// <summary>Render the given annotations natively for one page.</summary>
    public Task<bool> ShowNative(int docId, int page, IReadOnlyCollection<string> ids)
        => Call(e => e.ShowNative(docId, page, ids));

    public Task Close(int docId) => Call(e => e.Close(docId));

    public Task<byte[]> Save(int docId, SaveRequest req) => Call(e => e.Save(docId, req));

    public Task<PageText> Text(int docId, int page) => Call(e => e.Text(docId, page));

    public Task<TextObjectInfo> TextObjectAt(int docId, int page, int charIndex)
        => Call(e => e.TextObjectAt(docId, page, charIndex));

    public Task<TextLineInfo> TextLineAt(int docId, int page, int charIndex)
        => Call(e => e.TextLineAt(docId, page, charIndex));

    public Task<List<TextLineInfo>> TextLinesIn(int docId, int page, int from, int to)
        => Call(e => e.TextLinesIn(docId, page, from, to));

    public Task<string?> SetTextEdits(int docId, int page, List<TextEdit> edits,
                                      Dictionary<string, byte[]>? fonts = null)
        => Call(e => e.SetTextEdits(docId, page, edits, fonts));

    /// <summary>Pre-flight: the glyphs of <c>chars</c> the intended
    /// typeface cannot show.</summary>
    public Task<GlyphCheck> MissingInFont(int docId, int page, string? ps, byte[]? bytes, string chars)
        => Call(e => e.MissingInFont(docId, page, ps, bytes, chars));

    public Task<string?> SetTextEditsOf(int docId, Dictionary<int, List<TextEdit>> pages,
                                        Dictionary<string, byte[]>? fonts = null)
        => Call(e => e.SetTextEditsOf(docId, pages, fonts));

    public Task<GlyphCheck> MissingGlyphs(int docId, int page, int obj, string chars)
        => Call(e => e.MissingGlyphs(docId, page, obj, chars));

    public Task<OpenResult> Blank(double width, double height) => Call(e => e.Blank(width, height));

    public Task<(OpenResult First, Dropped Dropped)> CopiedPages(int docId, IReadOnlyList<int> indices)
        => Call(e => e.CopiedPages(docId, indices));

    public Task<(OpenResult First, List<double[]> Matrices, Dropped Dropped)> ResizedPages(
        IReadOnlyList<(int SourceDoc, int Index)> reqs, double width, double height, bool fit)
        => Call(e => e.ResizedPages(reqs, width, height, fit));

    public Task<byte[]> Flatten(int docId, SaveRequest req, IReadOnlyList<int> indices, bool only = false)
        => Call(e => e.Flatten(docId, req, indices, only));

    /// <summary>
    /// The block lambda returns true only so that it binds to the Func overload. The resulting
    /// Task&lt;bool&gt; is handed out as a plain Task.
    /// </summary>
    public Task SetOcr(int docId, int page, IReadOnlyList<OcrText> lines, byte[] font)
        => Call(e => { e.SetOcr(docId, page, lines, font); return true; });

    public Task<PageTextKind> TextKind(int docId, int page) => Call(e => e.TextKind(docId, page));

    public Task<byte[]> PicturesPdf(IReadOnlyList<PictureSource> pictures)
        => Call(e => e.PicturesPdf(pictures));

    public Task<List<byte[]>> Split(int docId, SaveRequest req, IReadOnlyList<IReadOnlyList<int>> groups)
        => Call(e => e.Split(docId, req, groups));

    public Task<byte[]> Extract(int docId, SaveRequest req, IReadOnlyList<int> indices)
        => Call(e => e.Extract(docId, req, indices));

    public Task<IReadOnlyList<PageInfo>> PageInfos(IReadOnlyList<(int DocId, int Page, int Turn)> reqs)
        => Call(e => e.PageInfos(reqs));

    /// <summary>The polyline scene of a page; <c>within</c> scopes
    /// the request to a region.</summary>
    public Task<LineWork> Geometry(int docId, int page, double[]? within = null)
        => Call(e => e.Geometry(docId, page, within));

    /// <summary>Asynchronous tile render through the render pool.
    /// Higher <paramref name="priority"/> starts first.</summary>
    public Task<RenderResult?> Render(string key, RenderRequest req, int priority = 1)
        => Pool.Render(key, req, priority);

    /// <summary>Drop renders whose key matches <paramref name="pred"/>;
    /// <paramref name="inFlight"/> extends this to in-flight renders.</summary>
    public void CancelRenders(Func<string, bool> pred, bool inFlight = false)
        => Pool.Cancel(pred, inFlight);

    /// <summary>
    /// Tears down in the reverse order of construction: the engine thread first, then the pool that
    /// the engine was built with.
    /// </summary>
    public void Dispose()
    {
        thread.Dispose();
        Pool.Dispose();
    }
}
