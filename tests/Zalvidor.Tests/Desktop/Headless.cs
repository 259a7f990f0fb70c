using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;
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
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With<IStorageProviderFactory>(new Pickers());

    /// <summary>Runs on the UI thread, where the window lives.</summary>
    public static Task Run(Func<Task> f) => session.Value.Dispatch(async () => { await f(); return 0; }, CancellationToken.None);

    /// <summary>The file that a window's file picker answers with, as a user who picks it, when it
    /// is set as the window first asks for its pickers; else the window gets the platform's.</summary>
    public static string? Pick;

    sealed class Pickers : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel _) => Pick is null ? null! : Picker.For(Pick);
    }

    public class Picker : DispatchProxy
    {
        string path = "";
        public static IStorageProvider For(string path)
        {
            var p = DispatchProxy.Create<IStorageProvider, Picker>();
            ((Picker)(object)p).path = path;
            return p;
        }
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Task.FromResult<IReadOnlyList<IStorageFile>>([Picked.For(path)]),
            _ => throw new NotSupportedException(m.Name),
        };
    }

    public class Picked : DispatchProxy
    {
        Uri? path;
        public static IStorageFile For(string path)
        {
            var f = DispatchProxy.Create<IStorageFile, Picked>();
            ((Picked)(object)f).path = new Uri(path);
            return f;
        }
        protected override object? Invoke(MethodInfo? m, object?[]? args) => m!.Name == "get_Path" ? path : null;
    }

    /// <summary>A main window as App makes it, shown.</summary>
    public static MainWindow Window()
    {
        var w = new MainWindow(new EngineClient(Zalvidor.Desktop.Viewer.Pictures.Sink));
        w.Show();
        return w;
    }
}
