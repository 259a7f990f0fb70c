/*
 * Small helper classes that each hold the state one MainWindow handler or menu action needs, so
 * handlers are bound to instance methods. The side-tab classes switch and restyle the side panel
 * tabs, and two markup helpers match a markup by Id or assign a held markup onto another. PageMenu
 * keeps the right-clicked page, point and on-page markups, and its actions forward to the window's
 * tools, store and viewer. The signature picker classes share one list of saved pictures and a
 * chosen id, and they save and rebuild that list after every add or remove.
 */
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
    private sealed class SideTabSwitch
    {
        public string id; public RadioButton button; public MainWindow owner;
        /// <summary>
        /// Checking one tab also unchecks the previous one and raises this event, so only the
        /// checked case switches tabs.
        /// </summary>
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs c) { if (button.IsChecked == true) { owner.ShowSideTab(id); } }
    }

    private sealed class SideTabLook
    {
        public RadioButton rb; public Border frame; public ContentPresenter presenter;
        /// <summary>
        /// The checked tab gets an accent border and semi-bold text, and a disabled tab is dimmed
        /// to 45% opacity whether or not it is checked.
        /// </summary>
        internal void Refresh() { var on = rb.IsChecked == true; frame.BorderBrush = on ? Res.Accent : Brushes.Transparent; presenter.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal; frame.Opacity = rb.IsEffectivelyEnabled ? 1 : 0.45; }
        /// <summary>
        /// Only checked and enabled changes restyle the tab; every other property change is
        /// ignored.
        /// </summary>
        internal void OnPropertyChanged(object a, AvaloniaPropertyChangedEventArgs e) { if (e.Property == ToggleButton.IsCheckedProperty || e.Property == InputElement.IsEffectivelyEnabledProperty) Refresh(); }
    }

    private sealed class SameMarkup
    {
        public Markup markup;
        /// <summary>
        /// Only Ids are compared, so an edited copy of the same markup still matches.
        /// </summary>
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
        /// A markup on another page never counts. On this page it counts when its layer is not
        /// found or its Hidden flag is anything but true, so a null flag still counts as shown.
        /// </summary>
        internal bool Visible(Markup x) { if (x.Page == pv.Info.Index) { var l = owner.store.Layer(x.Layer); return l == null || l.Hidden != true; } return false; }
        /// <summary>
        /// Items are appended in call order, so the menu's order follows the order of Add calls;
        /// off shows the item disabled.
        /// </summary>
        internal MenuItem Add(string label, Action act, string keys = "", bool off = false) { var it = new MenuItem { Header = label, InputGesture = MenuKeys(keys), IsEnabled = !off }; it.Click += (_, _) => act(); menu.Items.Add(it); return it; }
        internal void Separate() { menu.Items.Add(new Separator()); }
        /// <summary>
        /// Copy runs before the delete so the selection still exists when it is copied.
        /// </summary>
        internal void Cut() { owner.tools.Copy(); owner.tools.DeleteSelection(); }
        internal void Paste() { owner.tools.PasteAt(at, false); }
        internal void PasteKeeping() { owner.tools.PasteAt(at, true); }
        internal void RemoveArrow() { owner.tools.RemovePickedArrow(); }
        /// <summary>
        /// Locked is set to null rather than false to clear the lock.
        /// </summary>
        internal void Unlock() { owner.store.UpdateMany(owner.store.SelectedIds, x => x.Locked = null, true); }
        internal void Lock() { owner.store.UpdateMany(owner.store.SelectedIds, x => x.Locked = true, true); }
        /// <summary>
        /// The panel is opened first and the "props" tab is then checked; the indexer throws if
        /// sideTabs has no such key.
        /// </summary>
        internal void ShowProperties() { owner.BtnPanel.IsChecked = true; owner.sideTabs["props"].IsChecked = true; }
        internal void Deselect() { owner.store.Select(null); }
        internal void PasteOnBlank() { owner.tools.PasteAt(at, false); }
        internal void PasteOnBlankKeeping() { owner.tools.PasteAt(at, true); }
        /// <summary>
        /// The tool switches to select first, and then the selection is replaced by the Ids in
        /// onPage.
        /// </summary>
        internal void SelectAllOnPage() { owner.tools.SetTool("select"); owner.store.SetSelection(onPage.Select(x => x.Id).ToList()); }
        internal void SelectTool() { owner.tools.SetTool("select"); }
        internal void PanTool() { owner.tools.SetTool("pan"); }
        /// <summary>
        /// The factors 1.25 and 0.8 are reciprocals, so zooming in then out returns to the start,
        /// e.g. 1.0 becomes 1.25 and then 1.0 again.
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
        /// <summary>
        /// chosen holds either a saved picture's Id or the literal "new", which stands for the
        /// drawing on the pad.
        /// </summary>
        public StackPanel list; public List<SavedPicture> sigs; public string chosen; public MainWindow owner; public SignaturePad pad; public Options dialog;

        internal void Rebuild()
        {
            // One NewPictureChoice is made per rebuild, and every entry reaches this picker
            // through it.
            var fresh = new NewPictureChoice { owner = this };
            list.Children.Clear();
            foreach (var x in sigs.ToList())
            {
                var entry = new PictureEntry { choice = fresh, picture = x };
                var pick = new PictureChoice { entry = entry };
                // All radios share the group "pick", so checking one clears the rest; the one
                // whose Id equals chosen starts checked.
                pick.rb = new RadioButton { GroupName = "pick", IsChecked = x.Id == chosen, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
                var gone = UiExt.Cls(new Button { Content = "✕", Padding = new Thickness(6, 0), Margin = new Thickness(8, 0, 0, 0) }, "secondary").Tip("Remove it");
                gone.Click += entry.Remove;
                pick.rb.Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new Border { Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Child = new Image { Source = FromDataUrl(x.Url), Height = 40, MaxWidth = 160 } }, new TextBlock { Text = x.Name, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, gone } };
                pick.rb.IsCheckedChanged += pick.OnChecked;
                list.Children.Add(pick.rb);
            }
            // The "new" option is always added last, below all saved pictures.
            fresh.nw = new RadioButton { GroupName = "pick", IsChecked = chosen == "new", Content = "New: the one drawn below", Margin = new Thickness(0, 2, 0, 6) };
            fresh.nw.IsCheckedChanged += fresh.OnChecked;
            list.Children.Add(fresh.nw);
        }

        internal void StartNew() { chosen = "new"; Rebuild(); }
        internal void ClearPad(object a, Avalonia.Interactivity.RoutedEventArgs b) { pad.Clear(); }
        /// <summary>
        /// The name is the file name without its extension, cut to 60 characters. A failed read
        /// happens before sigs is touched and only shows a notice.
        /// </summary>
        internal void Become(string path) { try { var fresh = new SavedPicture(Model.Markups.NewId(), Path.GetFileNameWithoutExtension(path) is { Length: > 60 } nm ? nm[..60] : Path.GetFileNameWithoutExtension(path), PictureUrl(File.ReadAllBytes(path))); sigs.Add(fresh); owner.SaveSignatures(sigs); chosen = fresh.Id; Rebuild(); } catch { owner.Notice("Could not read that picture"); } }
        /// <summary>
        /// The file is used only when the dialog returns true.
        /// </summary>
        internal void AddPicture(object? a, Avalonia.Interactivity.RoutedEventArgs b) { var pick = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp" }; if (pick.ShowDialog(dialog) == true) Become(pick.FileName); }
        internal bool IsChosen(SavedPicture y) { return y.Id == chosen; }
    }

    private sealed class NewPictureChoice
    {
        public RadioButton nw; public MainWindow.SignaturePicker owner;
        /// <summary>
        /// Only chosen is set here, with no rebuild, because the radio already shows the state.
        /// </summary>
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs b) { if (nw.IsChecked == true) owner.chosen = "new"; }
    }

    private sealed class PictureEntry
    {
        public SavedPicture picture; public MainWindow.NewPictureChoice choice;
        /// <summary>
        /// The list is saved right after the removal. If the removed picture was chosen, the first
        /// remaining picture becomes chosen, or "new" when none remain; for example, removing B
        /// from [A, B] with B chosen picks A.
        /// </summary>
        internal void Remove(object a, Avalonia.Interactivity.RoutedEventArgs b) { choice.owner.sigs.Remove(picture); choice.owner.owner.SaveSignatures(choice.owner.sigs); if (choice.owner.chosen == picture.Id) choice.owner.chosen = choice.owner.sigs.FirstOrDefault()?.Id ?? "new"; choice.owner.Rebuild(); }
    }

    private sealed class PictureChoice
    {
        public RadioButton rb; public MainWindow.PictureEntry entry;
        /// <summary>
        /// Only the checked case updates chosen; the matching uncheck event from the old radio
        /// changes nothing.
        /// </summary>
        internal void OnChecked(object a, Avalonia.Interactivity.RoutedEventArgs b) { if (rb.IsChecked == true) entry.choice.owner.chosen = entry.picture.Id; }
    }
}
