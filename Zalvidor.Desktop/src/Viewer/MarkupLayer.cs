using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Markups;
using Zalvidor.Model;

using M = Zalvidor.Model;

namespace Zalvidor.Desktop.Viewer;

// Draws the markups over a page. Markups that are native to the page keep only their hit shapes here.
public sealed class MarkupLayer : Control
{
    // Stroke cache: visual and hit states per markup, rebuilt only for a markup whose fingerprint changed.
    // The key folds in everything the geometry depends on, so a restyle, length or move, which all change the
    // serialised bytes, invalidates it.
    private readonly Dictionary<string, Entry> drawn = new();
    /// <summary>
    /// The layer scales from its top-left corner, so page coordinates map straight to view
    /// coordinates times the zoom.
    /// </summary>
    private readonly ScaleTransform scale = new(1, 1);

    /// <summary>
    /// Draw order, back to front. Each markup's stroke width is kept with it so that a width change
    /// alone also rebuilds the order.
    /// </summary>
    private readonly List<(string Id, double Width)> order = [];
    /// <summary>
    /// Filled in lazily by HitTest. An entry is dropped when its markup is redrawn or removed, so
    /// stale shapes don't pile up.
    /// </summary>
    private readonly Dictionary<Hit, Geometry?> hitGeometry = new();

    public MarkupLayer()
    {
        RenderTransform = scale;
        RenderTransformOrigin = RelativePoint.TopLeft;
        // Pointer input goes to the overlay below; selection comes through HitTest instead.
        IsHitTestVisible = false;
    }

    // The topmost markup and part under a point, or null.
    public (string Id, string Part)? HitTest(Point d, double zoom)
    {
        // Walks from the end so the markup drawn last, the topmost, wins.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var (id, width) = order[i];
            if (!drawn.TryGetValue(id, out var entry)) continue;

            // A fat pen, so a thin stroke is as easy to hit as a fat one.
            var pen = new Pen(Brushes.Black, Math.Max(width, 10 / zoom));
            foreach (var h in entry.Hits)
            {
                if (!hitGeometry.TryGetValue(h, out var g)) hitGeometry[h] = g = VisRenderer.GeometryOf(h.Geo);

                // && binds before ||, so only filled shapes test their interior, while every shape
                // tests its stroke.
                if (h.Fill && g!.FillContains(d) || g!.StrokeContains(pen, d)) return (id, h.Part);
            }
        }

