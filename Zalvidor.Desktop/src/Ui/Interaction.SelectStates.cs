/*
 * Declares the selection states of Interaction, plus a hit kit that reports whether markup
 * geometry touches a selection rectangle.
 */
using Avalonia;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

public sealed partial class Interaction
{
    // ---- State record family. --------------------------------------------------
    private sealed partial record Handle;
    private sealed record BoxSel(PageView Pv, Pt Start, List<string> Base) : State { public Pt Cur; }
    private sealed record TextSel(PageView Pv) : State;
    private sealed record TextMoving(PageView Pv, Point From, Pt Start) : State { public bool Moved; }

    // ---- Rectangle hit kit (box selection) -------------------------------------
    private sealed class RectHits : IHitKit
    {
        private Box rect;
        public RectHits(Box r) { rect = r; }

        public bool Area(IReadOnlyList<Pt> corners)
        {
            Box b = Zalvidor.Model.Markups.Bbox(corners);
            // The bounding boxes overlap unless one lies wholly past the other on an axis; shared
            // edges count, so X range 10..20 touches 0..10.
            return !(b.X1 < rect.X0) && !(b.X0 > rect.X1) && !(b.Y1 < rect.Y0) && !(b.Y0 > rect.Y1);
        }

        public bool Poly(IReadOnlyList<Pt> pts, bool closed)
        {
            // When closed, the extra pass pairs the last point with pts[0] via modulo: three
            // points give segments 0-1, 1-2, 2-0.
            for (int i = 1; i < pts.Count + (closed ? 1 : 0); i++)
                if (SegmentTouchesRect(pts[i - 1], pts[i % pts.Count], rect)) return true;
            // A lone point has no segments, so it is tested as a zero-length one; an empty list
            // yields false.
            return pts.Count == 1 && SegmentTouchesRect(pts[0], pts[0], rect);
        }
    }
}
