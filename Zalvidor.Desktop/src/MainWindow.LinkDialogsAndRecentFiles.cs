using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Desktop.Viewer;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
	/// <summary>
	/// Ask for where a link goes: a web address or a page of this document. The radio that
	/// matches the current target is marked first.
	/// </summary>
	private LinkTarget? AskLink(LinkTarget? current = null)
	{
		int pages = store.Pages.Count;
		// 1-based page of the current target, or 0 for none, which leaves the number box empty.
		int here = current?.Page == null ? 0 : store.PageIndexOf(current.Page) + 1;
		var o = new Options(this, "Link to", "OK");
		var web = o.Named<RadioButton>("kind=url", o.Radio("Web address", "kind", current?.Page == null));
		var tb = o.Named<TextBox>(
			"url", new TextBox { Text = current?.Url ?? "", Margin = new Thickness(20, 0, 0, 6) });
		o.Body.Children.Add(tb);
		var pg = o.Named<RadioButton>("kind=page", o.Radio("Page of this document", "kind", current?.Page != null));
		var value = o.Named<NumberBox>(
			"page", new NumberBox(1, Math.Max(1, pages), 1, $"1 – {pages}", true) { Width = 110, Margin = new Thickness(20, 0, 0, 6), Number = here <= 0 ? null : here });
		o.Body.Children.Add(value);
		// Focusing a field counts as choosing that one — skips a radio click.
		tb.GotFocus += (_, _) => web.IsChecked = true;
		value.GotFocus += (_, _) => pg.IsChecked = true;

		if (!o.Ask()) return null;
		if (pg.IsChecked == true)
		{
			// The box can still hold nothing or an out-of-range number. With zero pages every
			// number fails here, because the box's minimum is still 1.
			if (value.Number is not { } pn || pn < 1 || pn > pages) { Notice($"Enter a page from 1 to {pages}"); return null; }
			// The number is 1-based and the list 0-based. The link stores the page's Uid, not its
			// index.
			return new() { Page = store.Pages[(int)pn - 1].Uid };
		}
		string u = (tb.Text ?? "").Trim();
		if (u.Length > 0 && !Regex.IsMatch(u, @"^[a-z][a-z0-9+.-]*:", RegexOptions.IgnoreCase)) u = "https://" + u;
		if (!Sanitize.LinkUrl().IsMatch(u)) { Notice("Enter a web address starting with http://, https:// or mailto:"); return null; }
		return new() { Url = u };
	}

	public void EditLink(Markup m, bool isNew)
	{
		// A new link whose ask is cancelled is rolled back, so no link is left without a target.
		if (AskLink(m.Link) is not { } target) { if (isNew) store.Rollback(); return; }
		store.Update(m.Id, x => x.Link = target, !isNew);
	}

	/// <summary>
	/// A Link over the text selected in the PDF, pointing at what was asked. The rect is padded
	/// by a point on each side. The selection is cleared afterwards, also when the ask is cancelled.
	/// </summary>
	private void LinkSelection()
	{
		if (Selection() is not (var p, _, var rects) || rects.Count == 0) return;
		if (AskLink() is { } target)
		{
			var b = Zalvidor.Model.Markups.Bbox(rects.SelectMany(TextGeom.QuadOf));
			string now = Iso.Now();
			store.Add(new()
			{
				Id = Zalvidor.Model.Markups.NewId(), Page = p, Type = MarkupType.Link,
				Points = [new(b.X0 - 1, b.Y0 - 1), new(b.X1 + 1, b.Y1 + 1)],
				Style = tools.Styles[MarkupType.Link].Clone(), Text = "", Comment = "",
				Subject = Zalvidor.Model.Markups.DefaultSubject(MarkupType.Link), Author = Author,
				Created = now, Modified = now, Link = target,
			});
		}
		SetTextSel(null);
	}

	/// <summary>
	/// Change a stamp's kind — one of the named stamps or a typed one. A typed text wins over
	/// the picked name.
	/// </summary>
	public void EditStamp(Markup m)
	{
		var o = new Options(this, "Stamp", "OK");
		var named = o.Named<ComboBox>("t", new ComboBox { Margin = new Thickness(0, 0, 0, 6) });
		foreach (var (name, _) in StampKind.Stamps) named.Items.Add(name);
		named.SelectedItem = StampKind.Stamps.Any(s => s.Label == m.Text) ? m.Text : StampKind.Stamps[0].Label;
		o.Body.Children.Add(named);
		var custom = o.Named<TextBox>("custom", new TextBox { MaxLength = 60, Text = StampKind.Stamps.Any(s => s.Label == m.Text) ? "" : m.Text }.Tip("Or type your own…"));
		o.Body.Children.Add(new TextBlock { Text = "Or type your own:", Foreground = Brushes.Gray, Margin = new Thickness(0, 2) });
		o.Body.Children.Add(custom);
		if (!o.Ask()) return;
		// An empty typed text falls back to the picked name.
		string pick = (custom.Text ?? "").Trim() is { Length: > 0 } c ? c : (string?)named.SelectedItem ?? "";
		// Nothing is applied when the choice is empty or unchanged.
		if (pick.Length > 0 && pick != m.Text) Props.ApplyStampTo(pick, [m.Id]);
	}

	/// <summary>Script hook: the link at page point <paramref name="p"/> of 0-based page
	/// <paramref name="page"/>; when <paramref name="follow"/> is requested, it is followed as a
	/// click would.</summary>
	public string ScriptLink(int page, Pt p, bool follow, bool direct)
	{
		if (LinkAt(page, p) is not { } link) return "no link";
		if (follow && page < viewer.Pages.Count)
			link.Follow(viewer.ToViewport(viewer.Pages[page], p), direct);
		return link.Label;
	}

	public string DescribePeeks()
		=> peek is { IsOpen: true } ? string.Join(" | ", peek.Describe()) : "none";

	public string ScriptPeek(string what)
	{
		if (peek is not { IsOpen: true }) return "no peek";
		var a = what.Split(' ');
		// Invariant culture makes "1.5" parse the same in every locale. A missing or bad argument
		// throws to the caller.
		double N(int i) => double.Parse(a[i], CultureInfo.InvariantCulture);
		switch (a[0])
		{
			case "wheel": peek.ScriptWheel(N(1), N(2), N(3)); return "wheel";
			case "drag": return peek.ScriptDrag(N(1), N(2), N(3), N(4));
			case "move": return "moved, " + peek.ScriptMove(N(1), N(2));
			// Any other word is passed on as a zoom command.
			default:
				peek.ScriptZoom(a[0]);
				return a[0];
		}
	}

	/// <summary>Read-only debug: link targets and their positions on a page, at most twelve.</summary>
	public async Task<string> ScriptPdfLinks(int page)
	{
		if (await TextAsync(page) is not { } t) return "no text";
		return string.Join("; ", t.Links.Take(12).Select(l =>
		{
			return $"[{l.Rect[0]:F0},{l.Rect[1]:F0}] " + (l.Url ?? $"page {l.Page + 1}" + (l.AtY is { } y ? $" y {y:F0}" : ""));
		}));
	}

	/// <summary>
	/// JSON array of strings under <see cref="AppSettings"/>'s <see cref="RecentKey"/>.
	/// </summary>
	private static List<string> Recent()
	{
		try
		{
			using var doc = JsonDocument.Parse(AppSettings.Get(RecentKey) ?? "[]");
			// Entries that are not strings are skipped. Broken JSON or a non-array gives an empty
			// list.
			return [.. doc.RootElement.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
				.Select(e => e.GetString()!)];
		}
		catch { return []; }
	}

	/// <summary>Where a viewer is looking: page, (x,y) at its centre, zoom.</summary>
	private static ViewSpot? SpotOf(PageViewer v)
	{
		// A width of zero means the viewer has not been laid out yet.
		if (v.Pages.Count == 0 || v.Viewport.ViewportWidth <= 0) return null;
		int page = v.CurrentPage();
		var c = v.ToPage(v.Pages[page], new(v.Viewport.ViewportWidth / 2, v.Viewport.ViewportHeight / 2));
		return new(page, c.X, c.Y, v.Zoom);
	}

	private static void GoToSpot(PageViewer v, ViewSpot s)
	{
		// !(Zoom > 0) also rejects NaN.
		if (s.Page < 0 || s.Page >= v.Pages.Count || !(s.Zoom > 0)) return;
		// The zoom is set before the page is converted, so ToViewport uses the new scale.
		v.SetZoom(s.Zoom);
		v.GoToPage(s.Page);
		var p = v.ToViewport(v.Pages[s.Page], new(s.X, s.Y));
		// Scrolls so the saved page point sits at the centre of the viewport.
		v.Viewport.ScrollTo(v.Viewport.HorizontalOffset + p.X - v.Viewport.ViewportWidth / 2,
			v.Viewport.VerticalOffset + p.Y - v.Viewport.ViewportHeight / 2);
	}

	/// <summary>Where each document was last viewed, by path — survives a restart thanks to settings.</summary>
	private static List<(string Path, ViewSpot Spot)> LastViews()
	{
		try
		{
			using var doc = JsonDocument.Parse(AppSettings.Get(LastViewsKey) ?? "[]");
			// One entry missing a field empties the whole list through the catch.
			return [.. doc.RootElement.EnumerateArray().Select(e => (
				e.GetProperty("path").GetString() ?? "",
				new ViewSpot(e.GetProperty("page").GetInt32(), e.GetProperty("x").GetDouble(),
					e.GetProperty("y").GetDouble(), e.GetProperty("zoom").GetDouble())))];
		}
		catch { return []; }
	}

	/// <summary>Where a document was last left, if that is known.</summary>
	private static ViewSpot? WhereLeft(string path)
		=> LastViews().FirstOrDefault(x => string.Equals(x.Path, path, PathCase)) is { Path: { Length: > 0 }, Spot: var s } ? s : null;

	/// <summary>Remembers where a tab is left, keyed on its document path, newest first and
	/// capped at a hundred entries.</summary>
	private void KeepView(DocTab t)
	{
		if (t.Path is not { } path) return;
		// Shown tabs are read live from their viewer. Any other tab uses its stored Spot.
		ViewSpot? spot = t == shown ? SpotOf(viewer) : t == otherShown ? SpotOf(paneViewer!) : t.Spot;
		if (spot is not { } s) return;
		// The old entry for this path is dropped and the new one put first, so each path appears
		// once.
		var arr = LastViews().Where(x => !string.Equals(x.Path, path, PathCase)).Prepend((Path: path, Spot: s)).Take(LastViewsMax);
		AppSettings.Set(LastViewsKey, JsonSerializer.Serialize(arr.Select(x => new { path = x.Path, page = x.Spot.Page, x = Math.Round(x.Spot.X, 2), y = Math.Round(x.Spot.Y, 2), zoom = Math.Round(x.Spot.Zoom, 4) })));
	}

	/// <summary>Puts a file at the top of the recent list; on Windows it also goes to the
	/// shell's recent documents.</summary>
	public static void AddRecent(string path)
	{
		// A full path lets the same file, reached by different relative paths, count once.
		string full = Path.GetFullPath(path);
		AppSettings.Set(RecentKey, JsonSerializer.Serialize(Recent().Where(p => !string.Equals(p, full, PathCase)).Prepend(full).Take(RecentMax)));
		if (OperatingSystem.IsWindows() && !Script.Running)
		{
			// SHARD_PATHW
			try { SHAddToRecentDocs(3, full); } catch { }
		}
	}

	/// <summary>The recent files, without those known to be gone. Existence checks run in the
	/// background and are waited on briefly; a file not checked in time is kept.</summary>
	public static List<string> RecentFiles()
	{
		var paths = Recent();
		var checks = paths.Select(p =>
		{
			lock (looking)
			{
				// A check still running for a path is reused. A finished one is run again, so a
				// file that appeared or vanished since is seen.
				if (!looking.TryGetValue(p, out var check) || check.IsCompleted)
					looking[p] = check = Task.Run(() =>
					{
						try { return File.Exists(p); }
						catch { return false; }
					});
				return check;
			}
		}).ToList();
		// One shared wait of 250 ms in all. A faulted wait is ignored.
		try { Task.WaitAll(checks.ToArray<Task>(), 250); } catch { }
		// A check that has not finished keeps its path. A path whose check failed reads as missing
		// and is dropped.
		return [.. paths.Where((p, i) => !checks[i].IsCompletedSuccessfully || checks[i].Result)];
	}

	private void InitMenu()
	{
		if (AppSettings.Get(AuthorKey) is { Length: > 0 } saved) Author = saved;
		BtnMore.Click += (_, _) => OpenMoreMenu();
		EmptySample.Click += (_, _) => OpenSample();
	}

	/// <summary>The ⋯ menu: a copy of the document, the author name, the markups out and in, and the recent files.</summary>
	private void OpenMoreMenu()
	{
		var d = new DocumentMenu { menu = new ContextMenu(), owner = this };
		d.Add("Save a copy…", d.SaveCopy, shown != null, "Ctrl+Shift+S");
		d.authorBox = new TextBox { Text = Author, Width = 180, Margin = new Thickness(8, 0, 0, 0) };
		d.authorBox.LostFocus += d.OnAuthorLostFocus;
		d.authorBox.KeyDown += d.OnAuthorKeyDown;
		d.menu.Items.Add(new MenuItem { StaysOpenOnClick = true, Focusable = false, Header = new StackPanel { Orientation = Orientation.Horizontal,
			Children = { new TextBlock { Text = "Author", VerticalAlignment = VerticalAlignment.Center }, d.authorBox } } });
		d.menu.Items.Add(new Separator());
		(d.exportHandler, d.importHandler, d.exportFlaggedHandler) = (d.ExportMarkups, d.ImportMarkups, d.ExportMarkupsFlagged);
		d.Add("Export markups…", () => d.exportHandler(), shown != null);
		d.Add("Export markups for a spreadsheet (CSV)…", () => d.exportFlaggedHandler(), shown != null);
		d.Add("Import markups…", () => d.importHandler(), shown != null);
		var recent = RecentFiles();
		if (recent.Count > 0) d.menu.Items.Add(new Separator());
		foreach (var p in recent) d.Add(Path.GetFileName(p), new RecentFile { p = p, parent = d }.Open).Tip(p);
		d.menu.Open(BtnMore);
	}

	private void SetAuthor(string name)
	{
		// A blank or whitespace name becomes "Engineer".
		Author = name.Trim().Length > 0 ? name.Trim() : "Engineer";
		AppSettings.Set(AuthorKey, Author);
	}
}
