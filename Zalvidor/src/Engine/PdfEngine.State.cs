using Zalvidor.Model;

namespace Zalvidor.Engine;

// The state that the lifted helpers in PdfEngine.LineWorkAndTextRuns.cs share, passed by ref.
public sealed partial class PdfEngine
{
    /// <summary>Line work being collected: the rectangles it is limited to, four floats and a flag per segment.</summary>
    private struct SegmentSink
    {
        public double[]? within;
        public List<float> segs;
        public List<byte> flags;
        public bool truncated;
    }

    /// <summary>The document and page count an outline is written into.</summary>
    private struct OutlineTarget
    {
        public nint doc;
        public int pages;
    }

    /// <summary>The inverse page matrix (and its offsets) and the header/footer being painted.</summary>
    private struct PaintFrame
    {
        public double ia, ib, ic, id, e, f;
        public HeaderFooter hf;
    }

    /// <summary>A line's text objects, their glyphs and the edits made to them.</summary>
    private struct TextScan
    {
        public List<nint> objs;
        public Dictionary<nint, List<Glyph>> glyphs;
        public List<TextEdit> edits;
    }

    /// <summary>The page being read and the pieces joined to a line so far, with what goes between them.</summary>
    private struct RunChain
    {
        public nint ptp;
        public List<TextPiece> rest;
        public List<string> joints;
    }
}
