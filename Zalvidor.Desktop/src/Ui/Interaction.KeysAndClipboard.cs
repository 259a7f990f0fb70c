using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

public sealed partial class Interaction
{
    public bool Key(KeyEventArgs e)
    {
        mods = e.KeyModifiers;
        if (Table?.Key(e) == true || Extra?.Key(e) == true) return true;
        var m = Mods();
        var cmd = m.HasFlag(KeyModifiers.Control);
        var sh = m.HasFlag(KeyModifiers.Shift);
        var k = e.Key;
        // HashSet.Add returns false when the key is already down, which marks an auto-repeat.
        var repeat = !keysDown.Add(k);
        // Space returns false, so the event is not marked handled.
        if (k == Avalonia.Input.Key.Space) { spaceDown = true; return false; }   // hand-pan hold
        if (cmd && k == Avalonia.Input.Key.Z) { if (sh) store.Redo(); else store.Undo(); return true; }
        if (cmd && k == Avalonia.Input.Key.Y) { store.Redo(); return true; }
        // Selected document text takes precedence over the markup selection.
        if (cmd && k == Avalonia.Input.Key.C) { if (!host.CopyText()) Copy(); return true; }
        // The copy runs first, so the snapshot is taken before the markups are deleted.
        if (cmd && k == Avalonia.Input.Key.X) { Copy(); DeleteSelection(); return true; }
        if (cmd && k == Avalonia.Input.Key.V) { Paste(sh); return true; }
        if (cmd && k == Avalonia.Input.Key.A)
        {
            store.SetSelection(store.Markups.Where(m => m.Page == viewer.CurrentPage() && store.IsVisible(m)).Select(m => m.Id).ToList()); return true;
        }
        // Any other Ctrl combination is left unhandled and never reaches tool shortcuts.
        if (cmd) return false;
        if (k == Avalonia.Input.Key.Escape) { if (!host.DropTextSelection()) Escape(); return true; }
        if (k == Avalonia.Input.Key.Enter) { FinishPoly(); return true; }
        if (k == Avalonia.Input.Key.Back || k == Avalonia.Input.Key.Delete) { if (s is Poly poly) { poly.Pts.RemoveAt(poly.Pts.Count - 1); if (poly.Pts.Count == 0) Cancel(); else host.Redraw(poly.Pv.Info.Index); } else if (store.SelectedIds.Count > 0 && !RemovePickedArrow()) DeleteSelection(); return true; }
        if (!m.HasFlag(KeyModifiers.Alt) && Nudge(k, sh, repeat)) return true;
        // Shift+R, for example, becomes "S-r".
        var shortcut = (sh ? "S-" : "") + k.ToString().ToLowerInvariant();
        if (Shortcuts.TryGetValue(shortcut, out var tool) && Ready.Contains(tool)) { SetTool(tool); return true; }
        return false;
    }

    /// <summary>Arrow keys move the unlocked selected markups by one screen pixel, ten with Shift.</summary>
    private bool Nudge(Key key, bool shift, bool repeat)
    {
        Pt? dir = key switch
        {
            Avalonia.Input.Key.Left => new Pt(-1, 0),
            Avalonia.Input.Key.Right => new Pt(1, 0),
            Avalonia.Input.Key.Up => new Pt(0, -1),
            Avalonia.Input.Key.Down => new Pt(0, 1),
            _ => null,
        };
        if (dir is not Pt v || s is not Idle || store.SelectedIds.Count == 0) return false;
        var sel = store.Selection;
        var movable = sel.Where(m => !store.IsLocked(m)).ToList();
        // The locked notice shows only on the first press, not on every auto-repeat.
        if (movable.Count < sel.Count && !repeat)
        {
            var locked = sel.Count - movable.Count;
            host.Notice($"{locked} locked markup{(locked > 1 ? "s were" : " was")} not moved (unlock in Properties)");
        }
        // The step is in screen pixels, so it is divided by Zoom. At zoom 2, one press moves 0.5
        // page units, or 5 with Shift.
        var step = (shift ? 10 : 1) / Zoom;
        var by = new Dictionary<int, Pt>();
        foreach (var m in movable)
        {
            // Each page's step is worked out once, from the first movable markup on it. Markups on
            // a page with no view get no entry and are left out of the move.
            if (m.Page < viewer.Pages.Count && !by.ContainsKey(m.Page))
            {
                // Subtracting Offset from the same origin with no shift leaves only the page-space
                // displacement for this page's view.
                var pv = viewer.Pages[m.Page];
                by[m.Page] = Offset(pv, new Pt(0, 0), v.X * step, v.Y * step) - Offset(pv, new Pt(0, 0), 0, 0);
            }
        }
        var ids = movable.Where(m => by.ContainsKey(m.Page)).Select(m => m.Id).ToList();
        // The last argument is true only on the first press of a held arrow key and false for its
        // auto-repeats.
        if (ids.Count > 0) store.UpdateMany(ids, m => { var o = by[m.Page]; ShiftFrom(m, m, o.X, o.Y); }, !repeat);
        return true;
    }

