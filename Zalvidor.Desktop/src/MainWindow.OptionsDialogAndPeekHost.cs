/*
 * Builds small settings forms and runs them either as a modal window or from queued script
 * strings. Helper methods append labelled rows, radios, checks, notes, drop-downs and number boxes
 * to Body, registering controls by name so a script can address them. Remember binds ids to
 * controls and stores their string values as one JSON dictionary per form in AppSettings. Both the
 * OK handler and a scripted Ask run Valid before saving those values. PeekHost exposes the
 * window's viewer, engine, shown pages, markup drawing and link lookup through IPeekHost, and
 * ViewSpot holds a return point.
 */
namespace Zalvidor.Desktop;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Text.Json;

public partial class MainWindow : Window, IInteractionHost {
    /// <summary>
    /// A dialog with form rows.
    /// </summary>
    internal sealed partial class Options : DialogWindow {
        /// <summary>Replaces the form: control fills, with the buttons and a note pinned below it.</summary>
        public void Fill(Control fill, Control below, double w, double h) {
            ((Panel)Content!).Children.Clear();
            // Manual sizing is needed for the explicit Width and Height below to take effect
            // instead of the window shrinking to its content.
            CanResize = true; SizeToContent = SizeToContent.Manual;
            Width = w; Height = h; MinWidth = 520; MinHeight = 420;
            // Lifts any width cap on Body so it can stretch across the resizable window.
            Body.MaxWidth = double.PositiveInfinity;
            var grid = new DockPanel();
            // In a DockPanel earlier docked children claim their edge first, so the buttons sit
            // lowest, the note just above them and Body at the top. The fill is added last and
            // takes the remaining space.
            grid.Children.Add(buttons.Dock(Dock.Bottom));
            grid.Children.Add(below.Dock(Dock.Bottom));
            grid.Children.Add(Body.Dock(Dock.Top));
            grid.Children.Add(fill);
            Content = grid;
        }
        public RadioButton Radio(string text, string group, bool on = false, Panel? to = null) {
            var rb = new RadioButton { Content = text, GroupName = group, IsChecked = on, Margin = new Thickness(0, 3, 14, 3) };
            (to ?? Body).Children.Add(rb);
            return rb;
        }
        public StackPanel Row() {
            var h = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 4) };
            Body.Children.Add(h);
            return h;
        }
        public TextBlock Note(string t) {
            var n = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray,
                Margin = new Thickness(0, 2, 0, 8) };
            Body.Children.Add(n);
            return n;
        }
        public CheckBox Check(string text, bool on = false, Panel? to = null) {
            var cb = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 3, 0, 3) };
            (to ?? Body).Children.Add(cb);
            return cb;
        }
        /// <summary>Save the form's values between openings (per <paramref name="key"/>) and, if
        /// <paramref name="restore"/>, put the last ones back. The pairs are the ids and controls of one form;
        /// null rows are dropped.</summary>
        public void Remember(string key, bool restore, params (string Id, Control? El)[] els) {
            // The prefix keeps each form's saved values apart from other settings, e.g. key
            // "export" is stored under "pmk.dlg.export".
            rememberKey = $"pmk.dlg.{key}";
            // Calling Remember again replaces the earlier binding, so one dialog saves one form
            // only.
            remembered = (from e in els where e.El is not null select (e.Id, e.El!)).ToArray();
            if (!restore) return;
            Dictionary<string, string>? saved = null;
            // A missing setting parses as an empty dictionary. Malformed JSON is swallowed and
            // leaves saved null, so nothing is restored.
            try { saved = JsonSerializer.Deserialize<Dictionary<string, string>>(AppSettings.Get(rememberKey) ?? "{}"); } catch { }
            foreach (var (id, el) in remembered) {
                var v = saved?.GetValueOrDefault(id);
                // Disabled controls keep their current value rather than the saved one.
                if (v is not null && el.IsEnabled) SetField(el, v);
            }
        }
        /// <summary>Same, always restoring the saved values.</summary>
        public void Remember(string key, params (string Id, Control? El)[] els) => Remember(key, true, els);
        /// <summary>
        /// Does nothing if Remember was never called.
        /// </summary>
        private void KeepRemembered() {
            if (rememberKey is null) return;
            var d = new Dictionary<string, string>();
            foreach (var (id, el) in remembered) {
                var v = FieldValue(el);
                // Control types FieldValue does not know yield null and are left out of the saved
                // dictionary.
                if (v is not null) d[id] = v;
            }
            // The whole entry is rewritten, so ids no longer bound are dropped from storage.
            AppSettings.Set(rememberKey, JsonSerializer.Serialize(d));
        }
        /// <summary>A form row's value as the string SetField reads back
        /// (NumberBox formats roundtrip-exact, combos store the tag when present).</summary>
        internal static string? FieldValue(Control el) => el switch {
            TextBox t => t.Text ?? "",
            NumberBox n => n.Number?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            CheckBox c => c.IsChecked == true ? "1" : "0",
            RadioButton r => r.IsChecked == true ? "1" : "0",
            ComboBox b => b.SelectedItem is ComboBoxItem ci ? $"{ci.Tag ?? ci.Content}" : b.SelectedItem?.ToString(),
            ColorField pk => pk.Value,
            _ => null
        };
        private void SetField(Control el, string v) {
            switch (el) {
                case TextBox t: t.Text = v; break;
                case NumberBox n: n.Number = NumberBox.Parse(v); break;
                case CheckBox c: c.IsChecked = v == "1"; break;
                // A saved "0" never unchecks. The sibling whose saved value is "1" clears the
                // others through Pick.
                case RadioButton rb: if (v == "1") Pick(rb); break;
                case ComboBox cb: {
                    // Matches the same string FieldValue writes, Tag before Content. When nothing
                    // matches, the current selection stays.
                    var item = cb.Items.OfType<object?>().FirstOrDefault(x => x is ComboBoxItem ci
                        ? $"{ci.Tag ?? ci.Content}" == v : $"{x}" == v);
                    if (item is not null) cb.SelectedItem = item;
                    break;
                }
                // An empty saved color is skipped, so the control keeps its default.
                case ColorField pk: if (v.Length > 0) pk.Value = v; break;
            }
        }
        /// <summary>
        /// A second control under the same name replaces the first in the lookup.
        /// </summary>
        public T Named<T>(string name, T el) where T : Control { named[name] = el; return el; }
        /// <summary>A labelled drop-down row; the caller fills its items.</summary>
        public ComboBox ComboRow(string label, string name) {
            var row = Row();
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) });
            var box = Named(name, new ComboBox { MinWidth = 200 });
            row.Children.Add(box);
            return box;
        }
        /// <summary>A named number box; whole numbers when the step is 1.</summary>
        public NumberBox Num(string name, double v, double min, double max, double step, string? unit) =>
            Named(name, new NumberBox(min, max, step, null, step == 1) { Number = v, Width = 90, Margin = new Thickness(6, 0, unit == null ? 14 : 4, 0) });
        /// <summary>A choice row: a radio of the group with a picture and a caption; choosing it runs the action.</summary>
        public StackPanel Option(bool on, Control picture, Inline[] caption, string group, string? tip, Action chosen) {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            text.Inlines!.AddRange(caption);
            var rb = new RadioButton { GroupName = group, IsChecked = on, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2),
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { picture, text } } }.Tip(tip);
            // Hooked to Click rather than IsChecked, so a programmatic Pick or restore does not
            // run the action.
            rb.Click += (_, _) => chosen();
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { rb } };
        }
        /// <summary>Choosing one radio means not choosing its siblings — IsChecked assignment doesn't do that.</summary>
        private void Pick(RadioButton rb) {
            rb.IsChecked = true;
            if (string.IsNullOrEmpty(rb.GroupName)) return;
            // Only radios inside Body are searched. Radios placed in a Fill control are not
            // unchecked here.
            foreach (var other in Body.GetLogicalDescendants().OfType<RadioButton>())
                if (!ReferenceEquals(other, rb) && other.GroupName == rb.GroupName) other.IsChecked = false;
        }
        public bool Ask() {
            // With no scripted entries queued, the dialog is shown modally and the result is true
            // only for an explicit true DialogResult.
            if (PageDialogs.Scripted.Count == 0) return ShowDialog() == true;
            var s = PageDialogs.Scripted.Dequeue();
            // "cancel" and "button=..." close at once without running Valid or saving values.
            if (s == "cancel") { Close(); return false; }
            if (s.StartsWith("button=", StringComparison.Ordinal)) { Chosen = s["button=".Length..]; Close(); return true; }
            // A script is "key=value" pairs joined by "&". For example "mode=fit&pages=3" first
            // tries a control named "mode=fit", then sets the field "pages" to 3.
            foreach (var kv in s.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                int i = kv.IndexOf('=');
                string k = i < 0 ? kv : kv[..i], v = i < 0 ? "" : kv[(i + 1)..];
                // A radio registered under a "name=value" name is picked directly, which lets one
                // key choose among a group.
                if (named.TryGetValue(k + "=" + v, out var pick) && pick is RadioButton byValue) { Pick(byValue); continue; }
                // An unknown key throws, naming the dialog title, instead of being ignored.
                if (!named.TryGetValue(k, out var el)) throw new InvalidOperationException($"No field {k} in \"{Title}\"");
                switch (el) {
                    // A literal backslash-n in the script becomes a real line break.
                    case TextBox tb: tb.Text = v.Replace("\\n", "\n"); break;
                    case NumberBox nb: nb.Number = NumberBox.Parse(v); break;
                    case CheckBox cb: cb.IsChecked = v == "1"; break;
                    // Unlike SetField, a script may name either the item's Content or its Tag. No
                    // match throws.
                    case ComboBox cb: cb.SelectedItem = cb.Items.OfType<object?>().FirstOrDefault(x => x switch {
                            ComboBoxItem ci => $"{ci.Content}" == v || $"{ci.Tag}" == v,
                            _ => $"{x}" == v
                        }) ?? throw new InvalidOperationException("No item " + v + " in " + k); break;
                    // Any value other than "0" picks the radio and unchecks its siblings.
                    case RadioButton rb: if (v != "0") Pick(rb); else rb.IsChecked = false; break;
                }
            }
            // With no Valid check set, the form counts as valid.
            bool ok = Valid?.Invoke() ?? true;
            if (ok) KeepRemembered();
            Close();
            return ok;
        }
        /// <summary>
        /// If validation fails, DialogResult is not set and nothing is saved.
        /// </summary>
        private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (Valid?.Invoke() ?? true) { KeepRemembered(); DialogResult = true; } }
    }
    /// <summary>The app's IPeekHost: what's shown, drawn markups, link resolution, jump-to-target.</summary>
    private sealed class PeekHost(MainWindow w) : IPeekHost {
        public PageViewer Viewer => w.viewer;
        public EngineClient Engine => w.engine;
        public IReadOnlyList<ViewPage> ShownPages => w.ShownPages;
        public void DrawMarkups(MarkupLayer layer, int page, double zoom) {
            // Requests for pages beyond the shown list are ignored.
            if (page >= w.ShownPages.Count) return;
            // Only the markups on that page that the store reports visible are passed to the
            // layer.
            var ms = w.store.Markups.Where(m => m.Page == page && w.store.IsVisible(m)).ToList();
            layer.Show(ms, w.ShownPages[page].Info.Matrix, zoom, w.store.ScaleOf, w.DrawnByPage, w.Dpr);
        }
        public (string Label, PeekTarget Target, Action Go)? LinkAt(int page, Pt p) {
            var l = w.LinkTargetAt(page, p);
            // Returns null when no link is at the point. Otherwise it unpacks the link's label,
            // peek target and open action.
            return l is null ? null : (l.Label, l.Peek, l.Open);
        }
        public void GoTo(PeekTarget t) => w.GoToTarget(t);
    }
    /// <summary>A point to return to after following links: the page, the position that was centered and the zoom.</summary>
    public readonly record struct ViewSpot(int Page, double X, double Y, double Zoom);
}
