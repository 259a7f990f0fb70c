/*
 * Declares the managed entry points into the native PDF library named by Lib. They cover document
 * and page access, page geometry, rendering into bitmaps, outlines, annotations, page objects,
 * fonts, text extraction and links. Each declaration is a LibraryImport partial method whose
 * marshalling body comes from the source generator, so the class has to stay static and partial.
 * Native objects travel as opaque IntPtr handles: a caller gets one from a load or create call,
 * passes it to the getters and setters, and releases it with the matching close or destroy call.
 * Results come back through raw pointers, and the sequential structs at the end give those
 * pointers a layout that matches the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalvidor.Native;

public static partial class Pdfium
{
    /// <summary>
    /// The runtime's native-library probing resolves this bare name and adds the platform's usual
    /// prefix and extension, such as embedpdf.dll or libembedpdf.so. Every import in the class uses
    /// this constant, so renaming the binary only means changing it here.
    /// </summary>
    const string Lib = "embedpdf";

    /// <summary>
    /// These are bits ORed into the flags argument of FPDF_RenderPageBitmap or FPDF_RenderPage. For
    /// example, FPDF_ANNOT | FPDF_LCD_TEXT | FPDF_PRINTING gives 0x0803. FPDF_ANNOT makes the
    /// renderer draw annotations as well as page content.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_LCD_TEXT = 0x02;
    /// <summary>
    /// Swaps the red and blue channels in the rendered output, for consumers that want RGBA order
    /// instead of BGRA.
    /// </summary>
    public const int FPDF_REVERSE_BYTE_ORDER = 0x10;
    /// <summary>
    /// Has the same value, 0x01, as FPDF_ANNOT but is not one of the render flag bits, so its
    /// meaning depends entirely on which value it is compared with.
    /// </summary>
    public const int FPDF_RENDER_TOBECONTINUED = 0x01;
    /// <summary>
    /// Format code for FPDFBitmap_CreateEx, and the value to compare with FPDFBitmap_GetFormat. At
    /// four bytes per pixel, a bitmap 100 pixels wide needs a stride of at least 400 bytes.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;
    /// <summary>
    /// Values for the boxType argument of EPDF_GetPageBoxByIndex, choosing which page rectangle is
    /// written into the FS_RECTF.
    /// </summary>
    public const int EPDF_PAGE_BOX_MEDIA = 0;
    public const int EPDF_PAGE_BOX_CROP  = 1;
    /// <summary>
    /// These two save-mode values are separate codes, 1 and 2, rather than independent bits, so
    /// choose one and don't combine them.
    /// </summary>
    public const int FPDF_INCREMENTAL = 1;
    public const int FPDF_NO_INCREMENTAL = 2;
    /// <summary>
    /// Bit 0x0800 lies above every other render flag defined here, so ORing it with them never
    /// collides.
    /// </summary>
    public const int FPDF_PRINTING = 0x0800;

    [LibraryImport(Lib, SetLastError = false)]
    public static partial void EPDF_InitThread();
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void EPDF_ShutdownThread();
    /// <summary>
    /// With SetLastError = false the marshaller does not capture the OS error after these calls.
    /// Failure details come only from this library-level code, which must be read immediately after
    /// the call that failed.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint FPDF_GetLastError();
    /// <summary>
    /// Pages, fonts, text pages and other handles obtained through the document become invalid once
    /// it is closed, so they must be released first.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDF_CloseDocument(IntPtr doc);
    /// <summary>
    /// The new document has no pages; FPDFPage_New or FPDF_ImportPagesByIndex add them, and
    /// FPDF_CloseDocument releases it.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDF_CreateNewDocument();
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDF_GetPageCount(IntPtr doc);
    /// <summary>
    /// Reads a page's width and height in points by index without loading the page. It returns
    /// nonzero on success.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_GetPageSizeByIndexF(IntPtr doc, int index, FS_SIZEF* size);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDF_GetPageBoxByIndex(IntPtr doc, int index, int boxType, FS_RECTF* box);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDF_GetPageRotateByIndex(IntPtr doc, int index, int* rotate);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDF_GetPageUserUnitByIndex(IntPtr doc, int index, float* userUnit);
    /// <summary>
    /// Uses the two-call buffer pattern: pass null and 0 to get the byte count, allocate that many
    /// bytes, then call again. The text is UTF-16LE and the count includes a two-byte terminator,
    /// so the label "iv" reports 6 bytes and decodes to 2 chars.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDF_GetPageLabel(IntPtr doc, int index, void* buffer, uint buflen);
    /// <summary>
    /// Passing IntPtr.Zero as bookmark returns the first top-level outline item. To walk the tree,
    /// take GetFirstChild of each item, then follow GetNextSibling until it returns IntPtr.Zero.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFBookmark_GetFirstChild(IntPtr doc, IntPtr bookmark);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFBookmark_GetNextSibling(IntPtr doc, IntPtr bookmark);
    /// <summary>
    /// Follows the same UTF-16LE byte-count convention as FPDF_GetPageLabel, so the title "Intro"
    /// needs 12 bytes including the terminator.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFBookmark_GetTitle(IntPtr bookmark, void* buffer, uint buflen);
    /// <summary>
    /// A bookmark may hold a direct destination or only an action. When this returns IntPtr.Zero,
    /// FPDFBookmark_GetAction followed by FPDFAction_GetDest gives the target.
    /// FPDFDest_GetDestPageIndex then turns the destination into a zero-based page index, or -1 if
    /// it can't be resolved.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFBookmark_GetDest(IntPtr doc, IntPtr bookmark);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
    /// <summary>
    /// The outline edit calls below identify items by object number rather than by handle, so this
    /// converts a bookmark handle into the uint key that EPDFOutline_DeleteItem and
    /// EPDFOutline_SetAction take.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFOutline_GetObjectNumber(IntPtr bookmark);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFOutline_DeleteItem(IntPtr doc, uint objnum);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFOutline_SetAction(IntPtr doc, uint objnum, IntPtr action);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFAction_GetDest(IntPtr doc, IntPtr action);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFDest_GetDestPageIndex(IntPtr doc, IntPtr dest);
    /// <summary>
    /// Returns IntPtr.Zero for an invalid index. Balance each successful call with FPDF_ClosePage,
    /// and close any text page, annotation or web-link handles taken from the page before that.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDF_ClosePage(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial float FPDF_GetPageWidthF(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial float FPDF_GetPageHeightF(IntPtr page);
    /// <summary>
    /// dc is a Windows device-context handle. The bitmap-based FPDF_RenderPageBitmap is the path
    /// that does not need one.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDF_RenderPage(IntPtr dc, IntPtr page, int x, int y, int w, int h, int rotate, int flags);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_GetRotation(IntPtr page);
    /// <summary>
    /// Maps a page-space point to device pixels. startX through rotate must match the values given
    /// to the render call, or the point lands in the wrong spot. For example, with a 612-point-wide
    /// page rendered at sizeX 1224 and rotate 0, pageX 306 maps to deviceX 612.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, int* deviceX, int* deviceY);
    /// <summary>
    /// When firstScan is non-null, the bitmap draws into that caller memory, which must stay pinned
    /// and alive until FPDFBitmap_Destroy. stride is the number of bytes per row, for example 400
    /// for a 100-pixel BGRA row.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial IntPtr FPDFBitmap_CreateEx(int width, int height, int format, void* firstScan, int stride);
    /// <summary>
    /// color is packed as 0xAARRGGBB, so 0xFFFFFFFF paints opaque white. Filling the bitmap before
    /// rendering gives pages without a background a solid one.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFBitmap_Destroy(IntPtr bitmap);
    /// <summary>
    /// Scales the page into the rectangle startX, startY, sizeX, sizeY of the bitmap. rotate counts
    /// clockwise quarter turns from 0 to 3, so rotate 1 on a portrait page needs a landscape-shaped
    /// rectangle. flags takes the render bits defined above.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDF_RenderPage_Close(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_GetAnnotCount(IntPtr page);
    /// <summary>
    /// Handles from FPDFPage_GetAnnot and FPDFPage_CreateAnnot are released with
    /// FPDFPage_CloseAnnot, which frees the handle but leaves the annotation on the page.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_CloseAnnot(IntPtr annot);
    /// <summary>
    /// Removing by index shifts every later annotation down by one, so when deleting several, work
    /// from the highest index to the lowest.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_RemoveAnnot(IntPtr page, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_GetSubtype(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_GetFlags(IntPtr annot);
    /// <summary>
    /// Flags are a bitmask, so to change one bit, read FPDFAnnot_GetFlags, set or clear the bit,
    /// and write the whole value back.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_SetFlags(IntPtr annot, int flags);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFPage_GetAnnotCountRaw(IntPtr doc, int pageIndex);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr EPDFPage_GetAnnotRaw(IntPtr doc, int pageIndex, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFAnnot_GetObjectNumber(IntPtr annot);
    /// <summary>
    /// mode selects which of the annotation's appearance streams to read. The buffer follows the
    /// UTF-16LE byte-count two-call convention of FPDFBookmark_GetTitle.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFAnnot_GetAP(IntPtr annot, int mode, void* buffer, uint buflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_GetObjectCount(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFAnnot_GetObject(IntPtr annot, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetRect(IntPtr annot, FS_RECTF* rect);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetColor(IntPtr annot, int type, uint* r, uint* g, uint* b);
    /// <summary>
    /// type selects the stroke colour or the interior colour, and each component comes back in the
    /// range 0 to 255.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetColor(IntPtr annot, int type, uint* r, uint* g, uint* b, uint* a);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetDefaultAppearance(IntPtr annot, int* font, float* size, uint* r, uint* g, uint* b);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint EPDFAnnot_GetIntent(IntPtr annot, void* buffer, uint buflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetLineEndings(IntPtr annot, int* start, int* end);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFAnnot_GetCalloutLineCount(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint EPDFAnnot_GetCalloutLine(IntPtr annot, FS_POINTF* buffer, uint length);
    /// <summary>
    /// Counts the quadrilaterals attached to a markup annotation. FPDFAnnot_GetAttachmentPoints
    /// then reads one FS_QUADPOINTSF per call, for indices 0 to count-1.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial nuint FPDFAnnot_CountAttachmentPoints(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetAttachmentPoints(IntPtr annot, nuint index, FS_QUADPOINTSF* quad);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetOpacity(IntPtr annot, float* opacity);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetBorderStyle(IntPtr annot, float* width);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFAnnot_GetBorderDashPatternCount(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetBorderDashPattern(IntPtr annot, float* dash, uint count);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetBorder(IntPtr annot, float* hr, float* vr, float* width);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetBorderEffect(IntPtr annot, float* intensity);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_GetTextAlignment(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_GetRectangleDifferences(IntPtr annot, float* l, float* b, float* r, float* t);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_GetLine(IntPtr annot, FS_POINTF* start, FS_POINTF* end);
    /// <summary>
    /// Returns the number of points. Calling with null and 0 gives the count to allocate, and the
    /// buffer is filled only when length is at least that count.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFAnnot_GetVertices(IntPtr annot, FS_POINTF* buffer, uint length);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint FPDFAnnot_GetInkListCount(IntPtr annot);
    /// <summary>
    /// index picks one stroke, from 0 to FPDFAnnot_GetInkListCount minus 1. Size the buffer the
    /// same way as for FPDFAnnot_GetVertices.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFAnnot_GetInkListPath(IntPtr annot, uint index, FS_POINTF* buffer, uint length);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_GetAnnotIndex(IntPtr page, IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFAnnot_GetLink(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFLink_GetDest(IntPtr doc, IntPtr link);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFLink_GetAction(IntPtr link);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint FPDFAction_GetType(IntPtr action);
    /// <summary>
    /// Returns IntPtr.Zero when the subtype can't be created. A non-zero handle must later go to
    /// FPDFPage_CloseAnnot.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr EPDFPage_CreateAnnot(IntPtr page, int subtype);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_SetRect(IntPtr annot, FS_RECTF* rect);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_ClearColor(IntPtr annot, int type);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetBorderStyle(IntPtr annot, int style, float width);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_SetBorderDashPattern(IntPtr annot, float* dash, uint count);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetBorderEffect(IntPtr annot, float intensity);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_SetVertices(IntPtr annot, FS_POINTF* points, uint count);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_SetLine(IntPtr annot, FS_POINTF* start, FS_POINTF* end);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetLineEndings(IntPtr annot, int start, int end);
    /// <summary>
    /// Adds one stroke of count points to an ink annotation. It returns the new stroke's index, or
    /// -1 on failure.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_AddInkStroke(IntPtr annot, FS_POINTF* points, nuint count);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, FS_QUADPOINTSF* quad);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_SetAPMatrix(IntPtr annot, int mode, FS_MATRIX* matrix);
    /// <summary>
    /// Each int flag is paired with the float that follows it, matching how
    /// FPDFDest_GetLocationInPage reports which of x, y and zoom are present.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr EPDFDest_CreateXYZ(IntPtr page, int hasLeft, float left, int hasTop, float top, int hasZoom, float zoom);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr EPDFAction_CreateGoTo(IntPtr doc, IntPtr dest);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetAction(IntPtr annot, IntPtr action);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_ClearRectangleDifferences(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFAnnot_SetCalloutLine(IntPtr annot, FS_POINTF* points, uint count);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetDefaultAppearance(IntPtr annot, int font, float size, uint r, uint g, uint b);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetTextAlignment(IntPtr annot, int alignment);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetRotate(IntPtr annot, float rotation);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_GenerateAppearance(IntPtr annot);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int EPDFAnnot_SetOpacity(IntPtr annot, float opacity);
    /// <summary>
    /// On success the annotation takes ownership of obj, so obj must not also be passed to
    /// FPDFPageObj_Destroy.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFAnnot_AppendObject(IntPtr annot, IntPtr obj);
    /// <summary>
    /// data points to size bytes of font file data, which must stay pinned during the call. The
    /// font handle this returns is released with FPDFFont_Close.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial IntPtr FPDFText_LoadFont(IntPtr doc, byte* data, uint size, int fontType, int cid);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFFont_Close(IntPtr font);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFFont_GetAscent(IntPtr font, float size, float* ascent);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFFont_GetDescent(IntPtr font, float size, float* descent);
    /// <summary>
    /// Uses the two-call pattern with a byte buffer. The length returned includes the terminating
    /// NUL, so allocate exactly that amount.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial nuint FPDFFont_GetFamilyName(IntPtr font, byte* buffer, nuint length);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFFont_GetItalicAngle(IntPtr font, int* angle);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFFont_GetWeight(IntPtr font);
    /// <summary>
    /// Creates an empty text object whose string is set with FPDFText_SetText. The caller owns it
    /// until it is inserted into a page or annotation.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPageObj_CreateTextObj(IntPtr doc, IntPtr font, float size);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObj_GetBounds(IntPtr obj, float* l, float* b, float* r, float* t);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPageObj_Destroy(IntPtr obj);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObj_GetType(IntPtr obj);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObj_SetStrokeColor(IntPtr obj, uint r, uint g, uint b, uint a);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObj_SetStrokeWidth(IntPtr obj, float width);
    /// <summary>
    /// Applies x' = a·x + c·y + e and y' = b·x + d·y + f. For example, a=d=1, b=c=0, e=10, f=20
    /// moves the object 10 points right and 20 up, while a=d=2 with the rest zero doubles its size
    /// about the page origin.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// Starts a path at (x, y). LineTo and BezierTo extend it from the current point, Close ends
    /// the subpath, and SetDrawMode decides whether it is filled or stroked.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPageObj_CreateNewPath(float x, float y);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPath_LineTo(IntPtr path, float x, float y);
    /// <summary>
    /// (x1, y1) and (x2, y2) are the control points and (x3, y3) is the curve's end point.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPath_Close(IntPtr path);
    /// <summary>
    /// fillMode 0 means no fill, 1 means even-odd (alternate) and 2 means nonzero winding. A
    /// nonzero stroke value draws the outline.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPageObj_NewImageObj(IntPtr doc);
    /// <summary>
    /// pages and count describe an array of page handles, and the pointer and count must agree,
    /// such as a pinned IntPtr[] of length n. data and size give the encoded image bytes.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFImageObj_SetJpeg(IntPtr* pages, int count, IntPtr imageObj, byte* data, uint size);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFImageObj_SetPng(IntPtr* pages, int count, IntPtr imageObj, byte* data, uint size);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFImageObj_GetImagePixelSize(IntPtr imageObj, uint* width, uint* height);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFImageObj_SetBitmap(IntPtr* pages, int count, IntPtr imageObj, IntPtr bitmap);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFImageObj_SetMatrix(IntPtr imageObj, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// Bitmaps returned by this call and by FPDFImageObj_GetRenderedBitmap belong to the caller,
    /// who must free them with FPDFBitmap_Destroy.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFImageObj_GetBitmap(IntPtr imageObj);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr imageObj);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFBitmap_GetWidth(IntPtr bitmap);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFBitmap_GetHeight(IntPtr bitmap);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFBitmap_GetStride(IntPtr bitmap);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFBitmap_GetFormat(IntPtr bitmap);
    /// <summary>
    /// The pointer is valid until FPDFBitmap_Destroy. Rows run top to bottom, stride bytes apart,
    /// so in BGRA pixel (x, y) starts at y·stride + x·4. Read the stride with FPDFBitmap_GetStride,
    /// because it can exceed width·4.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial void* FPDFBitmap_GetBuffer(IntPtr bitmap);
    /// <summary>
    /// Inserts a blank page of width × height points at index, for example 612 × 792 for US Letter.
    /// The handle it returns still needs FPDF_ClosePage.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPage_New(IntPtr doc, int index, double width, double height);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_CountObjects(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_GetPageBoundingBox(IntPtr page, FS_RECTF* rect);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPage_TransFormWithClip(IntPtr page, FS_MATRIX* matrix, FS_RECTF* clip);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_TransformAnnots(IntPtr page, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// Like all the box setters below, this takes left, bottom, right, top, which differs from the
    /// Left, Top, Right, Bottom field order of FS_RECTF.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetMediaBox(IntPtr page, float l, float b, float r, float t);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetCropBox(IntPtr page, float l, float b, float r, float t);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetTrimBox(IntPtr page, float l, float b, float r, float t);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetBleedBox(IntPtr page, float l, float b, float r, float t);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetArtBox(IntPtr page, float l, float b, float r, float t);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPage_GetTrimBox(IntPtr page, float* l, float* b, float* r, float* t);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPage_GetBleedBox(IntPtr page, float* l, float* b, float* r, float* t);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPage_GetArtBox(IntPtr page, float* l, float* b, float* r, float* t);
    /// <summary>
    /// The object handle is owned by the page, so it is not destroyed by the caller while it stays
    /// on the page.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPage_GetObject(IntPtr page, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPageObj_CountMarks(IntPtr obj);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPageObj_GetMark(IntPtr obj, uint index);
    /// <summary>
    /// On success ownership passes back to the caller, who must either destroy the object or insert
    /// it again.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_RemoveObject(IntPtr page, IntPtr obj);
    /// <summary>
    /// On success the page owns obj. The change reaches the content stream only after
    /// FPDFPage_GenerateContent.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_InsertObject(IntPtr page, IntPtr obj);
    /// <summary>
    /// Rebuilds the page's content stream from its current object list. Call it after inserting,
    /// removing or editing objects and before saving, or those edits are lost.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_GenerateContent(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFTextObj_SetTextRenderMode(IntPtr text, int mode);
    /// <summary>
    /// rotate is a count of clockwise quarter turns from 0 to 3, the same scale
    /// FPDFPage_GetRotation returns.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_SetRotation(IntPtr page, int rotate);
    /// <summary>
    /// indices lists length zero-based page numbers in src. The copies go into dest starting at
    /// index.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int* indices, uint length, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFPage_Delete(IntPtr doc, int index);
    /// <summary>
    /// indices must be distinct valid page numbers, and dest is where the first moved page ends up
    /// after the move.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDF_MovePages(IntPtr doc, int* indices, uint length, int dest);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint EPDFDoc_GetPageObjectNumberByIndex(IntPtr doc, int index);
    /// <summary>
    /// Merges annotation and form appearances into the page content; flag chooses between the
    /// display and print appearance.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPage_Flatten(IntPtr page, int flag);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int EPDFText_RedactInRect(IntPtr page, FS_RECTF* rect, int recurseForms, int drawBlackBoxes);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObj_GetMatrix(IntPtr obj, FS_MATRIX* matrix);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObj_SetMatrix(IntPtr obj, FS_MATRIX* matrix);
    /// <summary>
    /// Segments are indexed from 0 to count-1. FPDFPathSegment_GetClose returns nonzero when a
    /// segment closes its subpath.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPath_CountSegments(IntPtr path);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFPath_GetPathSegment(IntPtr path, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPathSegment_GetPoint(IntPtr seg, float* x, float* y);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPathSegment_GetType(IntPtr seg);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFPathSegment_GetClose(IntPtr seg);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFFormObj_CountObjects(IntPtr form);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFFormObj_GetObject(IntPtr form, uint index);
    /// <summary>
    /// Builds the character index used by the FPDFText_* calls. Close it with FPDFText_ClosePage
    /// before closing the page it came from.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFText_LoadPage(IntPtr page);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFText_ClosePage(IntPtr textPage);
    /// <summary>
    /// Returns -1 on error, so check for it before using the value as a loop bound.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFText_CountChars(IntPtr textPage);
    /// <summary>
    /// Returns a single UTF-16 code unit, so a character outside the Basic Multilingual Plane takes
    /// up two consecutive indices.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial uint FPDFText_GetUnicode(IntPtr textPage, int index);
    /// <summary>
    /// The output order is left, right, bottom, top. This differs from FPDFLink_GetRect and
    /// FS_RECTF, so it is easy to swap arguments by mistake.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFText_GetCharBox(IntPtr textPage, int index, double* left, double* right, double* bottom, double* top);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFText_IsGenerated(IntPtr textPage, int index);
    /// <summary>
    /// The returned text object belongs to the page and must not be destroyed by the caller.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFText_GetTextObject(IntPtr textPage, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFText_GetCharOrigin(IntPtr textPage, int index, double* x, double* y);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial float FPDFText_GetCharAngle(IntPtr textPage, int index);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFTextObj_GetFontSize(IntPtr text, float* size);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFTextObj_GetFont(IntPtr text);
    /// <summary>
    /// scale multiplies the output resolution. The bitmap returned is owned by the caller and is
    /// freed with FPDFBitmap_Destroy.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFTextObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr text, float scale);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial nuint FPDFFont_GetBaseFontName(IntPtr font, byte* buffer, nuint length);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFFont_GetIsEmbedded(IntPtr font);
    /// <summary>
    /// Call first with a null buffer and 0 to get the required size in outBuflen, then call again
    /// with a buffer of that size.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFFont_GetFontData(IntPtr font, byte* buffer, nuint buflen, nuint* outBuflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFPageObj_GetFillColor(IntPtr obj, uint* r, uint* g, uint* b, uint* a);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFText_GetLooseCharBox(IntPtr textPage, int index, FS_RECTF* rect);
    /// <summary>
    /// startPos is an in/out cursor that starts at 0. Call repeatedly while the result is nonzero;
    /// each call returns the next link and advances the cursor.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFLink_Enumerate(IntPtr page, int* startPos, IntPtr* link);
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFLink_GetAnnotRect(IntPtr link, FS_RECTF* rect);
    /// <summary>
    /// Writes NUL-terminated ASCII bytes and uses the two-call pattern to size the buffer.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint FPDFAction_GetURIPath(IntPtr doc, IntPtr action, void* buffer, uint buflen);
    /// <summary>
    /// Each has flag says whether the matching float holds a value, so ignore x, y or zoom when its
    /// flag is zero.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFDest_GetLocationInPage(IntPtr dest, int* hasX, int* hasY, int* hasZoom, float* x, float* y, float* zoom);
    /// <summary>
    /// Finds URLs in the text page's text. Close the handle with FPDFLink_CloseWebLinks before
    /// closing the text page.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static partial IntPtr FPDFLink_LoadWebLinks(IntPtr textPage);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFLink_CountWebLinks(IntPtr links);
    /// <summary>
    /// buflen counts UTF-16 units, not bytes. Passing null and 0 returns the number of units
    /// needed, including the terminator.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFLink_GetURL(IntPtr links, int index, ushort* buffer, int buflen);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial int FPDFLink_CountRects(IntPtr links, int index);
    /// <summary>
    /// The rectangle comes back in the order left, top, right, bottom. rectIndex runs from 0 to
    /// FPDFLink_CountRects minus 1.
    /// </summary>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFLink_GetRect(IntPtr links, int index, int rectIndex, double* left, double* top, double* right, double* bottom);
    [LibraryImport(Lib, SetLastError = false)]
    public static partial void FPDFLink_CloseWebLinks(IntPtr links);

    /// <summary>
    /// Sequential layout maps the fields onto the native struct in the order they are declared, so
    /// the Left, Top, Right, Bottom order must not change. In PDF page space y grows upward, so Top
    /// is usually greater than Bottom; for example, a Letter page is Left 0, Top 792, Right 612,
    /// Bottom 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct FS_RECTF
    {
        public float Left;

        public float Top;

        public float Right;

        public float Bottom;

    }

    /// <summary>
    /// Holds the same six coefficients as FPDFPageObj_Transform, stored as floats. The identity
    /// matrix is A=D=1 with B, C, E and F all 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct FS_MATRIX
    {
        public float A;

        public float B;

        public float C;

        public float D;

        public float E;

        public float F;

    }

    /// <summary>
    /// Width and height are in points, for example 612 by 792 for a US Letter page.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct FS_SIZEF
    {
        public float Width;

        public float Height;

    }

    /// <summary>
    /// Points are laid out back to back at 8 bytes each, so stackalloc FS_POINTF[n] gives a buffer
    /// that the vertex, ink, line and callout calls can use directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct FS_POINTF
    {
        public float X;

        public float Y;

    }

    /// <summary>
    /// Eight floats make 32 bytes, holding four corner points in the order X1,Y1 through X4,Y4.
    /// Each attachment-point call reads or appends one of these.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]

    public struct FS_QUADPOINTSF
    {
        public float X1;

        public float Y1;

        public float X2;

        public float Y2;

        public float X3;

        public float Y3;

        public float X4;

        public float Y4;

    }

    /// <summary>
    /// Create a new outline item at the document level.
    /// doc: document handle.
    /// objnum: object number of the new item (0 to auto-allocate).
    /// parent: object number of the parent item (0 for top-level).
    /// after: object number of the item to insert after (0 to insert at front).
    /// title: UTF-16 string (null-terminated).
    /// </summary>
    /// <returns>
    /// Object number of the created item, or 0 on failure.
    /// </returns>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial uint EPDFOutline_CreateItem(nint doc, uint objnum, uint parent, uint after, [MarshalAs(UnmanagedType.LPWStr)] string title);

    /// <summary>
    /// Set the appearance stream in |annot|'s dictionary.
    /// </summary>
    /// <returns>
    /// true if successful, and |annot| now owns the appearance stream.
    /// </returns>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFAnnot_SetAP(nint annot, int mode, [MarshalAs(UnmanagedType.LPWStr)] string value);

    /// <summary>
    /// Set <paramref name="text"/> to the text object, which will be encoded using UTF-16LE for rendering
    /// </summary>
    /// <returns>
    /// Returns <c>true</c> on success.
    /// </returns>
    [LibraryImport(Lib, SetLastError = false)]
    public static unsafe partial int FPDFText_SetText(nint textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);

}