    /// <summary>Picture paste: the picture becomes an image asset and is placed as an image markup.</summary>
    public void PastePicture(Bitmap picture)
    {
        if (host.ImageFromPicture(picture) is (var id, var pw, var ph)) PlaceImage((id, pw, ph));
    }

    private void PlaceImage((string Id, int W, int H) img)
    {
        var hit = lastPointer is Point cp ? viewer.PageAt(cp) : null;
        var pv = hit ?? (viewer.Pages.Count > 0 ? viewer.Pages[viewer.CurrentPage()] : null);
        if (pv == null) return;
        var c = hit != null && lastPointer is Point lp ? viewer.ToPage(pv, lp) : pv.Inv.Apply(new Pt(pv.Info.Width / 2, pv.Info.Height / 2));
        // The height keeps the picture's aspect at a width of 200. A 400×300 picture is placed at
        // 200×150.
        var w = 200.0; var h = 200.0 * img.H / img.W;
        var id = UprightOn(pv, img, false).Item1;
        store.Add(NewMarkup(MarkupType.Image, pv.Info.Index, [Offset(pv, c, -w / 2, -h / 2), Offset(pv, c, w / 2, h / 2)], m => m.ImageId = id));
        host.Hint("Picture pasted as an image markup");
    }

    private Avalonia.Input.Platform.IClipboard? Board => TopLevel.GetTopLevel(viewer)?.Clipboard;

    /// <summary>Copy puts a snapshot of the selection on the clipboard: a token as text plus the serialized markups with their images. The token
    /// kept alongside lets a paste taken while this instance still holds the clipboard use the snapshot directly.</summary>
    public void Copy()
    {
        if (store.SelectedIds.Count == 0) return;
        // A new id in every token means a paste only matches the copy that is currently on the
        // clipboard.
        var token = "PdfMarkups:markups:" + Zalvidor.Model.Markups.NewId();
        var items = store.Selection.Select(m => m.Clone()).ToList();                // snapshot: moving after copying must not change what a later in-place paste places
        var (images, json) = host.Copied(items);
        // A fresh per-page counter makes the next paste step restart from the copied position.
        clipboard = (items, new Dictionary<int, int>(), token, images);
        var data = new DataTransferItem();
        data.SetText(token);
        data.Set(MarkupsData, json);
        var transfer = new DataTransfer();
        transfer.Add(data);
        // The set is not awaited, and the catch only covers exceptions thrown before the task
        // starts.
        try { _ = Board?.SetDataAsync(transfer); } catch { /* no clipboard service (headless): the internal copy still pastes */ }
        host.Hint($"{items.Count} markup{(items.Count > 1 ? "s" : "")} copied · Ctrl+V pastes at the pointer");
    }

    public void Paste(bool inPlace) => _ = PasteAsync(inPlace);

