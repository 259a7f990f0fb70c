/*
 * Handles a press and the pointer moves that follow it on the page viewer: grabbing handles,
 * moving, copying or box-selecting markups, selecting or moving page text, and placing points for
 * the drawing tools. PointerDown gives Table and Extra the first chance at the press, then Down
 * records the gesture it starts in the shared field s. PointerMove switches on s to carry that
 * gesture forward, and it only updates hover feedback while s is Idle. The store's Checkpoint is
 * taken once, on the first real movement, so an undo reverts a whole drag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvidor.Desktop;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

public sealed partial class Interaction
{
    /// <summary>The handle of the single selected markup under the pointer: "r" for the rotate
    /// knob, otherwise the handle's own key.</summary>
    (Markup M, string Key)? HandleAt(PageView pv, Point at)
    {
        var sel = store.Selection;
        // Handles are offered only for one selected, unlocked markup on this page; a
        // multi-selection or a locked markup yields none.
        if (sel.Count != 1 || sel[0].Page != pv.Info.Index || store.IsLocked(sel[0])) return null;
        var mk = sel[0];
        var r = viewer.OnScreen(pv);
        // Converts the screen point to page units by subtracting the page's on-screen origin and
        // dividing by Zoom.
        var p = new Pt((at.X - r.Left) / Zoom, (at.Y - r.Top) / Zoom);
        // The hit tolerance is a fixed 7 screen pixels, so in page units it shrinks as you zoom:
        // at Zoom 2 it is 3.5.
        double tol = 7 / Zoom;
        var handles = HandlesOf(mk, pv);
        // The rotate knob is tested before the ordinary handles, so it wins where the two overlap.
        if (Zalvidor.Model.Markups.RotateTypes.Contains(mk.Type)
            && (RotateHandleAt(SelFrame(mk, pv, Zoom, handles), Zoom) - p).Length <= tol)
            return (mk, "r");
        // Walks the handles from last to first, so a later handle wins a tie. The test is a square
        // box of side 2·tol, not a circle.
        for (int i = handles.Count - 1; i >= 0; i--)
            if (Math.Abs(handles[i].Item2.X - p.X) <= tol && Math.Abs(handles[i].Item2.Y - p.Y) <= tol)
                return (mk, handles[i].Item1);
        return null;
    }

    /// <summary>The visible markup under the pointer, with the part of it that was hit.</summary>
    (Markup M, string? Part)? MarkupAt(PageView pv, Point at)
    {
        var r = viewer.OnScreen(pv);
        var hit = pv.Markups.HitTest(new Point((at.X - r.Left) / Zoom, (at.Y - r.Top) / Zoom), Zoom);
        // Yields null when nothing is hit, when the hit id is no longer in the store, or when that
        // markup is hidden.
        if (hit is not { } h || store.Get(h.Item1) is not { } mk || !store.IsVisible(mk)) return null;
        return (mk, h.Item2);
    }

    /// <summary>A box dragged right to left selects what it crosses, not only what it holds.</summary>
    bool IsCrossing(BoxSel b) => D(b.Pv, b.Cur).X < D(b.Pv, b.Start).X;

    /// <summary>A press on the pages; false leaves it to the view (panning, or off the pages).</summary>
    public bool PointerDown(Point at, int clicks = 1)
    {
        // Returning false leaves panning with the pan tool or a held space bar to the view.
        if (Tool == "pan" || spaceDown) return false;
        var pv = viewer.PageAt(at);
        if (pv == null) return false;
        // Table and Extra can claim the press before any tool logic runs.
        if (Table?.Down(at, clicks, Mods().HasFlag(KeyModifiers.Shift), false) ?? false) return true;
        if (Extra?.Down(at, clicks, Mods().HasFlag(KeyModifiers.Shift), false) ?? false) return true;
        // A double click goes to Dbl and takes no mouse capture.
        if (clicks == 2) { Dbl(pv, at); return true; }
        downAt = at;
        // Records the selection as it was before the press, so it can be compared once the gesture
        // ends.
        downSel = store.SelectedIds.ToList();
        // Focuses the viewport so that later key presses reach it.
        viewer.Viewport.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        CaptureMouse();
        Down(pv, at);
        return true;
    }

    void Down(PageView pv, Point at)
    {
        if (Tool == "textselect")
        {
            // If the host won't begin a text selection here, capture is released so no drag
            // follows. The 8-pixel tolerance is divided by Zoom to put it in page units.
            if (host.TextDrag(pv.Info.Index, viewer.ToPage(pv, at), TextPhase.Start, 8 / Zoom)) s = new TextSel(pv);
            else ReleaseMouseCapture();
            return;
        }
        var mods = Mods();
        if (Tool == "select")
        {
            if (HandleAt(pv, at) is { } hd)
            {
                var grab = new Handle(pv, hd.M.Id, hd.Key) { At = PtOf(pv, at) };
                if (hd.Key == "r")
                {
                    var centre = Zalvidor.Model.Markups.RotationCentre(hd.M);
                    var p = PtOf(pv, at);
                    // Stores the centre, the pointer's starting bearing and a clone of the markup
                    // taken before the rotation, so each move can rotate from that fixed state.
                    grab.Rot = (centre, Math.Atan2(p.Y - centre.Y, p.X - centre.X), hd.M.Clone());
                }
                s = grab;
                return;
            }
            if (MarkupAt(pv, at) is { } hit)
            {
                var id = hit.M.Id;
                if (mods.HasFlag(KeyModifiers.Shift))
                {
                    var sel = store.SelectedIds;
                    // Shift-click toggles this id in the selection. Releasing capture then leaves
                    // the gesture without a drag.
                    store.SetSelection(sel.Contains(id) ? sel.Where(x => x != id).ToList() : sel.Append(id).ToList());
                    ReleaseMouseCapture();
                    return;
                }
                // Clicking a markup that is already selected keeps the whole selection, so the
                // drag moves them all.
                if (!store.IsSelected(id)) store.Select(id);
                bool copy = mods.HasFlag(KeyModifiers.Control);
                // With one markup selected and neither Ctrl nor Alt held, the drag is limited to
                // the points of the part that was hit.
                var only = copy || mods.HasFlag(KeyModifiers.Alt) || store.Selection.Count != 1 ? null : PartPoints(store.Selection[0], hit.Part);
                // A part named "a:N" gives arm N (so "a:2" gives 2); any other part gives -1.
                int arm = hit.Part is { } part && part.StartsWith("a:", StringComparison.Ordinal) ? int.Parse(part.Substring(2)) : -1;
                (string, int)? arrow = arm < 0 || only == null || store.Selection[0].Type != MarkupType.Callout ? null : (id, arm);
                // An arm is picked only when the one selected markup is a callout and the drag is
                // limited to one part.
                PickArrow(arrow);
                s = new Move(pv, PtOf(pv, at))
                {
                    Orig = store.Selection.Where(m => copy || !store.IsLocked(m)).Select(m => m.Clone()).ToList(),
                    Copy = copy,
                    Only = only
                };
                viewer.Viewport.Cursor = copy ? Curs.Arrow : Curs.SizeAll;
                return;
            }
            PickArrow(null);
            var start = PtOf(pv, at);
            // On empty space the host first gets the chance to start moving page text; if it takes
            // it, the markup selection is cleared.
            if (host.TextMove(pv.Info.Index, TextMovePhase.Start, start))
            {
                store.SetSelection(new List<string>());
                s = new TextMoving(pv, at, start);
                viewer.Viewport.Cursor = Curs.SizeAll;
                return;
            }
            // With Shift held the box adds to the current selection; otherwise it starts from
            // none.
            var prev = mods.HasFlag(KeyModifiers.Shift) ? store.SelectedIds.ToList() : new List<string>();
            store.SetSelection(prev);
            var corner = PtOf(pv, at);
            s = new BoxSel(pv, corner, prev) { Cur = corner };
            return;
        }
        // The press is ignored when the tool isn't in Ready or has no markup type to draw.
        if (!Ready.Contains(Tool) || DrawType(Tool) is not { } type) return;
        var d = Snaps(Tool) ? Spt(pv, at) : PtOf(pv, at);
        // A cloud text waiting for its placement click takes this click only when it falls on its
        // own page.
        if (s is CloudText ct)
        {
            if (ct.Pv == pv) { ct.Cur = PtOf(pv, at); ct.Clicked = true; }
            return;
        }
        if (Tool == "count")
        {
            CountClick(pv, d);
            // Clears the snap mark once the count point is placed.
            mark = null;
            host.Redraw(pv.Info.Index);
            return;
        }
        if (GestureOf(Tool) == Gesture.Poly)
        {
            if (s is Poly pl && pl.Pv == pv)
            {
                var next = Spt(pv, at, [pl.Pts[^1]]);
                // For closed shapes with at least three points, a click within SnapPx screen
                // pixels of the first point closes the shape instead of adding a point.
                if (pl.Pts.Count >= 3 && !OpenPoly.Contains(Tool) && (D(pv, next) - D(pv, pl.Pts[0])).Length * Zoom < SnapPx)
                {
                    FinishPoly();
                    return;
                }
                pl.Pts.Add(next);
                // The angle tool finishes on its own once it has three distinct points.
                if (Tool == "angle" && Dedupe(pl.Pts).Count == 3) { FinishPoly(); return; }
            }
            else
            {
                s = new Poly(pv, new List<Pt> { d }) { Cur = d };
                host.Hint(Tool == "angle" ? "Click the vertex, then a point on the second arm · Esc to cancel" : "Click to add points · double-click / Enter to finish · Esc to cancel");
            }
            host.Redraw(pv.Info.Index);
            return;
        }
        if (s is Draw w && w.Waiting)
        {
            // A two-point draw waiting for its second click ends here, and only on the page where
            // it started.
            if (w.Pv == pv) { w.Cur = LineEnd(w, at); FinishDraw(w); }
            return;
        }
        // The image tool does nothing until an image is pending.
        if (Tool == "image" && pendingImage == null) return;
        s = new Draw(pv, d) { Cur = d, Mouse = d, Ink = type == MarkupType.Ink ? new List<Pt> { d } : null };
        host.Redraw(pv.Info.Index);
    }

    /// <summary>
    /// Walks up the visual parents to see whether the visual sits inside a ScrollBar.
    /// </summary>
    static bool IsScrollBar(Visual d) { for (Visual? v = d; v != null; v = v.GetVisualParent()) if (v is ScrollBar) return true; return false; }

    /// <summary>One click of the count tool: adds a point to the count markup already on this
    /// page, or starts a new one there.</summary>
    void CountClick(PageView pv, Pt p)
    {
        int page = pv.Info.Index;
        var cur = counting is { } c ? store.Get(c.Item1) : null;
        // The last count markup is extended only while it is still in the store and on this page;
        // otherwise a new one starts here and becomes the current one.
        if (cur?.Page == page) { store.Update(cur.Id, m => m.Points.Add(p), true); return; }
        var m = NewMarkup(MarkupType.Count, page, new List<Pt> { p });
        store.Add(m);
        counting = (m.Id, page);
    }

    /// <summary>A draw click: where the shape ends — the mouse, or, while one of the lengths or
    /// an angle has been set, that length along the way the mouse points by.</summary>
    Pt LineEnd(Draw d, Point at)
    {
        // With no length or angle set, the end snaps with the start passed in as a reference
        // point.
        if (d.Len == null && d.Ang == null) return Spt(d.Pv, at, [d.Start]);
        // A constrained end doesn't snap, so the snap mark is cleared.
        mark = null; return Constrained(d);
    }
    /// <summary>The end forced by `Ang`/`Len`: along the angle if one is set, otherwise along
    /// the mouse's own bearing — a set length always has a direction, never the endpoints
    /// collapsing onto each other.</summary>
    static Pt Constrained(Draw d)
    {
        var m = d.Pv.Info.Matrix;
        // Works in the space produced by the page matrix. The angle's sine is negated, so with y
        // pointing down the angle turns counter-clockwise.
        var a = m.Apply(d.Start); var mouse = m.Apply(d.Mouse);
        double dx = mouse.X - a.X, dy = mouse.Y - a.Y, mm = Math.Sqrt(dx * dx + dy * dy);
        // With no angle, the direction is the unit vector toward the mouse, or (1,0) when the
        // mouse sits on the start.
        var dir = d.Ang is { } ag ? new Pt(Math.Cos(ag), -Math.Sin(ag)) : mm > 1e-9 ? new Pt(dx / mm, dy / mm) : new Pt(1, 0);
        // With Len 10 and the mouse 3 right and 4 down, mm is 5, so dir is (0.6,0.8) and the end
        // lies 6 right and 8 down. With only an angle, the step is the mouse's projection onto it,
        // clamped at 0.
        double step = d.Len ?? (d.Ang != null ? Math.Max(0, dx * dir.X + dy * dir.Y) : mm);
        return d.Pv.Inv.Apply(new Pt(a.X + dir.X * step, a.Y + dir.Y * step));
    }

    /// <summary>Mouse moved — drives the drag in progress, snap highlights and link pointers.</summary>
    public void PointerMove(Point at, bool leftDown)
    {
        // Keeps the last pointer and modifiers for code that runs between moves.
        lastPointer = at; lastMods = Mods();
        var pv = viewer.PageAt(at);
        if (pv != null) host.Coords(pv.Info.Index, viewer.ToPage(pv, at));
        if (Table?.Move(at) ?? false) return;
        if (Extra?.Move(at) ?? false) return;
        switch (s)
        {
            case Draw d:
                if (GestureOf(Tool) == Gesture.TwoPoint)
                {
                    // A two-point shape tracks the raw mouse in Mouse and takes its end from
                    // LineEnd. The dynamic readout shows only while waiting for the second click,
                    // and never for calibrate.
                    d.Mouse = viewer.ToPage(d.Pv, at); d.Cur = LineEnd(d, at); host.Redraw(d.Pv.Info.Index);
                    if (d.Waiting && Tool != "calibrate") ShowDyn?.Invoke(d.Pv.Info.Index, d.Start, d.Cur, at);
                    break;
                }
                d.Cur = Snaps(Tool) ? Spt(d.Pv, at) : PtOf(d.Pv, at);
                // Ink strokes append every sampled point.
                d.Ink?.Add(d.Cur);
                host.Redraw(d.Pv.Info.Index);
                break;
            case Poly pl:
                pl.Cur = Spt(pl.Pv, at, [pl.Pts[^1]]); host.Redraw(pl.Pv.Info.Index); break;
            case Handle h:
                if (h.Rot is { } rot)
                {
                    var (centre, startAngle, before) = rot;
                    var now = PtOf(h.Pv, at);
                    h.At = now;
                    // The angle is measured from the bearing at press time. With Shift, the
                    // absolute angle snaps to 15°: a base of 10 and a delta of 22 round 32 to 30,
                    // giving a delta of 20.
                    double deg = (Math.Atan2(now.Y - centre.Y, now.X - centre.X) - startAngle) * 180 / Math.PI;
                    double baseDeg = before.Angle ?? 0;
                    if (Mods().HasFlag(KeyModifiers.Shift)) deg = Math.Floor((baseDeg + deg) / 15 + 0.5) * 15 - baseDeg;
                    if (!h.Moved)
                    {
                        // Rotations under 0.05° are ignored until the first real change, which
                        // takes the undo checkpoint.
                        if (Math.Abs(deg) < 0.05) return;
                        store.Checkpoint();
                        h.Moved = true;
                    }
                    // Each update rotates from the saved state, so errors don't build up across
                    // moves.
                    store.Update(h.Id, mk => Zalvidor.Model.Markups.RotateMarkup(mk, before, centre, deg), false);
                    break;
                }
                var parts = h.Key.Split(':');
                // Handles keyed "k" follow the raw pointer. The others snap, excluding the markup
                // itself, with a lock taken from the handle key.
                var target = parts[0] == "k" ? PtOf(h.Pv, at) : Spt(h.Pv, at, LockFrom(store.Get(h.Id), parts), h.Id);
                if (!h.Moved) { store.Checkpoint(); h.Moved = true; }
                bool shift = Mods().HasFlag(KeyModifiers.Shift);
                store.Update(h.Id, mk => DragHandle(mk, parts, target, shift), false);
                break;
            case CloudText ct when ct.Pv == pv && !ct.Clicked:
                ct.Cur = PtOf(ct.Pv, at); host.Redraw(ct.Pv.Info.Index); break;
            case Move m when m.Orig.Count > 0:
                var end = PtOf(m.Pv, at);
                double dx = end.X - m.Start.X, dy = end.Y - m.Start.Y;
                if (!m.Moved)
                {
                    // A move must exceed 3 screen pixels before anything changes, so a plain click
                    // doesn't move or copy.
                    if (Math.Sqrt(dx * dx + dy * dy) * Zoom < 3) return;
                    if (m.Copy)
                    {
                        // Copies are made at zero offset and then become the originals, so the
                        // drag moves them and leaves the sources in place.
                        var copies = m.Orig.Select(o => Zalvidor.Model.Markups.CopyMarkup(o, o.Page, new Pt(0, 0), host.Author)).ToList();
                        store.AddMany(copies);
                        // From here on the drag moves the copies.
                        m.Orig = copies.Select(c => c.Clone()).ToList();
                    }
                    else store.Checkpoint();
                    m.Moved = true;
                }
                var orig = m.Orig.ToDictionary(o => o.Id);
                // Every markup is placed from its original by the total offset, not by the last
                // step, so positions never drift.
                store.UpdateMany(orig.Keys, mk =>
                {
                    if (orig.TryGetValue(mk.Id, out var o)) { mk.Page = o.Page; ShiftFrom(mk, o, dx, dy); }
                }, false);
                break;
            case TextSel ts: host.TextDrag(ts.Pv.Info.Index, viewer.ToPage(ts.Pv, at), TextPhase.Move, 0); break;
            case TextMoving tm:
                double mdx = at.X - tm.From.X, mdy = at.Y - tm.From.Y;
                // The 4-pixel threshold is in screen units. With Shift, the move keeps only its
                // larger axis.
                if (!tm.Moved && Math.Sqrt(mdx * mdx + mdy * mdy) < 4) return;
                tm.Moved = true;
                if (Mods().HasFlag(KeyModifiers.Shift)) { if (Math.Abs(mdx) > Math.Abs(mdy)) mdy = 0; else mdx = 0; }
                var pt = viewer.ToPage(tm.Pv, new Point(tm.From.X + mdx, tm.From.Y + mdy));
                // The host receives the offset from the start point in page coordinates.
                host.TextMove(tm.Pv.Info.Index, TextMovePhase.Move, new Pt(pt.X - tm.Start.X, pt.Y - tm.Start.Y));
                break;
            case BoxSel q: q.Cur = PtOf(q.Pv, at); host.Redraw(q.Pv.Info.Index); break;
            case Idle:
                if ((LinkTools.Contains(Tool)) && !leftDown)
                {
                    ShowLink(pv is null ? null : host.LinkAt(pv.Info.Index, viewer.ToPage(pv, at)));
                    // While a link is under the pointer, the select cursor and snap hover are
                    // skipped.
                    if (hoverLink != null) return;
                }
                if (Tool == "select" && pv is not null && !leftDown)
                    viewer.Viewport.Cursor = HandleAt(pv, at) is var k && k.HasValue
                        ? (k.Value.Key == "r" ? Curs.Hand : Curs.Cross) : MarkupAt(pv, at).HasValue ? Curs.SizeAll : null;
                if (Snaps(Tool) && pv != null)
                {
                    var was = mark;
                    // Spt is called only for its effect on mark. The page that held the old mark
                    // is redrawn as well when it differs.
                    Spt(pv, at);
                    if (was != null || mark != null) { if (was != null && was.Value.Item1 != pv.Info.Index) host.Redraw(was.Value.Item1); host.Redraw(pv.Info.Index); }
                }
                break;
        }
    }
}
