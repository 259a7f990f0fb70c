using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Zalvidor.Native;

namespace Zalvidor.Engine;

/// <summary>Renders pages on a few worker threads. Each worker opens its own PDFium copy of a document from the source's bytes.
/// <para>Requests are keyed. A new request replaces a queued one with the same key. It joins a running one that renders the
/// same thing at the same change count. When every worker is busy, a less urgent interruptible render is sent back to the queue.</para></summary>
public sealed partial class RenderPool : IDisposable
{
  /// <summary>Requests at this priority do not open a page that another worker already holds.</summary>
  public const int BackgroundPriority = 3;

  /// <summary>How many workers may hold the same page open for a request more urgent than <see cref="BackgroundPriority"/>.</summary>
  public int CopiesPerPage { get; init; } = 2;

  /// <summary>
  /// Stop states: None renders and reports, Cancelled drops the result, Back makes Finish queue the
  /// job again unless a newer request took its key.
  /// </summary>
  private const int None = 0, Cancelled = 1, Back = 2;

  private readonly Worker[] workers; private readonly PixelSink sink;
  // Everything below is read and written under this one lock.
  private readonly object gate = new();
  private readonly Dictionary<string, Job> queued = new(StringComparer.Ordinal);
  private readonly List<Job> running = [];
  private readonly Dictionary<int, RenderSource> sources = [];
  // How many workers hold each page open.
  private readonly Dictionary<PageKey, int> holders = [];
  private long seq, changes;
  private bool disposed;
  private long drawn;

  public RenderPool(PixelSink sink, int threads = 0)
  {
    this.sink = sink;
    if (threads <= 0) threads = DefaultThreads;
    workers = [.. Enumerable.Range(0, threads).Select(i => new Worker(this, i))];
  }

  /// <summary>
  /// One worker fewer than there are cores, but at least 2 and at most 8: 4 cores give 3, 1 core
  /// gives 2, 16 cores give 8.
  /// </summary>
  public static int DefaultThreads => Math.Clamp(Environment.ProcessorCount - 1, 2, 8);
  public int Threads => workers.Length;

  /// <summary>Pages held per worker, in order.</summary>
  public string HeldText { get { lock (gate) return string.Join(",", workers.Select(w => w.Holds.Count)); } }

  /// <summary>Every render, running or queued, still outstanding.</summary>
  public int Pending { get { lock (gate) return queued.Count + running.Count; } }

  /// <summary>Completed renders, for a test to watch progress by.</summary>
  public long Drawn => Interlocked.Read(ref drawn);

  public void SetSource(RenderSource s)
  {
    lock (gate)
    {
      // The new source takes its references before the previous one is retired, so bytes they
      // share never reach a count of zero in between.
      sources.TryGetValue(s.DocId, out var previous);
      sources[s.DocId] = s;
      s.Bytes.AddRef(); s.Edited?.AddRef();
      if (previous is not null) Retire(previous);
      // A render started on the previous source draws what it held: a repeated request must not join it.
      NoteChange();
    }
    // A worker blocked in Monitor.Wait must wake to find the control work queued by Retire.
    foreach (var w in workers) w.Wake();
  }

  public void SetPresent(int docId, Action<int, nint, bool>? present)
  {
    lock (gate)
      if (sources.TryGetValue(docId, out var s))
        s.Present = present;
    // Counted as a change so that a repeated request does not join a render started with the old
    // callback.
    NoteChange();
  }

  public void RemoveSource(int docId)
  {
    lock (gate)
      if (sources.Remove(docId, out var s))
        Retire(s);
    foreach (var w in workers) w.Wake();
  }

  /// <summary>Each worker closes its copy of <paramref name="s"/>; the last one to do so releases the bytes.</summary>
  private void Retire(RenderSource s)
  {
    // Shared by every closure and decremented from several worker threads, hence Interlocked.
    var left = workers.Length;
    foreach (var w in workers)
      w.Control.Enqueue(() =>
      {
        // Version-matched, so a copy already reopened from the replacing source is left open.
        w.CloseCopy(s.DocId, s.Version);
        if (Interlocked.Decrement(ref left) == 0) { s.Bytes.Release(); s.Edited?.Release(); }
      });
  }

  /// <summary>Advance the change count: a repeated request no longer joins a render started before it.</summary>
  public void NoteChange() => Interlocked.Increment(ref changes);

