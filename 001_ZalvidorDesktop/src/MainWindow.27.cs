using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;
using OpenFileDialog = Zalvidor.Desktop.Ui.OpenFileDialog;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    private sealed partial class UnitPicker
    {
        internal bool HasScaleUnit(ValueTuple<LengthUnit, string> x) { return x.Item1 == s.Unit; }
        /// <summary>
        /// A new length unit resets precision to that unit's default decimals and picks the
        /// matching area unit. Units without a match get square metres.
        /// </summary>
        internal void OnLengthUnitChanged(object a, SelectionChangedEventArgs b) { var u = boe(); bof(u, Model.Measure.Decimals(u)); areaSel.SelectedIndex = boh(u switch { LengthUnit.Mm => AreaUnit.Mm, LengthUnit.Cm => AreaUnit.Cm, LengthUnit.In => AreaUnit.In, LengthUnit.Ft => AreaUnit.Ft, _ => AreaUnit.M }); boj(); }
        internal void OnPrecisionChanged(object a, SelectionChangedEventArgs b) { boj(); }
        internal void OnAreaUnitChanged(object a, SelectionChangedEventArgs b) { boj(); }
        internal PageScale WithUnits(PageScale x) { return Model.Measure.WithUnits(x, unit, prec, area); }
        internal bool HasUnit(ValueTuple<LengthUnit, string> x) { return x.Item1 == unit; }
    }

    private sealed class SideTabSwitch
    {
        public string id; public RadioButton button; public MainWindow owner;
        /// <summary>
        /// Acts only on the tab being checked, so a switch runs ShowSideTab once, not again for the
        /// tab being unchecked.
        /// </summary>
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs c) { if (button.IsChecked == true) { owner.ShowSideTab(id); } }
    }

    private sealed class SideTabLook
    {
        public RadioButton rb; public Border frame; public ContentPresenter presenter;
        /// <summary>
        /// Highlights the checked tab and dims disabled ones to 0.45.
        /// </summary>
        internal void Refresh() { var on = rb.IsChecked == true; frame.BorderBrush = on ? Res.Accent : Brushes.Transparent; presenter.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal; frame.Opacity = rb.IsEffectivelyEnabled ? 1 : 0.45; }
        internal void OnPropertyChanged(object a, AvaloniaPropertyChangedEventArgs e) { if (e.Property == ToggleButton.IsCheckedProperty || e.Property == InputElement.IsEffectivelyEnabledProperty) Refresh(); }
    }

    private sealed class SameMarkup
    {
        public Markup markup;
        internal bool Matches(Markup x) { return x.Id == markup.Id; }
    }

    private sealed class MarkupCopy
    {
        public Markup taken;
        internal void Apply(Markup x) { Model.Markups.Assign(x, taken); }
    }

    private sealed class PageMenu
    {
        public Zalvidor.Desktop.Viewer.PageView pv; public MainWindow owner; public ContextMenu menu; public Avalonia.Point at; public List<Markup> onPage;
        /// <summary>
        /// A markup on this page counts unless its layer exists and is hidden.
        /// </summary>
        internal bool Visible(Markup x) { if (x.Page == pv.Info.Index) { var l = owner.store.Layer(x.Layer); return l == null || l.Hidden != true; } return false; }
        internal MenuItem Add(string label, Action act, string keys = "", bool off = false) { var it = new MenuItem { Header = label, InputGesture = MenuKeys(keys), IsEnabled = !off }; it.Click += (_, _) => act(); menu.Items.Add(it); return it; }
        internal void Separate() { menu.Items.Add(new Separator()); }
        /// <summary>
        /// Copy runs before delete so the clipboard gets the selection before it is gone.
        /// </summary>
        internal void Cut() { owner.tools.Copy(); owner.tools.DeleteSelection(); }
        internal void Paste() { owner.tools.PasteAt(at, false); }
        internal void PasteKeeping() { owner.tools.PasteAt(at, true); }
        internal void RemoveArrow() { owner.tools.RemovePickedArrow(); }
        /// <summary>
        /// Unlocking clears the flag to null instead of setting false.
        /// </summary>
        internal void Unlock() { owner.store.UpdateMany(owner.store.SelectedIds, x => x.Locked = null, true); }
        internal void Lock() { owner.store.UpdateMany(owner.store.SelectedIds, x => x.Locked = true, true); }
        internal void ShowProperties() { owner.BtnPanel.IsChecked = true; ((ToggleButton)owner.sideTabs["props"]).IsChecked = true; }
        internal void Deselect() { owner.store.Select(null); }
        internal void PasteOnBlank() { owner.tools.PasteAt(at, false); }
        internal void PasteOnBlankKeeping() { owner.tools.PasteAt(at, true); }
        internal void SelectAllOnPage() { owner.tools.SetTool("select"); owner.store.SetSelection(onPage.Select(x => x.Id).ToList()); }
        internal void SelectTool() { owner.tools.SetTool("select"); }
        internal void PanTool() { owner.tools.SetTool("pan"); }
        /// <summary>
        /// 1.25 and 0.8 are reciprocals, so zooming in and then out returns to the same zoom.
        /// </summary>
        internal void ZoomIn() { owner.viewer.SetZoom(owner.viewer.Zoom * 1.25); }
        internal void ZoomOut() { owner.viewer.SetZoom(owner.viewer.Zoom * 0.8); }
    }

    private sealed class ArrangeStep
    {
        public StackMove move; public MainWindow.PageMenu menu;
        internal void Run() { menu.owner.ArrangeSelection(move); }
    }

    private sealed class SignaturePicker
    {
        public StackPanel list; public List<SavedPicture> sigs; public string chosen; public MainWindow owner; public SignaturePad pad; public Options dialog;

        /// <summary>
        /// All radios share the group "pick", so only one can be checked. The "new" option is
        /// always last. Iterating a copy keeps the loop independent of later changes to sigs.
        /// </summary>
        internal void Rebuild()
        {
            var fresh = new NewPictureChoice { owner = this };
            list.Children.Clear();
            foreach (var x in sigs.ToList())
            {
                var entry = new PictureEntry { choice = fresh, picture = x };
                var pick = new PictureChoice { entry = entry };
                pick.rb = new RadioButton { GroupName = "pick", IsChecked = x.Id == chosen, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
                var gone = UiExt.Cls(new Button { Content = "✕", Padding = new Thickness(6, 0), Margin = new Thickness(8, 0, 0, 0) }, "secondary").Tip("Remove it");
                gone.Click += entry.Remove;
                pick.rb.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new Border { Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Child = new Image { Source = FromDataUrl(x.Url), Height = 40, MaxWidth = 160 } }, new TextBlock { Text = x.Name, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, gone } };
                pick.rb.IsCheckedChanged += pick.OnChecked;
                list.Children.Add(pick.rb);
            }
            fresh.nw = new RadioButton { GroupName = "pick", IsChecked = chosen == "new", Content = "New: the one drawn below", Margin = new Thickness(0, 2, 0, 6) };
            fresh.nw.IsCheckedChanged += fresh.OnChecked;
            list.Children.Add(fresh.nw);
        }

        internal void StartNew() { chosen = "new"; Rebuild(); }
        internal void ClearPad(object a, Avalonia.Interactivity.RoutedEventArgs b) { pad.Clear(); }
        /// <summary>
        /// The name is the file name cut to 60 characters, and the new picture becomes the chosen
        /// one. Any read or encode failure only shows a notice.
        /// </summary>
        internal void Become(string path) { try { var fresh = new SavedPicture(Model.Markups.NewId(), Path.GetFileNameWithoutExtension(path) is { Length: > 60 } nm ? nm[..60] : Path.GetFileNameWithoutExtension(path), PictureUrl(File.ReadAllBytes(path))); sigs.Add(fresh); owner.SaveSignatures(sigs); chosen = fresh.Id; Rebuild(); } catch { owner.Notice("Could not read that picture"); } }
        internal void AddPicture(object? a, Avalonia.Interactivity.RoutedEventArgs b) { var pick = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp" }; if (pick.ShowDialog(dialog) == true) Become(pick.FileName); }
        internal bool IsChosen(SavedPicture y) { return y.Id == chosen; }
    }

    private sealed class NewPictureChoice
    {
        public RadioButton nw; public MainWindow.SignaturePicker owner;
        /// <summary>
        /// Unchecking is ignored; the newly checked radio sets the choice.
        /// </summary>
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs b) { if (nw.IsChecked == true) owner.chosen = "new"; }
    }

    private sealed class PictureEntry
    {
        public SavedPicture picture; public MainWindow.NewPictureChoice choice;
        /// <summary>
        /// Saves the shortened list first. If the removed picture was chosen, the choice falls back
        /// to the first remaining one, or "new" when none is left.
        /// </summary>
        internal void Remove(object a, Avalonia.Interactivity.RoutedEventArgs b) { choice.owner.sigs.Remove(picture); choice.owner.owner.SaveSignatures(choice.owner.sigs); if (choice.owner.chosen == picture.Id) choice.owner.chosen = choice.owner.sigs.FirstOrDefault()?.Id ?? "new"; choice.owner.Rebuild(); }
    }

    private sealed class PictureChoice
    {
        public RadioButton rb; public MainWindow.PictureEntry entry;
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs b) { if (rb.IsChecked == true) entry.choice.owner.chosen = entry.picture.Id; }
    }

    private sealed partial class CombineSheet
    {
        public Dictionary<CombineItem, CombineCard> cards; public List<CombineItem> list; public WrapPanel box; public TextBlock empty; public bool dragging; public Options dialog; public Control? ghost; public Canvas ghostLayer; public Avalonia.Point lastAt; public Avalonia.Point grab; public CombineItem? dragItem; public Grid area; public ScrollViewer scroller; public int edgeDir; public DispatcherTimer edgeTimer; public Avalonia.Point pressAt; public Task officeQueue; public SemaphoreSlim gate; public bool cancelled; public MainWindow owner; public bool open;

        /// <summary>
        /// Items that never got a card are skipped. Otherwise only the thumbnail and kind text are
        /// redone.
        /// </summary>
        internal void RefreshCard(CombineItem it) { if (!cards.TryGetValue(it, out var c)) return; c.Pic.Child = Thumb(it); c.Kind.Text = Group(it); }
        /// <summary>
        /// Cards slide from their old place to the new one. When slide is set, each card's position
        /// is recorded first. Existing cards are moved within box rather than removed and re-added.
        /// After UpdateLayout, each card gets a translate equal to old minus new, which then eases
        /// back to zero. Moves under half a pixel are skipped. An empty list shows only the
        /// placeholder. Earlier is disabled on the first card and Later on the last.
        /// </summary>
        internal void Layout(bool slide = false) { if (list.Count == 0) { box.Children.Clear(); box.Children.Add(empty); return; } box.Children.Remove(empty); var before = slide ? box.Children.OfType<Border>().ToDictionary(x => x, x => x.TranslatePoint(default, box) ?? default) : null; var cardsNow = list.Select(CardOf).ToList(); foreach (var x in box.Children.ToList().Except(cardsNow.Select(x => (Control)x.Root)).ToList()) box.Children.Remove(x); for (var k = 0; k < cardsNow.Count; k++) { var cd = cardsNow[k]; var at = box.Children.IndexOf(cd.Root); if (at < 0) box.Children.Insert(k, cd.Root); else if (at != k) box.Children.Move(at, k); cd.Earlier.IsEnabled = k > 0; cd.Later.IsEnabled = k < cardsNow.Count - 1; } if (before == null) return; box.UpdateLayout(); foreach (var cd in cardsNow) { if (!before.TryGetValue(cd.Root, out var p0)) continue; var now = cd.Root.Bounds.Position; var delta = p0 - now; if (Math.Abs(delta.X) < 0.5 && Math.Abs(delta.Y) < 0.5) continue; var tr = new TranslateTransform(delta.X, delta.Y); cd.Root.RenderTransform = tr; tr.Transitions = [new DoubleTransition { Property = TranslateTransform.XProperty, Duration = CardSlide, Easing = new CubicEaseOut() }, new DoubleTransition { Property = TranslateTransform.YProperty, Duration = CardSlide, Easing = new CubicEaseOut() }]; tr.X = 0; tr.Y = 0; } }
        /// <summary>
        /// Each item's card is built once and cached, so Layout can move the same control.
        /// </summary>
        internal CombineCard CardOf(CombineItem it) => cards.TryGetValue(it, out var c) ? c : cards[it] = Build(it);
        /// <summary>
        /// Swaps the item with its neighbour by the given step. An unknown item or a move past
        /// either end is ignored.
        /// </summary>
        internal void Nudge(CombineItem it, int by) { var i = list.IndexOf(it); var k = i + by; if (i < 0 || k < 0 || k >= list.Count) return; (list[i], list[k]) = (list[k], list[i]); Layout(true); }

        // The dragged card turns into a floating copy that follows the pointer,
        // and the stack scrolls at its own edge.
        internal void BeginDrag(Border root) { dragging = true; var sc = dialog.RenderScaling; var sz = root.Bounds.Size; var img = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Ceiling(sz.Width * sc)), Math.Max(1, (int)Math.Ceiling(sz.Height * sc))), new Vector(96 * sc, 96 * sc)); var tr = root.RenderTransform; root.RenderTransform = null; img.Render(root); root.RenderTransform = tr; ghost = new Border { Width = sz.Width, Height = sz.Height, CornerRadius = new CornerRadius(6), Opacity = 0.9, BoxShadow = BoxShadows.Parse("0 6 18 0 #55000000"), Child = new Image { Source = img, Width = sz.Width, Height = sz.Height } }; ghostLayer.Children.Add(ghost); root.Opacity = 0.35; ToolTip.SetIsOpen(root, false); ToolTip.SetServiceEnabled(box, false); }
        /// <summary>
        /// The ghost keeps the offset where the card was grabbed. Hovering over another card puts
        /// the dragged item at that card's index. The index is taken before removal, so dragging A
        /// over C in A,B,C gives B,C,A, and dragging C over A gives C,A,B. Within 32 px of the
        /// scroller's top or bottom, edge scrolling starts.
        /// </summary>
        internal void Track(Avalonia.Point at) { lastAt = at; if (ghost != null) { Canvas.SetLeft(ghost, at.X - grab.X); Canvas.SetTop(ghost, at.Y - grab.Y); } if (dragItem != null && area.TranslatePoint(at, box) is Avalonia.Point inBox && list.FirstOrDefault(x => !ReferenceEquals(x, dragItem) && cards.TryGetValue(x, out var c) && c.Root.Bounds.Contains(inBox)) is CombineItem other) { var k = list.IndexOf(other); list.Remove(dragItem); list.Insert(k, dragItem); Layout(true); } var h = scroller.Bounds.Height; edgeDir = at.Y < 32 ? -1 : at.Y > h - 32 ? 1 : 0; if (edgeDir != 0 && !edgeTimer.IsEnabled) edgeTimer.Start(); }
        /// <summary>
        /// Timer tick: scrolls 12 px toward the edge, clamped to 0..extent minus viewport. It stops
        /// once the drag ends, the pointer leaves the edge zone, or the limit is reached. Track
        /// runs again because the cards moved under a pointer that stayed still.
        /// </summary>
        internal void Scroll(object? a, EventArgs b) { if (!dragging || edgeDir == 0) { edgeTimer.Stop(); return; } var max = Math.Max(0.0, scroller.Extent.Height - scroller.Viewport.Height); var to = Math.Clamp(scroller.Offset.Y + edgeDir * 12, 0.0, max); if (to == scroller.Offset.Y) { edgeTimer.Stop(); return; } scroller.Offset = new Vector(scroller.Offset.X, to); Track(lastAt); }
        /// <summary>
        /// Does nothing unless a drag is in progress. The ghost's rendered bitmap is disposed here.
        /// Card opacity and the tooltips turned off in BeginDrag are restored.
        /// </summary>
        internal void EndDrag() { if (dragItem == null) return; var dropped = dragItem; dragItem = null; edgeTimer.Stop(); edgeDir = 0; if (ghost != null) { ghostLayer.Children.Remove(ghost); if (ghost is Border gb && gb.Child is Image gi && gi.Source is IDisposable g) g.Dispose(); ghost = null; } if (cards.TryGetValue(dropped, out var dc)) dc.Root.Opacity = 1; ToolTip.SetServiceEnabled(box, true); dragging = false; }
    }
}
