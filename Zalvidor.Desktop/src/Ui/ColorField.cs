/*
 * Provides a button that shows a colour swatch and its code, and opens a flyout for choosing a
 * "#rrggbb" colour or, when a label is given, no colour. The constructor builds the button face
 * and the whole flyout once. Each time the flyout opens, it reloads recently used colours from app
 * settings and collapses the RGB editor. Every route to a choice (palette cell, custom cell, none
 * button, editor, eyedropper) ends in Pick, which closes the flyout, sets Value and raises
 * Changed. Sliders, number boxes and the hex box share a syncing flag so their change handlers do
 * not echo into one another.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zalvidor.Desktop.Ui;

/// Colour picker button whose flyout holds a swatch grid, recently used custom colours and an
/// RGB/hex editor. The value is "#rrggbb" or "" (none).
public sealed partial class ColorField : Button
{
    /// <summary>
    /// Seventeen entries, so the nine-column grid fills one row of nine and one of eight.
    /// </summary>
    public static readonly string[] Palette =
        ["#e5322d", "#f97316", "#f59e0b", "#ffd400", "#ffff00", "#84cc16",
         "#12a150", "#06b6d4", "#1f6feb", "#1e3a8a", "#7c3aed", "#db2777",
         "#8b4513", "#000000", "#4b5563", "#9ca3af", "#ffffff"];

    /// <summary>
    /// Lets this subclass take the Button theme; without it Avalonia would look for a ColorField
    /// style and the control would render unstyled.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    /// Two rows of nine, never one long strip: it would make the flyout absurdly wide.
    private const int PaletteColumns = 9;
    private readonly Border swatch;
    private readonly TextBlock code;
    private readonly Flyout popup;
    private readonly TextBox hex;
    private readonly string? noneLabel;
    /// <summary>
    /// Holds "" for no colour. The setter does not check the format, so any string can land here.
    /// </summary>
    private string value = "";

    public ColorField(string? noneLabel = null)
    {
        this.noneLabel = noneLabel;
        HorizontalAlignment = HorizontalAlignment.Left;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(4, 2, 8, 2);
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(1);
        BorderBrush = Res.Line;
        Cursor = Res.Hand;
        swatch = new Border { Width = 34, Height = 18, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
        code = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        popup = new Flyout { Placement = PlacementMode.Bottom };
        hex = new TextBox { Width = 80, Margin = new Thickness(0, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center };
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, code } };
        // BuildPopup places the hex box and wires handlers to it, so hex must already exist at
        // this point.
        popup.Content = BuildPopup();
        Flyout = popup;
        // Each click reloads the hex box with the current value, discarding any half-typed text
        // from an earlier opening.
        Click += (_, _) => hex.Text = value;
        // Needs swatch and code, so it runs last.
        Show();
    }

    public string Value
    {
        get => value;
        // Null becomes "" so the rest of the class can test Length instead of null.
        set { this.value = value ?? ""; Show(); }
    }

    public event Action<string>? Changed;

    private void Show()
    {
        var none = value.Length == 0;
        // A value that is not six hex digits gets a transparent swatch, because Parse falls back
        // to Transparent.
        swatch.Background = none ? Hatched() : new SolidColorBrush(Parse(value));
        code.Text = none ? noneLabel ?? "" : value.ToUpperInvariant();
    }

    /// Transparent when the string is not a colour.
    public static Color Parse(string c)
        => Hex().Match(c) is { Success: true } m ? Color.Parse("#" + m.Groups[1].Value) : Colors.Transparent;

    /// <summary>
    /// An optional leading '#' and exactly six hex digits. "ff8000" and "#FF8000" match; "#f80" and
    /// "#ff8000aa" do not.
    /// </summary>
    [GeneratedRegex("^#?([0-9a-fA-F]{6})$")] private static partial Regex Hex();

    /// The conventional "no colour" indicator.
    private static IBrush Hatched()
    {
        // Builds an 8×8 tile: a white square crossed by a red line from bottom-left to top-right.
        // Tiling it gives a diagonal hatch at any swatch size.
        var g = new DrawingGroup();
        g.Children.Add(new GeometryDrawing { Brush = Brushes.White, Geometry = new RectangleGeometry(new Rect(0, 0, 8, 8)) });
        g.Children.Add(new GeometryDrawing { Pen = new Pen(Brushes.IndianRed, 1), Geometry = new LineGeometry(new Point(0, 8), new Point(8, 0)) });
        return new DrawingBrush(g) { TileMode = TileMode.Tile, DestinationRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute) };
    }

    /// <summary>
    /// Lives in app settings, so every ColorField shares one list.
    /// </summary>
    private const string CustomKey = "pmk.customColors";
    private const int MaxCustom = 16;

    /// Recently used custom colours, newest first — capped so it never crowds the picker.
    private static List<string> LoadCustom()
    {
        try
        {
            // A missing setting reads as an empty array. Malformed JSON or a non-array root throws
            // and yields an empty list. Entries that are not hex strings are skipped, and at most
            // 16 are kept.
            using var d = JsonDocument.Parse(AppSettings.Get(CustomKey) ?? "[]");
            return d.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String && Hex().IsMatch(e.GetString()!))
                    .Select(e => e.GetString()!).Take(MaxCustom).ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// Moves h to the front and drops any earlier copy, ignoring case. Example: stored
    /// ["#111111","#ff8000"] plus "#ff8000" gives ["#ff8000","#111111"]. A 17th colour pushes the
    /// oldest out.
    /// </summary>
    private static void KeepCustom(string h)
        => AppSettings.Set(CustomKey, JsonSerializer.Serialize(new[] { h }
            .Concat(LoadCustom().Where(c => !string.Equals(c, h, StringComparison.OrdinalIgnoreCase))).Take(MaxCustom)));

    /// The "no colour" button is offered only when a label for it was given.
    private Control BuildPopup()
    {
        var grid = new UniformGrid { Columns = PaletteColumns };
        foreach (var c in Palette) grid.Children.Add(SwatchButton(c));
        var none = noneLabel is null ? null : new Button { Content = noneLabel, Margin = new Thickness(2, 0, 2, 6), HorizontalAlignment = HorizontalAlignment.Left }.Cls("secondary");
        if (none is not null) none.Click += (_, _) => Pick("");

        customGrid = new UniformGrid { Columns = PaletteColumns };
        noCustom = new TextBlock { Text = "None yet", Foreground = Brushes.Gray, Margin = new Thickness(2) };

        editor = new StackPanel { IsVisible = false, Margin = new Thickness(2, 8, 2, 0) };
        preview = new Border { Height = 22, CornerRadius = new CornerRadius(4), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6) };
        editor.Children.Add(preview);
        chans = [new Slider(), new Slider(), new Slider()];
        chanNums = [Channel(), Channel(), Channel()];
        for (var i = 0; i < 3; i++)
        {
            var k = i;
            chans[k].Minimum = 0; chans[k].Maximum = 255; chans[k].Width = 140;
            chans[k].IsSnapToTickEnabled = true; chans[k].TickFrequency = 1;
            chans[k].VerticalAlignment = VerticalAlignment.Center;
            // Snap-to-tick keeps the slider on whole numbers, so the cast loses nothing. Syncing
            // is set only while the number box is written, so RefreshEditor still runs.
            chans[k].ValueChanged += (_, _) => { if (syncing) return; syncing = true; chanNums[k].Number = (int)chans[k].Value; syncing = false; RefreshEditor(); };
            // An empty box is ignored. A typed 300 moves the slider to 255.
            chanNums[k].TextChanged += (_, _) => { if (syncing || chanNums[k].Number is not { } n) return; syncing = true; chans[k].Value = Math.Clamp(n, 0, 255); syncing = false; RefreshEditor(); };
            editor.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 1, 0, 1),
                Children = { new TextBlock { Text = new[] { "R", "G", "B" }[k], Width = 16, VerticalAlignment = VerticalAlignment.Center }, chans[k], chanNums[k] },
            });
        }
        editor.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
            Children = { new TextBlock { Text = "Hex", Width = 30, VerticalAlignment = VerticalAlignment.Center }, hex },
        });
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(8, 2), Margin = new Thickness(0, 6, 6, 0) }.Cls("secondary");
        var apply = new Button { Content = "Add & use", Padding = new Thickness(8, 2), Margin = new Thickness(0, 6, 0, 0) }.Cls("secondary");

        editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, apply } });

        // Each swatch takes 22 plus 2+2 margin, so 26 × 9 = 234 fits inside 258.
        var root = new StackPanel { Margin = new Thickness(0), Width = 258, Children = { } };
        if (none is not null) root.Children.Add(none);
        root.Children.Add(grid);
        root.Children.Add(new TextBlock { Text = "Custom colours", Foreground = Brushes.Gray, Margin = new Thickness(2, 8, 2, 2) });
        root.Children.Add(customGrid);
        root.Children.Add(noCustom);
        Button eye;
        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 8, 2, 0),
            Children =
            {
                (openCustom = new Button { Content = "Custom…", Padding = new Thickness(8, 2), Margin = new Thickness(0, 0, 6, 0) }.Cls("secondary")),
                (eye = new Button { Content = Icons.Make("<path d=\"M10.2 2.6a1.9 1.9 0 0 1 2.7 2.7L11.3 6.9l.6.6-1.1 1.1-3.4-3.4 1.1-1.1.6.6zM7.8 6.4 3.1 11.1 2.5 13.5l2.4-.6 4.7-4.7\"/>", 16), Padding = new Thickness(6, 2) }.Cls("secondary").Tip("Pick a colour from the drawing (Esc cancels)")),
            },
        };
        root.Children.Add(tools);
        root.Children.Add(editor);
        hex.TextChanged += (_, _) =>
        {
            // Partial input such as "#ff80" is ignored, so the sliders keep the last complete
            // colour. updateHex is false so the user's own text, for example "FF8000" without '#',
            // stays as typed.
            if (syncing || Hex().Match((hex.Text ?? "").Trim()) is not { Success: true } m) return;
            SetEditor("#" + m.Groups[1].Value.ToLowerInvariant(), updateHex: false);
        };
        apply.Click += (_, _) => Apply();
        // Apply reads the sliders, not this text, so incomplete hex applies the last complete
        // colour.
        hex.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Apply(); } };
        cancel.Click += (_, _) => CloseEditor();
        openCustom.Click += (_, _) =>
        {
            editor.IsVisible = true;
            openCustom.IsVisible = false;
            // Starts from the current colour, or black when none is set.
            SetEditor(value.Length > 0 ? value : "#000000");
            hex.Focus();
        };
        popup.Opened += (_, _) =>
        {
            // ViewPicker is static and can be set after construction, so visibility is rechecked
            // on every opening. The custom list is reloaded too, which picks up colours added by
            // other instances.
            eye.IsVisible = ViewPicker is not null;
            RenderCustom();
            CloseEditor();
        };
        eye.Click += async (_, _) =>
        {
            // The flyout closes first so the click reaches the page.
            if (ViewPicker is null) return;
            popup.Hide();
            var c = await ViewPicker();
            // The control may have been disabled while the picker was open. A null result, or one
            // that is not six hex digits, changes nothing.
            if (!IsEnabled || c is null || Hex().Match(c) is not { Success: true } m) return;
            // This local hex is the picked colour string and hides the TextBox field within this
            // handler.
            var hex = "#" + m.Groups[1].Value.ToLowerInvariant();
            KeepCustom(hex);
            Pick(hex);
        };
        return root;
    }

    /// Closes the flyout and, when the colour differs from the current one, sets it and
    /// raises Changed.
    public void Pick(string c)
    {
        popup.Hide();
        // Compares ordinally with case, so "#FF8000" against a stored "#ff8000" counts as a
        // change.
        if (c == value) return;
        Value = c;
        Changed?.Invoke(c);
    }

    /// Lets the user pick a colour from the drawing; the eyedropper is hidden while it is null.
    public static Func<Task<string?>>? ViewPicker;
    /// <summary>
    /// Assigned in BuildPopup, which the constructor calls, so they are set before any handler can
    /// run.
    /// </summary>
    private UniformGrid customGrid = null!;
    private TextBlock noCustom = null!;
    private StackPanel editor = null!;
    private Border preview = null!;
    private Slider[] chans = null!;
    private NumberBox[] chanNums = null!;
    private Button? openCustom;

    private void RenderCustom()
    {
        customGrid.Children.Clear();
        var custom = LoadCustom();
        foreach (var c in custom) customGrid.Children.Add(SwatchButton(c));
        noCustom.IsVisible = custom.Count == 0;
    }

    private bool syncing;

    private NumberBox Channel() => new(0, 255, 1) { Width = 90, Margin = new Thickness(6, 0, 0, 0) };

    /// <summary>
    /// Rounds each slider value and writes two lowercase hex digits. Sliders at 255, 128 and 0 give
    /// "#ff8000".
    /// </summary>
    private string EditorHex() => "#" + string.Concat(chans.Select(c => ((int)Math.Round(c.Value)).ToString("x2")));

    private void SetEditor(string h, bool updateHex = true)
    {
        // Writing sliders, number boxes and hex below would otherwise fire their handlers and feed
        // back into this method or RefreshEditor.
        syncing = true;
        var c = Parse(h);
        byte[] rgb = [c.R, c.G, c.B];
        for (var k = 0; k < 3; k++)
        {
            chans[k].Value = rgb[k];
            chanNums[k].Number = rgb[k];
        }
        // Skipped when the hex box itself is the source, so its text is not rewritten.
        if (updateHex) hex.Text = h;
        preview.Background = new SolidColorBrush(c);
        syncing = false;
    }

    private void RefreshEditor()
    {
        // Stops the hex write below from re-entering SetEditor through the hex box's handler.
        syncing = true;
        var h = EditorHex();
        hex.Text = h;
        preview.Background = new SolidColorBrush(Parse(h));
        syncing = false;
    }

    private void Apply()
    {
        var h = EditorHex();
        // Stores the colour in the recent list before picking it, even when it equals the current
        // value.
        KeepCustom(h);
        Pick(h);
    }

    private void CloseEditor()
    {
        editor.IsVisible = false;
        // openCustom is assigned in BuildPopup, so this check only guards its nullable
        // declaration.
        if (openCustom is not null) openCustom.IsVisible = true;
    }

    /// One colour cell; a left click picks it.
    private Control SwatchButton(string c)
    {
        var b = new Border
        {
            Width = 22,
            Height = 22,
            Margin = new Thickness(2),
            Background = new SolidColorBrush(Parse(c)),
            Cursor = Res.Hand,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
        };
        var swatchButton = b.Tip(c);
        swatchButton.PointerReleased += (_, e) =>
        {
            // Only a left-button press followed by a release picks; other buttons leave the value
            // alone.
            if (e.InitialPressMouseButton == MouseButton.Left)
                Pick(c);
        };
        return swatchButton;
    }
}
