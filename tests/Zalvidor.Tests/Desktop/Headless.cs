using Avalonia;
using Avalonia.Headless;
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
        return HeadlessUnitTestSession.StartNew(typeof(Headless));
    });

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .WithInterFont()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Runs on the UI thread, where the window lives, to the end of f.</summary>
    public static Task Run(Func<Task> f) => session.Value.Dispatch(async () => { await f(); return 0; }, CancellationToken.None);

    /// <summary>A main window as App makes it, shown.</summary>
    public static MainWindow Window()
    {
        var w = new MainWindow(new EngineClient(Zalvidor.Desktop.Viewer.Pictures.Sink));
        w.Show();
        return w;
    }
}
