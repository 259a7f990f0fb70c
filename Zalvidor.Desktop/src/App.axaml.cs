namespace Zalvidor.Desktop;

using Avalonia;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zalvidor.Desktop.Ui;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Zalvidor.Engine;
using Zalvidor.Desktop.Viewer;
using Avalonia.Themes.Fluent;
using System.Collections.Generic;
using System.Runtime.Versioning;


public sealed class App: Avalonia.Application
{
    public static readonly List<(string what, double ms)> Marks = [];
    public static void Mark(string what)
    {
        // Each mark holds the milliseconds since the process started. The lock guards the list
        // against calls from more than one thread.
        lock (Marks) Marks.Add((what, (DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds));
    }

    /// The user's theme choice: "system", "light" or "dark".
    public static string Theme { get; private set; } = "system";

    /// File ordering as people expect it: by number, wherever the names carry one.
    public static readonly StringComparer ByName = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture,
        System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering);

    static App instance;

    public override void Initialize()
    {
        // This must be set before SetTheme below, which does nothing while instance is null.
        instance = this;
        Res.Register(Resources);
        Styles.Add(new FluentTheme());
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://ZALVIDOR/"))
            { Source = new Uri("avares://ZALVIDOR/Theme.axaml") });
        // Under "system", this keeps the resources in step when the OS switches between light and
        // dark.
        ActualThemeVariantChanged += (_, _) => Res.Apply(ActualThemeVariant == ThemeVariant.Dark);
        // keep: false avoids writing the stored choice straight back. A choice never made here
        // is the one imported from the older app (pmk.theme); nothing stored means "system".
        SetTheme(AppSettings.Get("jaltelix.theme") ?? AppSettings.Get("pmk.theme") ?? "system", keep: false);
    }

    /// The window's icon.
    public static Avalonia.Controls.WindowIcon Icon => icon ??= LoadIcon();
    static Avalonia.Controls.WindowIcon icon;

    static Avalonia.Controls.WindowIcon LoadIcon()
    {
        try
        {
            using var s = Avalonia.Platform.AssetLoader.Open(new Uri("avares://ZALVIDOR/Assets/zalvidor.ico"));
            return new Avalonia.Controls.WindowIcon(s);
        }
        catch { return null; }
    }

    /// "light", "dark" or "system": what Theme.axaml aims at, and what is
    /// remembered. The change reaches every open window at once.
    public static void SetTheme(string t, bool keep = true)
    {
        if (instance is not { } a) return;
        // Any value other than "light" or "dark", including an unknown stored one, becomes
        // "system".
        Theme = t is "light" or "dark" ? t : "system";
        a.RequestedThemeVariant = Theme == "light" ? ThemeVariant.Light
            : Theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Default;
        // This is applied here too, not left to the change event, so the resources match even when
        // the actual variant doesn't change.
        Res.Apply(a.ActualThemeVariant == ThemeVariant.Dark);
        if (keep) AppSettings.Set("jaltelix.theme", Theme);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            var args = (d.Args ?? []);
            Errors.Watch();
            var client = new EngineClient(Viewer.Pictures.Sink);
            // In a combine or convert run, the files are neither prefetched nor predrawn. They go
            // to the batch instead.
            var converting = args.Contains("--combine") || args.Contains("--convert");
            if (!converting)
                foreach (var f in FilesOf(args))
                    MainWindow.Prefetch(client, f);
            var w = new MainWindow(client);
            Mark("window made");
            // Predraw happens only when exactly one file is given.
            if (!converting && FilesOf(args) is [var one]) w.Predraw(one);
            w.Opened += (_, _) => Mark("window shown");
            d.MainWindow = w; d.ShutdownMode = Avalonia.Controls.ShutdownMode.OnLastWindowClose;
            Instance.Serve(Received);
            Automation.Serve();
            _ = Start(w, args);
        }
        base.OnFrameworkInitializationCompleted();
    }

    static List<string> FilesOf(string[] args)
    {
        // These options take the next argument as their value, so that value is never a file. For
        // "--log x.txt a.pdf", only a.pdf counts. Anything starting with '-' is never a file.
        HashSet<string> valued = ["--shot", "--steps", "--log", "--settings", "--viewport", "--instance"];
        return [.. args.Where((a, i) => !a.StartsWith('-') && (i == 0 || !valued.Contains(args[i - 1])))];
    }

    /// The first window opens with the files the command line asked for, then
    /// any --shot script runs.
    public static async Task Start(MainWindow w, string[] args)
    {
        // Once the window is shown: a file that can't be opened says so over it, and closing
        // that message, were it the only window, would end the program.
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        w.Opened += (_, _) => shown.TrySetResult();
        await shown.Task;
        if (BatchOf(args) is var (mode, files)) await AddBatch(mode, files);
        else foreach (var f in FilesOf(args)) await w.OpenFromShell(f);
        await Script.Run(w, args);
    }

    /// A later hand-off opens in the front window. Several, passed in one
    /// go, are a whole job.
    static async void Received(string[] args)
    {
        if (MainWindow.LastActive is not { } w) return;
        w.BringForward();
        if (BatchOf(args) is var (mode, files)) { await AddBatch(mode, files); return; }
        // LastActive is read again for each file because the front window may change across
        // awaits.
        foreach (var f in FilesOf(args)) await (MainWindow.LastActive ?? w).OpenFromShell(f);
    }

    /// Sending files one at a time meant one copy of ZALVIDOR per file, each
    /// asking the same question: they always share an instance now, and a
    /// burst of them is gathered into whatever was asked for.
    static string batchMode;
    static readonly List<string> batchFiles = [];
    static System.Threading.CancellationTokenSource batchWait;

    static (string mode, List<string> files)? BatchOf(string[] args)
    {
        if (args.Contains("--combine"))
            return ("combine", [.. FilesOf(args).Where(File.Exists).Select(Path.GetFullPath)]);
        if (args.Contains("--convert"))
            return ("convert", [.. FilesOf(args).Where(File.Exists).Select(Path.GetFullPath)]);
        return null;
    }

    static async Task AddBatch(string mode, List<string> files)
    {
        // A job of the other mode is handed on first, without waiting for it.
        if (batchMode != null && batchMode != mode) HandBatch();
        batchMode = mode;
        // Duplicates under MainWindow.PathComparer are dropped, so a file sent twice is listed
        // once.
        foreach (var f in files) if (!batchFiles.Contains(f, MainWindow.PathComparer)) batchFiles.Add(f);
        // Each arrival restarts the 1.5 s wait, and only the last call of a burst hands the job
        // on. Hand-offs 1 s apart are handed 1.5 s after the final one.
        batchWait?.Cancel();
        var cancel = batchWait = new();
        try { await Task.Delay(1500, cancel.Token); } catch (OperationCanceledException) { return; }
        await HandBatch();
    }

    static Task HandBatch()
    {
        (var mode, var files) = (batchMode, batchFiles.Order(ByName).ToList());
        batchMode = null; batchFiles.Clear(); batchWait?.Cancel(); batchWait = null;
        // With no files or no window, the gathered job is dropped.
        if (files.Count == 0 || MainWindow.LastActive is not { } w) return Task.CompletedTask;
        return mode == "combine" ? w.CombineDialog(files) : w.ConvertFiles(files);
    }
}

