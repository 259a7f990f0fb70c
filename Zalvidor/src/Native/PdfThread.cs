/*
 * Runs delegates one at a time on a single background thread, which starts and ends a native
 * Pdfium thread context around its work. Invoke queues a delegate and returns a task that ends
 * with its result or exception. Calls made from that thread run at once. Dispose stops new work,
 * lets queued items finish, then raises Closing.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Zalvidor.Native;

public sealed class PdfThread : IDisposable {
    readonly Thread thread;
    readonly BlockingCollection<Action> work = [];
    public event Action? Closing;
    public bool IsCurrent => Thread.CurrentThread == thread;

    public PdfThread(string name) {
        thread = new(Loop) { IsBackground = true, Name = name };
        thread.Start();
    }

    public Task<T> Invoke<T>(Func<T> fn) {
        // Continuations run asynchronously, so awaiting code does not resume on the Pdfium thread
        // once the result is set.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Running inline stops a queued item from deadlocking while it waits on a nested Invoke.
        if (IsCurrent) {
            try { tcs.SetResult(fn()); }
            catch (Exception ex) { tcs.SetException(ex); }
            return tcs.Task;
        }
        work.Add(() => {
            try { tcs.SetResult(fn()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }
    public Task Invoke(Action fn) => Invoke(() => { fn(); return true; });

    void Loop() {
        Pdfium.EPDF_InitThread();
        try {
            // The loop ends only after CompleteAdding, once the queue is empty.
            foreach (var item in work.GetConsumingEnumerable()) item();
        }
        finally {
            try { Closing?.Invoke(); } catch { } //dont fret, we're shutting down
            Pdfium.EPDF_ShutdownThread();
        }
    }

    public void Dispose() {
        work.CompleteAdding();
        // The worker cannot join itself. Other callers wait at most five seconds.
        if (!IsCurrent) thread.Join(TimeSpan.FromSeconds(5));
    }
}
