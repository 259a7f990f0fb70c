using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

// All editing gestures on the page viewer.
namespace Zalvidor.Desktop.Ui;

using Markups = Zalvidor.Model.Markups;

public sealed partial class Interaction
{
    // Dragging a handle: a bend point on a leader, a vertex of the outline or of a
    // cut-out, or a box corner. Shift lets an image leave its aspect.
    void DragHandle(Markup m, string[] parts, Pt p, bool shift)
    {
        if (parts[0] == "k")                                   // drag a bend point on the leader
        {
            int bend = int.Parse(parts[1]);
            // The list always has one slot per callout arrow: missing bends are padded with null,
            // so any bend index below the arrow count can be set.
            List<Pt?> knees = [.. Enumerable.Range(0, Markups.CalloutTips(m).Count).Select(j => (m.Knees is not null && j < m.Knees.Count) ? m.Knees[j] : null)];
            // The bend is stored relative to the box around the corners, so it follows the box
            // when the box moves or is resized.
            knees[bend] = Markups.ToBoxRelative(Markups.Bbox(Markups.BoxCorners(m)), p);
            m.Knees = knees;
        }
        else if (parts[0] == "p" || (parts[0] == "c" && m.Cutouts is not null && int.Parse(parts[1]) < m.Cutouts.Count && parts.Length == 3 && !Markups.BoxTypes.Contains(m.Type)))
        {
            List<Pt> poly = parts[0] == "p" ? m.Points : m.Cutouts![int.Parse(parts[1])];
            int i = int.Parse(parts[parts[0] == "p" ? 1 : 2]);
            Pt before = poly[i];
            poly[i] = p;
            // With cut-outs present, an outline vertex move is checked too, since it can leave a
            // cut-out outside the area; an invalid move is put back.
            if (m.Cutouts is not null && !Measure.CutoutsValid(m)) poly[i] = before;  // refuse a move that self crosses or pokes outside the area
        }
        else
        {
            int ci = int.Parse(parts[1]), di = int.Parse(parts[2]);
            Pt pos = p;
            if (m.Type == MarkupType.Image && m.ImageId is not null && !shift)     // the drawing keeps its shape: the other grab point stays
            {
                (int W, int H)? sz = host.ImageSize(m.ImageId);
                // The anchor is the opposite corner, built from the other point's X and Y; e.g. a
                // 400×300 image keeps a ratio of 1.333.
                if (sz is { } px) pos = KeepAspect(new Pt(m.Points[1 - ci].X, m.Points[1 - di].Y), p, (double)px.W / px.H);
            }
            // The corners before the move are needed by MapOutline to carry the outline from the
            // old box to the new one.
            List<Pt> before = [.. m.Points.Take(2)];
            // A turned box resizes in its own frame, so the plain axis-aligned update below does
            // not apply.
            if (m.Angle is { } ang && ang != 0)
            {
                Markups.ResizeTurnedBox(m, ci, di, pos);
                return;
            }
            // ci picks the point whose X moves and di the point whose Y moves, so one corner can
            // mix coordinates of both points.
            m.Points[ci] = new(pos.X, m.Points[ci].Y);
            m.Points[di] = new(m.Points[di].X, pos.Y);
            if (m.Outline is not null && ci < 2 && di < 2)       // the grab handles are the outline's first two vertices: move it with them
                m.Outline = Markups.MapOutline(m.Outline, before, m.Points.Take(2));
        }
    }

