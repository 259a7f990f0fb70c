using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Input;
using Avalonia.Styling;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    private async System.Threading.Tasks.Task SyncTextEdits()
    {
        if (shown is not { } tab)
        {
            return;
        }

        // The stored text edits by source page; only pages whose edits changed since last shown
        // are handed to the engine.
        var keyed = store.TextEdits
            .GroupBy(edit => $"{edit.Src}:{edit.Index}")
            .ToDictionary(g => g.Key, g => g.Select(EngineEdit).ToList());
        var selected = new Dictionary<int, Dictionary<int, List<Zalvidor.Engine.TextEdit>>>();
        // The union includes keys that are only in shownTextEdits, whose edits have all been
        // removed. These get an empty list, so the engine clears that page. ToList takes a
        // snapshot because shownTextEdits changes inside the loop.
        foreach (var tk in keyed.Keys.Concat(shownTextEdits.Keys).Distinct().ToList())
        {
            var edits = keyed.GetValueOrDefault(tk) ?? [];
            var want = Json.Write(edits);
            // The serialized edits are the comparison. A key with nothing shown counts as "[]", so
            // a page with no edits and nothing shown is skipped.
            if ((shownTextEdits.GetValueOrDefault(tk) ?? "[]") == want)
            {
                continue;
            }

            // The key is "src:index" as built above. For example, "3:12" gives source 3, page 12.
            var parts = tk.Split(':');
            var src = int.Parse(parts[0]);
            var page = int.Parse(parts[1]);
            // Sources outside this tab are skipped without updating shownTextEdits, so they still
            // differ and are sent when a tab holding them is shown.
            if (src != tab.Result.DocId && !tab.Sources.Contains(src))
            {
                continue;
            }

            // Only pages with edits keep an entry. A missing entry already means "[]".
            if (edits.Count > 0)
            {
                shownTextEdits[tk] = want;
            }
            else
            {
                shownTextEdits.Remove(tk);
            }

            // The cached page text is dropped so it is read again with the new edits.
            pageTexts.Remove(tk);
            // This gets or creates the page map for the source.
            var pages = selected.TryGetValue(src, out var p) ? p : selected[src] = [];
            pages[page] = edits;
        }

        // The replacement fonts the edits use, handed over once per source document.
        foreach (var (src, pages) in selected)
        {
            // Only fonts with bytes in editFontBytes are sent. Others are left out.
            var fonts = pages.Values.SelectMany(x => x)
                .Select(x => x.Font).OfType<string>().Distinct()
                .Where(editFontBytes.ContainsKey)
                .ToDictionary(ps => ps, ps => editFontBytes[ps]);
            // Sources are sent one at a time. On an error the pages are still marked changed
            // below.
            var err = await engine.SetTextEditsOf(src, pages, fonts);
            if (err is not null)
            {
                Notice($"The page's text edits could not be shown: {err}");
            }

            foreach (var page in pages.Keys)
            {
                SourceChanged(src, page);
            }
        }
    }

    // ---- text editing by dragging: the outline follows the drag, the file changes on end ---- //

    // The text under the drag's first point is a move candidate: its editable run is loaded so
    // the bounds match what the edit will move.
    private void ShowMoveOutline()
    {
        // The outline stays hidden until the run's info has loaded, or once the page is gone.
        if (moving?.Info is not { } t || moving.Page >= viewer.Pages.Count)
        {
            textMoveOutline.IsVisible = false;
            return;
        }

        var box = OnLayer(moving.Page, t.Box, moving.D.X, moving.D.Y);
        // The outline is 2 units larger than the text on each side. A 100x12 box at (50,30) gives
        // 104x16 at (48,28).
        Place(textMoveOutline, new Rect(box.X - 2, box.Y - 2, box.Width + 4, box.Height + 4));
        textMoveOutline.IsVisible = true;
    }

    // The evolving drag; nothing is stored until it ends, and undo is Ctrl+Z.
    public bool TextMove(int page, TextMovePhase phase, Zalvidor.Model.Pt d)
    {
        if (phase == TextMovePhase.Start)
        {
            moving = null;
            // No drag starts while edit mode is off or the PDF text editor is open.
            if (!TextEditMode || pdfTextEditing is not null)
            {
                return false;
            }

            var text = TextOf(page);
            // The tolerance of 2 / zoom keeps a fixed on-screen distance. At zoom 2 it is 1 page
            // unit.
            var hit = text is null ? -1 : TextGeom.CharAt(text, d, 2 / viewer.Zoom);
            if (hit < 0)
            {
                return false;
            }

            // Keyed on the run, so an abandoned node's late load dies with it.
            var node = new TextMoving { Page = page, D = new Model.Pt(0, 0), Run = EditableRun(page, hit, true) };
            moving = node;
            // This runs on the UI context. The moving == node check drops a load whose drag was
            // replaced by a later Start or already ended.
            node.Run.ContinueWith(r =>
            {
                if (moving == node && r.Result is PdfTextRun { } run)
                {
                    node.Info = run.Info;
                    ShowMoveOutline();
                }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
            return true;
        }

        if (moving is not { } m)
        {
            return false;
        }

        if (phase == TextMovePhase.Move)
        {
            m.D = d;
            ShowMoveOutline();
            return true;
        }

        // The drag state is cleared before the write is queued, so a new Start cannot pick up this
        // one.
        moving = null;
        textMoveOutline.IsVisible = false;
        // A drag shorter than 1e-3 counts as a click and writes nothing, but it still reports as
        // handled.
        if (phase == TextMovePhase.Cancel || Math.Sqrt((m.D.X * m.D.X) + (m.D.Y * m.D.Y)) < 1e-3)
        {
            return true;
        }

        // Behind the previous write.
        pdfTextWrites = pdfTextWrites.ContinueWith(_ => FinishTextMove(m),
            System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
        return true;
    }

    // The move as one edit: the line's runs keep their places relative to each other.
    /// <summary>An earlier move of a run (none when null) plus the drag.</summary>
    static double[] Moved(double[]? move, Pt d) => [(move?.ElementAtOrDefault(0) ?? 0) + d.X, (move?.ElementAtOrDefault(1) ?? 0) + d.Y];

    private async System.Threading.Tasks.Task FinishTextMove(TextMoving m)
    {
        try
        {
            var loaded = await m.Run; // already awaited for the outline, so it is the same task
            if (loaded is string say)
            {
                Notice($"Not moved. {say}");
                LastTextOutcome = TextOutcome.Failed;
                return;
            }

            var line = ((PdfTextRun)loaded).Line;
            var lead = line.First;
            // If the page left the store while loading, nothing is written and the outcome is left
            // as it was.
            if (m.Page >= store.Pages.Count)
            {
                return;
            }

            // Only whole lines move whole: a piece of a longer line is left alone.
            if (!lead.Whole)
            {
                Notice($"Only a whole piece of text can be moved: \"{lead.Text}\" is part of a longer line of text");
                LastTextOutcome = TextOutcome.Failed;
                return;
            }

            var pr = store.Pages[m.Page];
            // The new offset adds the drag to any earlier move of the run. Move (5,0) plus a drag
            // of (3,-2) gives (8,-2).
            var lines = new List<(TextEditRef, string?)> { (new TextEditRef(pr.Src, pr.Index, lead.Op, lead.From, lead.To, lead.Text, lead.EditFont, Moved(lead.Move, m.D)), lead.Original) };

            // The line's other runs follow the lead: one undo step, all or nothing.
            lines.AddRange(line.Rest.Where(p => p.Text.Length > 0).Select(p =>
                (new TextEditRef(pr.Src, pr.Index, p.Op, 0, p.Count, p.Text, p.Font, Moved(p.Move, m.D)), p.Original)));
            // The replacement fonts the moved runs use.
            var fonts = lines.Select(x => x.Item1.Font).OfType<string>()
                .Distinct()
                .Where(editFontBytes.ContainsKey)
                .ToDictionary(ps => ps, ps => editFontBytes[ps]);
            var error = await ApplyTextEdits(lines, fonts.Count > 0 ? fonts : null);
            if (error is not null)
            {
                Notice($"The text could not be moved: {error}");
                LastTextOutcome = TextOutcome.Failed;
                return;
            }

            Notice("Moved in the PDF (Ctrl+Z undoes it)");
            LastTextOutcome = TextOutcome.Edited;
        }
        catch (Exception ex)
        {
            Notice($"The text could not be moved: {ex.Message}");
            LastTextOutcome = TextOutcome.Failed;
        }
    }

    // ---- scripted editing (selftest) ---- //

    // Opens the text editor over the PDF text hit (like clicking it), reports the box it gives
    // the text.
    public async System.Threading.Tasks.Task<string> ScriptEditOpen()
    {
        if (ScriptHitEnds() is not (var page, var a, _) || TextOf(page) is not { } text)
        {
            return "no match";
        }

        // With infinite tolerance the nearest character is taken, however far the point is.
        await EditPdfTextAt(page, TextGeom.CharAt(text, a, double.PositiveInfinity));
        return pdfTextEditing is { } e
            ? $"editing \"{e.Item2[0].Info.Text}\" ({e.Item2[0].Line.Rest.Count + 1} piece(s)) size {e.Item2[0].Info.Size:0.##} font {e.Item2[0].Info.Font} box {pdfTextInput.Width:0}x{pdfTextInput.Height:0} at {pdfTextInput.FontSize:0.#}px"
            : "not editable: " + HintText;
    }

    // Opens the editor over chars chars from the hit and commits value; an empty value only
    // reports the lines.
    public async System.Threading.Tasks.Task<string> ScriptEditRange(int chars, string value)
    {
        if (ScriptHitEnds() is not (var page, var a, _) || TextOf(page) is not { } text)
        {
            return "no match";
        }

        var ia = TextGeom.CharAt(text, a, double.PositiveInfinity);
        // The range runs from the hit over chars characters.
        await EditPdfTextIn(page, ia, ia + chars);
        if (pdfTextEditing is not { } e)
        {
            return "not editable: " + HintText;
        }

        var before = string.Join(" | ", e.Item2.Select(l => l.Info.Text));
        if (value.Length == 0)
        {
            return $"open: {e.Item2.Count} line(s) \"{before}\" box {pdfTextInput.Width:0}x{pdfTextInput.Height:0}";
        }

        // A literal backslash-n in the script becomes a line break.
        pdfTextInput.Text = value.Replace("\\n", "\n");
        await ClosePdfTextEditor(true);
        // e was captured before closing, so it still describes the lines that were opened.
        return $"{LastTextOutcome}: {e.Item2.Count} line(s) \"{before}\" ({HintText})";
    }

    // Replaces the hit's whole line with value through the real editor; after it, LastTextOutcome holds the verdict.
    public async System.Threading.Tasks.Task<string> ScriptEditHit(string value)
    {
        if (ScriptHitEnds() is not (var page, var a, _) || TextOf(page) is not { } text)
        {
            return "no match";
        }

        await EditPdfTextAt(page, TextGeom.CharAt(text, a, double.PositiveInfinity));
        if (pdfTextEditing is not { } e)
        {
            return "not editable: " + HintText;
        }

        var before = e.Item2[0].Info.Text;
        pdfTextInput.Text = value;
        await ClosePdfTextEditor(true);
        return $"{LastTextOutcome}: \"{before}\" → \"{value}\" ({HintText})";
    }

    // Drags the hit's whole line by dx,dy page points through the move-drag; after it, LastTextOutcome holds the verdict.
    public async System.Threading.Tasks.Task<string> ScriptMoveHit(double dx, double dy)
    {
        if (ScriptHitEnds() is not (var page, var a, _))
        {
            return "no match";
        }

        if (!TextMove(page, TextMovePhase.Start, a))
        {
            return "not on text (Edit mode off?)";
        }

        // The Move offset is the drag's total offset from its start, not a step. End ignores its
        // own point and writes the offset stored by Move, so (0,0) there is only a placeholder.
        TextMove(page, TextMovePhase.Move, new Model.Pt(dx, dy));
        TextMove(page, TextMovePhase.End, new Model.Pt(0, 0));
        // This waits for FinishTextMove and any write queued before it. If the offset is under
        // 1e-3, nothing is written and LastTextOutcome still holds the previous verdict.
        await pdfTextWrites;
        return $"{LastTextOutcome} ({HintText})";
    }

    public Zalvidor.Desktop.Ui.Interaction Tools => tools;

    public void SetSnap(bool markups, bool on)
    {
        foreach (var w in windows)
        {
            if (markups)
            {
                w.SnapMarkups = on;
            }
            else
            {
                w.SnapContent = on;
            }

            w.ShowSnap();
        }

        Zalvidor.Desktop.Ui.AppSettings.Set(markups ? SnapMarkupsKey : SnapContentKey, on ? "1" : "0");
    }

    public string? Author { get; set; }

    public string StampTitle => PropertiesPanel.StampTitle;

    #region Initialisation

    private void InitTools()
    {
        tools = new Zalvidor.Desktop.Ui.Interaction(viewer, store, this);
        // After the tools: a tunnelling press meets the handlers added last first, so a Hand or
        // Space drag pans the view and never reaches the tool.
        Zalvidor.Desktop.Viewer.Pan.Attach(viewer);
        InitDynamicInput();
        PropertiesPanel.LoadToolStyles(tools);
        Avalonia.Controls.ScrollViewer.SetVerticalScrollBarVisibility(editor, Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden);
        foreach (var state in new[] { ":pointerover", ":focus" })
        {
            // This targets the TextBox template's inner border on hover and focus, so the editor
            // keeps EditorBack and EditorLine instead of the theme's state look.
            var style = new Avalonia.Styling.Style(x => x.OfType<Avalonia.Controls.TextBox>().Class(state).Template().OfType<Avalonia.Controls.Border>()
                .Name("PART_BorderElement"));
            style.Setters.Add(new Avalonia.Styling.Setter(Avalonia.Controls.Border.BackgroundProperty, EditorBack));
            style.Setters.Add(new Avalonia.Styling.Setter(Avalonia.Controls.Border.BorderBrushProperty, EditorLine));
            style.Setters.Add(new Avalonia.Styling.Setter(Avalonia.Controls.Border.BorderThicknessProperty, new Avalonia.Thickness(1)));
            editor.Styles.Add(style);
        }

        editorLayer.Children.Add(editor);
        ViewHost.Children.Add(editorLayer);
        // Losing focus commits the edit.
        editor.LostFocus += (_, _) => CloseTextEditor(true);
        // Tunnel routing lets the window act on Escape and Ctrl+Enter before the TextBox does.
        // Both commit rather than discard.
        editor.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                CloseTextEditor(true);
                // Escape also ends the current tool's action unless the tool is select.
                if (tools.Tool != "select")
                {
                    tools.Escape();
                }

                viewer.Viewport.Focus();
            }
            else if (e.Key == Avalonia.Input.Key.Enter && ModsOf(e).HasFlag(Avalonia.Input.KeyModifiers.Control))
            {
                e.Handled = true;
                CloseTextEditor(true);
                viewer.Viewport.Focus();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        viewer.Viewport.ScrollChanged += (_, e) =>
        {
            // scrolling moves the page away from the open editor: commit and close it
            if (editingId is not null && (e.OffsetDelta.X != 0 || e.OffsetDelta.Y != 0))
            {
                CloseTextEditor(true);
            }
        };
        // Space release is caught at the window in the tunnel, so tools hear it even when a child
        // handles the key.
        AddHandler(Avalonia.Input.InputElement.KeyUpEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Space)
            {
                tools.SpaceUp();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        try
        {
            var u = Environment.UserName;
            // An empty user name or a failure to read it leaves Author unchanged.
            Author = !string.IsNullOrEmpty(u) ? u : Author;
        }
        catch
        {
        }
    }

    /// <summary>Dynamic input: once a line's first point is down, a box beside the pointer shows the
    /// length (in the scale's units) and the angle it would have; typing a length, Tab, an angle, and
    /// Enter places the end there.</summary>
    private void InitDynamicInput()
    {
        Avalonia.Controls.TextBox Field(string tip) => new Avalonia.Controls.TextBox { Width = 90, MinWidth = 0, FontSize = 12 }.Tip(tip);
        var len = Field("Length, in the scale's units (Tab: angle)");
        var ang = Field("Angle in degrees, counterclockwise from the right");
        var box = new Avalonia.Controls.Border
        {
            IsVisible = false, Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(4),
            Child = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4, Children = { len, ang } }
        };
        editorLayer.Children.Add(box);
        void Apply(bool finish) => tools.TypedLine(NumberBox.Parse(len.Text), NumberBox.Parse(ang.Text), finish);
        tools.ShowDyn = (page, a, b, at) =>
        {
            // The live values stand as placeholders, so what is typed replaces them.
            var m = viewer.Pages[page].Info.Matrix;
            var d = m.Apply(b) - m.Apply(a);
            len.PlaceholderText = Model.Measure.FmtLength((b - a).Length, store.ScaleAt(page, a));
            ang.PlaceholderText = (Math.Atan2(-d.Y, d.X) * 180 / Math.PI).ToString("F1", Inv) + "°";
            var p = viewer.Viewport.TranslatePoint(at, editorLayer) ?? at;
            Avalonia.Controls.Canvas.SetLeft(box, p.X + 16);
            Avalonia.Controls.Canvas.SetTop(box, p.Y + 16);
            if (box.IsVisible) return;
            len.Text = ang.Text = "";
            box.IsVisible = true;
            len.Focus();
        };
        tools.HideDyn = () =>
        {
            if (!box.IsVisible) return;
            var typing = box.IsKeyboardFocusWithin;
            box.IsVisible = false;
            if (typing) viewer.Viewport.Focus();
        };
        foreach (var t in new[] { len, ang })
        {
            t.TextChanged += (_, _) => { if (box.IsVisible) Apply(false); };
            t.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Enter) Apply(true);
                else if (e.Key == Key.Escape) tools.Escape();
                else if (e.Key == Key.Tab) (t == len ? ang : len).Focus();
                else return;
                e.Handled = true;
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }
    }

    #endregion

    public void ScriptKey(string name)
    {
        // The name is matched case-insensitively, and an unknown name throws.
        var k = Enum.Parse<Avalonia.Input.Key>(name, true);

        // In-place text closes its editor on enter or escape.
        if (editingId is not null && (k == Avalonia.Input.Key.Enter || k == Avalonia.Input.Key.Escape))
        {
            CloseTextEditor(true);
            return;
        }

        tools.Key(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = k, Source = viewer.Viewport });
    }

    public void ScriptType(string text)
    {
        if (editingId is not null)
        {
            // This replaces the whole text without input events, unlike ScriptTyped.
            editor.Text = text.Replace("\\n", "\n");
        }
    }

    // Types through the TextBox's own input path, same as a real typed char.
    public void ScriptTyped(string text)
    {
        if (editingId is null)
        {
            return;
        }

        foreach (var ch in text)
        {
            editor.RaiseEvent(new Avalonia.Input.TextInputEventArgs
            {
                RoutedEvent = Avalonia.Input.InputElement.TextInputEvent,
                Text = ch.ToString()
            });
        }
    }

    public void Redraw(int page)
    {
        if (page < 0 || page >= viewer.Pages.Count)
        {
            return;
        }

        var dpr = Dpr;

        // The overlay is drawn last, so it lies over the header, footer and text layer.
        viewer.Pages[page].Tools.Draw(
            viewer.Zoom,
            dc =>
            {
                DrawHeaderFooter(page, dc);
                DrawTextLayer(page, dc);
                tools.DrawOverlay(page, dc, dpr);
            });
    }

    private void DrawToolLayers(int? page = null)
    {
        // Tools do not exist before InitTools. A null page redraws every page.
        if (tools is null)
        {
            return;
        }

        for (var p = 0; p < viewer.Pages.Count; p++)
        {
            if (!page.HasValue || page.GetValueOrDefault() == p)
            {
                Redraw(p);
            }
        }
    }

    public void Notice(string text)
    {
        Hint(text);
    }

    public void Coords(int page, Model.Pt? p)
    {
        if (p is not { } pt)
        {
            return;
        }

        var s = store.ScaleAt(page, pt);
        var v = Model.Measure.ViewportAt(store.Markups, page, pt);

        // Page numbers are shown 1-based. Values are scaled to the page's unit with two decimals
        // and always a '.' separator.
        StatusCoords.Text = $"p{page + 1}  x {((pt.X * s.UnitsPerPoint).ToString("F2", System.Globalization.CultureInfo.InvariantCulture))}  y {((pt.Y * s.UnitsPerPoint).ToString("F2", System.Globalization.CultureInfo.InvariantCulture))} {ShortUnit(s.Unit)}  ·  {(v != null ? (v.Text.Length > 0 ? v.Text : "Viewport") + " " : "")}{s.Label}";
    }

    public void ToolChanged(string tool)
    {
        // Open editors close before the ribbon marks the new tool.
        tableEditor?.Close();

        if (editingId is not null)
        {
            CloseTextEditor(true);
        }

        ribbon.MarkTool(tool);

        if (tool != "textselect" && textSel is not null)
        {
            SetTextSel(null);
        }
        else if (tool == "textselect")
        {
            // The hover probe reads the PDF text of the page under the pointer: faulting the
            // page's neighbours in when the tool starts hides that on-demand load.
            var here = viewer.CurrentPage();
            // The current page and the one on each side are loaded.
            for (var nb = here - 1; nb <= here + 1; nb++)
            {
                if (nb >= 0)
                {
                    TextOf(nb);
                }
            }
        }

        props?.Sync();
        chestPanel?.Render();
    }

    public Zalvidor.Model.PageScale ScaleAt(int page, Zalvidor.Model.Pt p) => store.ScaleAt(page, p);

    public (int W, int H)? ImageSize(string id) => store.Images.TryGetValue(id, out var img) ? (img.W, img.H) : null;

    public Zalvidor.Markups.Snap? Snap(int page, Zalvidor.Model.Pt p, double tol, string? exclude, (Zalvidor.Model.Pt, Zalvidor.Model.Pt)? line)
    {
        // The content and markup segments near a point.
        List<double> Around(Zalvidor.Model.Pt at)
        {
            var segments = new List<double>();
            if (SnapContent)
            {
                ContentIndex(page)?.Near(at, tol, segments);
            }

            if (SnapMarkups)
            {
                foreach (var markup in store.Markups)
                {
                    if (markup.Page != page || markup.Id == exclude || !store.IsVisible(markup))
                    {
                        continue;
                    }

                    var box = Zalvidor.Model.Markups.Bbox(Zalvidor.Model.Markups.AllPoints(markup));
                    // The bounding box grown by tol is a cheap reject before the markup's segments
                    // are collected.
                    if (at.X < box.X0 - tol || at.X > box.X1 + tol || at.Y < box.Y0 - tol || at.Y > box.Y1 + tol)
                    {
                        continue;
                    }

                    Zalvidor.Markups.Snapping.MarkupSegments(markup, segments);
                }
            }

            return segments;
        }

        var near = Around(p);
        if (line is { } l)
        {
            // On a line, segments near both the point and the line's second end are searched.
            return Zalvidor.Markups.Snapping.FindOnLine(p, l.Item1, l.Item2, tol, near, Around(l.Item2));
        }

        if (near.Count <= 0)
        {
            return null;
        }

        return Zalvidor.Markups.Snapping.Find(p, tol, near, null);
    }

    /// <summary>Reads the page's own line work once and keeps it indexed for content snapping; a failed
    /// read leaves the page without content snapping.</summary>
    private async System.Threading.Tasks.Task ReadGeometry(int page, PageRef pr, string key)
    {
        try { geometry[key] = new Zalvidor.Markups.Snapping.SegmentIndex(await engine.Geometry(pr.Src, pr.Index)); }
        catch { }
    }

    private Zalvidor.Markups.Snapping.SegmentIndex? ContentIndex(int page)
    {
        if (page >= store.Pages.Count)
        {
            return null;
        }

        var pr = store.Pages[page];
        var key = $"{pr.Src}:{pr.Index}";
        if (!geometry.TryGetValue(key, out var index))
        {
            // A null entry marks a read in progress, so later calls start no second read. They get
            // null, meaning no content snapping, until ReadGeometry stores the index.
            geometry[key] = null; // being read: one page, one read
            _ = ReadGeometry(page, pr, key);
        }

        return index;
    }

    public System.Threading.Tasks.Task<(string, int, int)?> PickImage()
    {
        var dialog = new Zalvidor.Desktop.Ui.OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp;*.tif;*.tiff|All files|*.*" };
        if (dialog.ShowDialog(this) != true)
        {
            return System.Threading.Tasks.Task.FromResult<(string, int, int)?>(null);
        }

        try
        {
            // Any failure to read or decode the file gives a notice and no image.
            return System.Threading.Tasks.Task.FromResult<(string, int, int)?>(ImageFrom(System.IO.File.ReadAllBytes(dialog.FileName)));
        }
        catch
        {
            Notice("Could not read that image");
            return System.Threading.Tasks.Task.FromResult<(string, int, int)?>(null);
        }
    }
}
