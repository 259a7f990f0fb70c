/*
 * Gives synchronous UI code native file and folder pickers, a way to wait on tasks, and a way to
 * hand files to the system's associated programs. Each dialog class turns its properties into
 * Avalonia picker options and uses the storage provider of the given owner or the main window. It
 * keeps a MainWindow.HoldOthers scope open while the picker runs and blocks on the picker through
 * Sync.Wait, which runs a nested dispatcher frame. A dialog returns true only when the pick yields
 * a local path, which it stores in FileName, FileNames or FolderName. Shell starts a per-platform
 * command and swallows any failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SFile = System.IO.File;
using SPath = System.IO.Path;

namespace Zalvidor.Desktop.Ui;

// File dialogs on Avalonia's storage provider (async), behind a synchronous surface that suits
// the rest of the UI code.

/// <summary>Waits on a task from UI code that cannot be made async.</summary>
public static class Sync
{
    /// <summary>Wait for a task to finish inside a dispatcher frame, so the UI keeps running while it does.</summary>
    public static T Wait<T>(Task<T> t)
    {
        // An already finished task pushes no frame, and its result is read straight away.
        if (!t.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the thread pool, so it posts back to the UI thread to end
            // the frame. A faulted or cancelled task also ends the frame, and GetResult below then
            // rethrows.
            t.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
        }
        // GetResult rethrows the task's own exception rather than an AggregateException.
        return t.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Wraps the task in one returning 0 so the generic overload can wait on it; the inner
    /// GetResult passes any fault through.
    /// </summary>
    public static void Wait(Task t) => Wait(t.ContinueWith(x => { x.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default));
}

public abstract class FileDialogBase
{
    public string Filter { get; set; } = "";
    public string InitialDirectory { set; get; }
    public string FileName { get; set; } = "";
    public string Title { get; set; } = "";
    public string DefaultExt { get; set; } = "";

    public abstract bool? ShowDialog(Window owner = null);

    /// <summary>"Word documents|*.docx|All files|*.*" - the pairs a picker expects, with ';'
    /// between a filter's patterns.</summary>
    protected List<FilePickerFileType> Types()
    {
        // The filter is read as name/patterns pairs, and an odd trailing part with no patterns is
        // dropped. "PDF|*.pdf; *.xps" gives one type with patterns "*.pdf" and "*.xps" after
        // trimming; an empty Filter gives an empty list.
        var parts = Filter.Split('|');
        var outp = new List<FilePickerFileType>();
        for (var i = 0; i + 1 < parts.Length; i += 2)
            outp.Add(new FilePickerFileType(parts[i]) { Patterns = parts[i + 1].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) });
        return outp;
    }

    /// <summary>
    /// Null when neither the owner nor a main window exists, and each ShowDialog then returns false
    /// without showing anything.
    /// </summary>
    protected static IStorageProvider Provider(Window owner)
        => (owner ?? UiExt.Main)?.StorageProvider;

    protected IStorageFolder Start(IStorageProvider sp)
    {
        // InitialDirectory wins; otherwise the folder of a rooted FileName is used, and a relative
        // FileName gives no start. A folder that does not exist gives null, so the picker chooses
        // its own start.
        var dir = InitialDirectory ?? (SPath.IsPathRooted(FileName) ? SPath.GetDirectoryName(FileName) : null);
        if (dir == null || !Directory.Exists(dir))
            return null;
        // GetFullPath normalises the directory before it becomes a file URI for the provider
        // lookup.
        return Sync.Wait(sp.TryGetFolderFromPathAsync(new Uri(SPath.GetFullPath(dir))));
    }
}

public sealed class OpenFileDialog : FileDialogBase
{
    public bool Multiselect { get; set; }
    public string[] FileNames { get; private set; } = Array.Empty<string>();

    public override bool? ShowDialog(Window owner = null)
    {
        var sp = Provider(owner);
        if (sp == null) return false;
        using var holdOthers = MainWindow.HoldOthers(owner ?? UiExt.Main, null);
        var p = new FilePickerOpenOptions { Title = Title.Length > 0 ? Title : null, AllowMultiple = Multiselect,
            FileTypeFilter = Types(), SuggestedStartLocation = Start(sp) };
        var picked = Sync.Wait(sp.OpenFilePickerAsync(p));
        // Picked items with no local path are dropped, so picking only such items counts as a
        // cancel; FileName becomes the first path that remains.
        FileNames = picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
        if (FileNames.Length == 0) return false;
        FileName = FileNames[0];
        return true;
    }
}

public sealed class SaveFileDialog : FileDialogBase
{
    public override bool? ShowDialog(Window owner = null)
    {
        var sp = Provider(owner);
        if (sp == null) return false;
        using var holdOthers = MainWindow.HoldOthers(owner ?? UiExt.Main, null);
        // An empty Title is passed as null so the picker shows its own. Only the name part of
        // FileName is suggested, and ".pdf" in DefaultExt becomes "pdf".
        var p = new FilePickerSaveOptions { Title = Title.Length > 0 ? Title : null,
            SuggestedFileName = System.IO.Path.GetFileName(FileName), DefaultExtension = DefaultExt.TrimStart('.'),
            FileTypeChoices = Types(), SuggestedStartLocation = Start(sp), ShowOverwritePrompt = true };
        var f = Sync.Wait(sp.SaveFilePickerAsync(p));
        // f is null when the user cancels.
        var path = f?.TryGetLocalPath();
        if (path == null) return false;
        FileName = path;
        return true;
    }
}

public sealed class OpenFolderDialog : FileDialogBase
{
    public string FolderName { get; private set; } = "";

    public override bool? ShowDialog(Window owner = null)
    {
        var sp = Provider(owner);
        if (sp == null) return false;
        using var holdOthers = MainWindow.HoldOthers(owner ?? UiExt.Main, null);
        var p = new FolderPickerOpenOptions { Title = Title.Length > 0 ? Title : null, SuggestedStartLocation = Start(sp) };
        var r = Sync.Wait(sp.OpenFolderPickerAsync(p));
        // Only the first folder picked is used; an empty result or one with no local path returns
        // false.
        if (r.Count == 0 || r[0].TryGetLocalPath() is not { } f) return false;
        FolderName = f;
        return true;
    }
}

/// <summary>Opens a file (or a folder) with whatever the system associates with it.</summary>
public static class Shell
{
    public static void Open(string target)
    {
        try
        {
            // Windows opens the target through shell execute; macOS uses "open" and other systems
            // "xdg-open". Both take the target as one argument, so spaces need no quoting.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { target });
            else Process.Start("xdg-open", new[] { target });
        }
        catch { /* nothing associated with it, not worth an error box */ }
    }

    /// <summary>Show the file selected in its folder where the platform offers it;
    /// if not, open the folder.</summary>
    public static void Reveal(string @file)
    {
        try
        {
            // Explorer's /select takes the quoted path. Systems other than Windows and macOS have
            // no select, so they open the containing folder, or the path itself when it has no
            // parent.
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", "/select,\"" + @file + "\"");
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { "-R", @file });
            else Open(Path.GetDirectoryName(@file) ?? @file);
        }
        catch { }
    }
}