    public void PointerUp(Point at)
    {
        // The state is read before anything below resets it.
        State was = s;
        ReleaseMouseCapture();
        Table?.Up();
        Extra?.Up();
        // The select tool's hand cursor is only for the drag in progress.
        if (Tool == "select") viewer.Viewport.Cursor = null;
        Point? pressAt = downAt;
        // The press point is used once, so a later release can never count as a click on a stale
        // press.
        downAt = null;
        KeyModifiers mods = Mods();

        // A link still under the cursor on a click that barely moved is followed,
        // unless Shift is held; Ctrl is passed on to the link.
        if ((mods & KeyModifiers.Shift) == 0 && pressAt is { } pd && Math.Sqrt((at.X - pd.X) * (at.X - pd.X) + (at.Y - pd.Y) * (at.Y - pd.Y)) < 4
            && LinkTools.Contains(Tool) && viewer.PageAt(at) is { } resolved && host.LinkAt(resolved.Info.Index, viewer.ToPage(resolved, at)) is { } link)
        {
            // A link markup that was already selected is not followed: the click acts on the selection.
            if (link.MarkupId is null || !downSel.Contains(link.MarkupId))
            {
                s = new Idle();
                store.SetSelection(downSel);     // the text tools' press-down demoted the selection: the click did not start one
                if (was is TextSel) host.TextDrag(resolved.Info.Index, new(0, 0), TextPhase.Start, -1);       // a cancelled line selection is no selection
                if (was is TextMoving) host.TextMove(((TextMoving)was).Pv.Info.Index, TextMovePhase.Cancel, new(0, 0));   // ... nor a moved one
                host.Redraw(resolved.Info.Index);
                link.Follow(at, (mods & KeyModifiers.Control) != 0);
                return;
            }
        }

        if (was is Handle h)
        {
            s = new Idle();
            mark = null;                              // the drag's anchors are gone: take the next edit from scratch
            host.Redraw(h.Pv.Info.Index);
        }
        else if (was is Move) s = new Idle();
        else if (was is TextMoving tm)
        {
            s = new Idle();
            host.TextMove(tm.Pv.Info.Index, tm.Moved ? TextMovePhase.End : TextMovePhase.Cancel, new(0, 0));
        }
        else if (was is TextSel ts) { s = new Idle(); host.TextDrag(ts.Pv.Info.Index, viewer.ToPage(ts.Pv, at), TextPhase.End, 0); }
        else if (was is BoxSel bs)
        {
            s = new Idle();
            host.Redraw(bs.Pv.Info.Index);
            Box rb = Markups.Bbox([bs.Start, bs.Cur]);
            bool crossing = IsCrossing(bs);
            List<string> hit = [.. store.Markups
                .Where(m =>
                {
                    if (m.Page != bs.Pv.Info.Index || !store.IsVisible(m)) return false;
                    Box mb = Markups.Bbox(Markups.AllPoints(m));
                    if (mb.X0 >= rb.X0 && mb.X1 <= rb.X1 && mb.Y0 >= rb.Y0 && mb.Y1 <= rb.Y1) return true;
                    return crossing && TouchesRect(m, rb);     // crossing: the markup merely touches the rectangle
                })
                .Select(m => m.Id)];
            // Additive: a newly boxed markup joins the selection rather than replacing it.
            store.SetSelection([.. bs.Base.Concat(hit).Distinct()]);
        }
        else if (was is CloudText ct)
        {
            if (!ct.Clicked) return;      // a mere pause between the end corners: keep waiting for the text point
            s = new Idle();
            host.Hint(Hints[Tool]);
            Markup m = NewMarkup(MarkupType.CloudCallout, ct.Pv.Info.Index, CloudTextPts(ct.Pv, ct.Cloud, ct.Cur), null);
            AddNew(m);
            host.Redraw(ct.Pv.Info.Index);
            host.EditText(m, true);
        }
        else if (was is Draw d && !d.Waiting)      // a segment already waiting for its end is left as it is
        {
            // Two reference points: a drag, or a click then a click.
            bool committed = (D(d.Pv, d.Cur) - D(d.Pv, d.Start)).Length * Zoom >= 4;
            // Dynamic input exists for line tools only; on every other tool a click
            // simply ends the drag.
            if (GestureOf(Tool) == Gesture.TwoPoint && !committed)
            {
                d.Waiting = true;
                host.Hint(Tool == "calibrate" ? "Click the end of the known dimension · Esc to cancel" : "Click the end point · or type a length (Tab: angle) and press Enter · Shift = 45° · Esc to cancel");
                if (Tool != "calibrate") ShowDyn?.Invoke(d.Pv.Info.Index, d.Start, d.Cur, at);
            }
            else
            {
                FinishDraw(d);
            }
        }
    }

