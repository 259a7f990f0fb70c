using System.Reflection;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop;
using Zalvidor.Engine;

namespace Zalvidor.Tests.Desktop;

// The desktop program's App on Avalonia's headless platform (drawn by Skia), one session for the
// whole test run, with its settings in a folder of its own.
public static class Headless
{
    static readonly Lazy<HeadlessUnitTestSession> session = new(() =>
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zalvidor-settings").FullName);
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<MainWindow>((w, _) => open.Add(w));
        Avalonia.Controls.Window.WindowClosedEvent.AddClassHandler<MainWindow>((w, _) => open.Remove(w));
        return HeadlessUnitTestSession.StartNew(typeof(Headless), AvaloniaTestIsolationLevel.PerAssembly);
    });

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With(Picker.Factory);

    /// <summary>Runs on the UI thread, where the window lives; done when f is done, failing when it fails.
    /// One test at a time: their awaits would otherwise interleave on that thread, taking each
    /// other's dialog answers. A window a test leaves open is closed after it: it would keep the
    /// keyboard, which is one for all windows here, and take the next test's keys.</summary>
    public static Task Run(Func<Task> f) => session.Value.Dispatch(async () =>
    {
        await one.WaitAsync();
        try { await f(); } finally { foreach (var w in open.ToList()) Use.Close(w); one.Release(); }
        return true;
    }, CancellationToken.None);

    static readonly SemaphoreSlim one = new(1);
    static readonly HashSet<MainWindow> open = [];

    /// <summary>A main window as App makes it, shown.</summary>
    public static MainWindow Window()
    {
        var w = new MainWindow(new EngineClient(Zalvidor.Desktop.Viewer.Pictures.Sink));
        w.Show();
        return w;
    }

    // The file pickers, answered with the paths queued in Next as a user picks them, several
    // files at once separated by '|' (the headless platform has none).
    public class Picker : DispatchProxy
    {
        public static readonly Queue<string> Next = new();
        string? path;

        public static IStorageProviderFactory Factory => Make<IStorageProviderFactory>(null);

        static T Make<T>(string? path) where T : class
        {
            var p = Create<T, Picker>();
            ((Picker)(object)p).path = path;
            return p;
        }

        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            "CreateProvider" => Make<IStorageProvider>(null),
            "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([.. Next.Dequeue().Split('|').Select(Make<IStorageFile>)]),
            "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Make<IStorageFile>(Next.Dequeue())),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Make<IStorageFolder>(Next.Dequeue())]),
            "get_Path" => new Uri(path!),
            "get_Name" => Path.GetFileName(path),
            _ => Task.FromResult<IStorageFolder?>(null),
        };
    }
}
