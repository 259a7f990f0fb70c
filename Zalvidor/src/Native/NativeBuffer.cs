/*
 * Copies the source bytes into unmanaged memory and frees that memory only when a reference count
 * reaches zero. The constructor holds one reference, and OpenDocument takes another for each
 * document loaded from the pointer. CloseDocument closes the document and then releases that
 * reference, so the memory outlives whichever is dropped last: the caller's Release or an open
 * document.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Zalvidor.Native;

/// <summary>A pinned copy of the source bytes. Held for as long as the engine needs the buffer.</summary>
public sealed class NativeBuffer {
    private readonly unsafe byte* ptr;
    private int refs = 1;

    public unsafe NativeBuffer(ReadOnlySpan<byte> bytes) {
        Length = bytes.Length;
        // At least one byte is allocated so an empty input still yields a pointer to free, while
        // Length stays 0.
        ptr = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
        bytes.CopyTo(new Span<byte>(ptr, bytes.Length));
    }

    public int Length { get; }
    public unsafe byte* Pointer => ptr;
    public unsafe ReadOnlySpan<byte> Span => new(ptr, Length);
    public byte[] ToArray() => Span.ToArray();

    public NativeBuffer AddRef() { Interlocked.Increment(ref refs); return this; }

    public unsafe void Release() { if (Interlocked.Decrement(ref refs) == 0) NativeMemory.Free(ptr); }

    public unsafe nint OpenDocument(out uint error) {
        AddRef();
        nint d = Pdfium.FPDF_LoadMemDocument64(ptr, (nuint)Length, null);
        error = d == 0 ? Pdfium.FPDF_GetLastError() : 0;
        if (d == 0) Release();
        return d;
    }
    public void CloseDocument(nint doc) { Pdfium.FPDF_CloseDocument(doc); Release(); }
}
