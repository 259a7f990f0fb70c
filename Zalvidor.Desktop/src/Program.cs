namespace Zalvidor.Desktop;

using System;
using System.Globalization;
using Avalonia;

public static class Program
{
    /// A requested logical size for non-interactive use (screenshots): the
    /// window is laid out at it, just as if it appeared on a screen that big.
    public static Size? Viewport { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        App.Mark("startup");
        // When Instance.HandOff returns true, this process exits with 0 before the viewport is
        // read or any window is built.
        if (Instance.HandOff(args)) return 0;
        var at = Array.IndexOf(args, "--viewport");
        // "--viewport 1280x800" gives a 1280 by 800 size. Invariant culture makes '.' the decimal
        // point in any locale. A value that doesn't split into exactly two parts leaves Viewport
        // null.
        if (at >= 0 && at + 1 < args.Length
          && args[at + 1].Split('x') is { Length: 2 } size)
            Viewport = new Size(double.Parse(size[0], CultureInfo.InvariantCulture),
                                double.Parse(size[1], CultureInfo.InvariantCulture));
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// 512L &lt;&lt; 20 is 536,870,912 bytes, or 512 MiB.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()                 // bundled type
        .With(new SkiaOptions { MaxGpuResourceSizeBytes = 512L << 20 });  // tiles stay on the card
}
