using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    // The document a page is read from: the edited copy once that page has been edited, else the
    // original.
    private static nint Shown(Doc d, int pageIndex) =>
        d.Edited is { } e && e.Pages.Contains(pageIndex) ? e.Ptr : d.Ptr;

    // A second reader onto the original bytes, for reading what a page was before it was edited.
    // Opened on first use and kept.
    private static nint PristineOf(Doc d)
    {
        // A failed open leaves Pristine at 0, so the next call tries again.
        d.Pristine = d.Pristine != 0 ? d.Pristine : d.Bytes.OpenDocument(out _);
        if (d.Pristine == 0) throw new ContentEditError("the PDF cannot be read again");
        return d.Pristine;
    }

    private void CloseEdited(Doc d)
    {
        // The document is closed before its buffer is released. Clearing Edited makes Shown fall
        // back to the original.
        if (d.Edited is { } e) { e.Buf.CloseDocument(e.Ptr); e.Buf.Release(); }
        d.Edited = null;
    }
}