    private async System.Threading.Tasks.Task PasteAsync(bool inPlace)
    {
        string text = "";
        try { text = await (Board?.TryGetTextAsync() ?? System.Threading.Tasks.Task.FromResult<string?>(null)) ?? ""; } catch { }
        // Our own token is still on the clipboard, so the in-memory snapshot is used and nothing
        // is deserialized.
        if (clipboard is (var items, _, var token, _) && text == token) { PasteMarkups(items, inPlace); return; }
        // The token comes from another running instance, so the markups are read from the
        // serialized payload instead.
        if (text.StartsWith("PdfMarkups:markups:", StringComparison.Ordinal))
        {
            string? json = null;
            try { json = await (Board?.TryGetValueAsync(MarkupsData) ?? System.Threading.Tasks.Task.FromResult<string?>(null)); } catch { }
            if (json != null && host.FromClipboard(json) is (var received, var images) && received is { Count: > 0 })
            {
                clipboard = (received, new Dictionary<int, int>(), text, images);
                PasteMarkups(received, inPlace);
                return;
            }
            // A payload that is there but unreadable stops the paste, so the token text is never
            // pasted as a text box.
            if (json != null) { host.Notice("Nothing to paste: the copied markups could not be read"); return; }
            // metadata but no native payload: fall through to older system content (a screenshot or text)
        }
        // No markup payload: an image becomes an image markup, anything else that has text becomes a text markup.
        Bitmap? picture = null;
        try { picture = await (Board?.TryGetBitmapAsync() ?? System.Threading.Tasks.Task.FromResult<Bitmap?>(null)); } catch { }
        // The bitmap is disposed once it has been placed.
        if (picture != null) { using (picture) PastePicture(picture); return; }
        if (text.Trim().Length > 0) PasteText(text);
    }

    /// <summary>Paste at the pointer so the selection's centre lands under it; in place keeps the copied positions, and without a pointer on a page
    /// each paste steps a further 12 px from the copied position.</summary>
    private void PasteMarkups(List<Markup> markups, bool inPlace)
    {
        var hit = lastPointer is Point cp ? viewer.PageAt(cp) : null;
        var pv = hit ?? (viewer.Pages.Count > 0 ? viewer.Pages[viewer.CurrentPage()] : null);
        if (pv == null || markups.Count == 0) return;
        var kept = markups.Where(m => m.Link?.Page == null || store.PageIndexOf(m.Link.Page) >= 0).ToList();     // links to pages this document lacks are dropped
        if (kept.Count == 0) { host.Notice("Links to pages of another document are not pasted"); return; }
        if (this.clipboard is (_, _, _, var clipImages)) host.AdoptImages(clipImages);
        if (inPlace) { store.AddMany(kept.Select(m => Zalvidor.Model.Markups.CopyMarkup(m, pv.Info.Index, new Pt(0, 0), host.Author)).ToList()); return; }
        var box = Zalvidor.Model.Markups.Bbox(kept.SelectMany(Zalvidor.Model.Markups.AllPoints));
        Pt d;
        if (hit != null && lastPointer is Point lp) { var centre = viewer.ToPage(pv, lp); d = new(centre.X - (box.X0 + box.X1) / 2, centre.Y - (box.Y0 + box.Y1) / 2); }
        else
        {
            var page = pv.Info.Index;
            // clipboard is always set here, because both paste paths assign it before calling this
            // method.
            var n = clipboard!.Value.Item2;
            // If every pasted markup comes from this page, even the first paste steps away so it
            // does not cover the originals. From another page, the first paste keeps the copied
            // coordinates. The count is kept per page and reset by each new copy.
            var paste = n.GetValueOrDefault(page) + (kept.All(m => m.Page == page) ? 1 : 0);
            n[page] = n.GetValueOrDefault(page) + 1;
            var corner = Offset(pv, new Pt(box.X0, box.Y0), 12 * paste, 12 * paste);
            d = new Pt(corner.X - box.X0, corner.Y - box.Y0);
        }
        store.AddMany(kept.Select(m => Zalvidor.Model.Markups.CopyMarkup(m, pv.Info.Index, d, host.Author)).ToList());
    }