  public Task<RenderResult?> Render(string key, RenderRequest req, int priority = 1)
  {
    lock (gate)
    {
      if (disposed) return Task.FromResult<RenderResult?>(null);
      if (queued.Remove(key, out var old)) old.Tcs.TrySetResult(null);
      var changed = Interlocked.Read(ref changes);
      // A matching render gets a fresh completion source; only the latest caller receives its
      // pixels, the earlier one gets null.
      foreach (var j in running)
        if (j.Key == key && j.Stop == None && j.Req == req && j.Changes == changed)
        {
          var earlier = j.Tcs;
          j.Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
          earlier.TrySetResult(null);
          return j.Tcs.Task;
        }
      var job = new Job { Key = key, Req = req, Priority = priority, Seq = ++seq, Changes = changed };
      queued[key] = job;
      // Reached only when no render could be joined, so a running render with this key is stale.
      foreach (var j in running)
        if (j.Key == key && j.Stop == None && j.Stoppable) j.Stop = Cancelled;
      // With every worker busy, at most one running render is sent back: the least urgent one that
      // is strictly less urgent than this request.
      if (running.Count >= workers.Length)
      {
        Job? victim = null;
        foreach (var j in running)
          if (j.Stop == None && j.Stoppable && j.Priority > priority && (victim is null || j.Priority > victim.Priority))
            victim = j;
        if (victim is not null) victim.Stop = Back;
      }
      Monitor.PulseAll(gate);
      return job.Tcs.Task;
    }
  }

  /// <summary>Drop every queued request whose key matches, and with <paramref name="inFlight"/> stop the matching interruptible ones running.</summary>
  public void Cancel(Func<string, bool> pred, bool inFlight = false)
  {
    lock (gate)
    {
      foreach (var key in queued.Keys.Where(pred).ToList())
      {
        queued.Remove(key, out var j);
        j!.Tcs.TrySetResult(null);
      }
      if (inFlight)
        foreach (var j in running)
          if (j.Stop == None && j.Stoppable && pred(j.Key)) j.Stop = Cancelled;
    }
  }

  /// <summary>The next job for <paramref name="w"/>: most urgent first, then one on a page it already holds, then the oldest.
  /// Null when disposed or when the worker has control work to do.</summary>
  private Job? Take(Worker w)
  {
    lock (gate)
      while (true)
      {
        // Returning null lets Loop run the control action first, before the worker starts another
        // render.
        if (disposed || !w.Control.IsEmpty) return null;
        Job? best = null;
        var bestHeld = false;
        foreach (var g in queued.Values)
        {
          // A job whose document is gone is taken at once so that it resolves to null below.
          if (!sources.TryGetValue(g.Req.DocId, out var s)) { best = g; bestHeld = true; break; }
          var pk = KeyFor(s, g.Req.Page);
          var held = w.Holds.Contains(pk);
          // A worker that already holds the page ignores the cap. With CopiesPerPage at 2 and two
          // holders, priority 1 skips the page here, and priority 3 already skips it at one
          // holder.
          if (!held && holders.GetValueOrDefault(pk) >= (g.Priority >= BackgroundPriority ? 1 : CopiesPerPage)) continue;
          // Lower numbers are more urgent. On equal priority a page this worker holds wins, then
          // the lower Seq.
          if (best is null || g.Priority < best.Priority
              || g.Priority == best.Priority && (held && !bestHeld || held == bestHeld && g.Seq < best.Seq))
          { best = g; bestHeld = held; }
        }
        if (best is not null)
        {
          queued.Remove(best.Key);
          if (!sources.TryGetValue(best.Req.DocId, out var source)) { best.Tcs.TrySetResult(null); continue; }
          var key = KeyFor(source, best.Req.Page);
          // Reserved before drawing so that other workers' Take counts this worker; Unreserve
          // gives it up if the page is not kept.
          if (w.Holds.Add(key)) holders[key] = holders.GetValueOrDefault(key) + 1;
          running.Add(best);
          return best;
        }
        Monitor.Wait(gate);
      }
  }

  private void Finish(Job j, RenderResult? r)
  {
    lock (gate)
    {
      running.Remove(j);
      Monitor.PulseAll(gate);
      // A job sent back keeps its Seq, so it ranks ahead of later requests of equal priority.
      if (j.Stop == Back && !queued.ContainsKey(j.Key))
      {
        j.Stop = None;
        queued[j.Key] = j;
        Monitor.PulseAll(gate);
        return;
      }
      // Any stop, including Back when the key was taken by a newer request, resolves to null.
      j.Tcs.TrySetResult(j.Stop == None ? r : null);
    }
  }

  private RenderSource? SourceOf(int docId)
  {
    lock (gate)
      return sources.GetValueOrDefault(docId);
  }

  /// <summary>
  /// Version and edited state are part of the key, so holds on a replaced source or on the other
  /// copy of a page do not count here.
  /// </summary>
  static PageKey KeyFor(RenderSource s, int page) => new(s.DocId, s.Version, s.Edited is not null && s.EditedPages.Contains(page), page);

