/*
 * Builds the Export and Flatten dialogs, the eyedropper that picks a colour from the rendered
 * view, and the layout of the two tab groups. Export and Flatten each fill an Options dialog,
 * remember its choices under a key, validate the page text, ask for a destination and then hand
 * off to ExportTo or FlattenTo. The eyedropper is set as ColorField's view picker.
 * PickColorFromView lays a pick surface over ViewHost, reads pixels through SampleAt and HexOf,
 * and completes a TaskCompletionSource when a colour is picked or Esc is pressed. InitGroups
 * creates the second group's viewer, NormalizePanes keeps both groups non-empty with a valid tab
 * shown, and LayOutPanes places the cells in the Panes grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Zalvidor.Engine;
using Zalvidor.Model;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    // ---- Export: choose the format first, then what it should contain -------------
    public async Task Export()
    {
        // With no document shown there is nothing to export, so it returns before any dialog
        // opens.
        if (shown == null) return;
        var dlg = new Options(this, "Export", "Export…");
        var row = dlg.Row();
        // One format at a time, as a radio group.
        var pics = dlg.Radio("Pictures", "fmt", true, row);
        var word = dlg.Radio("Word", "fmt", false, row);
        var ppt = dlg.Radio("PowerPoint", "fmt", false, row);
        var xls = dlg.Radio("Excel", "fmt", false, row);

        var picRow = dlg.Row();
        // The "pic" group is separate from "fmt", so the PNG/JPEG choice survives switching
        // formats.
        var png = dlg.Radio("PNG (sharp lines)", "pic", true, picRow);
        var jpg = dlg.Radio("JPEG (smaller, for scans)", "pic", false, picRow);

        var wordBox = new StackPanel();
        dlg.Body.Children.Add(wordBox);
        var exact = dlg.Radio("Exact pages: each page as a picture (looks like the PDF; text not editable)", "word", true, wordBox);
        var editable = dlg.Radio("Editable text: Microsoft Word converts the PDF (layout approximate)", "word", false, wordBox);
        // Off Windows the editable route is disabled, and the tooltip is set to show even on the
        // disabled radio so the reason stays readable.
        if (!OperatingSystem.IsWindows())
        {
            editable.IsEnabled = false;
            editable.Tip("Needs Microsoft Word on Windows");
            ToolTip.SetShowOnDisabled(editable, true);
        }
        var pptNote = dlg.Note("A slide per page, each page as a picture.");
        var xlsNote = dlg.Note("A sheet per page: its text in rows and columns as it sits on the page (tables and schedules come out as cells).");

        var dpiRow = dlg.Row();
        // The starting value is 150, and the number is clamped again to 36..LeftMax once the
        // dialog closes.
        var dpi = new NumberBox(36, LeftMax, 1, null, true) { Number = 150, Width = 100, Margin = new Thickness(6, 0) };
        dpiRow.Children.Add(new TextBlock { Text = "Resolution", VerticalAlignment = VerticalAlignment.Center });
        dpiRow.Children.Add(dpi);
        dpiRow.Children.Add(new TextBlock { Text = "dpi", VerticalAlignment = VerticalAlignment.Center });

        // pagesOf parses the page text and returns null when it can't, which the Valid check below
        // relies on.
        var (pagesOf, all) = PageChoice(dlg);
        var marks = new CheckBox
        {
            Content = "Include the markups" + (store.Markups.Any(m => !store.IsVisible(m)) ? " (hidden ones are left out)" : ""),
            IsChecked = true, Margin = new Thickness(0, 6, 0, 0),
        };
        dlg.Body.Children.Add(marks);

        // Relay reruns on every change of these radios. The explicit call after Remember sets the
        // initial visibility from whatever state the dialog starts in, restored or default.
        foreach (var rb in new[] { pics!, word!, ppt!, xls!, editable! }) rb.IsCheckedChanged += (_, _) => Relay();
        dlg.Remember("export",
            ("pictures", pics), ("word", word), ("powerpoint", ppt), ("excel", xls),
            ("png", png), ("jpeg", jpg), ("exact", exact), ("editable", editable), ("dpi", dpi), ("marks", marks));
        Relay();

        dlg.Valid = () =>
        {
            // Unparsable page text is refused with an example of the expected form.
            if (pagesOf() != null) return true;
            MessageBox.Show(dlg, "Pages: e.g. 1-3, 5", "Export", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        };
        // A local function, so it can be wired up above its declaration. Only the options for the
        // checked format show, and resolution applies only to Pictures and PowerPoint.
        void Relay()
        {
            picRow.IsVisible = pics.IsChecked == true;
            wordBox.IsVisible = word.IsChecked == true;
            pptNote.IsVisible = ppt.IsChecked == true;
            xlsNote.IsVisible = xls.IsChecked == true;
            dpiRow.IsVisible = pics.IsChecked == true || ppt.IsChecked == true;
        }
        if (dlg.ShowDialog() != true) return;

        // "excel" is the fallback when no other format is checked. These strings are what
        // ExportOfficeAsync receives.
        var fmt = (pics.IsChecked == true ? "pictures"
                : word.IsChecked == true ? (editable.IsChecked == true ? "word-editable" : "word")
                : ppt.IsChecked == true ? "powerpoint" : "excel");
        // A missing number falls back to 150, and the value is then forced into 36..LeftMax: for
        // example, 20 becomes 36.
        var dpi2 = Math.Max(36, Math.Min(LeftMax, dpi.Number ?? 150));

        string file;
        // Pictures go into a folder, one file per page, and every other format goes to a single
        // file.
        if (fmt == "pictures")
        {
            var f = new Ui.OpenFolderDialog { Title = "Folder for the page pictures" };
            if (f.ShowDialog(this) != true) return;
            file = f.FolderName;
        }
        else
        {
            // Both Word variants produce a .docx, and anything else here is Excel.
            var (ext, filter) = fmt is "word" or "word-editable" ? ("docx", "Word documents (*.docx)|*.docx")
                              : fmt == "powerpoint" ? ("pptx", "Presentations (*.pptx)|*.pptx")
                              : ("xlsx", "Workbooks (*.xlsx)|*.xlsx");
            var sd = new Ui.SaveFileDialog { FileName = BaseName + "." + ext, Filter = filter, DefaultExt = "." + ext };
            if (sd.ShowDialog(this) != true) return;
            file = sd.FileName;
        }
        // The page list is parsed again at this point; it already passed the Valid check before
        // the dialog closed.
        await ExportTo(fmt, pagesOf(), marks.IsChecked == true, dpi2, png.IsChecked == true, file);
    }

    public async Task ExportTo(string fmt, IReadOnlyList<int> pages, bool withMarkups, double dpi, bool png, string to)
    {
        // Notice runs only after the export finishes; if ExportOfficeAsync throws, no notice is
        // shown.
        await ExportOfficeAsync(pages, to, dpi, fmt, png, withMarkups);
        Notice("Exported to " + to);
    }

    public async Task Flatten()
    {
        // Like Export, this does nothing without a shown document.
        if (shown == null) return;
        var dlg = new Options(this, "Flatten", "Save copy…");
        dlg.Note("Saves a copy with the markups burnt into the pages: in the copy they can't be edited, moved or deleted, in any app. This document stays as it is.");
        var (pagesOf, all) = PageChoice(dlg);
        // Computed once, when the dialog opens; the "leave hidden out" box is shown only if some
        // markup is hidden.
        var hiddenAny = store.Markups.Any(m => !store.IsVisible(m));
        var shownOnly = new CheckBox
        {
            Content = "Leave hidden markups out", IsChecked = true, Margin = new Thickness(0, 6, 0, 0), IsVisible = hiddenAny,
        };
        dlg.Body.Children.Add(shownOnly);
        dlg.Remember("flatten", ("shownOnly", shownOnly));
        dlg.Valid = () =>
        {
            if (pagesOf() != null) return true;
            MessageBox.Show(dlg, "Pages: e.g. 1-3, 5", "Flatten", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        };
        if (dlg.ShowDialog() != true) return;
        var sd = new Ui.SaveFileDialog { FileName = BaseName + "-flattened.pdf", Filter = "PDF files (*.pdf)|*.pdf", DefaultExt = ".pdf" };
        if (sd.ShowDialog(this) != true) return;
        // A null page list stands for all pages. shownOnly is true only when hidden markups exist
        // and the box is checked, so a remembered ticked box has no effect on a document with none
        // hidden.
        await FlattenTo(all.IsChecked == true ? null : pagesOf(), hiddenAny && shownOnly.IsChecked == true, sd.FileName);
    }

    public async Task FlattenTo(IReadOnlyList<int> pages, bool shownOnly, string to)
    {
        await FlattenAsync(pages, to, shownOnly);
        Notice("Saved a copy with the markups burnt in: " + to);
    }

    // ---- Eyedropper: reads the actual pixels of the drawing, not the page data ------
    // The view's lines are rasters, so the page's own colours are often not what
    // you see. So we sample the rendered bitmap under the pointer.
    void InitEyedropper()
    {
        // The colour field calls PickColorFromView whenever it wants a colour taken from the
        // drawing.
        ColorField.ViewPicker = PickColorFromView;
    }

    /// The 11x11 screen pixels around the pointer, read back from the bitmaps the pages
    /// are drawn with, so it is what you see on the document.
    /// null when no page is there.
    Bitmap? SampleAt(Point at)
    {
        var page = viewer.PageAt(at);
        if (page == null) return null;
        // If the point can't be translated into page coordinates, no sample is taken.
        if (viewer.Viewport.TranslatePoint(at, page) is not { } inPage) return null;
        // The sharp overlay shows on top: it is exact where it has the region, the base picture under it elsewhere.
        Bitmap src; int px, py;
        // The detail overlay answers only where it has rendered that region, giving its bitmap and
        // pixel coordinates; otherwise the base picture is used by scaling.
        if (page.Detail.PixelAt(page.TranslatePoint(inPage, page.Detail) ?? inPage) is { } sharp)
            (src, px, py) = sharp;
        else if (page.Base.Source is Bitmap photo && page.Bounds.Width > 0)
        {
            src = photo;
            // The position is scaled from page units to bitmap pixels: on a page 600 wide with a
            // photo 1200 pixels wide, X 150 gives px 300.
            px = (int)Math.Floor(inPage.X / page.Bounds.Width * photo.PixelSize.Width);
            py = (int)Math.Floor(inPage.Y / page.Bounds.Height * photo.PixelSize.Height);
        }
        else return null;

        // A 11x11 window, flattened over white: a single pixel can be one
        // antialiased fringe.
        var buf = new byte[11 * 11 * 4];
        // Starting all bytes at 255 makes any part of the window that falls off the bitmap edge
        // opaque white.
        for (var i = 0; i < buf.Length; i++) buf[i] = 255;
        // The 11-pixel window spans px-5 to px+5 and is clipped to the bitmap: with px 2, x0 is 0
        // and x1 is 8.
        var x0 = Math.Max(0, px - 5);
        var y0 = Math.Max(0, py - 5);
        var x1 = Math.Min(src.PixelSize.Width, px + 6);
        var y1 = Math.Min(src.PixelSize.Height, py + 6);
        // The block may come back straight or premultiplied; Bgra says which.
        var premul = true;
        if (x1 > x0 && y1 > y0)
        {
            var (block, pm) = BitmapBytes.Bgra(src, new Avalonia.PixelRect(x0, y0, x1 - x0, y1 - y0));
            premul = pm;
            for (var y = y0; y < y1; y++)
                Array.Copy(block, (y - y0) * (x1 - x0) * 4, buf, ((y - (py - 5)) * 11 + (x0 - (px - 5))) * 4, (x1 - x0) * 4);
        }
        // Put it onto white, straight BGRA: what the eye sees.
        for (var i = 0; i < buf.Length; i += 4)
        {
            var a = buf[i + 3];
            // Compositing over white adds 255-a to the colour, and straight values are first
            // multiplied by alpha. Example: straight black at alpha 128 gives 0+127, a mid grey.
            for (var k = 0; k < 3; k++) buf[i + k] = (byte)Math.Min(255, (premul ? buf[i + k] : buf[i + k] * a / 255) + 255 - a);
            buf[i + 3] = 255;
        }
        return BitmapBytes.Make(buf, 11, 11);
    }

    private static string HexOf(Bitmap b)
    {
        // The pixel at (5,5) is the centre of the 11x11 sample. Its bytes are BGRA, so the hex is
        // written red, green, blue from indices 2, 1, 0.
        var (px, _) = BitmapBytes.Bgra(b, new Avalonia.PixelRect(5, 5, 1, 1));
        return $"#{px[2]:x2}{px[1]:x2}{px[0]:x2}";
    }

    /// <summary>
    /// Lets the user click the drawing to pick its colour, with a loupe under the pointer.
    /// A scripted request reads the colour at its page point at once.
    /// </summary>
    public Task<string?> PickColorFromView()
    {
        // A scripted request is used up at once and sampled immediately, with no overlay or user
        // click.
        if (ScriptedColorAt is { } at) // asked, not picked?
        {
            ScriptedColorAt = null;
            return Task.FromResult(SampleAt(viewer.ToViewport(viewer.Pages[at.Page], at.Point)) is { } s ? HexOf(s) : null);
        }
        var tcs = new TaskCompletionSource<string?>();
        // The almost invisible alpha-1 background makes the whole canvas receive pointer input; a
        // fully transparent area would let clicks fall through.
        var pick = new Canvas { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) };
        pick.Cursor = new Cursor(StandardCursorType.Cross);
        pick.Focusable = true;
        // 88 pixels show the 11-pixel sample at 8x, and disabling interpolation keeps each pixel a
        // sharp block.
        var mag = new global::Avalonia.Controls.Image { Width = 88, Height = 88, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(mag, BitmapInterpolationMode.None);
        var sw = new Border { Width = 14, Height = 14, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 6, 0) };
        var label = new TextBlock { FontFamily = Ui.Res.Mono, VerticalAlignment = VerticalAlignment.Center };
        var loupe = new Border
        {
            IsVisible = false, IsHitTestVisible = false, Padding = new Thickness(4),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
            Background = Ui.Res.Panel, BorderBrush = Ui.Res.Line,
            Child = new StackPanel
            {
                Children =
                {
                    new Grid
                    {
                        Children =
                        {
                            mag,
                            // The 11x11 window is centred on the sample, so the centre of the loupe marks it.
                            new Border { Width = 9, Height = 9, BorderBrush = Brushes.Red, BorderThickness = new Thickness(1) },
                        },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0),
                        Children = { sw, label },
                    },
                },
            },
        };
        pick.Children.Add(loupe);
        ViewHost.Children.Add(pick);
        pick.ZIndex = 56;
        Hint("Click the drawing to pick its colour · wheel scrolls, Ctrl+wheel zooms, middle button pans · Esc cancels");

        // The pick surface covers the viewer, so it passes scrolling, zooming and
        // middle-button panning on to it.
        Point? panFrom = null; double sl = 0, st = 0;
        // Removes the overlay and completes the task. TrySetResult makes a second call harmless,
        // for example Esc after a click.
        void Done(string? hex)
        {
            ViewHost.Children.Remove(pick);
            tcs.TrySetResult(hex);
        }
        pick.KeyDown += (_, e) => { if (e.Key == Key.Escape) { Done(null); e.Handled = true; } };
        pick.PointerWheelChanged += (_, e) =>
        {
            e.Handled = true;
            // Ctrl+wheel zooms around the pointer by 1.25 per notch, so a notch down (Delta.Y -1)
            // gives 0.8x. A plain wheel scrolls 80 units per notch.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                viewer.SetZoom(viewer.Zoom * Math.Pow(1.25, e.Delta.Y), e.GetPosition(pick));
            else
                viewer.Viewport.ScrollToVerticalOffset(viewer.Viewport.VerticalOffset - 80 * e.Delta.Y);
        };
        pick.PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(pick);
            // Only the middle button starts a pan; other buttons pick on release.
            if (!p.Properties.IsMiddleButtonPressed) return;
            e.Handled = true; // without it the viewer behind the overlay would get a press at release
            panFrom = p.Position;
            (sl, st) = (viewer.Viewport.Offset.X, viewer.Viewport.Offset.Y);
        };
        pick.PointerMoved += (_, e) =>
        {
            // While panning, pointer travel is scaled by extent over host size: with an extent of
            // 3000 and a host 1000 wide, a 10-pixel drag scrolls 30.
            if (panFrom is { } from)
            {
                var p = e.GetPosition(pick);
                viewer.Viewport.ScrollTo(
                    sl - (ViewHost.Bounds.Width > 0 ? (p.X - from.X) * viewer.Viewport.Extent.Width / ViewHost.Bounds.Width : 0),
                    st - (ViewHost.Bounds.Height > 0 ? (p.Y - from.Y) * viewer.Viewport.Extent.Height / ViewHost.Bounds.Height : 0));
                return;
            }
            var sample = SampleAt(e.GetPosition(viewer.Viewport));
            sw.Background = sample == null ? Brushes.Transparent : new SolidColorBrush(Color.Parse(HexOf(sample)));
            label.Text = sample == null ? "no drawing here" : HexOf(sample);
            mag.Source = sample;
            // The pattern always matches, so only the width check decides whether the loupe is
            // positioned.
            if (e.GetPosition(ViewHost) is var p2 && ViewHost.Bounds.Width > 0)
            {
                loupe.IsVisible = sample != null;
                // Below-right of the pointer, flipped to stay in the host.
                Canvas.SetLeft(loupe, Math.Min(p2.X + 18, Math.Max(0, ViewHost.Bounds.Width - loupe.Bounds.Width - 4)));
                Canvas.SetTop(loupe, Math.Min(p2.Y + 18, Math.Max(0, ViewHost.Bounds.Height - loupe.Bounds.Height - 4)));
            }
        };
        pick.PointerReleased += (_, e) =>
        {
            // Releasing the middle button only ends a pan; releasing any other button picks the
            // colour under the pointer, or null off the drawing.
            if (e.InitialPressMouseButton == MouseButton.Middle) { panFrom = null; return; }
            var sample = SampleAt(e.GetPosition(viewer.Viewport));
            Done(sample == null ? null : HexOf(sample));
        };
        // Leaving the surface clears the loupe and ends any pan in progress, but the pick itself
        // stays open.
        pick.PointerExited += (_, _) => { loupe.IsVisible = false; mag.Source = null; sw.Background = Brushes.Transparent; label.Text = "…"; panFrom = null; };
        // Focus is needed for Esc to reach the KeyDown handler.
        pick.Loaded += (_, _) => pick.Focus();
        return tcs.Task;
    }

    void InitGroups()
    {
        // A separate viewer shows the other group's current tab.
        paneViewer = new PageViewer(engine, "G");
        OtherTabsBar.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Panel { Height = TabRowH, Children = { OtherTabs } },
        };
        OtherCell.Children.Add(OtherTabsBar.Dock(Dock.Top));
        OtherCell.Children.Add(new Border { Child = paneViewer, BorderBrush = Res.Line, BorderThickness = new Thickness(0) });
        Panes.Children.Add(OtherCell);
        Panes.Children.Add(PanesSplit);

        // A PageViewer does not follow the MainWindow transform, so paint the other group's markups itself.
        paneViewer.LayoutChanged += DrawOtherMarkups;
        // Clicking a page in the other group is what makes IT the one you edit.
        paneViewer.Viewport.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (otherShown is not { } o) return;
            e.Handled = true;
            Show(o);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// With no split, every tab counts as being in the active pane.
    /// </summary>
    bool InActivePane(DocTab t) => split == SplitWay.None || t.Pane == activePane;

    void NormalizePanes() // after any change to the set of open tabs
    {
        if (split == SplitWay.None) return;
        // If either group has no tabs left, the split collapses into one view.
        if (!tabs.Any(t => t.Pane != activePane) || !tabs.Any(t => t.Pane == activePane)) { MergeGroups(false); return; }
        // The other group must show one of its own open tabs; if its shown tab was closed or moved
        // to the active pane, the first remaining tab of that group takes its place.
        if (otherShown == null || !tabs.Contains(otherShown) || otherShown.Pane == activePane)
        {
            otherShown = tabs.First(t => t.Pane != activePane);
            ShowOther();
        }
    }

    void LayOutPanes()
    {
        Panes.RowDefinitions.Clear();
        Panes.ColumnDefinitions.Clear();
        var two = split != SplitWay.None;
        OtherCell.IsVisible = PanesSplit.IsVisible = two;
        // The single-view case must not leave a star column lying around: everything
        // goes back to the one cell.
        if (!two)
        {
            foreach (var c in new Control[] { ActiveCell, OtherCell, PanesSplit })
            { Grid.SetColumn(c, 0); Grid.SetRow(c, 0); }
            return;
        }
        // Cells 0 and 2 flank the splitter at 1; with activePane 1 the active group sits in cell 2
        // and the other in cell 0.
        var a = activePane == 0 ? 0 : 2; // the active group takes the first one's cell
        var o = 2 - a;
        if (split == SplitWay.Vertical)
        {
            // Two equal star columns with a 5-pixel splitter column between them.
            Panes.ColumnDefinitions = new ColumnDefinitions("*,5,*");
            Grid.SetRow(ActiveCell, 0); Grid.SetRow(OtherCell, 0); Grid.SetRow(PanesSplit, 0);
            Grid.SetColumn(ActiveCell, a); Grid.SetColumn(OtherCell, o); Grid.SetColumn(PanesSplit, 1);
            PanesSplit.ResizeDirection = GridResizeDirection.Columns;
        }
        else
        {
            Panes.RowDefinitions = new RowDefinitions("*,5,*");
            Grid.SetColumn(ActiveCell, 0); Grid.SetColumn(OtherCell, 0); Grid.SetColumn(PanesSplit, 0);
            Grid.SetRow(ActiveCell, a); Grid.SetRow(OtherCell, o); Grid.SetRow(PanesSplit, 1);
            PanesSplit.ResizeDirection = GridResizeDirection.Rows;
        }
    }
}
