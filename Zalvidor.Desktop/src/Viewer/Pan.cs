// Hand and Space+drag panning, and middle-button autoscroll.

using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Zalvidor.Desktop.Viewer;

/// <summary>Hand and space-drag panning plus middle-button autoscroll for a viewport.</summary>
public static class Pan
{
	/// <summary>
	/// Distance in device-independent pixels from the mark centre within which autoscroll speed is
	/// zero and the cursor shows no direction. The same threshold decides whether a held middle
	/// button counts as moved.
	/// </summary>
	private const double DeadZone = 15;
	/// <summary>
	/// Per-viewer state that does not keep the viewer alive. GetOrCreateValue builds a fresh State
	/// the first time a viewer is seen.
	/// </summary>
	private static readonly ConditionalWeakTable<PageViewer, State> states = new();
	private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
	private static readonly Cursor Move = new(StandardCursorType.SizeAll);

	private static readonly IBrush MarkFill = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF));
	private static readonly IBrush Ink = new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30));
	private static readonly Pen MarkPen = new(new SolidColorBrush(Color.FromArgb(0xC8, 0x30, 0x30, 0x30)));
	/// <summary>
	/// Autoscroll cursors keyed by direction signs and scrollable axes. Each combination is drawn
	/// once, and a failed drawing is cached too.
	/// </summary>
	private static readonly Dictionary<(int Px, int Py, bool Ax, bool Ay), Cursor> cursors = new();

	/// <summary>
	/// Shared by every handler closure made in Attach and Hook for one viewer.
	/// </summary>
	private sealed class State
	{
		public bool Hand, Space;
		public bool Dragging;
		public Point From;
		public double Left, Top;

		public bool Auto, AutoMoved, AutoX, AutoY;
		public Point Origin, At;       // mark centre; latest pointer
		public TimeSpan? Last;
		public int Run;                // invalidates a running render-tick chain
		public AutoMark? Mark;
		public TopLevel? Hooked;
		public RoutedEventArgs? EndedBy;   // the press that stopped autoscroll
		/// <summary>
		/// Set by the press that stops autoscroll, so that its matching release is eaten.
		/// </summary>
		public bool SwallowRelease;
	}

	/// <summary>Ends Space panning from outside the viewport.</summary>
	public static void ReleaseSpace(PageViewer v)
	{
		if (!states.TryGetValue(v, out var s) || !s.Space) return;
		s.Space = false;
		// While a drag or autoscroll runs, it owns the cursor. RestCursor puts the cursor back
		// when it ends.
		if (!s.Dragging && !s.Auto)
			v.Viewport.Cursor = s.Hand ? HandCursor : null;
	}

	public static void Attach(PageViewer v)
	{
		var s = states.GetOrCreateValue(v);
		var vp = v.Viewport;

		vp.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
		{
			// The TopLevel tunnel handler sees a press before this viewport handler and records it
			// in EndedBy. Both handlers take handled events, so this reference check keeps the
			// stopping press from starting a drag or a new autoscroll.
			if (ReferenceEquals(e, s.EndedBy) || s.Auto) return;   // the stopping press, or autoscroll running
			var p = e.GetCurrentPoint(vp);
			if (v.Pages.Count == 0) return;
			if (e.Source is Visual src && IsScrollBar(src)) return; // let thumb and track work

			if (p.Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonPressed)
			{
				if (StartAuto(v, s, e.GetPosition(vp))) { e.Pointer.Capture(vp); e.Handled = true; }
				return;   // no autoscroll: the middle button passes through
			}

			// A drag starts only with the left button, and only with the hand tool on or Space
			// held.
			if (!(p.Properties.IsLeftButtonPressed && (s.Hand || s.Space))) return;
			s.Dragging = true;
			s.From = e.GetPosition(vp);
			// Offsets at press time. Each move scrolls relative to these, not to the previous
			// move, so no error adds up.
			s.Left = vp.HorizontalOffset;
			s.Top = vp.VerticalOffset;
			e.Pointer.Capture(vp);
			vp.Cursor = Move;
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		vp.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
		{
			if (!s.Dragging) return;
			var p = e.GetPosition(vp);
			// The content follows the pointer. Example: start offset 100 and pointer moving from
			// 50 to 80 gives ScrollTo 100 - 30 = 70.
			vp.ScrollTo(s.Left - (p.X - s.From.X), s.Top - (p.Y - s.From.Y));
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		vp.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
		{
			if (!s.Dragging) return;
			s.Dragging = false;
			e.Pointer.Capture(null);
			vp.Cursor = RestCursor(s);
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		// Space+drag: the key works unless it comes from a text box;
		// hovering the viewport gives it the focus.
		vp.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			if (e.Key == Key.Space && e.Source is not TextBox)
			{
				if (!s.Space)
				{
					s.Space = true;
					// During autoscroll the cursor shows the autoscroll mark, so only the flag
					// changes.
					if (!s.Auto) vp.Cursor = HandCursor;
				}
				e.Handled = true;
			}
		}, RoutingStrategies.Tunnel);

		vp.AddHandler(InputElement.KeyUpEvent, (_, e) =>
		{
			if (e.Key == Key.Space && s.Space)
			{
				s.Space = false;
				if (!s.Dragging && !s.Auto)
					vp.Cursor = s.Hand ? HandCursor : null;
				e.Handled = true;
			}
		}, RoutingStrategies.Tunnel);

		// Focus moves only when no TextBox holds it, so Space reaches the viewport without taking
		// typing focus away.
		vp.PointerEntered += (_, _) => { if (TopLevelFocusFree(vp)) vp.Focus(); };
	}

	private static bool TopLevelFocusFree(Visual v) =>
		TopLevel.GetTopLevel(v)?.FocusManager?.GetFocusedElement() is not TextBox;

	/// <summary>Turns the hand tool on or off.</summary>
	public static void SetHand(PageViewer v, bool on)
	{
		var s = states.GetOrCreateValue(v);
		s.Hand = on;
		if (!s.Auto) v.Viewport.Cursor = on ? HandCursor : null;
	}

	private static Cursor? RestCursor(State s) => s.Hand || s.Space ? HandCursor : null;

	private static bool IsScrollBar(Visual d)
	{
		// Walks up through visual parents, so presses on a thumb or track inside a ScrollBar are
		// found.
		for (Visual? x = d; x != null; x = x.GetVisualParent())
			if (x is ScrollBar) return true;
		return false;
	}

	private static double Speed(double d) =>
		Math.Abs(d) <= DeadZone ? 0 : Math.Sign(d) * Math.Pow(Math.Abs(d), 2.2) * 0.008;

	private static bool StartAuto(PageViewer v, State s, Point at)
	{
		var vp = v.Viewport;
		// An axis counts as scrollable only if its extent exceeds the viewport by more than half a
		// pixel.
		s.AutoX = vp.ExtentWidth > vp.ViewportWidth + 0.5;
		s.AutoY = vp.ExtentHeight > vp.ViewportHeight + 0.5;
		if (!s.AutoX && !s.AutoY) return false;           // nothing to scroll: plain middle release
		// A TopLevel is needed both for the window-wide handlers and for animation frames.
		if (TopLevel.GetTopLevel(v) is not { } top) return false;
		Hook(v, s, top);

		s.Auto = true;
		s.AutoMoved = false;
		s.Origin = s.At = at;
		s.Last = null;
		s.EndedBy = null;
		s.SwallowRelease = false;

		if (s.Mark == null)
		{
			s.Mark = new AutoMark { IsHitTestVisible = false };
			v.Children.Add(s.Mark);
		}
		// The mark lives in the viewer's coordinates, so the viewport point is translated. The raw
		// point is the fallback if translation fails.
		s.Mark.Show(vp.TranslatePoint(at, v) ?? at, s.AutoX, s.AutoY);
		vp.Cursor = AutoCursor(0, 0, s.AutoX, s.AutoY);

		var top0 = v; var s0 = s; int run = ++s.Run;      // after Show(): a shown mark always has its tick chain running
		AutoFrame(top0, s0, run);
		return true;
	}

	private static void StopAuto(PageViewer v, State s)
	{
		if (!s.Auto) return;
		s.Auto = false;
		s.Run++;                                         // kills the tick chain
		s.Mark?.Hide();
		v.Viewport.Cursor = RestCursor(s);
	}

	// One animation frame after another while autoscrolling.

	private static void AutoFrame(PageViewer v, State s, int run) =>
		TopLevel.GetTopLevel(v)?.RequestAnimationFrame(now =>
		{
			if (!s.Auto || run != s.Run) return;
			// The first frame has no previous time and moves nothing. The gap is capped at 0.1 s
			// so a late frame cannot jump far. Example: 201 px/s at 1/60 s scrolls about 3.35 px.
			double dt = s.Last is { } last ? Math.Clamp((now - last).TotalSeconds, 0, 0.1) : 0;
			s.Last = now;

			var d = s.At - s.Origin;
			double dx = s.AutoX ? Speed(d.X) : 0;
			double dy = s.AutoY ? Speed(d.Y) : 0;
			if ((dx != 0 || dy != 0) && dt > 0)
			{
				var vp0 = v.Viewport;
				vp0.ScrollTo(vp0.HorizontalOffset + dx * dt, vp0.VerticalOffset + dy * dt);
			}
			AutoFrame(v, s, run);                         // clock always runs while Auto
		});

	private static void Hook(PageViewer v, State s, TopLevel top)
	{
		// Handlers sit on the TopLevel, so pointer movement, presses and keys anywhere in the
		// window reach autoscroll, not only those over the viewport.
		if (ReferenceEquals(s.Hooked, top)) return;       // once per TopLevel
		var vp = v.Viewport;
		s.Hooked = top;

		top.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
		{
			if (!s.Auto) return;
			// Taken in viewport coordinates, the same space as Origin.
			s.At = e.GetPosition(vp);
			var d = s.At - s.Origin;
			// A middle click released without leaving the dead zone leaves autoscroll running
			// until the next press. A held middle button dragged past the dead zone stops it on
			// release instead.
			if (Math.Abs(d.X) > DeadZone || Math.Abs(d.Y) > DeadZone)
				if (e.GetCurrentPoint(vp).Properties.IsMiddleButtonPressed)
					s.AutoMoved = true;   // a held middle button that moved: release stops

			int dx = s.AutoX && Math.Abs(d.X) > DeadZone ? Math.Sign(d.X) : 0;
			int dy = s.AutoY && Math.Abs(d.Y) > DeadZone ? Math.Sign(d.Y) : 0;
			// The cursor arrow points along each scrollable axis whose offset is past the dead
			// zone. Example: moving right and up on a two-axis page gives (1, -1), a diagonal
			// arrow.
			vp.Cursor = AutoCursor(dx, dy, s.AutoX, s.AutoY);
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		top.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
		{
			if (!s.Auto) return;
			StopAuto(v, s);
			s.EndedBy = e;
			s.SwallowRelease = true;
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		top.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
		{
			if (s.SwallowRelease)
			{
				s.SwallowRelease = false;
				// Frees the capture taken when autoscroll started.
				e.Pointer.Capture(null);
				e.Handled = true;
				return;
			}
			if (!s.Auto) return;
			if (e.InitialPressMouseButton != MouseButton.Middle) return;   // any other release: autoscroll continues
			if (s.AutoMoved)
			{
				StopAuto(v, s);
				e.Pointer.Capture(null);
			}
			// The middle release is consumed even when autoscroll keeps running.
			e.Handled = true;
		}, RoutingStrategies.Tunnel, true);

		// A wheel turn or any key stops autoscroll; Escape is swallowed.
		top.AddHandler(InputElement.PointerWheelChangedEvent, (_, _) => StopAuto(v, s), RoutingStrategies.Tunnel, true);
		top.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			if (!s.Auto) return;
			StopAuto(v, s);
			if (e.Key == Key.Escape) e.Handled = true;
		}, RoutingStrategies.Tunnel, true);
		// Losing window activation or leaving the visual tree also ends autoscroll, so no tick
		// chain outlives the viewport's visibility.
		if (top is WindowBase w)
			w.Deactivated += (_, _) => StopAuto(v, s);
		vp.DetachedFromVisualTree += (_, _) => StopAuto(v, s);
	}

	// A circle with a dot and arrows along the axes the page can move on,
	// or a single arrow towards the direction of travel.
	private static void DrawMark(DrawingContext dc, Point c, bool ax, bool ay, int dx, int dy)
	{
		// Draws a filled triangle pointing along the unit direction (ux, uy). The tip sits 10.5
		// from the centre and the base sits at 6.5, so it stays inside the radius-13 circle.
		void Arrow(double ux, double uy)
		{
			// Offsets (along, across) from centre c, so the head lines up
			// along any direction.
			Point P(double along, double across) =>
				new(c.X + ux * along - uy * across, c.Y + uy * along + ux * across);
			dc.DrawGeometry(Ink, null, new PolylineGeometry(
				[P(10.5, 0), P(6.5, 4.5), P(6.5, -4.5)], true));
		}

		dc.DrawEllipse(MarkFill, MarkPen, c, 13, 13);
		dc.DrawEllipse(Ink, null, c, 1.6, 1.6);
		if (dx != 0 || dy != 0)
		{
			// Normalises diagonals. Example: (1, 1) has length √2, giving a 45° arrow.
			double len = Math.Sqrt(dx * dx + dy * dy);
			Arrow(dx / len, dy / len);
		}
		else
		{
			// With no direction of travel, paired arrows mark each axis the page can scroll on.
			if (ay) { Arrow(0, -1); Arrow(0, 1); }
			if (ax) { Arrow(-1, 0); Arrow(1, 0); }
		}
	}

	private static Cursor AutoCursor(int dx, int dy, bool ax, bool ay)
	{
		var key = (dx, dy, ax, ay);
		if (cursors.TryGetValue(key, out var c)) return c;
		try
		{
			// A 32×32 bitmap at 96 DPI with the hotspot at its centre, so the cursor centre
			// matches the mark centre.
			var b = new RenderTargetBitmap(new PixelSize(32, 32), new Vector(96, 96));
			using (var dc = b.CreateDrawingContext())
				DrawMark(dc, new Point(16, 16), ax, ay, dx, dy);
			c = new Cursor(b, new PixelPoint(16, 16));
		}
		catch
		{
			// On any failure, the plain move cursor stands in and is cached under the same key.
			c = Move;
		}
		return cursors[key] = c;
	}

	/// <summary>
	/// An overlay added to the viewer at the press point. It ignores hit testing, so it never takes
	/// pointer input.
	/// </summary>
	private sealed class AutoMark : Avalonia.Controls.Control
	{
		private Point at;
		private bool x, y, shown;
		public void Show(Point p, bool ax, bool ay) { at = p; x = ax; y = ay; shown = true; InvalidateVisual(); }
		public void Hide() { shown = false; InvalidateVisual(); }
		/// <summary>
		/// The mark always draws with no direction of travel. The cursor shows the direction
		/// instead.
		/// </summary>
		public override void Render(DrawingContext dc) { if (shown) Pan.DrawMark(dc, at, x, y, 0, 0); }
	}
}
