using Avalonia.Headless;
using Zalvidor.Tests.Engine;

namespace Zalvidor.Tests.Desktop;

public class WindowTests
{
    [Fact]
    public Task OpensAPdf() => Headless.Run(async () =>
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.pdf");
        await File.WriteAllBytesAsync(path, TestPdf.Plan());
        var w = Headless.Window();
        await w.OpenFromShell(path);
        var frame = w.CaptureRenderedFrame();
        Assert.NotNull(frame);
        w.Close();
    });
}
