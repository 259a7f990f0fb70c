using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Zalvidor.Native;

/// <summary>Resolves the engine's native library without a wrapper package: bundle-relative under <c>runtimes/{rid}/native</c>, assembly-local, then the system loader.</summary>
// Resolving "embedpdf" here is what lets every [LibraryImport("embedpdf")] in the assembly find the bundle-relative binary.
public static class NativeLoader {
    /// <summary>
    /// Runs when the module loads, before any native call can be resolved.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => NativeLibrary.SetDllImportResolver(typeof(NativeLoader).Assembly, Resolve);

    private static nint Resolve(string name, Assembly asm, DllImportSearchPath? path) {
        // Zero hands other names back to the default search.
        if (name != "embedpdf")
            return nint.Zero;

        var p = Find(name);
        if (p != null && NativeLibrary.TryLoad(p, out var h))
            return h;
        // Zero also when the file is absent or fails to load, so the system loader gets a try.
        return nint.Zero;
    }

    /// <summary>
    /// Given "onnxruntime", this yields onnxruntime.dll, libonnxruntime.dylib or libonnxruntime.so.
    /// </summary>
    public static string FileName(string name) =>
        OperatingSystem.IsWindows() ? name + ".dll" :
        OperatingSystem.IsMacOS() ? "lib" + name + ".dylib" : "lib" + name + ".so";

    /// <summary>Path searched for <paramref name="name"/> next to the application: bundle-relative under <c>runtimes/{rid}/native</c>, assembly-local, then nothing. Null when absent.</summary>
    public static string? Find(string name) {
        var file = FileName(name);
        // The runtime-specific folder comes first, so it wins over a copy beside the assembly.
        string[] candidates = [
            Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native", file),
            Path.Combine(AppContext.BaseDirectory, file)
        ];
        foreach (var p in candidates)
            if (File.Exists(p)) return p;
        return null;
    }
}
