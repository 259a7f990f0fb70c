/*
 * Nested helper types for the main window: records that carry page-set, replace, side-link and
 * picture data; a SignaturePad control; and TableHost, which adapts the window to ITableEditHost.
 * SignaturePad builds strokes from pointer press, move and release events. It raises
 * StrokeCollected when a stroke ends and renders the strokes as smoothed curves over an optional
 * background. TableHost sends hints and notices to the window's status bar and bases its behaviour
 * on the currently selected tool.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// Page-set command.
    private sealed partial record TakenPages(
        List<(int Src, int Index, int Rotate, string Label, string Uid)> Pages,
        List<Markup> Markups,
        Dictionary<int, PageScale> Scales,
        Dictionary<string, ImageAsset> Images,
        List<Layer> Layers,
        List<int> Docs,
        List<TextEditRef> TextEdits,
        Dictionary<string, List<OcrText>> Ocr
    );

    /// Outcome of one replace.
    private sealed record ReplaceResult(TextOutcome? Outcome, bool Skipped = false, string? Why = null);

    public sealed record SidePageLink(int Page, Mat? T);

    /// One saved picture.
    private sealed record SavedPicture(string Id, string Name, string? Url);

    /// Signature pad: keeps the drawn strokes and offers Clear/Add.
    private sealed class SignaturePad : Control, ICustomHitTest
    {
        /// <summary>
        /// Each inner list is one stroke in control coordinates; the stroke in progress is the same
        /// list object as drawing, so moves extend it in place.
        /// </summary>
        public readonly List<List<Point>> Strokes = [];
        /// <summary>
        /// Non-null only between a left press and its release or capture loss; the move and release
        /// handlers do nothing while it is null.
        /// </summary>
        private List<Point>? drawing;
        public Avalonia.Media.Color InkColor = Avalonia.Media.Color.FromRgb(17, 17, 17);
        public IBrush? Background;            // the themed sheet behind the ink
        public double InkWidth = 2.2;
        public event Action? StrokeCollected;

        public SignaturePad()
        {
            ClipToBounds = true;
            Cursor = new Cursor(StandardCursorType.Cross);
            PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    return;
                // The new stroke is added to Strokes at once and the pointer is captured, so a
                // lone press still renders as a dot and moves outside the control keep arriving.
                drawing = [e.GetPosition(this)];
                Strokes.Add(drawing);
                e.Pointer.Capture(this);
                e.Handled = true;
                InvalidateVisual();
            };
            PointerMoved += (_, e) =>
            {
                if (drawing == null) return;
                var p = e.GetPosition(this);
                // Uses Manhattan distance, so a move from (10,10) to (10.2,10.2) sums to 0.4 and
                // is dropped.
                if (drawing.Count > 0 && Math.Abs(drawing[^1].X - p.X) + Math.Abs(drawing[^1].Y - p.Y) < 0.5)
                    return;                                       // resample: drop ~sub-pixel jitter
                drawing.Add(p);
                InvalidateVisual();
            };
            PointerReleased += (_, e) =>
            {
                if (drawing == null) return;
                drawing = null;
                e.Pointer.Capture(null);
                InvalidateVisual();
                // Raised once per finished stroke, after capture is released and a redraw is
                // queued.
                StrokeCollected?.Invoke();
            };
            PointerCaptureLost += (_, _) =>
            {                                       // capture stolen by the canvas/scroller
                                                    // / window deactivation
                if (drawing == null) return;
                // Capture is already gone here, so the stroke is only ended and still reported as
                // collected.
                drawing = null;
                StrokeCollected?.Invoke();                        // finish
            };
        }

        /// <summary>
        /// Also abandons any stroke in progress, so later moves are ignored until the next press.
        /// </summary>
        public void Clear()
        {
            Strokes.Clear();
            drawing = null;
            InvalidateVisual();
        }

        public void Add(IEnumerable<Point> pts)
        {
            // The points are copied into a new list, so later changes to the source do not affect
            // the pad.
            Strokes.Add(pts.ToList());
            InvalidateVisual();
        }

        /// <summary>Ink bounds inflated by the pen half-width.</summary>
        public Rect GetBounds()
        {
            var all = Strokes.SelectMany(s => s).ToList();
            // With no points at all, the result is the default empty rect at the origin.
            if (all.Count == 0) return default;
            double l = all.Min(p => p.X), t = all.Min(p => p.Y), r = all.Max(p => p.X), b = all.Max(p => p.Y);
            var h = InkWidth / 2;
            // For X from 10 to 50 with InkWidth 2.2, h is 1.1, giving left 8.9 and width 42.2.
            return new Rect(l - h, t - h, r - l + 2 * h, b - t + 2 * h);
        }

        public void DrawStrokes(DrawingContext dc)
        {
            var brush = new SolidColorBrush(InkColor);
            var pen = new Pen(brush, InkWidth, null, PenLineCap.Round, PenLineJoin.Round);
            foreach (var stroke in Strokes)
            {
                if (stroke.Count == 0) continue;
                // A single-sample stroke is drawn as a filled dot whose diameter matches the pen
                // width.
                if (stroke.Count == 1) { dc.DrawEllipse(brush, null, stroke[0], InkWidth / 2, InkWidth / 2); continue; }
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    // quadratic curves through the midpoints between samples
                    ctx.BeginFigure(stroke[0], false);
                    // Each inner sample becomes a control point, and the curve ends at the
                    // midpoint to the next sample. For points p0, p1, p2 this gives one quad from
                    // p0 through p1 to mid(p1,p2), then a straight line to p2.
                    for (var i = 1; i < stroke.Count - 1; i++) ctx.QuadraticBezierTo(stroke[i], new Point((stroke[i].X + stroke[i + 1].X) / 2, (stroke[i].Y + stroke[i + 1].Y) / 2));
                    ctx.LineTo(stroke[^1]);
                    ctx.EndFigure(false);
                }
                dc.DrawGeometry(null, pen, geo);
            }
        }

        public bool HitTest(Point point)
        {
            var b = Bounds;
            // Tests against the control's own size at the origin, because point is in local
            // coordinates.
            return new Rect(b.Size).Contains(point);                      // visible canvas area only
        }

        public override void Render(DrawingContext dc)
        {
            // The background is painted first so that the ink lies on top of it.
            if (Background != null) dc.DrawRectangle(Background, null, new Rect(Bounds.Size));
            DrawStrokes(dc);
        }
    }

    /// <summary>
    /// Table editing glue for the desktop host.
    /// Hint/notice are the status bar.
    /// </summary>
    private sealed class TableHost(MainWindow w) : ITableEditHost
    {
        /// <summary>
        /// A null text falls back to the hint for the current tool, or an empty string when that
        /// tool has none.
        /// </summary>
        public void Hint(string? text) => w.Hint(text ?? Interaction.Hints.GetValueOrDefault(w.tools.Tool, ""));
        public void Notice(string text) => w.Notice(text);
        public void EditAll(Markup m) => w.EditTableDialog(m, false);
        /// <summary>
        /// Only the select tool lets table resizing happen; with any other tool, a click outside
        /// only finishes the edit.
        /// </summary>
        public bool ClickOutsideOnlyFinishes() => w.tools.Tool != "select";
        public bool ResizeTables() => w.tools.Tool == "select";
        /// <summary>The markup under a viewer point.</summary>
        public Markup? MarkupUnder(Point at) => w.tools.MarkupUnder(at)?.Item1;
    }
}
