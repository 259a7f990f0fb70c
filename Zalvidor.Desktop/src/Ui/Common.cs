using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;

namespace Zalvidor.Desktop.Ui;

/// <summary>Non-look related helpers shared by the shell.</summary>
public static class Formats
{
    /// <summary>The internal drag payload for moving pages between open documents.
    /// In-process only, so it carries page indexes, not file paths.</summary>
    public static readonly DataFormat<int[]> Pages = DataFormat.CreateInProcessFormat<int[]>("zalvidor-pages");
}

/// <summary>The shell's colours, cursors and fonts. The brushes are shared, so switching between
/// light and dark recolours every control that uses them.</summary>
public static class Res
{
    /// <summary>
    /// Takes 0xRRGGBB and forces full alpha, so 0x1F6FEB becomes the opaque 0xFF1F6FEB; the top
    /// byte of the argument is ignored.
    /// </summary>
    private static SolidColorBrush B(uint rgb) => new SolidColorBrush(Color.FromUInt32(0xFF000000u | rgb), 1);

    public static bool Dark { get; private set; }

    /// <summary>Recolour every palette brush for the light or the dark look.</summary>
    public static void Apply(bool dark)
    {
        Dark = dark;
        // Brushes are recoloured in place rather than replaced, so every control and resource
        // holding one of these instances picks up the new colour.
        foreach (var (_, brush, light, darkRgb) in Palette)
            brush.Color = Color.FromUInt32(0xFF000000u | (dark ? darkRgb : light));
    }

    /// <summary>Publish the palette as "Yp.*" resources for styles to use.</summary>
    public static void Register(IResourceDictionary r)
    {
        // These are the same instances Apply recolours, so styles bound to "Yp.Accent" and the
        // rest follow a later theme switch.
        foreach (var (name, brush, _, _) in Palette)
            r["Yp." + name] = brush;
    }

    /// <summary>
    /// Keys match the Palette names; any other key throws ArgumentException.
    /// </summary>
    public static IBrush Brush(string key) => key switch
    {
        "Bg" => Bg,
        "Panel" => Panel,
        "Ink" => Ink,
        "Muted" => Muted,
        "Line" => Line,
        "Accent" => Accent,
        "AccentSoft" => AccentSoft,
        "Danger" => Danger,
        "Bar" => Bar,
        "BarInk" => BarInk,
        "BarHover" => BarHover,
        "Hover" => Hover,
        "ButtonInk" => ButtonInk,
        "TabIdle" => TabIdle,
        _ => throw new ArgumentException("No colour " + key),
    };

    /// <summary>
    /// These must stay declared above Palette: static initializers run in text order, and Palette
    /// would otherwise capture nulls. Each starts at its light colour, so the look is light until
    /// Apply(true).
    /// </summary>
    public static readonly SolidColorBrush Bg = B(0xE9EBEF);
    public static readonly SolidColorBrush Panel = B(0xFFFFFF);
    public static readonly SolidColorBrush Ink = B(0x1D232B);
    public static readonly SolidColorBrush Muted = B(0x6B7380);
    public static readonly SolidColorBrush Line = B(0xD9DDE3);
    public static readonly SolidColorBrush Accent = B(0x1F6FEB);
    public static readonly SolidColorBrush AccentSoft = B(0xE6EFFF);
    public static readonly SolidColorBrush Danger = B(0xC62828);
    public static readonly SolidColorBrush Bar = B(0x1B2129);
    public static readonly SolidColorBrush BarInk = B(0xE7EBF0);
    public static readonly SolidColorBrush BarHover = B(0x2B3440);
    public static readonly SolidColorBrush Hover = B(0xF1F3F6);
    public static readonly SolidColorBrush ButtonInk = B(0x3A424D);
    public static readonly SolidColorBrush TabIdle = B(0xF4F5F7);

    // name, brush, light colour, dark colour
    private static readonly (string Name, SolidColorBrush Brush, uint Light, uint Dark)[] Palette =
    {
        ("Bg", Bg, 0xE9EBEF, 0x15191F),
        ("Panel", Panel, 0xFFFFFF, 0x1F242C),
        ("Ink", Ink, 0x1D232B, 0xE3E7ED),
        ("Muted", Muted, 0x6B7380, 0x98A1AD),
        ("Line", Line, 0xD9DDE3, 0x343B46),
        ("Accent", Accent, 0x1F6FEB, 0x4C8DFF),
        ("AccentSoft", AccentSoft, 0xE6EFFF, 0x233552),
        ("Danger", Danger, 0xC62828, 0xF07171),
        ("Bar", Bar, 0x1B2129, 0x0F1318),
        ("BarInk", BarInk, 0xE7EBF0, 0xE7EBF0),
        ("BarHover", BarHover, 0x2B3440, 0x2B3440),
        ("Hover", Hover, 0xF1F3F6, 0x2A313B),
        ("ButtonInk", ButtonInk, 0x3A424D, 0xC7CED8),
        ("TabIdle", TabIdle, 0xF4F5F7, 0x1A1F26),
    };

    public static readonly Cursor Hand = new Cursor(StandardCursorType.Hand);

    public static readonly FontFamily UiFont = OperatingSystem.IsWindows() ? new FontFamily("Segoe UI") : FontFamily.Default;

    /// <summary>
    /// A fallback list; the first family present on the system is used.
    /// </summary>
    public static readonly FontFamily Mono = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace");
}
