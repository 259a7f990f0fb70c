/*
 * Splits the shown document into several PDF files. It also declares Win32 print-dialog and GDI
 * printing interop, the per-tab state record, and single-instance launching. SplitIntoFiles
 * collects bookmark positions from the store and asks for a split mode. It then builds lists of
 * zero-based page indexes with a file name for each list. The engine returns one byte array per
 * list, and each is written into a folder without replacing existing files. Instance.HandOff
 * either takes a per-user named mutex or forwards the JSON command line over a named pipe. Serve
 * listens on that pipe only after HandOff made this launch the instance.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Text.Json;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using AvRect = Avalonia.Rect;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    enum SplitWay { None, Vertical, Horizontal }

    /// <summary>Splits the shown document into several PDFs - every n pages, at each
    /// top-level bookmark, or by page ranges - and saves them into a folder.</summary>
    internal async Task SplitIntoFiles(string? toFolder = null)
    {
        // The tab is captured once, so the awaited work below stays on the document that was shown
        // when the command started.
        var d = shown;
        if (d is null)
        {
            Notice("Open a PDF first");
            return;
        }
        // Each page index is kept once; the first bookmark's title wins, and bookmarks whose page
        // isn't found (index below zero) are dropped. Sorting makes the groups below contiguous:
        // bookmarks on pages 5, 0, 5 give marks at 0 and 5.
        var n = store.Pages.Count;
        var marks = new List<(string Title, int Index)>();
        foreach (var b in store.Bookmarks)
        {
            var i = store.PageIndexOf(b.Page);
            if (i >= 0 && !marks.Any(m => m.Index == i)) marks.Add((b.Title, i));
        }
        marks.Sort((a, b) => a.Index.CompareTo(b.Index));
        // The page-name option is offered only when at least one page has a label.
        bool labelled = store.Pages.Any(p => p.Label != null);

        var dlg = new Options(this, "Split into several PDFs", "Split");
        dlg.Note("Each new PDF has its pages as they are now, markups"
            + (store.HeaderFooter != null ? ", header and footer" : "") + " included. This document is not changed.");
        var everyRow = dlg.Row();
        var every = dlg.Named("by=every", dlg.Radio("Every", "by", true, everyRow));
        // The upper bound is at least 1, so a document with no pages still gives a valid range.
        var everyN = dlg.Named("every", new NumberBox(1, Math.Max(1, n), 1, null, true) { Number = 1, Width = 90 });
        everyRow.Children.Add(everyN);
        everyRow.Children.Add(new TextBlock { Text = " page(s)", VerticalAlignment = VerticalAlignment.Center });
        var byBookmarks = dlg.Named("by=bookmarks",
            dlg.Radio($"At each top-level bookmark ({marks.Count}), named after it", "by", false, null));
        // Disabling this option when there are no marks matters, because the bookmark branch reads
        // marks[0].
        byBookmarks.IsEnabled = marks.Count > 0;
        var rangesRow = dlg.Row();
        var byRanges = dlg.Named("by=ranges", dlg.Radio("Page ranges", "by", false, rangesRow));
        var ranges = dlg.Named("ranges", UiExt.Tip(
            new TextBox { Width = 160, VerticalAlignment = VerticalAlignment.Center }, "e.g. 1-5, 6-12, 13-"));
        // Focusing the ranges box selects the ranges option, so typed ranges are actually used.
        ranges.GotFocus += (_, _) => byRanges.IsChecked = true;
        rangesRow.Children.Add(ranges);
        var byNames = labelled
            ? dlg.Named("bynames", dlg.Check("Name the files by page names (e.g. “Plan - S-201.pdf”)", true, null))
            : null;
        dlg.Remember("split", new (string, Control)[]
        {
            ("every", every), ("everyN", everyN), ("bookmarks", byBookmarks), ("bynames", byNames!)
        });
        dlg.Note("The files are saved into a folder you choose (existing files are not overwritten).");
        if (!dlg.Ask()) return;

        // The base name is the document name with a trailing ".pdf" removed in any case, so
        // "Report.PDF" becomes "Report".
        var bas = SafeName(Regex.Replace(d.Name, @"\.pdf$", "", RegexOptions.IgnoreCase));
        var useNames = byNames?.IsChecked == true;

        List<List<int>> groups;
        List<string> names;
        if (byBookmarks.IsChecked == true)
        {
            groups = new();
            names = new();
            // Pages before the first bookmark get a file of their own, named like an ordinary page
            // range.
            if (marks[0].Index > 0)
            {
                groups.Add(Enumerable.Range(0, marks[0].Index).ToList());
                names.Add(NameOf(groups[0]));
            }
            for (var x = 0; x < marks.Count; x++)
            {
                // Each bookmark's group runs up to the next mark or the end of the document. With
                // n = 20 and marks at 0, 5 and 12, the groups are pages 0–4, 5–11 and 12–19.
                var end = x + 1 < marks.Count ? marks[x + 1].Index : n;
                groups.Add(Enumerable.Range(marks[x].Index, end - marks[x].Index).ToList());
                names.Add($"{bas} - {SafeName(marks[x].Title)}");
            }
        }
        else if (byRanges.IsChecked == true)
        {
            // A null result from ParseGroups means the text did not parse as ranges within 1..n;
            // nothing is split.
            var parsed = ParseGroups(ranges.Text ?? "", n);
            if (parsed == null)
            {
                Notice($"Enter page ranges from 1 to {n}, e.g. 1-5, 6-12, 13-");
                return;
            }
            groups = parsed;
            names = parsed.Select(NameOf).ToList();
        }
        else
        {
            // The chunk size is rounded and clamped to 1..n. The group count is the ceiling of
            // n/k: n = 10, k = 3 gives groups 0–2, 3–5, 6–8 and 9. With n = 0 there are no groups,
            // so the check below stops the split.
            var k = Math.Max(1, Math.Min(n, (int)Math.Round(everyN.Number ?? 1)));
            groups = Enumerable.Range(0, (n + k - 1) / k)
                .Select(i => Enumerable.Range(i * k, Math.Min(k, n - i * k)).ToList()).ToList();
            names = groups.Select(NameOf).ToList();
        }
        // A single group (or none) would only copy the document.
        if (groups.Count < 2)
        {
            Notice("That makes only one file: nothing to split (Extract saves selected pages)");
            return;
        }
        // Repeated names get a counter from the second one on: the second "Plan - p1" becomes
        // "Plan - p1 (2)". ".pdf" is appended to every name here.
        var seen = new Dictionary<string, int>();
        names = names.Select(Unique).ToList();

        // A caller-given folder skips the picker.
        var folder = toFolder;
        if (folder == null)
        {
            var pick = new OpenFolderDialog { Title = "Save the files in" };
            // The picker starts in the document's own folder when it was opened from a file.
            if (d.Path != null) pick.InitialDirectory = Path.GetDirectoryName(d.Path);
            if (pick.ShowDialog(this) != true) return;
            folder = pick.FolderName;
        }

        try
        {
            Hint($"Splitting into {groups.Count} files…");
            // The loop pairs files[i] with names[i], so the engine's results are taken in the same
            // order as groups.
            var files = await engine.Split(d.Result.DocId, SaveRequestOf(d),
                groups);
            var saved = new List<string>();
            for (var i = 0; i < files.Count; i++)
            {
                var path = Path.Combine(folder, names[i]);
                // Existing files are kept: the stem gets " (2)", " (3)" and so on until a free
                // path is found.
                for (var copy = 2; File.Exists(path); copy++)
                    path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(names[i])} ({copy}).pdf");
                await File.WriteAllBytesAsync(path, files[i]);
                saved.Add(Path.GetFileName(path));
            }
            Notice($"Saved {saved.Count} files in {folder}");
        }
        catch (Exception ex)
        {
            // Files written before a failure stay in the folder; only the message is shown.
            Notice("Split failed: " + ex.Message);
        }

        // The name comes from the first page's label when names were chosen and that page has one;
        // otherwise it uses 1-based page numbers. The group [4, 5, 6] gives "Base - p5-7", and [4]
        // gives "Base - p5".
        string NameOf(List<int> group)
        {
            var first = store.Pages[group[0]];
            if (useNames && first.Label != null) return $"{bas} - {SafeName(first.Label)}";
            return group.Count == 1 ? $"{bas} - p{group[0] + 1}" : $"{bas} - p{group[0] + 1}-{group[^1] + 1}";
        }

        string Unique(string name)
        {
            var count = seen.TryGetValue(name, out var c) ? c + 1 : 1;
            seen[name] = count;
            return (count == 1 ? name : $"{name} ({count})") + ".pdf";
        }
    }

    /// <summary>
    /// P/Invoke declarations for the common print dialog and GDI print jobs; the constants carry
    /// the names of the matching Win32 flags and device-capability indexes.
    /// </summary>
    private static class Win
    {
        public const uint PD_RETURNDC = 0x100;
        public const uint PD_NOSELECTION = 0x4;
        public const uint PD_NOPAGENUMS = 0x8;
        public const uint PD_USEDEVMODECOPIESANDCOLLATE = 0x40000;
        public const uint PD_HIDEPRINTTOFILE = 0x100000;
        public const int HORZRES = 8;
        public const int VERTRES = 10;
        public const int LOGPIXELSX = 88;
        public const int LOGPIXELSY = 90;

        [DllImport("comdlg32.dll", EntryPoint = "PrintDlgW", CharSet = CharSet.Unicode)]
        public static extern bool PrintDlgW(ref PRINTDLGW pd);
        [DllImport("comdlg32.dll")]
        public static extern uint CommDlgExtendedError();
        [DllImport("kernel32.dll")]
        public static extern nint GlobalFree(nint h);
        [DllImport("gdi32.dll", EntryPoint = "StartDocW", CharSet = CharSet.Unicode)]
        public static extern int StartDocW(nint dc, ref DOCINFOW di);
        [DllImport("gdi32.dll")]
        public static extern int StartPage(nint dc);
        [DllImport("gdi32.dll")]
        public static extern int EndPage(nint dc);
        [DllImport("gdi32.dll")]
        public static extern int EndDoc(nint dc);
        [DllImport("gdi32.dll")]
        public static extern int AbortDoc(nint dc);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(nint dc);
        [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode)]
        public static extern nint CreateDCW(string driver, string device, string output, nint devMode);
        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(nint dc, int index);

        /// <summary>
        /// Sequential layout with Unicode strings mirrors the native DOCINFOW; cbSize has to hold
        /// the structure's size for StartDocW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DOCINFOW
        {
            public int cbSize;
            public string lpszDocName;
            public string lpszOutput;
            public string lpszDatatype;
            public uint fwType;
        }

        /// <summary>
        /// Field order must match the native PRINTDLGW exactly, because the struct is passed by
        /// reference to PrintDlgW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTDLGW
        {
            public uint lStructSize;
            public nint hwndOwner;
            public nint hDevMode;
            public nint hDevNames;
            public nint hDC;
            public uint Flags;
            public ushort nFromPage;
            public ushort nToPage;
            public ushort nMinPage;
            public ushort nMaxPage;
            public ushort nCopies;
            public nint hInstance;
            public nint lCustData;
            public nint lpfnPrintHook;
            public nint lpfnSetupHook;
            public nint lpPrintTemplateName;
            public nint lpSetupTemplateName;
            public nint hPrintTemplate;
            public nint hSetupTemplate;
        }
    }
}

/// <summary>
/// Per-tab state of one open document: its open result, its pages, the saved view and rotation, its
/// tab element, and its store state.
/// </summary>
public sealed class DocTab
{
    public required string Name;
    public string? Path;
    public required OpenResult Result;
    public required List<ViewPage> Pages;
    public (double X, double Y, double Z)? View;
    public MainWindow.ViewSpot? Spot;
    public int ViewRotate;
    public Border? TabElement;
    public List<int> Sources = new();
    /// <summary>
    /// A JSON text of an empty array until bookmarks are recorded.
    /// </summary>
    public string OpenedBookmarks = "[]";
    public StoreState? State;
    public int Pane;
    /// <summary>
    /// File length and modification time, or null when not recorded.
    /// </summary>
    public (long Length, DateTime Modified)? Stamp;
    public HashSet<string>? DrawnByPage;
}

internal static class Instance
{
    /// <summary>A second launch forwards its command line to the running instance and
    /// exits. The instance keeps the mutex it holds and its pipe name for Serve.</summary>
    private static Mutex? held;
    /// <summary>
    /// Set only when HandOff made this launch the instance; Serve does nothing while it is null.
    /// </summary>
    private static string? pipeName;

    /// <summary>Hands the command line to an already running instance with the same key
    /// (--instance) and returns true; returns false when this launch becomes the instance.
    /// Scripted runs without a key never hand off.</summary>
    public static bool HandOff(string[] args)
    {
        // A trailing "--instance" with no value counts as no key.
        int at = Array.IndexOf(args, "--instance");
        string? key = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        // The default instance keeps its flags to itself; a scripted run that wanted an
        // instance of its own names one with --instance.
        if (key is null && args.Any(a => Scripted.Contains(a))) return false;
        string baseName;
        string json;
        Mutex lock_;
        try
        {
            // The name is per user. On Windows it is also per session, from the user SID and
            // session id, so other users or sessions never share an instance. If the lookup fails,
            // this launch runs on its own.
            var user = OperatingSystem.IsWindows()
                ? System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value + "." + SessionId()
                : Environment.UserName;
            baseName = "ZALVIDOR.Desktop." + user + (key is null ? "" : "." + key);
        }
        catch { return false; }
        // Plain arguments become absolute paths so the receiving process resolves them the same
        // way. A value that follows a valued option stays as written: in ["a.pdf", "--shot",
        // "x.png"], only a.pdf is expanded.
        json = JsonSerializer.Serialize(args.Select((a, i) =>
            !a.StartsWith('-') && !(i > 0 && IsValued(args[i - 1])) ? FullPath(a) : a).ToArray());
        try
        {
            // Both launched together: exactly one of them takes the mutex and becomes the
            // instance, the other hands off.
            lock_ = new Mutex(false, (OperatingSystem.IsWindows() ? @"Local\" : "") + baseName);
        }
        catch { return false; }
        // Retries are allowed for 20 seconds while a starting instance has not yet opened its
        // pipe.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            bool got;
            // A zero timeout tests ownership without blocking.
            try { got = lock_.WaitOne(0); }
            // the previous instance exited without releasing it
            catch (AbandonedMutexException) { got = true; }
            // The mutex stays referenced in a static field for the life of the process, and its
            // name doubles as the pipe name.
            if (got) { held = lock_; pipeName = baseName; return false; }
            try
            {
                // CurrentUserOnly limits the connection to a server run by the same user; Connect
                // waits at most 500 ms.
                using var c = new System.IO.Pipes.NamedPipeClientStream(".", baseName, System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.CurrentUserOnly);
                c.Connect(500);
                // Let the running instance take foreground when it activates.
                if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(-1);
                // Disposing the writer flushes and closes the pipe, which ends the server's
                // ReadToEndAsync.
                using (var w = new StreamWriter(c)) w.Write(json);
                // This launch exits after handing off, so it releases its mutex handle.
                lock_.Dispose();
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                // Still booting: connect again until the instance answers or the time is up.
                if (DateTime.UtcNow > deadline) { lock_.Dispose(); return false; }
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>
    /// Returns 0 off Windows or when the lookup fails.
    /// </summary>
    private static uint SessionId() =>
        OperatingSystem.IsWindows() && ProcessIdToSessionId((uint)Environment.ProcessId, out var id) ? id : 0;

    /// <summary>Flags of scripted runs: without an instance key they never hand off.</summary>
    private static readonly string[] Scripted = { "--steps", "--shot", "--exit", "--settings", "--viewport" };

    // The command-line options that take a value - a PDF path may follow one, and must
    // never be mistaken for the launch's file when an instance is already running.
    private static bool IsValued(string option) => option is "--steps" or "--shot" or "--log" or "--settings" or "--viewport" or "--instance";

    /// <summary>
    /// An argument that is not a valid path is forwarded unchanged.
    /// </summary>
    private static string FullPath(string a)
    {
        try { return Path.GetFullPath(a); }
        catch { return a; }
    }

    /// <summary>Serves the single instance: the command line of every connection is
    /// passed to received on the UI thread.</summary>
    public static void Serve(Action<string[]> received)
    {
        // Returns at once unless HandOff made this launch the instance.
        if (pipeName is null) return;
        var key = pipeName;
        // Runs in the background for the life of the process, with a fresh server stream for each
        // connection.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                bool retry = false;
                try
                {
                    // -1 requests the maximum allowed number of server instances on this pipe
                    // name.
                    await using var s = new System.IO.Pipes.NamedPipeServerStream(key, System.IO.Pipes.PipeDirection.In,
                        -1, System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
                    await s.WaitForConnectionAsync();
                    string text;
                    // Reads until the client closes its end, which happens when its writer is
                    // disposed.
                    using (var r = new StreamReader(s)) text = await r.ReadToEndAsync();
                    var args = JsonSerializer.Deserialize<string[]>(text);
                    // Forwarded arguments are handed over on the UI thread, so the callback can
                    // touch the window.
                    if (args != null)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => received(args));
                }
                catch (Exception ex) when (ex is IOException or JsonException) { }
                catch { retry = true; }
                // IO and JSON errors drop only that connection and listening resumes at once; any
                // other error waits one second before a new server is created.
                if (retry) await Task.Delay(1000);
            }
        });
        GC.KeepAlive(held);
    }
}