    /// <summary>Text fallback: the clipboard text becomes a text box at the pointer (page centre without one), sized to its content.</summary>
    private void PasteText(string text)
    {
        var hit = lastPointer is Point lp ? viewer.PageAt(lp) : null;
        var pv = hit ?? (viewer.Pages.Count > 0 ? viewer.Pages[viewer.CurrentPage()] : null);
        if (pv == null) return;
        var c = hit != null && lastPointer is Point lp2 ? viewer.ToPage(pv, lp2) : pv.Inv.Apply(new Pt(pv.Info.Width / 2, pv.Info.Height / 2));
        // Line breaks are unified to \n, trailing blanks are stripped from each line, and the
        // whole text is trimmed.
        var clean = string.Join("\n", text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd(' ', '\t'))).Trim();
        if (clean.Length > 5000) clean = clean[..5000];
        var fs = StyleOf(MarkupType.Text).FontSize;
        var lines = clean.Split('\n');
        // Rough estimate of the space the text needs at its font size.
        var w = lines.Max(l => l.Length) * fs * 0.55 + 8;
        var h = lines.Length * fs * 1.15 + 6;
        store.Add(NewMarkup(MarkupType.Text, pv.Info.Index, [Offset(pv, c, 0, 0), Offset(pv, c, w, h)], m => m.Text = clean));
        host.Hint("Text pasted as a text box · double-click it to change it");
    }

    // Sets m's geometry to o's moved by (dx, dy); o may be m itself.
    private static void ShiftFrom(Markup m, Markup o, double dx, double dy)
    {
        m.Points = o.Points.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList();
        if (o.Cutouts != null) m.Cutouts = o.Cutouts.Select(c => c.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList()).ToList();
        if (o.Strokes != null) m.Strokes = o.Strokes.Select(c => c.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList()).ToList();
        if (o.Quads != null) m.Quads = o.Quads.Select(c => c.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList()).ToList();
        if (o.Outline != null) m.Outline = o.Outline.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList();
    }

    /// <summary>Grows the shorter side of the box between fixedPt and p so its width/height is <paramref name="ratio"/>, keeping the quadrant p is in.</summary>
    private static Pt KeepAspect(Pt fixedPt, Pt p, double ratio)
    {
        var dx = Math.Abs(p.X - fixedPt.X); var dy = Math.Abs(p.Y - fixedPt.Y);
        // The 1e-9 keeps a zero dy from dividing by zero. With fixed (0,0), p (10,2) and ratio 2,
        // dx/dy is 5, so dy becomes 5 and the result is (10,5).
        if (dx / Math.Max(dy, 1e-9) > ratio) dy = dx / ratio; else dx = dy * ratio;
        var sx = p.X - fixedPt.X; var sy = p.Y - fixedPt.Y;
        // A zero offset counts as positive, so a box with p on fixedPt still grows toward +x and
        // +y.
        return new Pt(fixedPt.X + (sx != 0 ? Math.Sign(sx) : 1) * dx, fixedPt.Y + (sy != 0 ? Math.Sign(sy) : 1) * dy);
    }

    /// <summary>Liang-Barsky clip of segment a-b against the box: true when any part lies inside, so a drag selects lines crossing the
    /// rectangle, not only those with an endpoint in it.</summary>
    private static bool SegmentTouchesRect(Pt a, Pt b, Box r)
    {
        double t0 = 0, t1 = 1;
        void Clip(double p, double q)
        {
            // A segment parallel to this edge and outside it is rejected by setting t0 to 2.
            if (p == 0) { if (q < 0) t0 = 2; return; }
            var t = q / p;
            if (p < 0) { if (t > t1) t0 = 2; else if (t > t0) t0 = t; }
            else { if (t < t0) t0 = 2; else if (t < t1) t1 = t; }
        }
        var (dx, dy) = (b.X - a.X, b.Y - a.Y);
        Clip(-dx, a.X - r.X0); Clip(dx, r.X1 - a.X); Clip(-dy, a.Y - r.Y0); Clip(dy, r.Y1 - a.Y);
        // A rejected segment has t0 set to 2. Otherwise t0 ≤ t1 still holds and part of the
        // segment lies inside.
        return t0 <= 1;
    }

    /// <summary>Marquee test: the bounding-box gate, then the kind's own test against the rectangle.</summary>
    private static bool TouchesRect(Markup m, Box r)
    {
        var b = Zalvidor.Model.Markups.Bbox(Zalvidor.Model.Markups.AllPoints(m));
        if (b.X1 < r.X0 || b.X0 > r.X1 || b.Y1 < r.Y0 || b.Y0 > r.Y1) return false;
        return Kinds.Of(m.Type).Touches(m, new RectHits(r));
    }

    /// <summary>Point indices behind a part id of a cloud markup ("box", "a:N" for one arrow, "cloud", "leader"), or null for a whole-markup drag.</summary>
    private static int[]? PartPoints(Markup m, string? part)
    {
        if (part == null) return null;
        if (m.Type == MarkupType.Cloud)
        {
            if (part == "box") return [1, 2];
            // "a:0" maps to point 0, and "a:N" maps to point N+2 because points 1 and 2 hold the
            // box. For example, "a:1" gives point 3.
            if (part.StartsWith("a:", StringComparison.Ordinal)) { var i = int.Parse(part[2..]); return [i == 0 ? 0 : i + 2]; }
        }
        if (m.Type == MarkupType.CloudCallout)
        {
            if (part == "cloud") return [0, 1];
            if (part == "box") return [2, 3];
            if (part == "leader") return [4];
        }
        return null;
    }

    /// <summary>Intersection of the lines through two segments, ahead of both start points; null when they are parallel.</summary>
    private static Pt? Crossing((Pt A, Pt B) a, (Pt A, Pt B) b)
    {
        var d1 = a.B - a.A; var d2 = b.B - b.A; var w = b.A - a.A;
        var det = d1.X * d2.Y - d1.Y * d2.X;
        if (Math.Abs(det) < 1e-9) return null;
        var t1 = (w.X * d2.Y - w.Y * d2.X) / det;
        var t2 = (w.X * d1.Y - w.Y * d1.X) / det;
        // Both parameters must be positive, but neither is capped at 1, so the crossing can lie
        // beyond either segment's end point.
        if (t1 > 1e-6 && t2 > 1e-6) return new Pt(a.A.X + t1 * d1.X, a.A.Y + t1 * d1.Y);
        return null;
    }

    /// <summary>Snaps p to the nearest 45° direction from <paramref name="from"/>, keeping its distance.</summary>
    private static Pt Snap45(Pt from, Pt p)
    {
        var (dx, dy) = (p.X - from.X, p.Y - from.Y);
        var len = Math.Sqrt(dx * dx + dy * dy);
        // This rounds the angle to the nearest multiple of 45°. 30° becomes 45°, and 20° becomes
        // 0°.
        var ang = Math.Floor(Math.Atan2(dy, dx) / (Math.PI / 4) + 0.5) * (Math.PI / 4);
        return new Pt(from.X + len * Math.Cos(ang), from.Y + len * Math.Sin(ang));
    }

    /// <summary>Drops points lying within 0.5 of the point before them.</summary>
    private static List<Pt> Dedupe(List<Pt> pts) => pts.Where((p, i) => i == 0 || (p - pts[i - 1]).Length > 0.5).ToList();

    private static List<Pt> Simplify(List<Pt> pts, double tol)
    {
        // Lists with fewer than 3 points come back as the same instance.
        if (pts.Count < 3) return pts;
        List<Pt> o = [pts[0]];
        // End points are always kept. An inner point is dropped when it lies within tol of the
        // last point kept, not of its neighbour.
        foreach (var p in pts.Skip(1).Take(pts.Count - 2)) if ((p - o[^1]).Length > tol) o.Add(p);
        o.Add(pts[^1]);
        return o;
    }
}