    // Dynamic input: typed length/angle of the waiting segment.
    public void TypedLine(double? length, double? angleDeg, bool finish)
    {
        if (s is not Draw d || !d.Waiting) return;
        // The typed length is in the page's scale units.
        PageScale sc = host.ScaleAt(d.Pv.Info.Index, d.Start);
        // Scale units are converted to points, e.g. 10 units at 0.5 units per point gives 20
        // points; a zero or negative length counts as none.
        d.Len = length is > 0 ? length.Value / sc.UnitsPerPoint : null;
        // Degrees to radians: 90 gives π/2.
        d.Ang = angleDeg is double a ? a * Math.PI / 180 : null;
        // With nothing typed, the end goes back to following the mouse.
        d.Cur = d.Len is null && d.Ang is null ? d.Mouse : Constrained(d);
        host.Redraw(d.Pv.Info.Index);
        if (finish) FinishDraw(d);
    }

    void FinishDraw(Draw d)
    {
        // The state leaves Draw first; only the cloud-text branch replaces it with a further step.
        s = new Idle();
        HideDyn?.Invoke();
        host.Hint(Hints[Tool]);
        int pg = d.Pv.Info.Index;
        // The thresholds below are screen pixels: 5 for calibration, 6 for a click-sized table or
        // note, and 4 otherwise. Table, callout, image, stamp and click-note come before the
        // short-drag check, so they are placed even on a bare click.
        double widthPx = (D(d.Pv, d.Cur) - D(d.Pv, d.Start)).Length * Zoom;     // screen: on-screen sizes, not zoom-invariant
        MarkupType type = DrawType(Tool)!.Value;
        mark = null; host.Redraw(pg);
        if (Tool == "calibrate")
        {
            if (widthPx > 5) host.Calibrate(pg, (d.Cur - d.Start).Length, d.Start);
        }
        else if (type == MarkupType.Table)        // a 2-click rectangle
        {
            Pt vec = widthPx < 6 ? Offset(d.Pv, d.Start, 240, 60) : d.Cur;      // a bare click: a small table to resize afterwards
            Markup m = NewMarkup(type, pg, [d.Start, vec], mk => AddTable(mk));
            AddNew(m);
            host.EditTable(m, true, null);
        }
        else if (type == MarkupType.Callout)
        {
            Markup m = NewMarkup(type, pg, CalloutPts(d.Pv, d.Start, d.Cur));
            AddNew(m);
            host.EditText(m, true);
        }
        else if (type == MarkupType.Image && pendingImage is { } pi)
        {
            // The tool that picked the asset places it, aspect kept.
            AddNew(NewMarkup(type, pg, ImagePts(d.Pv, d.Start, d.Cur), mk => { mk.ImageId = pi.Key; mk.Points = ImagePts(d.Pv, d.Start, d.Cur); Fit(mk, pi.W, pi.H); }));
            // The picked asset is placed once; the next drag with this tool needs a new pick.
            pendingImage = null; SetTool("select");
        }
        else if (type == MarkupType.Stamp)
        {
            AddNew(NewMarkup(type, pg, StampPts(d.Pv, d.Start, d.Cur), mk => { mk.Text = StampText ?? ""; Fit(mk, 20, 12); }));
        }
        else if (type == MarkupType.Text && widthPx < 6)      // a click: a note standing where it was clicked
        {
            Markup m = NewMarkup(type, pg, [d.Start, Offset(d.Pv, d.Start, 160, 36)]);
            AddNew(m);
            host.EditText(m, true);
        }
        else if (type == MarkupType.Ink)
        {
            // The stroke as drawn, thinned to a point a screen pixel; its bounds are the points,
            // as for ink read from a file. A loop back to the start is kept too.
            List<Pt> st = Simplify(d.Ink, 1 / Zoom);
            Box b = Markups.Bbox(st);
            if (st.Count > 1) AddNew(NewMarkup(type, pg, [new(b.X0, b.Y0), new(b.X1, b.Y1)], mk => mk.Strokes = [st]));
        }
        else if (widthPx < 4) return;             // too short a drag places nothing
        else if (type == MarkupType.CloudCallout)
        {
            // Two corners, then the text point.
            s = new CloudText(d.Pv, [d.Start, d.Cur]) { Cur = d.Cur };
            host.Hint("Click where the text goes (the leader bends there) · Esc to cancel");
            host.Redraw(pg);
            return;
        }
        else if (type == MarkupType.Cloud)
        {
            AddNew(NewMarkup(type, pg, [d.Start, d.Cur]));
        }
        else
        {
            Markup m = NewMarkup(type, pg, [d.Start, d.Cur]);
            AddNew(m);
            if (type == MarkupType.Text) host.EditText(m, true);
            if (type == MarkupType.Link) host.EditLink(m, true);   // a new link needs a destination
            if (type == MarkupType.Viewport) host.EditViewport(m, true);   // a new viewport stands empty until a plan is linked
        }
    }