        return null;
    }

    public void SetZoom(double z)
    {
        if (scale.ScaleX != z) scale.ScaleX = scale.ScaleY = z;
    }

    // Every shape's hit geometry per markup, for testing a selection sweep against the drawn outline.
    public IEnumerable<(string Id, List<Hit> Hits)> HitShapes =>
        drawn.Select(kv => (kv.Key, kv.Value.Hits));

    // `zoom` folds into the per-markup fingerprint only for length and area markups.
    public void Show(IReadOnlyList<M.Markup> markups, M.Mat matrix, double zoom,
        System.Func<M.Markup, M.PageScale> scaleOf, IReadOnlySet<string> native, double dpi = 1)
    {
        SetZoom(zoom);
        var keep = new HashSet<string>();
        // Also guards order[i] below: while this stays false the counts match, so i is in range.
        var order2 = new bool(); order2 = order.Count != markups.Count;
        int i = 0;
        foreach (var m in markups)
        {
            keep.Add(m.Id);
            var sc = scaleOf(m);
            // The matrix and the page scale are part of the key, so a page or unit change redraws
            // every markup.
            string key = Json.Write(m) + (native.Contains(m.Id) ? "|n" : "") +
                         (m.Type is M.MarkupType.Length or M.MarkupType.Area ? $"|{zoom:F4}" : "") +
                         $"|{sc.UnitsPerPoint}|{sc.Unit}|{sc.Precision}|{sc.AreaUnit}|{matrix}";

            if (!drawn.TryGetValue(m.Id, out var entry) || entry.Key != key)
            {
                var vis = new List<Vis>(); var hits = new List<Hit>();
                var ctx = new DrawCtx(matrix, zoom, Math.Max(m.Style.Width, 10 / zoom), sc);

                Kinds.Of(m.Type).Draw(m, ctx, vis, hits);

                bool sound = !native.Contains(m.Id);

                // Forget the old entry's cached hit shapes before replacing it.
                if (entry != null)
                    foreach (var h in entry.Hits) hitGeometry.Remove(h);

                entry = new()
                {
                    Key = key,
                    // Native markups are drawn by the page itself: no visual body, only the hit shapes.
                    Body = sound ? vis : new(),
                    Hits = hits,
                    Zoom = zoom,
                    SeqOf = sound ? m : null,
                    Matrix = matrix,
                    Opacity = M.Markups.HasTextBox(m.Type) ? 1 : m.Style.Opacity
                };
                drawn[m.Id] = entry;
                // A redrawn markup must repaint even when the order is unchanged.
                order2 = true;
            }

            // Same ids and widths at every position leave the order as it is.
            if (!order2 && (order[i].Id != m.Id || order[i].Width != m.Style.Width)) order2 = true;

            i++;
        }

        // ToList snapshots the keys so removing from drawn during the loop is allowed.
        foreach (string id in drawn.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            foreach (Hit h in drawn[id].Hits) hitGeometry.Remove(h);

            drawn.Remove(id);
            order2 = true;
        }

        // Nothing added, redrawn, removed or reordered: no repaint.
        if (!order2) return;

        order.Clear();
        foreach (var m in markups) order.Add((m.Id, m.Style.Width));

        InvalidateVisual();
    }

    // One cached markup: its drawn shape, hit geometry, and fingerprint, so a restyle or move re-draws only
    // the markup that changed.
    private sealed class Entry
    {
        public required string Key;
        public required List<Vis> Body;
        public required List<Hit> Hits;
        public double Zoom;
        // The markup whose sequence number is drawn; null for native markups.
        public M.Markup? SeqOf;
        public M.Mat Matrix;
        public double Opacity;
    }

    public override void Render(DrawingContext dc)
    {
        // Set before any markup is drawn, since the renderer reads it while drawing.
        VisRenderer.PictureOf = MainWindow.PicturesFor(this);

        foreach (var (id, _) in order)
        {
            if (!drawn.TryGetValue(id, out var entry)) continue;

            // Native markups are already on the page, so drawing them again doubles their stroke. Only the
            // hit shape, kept for selecting it, remains.
            if (entry.Body.Count == 0 && entry.SeqOf is null) continue;

            // Opacity is pushed only below 1. Text-box markups are always stored at 1.
            var fader = entry.Opacity < 1 ? dc.PushOpacity(entry.Opacity) : default(DrawingContext.PushedState?);
            try
            {
                VisRenderer.Render(dc, entry.Body, entry.Zoom);
                if (entry.SeqOf is { Seq.Length: > 0 } sq) SeqTag(dc, sq, entry.Matrix);
            }
            finally { fader?.Dispose(); }
        }
    }

    // The white badge with the markup's sequence number.
    private static void SeqTag(DrawingContext dc, M.Markup m, M.Mat matrix)
    {
        // The badge box, mapped into view space.
        var b = M.Markups.Bbox(M.Markups.SeqTagBox(m).Select(matrix.Apply));
        // Badge text never goes below 8.
        double size = Math.Max(8, m.Style.FontSize);

        dc.DrawRectangle(VisRenderer.Brush("#ffffff", 1), new Pen(VisRenderer.Brush(m.Style.Stroke, 1), 0.75),
            new Rect(b.X0, b.Y0, b.Width, b.Height));

        var text = new FormattedText(m.Seq, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, FontLook.Typeface(null, false, false), size, VisRenderer.Brush(m.Style.Stroke, 1));

        // Centre the number in the box, its baseline a little below the middle.
        dc.DrawText(text, new Point((b.X0 + b.X1) / 2 - text.Width / 2,
            (b.Y0 + b.Y1) / 2 + size * 0.35 - text.Baseline));
    }
}