  private void Hold(Worker w, PageKey pk, bool on)
  {
    lock (gate)
    {
      // Adding a key already held, or removing one not held, leaves the counts alone.
      if (on ? !w.Holds.Add(pk) : !w.Holds.Remove(pk)) return;
      var count = holders.GetValueOrDefault(pk) + (on ? 1 : -1);
      if (count > 0) holders[pk] = count;
      else holders.Remove(pk);
      // Releasing a page may lift the cap for a queued job.
      if (!on) Monitor.PulseAll(gate);
    }
  }

  public void Dispose()
  {
    lock (gate)
    {
      disposed = true;
      foreach (var j in queued.Values) j.Tcs.TrySetResult(null);
      queued.Clear();
      // Running renders are only flagged; they end through NeedToPause or on completion, and Join
      // waits up to 5 seconds for each worker.
      foreach (var j in running) j.Stop = Cancelled;
      Monitor.PulseAll(gate);
    }
    foreach (var w in workers) w.Join();
  }

  private sealed class Job
  {
    public required string Key;
    public required RenderRequest Req;
    public required int Priority;
    public required long Seq;
    /// <summary>
    /// Written under gate but read by NeedToPause on the worker thread without it.
    /// </summary>
    public volatile int Stop;
    public long Changes;
    /// <summary>Only whole-page background and thumbnail renders may be interrupted.</summary>
    public bool Stoppable => Req.Region is null && (Key.StartsWith("b:", StringComparison.Ordinal) || Key.StartsWith("t:", StringComparison.Ordinal));
    public TaskCompletionSource<RenderResult?> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
  }

  private readonly record struct PageKey(int DocId, int Version, bool Edited, int Index);

  private sealed partial class Worker
  {
    private readonly RenderPool pool;
    private readonly Thread thread;
    private const int KeepPages = 3;
    [ThreadStatic] private static Job? pausing;
    /// <summary>
    /// Run only on this worker's own thread, because its PDFium copies belong to that thread.
    /// </summary>
    public readonly ConcurrentQueue<Action> Control = new();
    private readonly Dictionary<int, Copy> copies = [];
    // Open pages, least recently used first.
    private readonly List<(Copy Copy, bool Edited, int Index, nint Page)> kept = [];
    public readonly HashSet<PageKey> Holds = [];

    public Worker(RenderPool pool, int i)
    {
      this.pool = pool;
      thread = new Thread(Loop) { IsBackground = true, Name = $"PDFium render {i + 1}" };
      thread.Start();
    }

    public void Wake()
    {
      lock (pool.gate) Monitor.PulseAll(pool.gate);
    }

    public void Join() => thread.Join(TimeSpan.FromSeconds(5));

    private void Loop()
    {
      Pdfium.EPDF_InitThread();
      try
      {
        while (true)
        {
          if (Control.TryDequeue(out var action)) { action(); continue; }
          var job = pool.Take(this);
          if (job is null)
          {
            if (!pool.disposed) continue;
            return;
          }
          RenderResult? result = null;
          try { result = Draw(job); }
          catch { result = null; }
          // Done before Finish so that the holds a waiting worker sees match the pages this one
          // really keeps.
          Unreserve();
          pool.Finish(job, result);
        }
      }
      finally
      {
        while (Control.TryDequeue(out var action)) action();
        // Copied to a list because CloseCopy removes from copies.
        foreach (var docId in copies.Keys.ToList()) CloseCopy(docId, copies[docId].Source.Version);
        Pdfium.EPDF_ShutdownThread();
      }
    }

    public void CloseCopy(int docId, int version)
    {
      if (!copies.TryGetValue(docId, out var copy) || copy.Source.Version != version) return;
      // Walked backwards because Drop removes entries.
      for (var i = kept.Count - 1; i >= 0; i--)
        if (ReferenceEquals(kept[i].Copy, copy)) Drop(i);
      if (copy.EditedDoc != 0) copy.Source.Edited!.CloseDocument(copy.EditedDoc);
      if (copy.Doc != 0) copy.Source.Bytes.CloseDocument(copy.Doc);
      copies.Remove(docId);
    }