    // Enter/double-click ends the rubber band polyline (also closes an area), or adds a cut-out to its area.
    public void FinishPoly()
    {
        if (s is Poly poly)
        {
            s = new Idle();
            List<Pt> pts = Dedupe(poly.Pts);                // the tool's duplicates never reach the area it produces
            MarkupType nt = TypeOf(Tool)!.Value;
            mark = null; host.Redraw(poly.Pv.Info.Index);
            Markup? cut = CutoutFor is not null ? store.Get(CutoutFor) : null;
            // A cut-out needs at least three points. With fewer, nothing is added, because a band
            // drawn for a cut-out never becomes a new area.
            if (cut is not null && pts.Count >= 3)
            {
                // A cut-out goes into its area, or not at all.
                string? why = Measure.CutoutProblem(cut.Points, cut.Cutouts ?? [], pts);
                if (why is not null) { host.Hint("Cut-out not added: " + why + " · " + CutoutHint); return; }
                store.Update(cut.Id, mk => mk.Cutouts = [.. mk.Cutouts ?? [], pts], true);
                // The area just edited is left selected, with the select tool active.
                SetTool("select"); store.Select(cut.Id);
                return;
            }
            // A new markup is made only when no cut-out target exists.
            if (pts.Count >= Markups.Info(nt).MinPoints && cut is null)
            {
                Markup m = NewMarkup(nt, poly.Pv.Info.Index, pts);
                AddNew(m);
            }
            host.Hint(CutoutFor is not null ? CutoutHint : Hints[Tool]);
        }
    }

    void Dbl(PageView pv, Point at)
    {
        // Double-click while drawing a polyline: exactly what Enter does; the repeat
        // of the last point that the double-click added is dropped.
        if (s is Poly pl)
        {
            List<Pt> pts = Dedupe(pl.Pts);
            pl.Pts.Clear();
            pl.Pts.AddRange(pts);
            FinishPoly();
            return;
        }
        if (Tool == "textselect") { host.EditPdfText(pv.Info.Index, viewer.ToPage(pv, at)); return; }
        if (Tool != "select") return;

        (Markup m, string part)? hit = MarkupAt(pv, at);
        // A hit with no text box and no dialog of its own falls back to editing the PDF text under
        // the cursor.
        if (hit is null || !Markups.HasTextBox(hit.Value.m.Type)
            && hit.Value.m.Type is not (MarkupType.Link or MarkupType.Stamp or MarkupType.Viewport or MarkupType.Table))
        {
            host.EditPdfText(pv.Info.Index, viewer.ToPage(pv, at));
            return;
        }

        // Locked or on a locked layer: say why the sheet ignores the double-click
        // instead of opening a dialog whose edits would then be swallowed in silence.
        if (store.IsLocked(hit.Value.m))
        {
            host.Notice(hit.Value.m.Locked == true ? "Locked: unlock it in Properties to edit it"
                                                   : $"Layer \"{hit.Value.m.Layer}\" is locked");
            return;
        }
        if (hit.Value.m.Type == MarkupType.Link) host.EditLink(hit.Value.m, false);
        else if (hit.Value.m.Type == MarkupType.Stamp) host.EditStamp(hit.Value.m);
        else if (hit.Value.m.Type == MarkupType.Viewport) host.EditViewport(hit.Value.m, false);
        else if (hit.Value.m.Type == MarkupType.Table) host.EditTable(hit.Value.m, false, viewer.ToPage(viewer.Pages[hit.Value.m.Page], at));
        else host.EditText(hit.Value.m, false);
    }

