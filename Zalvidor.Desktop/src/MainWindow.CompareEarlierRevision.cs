/*
 * Shows a dialog for choosing an earlier revision of the shown PDF and whether to compare this
 * page or all pages. The earlier revision can come from another open tab, a recent file or a PDF
 * on disk. After the user confirms, the chosen source becomes a list of EarlierRef page
 * references. PlanSheets pairs these with the current pages, and the review starts with the
 * resulting plans. A document opened from disk is closed in the finally block, unless ownership
 * has passed to the review, whose close callback closes it instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Office;
using static Zalvidor.Desktop.Ui.Interaction;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    // Compare with an earlier revision: pick the earlier revision and the pages, find the changes, hand them to the Compare panel.
    internal async Task OfferCompareEarlier()
    {
        // The shown tab is captured now so that StillShown can tell, after the awaits, whether the
        // user has switched away from it.
        var cur = shown;
        if (cur == null) { Notice("Open a PDF first"); return; }
        var peers = tabs.Where(t => t != cur).ToList();
        var recent = RecentFiles().Where(f => !string.Equals(f, cur.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        int pageNow = viewer.CurrentPage(), allPages = store.Pages.Count;
        // The preselected source is the first one that has entries: other tabs, then recent files,
        // then a file on disk.
        string src = peers.Count > 0 ? "tab" : recent.Count > 0 ? "recent" : "file";
        var d = new Options(this, "Compare with an earlier revision", "Compare");
        d.Body.MaxWidth = 560;
        d.Note("Finds what changed since an earlier revision of these drawings: removed, added, moved and reworded. You go through the changes in the Compare panel and cloud the ones you keep.");
        d.Body.Children.Add(new TextBlock { Text = "Earlier revision", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        RadioButton? tabR = null, recentR = null, fileR;
        ComboBox? peerBox = null;
        ComboBox? recents = null;
        if (peers.Count > 0)
        {
            tabR = d.Named("src=tab", d.Radio("An open document", "src", src == "tab"));
            peerBox = d.Named("tab", new ComboBox { Margin = new Thickness(20, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left });
            foreach (DocTab t in peers)
                peerBox.Items.Add(UiExt.Tip(new ComboBoxItem { Content = t.Name, Tag = t.Name }, t.Path ?? t.Name));
            peerBox.SelectedIndex = 0;
            // Picking an entry in the box also checks its radio button, so the pick is what gets
            // used.
            peerBox.SelectionChanged += (_, _) => { tabR.IsChecked = true; };
            d.Body.Children.Add(peerBox);
        }
        if (recent.Count > 0)
        {
            recentR = d.Named("src=recent", d.Radio("A recent file", "src", src == "recent"));
            recents = d.Named("recent", new ComboBox { Margin = new Thickness(20, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left });
            foreach (string f in recent)
                recents.Items.Add(UiExt.Tip(new ComboBoxItem { Content = Path.GetFileName(f), Tag = f }, f));
            recents.SelectedIndex = 0;
            recents.SelectionChanged += (_, _) => { recentR.IsChecked = true; };
            d.Body.Children.Add(recents);
        }
        // The file option is always added, so the dialog offers at least one source even with no
        // other tabs and no recent files.
        fileR = d.Named("src=file", d.Radio("A PDF on this computer", "src", src == "file"));
        StackPanel to = d.Row(); TextBox fileBox = d.Named("file", new TextBox { Width = 330, Margin = new Thickness(20, 0, 6, 0) });
        Button find = UiExt.Cls(new Button { Content = "Browse…", Padding = new Thickness(8, 2) }, "secondary");
        // If the picker returns null, the box and the radio button stay as they were.
        find.Click += async (_, _) => { string? f = PickPdf(); if (f != null) { fileBox.Text = f; fileR!.IsChecked = true; } };
        to.Children.Add(fileBox); to.Children.Add(find);
        d.Body.Children.Add(new TextBlock { Text = "Compare", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        d.Named("scope=page", d.Radio($"This page ({pageNow + 1})", "scope", true));
        // The all-pages choice is only offered when there is more than one page; otherwise allR is
        // null and all stays false.
        RadioButton? allR = allPages > 1 ? d.Named("scope=all", d.Radio($"All {allPages} pages, each with its sheet of the earlier revision", "scope", false)) : null;
        if (!d.Ask()) return;
        bool all = allR?.IsChecked == true;
        List<EarlierRef> earlier;
        string nameBefore;
        // keep holds the DocId of a document opened here, so the finally block closes it after an
        // early return or an exception.
        int? keep = null;
        try
        {
            if (tabR?.IsChecked == true)
            {
                DocTab t = peers[peerBox!.SelectedIndex];
                nameBefore = t.Name;
                earlier = PagesOfState(t).Select(p => new EarlierRef(p.Src, p.Index, p.Rotate, p.Label)).ToList();
            }
            else
            {
                // A recent entry's full path is in its Tag, because its Content is only the file
                // name.
                string path = recentR?.IsChecked == true ? (string)((ComboBoxItem)recents!.SelectedItem!).Tag! : (fileBox.Text ?? "").Trim();
                if (string.IsNullOrEmpty(path)) { Notice("Choose the earlier PDF"); return; }
                if (!File.Exists(path)) { Notice($"{Path.GetFileName(path)} is no longer there"); return; }
                nameBefore = Path.GetFileName(path);
                Hint("Opening the earlier revision…");
                OpenResult o = await engine.Open(await File.ReadAllBytesAsync(path), true, true);
                keep = o.DocId;
                // Earlier pages are numbered from one in their labels, so index 0 becomes
                // PageLabel(1, …), for example "Page 1".
                earlier = o.Pages.Select((p, i) => new EarlierRef(o.DocId, i, p.Rotation,
                    PageLabel(i + 1, p.Width, p.Height))).ToList();
            }
            (List<SheetPlan> Plans, List<EarlierPage> Earlier)? planned = await PlanSheets(earlier, nameBefore,
                all ? Enumerable.Range(0, allPages).ToList() : new List<int> { pageNow });
            // A null plan ends the compare without a notice.
            if (planned == null) return;
            if (!StillShown(cur, "Compare")) return;
            // The earlier tab is looked up again, because it may have been closed while the
            // planning was awaited.
            if (tabR?.IsChecked == true && !tabs.Contains(peers[peerBox!.SelectedIndex])) { Notice("Compare was not done: the earlier revision's tab was closed meanwhile"); return; }
            (List<SheetPlan> plans, List<EarlierPage> pagesOut) = planned.Value;
            // owned keeps the id for the close callback, while keep is cleared so the finally
            // block does not close the document.
            int? owned = keep;
            keep = null;                            // the document belongs to the compare now, until its row is closed
            // The earlier pages are passed only in all-pages mode, and the key is the lowercased
            // current and earlier names joined by a bar.
            review.Start(nameBefore, plans, all ? pagesOut : new List<EarlierPage>(),
                $"{cur.Name}|{nameBefore}".ToLowerInvariant(), () => { if (owned is int ov) engine.Close(ov); });
        }
        catch (Exception ex) { Notice($"Compare failed: {ex.Message}"); }
        finally { Hint(Hints.GetValueOrDefault(tools.Tool, "")); if (keep is int kv) engine.Close(kv); }
    }

    /// <summary>A page's name when the file gives none: its number and, where it has one, its standard sheet size.</summary>
    static string PageLabel(int n, double w, double h) => PageDialogs.SheetOf(w, h) is { Length: > 0 } sheet ? $"Page {n} ({sheet})" : $"Page {n}";
}