    private nint PageOf(RenderSource s, int index)
    {
      if (!copies.TryGetValue(s.DocId, out var copy) || copy.Source.Version != s.Version)
      {
        if (copy is not null) CloseCopy(s.DocId, copy.Source.Version);
        copy = new Copy { Source = s };
        copy.Doc = s.Bytes.OpenDocument(out uint error);
        if (copy.Doc == 0) throw new InvalidOperationException($"PDFium could not open the file (error {error})");
        copies[s.DocId] = copy;
      }
      var edited = s.Edited is not null && s.EditedPages.Contains(index);
      for (var i = 0; i < kept.Count; i++)
        if (ReferenceEquals(kept[i].Copy, copy) && kept[i].Edited == edited && kept[i].Index == index)
        {
          var hit = kept[i];
          kept.RemoveAt(i);
          // Moved to the end to mark it most recently used.
          kept.Add(hit);
          return hit.Page;
        }
      var doc = copy.Doc;
      if (edited)
      {
        if (copy.EditedDoc == 0) copy.EditedDoc = s.Edited!.OpenDocument(out uint _);
        // An edited document that fails to open falls back to the original, and opening is tried
        // again on the next edited page.
        doc = copy.EditedDoc != 0 ? copy.EditedDoc : copy.Doc;
      }
      var page = Pdfium.FPDF_LoadPage(doc, index);
      if (page == 0) throw new InvalidOperationException($"Page {index + 1} could not be read");
      // Runs once per page and copy, even when the page is later dropped and loaded again.
      if (copy.Prepared.Add((edited, index))) s.PreparePage?.Invoke(doc, index, page);
      kept.Add((copy, edited, index, page));
      pool.Hold(this, new PageKey(s.DocId, s.Version, edited, index), true);
      // The new page is last, so eviction never closes the page about to be returned.
      if (kept.Count > KeepPages) Drop(0);
      return page;
    }

    /// <summary>Give up the holds that no open page backs any more.</summary>
    private void Unreserve()
    {
      List<PageKey>? stale = null;
      lock (pool.gate)
        foreach (var pk in Holds)
          if (!kept.Any(k => k.Copy.Source.DocId == pk.DocId && k.Copy.Source.Version == pk.Version && k.Edited == pk.Edited && k.Index == pk.Index))
            (stale ??= []).Add(pk);
      if (stale is not null)
        foreach (var pk in stale) pool.Hold(this, pk, false);
    }

    private void Drop(int i)
    {
      var entry = kept[i];
      Pdfium.FPDF_ClosePage(entry.Page);
      kept.RemoveAt(i);
      pool.Hold(this, new PageKey(entry.Copy.Source.DocId, entry.Copy.Source.Version, entry.Edited, entry.Index), false);
    }

    /// <summary>
    /// Renders the job's page, or its region, at its scale and quarter turns onto white, and hands
    /// the BGRA pixels to the sink. Null when the source is gone or the job was stopped.
    /// </summary>
    private unsafe RenderResult? Draw(Job job)
    {
      var start = System.Diagnostics.Stopwatch.GetTimestamp();
      var req = job.Req;
      if (pool.SourceOf(req.DocId) is not { } s) return null;
      var page = PageOf(s, req.Page);
      s.Present?.Invoke(req.Page, page, req.Plain);
      int rot = (req.Rotate % 4 + 4) % 4;
      var info = s.Pages[req.Page];
      double w = rot % 2 == 1 ? info.Height : info.Width, h = rot % 2 == 1 ? info.Width : info.Height;
      int fw = (int)Math.Round(w * req.Scale), fh = (int)Math.Round(h * req.Scale);
      var r = req.Region ?? new PixelRect(0, 0, fw, fh);
      var bmp = Pdfium.FPDFBitmap_CreateEx(r.W, r.H, Pdfium.FPDFBitmap_BGRA, null, 0);
      if (bmp == 0) return null;
      try
      {
        Pdfium.FPDFBitmap_FillRect(bmp, 0, 0, r.W, r.H, 0xFFFFFFFF);
        var pause = new Pdfium.IFSDK_PAUSE { version = 1, NeedToPauseNow = &NeedToPause };
        pausing = job;
        var status = Pdfium.FPDF_RenderPageBitmap_Start(bmp, page, -r.X, -r.Y, fw, fh, rot, Pdfium.FPDF_ANNOT, &pause);
        while (status == Pdfium.FPDF_RENDER_TOBECONTINUED && job.Stop == None) status = Pdfium.FPDF_RenderPage_Continue(page, &pause);
        Pdfium.FPDF_RenderPage_Close(page);
        if (job.Stop != None) return null;
        var image = pool.sink(req, (nint)Pdfium.FPDFBitmap_GetBuffer(bmp), r.W, r.H, Pdfium.FPDFBitmap_GetStride(bmp));
        Interlocked.Increment(ref pool.drawn);
        return new RenderResult(r.W, r.H, image, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
      }
      finally { pausing = null; Pdfium.FPDFBitmap_Destroy(bmp); }
    }

    /// <summary>
    /// Returns 1 once the current job is Cancelled or Back, so PDFium stops a progressive render
    /// early.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe int NeedToPause(Pdfium.IFSDK_PAUSE* p) => pausing is { Stop: not None } ? 1 : 0;

    private sealed class Copy
    {
      public required RenderSource Source;
      public nint Doc;
      public nint EditedDoc;
      public readonly HashSet<(bool Edited, int Index)> Prepared = [];
    }
  }

  public delegate object PixelSink(RenderRequest req, nint data, int width, int height, int stride);
}