    public void PickArrow((string Id, int I)? p)
    {
        (string Id, int I)? was = arrowPick;
        arrowPick = p;
        // The page is redrawn when the pick changes: the new pick's page, or the old one's when
        // the pick is cleared.
        if (store.Get(p?.Id ?? was?.Id) is { } m && was != p) host.Redraw(m.Page);
    }

    // Removes the picked arrow of the selected callout; false when there is none to remove.
    public bool RemovePickedArrow()
    {
        // The pick counts only if it belongs to the selected callout.
        if (store.Selected is not { } m || arrowPick is not { } p || p.Id != m.Id || m.Type != MarkupType.Callout) return false;
        // A refusal still returns true: the request was handled, with a notice.
        if (store.IsLocked(m)) { host.Notice("The callout is locked (unlock it in Properties)"); return true; }
        if (Markups.CalloutTips(m).Count < 2) { host.Notice("A callout keeps at least one arrow: delete the callout to remove it"); return true; }
        // The pick is cleared before removal, since its index would otherwise point at another
        // arrow.
        arrowPick = null;
        store.Update(m.Id, mk => Markups.RemoveCalloutArrow(mk, p.I), true);
        return true;
    }

    public void DeleteSelection()
    {
        List<Markup> sel = store.Selection;                                // snapshot: Remove mutates it
        List<Markup> removable = [.. sel.Where(m => !store.IsLocked(m))];  // a locked markup is left alone
        if (removable.Count > 0) store.RemoveMany(removable.Select(m => m.Id));
        // E.g. 5 selected and 2 locked gives "2 locked markups were not deleted".
        if (removable.Count < sel.Count) host.Notice($"{sel.Count - removable.Count} locked markup{(sel.Count - removable.Count > 1 ? "s were" : " was")} not deleted (unlock in Properties)");
    }

    public void Escape()
    {
        string? cut = CutoutFor;            // cancelling the cut-out never kills the area it was being drawn into
        Cancel(); HideDyn?.Invoke();
        // On the select tool, Escape clears the selection; on any other tool, it only returns to
        // select.
        if (Tool != "select") SetTool("select"); else store.Select(null);
        // The area is selected again after Cancel, if it still exists.
        if (cut is not null && store.Get(cut) is not null) store.Select(cut);
    }

    // The id whose area the current band edits as a cut-out (FinishPoly), or null.
    public string? CutoutFor { get; private set; }

    public void DrawCutout(string id)
    {
        Markup? m = store.Get(id);
        // Only an unlocked area can take a cut-out.
        if (m?.Type != MarkupType.Area || store.IsLocked(m)) return;
        SetTool("area"); CutoutFor = id; host.Hint(CutoutHint);
    }

    public void SpaceUp() => spaceDown = false;
    public void ReleaseKeys() { keysDown.Clear(); spaceDown = false; }   // focus lost: no key is down any more
    public void KeyUp(Avalonia.Input.Key k) { keysDown.Remove(k); if (k == Avalonia.Input.Key.Space) spaceDown = false; }
}