/// "ZALVIDOR has stopped" is never seen: what went wrong goes to a log, and
/// to whoever asked — a whole job has to step aside rather than lose work.
static class Errors
{
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ZALVIDOR Desktop", "errors.log");
    static DateTime lastSaid;
    static bool saying;

    public static void Watch()
    {
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log("window", e.Exception);
            // Marking the exception handled keeps the app running.
            e.Handled = true;
            Say(e.Exception);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Usually a picture catching up with a page that has moved on;
            // so common that saying so would be a nuisance, not a help.
            Log("task", e.Exception);
            e.SetObserved();
        };
        // This only logs. An ExceptionObject that isn't an Exception is logged as null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("fatal", e.ExceptionObject as Exception);
    }

    static void Log(string where, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            // Past 1 MiB (1,048,576 bytes), the log starts over.
            if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1 << 20) File.Delete(LogPath);
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    static void Say(Exception ex)
    {
        if (MainWindow.LastActive is not { } w) return;
        try { w.Hint("Something went wrong: " + ex.Message); } catch { }
        // The hint is always shown, but the box never appears during a script, while one is up, or
        // within 10 s of the last.
        if (Script.Running || saying || (DateTime.Now - lastSaid).TotalSeconds < 10) return;
        lastSaid = DateTime.Now;
        // A message box raised from one catch-up with another is how one slip
        // ended in a run of boxes — this is not worth that risk.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // This is checked again because two posts can be queued before either runs.
            if (saying) return; saying = true;
            try
            {
                var n = Environment.NewLine + Environment.NewLine;
                MessageBox.Show(MainWindow.LastActive, $"Something went wrong, and what you were doing may not have been done.{n}{ex.Message}"
                    + $"{n}Your documents are still open: save them, then start ZALVIDOR again.{n}Details are in {LogPath}",
                    "ZALVIDOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { } finally { saying = false; lastSaid = DateTime.Now; }
        });
    }
}
