/*
 * Builds new documents from several sources and drives the window's side of revision comparison. A
 * combine converts or takes each item's PDF bytes, opens the first as a new unsaved tab, then
 * appends the rest to the shared `store` and can bookmark each file's first page. A separate
 * conversion writes a PDF beside each non-PDF file and opens the first one written. For
 * comparison, sheet numbers are read from both revisions and paired, optionally corrected in a
 * dialog. The found changes become revision-cloud markups that can be saved into a copy of the
 * shown tab. Everything here works through the window's shared `store`, `tools`, `viewer`,
 * `engine` and `shown` tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>
    /// Opens the items as one new document: the first one as the tab, the others appended after
    /// it. With bookmarks, each file gets a bookmark at its first page, the first keeping its own.
    /// </summary>
    private async Task RunCombine(List<CombineItem> items, bool bookmarks)
    {
        // Pairs each item's name with its PDF bytes, in item order: the item's own bytes when it
        // has them, otherwise the result of `SourcePdf` on its path.
        var parts = new List<(string Name, byte[] Pdf)>();
        try
        {
            // Items are prepared one after another, so the status hint can count them.
            for (var i = 0; i < items.Count; i++)
            {
                Hint($"Preparing {i + 1} of {items.Count}: {items[i].Name}…");
                parts.Add((items[i].Name, await (items[i].Pdf ?? SourcePdf(items[i].Path))));
            }
        }
        catch (Exception e)
        {
            // Any failure abandons the whole combine before a tab exists, so nothing is left half
            // built.
            Notice(e.Message);
            return;
        }
        finally
        {
            // Runs on success and on the early return alike, putting back the current tool's hint.
            Hint(Interaction.Hints.GetValueOrDefault(tools.Tool, ""));
        }

        // One item "plan.docx" gives "plan.pdf"; two or more give "Combined.pdf".
        var name = parts.Count == 1 ? Path.GetFileNameWithoutExtension(parts[0].Name) + ".pdf" : "Combined.pdf";
        // The new tab is shown, so `store` now holds the first part's pages and the later parts
        // are appended to it; null means the failure was already reported.
        if (await OpenBytesTab(parts[0].Pdf, name) == null) return;

        // Holds the first page id of each part, index-aligned with `parts`, so each bookmark can
        // point at its part's start.
        var firsts = new List<string?> { store.Pages.FirstOrDefault()?.Uid };
        foreach (var part in parts.Skip(1))
        {
            // A null result ends the combine here, skipping bookmarks and the view rebuild; parts
            // already appended stay in `store`.
            var res = await OpenSource(part.Pdf);
            if (res == null) return;
            var refs = Enumerable.Range(0, res.Pages.Count).Select(k => RefOf(res, k)).ToList();
            // Link targets in the part's markups are resolved against its own new page refs before
            // they are inserted.
            ResolveLinkPages(res.Markups, refs, 0);
            // Each part goes after every page already present, with its markups, scales, layers
            // and then its OCR text.
            store.InsertPages(store.Pages.Count, refs, res.Markups, res.Scales, res.Layers);
            store.AddOcr(FileOcr(res, 0, int.MaxValue));
            firsts.Add(refs.FirstOrDefault()?.Uid);
        }

        // `own` is copied before `SetBookmarks` replaces the list; it goes only to the first
        // file's new bookmark, and later files get empty lists.
        if (bookmarks && parts.Count > 1)
        {
            var own = store.Bookmarks.ToList();
            store.SetBookmarks(parts.Select((p, i) => new Bookmark(Model.Markups.NewId(), Path.GetFileNameWithoutExtension(p.Name), firsts[i],
                i == 0 ? own : new List<Bookmark>())).ToList());
        }
        // One rebuild after all parts are in, rather than one per part.
        await RebuildView(true, null);
        Notice(parts.Count > 1
            ? $"Combined {parts.Count} files: {store.Pages.Count} pages. Save it to keep it."
            : parts[0].Name + " converted: save it to keep it");
    }

    /// <summary>Converts each file that is not a PDF to one saved next to it, then opens the first.</summary>
    public async Task ConvertFiles(List<string> files)
    {
        var done = new List<string>();
        var failed = new List<string>();
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            // Only files that are not PDFs and whose kind is known are converted; the rest are
            // skipped without being counted.
            if (ExtOf(f) != "pdf" && KindOf(f) != null)
            {
                Hint($"Converting {i + 1} of {files.Count}: {Path.GetFileName(f)}…");
                // A failing file adds its message to `failed` and the loop goes on with the next
                // file.
                try
                {
                    var pdf = await SourcePdf(f);
                    var dir = Path.GetDirectoryName(f);
                    var stem = Path.GetFileNameWithoutExtension(f);
                    var to = Path.Combine(dir, stem + ".pdf");
                    // Never overwrites: for stem "site", "site.pdf" is tried first, then "site
                    // (2).pdf", "site (3).pdf" and so on.
                    for (var n = 2; File.Exists(to); n++)
                        to = Path.Combine(dir, $"{stem} ({n}).pdf");
                    await File.WriteAllBytesAsync(to, pdf);
                    done.Add(to);
                }
                catch (Exception e) { failed.Add(e.Message); }
            }
        }
        Hint(Interaction.Hints.GetValueOrDefault(tools.Tool, ""));
        // Only the first PDF written is opened; the others are just saved.
        if (done.Count > 0) await OpenPath(done[0]);

        // Failures win the message, prefixed by the success count when some files did convert.
        if (failed.Count > 0)
            Notice((done.Count > 0 ? $"{done.Count} converted. " : "") + string.Join(" · ", failed));
        else if (done.Count > 0)
            Notice(done.Count == 1
                ? "Saved " + Path.GetFileName(done[0]) + " next to the original"
                : $"Converted {done.Count} files: each PDF saved next to its original");
        else
            Notice("Nothing to convert: those are PDFs already");
    }

    /// <summary>A new, unsaved tab for the document in `bytes`.</summary>
    private async Task<DocTab?> OpenBytesTab(byte[] bytes, string name)
    {
        try
        {
            var res = await engine.Open(bytes, true, true);
            // `Path` stays null because the document exists only in memory until saved.
            var tab = new DocTab
            {
                Name = name, Path = null, Result = res,
                Pages = res.Pages.Select(p => new ViewPage(p, res.DocId, p.Index, 0)).ToList(),
            };
            tabs.Add(tab);
            Show(tab);
            // The new tab starts out clean, so it is not flagged as changed until edited.
            store.MarkSaved("");
            SyncDirty(false);
            return tab;
        }
        catch (Exception e)
        {
            Notice("Could not make the document: " + e.Message);
            return null;
        }
    }

    public Review ReviewPanel => review;

    private void InitCompare()
    {
        // `review` must be created here before the handlers below use it.
        review = new Review(new ReviewHost(this));
        tools.Extra = review;
        // Only changes whose argument is null refresh the review's markups.
        store.Changed += live => { if (live == null) review.MarkupsChanged(); };
        viewer.ZoomChanged += _ => { if (review.Active) review.Layers(); };
    }

    private void ShowCompareTab(bool show)
    {
        if (show)
        {
            // The Compare tab is created once and reused; being in the "side" group, checking it
            // unchecks the other side tabs.
            if (!sideTabs.ContainsKey("compare"))
            {
                var r = new RadioButton { Content = "Compare", GroupName = "side", Padding = new Thickness(10, 7), Template = SideTabTemplate() };
                r.IsCheckedChanged += (_, _) => { if (r.IsChecked == true) ShowSideTab("compare"); };
                sideTabs["compare"] = r;
                SideTabs.Children.Add(r);
            }
            BtnPanel.IsChecked = true;
            sideTabs["compare"].IsChecked = true;
        }
        else if (sideTabs.Remove("compare", out var r))
        {
            SideTabs.Children.Remove(r);
            // If Compare was the open tab, the saved side tab is selected instead, or "props" when
            // that setting is missing or names no existing tab.
            if (sideTab == "compare")
                sideTabs[AppSettings.Get("pmk.sideTab") is { } t && sideTabs.ContainsKey(t) ? t : "props"].IsChecked = true;
        }
    }

    /// <summary>
    /// The extent of one revision as a revision cloud: a cloud round its box, or a cloudy polygon
    /// along its outline, in the cloud tool's style without fill. With a tag, a triangle just off
    /// the outline's corner carries the tag as text.
    /// </summary>
    private List<Markup> RevisionClouds(int page, Zalvidor.Compare.Change c, string comment, string? tag)
    {
        // Every markup from one call shares a single creation and modification time.
        var now = Iso.Now();
        // New markups go on the current layer, unless it is hidden or locked.
        var layer = store.Layer(tools.Layer);
        // A clone, so clearing its fill below leaves the tool's own style untouched; `Base` clones
        // it again per markup so no two markups share a style.
        var style = tools.StyleOf(MarkupType.Cloud).Clone();

        Markup Base(MarkupType type, List<Pt> pts, string cm) => new()
        {
            Id = Model.Markups.NewId(), Page = page, Type = type, Points = pts, Style = style.Clone(), Text = "",
            Comment = cm, Subject = "Revision change", Author = Author, Created = now, Modified = now,
            Layer = layer is { Hidden: not true, Locked: not true } ? layer.Name : null,
        };

        style.FillOpacity = null;
        style.Fill = null;

        // A rectangular change is a Cloud from its two box corners; any other change is its
        // outline as a polygon with a cloudy edge.
        Markup cloud = c.Rect
            ? Base(MarkupType.Cloud, [c.Box.Item1, c.Box.Item2], comment)
            : Base(MarkupType.Polygon, [.. c.Outline], comment);
        if (!c.Rect) cloud.Cloudy = 1;
        // Without a tag, or when the page is not in the viewer, only the cloud is returned.
        if (tag == null || page >= viewer.Pages.Count) return [cloud];

        // The tag sits in a triangle just off the outline's top-right corner on the page.
        var pv = viewer.Pages[page];
        // Outline points are mapped to view space and the one with the largest X minus Y wins: of
        // (10,50) and (40,20), giving -40 and 20, it picks (40,20).
        var corner = c.Outline.Select(pv.Info.Matrix.Apply).Aggregate((b, p) => p.X - p.Y > b.X - b.Y ? p : b);
        // Maps view coordinates back to page coordinates, so the triangle keeps its on-screen size
        // at any page scale.
        Pt At(double x, double y) => pv.Inv.Apply(new Pt(x, y));

        const double w = 22;
        // The triangle's centre sits 8 units plus half its width right of and above the corner:
        // corner (100,200) gives (119,181).
        double tx = corner.X + 8 + w / 2, ty = corner.Y - 8 - w / 2;
        // With w = 22 the vertices are 12.1 above centre and 13.2 either side at 9.9 below, an
        // upward triangle.
        var raise = Base(MarkupType.Polygon, [At(tx, ty - w * 0.55), At(tx + w * 0.6, ty + w * 0.45), At(tx - w * 0.6, ty + w * 0.45)],
            $"Revision {tag}");
        // The label box runs from 11 left and 5.5 above the centre to 11 right and 9.9 below, the
        // triangle's wider lower part.
        Markup label = Base(MarkupType.Text, [At(tx - w * 0.5, ty - w * 0.25), At(tx + w * 0.5, ty + w * 0.45)], "");
        label.Text = tag;
        // Replaces the cloud style `Base` gave it with the text tool's style, adjusted below.
        label.Style = tools.StyleOf(MarkupType.Text).Clone();
        // The number in the cloud's colour, small and centred, without fill or border.
        label.Style.Stroke = style.Stroke;
        label.Style.TextColor = style.Stroke;
        label.Style.Fill = null;
        label.Style.Border = false;
        label.Style.FontSize = 8;
        label.Style.Align = TextAlign.Center;
        label.Style.Opacity = 1;
        label.Style.Tight = true;
        return [cloud, raise, label];
    }

    /// <summary>The current document again, with markups added (and some removed), and fonts always.</summary>
    private async Task SaveCopyWith(List<Markup> extra, string suffix, IReadOnlyCollection<string> without, string? to = null)
    {
        // The tab is captured once, so a tab switch during the awaits does not change what is
        // saved.
        var tab = shown;
        if (tab == null) return;
        try
        {
            // A caller that passes a path skips the dialog.
            if (to == null)
            {
                var dlg = new Ui.SaveFileDialog
                {
                    FileName = Path.GetFileNameWithoutExtension(tab.Name) + suffix + ".pdf",
                    Filter = "PDF files (*.pdf)|*.pdf", DefaultExt = ".pdf",
                };
                if (dlg.ShowDialog(this) != true) return;
                to = dlg.FileName;
            }
            // Checked before saving and again after the awaited save, since the target can become
            // unwritable meanwhile.
            if (!FreeToWrite(to, "copy")) return;

            var request = SaveRequestOf(tab);
            // Markups whose ids are in `without` are dropped, then `extra` is appended.
            request.Markups = [.. request.Markups.Where(m => !without.Contains(m.Id)), .. extra];
            _ = store.Markups.ToList();
            request.Fonts = UsedFonts(out _);

            var bytes = await engine.Save(tab.Result!.DocId, request);
            if (!FreeToWrite(to, "copy")) return;
            await WriteFile(to, bytes);
            Notice("Saved " + Path.GetFileName(to));
        }
        catch (Exception e) { Notice("Saving the copy failed: " + e.Message); }
    }

    /// <summary>The sheet number of each page in `list`, read from its text, with the page's label.</summary>
    private async Task<List<Zalvidor.Compare.SheetKey>> SheetKeys(List<EarlierRef> list, string what)
    {
        // Page infos for all pages come in one call; text is then fetched per page, and `infos[i]`
        // lines up with `list[i]`.
        var infos = await engine.PageInfos(list.Select(p => (p.Src, p.Index, p.Rotate)).ToList());
        var keys = new List<Zalvidor.Compare.SheetKey>();
        for (var i = 0; i < list.Count; i++)
        {
            Hint($"Reading the sheet numbers of {what}… {i + 1} / {list.Count}");
            keys.Add(new Zalvidor.Compare.SheetKey(Zalvidor.Compare.RevisionCompare.SheetNumberOf(
                Zalvidor.Compare.RevisionCompare.WordsOf(await engine.Text(list[i].Src, list[i].Index)), infos[i]), list[i].Label));
        }
        return keys;
    }

    /// <summary>
    /// Which of `pages` of this revision is compared with which of `earlier`, and the earlier pages
    /// nothing is compared with. One page falls back to the earlier page at its own position; a whole
    /// set matches by sheet number, and the match can be changed before the comparison runs.
    /// </summary>
    /// <summary>The shown document's pages, as the comparison refers to them.</summary>
    List<EarlierRef>? SourceList => shown is null ? null : [.. store.Pages.Select(p => new EarlierRef(p.Src, p.Index, p.Rotate, p.Label ?? ""))];

    private async Task<(List<SheetPlan> Plans, List<EarlierPage> Extras)?> PlanSheets(
        List<EarlierRef> earlier, string earlierName, List<int> pages)
    {
        // Both revisions are read first, so the match can show each page's sheet number.
        var mine = await SheetKeys(pages.Select(i => SourceList![i]).ToList(), "this revision");
        var theirs = await SheetKeys(earlier, earlierName);
        // `pairs[i]` is an index into `earlier`, or null for a page with no match.
        var pairs = Zalvidor.Compare.RevisionCompare.PairSheets(mine, theirs, pages.Count != 1);
        // A single unmatched page falls back to the same position: page index 2 pairs with earlier
        // index 2 when `earlier` has at least 3 pages.
        if (pages.Count == 1 && pairs[0] == null && pages[0] < earlier.Count) pairs[0] = pages[0];

        // Only a set of several pages shows the matching dialog; a single page uses the pairing as
        // it stands.
        if (pages.Count > 1)
        {
            var opts = new Options(this, "Match the sheets", "Compare") { Body = { MaxWidth = 560 } };
            opts.Note("Each sheet of this revision is compared with the sheet of " + earlierName + " beside it, " +
                      "found by its sheet number. Change any that are wrong; a new sheet has none.");
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
            var drops = new List<ComboBox>();
            for (var i = 0; i < pages.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var label = new TextBlock
                {
                    Text = $"{SheetName(mine[i], pages[i])} (page {pages[i] + 1})", VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 1, 10, 1),
                };
                var drop = opts.Named($"p{i}", new ComboBox
                {
                    Margin = new Thickness(0, 1, 0, 1), HorizontalAlignment = HorizontalAlignment.Stretch,
                    Items = { new ComboBoxItem { Content = "New sheet", Tag = "" } },
                });
                for (var j = 0; j < theirs.Count; j++)
                    drop.Items.Add(new ComboBoxItem { Content = SheetName(theirs[j], j), Tag = j.ToString() });
                // Item 0 is "New sheet", so earlier sheet j sits at item j + 1 and carries j as
                // its tag.
                drop.SelectedIndex = pairs[i] is { } at ? at + 1 : 0;
                Grid.SetRow(label, i);
                Grid.SetRow(drop, i);
                Grid.SetColumn(drop, 1);
                grid.Children.Add(label);
                grid.Children.Add(drop);
                drops.Add(drop);
            }
            opts.Body.Children.Add(new ScrollViewer { Content = grid, MaxHeight = 420, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
            // Cancelling returns null, so no comparison runs.
            if (!opts.Ask()) return null;
            for (var i = 0; i < pages.Count; i++)
                pairs[i] = drops[i].SelectedItem is ComboBoxItem { Tag: string s } && s.Length > 0 ? int.Parse(s) : null;
        }

        // Earlier sheets that no page was paired with are returned as extras.
        var used = pairs.OfType<int>().ToHashSet();
        var plans = pages.Select((p, i) => new SheetPlan(p, SheetName(mine[i], p), pairs[i] is { } j ? new EarlierPage(earlier[j].Src, earlier[j].Index, SheetName(theirs[j], j)) : null)).ToList();
        var brought = Enumerable.Range(0, theirs.Count).Where(j => !used.Contains(j))
            .Select(j => new EarlierPage(earlier[j].Src, earlier[j].Index, SheetName(theirs[j], j))).ToList();
        return (plans, brought);
    }

    /// <summary>
    /// With a path given, the suffix is unused and the copy carries the document's own markups
    /// unchanged.
    /// </summary>
    public Task ScriptSaveCopy(string to) => SaveCopyWith([], "-copy", [], to);

    public PageViewer View => viewer;

    public DateTimeOffset? FirstPageAt { get; private set; }

    public EngineClient Engine => engine;

    public string PerfText
    {
        get
        {
            // Refreshes the process figures so the memory size read below is current; sizes are
            // shown in whole MiB by integer division by 1048576.
            self.Refresh();
            return $"{engine.Pool.Threads} render threads · base {baseCount} (last {lastBaseMs:F0} ms) · sharp {detailCount} (last {lastDetailMs:F0} ms) · tiles {viewer.TileBytes / 1048576L} MB · " +
                   $"memory {self.PrivateMemorySize64 / 1048576L} MB (managed {GC.GetTotalMemory(false) / 1048576L} MB)";
        }
    }

    public void Hint(string text) => StatusHint.Text = text;

    public string HintText => StatusHint.Text ?? "";

    public DocTab? ShownTab => shown;
}
