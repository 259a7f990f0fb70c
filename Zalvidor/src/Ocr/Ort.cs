/*
 * Calls ONNX Runtime through its C API function table: OrtApiBase.GetApi returns the table for
 * ApiVersion, and the constants are slot indices into it. The instance holds the library handle,
 * environment, CPU memory info and allocator used by its sessions. Each Session reads its first
 * input and output names once and keeps UTF-8 copies in unmanaged memory.
 */
using System.Runtime.InteropServices;
namespace Zalvidor.Ocr;

// Only what the OCR models need: a float tensor in, a float tensor out.
public unsafe sealed partial class Ort : IDisposable {
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct OrtApiBase {
        public delegate* unmanaged[Stdcall]<uint, nint*> GetApi;
        public delegate* unmanaged[Stdcall]<byte*> GetVersionString;
    }

    /// <summary>
    /// These slots follow the table order of the C API, so a wrong index calls a different
    /// function.
    /// </summary>
    private const int CreateStatus = 0, GetErrorCode = 1, GetErrorMessage = 2, CreateEnv = 3, CreateSessionFromArray = 8,
        Run = 9, CreateSessionOptions = 10, SetSessionGraphOptimizationLevel = 23, SetIntraOpNumThreads = 24,
        SessionGetInputCount = 30, SessionGetOutputCount = 31, SessionGetInputName = 36, SessionGetOutputName = 37,
        CreateTensorWithDataAsOrtValue = 49, GetTensorMutableData = 51, GetDimensionsCount = 61, GetDimensions = 62,
        GetTensorTypeAndShape = 65, CreateCpuMemoryInfo = 69, AllocatorFree = 76, GetAllocatorWithDefaultOptions = 78,
        ReleaseEnv = 92, ReleaseStatus = 93, ReleaseMemoryInfo = 94, ReleaseSession = 95, ReleaseValue = 96,
        ReleaseTensorTypeAndShapeInfo = 99, ReleaseSessionOptions = 100;
    private const uint ApiVersion = 17;

    private readonly nint lib, env, memInfo, allocator;
    private readonly nint* api;

    public string Version { get; }
    public string Path { get; }

    public static string? Find() {
        string? bundled = Zalvidor.Native.NativeLoader.Find("onnxruntime");
        if (bundled != null) return bundled;
        // Only on Windows may a missing bundle fall back to the system copy.
        if (!OperatingSystem.IsWindows()) return null;
        string system = System.IO.Path.Combine(Environment.SystemDirectory, "onnxruntime.dll");
        return File.Exists(system) ? system : null;
    }

    public sealed partial class Session : IDisposable {
        private readonly Ort o; private nint s;
        public readonly string Input, Output;
        private readonly nint inName, outName;
        internal Session(Ort o, nint s) {
            this.o = o; this.s = s;
            // Only index 0 is read, so each model is treated as having one input and one output.
            Input = o.Name(s, SessionGetInputName, 0);
            Output = o.Name(s, SessionGetOutputName, 0);
            inName = Marshal.StringToCoTaskMemUTF8(Input);
            outName = Marshal.StringToCoTaskMemUTF8(Output);
        }
    }
}
