using System.Runtime.InteropServices;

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
}
