using NativeBuffer = Zalvidor.Native.NativeBuffer;
using Pdfium = Zalvidor.Native.Pdfium;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
    /// <summary>Fold a decoded annotation body back into the shared model.</summary>
    private sealed partial class Reader : IAnnotReader
    {
        /// <summary>Both line points.</summary>
        /// <returns><c>/L</c>.</returns>
        public unsafe List<Pt> Line()
        {
            Pdfium.FS_POINTF p, q;
            Pdfium.FPDFAnnot_GetLine(a, &p, &q);
            const int len = 2;
            var points = new List<Pt>(len);
            // The count is set up front so both points are written through the span; the list
            // always holds exactly two.
            CollectionsMarshal.SetCount(points, len);
            var span = CollectionsMarshal.AsSpan(points);
            span[0] = new Pt(p.X, p.Y);
            span[1] = new Pt(q.X, q.Y);
            return points;
        }

        /// <summary>Both line caps.</summary>
        /// <returns><c>/LE</c>.</returns>
        public (Zalvidor.Markups.Ending Start, Zalvidor.Markups.Ending End) LineEndings()
        {
            var (start, end) = PdfEngine.LineEndingsOf(a);
            return (PdfEngine.EndingOf(start), PdfEngine.EndingOf(end));
        }

        /// <summary>Polygon corners.</summary>
        /// <returns><c>/Vertices</c>.</returns>
        public unsafe List<Pt> Vertices()
        {
            // The first call, with no buffer, only reports how many corners there are.
            var length = Pdfium.FPDFAnnot_GetVertices(a, null, 0);
            if (length < 1) return [];

            // The array is pinned so the native call fills the managed array in place.
            fixed (Pdfium.FS_POINTF* vertices = new Pdfium.FS_POINTF[(int)length])
            {
                Pdfium.FPDFAnnot_GetVertices(a, vertices, length);
                return PdfEngine.ReadPoints(vertices, (int)length);
            }
        }

        /// <summary>Freehand strokes.</summary>
        /// <returns><c>/InkList</c>.</returns>
        public unsafe List<List<Pt>> InkStrokes()
        {
            List<List<Pt>> strokes = [];
            var count = Pdfium.FPDFAnnot_GetInkListCount(a);
            for (uint i = 0; i < count; i++)
            {
                var length = Pdfium.FPDFAnnot_GetInkListPath(a, i, null, 0);
                // Empty strokes are skipped, so the result can hold fewer strokes than the count,
                // and its indices need not match the native ones.
                if (length == 0) continue;

                fixed (Pdfium.FS_POINTF* path = new Pdfium.FS_POINTF[(int)length])
                {
                    Pdfium.FPDFAnnot_GetInkListPath(a, i, path, length);
                    strokes.Add(PdfEngine.ReadPoints(path, (int)length));
                }
            }
            return strokes;
        }

        /// <summary>Highlight strips.</summary>
        /// <returns><c>/QuadPoints</c>.</returns>
        public List<List<Pt>> Quads() => PdfEngine.ReadQuads(a);
    }

    /// <summary>Work deferred until its annot exists.</summary>
    private sealed class AfterSteps
    {
        /// <summary>Adjustments to the made <c>/AP</c>.</summary>
        public readonly List<Action> Appearance = [];
        /// <summary>Markups written after the host annot.</summary>
        public readonly List<Action> Closed = [];
    }

    /// <summary>Mirror a composed <see cref="IAnnotComposer"/> call into PDFium.</summary>
    private sealed class Writer(PdfEngine e, IntPtr page, IntPtr annot, string owner, AfterSteps after, MarkupStyle line) : IAnnotWriter
    {
        bool heads;
        double lineW = 1.0;

        /// <summary>Stroke colour.</summary>
        /// <param name="hex">The colour.</param>
        public void StrokeColor(string hex) => PdfEngine.SetColor(annot, 0, hex);

        /// <summary>Fill colour.</summary>
        /// <param name="hex">The colour.</param>
        public void FillColor(string hex) => PdfEngine.SetColor(annot, 1, hex);

        /// <summary>Border width and <c>/BS</c> style.</summary>
        /// <param name="width">The width.</param>
        public unsafe void Border(double width)
        {
            // Kept for the scaled-head step, which reads it when it runs. It stays 1.0 if Border
            // is never called.
            lineW = width;
            var pattern = Zalvidor.Model.Markups.LineDash(line, width);
            // The style depends only on whether LineDash returned a pattern. The width is narrowed
            // to float.
            Pdfium.EPDFAnnot_SetBorderStyle(annot, pattern.Length != 0 ? 2 : 1, (float)width);
            if (pattern.Length != 0)
            {
                PdfEngine.WithFloats(pattern, p => Pdfium.EPDFAnnot_SetBorderDashPattern(annot, (float*)p, (uint)pattern.Length));
                // Queued because dashes are adjusted on the made /AP, which does not exist yet.
                after.Appearance.Add(() => PdfEngine.DashAppearance(annot, pattern, heads));
            }
        }

        /// <summary>Cloudy border.</summary>
        /// <param name="intensity">The intensity.</param>
        public void Cloudy(double intensity = 1.0) => Pdfium.EPDFAnnot_SetBorderEffect(annot, (float)intensity);

        /// <summary>Acrobat vertex-edit intent.</summary>
        /// <param name="name">The intent.</param>
        public void Intent(string name) => Pdfium.EPDFAnnot_SetIntent(annot, name);

        /// <summary>Vertices.</summary>
        /// <param name="pts">The value.</param>
        public unsafe void Vertices(IReadOnlyList<Pt> pts) =>
            PdfEngine.WithPoints(pts, p => Pdfium.EPDFAnnot_SetVertices(annot, (Pdfium.FS_POINTF*)p, (uint)pts.Count));

        /// <summary>Line endpoints.</summary>
        /// <param name="p0">The point.</param>
        /// <param name="p1">The point.</param>
        public unsafe void Line(Pt p0, Pt p1) =>
            PdfEngine.WithPoints([p0, p1], p => Pdfium.EPDFAnnot_SetLine(annot, (Pdfium.FS_POINTF*)p, (Pdfium.FS_POINTF*)p + 1));

        /// <summary>Line endings and, for scaled heads, the enlarged head geometry.</summary>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="scales">The scale factors.</param>
        public void LineEndings(LineEnd start, LineEnd end, double[] scales = null)
        {
            // Any scales passed in must hold at least two entries, start first and then end.
            scales ??= [1.0, 1.0];
            // Recorded for the dash step queued by Border. That step reads this field when it
            // runs, so Border and LineEndings may be called in either order.
            heads = start != LineEnd.None || end != LineEnd.None;
            Pdfium.EPDFAnnot_SetLineEndings(annot, (int)start, (int)end);
            // Factors for ends set to None are dropped, so a scale on a missing head never queues
            // work.
            var factors = new[] { (start, scales[0]), (end, scales[1]) }
                .Where(x => x.Item1 != LineEnd.None)
                .Select(x => x.Item2)
                .ToList();
            // Only a factor other than 1.0 queues the rescale, so [1.0, 1.0] leaves the made heads
            // as they are.
            if (factors.Any(k => k != 1.0))
                after.Appearance.Add(() => PdfEngine.ScaleEndings(annot, factors, lineW));
        }

        /// <summary>Ink stroke.</summary>
        /// <param name="pts">The value.</param>
        public unsafe void InkStroke(IReadOnlyList<Pt> pts) =>
            PdfEngine.WithPoints(pts, p => Pdfium.FPDFAnnot_AddInkStroke(annot, (Pdfium.FS_POINTF*)p, (nuint)pts.Count));

        /// <summary>One quadpoint run.</summary>
        /// <param name="c">The value.</param>
        public unsafe void Quad(IReadOnlyList<Pt> c)
        {
            // c must hold at least four points, and the coordinates are narrowed to float.
            var q = new Pdfium.FS_QUADPOINTSF
            {
                X1 = (float)c[0].X, Y1 = (float)c[0].Y, X2 = (float)c[1].X, Y2 = (float)c[1].Y,
                X3 = (float)c[2].X, Y3 = (float)c[2].Y, X4 = (float)c[3].X, Y4 = (float)c[3].Y,
            };
            // Each call appends another quad, so repeated calls build up the list.
            Pdfium.FPDFAnnot_AppendAttachmentPoints(annot, &q);
        }

        /// <summary>The label's own paired FreeText.</summary>
        /// <param name="m">The value.</param>
        /// <param name="callout">The value.</param>
        public void TextBox(Markup m, (Pt Box, Pt Elbow)? callout) =>
            e.WriteTextBox(page, annot, m, callout, owner, after);

        /// <summary>The attached callout leader.</summary>
        /// <param name="m">The value.</param>
        /// <param name="tip">The value.</param>
        /// <param name="knee">The value.</param>
        /// <param name="k">The value.</param>
        public void Leader(Markup m, Pt tip, Pt knee, int k) =>
            after.Closed.Add(() => e.WriteLeader(page, m, tip, knee, k));

        /// <summary>The pulled-out linked markup.</summary>
        /// <param name="part">The element.</param>
        public void Linked(Markup part) =>
            after.Closed.Add(() => e.WriteAnnot(page, part, EngineTypes.NoScale, null, owner, true));

        /// <summary>Link-annotation action.</summary>
        /// <param name="url">The address.</param>
        /// <param name="pageIndex">The page number.</param>
        public void Link(string? url, int? pageIndex) =>
            e.WriteLinkAction(annot, url, pageIndex);

        /// <summary>Screen rotation, as its own form XObject AP.</summary>
        /// <param name="deg">The value.</param>
        /// <param name="box">The value.</param>
        /// <param name="pad">The value.</param>
        public void Turned(double deg, IReadOnlyList<Pt> box, double pad)
        {
            var b = Zalvidor.Model.Markups.Bbox(box);
            var w = b.Width + 2 * pad;
            var h = b.Height + 2 * pad;
            // The frame keeps only the padded size of the box, with its corner at a fixed offset;
            // the real position comes from the matrix set later. For a 100 × 40 box with pad 5 the
            // frame is 110 × 50, from (-30000, -30000) to (-29890, -29950).
            const double off = -30000;
            var frame = new Box(off, off, off + w, off + h);
            // The rect is set to the frame before the appearance is made, so the appearance is
            // laid out in frame coordinates.
            PdfEngine.SetRect(annot, frame.X0, frame.Y0, frame.X1, frame.Y1);

            // Runs after the appearance is made over the offset frame. The matrix rotates by deg
            // about the frame centre (cx, cy), and its translation terms move that centre onto the
            // box centre (mx, my). For deg = 90 the arguments are (0, 1, -1, 0, mx + cy, my - cx).
            after.Appearance.Add(() =>
            {
                var r = deg * Math.PI / 180.0;
                var c = Math.Cos(r);
                var s = Math.Sin(r);
                var (cx, cy) = (off + w / 2, off + h / 2);
                var (mx, my) = ((b.X0 + b.X1) / 2, (b.Y0 + b.Y1) / 2);
                var m = new Mat(c, s, -s, c, mx - c * cx + s * cy, my - s * cx - c * cy);
                PdfEngine.SetApMatrix(annot, m);
                var corners = new[] { new Pt(frame.X0, frame.Y0), new Pt(frame.X1, frame.Y0), new Pt(frame.X1, frame.Y1), new Pt(frame.X0, frame.Y1) };
                var moved = Zalvidor.Model.Markups.Bbox(corners.Select(m.Apply));
                // The rect becomes the bounding box of the turned frame, so at 90° the 110 × 50
                // frame gives a 50 × 110 rect around the box centre.
                PdfEngine.SetRect(annot, moved.X0, moved.Y0, moved.X1, moved.Y1);
            });
        }
    }

    /// <summary>Replay the layout into PDFium.</summary>
    private sealed class Composer(PdfEngine e, IntPtr page, Markup mk, PageScale scale, Markup dataOf, bool pageScale) : IAnnotComposer
    {
        /// <summary>Write the main annotation.</summary>
        public void Main(Markup part) => e.WriteAnnot(page, part, scale, dataOf ?? mk, null, pageScale);

        /// <summary>Write a linked annotation owned by the markup.</summary>
        public void Linked(Markup part) => e.WriteAnnot(page, part, scale, null, mk.Id, pageScale);

        /// <summary>Write an image.</summary>
        /// <param name="m">The value.</param>
        public void Image(Markup m) => e.WriteImage(page, m);

        /// <summary>Write a drawing.</summary>
        /// <param name="m">The value.</param>
        /// <param name="box">The value.</param>
        /// <param name="shapes">The value.</param>
        public void Drawing(Markup m, IReadOnlyList<Pt> box, IReadOnlyList<Shape> shapes) => e.WriteDrawing(page, m, box, shapes);
    }

    private sealed class Doc
    {
        public required IntPtr Ptr;
        public required NativeBuffer Bytes;
        public required List<PageInfo> Pages;
        public required List<List<ImportedSlot>> Imported;
        public bool HfOff;
        public Dictionary<int, NativePage> Native = new();
        public Dictionary<int, List<TextEdit>> TextEdits = new();
        public Dictionary<int, List<IntPtr>> OcrOrig = new();
        public System.Collections.Generic.List<(uint Obj, string Holder, int Page)> Aux;
        public EditedFile Edited;
        public IntPtr Pristine;
        public ContentEdit.PdfFile File;
        public IntPtr OcrHelv;
        public (IntPtr Font, IntPtr Bytes) OcrFont;
    }

    private sealed class EditedFile
    {
        public required NativeBuffer Buf;
        public required IntPtr Ptr;
        public required HashSet<int> Pages;
    }

    private sealed record PageRead(PageInfo Info, ImportResult Import, Dictionary<string, RawImage> Images, NativePage Native = null, List<OcrText> Ocr = null);
    private sealed record Glyph(int I, string Ch, double[] Box, (double X, double Y) At);

    /// <summary>One patched run and the position it tracks.</summary>
    private sealed class Anchor
    {
        public required ContentEdit.RunPatch Patch;
        public int Start;
        public int Next;
        public int? NextObj;
        public (double X, double Y) At0, Next0, Dir;
        public double Size;
        public bool Fixed;
    }

    /// <summary>Where a moved line sits and the solver's answer.</summary>
    private sealed class MovePlan
    {
        public required double[] Want;
        public double Lead, Rise, Base, KA, KP, Size;
        public (double X, double Y) At0, Dir;
    }

    /// <summary>One write op and what is recorded against it.</summary>
    private sealed class OpPlan
    {
        public int Op;
        public int CodeLen;
        public required List<ContentEdit.RunPatch> Patches;
        public required List<Anchor> Anchors;
        public required string Expect;
        public MovePlan Move;
    }

    /// <summary>Every change recorded against one page before any byte is written.</summary>
    private sealed class PagePlan
    {
        public int Pi, PageNum, ObjCount;
        public required List<ContentEdit.ShowOp> Ops;
        public required List<OpPlan> OpPlans;
        public required List<string> Texts;
        public required List<double[]> Bounds;
        public required byte[] Content;

        /// <summary>The revised stream.</summary>
        /// <returns>Every byte written, in order.</returns>
        public byte[] ContentNow()
        {
            var output = new MemoryStream();
            var written = 0;
            // Ops are written in stream order so each gap copy moves forward. Op ranges must not
            // overlap; S is an op's first byte and E is one past its last.
            foreach (var plan in OpPlans.OrderBy(x => Ops[x.Op].S))
            {
                var op = Ops[plan.Op];
                // Copies the untouched bytes since the previous op. With 100 bytes and one op
                // spanning S = 10, E = 20, the output is bytes 0–9, then the rewritten op, then
                // bytes 20–99.
                output.Write(Content, written, op.S - written);
                // Lead and rise are passed only for a moved line; otherwise null is passed.
                output.Write(ContentEdit.RewriteOp(op, plan.CodeLen, plan.Patches, plan.Move is { } m ? (m.Lead, m.Rise) : null));
                written = op.E;
            }
            // With no op plans the result equals Content byte for byte.
            output.Write(Content, written, Content.Length - written);
            return output.ToArray();
        }
    }
}
