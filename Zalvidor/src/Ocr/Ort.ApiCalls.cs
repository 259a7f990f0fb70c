using System.Runtime.InteropServices;
namespace Zalvidor.Ocr;

// The calls into the ONNX Runtime C API table whose slots Ort.cs names.
public unsafe sealed partial class Ort {
    public Ort(string path) {
        Path = path;
        lib = NativeLibrary.Load(path);
        // GetApi returns null when this runtime does not serve the requested API version.
        var baseApi = ((delegate* unmanaged<OrtApiBase*>)NativeLibrary.GetExport(lib, "OrtGetApiBase"))();
        api = baseApi->GetApi(ApiVersion);
        if (api == null) throw new InvalidOperationException("ONNX Runtime at " + path + " does not serve API version " + ApiVersion);
        Version = Marshal.PtrToStringUTF8((nint)baseApi->GetVersionString()) ?? "";
        nint e, m, a;
        // A null-terminated log id, as the C API expects.
        byte* id = stackalloc byte[] { (byte)'z', (byte)'a', (byte)'l', 0 };
        // Log level 3 reports errors and worse.
        Check(((delegate* unmanaged<int, byte*, nint*, nint>)api[CreateEnv])(3, id, &e));
        env = e;
        // Device allocator with the default memory type, for CPU tensors.
        Check(((delegate* unmanaged<int, int, nint*, nint>)api[CreateCpuMemoryInfo])(0, 0, &m));
        memInfo = m;
        Check(((delegate* unmanaged<nint*, nint>)api[GetAllocatorWithDefaultOptions])(&a));
        allocator = a;
    }

    /// <summary>Throws with the runtime's message when a call returned a status.</summary>
    private void Check(nint status) {
        if (status == 0) return;
        // The message is read before the status it belongs to is released.
        string msg = Marshal.PtrToStringUTF8(((delegate* unmanaged<nint, nint>)api[GetErrorMessage])(status)) ?? "ONNX Runtime error";
        ((delegate* unmanaged<nint, void>)api[ReleaseStatus])(status);
        throw new InvalidOperationException(msg);
    }

    /// <summary>
    /// A zero handle is never passed to a release call.
    /// </summary>
    private void Release(int slot, nint p) {
        if (p != 0) ((delegate* unmanaged<nint, void>)api[slot])(p);
    }

    /// <summary>A session over the model's bytes, with all graph optimisations and at most <paramref name="threads"/> threads.</summary>
    public Session Load(byte[] model, int threads) {
        nint opts, s;
        Check(((delegate* unmanaged<nint*, nint>)api[CreateSessionOptions])(&opts));
        // The options are released whether session creation succeeds or throws.
        try {
            // Level 99 enables every graph optimisation.
            Check(((delegate* unmanaged<nint, int, nint>)api[SetSessionGraphOptimizationLevel])(opts, 99));
            Check(((delegate* unmanaged<nint, int, nint>)api[SetIntraOpNumThreads])(opts, threads));
            // The model bytes are pinned only for the creation call.
            fixed (byte* p = model)
                Check(((delegate* unmanaged<nint, byte*, nuint, nint, nint*, nint>)api[CreateSessionFromArray])(env, p, (nuint)model.Length, opts, &s));
        } finally { Release(ReleaseSessionOptions, opts); }
        return new Session(this, s);
    }

    /// <summary>The name of input or output <paramref name="index"/>, through the input- or output-name slot.</summary>
    private string Name(nint session, int slot, int index) {
        byte* name;
        // The name is allocated by the runtime's allocator, so it is copied and then freed through
        // that same allocator.
        Check(((delegate* unmanaged<nint, nuint, nint, byte**, nint>)api[slot])(session, (nuint)index, allocator, &name));
        string s = Marshal.PtrToStringUTF8((nint)name) ?? "";
        Check(((delegate* unmanaged<nint, void*, nint>)api[AllocatorFree])(allocator, name));
        return s;
    }

    public void Dispose() {
        Release(ReleaseMemoryInfo, memInfo);
        Release(ReleaseEnv, env);
    }

    public sealed partial class Session {
        /// <summary>Runs the model on one float tensor and returns its first output with the output's shape.</summary>
        public (float[] Data, long[] Dims) Run(float[] data, long[] dims) {
            // Starting at zero lets the finally block skip whatever was never created.
            nint input = 0, output = 0, info = 0;
            try {
                fixed (float* d = data)
                fixed (long* shape = dims) {
                    // The tensor wraps the caller's array without copying, so Run must happen
                    // while the array is still pinned. Element type 1 is float, and the size is
                    // given in bytes.
                    o.Check(((delegate* unmanaged<nint, void*, nuint, long*, nuint, int, nint*, nint>)o.api[CreateTensorWithDataAsOrtValue])(
                        o.memInfo, d, (nuint)(data.Length * sizeof(float)), shape, (nuint)dims.Length, 1, &input));
                    // These are copied to locals because the call needs their addresses.
                    nint inN = inName, outN = outName;
                    o.Check(((delegate* unmanaged<nint, nint, nint*, nint*, nuint, nint*, nuint, nint*, nint>)o.api[Ort.Run])(
                        s, 0, &inN, &input, 1, &outN, 1, &output));
                }
                o.Check(((delegate* unmanaged<nint, nint*, nint>)o.api[GetTensorTypeAndShape])(output, &info));
                nuint n;
                o.Check(((delegate* unmanaged<nint, nuint*, nint>)o.api[GetDimensionsCount])(info, &n));
                var outDims = new long[(int)n];
                fixed (long* od = outDims)
                    o.Check(((delegate* unmanaged<nint, long*, nuint, nint>)o.api[GetDimensions])(info, od, n));
                // The element count is the product of the dims: [1, 3, 32, 100] gives 9600.
                long count = 1;
                foreach (long x in outDims) count *= x;
                float* src;
                o.Check(((delegate* unmanaged<nint, float**, nint>)o.api[GetTensorMutableData])(output, &src));
                var result = new float[count];
                // The data is copied out before the output value is released in the finally block.
                new ReadOnlySpan<float>(src, (int)count).CopyTo(result);
                return (result, outDims);
            } finally {
                o.Release(ReleaseTensorTypeAndShapeInfo, info);
                o.Release(ReleaseValue, output);
                o.Release(ReleaseValue, input);
            }
        }

        public void Dispose() {
            o.Release(ReleaseSession, s);
            // Zeroing makes a later Release of the session skip it.
            s = 0;
            Marshal.FreeCoTaskMem(inName);
            Marshal.FreeCoTaskMem(outName);
        }
    }
}
