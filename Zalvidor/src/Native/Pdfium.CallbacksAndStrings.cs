using System.Runtime.InteropServices;
using System.Text;

namespace Zalvidor.Native;

// Bindings the code calls that Pdfium.cs does not declare.
public static partial class Pdfium
{
    /// <summary>The pause callback of a progressive render (fpdf_progressive.h).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct IFSDK_PAUSE
    {
        public int version;
        public delegate* unmanaged<IFSDK_PAUSE*, int> NeedToPauseNow;
        public void* user;
    }

    /// <summary>The sink FPDF_SaveAsCopy writes the file through, block by block (fpdf_save.h).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FPDF_FILEWRITE
    {
        public int version;
        public delegate* unmanaged<FPDF_FILEWRITE*, void*, CULong, int> WriteBlock;
    }

    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int PDFACTION_URI = 3;

    /// <summary>
    /// Reads a UTF-16LE string through a PDFium getter that returns the byte count it needs,
    /// terminator included: a first call with no buffer sizes it, a second fills it.
    /// </summary>
    public static unsafe string ReadUtf16(Func<nint, uint, uint> read)
    {
        uint n = read(0, 0);
        if (n <= 2) return "";
        var buf = new byte[n];
        fixed (byte* p = buf) read((nint)p, n);
        return Encoding.Unicode.GetString(buf).TrimEnd('\0');
    }

    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial IntPtr FPDF_LoadMemDocument64(void* data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    /// <summary>
    /// Writes the whole document through the sink; flags is FPDF_INCREMENTAL or FPDF_NO_INCREMENTAL.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_SaveAsCopy(IntPtr doc, FPDF_FILEWRITE* writer, uint flags);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDF_GetMetaText(IntPtr doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, void* buffer, uint buflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_RenderPageBitmap_Start(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags, IFSDK_PAUSE* pause);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_RenderPage_Continue(IntPtr page, IFSDK_PAUSE* pause);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_HasKey(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    /// <summary>
    /// The linked annotation is a new handle, closed with FPDFPage_CloseAnnot.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFAnnot_GetLinkedAnnot(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetNumberValue(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, float* value);
    /// <summary>
    /// Uses the same sizing rule as FPDF_GetPageLabel: UTF-16LE bytes plus a two-byte terminator.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFAnnot_GetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, void* buffer, uint buflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_SetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    /// <summary>
    /// Takes a Base-14 name such as "Helvetica" or "Helvetica-BoldOblique". Release with FPDFFont_Close.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFText_LoadStandardFont(IntPtr doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string font);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPageObj_AddMark(IntPtr obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObjMark_SetIntParam(IntPtr doc, IntPtr obj, IntPtr mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int value);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObjMark_SetStringParam(IntPtr doc, IntPtr obj, IntPtr mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObjMark_GetParamIntValue(IntPtr mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int* value);
    /// <summary>
    /// The value comes back as UTF-16LE; outBuflen receives the byte count needed, terminator
    /// included, even when the buffer is too small.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObjMark_GetParamStringValue(IntPtr mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, void* buffer, CULong buflen, CULong* outBuflen);

    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDF_SetMetaText(IntPtr doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetIntent(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string intent);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetLinkedAnnot(IntPtr annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, IntPtr linked);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr EPDFAction_CreateURI(IntPtr doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
    /// <summary>
    /// Appends an item after the parent's last child (parent 0 is the outline root) and returns its
    /// object number, or 0 on failure.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFOutline_AddItem(IntPtr doc, uint parent, [MarshalAs(UnmanagedType.LPWStr)] string title);
    /// <summary>
    /// A page of -1 clears the destination; a NaN top or left leaves that coordinate unspecified.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFOutline_SetDest(IntPtr doc, uint item, int page, double top, double left);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFOutline_SetColor(IntPtr doc, uint item, uint rgb);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFOutline_SetFlags(IntPtr doc, uint item, int flags);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFTextObj_GetTextRenderMode(IntPtr text);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObj_GetStrokeWidth(IntPtr obj, float* width);
}
