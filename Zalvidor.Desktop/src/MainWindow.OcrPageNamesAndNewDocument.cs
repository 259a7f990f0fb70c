/*
 * Names pages from the text found inside a box the user draws on one page, and opens a new blank
 * document. NameWithOcr asks for the box and the page scope, then reads that spot on each page. It
 * falls back to OCR when a page has no text there, shows the results for editing, and writes them
 * to the store as labels keyed by page Uid. NewDocument offers the last used page size, creates a
 * blank page through the engine and opens it in a new untitled tab. Both methods work on the
 * window's shared shown, tabs and store state.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Ocr;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
	internal async Task NameWithOcr(IReadOnlyList<int> ix)
	{
		// The document is captured here so that later checks can tell whether it was closed or
		// another tab was shown during the awaits.
		var doc = shown;
		if (doc == null) { Notice("Open a PDF first"); return; }
		var box = await PickRegion("Drag a box around the sheet number (or the name) on a page");
		if (box == null) return;
		var total = store.Pages.Count;
		var o = new Options(this, "Name pages from that box", "Read");
		o.Note("The text in the same place on each page becomes its name (you can check and change the names next).");
		// The "selected" choice exists only when more than one page is selected, and it is then
		// checked by default. With zero or one page selected, which is null and "All pages" starts
		// checked.
		var which = ix.Count > 1 ? o.Named("which=selected", o.Radio($"Selected pages ({ix.Count})", "which", true)) : null;
		o.Named("which=all", o.Radio($"All pages ({total})", "which", ix.Count <= 1));
		var row = o.Row();
		var ocr = o.Named("ocr", o.Check("Scanned pages: read with OCR in", true, row));
		var lang = o.Named("lang", new ComboBox { Width = 160, Margin = new Thickness(6, 0, 0, 0) });
		lang.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
		lang.Items.Add(new ComboBoxItem { Content = "Arabic and English", Tag = "ar" });
		lang.SelectedIndex = 0;
		row.Children.Add(lang);
		o.Remember("namePages", ("ocr", ocr), ("lang", lang));
		if (!o.Ask()) return;
		var scope = which?.IsChecked == true ? ix.ToList() : Enumerable.Range(0, total).ToList();
		var l = (string)((ComboBoxItem)lang.SelectedItem!).Tag! == "ar" ? OcrLang.Arabic : OcrLang.English;
		ocrCancel = new();
		var token = ocrCancel.Token;
		var todo = new Dictionary<int, string>();
		string skipped = "";
		// Page references are taken before any await, and labels are applied later by Uid rather
		// than by index, so the results still match their pages if the page list changes
		// meanwhile.
		var refs = scope.Select(i => store.Pages[i]).ToList();
		try
		{
			for (var k = 0; k < scope.Count && !token.IsCancellationRequested && tabs.Contains(doc); k++)
			{
				var i = scope[k];
				ShowProgress($"Reading page {i + 1} ({k + 1} of {scope.Count})…", (double)k / scope.Count);
				var pr = refs[k];
				var t = await TextInRect(pr.Src, pr.Index, box.Value.Item2, false);
				// OCR runs only when the page's text layer gave nothing inside the box.
				if (t.Length == 0 && ocr.IsChecked == true)
				{
					var rd = Reader();
					// A missing reader or an OCR error ends the whole run, and its message is kept
					// for the notices. A cancellation is not recorded as an error.
					if (rd.Item1 == null) { skipped = "OCR is not available: " + rd.Item2; break; }
					try { t = await OcrInRect(rd.Item1, pr.Src, pr.Index, box.Value.Item2, l, false, token); }
					catch (Exception ex) { if (!token.IsCancellationRequested) skipped = ex.Message; break; }
				}
				// Each suggested name is cut to 200 characters; for example, a 350-character
				// reading keeps its first 200.
				todo[i] = t.Length > 200 ? t[..200] : t;
			}
		}
		finally
		{
			// The progress bar is hidden even when an exception leaves the loop.
			ocrProgress.IsVisible = false;
		}
		if (!tabs.Contains(doc)) { Notice($"Naming the pages of {doc.Name} was stopped: it is no longer open in this window"); return; }
		if (todo.Count > 0) { await ShowNow(doc); }
		// The dialog is skipped unless the document is still the one on screen and at least one
		// page was read.
		if (shown != doc || todo.Count == 0) { Notice(skipped.Length > 0 ? "Stopped: " + skipped : "No page read"); return; }
		// The results, editable before anything changes
		var check = new Options(this, $"Names for {todo.Count} page(s)", "OK");
		check.Note($"{todo.Values.Count(v => v.Length > 0)} of {todo.Count} page(s) had text in that box{(token.IsCancellationRequested ? " (cancelled: the rest are not read)" : "")}{(skipped.Length > 0 ? " (stopped: " + skipped + ")" : "")}. Change any, then OK.");
		var namesGrid = new Grid();
		namesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		namesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var show = new Dictionary<int, TextBox>();
		var gridRow = 0;
		foreach (var kv in todo)
		{
			var i = kv.Key;
			var sugg = kv.Value;
			namesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var lb = new TextBlock { Text = $"Page {i + 1}", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 10, 1) };
			// When no text was found, the box starts with the page's current label, looked up by
			// Uid, or stays empty.
			var tb = check.Named("p" + i, new TextBox { Text = sugg.Length > 0 ? sugg : (store.Pages.FirstOrDefault(p => p.Uid == refs[scope.IndexOf(i)].Uid)?.Label ?? ""), Margin = new Thickness(0, 1, 0, 1) }.Tip("(no text found: its number)"));
			Grid.SetRow(lb, gridRow);
			Grid.SetRow(tb, gridRow);
			Grid.SetColumn(tb, 1);
			namesGrid.Children.Add(lb);
			namesGrid.Children.Add(tb);
			show[i] = tb;
			gridRow++;
		}
		check.Body.Children.Add(new ScrollViewer { Content = namesGrid, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		if (!check.Ask()) return;
		// scope.IndexOf maps each page index back to its position in refs, which gives the Uid to
		// label.
		store.SetLabels(show.ToDictionary(kv => refs[scope.IndexOf(kv.Key)].Uid, kv => kv.Value.Text!));
		// Only pages that still exist and have a non-null label after SetLabels are counted.
		Notice($"Named {show.Keys.Count(i => store.Pages.FirstOrDefault(p => p.Uid == refs[scope.IndexOf(i)].Uid)?.Label != null)} page(s)");
	}


	/// <summary>Opens a new, untitled document with one blank page of a size the user chooses.</summary>
	private async Task NewDocument()
	{
		var size = AppSettings.Get("pmk.dlg.newSize") ?? "";
		var parts = size.Split(' ');
		// Sizes are in points (72 per inch, 25.4 mm per inch), so the accepted range is 10 mm ≈
		// 28.35 pt up to 5080 mm = 14400 pt. A missing or out-of-range stored size falls back to
		// 210 × 297 mm.
		var w = (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, Ic, out var pw) && pw is >= 10 * 72.0 / 25.4 and <= 5080 * 72.0 / 25.4 ? pw : 595.2755905511812);
		var h = (parts.Length == 2 && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, Ic, out var ph) && ph is >= 10 * 72.0 / 25.4 and <= 5080 * 72.0 / 25.4 ? ph : 841.8897637795277);
		var pick = PageDialogs.AskSize(this, "New document: a blank page", null, w, h, null, false, out _, out _);
		if (pick == null) return;
		var (aw, ah) = pick.Value;
		if (aw < 10 * 72 / 25.4 || ah < 10 * 72 / 25.4 || aw > 5080 * 72 / 25.4 || ah > 5080 * 72 / 25.4)
		{ Notice("Give a width and height between 10 and 5080 mm"); return; }
		// The size is written with the same Ic provider that parses it above, so it reads back the
		// same way.
		AppSettings.Set("pmk.dlg.newSize", string.Create(Ic, $"{aw:0.###} {ah:0.###}"));
		var res = await engine.Blank(aw, ah);
		var used = tabs.Select(t => t.Name).ToHashSet();
		var name = "Untitled.pdf"; var n = 2;
		// If "Untitled.pdf" and "Untitled 2.pdf" are open, the new tab gets "Untitled 3.pdf".
		while (used.Contains(name)) { name = $"Untitled {n}.pdf"; n++; }
		// A blank document's pages are its own, unturned.
		ViewPage BuildViewPage(PageInfo p) => new(p, res.DocId, p.Index, 0);
		var tab = new DocTab { Name = name, Path = null, Result = res, Pages = res.Pages.Select(BuildViewPage).ToList() };
		tabs.Add(tab);
		Show(tab);
		// The new tab starts in the saved state and is not flagged as changed.
		store.MarkSaved("");
		SyncDirty(false);
	}
}
