/*
 * Reviews the open document against an earlier revision of it. Start makes one SheetRun per
 * planned sheet, and RunAll compares the sheets that have an earlier page one at a time in the
 * background, turning each result into Items that the user keeps or dismisses. Render rebuilds the
 * whole side panel from that state after every change, and Layers redraws the marks on one
 * ToolLayer per page view, in the main viewer and, side by side, in the side window. The counter
 * gen is raised by Close, Again and Stop, so comparisons still being awaited from before drop
 * their results. Kept items become cloud markups through the host; the Clouding records made for
 * them let later redraws tell which changes are clouded already.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Compare;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>Reviews this document against an earlier revision of it: the changes are listed per sheet to
/// keep or dismiss, drawn over the pages (outlined, overlaid, split by a swipe line, or with the earlier
/// revision side by side), clouded as markups when kept, and reported as a workbook. The comparisons run
/// in the background, one sheet after the other.</summary>
public sealed class Review: ITablePointer
{
	/// <summary>
	/// MaxChanges is the count that the notices and the report name as listed when a compare found
	/// more; MaxPics bounds how many whole-page comparison pictures pics holds at once.
	/// </summary>
	private const int MaxChanges = 300, MaxPics = 4;
	private string earlierName = "";
	private List<SheetRun> sheets = new();
	private List<EarlierPage> removed = new();
	private Action onClose = () => { };
	/// <summary>
	/// The settings key suffix under which the ignored areas of this pair of documents are stored;
	/// it must be set before LoadIgnore runs.
	/// </summary>
	private string pairKey = "";
	private enum ViewMode { Changes, Overlay, Swipe, Side }
	private ViewMode mode;
	private double tolerance = 0.5;
	/// <summary>
	/// Ignored areas as two corner points in page coordinates; they go into every comparison and
	/// into PicKey, so changing them invalidates cached pictures.
	/// </summary>
	private List<(Pt, Pt)> ignore = new();
	/// <summary>
	/// Whether new clouds get a revision tag, and its text; the checkbox and text box in Render
	/// write to it directly.
	/// </summary>
	private (bool On, string Tag) tag = (false, "");
	/// <summary>
	/// current is the Id of the selected Item, or -1 for none. nextId keeps rising across
	/// recompares, so an id never returns and a stale selection can be recognised. Each await
	/// checks gen against its saved copy.
	/// </summary>
	private int current = -1, nextId = 1, gen;
	/// <summary>
	/// True while a RunAll loop is alive, so a second call does not start a parallel loop.
	/// </summary>
	private bool running;
	/// <summary>
	/// The CloudsNow string taken at the end of the last Render; MarkupsChanged redraws only when
	/// it differs.
	/// </summary>
	private string cloudSig = "";
	/// <summary>
	/// One record per change clouded by this review. Again and recompares leave it alone, so clouds
	/// are still recognised on the new items; Start clears it.
	/// </summary>
	private readonly List<Clouding> cloudings = new();
	/// <summary>
	/// Whole-page comparison pictures per page, with the key they were made for and their
	/// pixels-per-point scale; replaced, not cleared, so a pending PictureOf cannot fill the new
	/// list with an old picture.
	/// </summary>
	private List<(int Page, string Key, ComparePictures Pic, double Scale)> pics = new();
	/// <summary>
	/// Raised by each Detail run; an older run that sees a different value after an await stops.
	/// </summary>
	private int detailSeq;
	/// <summary>
	/// The swipe line as a fraction of the page width, 0 at the left edge to 1 at the right.
	/// </summary>
	private double swipeAt = 0.5;
	public bool Active { get; private set; }
	private readonly IReviewHost host;
	private readonly DockPanel panel = new() { Margin = new Thickness(12, 8, 12, 8) };
	public Control Panel => panel;
	/// <summary>
	/// Each page view, in the main viewer or the side window, owns one layer here; the layer is
	/// inserted first in the page's overlay.
	/// </summary>
	private readonly Dictionary<PageView, ToolLayer> layersOf = new();
	/// <summary>
	/// Per page number, a sharp picture of the visible window and its place in page units, painted
	/// over the whole-page picture in the picture views.
	/// </summary>
	private readonly Dictionary<int, (Bitmap Image, Rect Rect)> details = new();
	private ScrollViewer? listScroll;
	/// <summary>
	/// Debounce for Detail: each OnView restarts the 200 ms wait, so Detail runs once the view has
	/// been still that long.
	/// </summary>
	private readonly DispatcherTimer viewTimer = new() { Interval = System.TimeSpan.FromMilliseconds(200) };
	/// <summary>
	/// The last pointer seen pressing or moving over the viewport, kept so the swipe drag can
	/// capture it.
	/// </summary>
	private IPointer? pointer;
	private bool swiping;
	private static readonly Cursor SizeWE = new(StandardCursorType.SizeWestEast);

	/// <summary>
	/// Short labels for the list and the report's Kind column.
	/// </summary>
	private static readonly Dictionary<ChangeKind, string> KindNames = new()
	{
		[ChangeKind.Added] = "Added",
		[ChangeKind.Removed] = "Removed",
		[ChangeKind.Changed] = "Changed",
		[ChangeKind.Text] = "Text",
		[ChangeKind.Moved] = "Moved",
	};

	/// <summary>
	/// Used wherever a change has no Detail text of its own.
	/// </summary>
	private static readonly Dictionary<ChangeKind, string> KindWords = new()
	{
		[ChangeKind.Added] = "Line work added",
		[ChangeKind.Removed] = "Line work removed",
		[ChangeKind.Changed] = "Line work changed",
		[ChangeKind.Text] = "Text changed",
		[ChangeKind.Moved] = "Line work moved",
	};

	/// <summary>
	/// One colour per kind, for the list labels, the outlines and their fills.
	/// </summary>
	private static readonly Dictionary<ChangeKind, Color> KindColors = new()
	{
		[ChangeKind.Added] = Color.FromRgb(22, 163, 74),
		[ChangeKind.Removed] = Color.FromRgb(220, 38, 38),
		[ChangeKind.Changed] = Color.FromRgb(245, 158, 11),
		[ChangeKind.Text] = Color.FromRgb(37, 99, 235),
		[ChangeKind.Moved] = Color.FromRgb(147, 51, 234),
	};

	/// <summary>The views that paint the comparison pictures over the pages.</summary>
	private static bool Picture(ViewMode m) => m is ViewMode.Overlay or ViewMode.Swipe;

	/// <summary>
	/// Reads the remembered tolerance and view; a stored tolerance is taken only when it parses as
	/// an invariant number from 0 to 10, otherwise 0.5 stays.
	/// </summary>
	public Review(IReviewHost host)
	{
		this.host = host;
		if (double.TryParse(AppSettings.Get("pmk.cmpTol"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var tol)
			&& tol >= 0 && tol <= 10) tolerance = tol;
		// Side by side is never stored, so any other stored value, or none, starts in Changes.
		mode = AppSettings.Get("pmk.cmpView") switch { "overlay" => ViewMode.Overlay, "swipe" => ViewMode.Swipe, _ => ViewMode.Changes };
		// The timer stops itself before Detail, so one settled view gives one run.
		viewTimer.Tick += (_, _) => { viewTimer.Stop(); _ = Detail(); };
		// The viewer can rebuild its page views; Layers then drops layers of pages that are gone
		// and draws on the new ones.
		host.Viewer.LayoutChanged += () => { if (Active) Layers(); };
		host.Viewer.Viewport.ScrollChanged += (_, _) => OnView();
		// Tunnel routing with handled events included, so the pointer is recorded even when a page
		// control handles the press itself.
		host.Viewer.Viewport.AddHandler(InputElement.PointerPressedEvent, (_, e) => pointer = e.Pointer, RoutingStrategies.Tunnel, true);
		host.Viewer.Viewport.AddHandler(InputElement.PointerMovedEvent, (_, e) => pointer = e.Pointer, RoutingStrategies.Tunnel, true);
	}

	/// <summary>[ ] move between changes, while nothing is selected on the canvas.</summary>
	public bool Key(KeyEventArgs e)
	{
		// Returns false so the key goes on to other handlers whenever the review is closed, the
		// canvas has a selection or a modifier is held.
		if (!Active || host.HasSelection || e.KeyModifiers != KeyModifiers.None) return false;
		if (e.Key == Avalonia.Input.Key.OemCloseBrackets) { Step(1); return true; }
		if (e.Key == Avalonia.Input.Key.OemOpenBrackets) { Step(-1); return true; }
		return false;
	}

	/// <summary>
	/// A running review is closed first, which also runs its close callback. Sheets without an
	/// earlier page are New and are never compared; the others wait for RunAll.
	/// </summary>
	public void Start(string earlier, List<SheetPlan> plans, List<EarlierPage> gone, string pair, System.Action closed)
	{
		if (Active) Close();
		Active = true;
		earlierName = earlier;
		sheets = plans.Select(p => new SheetRun { Plan = p, Status = p.Earlier != null ? SheetStatus.Waiting : SheetStatus.New }).ToList();
		cloudings.Clear();
		removed = gone;
		onClose = closed;
		pairKey = pair;
		// Needs pairKey, set just above.
		ignore = LoadIgnore();
		current = -1;
		pics = new();
		host.ShowTab(true);
		Render();
		Layers();
		// Not awaited: RunAll returns at its first await, and later results arrive through Render
		// and Layers.
		RunAll();
	}

	/// <summary>
	/// Raising gen makes any awaited compare or Detail run drop its result; resetting running lets
	/// a following Start begin its own loop at once.
	/// </summary>
	public void Close()
	{
		if (!Active) return;
		Active = false;
		++gen;
		running = false;
		// Leaving side by side closes the side window, so the next review starts with outlines.
		if (mode == ViewMode.Side) { mode = ViewMode.Changes; host.CloseSide(); }
		// Dispose only the thumbnails this review made.
		var toDrop = Items().ToList();
		sheets = new List<SheetRun>();
		pics = new();
		ClearLayers();
		host.ShowTab(false);
		panel.Children.Clear();
		DropThumbs(toDrop);
		// The callback is swapped out before it is called, so a callback that calls Close or Start
		// again does not run it twice.
		var done = onClose;
		onClose = () => { };
		done();
	}

	/// <summary>
	/// Accepts null because RunAll passes null when a sheet produced no replaced items.
	/// </summary>
	private static void DropThumbs(IEnumerable<Item>? items)
	{
		foreach (var i in items ?? [])
		{
			i.Thumb?.Bitmap.Dispose();
			i.Thumb = null;
		}
	}

	/// <summary>True if any sheet of this review reads the given document, so the file cannot close.</summary>
	public bool Uses(int src) => Active && sheets.Any(s => s.Plan.Earlier?.Src == src);

	private IEnumerable<Item> Items() => sheets.SelectMany(s => s.Items);

	/// <summary>
	/// Describes the shown page, with its source, index, rotation and transforms, as the compare
	/// expects it.
	/// </summary>
	private static ShownPage Shown(PageView pv) =>
		new(pv.Data.Src, pv.Data.SrcIndex, pv.Data.Rotate, pv.Info, pv.Inv);

	/// <summary>
	/// Walks the sheets in order and compares each Waiting sheet once, checking gen after every
	/// await so a closed or restarted review never writes into the new state.
	/// </summary>
	private async Task RunAll()
	{
		if (running) return;
		running = true;
		var g = gen;
		try
		{
			for (var i = 0; i < sheets.Count; i++)
			{
				if (g != gen) return;
				var sh = sheets[i];
				// Done, Failed, Running and New sheets are passed over; Again sets done sheets
				// back to Waiting to have them compared once more.
				if (sh.Status != SheetStatus.Waiting || sh.Plan.Earlier is not { } old) continue;
				sh.Status = SheetStatus.Running;
				Render();
				// A sheet whose page view does not exist yet gets a null result and ends as
				// Failed.
				var pv = sh.Plan.Page < host.Viewer.Pages.Count ? host.Viewer.Pages[sh.Plan.Page] : null;
				List<Item>? replaced = null;
				try
				{
					var res = pv == null ? null
						: await RevisionCompare.ComparePages(host.Engine, Shown(pv), old.Src, old.Index,
							new RevisionCompareOptions { Tolerance = tolerance, Ignore = ignore, Key = "rv", Priority = 2, Align = sh.Align });
					if (g != gen) return;
					if (res == null) { sh.Status = SheetStatus.Failed; continue; }
					var before = sh.Items;
					sh.Align ??= res.Alignment;
					// Over is the full count only when the compare found more than MaxChanges; for
					// 420 found it is 420 and the report says 120 more are not listed.
					sh.Over = res.Found > MaxChanges ? res.Found : 0;
					if (sh.Over > 0) host.Notice(sh.Plan.Name + ": " + sh.Over + " changed areas found; only the first " + MaxChanges
						+ " (top to bottom) are listed. Raise the tolerance or ignore areas to see the rest");
					sh.Items = res.Changes.Select(c =>
					{
						// A new change takes the choice of the first old item whose box overlaps
						// it by more than 30% of the smaller box, so Keep and Dismiss survive a
						// new tolerance or ignored area.
						var p = before.FirstOrDefault(p => Overlap(p.Change, c) > 0.3);
						return new Item
						{
							Id = nextId++,
							Sheet = i,
							Change = c,
							State = p?.State ?? ItemState.Open,
							Thumb = ThumbOf(res.Data, res.Width, res.Height, c),
						};
					}).ToList();
					// The selected id belonged to an item now replaced, and new items get fresh
					// ids, so the selection is cleared.
					if (before.Any(p => p.Id == current)) current = -1;
					// The old thumbnails are still shown until Render below replaces the list, so
					// they are disposed only after it.
					replaced = before;
					sh.Status = SheetStatus.Done;
				}
				catch (System.Exception ex)
				{
					sh.Status = SheetStatus.Failed;
					host.Notice("Compare of " + sh.Plan.Name + " failed: " + ex.Message);
				}
				if (g != gen) return;
				Render();
				Layers();
				DropThumbs(replaced);
			}
		}
		finally
		{
			// Only the loop of the current generation clears running; a superseded loop leaves the
			// flag to the loop that replaced it.
			if (g == gen) { running = false; Render(); }
		}
	}

	/// <summary>Starts the comparison over (the tolerance changed, or an ignored area was added): done
	/// results stay until the new ones arrive, so the layers do not flicker away and back.</summary>
	private void Again()
	{
		// Abandons the running loop; the items stay on their sheets until each sheet's new result
		// arrives.
		++gen;
		running = false;
		// Cached pictures and sharp windows depend on the tolerance and the ignored areas, so they
		// are dropped.
		pics = new();
		details.Clear();
		foreach (var s in sheets)
			if (s.Status != SheetStatus.New) s.Status = SheetStatus.Waiting;
		Render();
		Layers();
		RunAll();
	}

	/// <summary>Completes when every sheet has a result.</summary>
	public async Task Settled()
	{
		// Polls every 100 ms; finishes at once when the review is closed, and also once Stop marks
		// the waiting sheets Failed.
		while (Active && (running || sheets.Any(s => s.Status is SheetStatus.Waiting or SheetStatus.Running)))
			await System.Threading.Tasks.Task.Delay(100);
	}

	/// <summary>
	/// The shared look of the panel buttons; a disabled button still shows its tooltip, which tells
	/// what it would do.
	/// </summary>
	private static Button Btn(string text, string tip, System.Action a, bool on = true, bool primary = false)
	{
		var b = UiExt.Cls(new Button { Content = text, IsEnabled = on, Padding = new Thickness(8, 3), Margin = new Thickness(0, 0, 6, 0) }, "secondary").Tip(tip);
		if (primary) { b.Background = Res.Accent; b.Foreground = Brushes.White; }
		ToolTip.SetShowOnDisabled(b, true);
		b.Click += (_, _) => a();
		return b;
	}

	/// <summary>
	/// Rebuilds the whole panel from the current state on each call, so every change to items,
	/// modes or statuses ends with a Render.
	/// </summary>
	private void Render()
	{
		if (!Active) return;
		// The list's scroll offset is read before the old list is thrown away, so it can be put
		// back below.
		var scroll = listScroll?.Offset.Y ?? 0;
		var all = Items().ToList();
		var shown = all.Where(i => i.State == ItemState.Kept).ToList();
		var marked = shown.Where(i => !Clouded(i)).ToList();
		var dismissed = all.Count(i => i.State == ItemState.Dismissed);
		var newSheets = sheets.Count(s => s.Status == SheetStatus.New);
		// Optional parts of the summary line, each led by a dot; for 2 new sheets and 1 removed
		// page the tail reads " · 2 new sheets · 1 not in this revision".
		var extra = new[] { newSheets <= 0 ? "" : $"{newSheets} new sheet{(newSheets > 1 ? "s" : "")}",
			removed.Count > 0 ? $"{removed.Count} not in this revision" : "" }.Where(x => x.Length > 0).Select(x => " · " + x);
		var tail = string.Concat(extra);
		var restarting = sheets.Count(s => s.Status is SheetStatus.Waiting or SheetStatus.Running);
		var paired = sheets.Count(s => s.Plan.Earlier != null);
		panel.Children.Clear();

		var top = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
		DockPanel.SetDock(top, Dock.Top);
		var close = Btn("Close", "End the review", Close);
		DockPanel.SetDock(close, Dock.Right);
		var title = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
		title.Children.Add(close);
		title.Children.Add(new TextBlock { TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center, Inlines =
			new InlineCollection { new Run("Changes since "), new Run(earlierName) { FontWeight = FontWeight.SemiBold } } }.Tip(earlierName));
		top.Children.Add(title);
		if (restarting > 0)
		{
			// The sheet being worked on is the count of finished sheets plus one, capped at the
			// paired count: with 5 paired and 2 done it reads "sheet 3 of 5".
			var current = Math.Min(paired, sheets.Count(s => s.Status is SheetStatus.Done or SheetStatus.Failed) + 1);
			var working = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
			working.Children.Add(new ProgressBar { Width = 90, Height = 8, MinWidth = 0, MinHeight = 0, Maximum = Math.Max(1, paired), Value = current, VerticalAlignment = VerticalAlignment.Center });
			working.Children.Add(new TextBlock { Text = $" Comparing sheet {current} of {paired}… ", VerticalAlignment = VerticalAlignment.Center });
			// Stop abandons the loop like Again does, but marks the unfinished sheets Failed so
			// they are not compared again.
			working.Children.Add(Btn("Stop", "Stop comparing", () => { ++gen; running = false; foreach (var s in sheets) if (s.Status is SheetStatus.Waiting or SheetStatus.Running) s.Status = SheetStatus.Failed; Render(); }, true, false));
			top.Children.Add(working);
		}
		var modes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
		modes.Children.Add(new TextBlock { Text = "Show ", VerticalAlignment = VerticalAlignment.Center, Width = 100 });
		foreach (var (m, label, tip) in new[] { (ViewMode.Changes, "Changes", "The changes outlined on the pages"),
			(ViewMode.Overlay, "Overlay", "Both revisions laid over each other: removed red, added green, unchanged grey"),
			(ViewMode.Swipe, "Swipe", "Drag the line across the page: the earlier revision left of it, this one right"),
			(ViewMode.Side, "Side by side", "The earlier revision beside this one, both moving together") })
		{
			var b = UiExt.Cls(new ToggleButton { Content = label, IsChecked = mode == m, Padding = new Thickness(6, 2), Margin = new Thickness(0, 0, 2, 0) }, "secondary").Tip(tip);
			b.Click += (_, _) => SetMode(m);
			modes.Children.Add(b);
		}
		top.Children.Add(modes);
		// The box allows 0 to 10 in steps of 0.25, the same range SetTolerance accepts.
		var tol = new NumberBox(0, 10, 0.25) { Number = tolerance, Width = 90 }.Tip("Line work that moved less than this is not a change (re-plotted drawings differ by fractions of a point)");
		tol.Committed += () => SetTolerance(tol.Number?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
		var tolRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		tolRow.Children.Add(new TextBlock { Text = "Tolerance", Width = 100, VerticalAlignment = VerticalAlignment.Center });
		tolRow.Children.Add(tol);
		tolRow.Children.Add(new TextBlock { Text = " pt", VerticalAlignment = VerticalAlignment.Center });
		top.Children.Add(tolRow);
		var ignoreRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) }.Tip("Areas left out of the compare on every sheet, e.g. the title block (remembered for these two documents)");
		ignoreRow.Children.Add(new TextBlock { Text = "Ignored areas", Width = 100, VerticalAlignment = VerticalAlignment.Center });
		ignoreRow.Children.Add(new TextBlock { Text = ignore.Count > 0 ? $"{ignore.Count}" : "none", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
		ignoreRow.Children.Add(Btn("Add…", "Drag a box around an area to leave out", () => _ = AddIgnore(), on: true));
		if (ignore.Count > 0) ignoreRow.Children.Add(Btn("Clear", "No ignored areas", () => { ignore = new(); SaveIgnore(); Again(); }, on: true));
		top.Children.Add(ignoreRow);
		var tagOn = new CheckBox { IsChecked = tag.On, VerticalAlignment = VerticalAlignment.Center }.Tip("Write a revision tag into each revision cloud (a triangle with this number beside it)");
		var rev = new TextBox { Text = tag.Tag, Width = 40, MaxLength = 4, Margin = new Thickness(4, 0, 0, 0) }.Tip("1");
		// Turning the tag on with an empty text fills in "1", so a cloud never gets an empty tag.
		tagOn.Click += (_, _) => { tag.On = tagOn.IsChecked == true; if (tag.On && tag.Tag.Length == 0) { tag.Tag = "1"; rev.Text = "1"; } };
		rev.TextChanged += (_, _) => tag.Tag = (rev.Text ?? "").Trim();
		var tagRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) }.Tip("A revision triangle with this number beside each cloud");
		tagRow.Children.Add(new TextBlock { Text = "Revision tag", Width = 100, VerticalAlignment = VerticalAlignment.Center });
		tagRow.Children.Add(tagOn);
		tagRow.Children.Add(new TextBlock { Text = " △", VerticalAlignment = VerticalAlignment.Center });
		tagRow.Children.Add(rev);
		top.Children.Add(tagRow);
		// With changes it gives the counts; without any, the text tells a pending compare from one
		// that found nothing, and says the compared sheets were clean when new or removed sheets
		// exist.
		top.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4), Text = (all.Count > 0 ? $"{all.Count} change{(all.Count > 1 ? "s" : "")} · {shown.Count} kept · {dismissed} dismissed" : restarting > 0 ? "Looking for changes…" : newSheets > 0 || removed.Count > 0 ? "No changes on the compared sheets" : "No changes found") + tail + " · [ and ] step through" });
		panel.Children.Add(top);

		var bottom = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
		DockPanel.SetDock(bottom, Dock.Bottom);
		var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		// Keep all turns only Open items into Kept; dismissed items stay dismissed.
		actions.Children.Add(Btn("Keep all", "Keep every change not dismissed", () => { foreach (var i in Items()) if (i.State == ItemState.Open) i.State = ItemState.Kept; Render(); Layers(); }, all.Any(i => i.State == ItemState.Open)));
		// Counts only kept changes not yet clouded, so clouding twice is not offered.
		actions.Children.Add(Btn($"Cloud kept ({marked.Count})", "Cloud the kept changes on their pages (one undo step)", CloudKept, marked.Count > 0, true));
		bottom.Children.Add(actions);
		var export = new StackPanel { Orientation = Orientation.Horizontal };
		export.Children.Add(Btn("Report…", "The changes, by sheet, as an Excel workbook (with a picture of each)", () => _ = Report(), all.Count > 0 || newSheets > 0 || removed.Count > 0));
		// The copy gets the cloud markups of every kept change, clouded or not, together with the
		// ids of existing clouds they cover; nothing is added to cloudings, so this document's
		// list does not change.
		export.Children.Add(Btn("Save a copy with clouds…", "Save a copy of this document with the kept changes clouded (this document stays as it is)", () => host.SaveCopy(shown.SelectMany(x => CloudingOf(x).Markups).ToList(), "-changes", shown.SelectMany(x => CloudingOf(x).Tags).ToList()), shown.Count > 0));
		bottom.Children.Add(export);
		panel.Children.Add(bottom);

		var rows = new StackPanel();
		for (var i = 0; i < sheets.Count; i++) SheetRows(rows, sheets[i], i);
		if (removed.Count > 0)
			rows.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Inlines =
				new InlineCollection { new Run("Not in this revision ") { FontWeight = FontWeight.SemiBold },
					new Run(string.Join(", ", removed.Select(r => r.Name))) { Foreground = Brushes.Gray } } });
		var ls = listScroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
		panel.Children.Add(ls);
		// The scroll position is put back once the new list has been laid out.
		if (scroll > 0) Dispatcher.UIThread.Post(() => { if (listScroll == ls) ls.Offset = new Avalonia.Vector(ls.Offset.X, scroll); }, DispatcherPriority.Loaded);
		// Taken after the list is built so MarkupsChanged can tell when clouds appear or vanish.
		cloudSig = CloudsNow();
	}

	/// <summary>
	/// Accepts a comma as decimal separator, so "0,75" becomes 0.75.
	/// </summary>
	private void SetTolerance(string text)
	{
		if (!double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0 || v > 10)
		{
			// On rejected input the tolerance stays; when the rejected value differs from it the
			// panel is redrawn, which puts the box back to the current tolerance.
			if (v != tolerance) Render();
			return;
		}
		if (v == tolerance) return;
		tolerance = v;
		// Remembered for later reviews before the recompare starts.
		AppSettings.Set("pmk.cmpTol", Measure.Js(v));
		Again();
	}

	/// <summary>
	/// Adds one heading for a sheet and one row per item; clicking the heading goes to the sheet's
	/// page.
	/// </summary>
	private void SheetRows(Panel list, SheetRun s, int i)
	{
		var earlier = s.Plan.Earlier;
		// Only a Done sheet shows its change count, the cap note and how it was lined up.
		var state = s.Status switch
		{
			SheetStatus.New => "new sheet",
			SheetStatus.Waiting => "waiting",
			SheetStatus.Running => "comparing…",
			SheetStatus.Failed => "could not be compared",
			_ => $"{(s.Items.Count > 0 ? s.Items.Count.ToString() : "no")} change{(s.Items.Count == 1 ? "" : "s")}" + (s.Over > 0 ? $" (of {s.Over} found: only the first {MaxChanges} listed)" : "") + (s.Align != null ? " · " + AlignWords(s.Align) : ""),
		};
		var head = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2), Cursor = Res.Hand, Inlines =
			new InlineCollection { new Run(s.Plan.Name) { FontWeight = FontWeight.SemiBold } } };
		if (earlier is { } e) head.Inlines.Add(new Run(" ← " + e.Name) { Foreground = Brushes.Gray });
		head.Inlines.Add(new Run(" · " + state) { Foreground = Brushes.Gray });
		head.PointerReleased += (_, ev) => { if (ev.InitialPressMouseButton == MouseButton.Left) host.Viewer.GoToPage(s.Plan.Page); };
		list.Children.Add(head);
		foreach (var it in s.Items)
		{
			var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1), Background = it.Id == current ? Res.AccentSoft : Brushes.Transparent, Opacity = it.State == ItemState.Dismissed ? 0.5 : 1, Cursor = Res.Hand };
			var keep = new ToggleButton { Content = "✓", IsChecked = it.State == ItemState.Kept, Width = 26, Margin = new Thickness(2, 0, 0, 0) }.Tip("Keep: cloud this change");
			var drop = new ToggleButton { Content = "✕", IsChecked = it.State == ItemState.Dismissed, Width = 26, Margin = new Thickness(2, 0, 0, 0) }.Tip("Dismiss: not a change worth clouding");
			// The two toggles flip between their state and Open, so pressing ✓ on a kept item
			// reopens it; Select with show false marks it without moving the page.
			keep.Click += (_, _) => { it.State = it.State == ItemState.Kept ? ItemState.Open : ItemState.Kept; Select(it, show: false); };
			drop.Click += (_, _) => { it.State = it.State == ItemState.Dismissed ? ItemState.Open : ItemState.Dismissed; Select(it, show: false); };
			DockPanel.SetDock(drop, Dock.Right);
			DockPanel.SetDock(keep, Dock.Right);
			row.Children.Add(drop);
			row.Children.Add(keep);
			if (it.Thumb is { } th)
			{
				var thumb = new Image { Source = th.Bitmap, MaxWidth = 70, MaxHeight = 46, Margin = new Thickness(0, 0, 6, 0), Stretch = Stretch.Uniform };
				DockPanel.SetDock(thumb, Dock.Left);
				row.Children.Add(thumb);
			}
			var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Inlines = new InlineCollection() };
			var c = it.Change;
			text.Inlines.Add(new Run(KindNames[c.Kind]) { Foreground = new SolidColorBrush(KindColors[c.Kind]), FontWeight = FontWeight.SemiBold });
			text.Inlines.Add(new Run(" " + ShortDetail(c)));
			if (Clouded(it)) text.Inlines.Add(new Run(" · clouded") { Foreground = Brushes.Gray });
			row.Children.Add(text);
			// A click that landed inside a button belongs to that button, so only clicks elsewhere
			// on the row select and reveal the change.
			row.PointerReleased += (_, ev) => { if (ev.InitialPressMouseButton == MouseButton.Left && !IsButton(ev.Source as Visual)) Select(it); };
			list.Children.Add(row);
		}
	}

	/// <summary>
	/// Walks up the visual tree from the clicked element until it finds a Button or runs out of
	/// parents.
	/// </summary>
	private static bool IsButton(Visual? d)
	{
		for (var v = d; v != null; v = v.GetVisualParent())
			if (v is Button) return true;
		return false;
	}

	// ---- Clouding and the report ----

	private string CloudsNow() => string.Concat(Items().Select(i => Clouded(i) ? '1' : '0'));

	/// <summary>Called from the canvas whenever the document's markups change: the list is drawn again
	/// when what has been clouded changed.</summary>
	public void MarkupsChanged()
	{
		// Lets an undo or deletion of clouds show in the list without redrawing on every markup
		// edit.
		if (Active && CloudsNow() != cloudSig) Render();
	}

	/// <summary>
	/// The change's outline bounds as a rectangle.
	/// </summary>
	private static Rect BoxOf(Change c)
	{
		var (x0, y0, x1, y1) = Bounds(c);
		return new Rect(new Point(x0, y0), new Point(x1, y1)).Normalize();
	}

	private static double AreaOf(Rect r) => r.Width * r.Height;

	/// <summary>
	/// Area of the intersection of two rectangles, 0 when they do not meet.
	/// </summary>
	private static double Shared(Rect a, Rect b) =>
		Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left))
		* Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

	/// <summary>True when the change is clouded already: clouds still on its sheet cover at least 85% of its
	/// box (or, for a box without area, touch it).</summary>
	private bool Clouded(Item it)
	{
		// Only clouds recorded for this sheet whose cloud markup still exists count. Their shared
		// areas are added up, so a box of 100 × 50 (5000) with clouds covering 3000 and 1500 gives
		// 4500, above the 4250 needed.
		var box = BoxOf(it.Change);
		var area = AreaOf(box);
		if (area <= 0)
			return cloudings.Any(g => g.Sheet == it.Sheet && host.HasMarkup(g.Cloud) && Shared(g.Box, new Rect(box.X - 1, box.Y - 1, box.Width + 2, box.Height + 2)) > 0);
		return cloudings.Where(g => g.Sheet == it.Sheet && host.HasMarkup(g.Cloud)).Sum(g => Shared(g.Box, box)) >= 0.85 * area;
	}

	/// <summary>The markups that cloud one change, the markups of earlier clouds it holds, and the record of
	/// this clouding. Where earlier clouds inside it have lost their cloud, their remaining tags are reused
	/// and only the new cloud is added.</summary>
	private (List<Markup> Markups, List<string> Tags, Clouding Now) CloudingOf(Item it)
	{
		// The result's Tags are the ids collected in inside: clouds and tags, still present, of
		// earlier cloudings that this change's box holds.
		var box = BoxOf(it.Change);
		var inside = new List<string>();
		var tags = new List<string>();
		foreach (var g in cloudings)
		{
			// An earlier clouding counts as inside when at least 60% of its box lies in this
			// change's box.
			if (g.Sheet != it.Sheet || AreaOf(g.Box) <= 0 || Shared(g.Box, box) < 0.6 * AreaOf(g.Box)) continue;
			if (host.HasMarkup(g.Cloud))
			{
				inside.Add(g.Cloud);
				inside.AddRange(g.Tags.Where(host.HasMarkup));
			}
			else tags.AddRange(g.Tags.Where(host.HasMarkup));
		}
		var markups = MarkupsOf(it);
		// The first markup from MarkupsOf is the cloud, the rest its tags. With reused tags only
		// the cloud is returned, and the record lists the reused tags, with duplicates removed, as
		// its tags.
		return (tags.Count > 0 ? markups.Take(1).ToList() : markups, inside, new Clouding(it.Sheet, box, markups[0].Id,
			tags.Count > 0
				? tags.Distinct().ToList()
				: markups.Skip(1).Select(m => m.Id).ToList()));
	}

	/// <summary>
	/// Drops the sharp windows, which were made for the old view, and opens or closes the side
	/// window when side by side is entered or left.
	/// </summary>
	private void SetMode(ViewMode m)
	{
		var was = mode;
		mode = m;
		// Side by side needs the separate window, so that choice is never remembered.
		if (m != ViewMode.Side) AppSettings.Set("pmk.cmpView", m.ToString().ToLowerInvariant());
		if (was == ViewMode.Side && m != ViewMode.Side) host.CloseSide();
		details.Clear();
		Render();
		Layers();
		if (m == ViewMode.Side && was != ViewMode.Side) _ = OpenSide();
	}

	/// <summary>Opens the earlier revision in its own window and links the scrolling both ways; back to the
	/// outlines when that window closes.</summary>
	private async Task OpenSide()
	{
		// The side window shows only paired sheets, in order, so side page k is paired[k].
		var paired = sheets.Where(s => s.Plan.Earlier != null).ToList();
		if (paired.Count == 0) { host.Notice("No sheet here has an earlier one to show beside it"); SetMode(ViewMode.Changes); return; }
		await host.OpenSide(earlierName + " · earlier revision",
			paired.Select(s => (s.Plan.Earlier!.Src, s.Plan.Earlier.Index, 0)).ToList(),
			page => { var k = paired.FindIndex(s => s.Plan.Page == page); return k < 0 ? null : new MainWindow.SidePageLink(k, RevisionCompare.ToThisPage(paired[k].Align ?? Similarity.Identity).Invert()); },
			k => k >= paired.Count ? null : new MainWindow.SidePageLink(paired[k].Plan.Page, RevisionCompare.ToThisPage(paired[k].Align ?? Similarity.Identity)),
			() => { if (Active && mode == ViewMode.Side) { mode = ViewMode.Changes; Render(); Layers(); } });
		Layers();
	}

	/// <summary>
	/// Marks the item and redraws; with show set, goes to its page and zooms so the change fills
	/// about half the viewport.
	/// </summary>
	private void Select(Item it, bool show = true)
	{
		current = it.Id;
		Render();
		Layers();
		if (!show) return; // A choice button was clicked: the list marks it, the page does not move.
		var v = host.Viewer;
		var pn = sheets[it.Sheet].Plan.Page;
		if (pn >= v.Pages.Count) return;
		var pv = v.Pages[pn];
		var pts = it.Change.Outline.Select(pv.Info.Matrix.Apply).ToList();
		var w = pts.Max(p => p.X) - pts.Min(p => p.X);
		var h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
		// Target zoom fits the change's extent into half the viewport, clamped to 0.1..8: an
		// extent of 200 × 50 in a 1000 × 800 viewport gives min(2.5, 8) = 2.5.
		var zoom = Math.Min(8, Math.Max(0.1, Math.Min(v.Viewport.ViewportWidth * 0.5 / Math.Max(w, 1),
			v.Viewport.ViewportHeight * 0.5 / Math.Max(h, 1))));
		v.GoToPage(pn);
		// The zoom is changed only when the current one is below 0.6 or above 2 times the target,
		// so stepping between nearby changes keeps the zoom steady.
		if (v.Zoom < zoom * 0.6 || v.Zoom > zoom * 2) v.SetZoom(zoom);
		v.Reveal(pn, new Box(it.Change.Outline.Select(p => p.X).Min(), it.Change.Outline.Select(p => p.Y).Min(),
			it.Change.Outline.Select(p => p.X).Max(), it.Change.Outline.Select(p => p.Y).Max()));
	}

	/// <summary>
	/// Steps through all items across all sheets and wraps: with 5 items, one step back from the
	/// first gives ((0 - 1) % 5 + 5) % 5 = 4. With nothing selected, forward goes to the first and
	/// back to the last.
	/// </summary>
	public void Step(int dir)
	{
		var all = Items().ToList();
		if (all.Count == 0) return;
		var k = all.FindIndex(i => i.Id == current);
		Select(all[k < 0 ? (dir > 0 ? 0 : all.Count - 1) : ((k + dir) % all.Count + all.Count) % all.Count]);
	}

	// ---- What to leave out ----

	/// <summary>Areas left out of the compare, remembered per pair of documents in the user settings, as
	/// JSON.</summary>
	private List<(Pt, Pt)> LoadIgnore()
	{
		try
		{
			// Each stored entry is two points of two finite numbers; other entries are skipped,
			// and unreadable JSON gives no ignored areas.
			using var doc = JsonDocument.Parse(AppSettings.Get("pmk.cmpIgnore:" + pairKey) ?? "[]");
			return doc.RootElement.EnumerateArray()
				.Select(r => r.EnumerateArray().Select(p => p.EnumerateArray().Select(x => x.GetDouble()).ToArray()).ToArray())
				.Where(r => r.Length == 2 && r.All(p => p.Length == 2 && p.All(double.IsFinite)))
				.Select(r => (new Pt(r[0][0], r[0][1]), new Pt(r[1][0], r[1][1])))
				.ToList();
		}
		catch { return new List<(Pt, Pt)>(); }
	}

	/// <summary>
	/// Stored as the JSON array of two [x, y] points per area that LoadIgnore reads.
	/// </summary>
	private void SaveIgnore() => AppSettings.Set("pmk.cmpIgnore:" + pairKey,
		JsonSerializer.Serialize(ignore.Select(r => new[] { new[] { r.Item1.X, r.Item1.Y }, new[] { r.Item2.X, r.Item2.Y } })));

	private async Task AddIgnore()
	{
		var r = await host.PickRegion("Drag a box around an area to leave out of the compare on every sheet (e.g. the title block)");
		// The review may have closed while the user was dragging, so the picked area is then
		// discarded.
		if (r is not { } b || !Active) return;
		// The four numbers of the picked region become the area's two corner points.
		ignore.Add((new Pt(b.Item2[0], b.Item2[1]), new Pt(b.Item2[2], b.Item2[3])));
		SaveIgnore();
		Again();
	}

	/// <summary>
	/// Asks the host for the cloud markups of one change on its page. The text names the earlier
	/// revision and the change; with tagging on, an empty tag falls back to "1".
	/// </summary>
	private List<Markup> MarkupsOf(Item it)
	{
		var c = it.Change;
		var detail = c.Detail.Length > 0 ? c.Detail : KindWords[c.Kind];
		return host.CloudMarkups(sheets[it.Sheet].Plan.Page, c, "Changed since " + earlierName + ": " + detail, tag.On ? tag.Tag.Length > 0 ? tag.Tag : "1" : null);
	}

	/// <summary>
	/// Clouds every kept change not yet clouded in one AddMarkups call, together with the ids of
	/// earlier clouds they cover.
	/// </summary>
	private void CloudKept()
	{
		var shown = Items().Where(i => i.State == ItemState.Kept && !Clouded(i)).ToList();
		if (shown.Count == 0) return;
		var markups = new List<Markup>();
		var tags = new List<string>();
		foreach (var it in shown)
		{
			var cl = CloudingOf(it);
			markups.AddRange(cl.Markups);
			tags.AddRange(cl.Tags);
			// Records are added before Render so the list already shows the new clouds.
			cloudings.Add(cl.Now);
		}
		host.AddMarkups(markups, tags);
		host.Notice(shown.Count + " change" + (shown.Count > 1 ? "s" : "") + " clouded");
		Render();
	}

	/// <summary>The changes by sheet as a workbook (.xlsx), with a picture of each change beside it.</summary>
	private async Task Report(string? to = null)
	{
		var rows = new List<List<object?>>
		{
			new() { "Sheet", "Page", "Earlier sheet", "No.", "Kind", "What changed", "Choice", "Picture" },
		};
		var pics = new List<Office.SheetPicture>();
		var n = 0;
		foreach (var s in sheets)
		{
			foreach (var it in s.Items)
			{
				// The No. column runs across all sheets, not per sheet.
				n++;
				rows.Add(new() { s.Plan.Name, s.Plan.Page + 1, s.Plan.Earlier?.Name ?? "", n, KindNames[it.Change.Kind],
					it.Change.Detail.Length > 0 ? it.Change.Detail : KindWords[it.Change.Kind],
					it.State == ItemState.Open ? "" : it.State == ItemState.Kept ? "Kept" : "Dismissed", null });
				// The thumbnail is placed in the Picture column, index 7, of the row just added.
				if (it.Thumb is { } th) pics.Add(new Office.SheetPicture(rows.Count - 1, 7, th.Bgra, th.Width, th.Height));
			}
			// A sheet with more changes than listed gets an extra row with no number, saying how
			// many are missing.
			if (s.Over > 0) rows.Add(new() { s.Plan.Name, s.Plan.Page + 1, s.Plan.Earlier?.Name ?? "", "", "",
				$"{s.Over - MaxChanges} more changed areas not listed: only the first {MaxChanges} of {s.Over} (top to bottom). Raise the tolerance or ignore areas to see them", "", null });
		}
		var notes = new List<List<object?>>
		{
			new() { "Sheet", "Page", "Earlier sheet", "Lined up", "Changes", "Kept", "Dismissed", "Note" },
		};
		foreach (var s in sheets)
			notes.Add(new() { s.Plan.Name, s.Plan.Page + 1, s.Plan.Earlier?.Name ?? "New sheet",
				s.Align != null ? AlignWords(s.Align) : s.Status == SheetStatus.New ? "" : s.Status.ToString().ToLowerInvariant(),
				s.Items.Count, s.Items.Count(i => i.State == ItemState.Kept), s.Items.Count(i => i.State == ItemState.Dismissed),
				s.Over > 0 ? "Only the first " + MaxChanges + " of " + s.Over + " changed areas listed" : "" });
		foreach (var r in removed) notes.Add(new() { "", "", r.Name, "Not in this revision", "", "", "", "" });
		var bytes = Office.OfficeFiles.Xlsx(new Office.Sheet[]
		{
			new("Changes", rows, new() { 16, 6, 16, 5, 9, 60, 10, 26 }, null, pics),
			new("Sheets", notes, new() { 16, 6, 16, 34, 9, 6, 9, 40 }, null, null),
		});
		to ??= await host.SaveFileName(System.IO.Path.GetFileNameWithoutExtension(host.ThisName) + "-changes.xlsx", "Workbooks (*.xlsx)|*.xlsx");
		// A null path means the save dialog was cancelled; nothing is written.
		if (to == null) return;
		await System.IO.File.WriteAllBytesAsync(to, bytes);
		host.Notice("Report saved: " + System.IO.Path.GetFileName(to));
	}

	// ---- The live layers ----

	private void ClearLayers()
	{
		foreach (var (pv, layer) in layersOf) pv.Overlay.Children.Remove(layer);
		layersOf.Clear();
		details.Clear();
	}

	/// <summary>
	/// Reuses the page's layer only while it is still in that page's overlay; otherwise makes a new
	/// one and inserts it first, beneath the overlay's other children.
	/// </summary>
	private ToolLayer LayerOf(PageView pv)
	{
		if (layersOf.TryGetValue(pv, out var l) && Equals(l.Parent, pv.Overlay)) return l;
		l = new ToolLayer();
		pv.Overlay.Children.Insert(0, l);
		return layersOf[pv] = l;
	}

	/// <summary>
	/// Drops layers of pages no longer shown in either viewer, blanks the rest, and, while active,
	/// draws each sheet's picture, ignored areas and change outlines on its page.
	/// </summary>
	public void Layers()
	{
		foreach (var (pv, layer) in layersOf.ToList())
			if (!host.Viewer.Pages.Contains(pv) && !(host.SideActive && host.SideViewer.Pages.Contains(pv)))
			{
				pv.Overlay.Children.Remove(layer);
				layersOf.Remove(pv);
			}
		// Every kept layer is blanked first, so pages that get nothing below are left empty.
		foreach (var l in layersOf.Values) l.Draw(1, null);
		if (!Active) return;
		var v = host.Viewer;
		foreach (var s in sheets)
		{
			if (s.Plan.Page >= v.Pages.Count) continue;
			var pv = v.Pages[s.Plan.Page];
			var M = pv.Info.Matrix;
			LayerOf(pv).Draw(v.Zoom, dc =>
			{
				var W = pv.Info.Width; var H = pv.Info.Height;
				// The comparison picture is painted only from the cache; fetching it is left to
				// Detail, which calls Layers again once a picture arrives.
				if (Picture(mode) && s.Plan.Earlier != null && s.Status != SheetStatus.New && s.Align != null)
				{
					var key = PicKey(s);
					var entry = pics.FirstOrDefault(p => p.Page == s.Plan.Page && p.Key == key);
					var swipe = mode == ViewMode.Swipe;
					// Swipe: the comparison picture clipped left of the line, the page itself right of it.
					void paint()
					{
						if (entry.Pic != null)
							dc.DrawImage(ImageOf(entry.Pic, earlier: swipe), new Rect(0, 0, W, H));
						if (details.TryGetValue(s.Plan.Page, out var detail))
							dc.DrawImage(detail.Image, detail.Rect);
					}
					if (swipe)
					{
						// In swipe the picture shows only left of the line; the page itself shows
						// through on the right.
						using (dc.PushClip(new Rect(0, 0, swipeAt * W, H))) paint();
						// Sizes are divided by the zoom so the line and its handle keep the same
						// size on screen.
						var line = new Pen(new SolidColorBrush(Color.FromRgb(31, 111, 235)), 2 / v.Zoom);
						dc.DrawLine(line, new Point(swipeAt * W, 0), new Point(swipeAt * W, H));
						dc.DrawEllipse(Brushes.White, line, new Point(swipeAt * W, H / 2), 9 / v.Zoom, 9 / v.Zoom);
					}
					else paint();
				}
				// The areas left out of the compare, outlined (dashed, gray).
				if (s.Plan.Earlier != null)
					foreach (var (a, b) in ignore)
						dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
							new Pen(Brushes.Gray, 1 / v.Zoom) { DashStyle = DashStyle.Dash },
							Poly(new[] { a, new Pt(b.X, a.Y), b, new Pt(a.X, b.Y) }, M));
				// In the picture views the outlines are drawn faint and unfilled so the picture
				// stays readable.
				foreach (var it in s.Items) DrawMark(dc, it, M, v.Zoom, Picture(mode));
				if (s.Status == SheetStatus.New)
					dc.DrawText(new FormattedText("New sheet", System.Globalization.CultureInfo.InvariantCulture,
						FlowDirection.LeftToRight, new Typeface(Res.UiFont), 14 / v.Zoom, Brushes.SeaGreen), new Point(12 / v.Zoom, 8 / v.Zoom));
			});
		}
		// Outlines are drawn in the side window only while it is open in side-by-side mode.
		if (mode == ViewMode.Side && host.SideActive)
		{
			// The changes drawn over the earlier revision's pages in the side window.
			var paired = sheets.Where(s => s.Plan.Earlier != null).ToList();
			for (var k = 0; k < paired.Count && k < host.SideViewer.Pages.Count; k++)
			{
				var pv = host.SideViewer.Pages[k];
				var s = paired[k];
				// Combines the side page's matrix with the inverse of the alignment, so outlines
				// in this page's coordinates land on the earlier page.
				var M = Mat.Mul(pv.Info.Matrix, RevisionCompare.ToThisPage(s.Align ?? Similarity.Identity).Invert());
				LayerOf(pv).Draw(host.SideViewer.Zoom, dc =>
				{
					foreach (var it in s.Items) DrawMark(dc, it, M, host.SideViewer.Zoom, false);
				});
			}
		}
		// A redraw may change what is visible, so the wait for a sharper picture starts again.
		OnView();
	}

	/// <summary>
	/// A closed polygon through the points mapped by M; it reads the first point, so it needs at
	/// least one.
	/// </summary>
	private static StreamGeometry Poly(IReadOnlyList<Pt> pts, Mat M)
	{
		var g = new StreamGeometry();
		using (var ctx = g.Open())
		{
			var q = pts.Select(M.Apply).ToList();
			ctx.BeginFigure(new Point(q[0].X, q[0].Y), true);
			foreach (var p in q.Skip(1)) ctx.LineTo(new Point(p.X, p.Y));
			ctx.EndFigure(true);
		}
		return g;
	}

	/// <summary>
	/// Outlines need at least two points. Alpha is 90 for dismissed, 150 when quiet, else 255; the
	/// selected item gets a thicker pen and stronger fill, and dismissed items are dashed and
	/// unfilled.
	/// </summary>
	private void DrawMark(DrawingContext dc, Item it, Mat M, double zoom, bool quiet)
	{
		if (it.Change.Outline.Count < 2) return;
		var col = KindColors[it.Change.Kind];
		var current = it.Id == this.current;
		var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(it.State == ItemState.Dismissed ? 90 : quiet ? 150 : 255), col.R, col.G, col.B)),
			(current ? 3 : 1.6) / zoom);
		if (it.State == ItemState.Dismissed) pen.DashStyle = DashStyle.Dash;
		var fill = quiet || it.State == ItemState.Dismissed ? null
			: new SolidColorBrush(Color.FromArgb((byte)(current ? 64 : 24), col.R, col.G, col.B));
		dc.DrawGeometry(fill, pen, Poly(it.Change.Outline, M));
	}

	/// <summary>The cache key of a sheet's comparison picture: the view, the tolerance, the ignored areas and
	/// the alignment, so none can answer for another's picture.</summary>
	private string PicKey(SheetRun s)
	{
		var a = s.Align!;
		return (mode == ViewMode.Swipe ? 'e' : 'o') + "|" + tolerance + "|"
			+ JsonSerializer.Serialize(ignore.Select(r => new[] { r.Item1.X, r.Item1.Y, r.Item2.X, r.Item2.Y })) + "|"
			+ a.S + "," + a.Tx + "," + a.Ty + "," + a.Pre;
	}

	// Per comparison picture, the bitmaps made from it (overlay, earlier revision).
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ComparePictures, Bitmap?[]> imagesOf = new();

	/// <summary>Turns a comparison picture (the overlay, or the earlier revision) into a bitmap, swapping the
	/// colour channels and premultiplying the straight alpha on the way; cached per picture.</summary>
	private static Bitmap ImageOf(ComparePictures pic, bool earlier)
	{
		// Without an earlier-revision picture the overlay is used, and it shares the overlay's
		// slot.
		var bgra = earlier && pic.Earlier != null ? pic.Earlier : pic.Overlay;
		var slot = imagesOf.GetValue(pic, _ => new Bitmap?[2]);
		var si = bgra == pic.Overlay ? 0 : 1;
		if (slot[si] is { } cached) return cached;
		var px = new byte[bgra.Length];
		// Swaps the first and third channel and premultiplies: a pixel (10, 20, 200, 128) becomes
		// (100, 10, 5, 128).
		for (var k = 0; k < bgra.Length; k += 4)
		{
			var a = bgra[k + 3];
			px[k] = (byte)(bgra[k + 2] * a / 255);
			px[k + 1] = (byte)(bgra[k + 1] * a / 255);
			px[k + 2] = (byte)(bgra[k] * a / 255);
			px[k + 3] = a;
		}
		return slot[si] = BitmapBytes.Make(px, pic.Width, pic.Height);
	}

	/// <summary>The comparison picture of one sheet over its whole page, cached per page and key, with the
	/// scale it was made at.</summary>
	private async Task<(ComparePictures Pic, double Scale)?> PictureOf(SheetRun s)
	{
		var v = host.Viewer;
		if (s.Plan.Earlier is not { } old || s.Align == null || s.Plan.Page >= v.Pages.Count) return null;
		var pv = v.Pages[s.Plan.Page];
		var key = PicKey(s);
		var entry = pics.FirstOrDefault(p => p.Page == s.Plan.Page && p.Key == key);
		if (entry.Pic == null)
		{
			// Bounded in pixels, so a large sheet does not take too much memory.
			var scale = Math.Min(2, 2600 / Math.Max(pv.Info.Width, pv.Info.Height));
			var made = await RevisionCompare.ComparePictures(host.Engine, Shown(pv), old.Src, old.Index, s.Align,
				new ComparePictureOptions { Scale = scale, Tolerance = tolerance, Ignore = ignore, Earlier = mode == ViewMode.Swipe,
					Key = "rvp" + s.Plan.Page, Priority = 1 });
			if (made == null) return null;
			entry = (s.Plan.Page, key, made, scale);
			// One entry per page, and only the last few pages.
			pics = pics.Where(p => p.Page != s.Plan.Page).Append(entry).ToList();
			if (pics.Count > MaxPics) pics = pics.Skip(pics.Count - MaxPics).ToList();
		}
		return (entry.Pic, entry.Scale);
	}

	/// <summary>Asks for a sharper picture once the view has settled, in the picture views only.</summary>
	public void OnView()
	{
		// Only the picture views have pictures to sharpen.
		if (!Active || !Picture(mode)) return;
		viewTimer.Stop();
		viewTimer.Start();
	}

	// ---- The sharp recompare, over the zoomed window only ----

	/// <summary>Recompares the visible part of each page at screen resolution when the view is zoomed in
	/// beyond the whole-page picture's detail.</summary>
	private async Task Detail()
	{
		// For each compared sheet on screen, makes sure the whole-page picture exists and, when
		// the view is zoomed past its detail, recompares the visible window at screen resolution;
		// the page is redrawn once at the end if anything changed.
		var v = host.Viewer;
		var seq = ++detailSeq;
		var g = gen;
		var m = mode;
		// Device pixels per screen unit, capped at 3.
		var dpr = Math.Min(TopLevel.GetTopLevel(v)?.RenderScaling ?? 1, 3);
		var redraw = false;
		foreach (var s in sheets)
		{
			if (!Picture(m)) return;
			if (s.Plan.Earlier == null || s.Align == null || s.Plan.Page >= v.Pages.Count) continue;
			var pv = v.Pages[s.Plan.Page];
			var slot = v.OnScreen(pv);
			// The page's on-screen rectangle clipped to the viewport; a page wholly off screen is
			// skipped.
			var left = Math.Max(slot.Left, 0); var top = Math.Max(slot.Top, 0);
			var right = Math.Min(slot.Right, v.Viewport.ViewportWidth); var bottom = Math.Min(slot.Bottom, v.Viewport.ViewportHeight);
			if (right <= left || bottom <= top) continue;
			// Whether the picture was cached before, so a freshly made one causes a redraw.
			var had = pics.Any(p => p.Page == s.Plan.Page && p.Key == PicKey(s));
			var pic = await PictureOf(s);
			// A newer run, a restart, a close or a change of view while waiting means these
			// results are stale.
			if (seq != detailSeq || g != gen || !Active || mode != m) return;
			if (pic is not { Scale: var scale }) continue;
			if (!had) redraw = true;
			// The live scale in render pixels per point, capped: past a small multiple of what is on
			// screen the recompare costs more than it shows.
			var S = Math.Min(v.Zoom * dpr, 8);
			// When the screen needs at most 1.25 times the picture's scale, the whole-page picture
			// suffices and any old sharp window is removed.
			if (S <= scale * 1.25) { if (details.Remove(s.Plan.Page)) redraw = true; continue; }
			var r = slot;
			// The visible window in pixels at scale S, measured from the page's top-left: with
			// zoom 4 and S 6, a page 300 units off the left edge starts at pixel 300 × 6 / 4 =
			// 450.
			var region = new Zalvidor.Engine.PixelRect((int)Math.Floor((left - r.Left) * S / v.Zoom), (int)Math.Floor((top - r.Top) * S / v.Zoom),
				(int)Math.Ceiling((right - left) * S / v.Zoom), (int)Math.Ceiling((bottom - top) * S / v.Zoom));
			var over = await RevisionCompare.ComparePictures(host.Engine, Shown(pv), s.Plan.Earlier.Src, s.Plan.Earlier.Index, s.Align,
				new ComparePictureOptions { Scale = S, Region = region, Tolerance = tolerance, Ignore = ignore, Earlier = m == ViewMode.Swipe,
					Key = "rvd" + s.Plan.Page, Priority = 0 });
			if (seq != detailSeq || g != gen || !Active || mode != m) return;
			if (over == null) continue;
			// The sharp picture's place is its pixel region divided by S, which gives page units.
			details[s.Plan.Page] = (ImageOf(over, earlier: m == ViewMode.Swipe),
				new Rect(region.X / S, region.Y / S, over.Width / S, over.Height / S));
			redraw = true;
		}
		if (redraw && seq == detailSeq && g == gen && Active && mode == m) Layers();
	}

	/// <summary>The swipe line: pressed near it on a compared page, it follows the pointer across the page.</summary>
	public bool Down(Avalonia.Point at, int clicks, bool shift, bool right)
	{
		if (!Active || mode != ViewMode.Swipe || right) return false;
		var v = host.Viewer;
		if (v.PageAt(at) is not { } pv || !sheets.Any(s => s.Plan.Page == pv.Info.Index && s.Plan.Earlier != null)) return false;
		var r = v.OnScreen(pv);
		if (Math.Abs(at.X - (r.Left + swipeAt * r.Width)) > 10) return false;
		swiping = true;
		// The viewport captures the pointer so the drag keeps coming while the pointer is off the
		// page.
		pointer?.Capture(v.Viewport);
		return true;
	}

	public bool Move(Avalonia.Point at)
	{
		var v = host.Viewer;
		if (swiping)
		{
			// The line follows the pointer anywhere over the column (measured against the first page when
			// the pointer is between pages).
			var pv = v.PageAt(at) ?? v.Pages.FirstOrDefault();
			if (pv == null) return true;
			var r = v.OnScreen(pv);
			// The line position is clamped to the page, so dragging past an edge stops it at 0 or
			// 1.
			swipeAt = Math.Min(1, Math.Max(0, (at.X - r.Left) / r.Width));
			Layers();
			return true;
		}
		// Without a drag, hovering within 10 units of the line shows the resize cursor and claims
		// the move.
		if (Active && mode == ViewMode.Swipe && v.PageAt(at) is { } p
			&& Math.Abs(at.X - (v.OnScreen(p).Left + swipeAt * v.OnScreen(p).Width)) <= 10)
		{
			v.Viewport.Cursor = SizeWE;
			return true;
		}
		return false;
	}

	/// <summary>
	/// Ends the drag and releases the capture; does nothing when no drag is on.
	/// </summary>
	public void Up()
	{
		if (!swiping) return;
		swiping = false;
		pointer?.Capture(null);
	}

	// ---- Formatting ----

	private static string ShortDetail(Change c)
	{
		var d = c.Detail.Length > 0 ? c.Detail : KindWords[c.Kind];
		// The Moved label is shown before this text, so a leading "Moved " is cut off to avoid
		// saying it twice.
		return c.Kind == ChangeKind.Moved && d.StartsWith("Moved ", System.StringComparison.Ordinal) ? d[6..] : d;
	}

	/// <summary>How the sheet lines up with its earlier sheet: as placed, or how it had to move and scale.</summary>
	public static string AlignWords(Alignment a)
	{
		// The distance moved is the length of the translation: Tx 3 and Ty 4 give "moved 5.0 pt";
		// a scale of 1.002 adds ", scaled 100.20 %".
		var moved = Math.Sqrt(a.Tx * a.Tx + a.Ty * a.Ty);
		var scale = a.S == 1 ? "" : ", scaled " + (a.S * 100).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " %";
		// None is checked first; Placed, or no movement and no scale, reads as lined up as placed.
		if (a.Method == AlignMethod.None) return "not lined up (compared as placed)";
		if (a.Method == AlignMethod.Placed || (moved == 0 && a.S == 1)) return "lines up as placed" + scale;
		return $"lined up by {(a.Method == AlignMethod.Lines ? "line work" : a.Method == AlignMethod.Given ? "hand" : "the drawing")}"
			+ $": moved {moved.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} pt{scale}";
	}

	/// <summary>How much two outlines' bounding boxes cover each other (0..1, over the smaller): used to
	/// carry a change's choice (Keep, Dismiss) across a re-compare of the sheet.</summary>
	private static double Overlap(Change a, Change b)
	{
		var (ax0, ay0, ax1, ay1) = Bounds(a);
		var (bx0, by0, bx1, by1) = Bounds(b);
		// Two 10 × 10 boxes offset by 5 along x share 5 × 10 = 50, over the smaller area of 100,
		// giving 0.5.
		var ox = Math.Min(ax1, bx1) - Math.Max(ax0, bx0);
		var oy = Math.Min(ay1, by1) - Math.Max(ay0, by0);
		if (ox <= 0 || oy <= 0) return 0;
		return (ox * oy) / Math.Min((ax1 - ax0) * (ay1 - ay0), (bx1 - bx0) * (by1 - by0));
	}

	internal static (double x0, double y0, double x1, double y1) Bounds(Change c) => (c.Outline.Min(p => p.X), c.Outline.Min(p => p.Y), c.Outline.Max(p => p.X), c.Outline.Max(p => p.Y));

	/// <summary>The context picture of one change: the sheet's pixels around its extent, shrunk to at most
	/// 200 × 140 px, as a bitmap and as encoded bytes.</summary>
	private static (Bitmap Bitmap, byte[] Bgra, int Width, int Height)? ThumbOf(byte[] data, int W, int H, Change c)
	{
		// Takes the change's pixel bounds plus a 6-pixel margin, clipped to the image, and returns
		// null when the change has no pixels or the clip leaves nothing.
		if (c.Px.Count == 0) return null;
		var x0 = Math.Max(0, (int)Math.Floor(c.Px.Min(p => p.X)) - 6);
		var y0 = Math.Max(0, (int)Math.Floor(c.Px.Min(p => p.Y)) - 6);
		var x1 = Math.Min(W, (int)Math.Ceiling(c.Px.Max(p => p.X)) + 6);
		var y1 = Math.Min(H, (int)Math.Ceiling(c.Px.Max(p => p.Y)) + 6);
		if (x1 <= x0 || y1 <= y0) return null;
		var w = x1 - x0; var h = y1 - y0;
		var px = new byte[w * h * 4];
		for (var y = 0; y < h; y++)
			for (var x = 0; x < w; x++)
			{
				// Copies row by row from the full image, with the same channel swap and
				// premultiply as ImageOf.
				var si = ((y0 + y) * W + x0 + x) * 4;
				var di = (y * w + x) * 4;
				var a = data[si + 3];
				px[di] = (byte)(data[si + 2] * a / 255);
				px[di + 1] = (byte)(data[si + 1] * a / 255);
				px[di + 2] = (byte)(data[si] * a / 255);
				px[di + 3] = a;
			}
		var b = BitmapBytes.Make(px, w, h);
		// Shrinks to fit 200 × 140 keeping the aspect: 500 × 100 gives min(0.4, 1.4) = 0.4, so 200
		// × 40; smaller crops are kept as they are.
		var s = Math.Min(1, Math.Min(200.0 / w, 140.0 / h));
		if (s < 1)
		{
			var d = new Avalonia.PixelSize(Math.Max(1, (int)Math.Round(w * s)), Math.Max(1, (int)Math.Round(h * s)));
			var t = b.CreateScaledBitmap(d, BitmapInterpolationMode.HighQuality);
			b.Dispose(); b = t;
		}
		// The saved image bytes go into the report's pictures; the bitmap itself is shown in the
		// list.
		using var mem = new System.IO.MemoryStream();
		b.Save(mem);
		return (b, mem.ToArray(), b.PixelSize.Width, b.PixelSize.Height);
	}

	/// <summary>A one-line account for the canvas's copy command.</summary>
	public string Describe() => Active
		? string.Join(" | ", sheets.Select(s => s.Plan.Name + "←" + (s.Plan.Earlier?.Name ?? "new") + ": " + s.Status + " "
			+ s.Items.Count + " [" + string.Join("; ", s.Items.Take(6).Select(i => i.Change.Kind + " " + ShortDetail(i.Change) + " " + i.State
				+ (Clouded(i) ? " clouded" : ""))) + "]"
			+ (s.Align != null ? " · " + AlignWords(s.Align) : ""))) : "not reviewing";

	/// <summary>Scripted: keep all open changes, cloud the kept ones, switch the view, save the report, or set
	/// the tolerance.</summary>
	public void ScriptKeepAll() { foreach (var i in Items().Where(i => i.State == ItemState.Open)) i.State = ItemState.Kept; Render(); }
	public void ScriptCloud() => CloudKept();
	public void ScriptMode(string m) => SetMode(m switch { "overlay" => ViewMode.Overlay, "swipe" => ViewMode.Swipe, "side" => ViewMode.Side, _ => ViewMode.Changes });
	public Task ScriptReport(string to) => Report(to);
	/// <summary>
	/// Goes through the same checks as typed input, so out-of-range values are rejected.
	/// </summary>
	public void ScriptTolerance(double v) => SetTolerance(v.ToString(System.Globalization.CultureInfo.InvariantCulture));

	/// <summary>
	/// One listed change: a unique id, the index of its sheet in sheets, the change itself, the
	/// user's choice and an optional thumbnail.
	/// </summary>
	private sealed class Item
	{
		public int Id;
		public int Sheet;
		public required Change Change;
		public ItemState State;
		public (Bitmap Bitmap, byte[] Bgra, int Width, int Height)? Thumb;
	}

	/// <summary>A clouding made here: its sheet, the change's box, the cloud markup and its tags.</summary>
	private sealed record Clouding(int Sheet, Rect Box, string Cloud, List<string> Tags);

	/// <summary>
	/// One planned sheet's compare state: the alignment found first and reused afterwards, the full
	/// count when more than MaxChanges were found, else 0, and its items.
	/// </summary>
	private sealed class SheetRun
	{
		public required SheetPlan Plan;
		public SheetStatus Status;
		public Alignment? Align;
		public int Over;
		public List<Item> Items = new();
	}

	private enum ItemState { Open, Kept, Dismissed }

	/// <summary>
	/// New marks a sheet without an earlier page; it is never compared and never reset to Waiting.
	/// </summary>
	private enum SheetStatus { Waiting, Running, Done, Failed, New }
}
