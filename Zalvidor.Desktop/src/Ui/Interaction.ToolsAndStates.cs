/*
 * Holds the fixed tables the interaction uses for its drawing and measuring tools: the tool names
 * it accepts, a hint for each, letter shortcuts, and how tool names map to markup types. It also
 * defines the shared colours, a clipboard format for markups, and a small set of state records.
 * The interaction is in exactly one state at a time: idle, drawing, building a polygon, placing a
 * cloud callout, moving, or dragging a handle. Each state record keeps the page view it started on
 * plus whatever the gesture has gathered so far.
 */
using System.Text.Json;
using IO = System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

public sealed partial class Interaction
{
    // the tool kinds this interaction can run
    public static readonly HashSet<string> Ready = ["select", "pan", "rect", "ellipse", "cloud", "polygon", "line",
        "arrow", "arrow2", "span", "polyline", "ink", "text", "callout", "cloudcallout", "highlight", "stamp", "image",
        "length", "perimeter", "area", "angle", "radius", "count", "textselect", "calibrate", "viewport", "table", "link"];
    /// <summary>
    /// Every name in this subset also appears in Ready.
    /// </summary>
    private static readonly HashSet<string> LinkTools = ["select", "pan", "textselect"];

    // caption and status hint for each tool
    public static readonly Dictionary<string, string> Hints = new()
    {
        ["select"] = "Click to select · Shift+click to add · drag empty space: → inside only, ← crossing · drag to move (callout box or arrow alone; Alt+drag: all of it) · Space+drag to pan",
        ["pan"] = "Drag to pan · Ctrl+wheel to zoom",
        ["textselect"] = "Drag over the PDF's text to select it · Ctrl+C copies · then edit, highlight, underline, strike out, link or replace it · with Edit mode on, double-click text to change it",
        ["link"] = "Drag the link area, then choose the web address or page it goes to",
        ["table"] = "Drag the size of the table, then fill in its cells (paste rows from Excel too) · double-click a table to change it",
        ["calibrate"] = "Click both ends of a known dimension (or drag along it) to calibrate this page (inside a viewport: that viewport)",
        ["viewport"] = "Drag the area of the page that has its own scale (a detail, a section), then give it a name and scale",
        ["rect"] = "Drag to draw a rectangle",
        ["ellipse"] = "Drag to draw an ellipse",
        ["cloud"] = "Drag to draw a revision cloud",
        ["line"] = "Click the start, then the end (or drag) · type a length, Tab for the angle · Shift = 45°",
        ["arrow"] = "Click the start, then the end (or drag) · type a length, Tab for the angle · Shift = 45°",
        ["arrow2"] = "Click the start, then the end (or drag) · type a length, Tab for the angle · Shift = 45°",
        ["span"] = "Click the start, then the end (or drag) · Shift = 45°",
        ["polyline"] = "Click to add points · double-click / Enter to finish · Esc to cancel",
        ["polygon"] = "Click to add points · double-click / Enter or click the first point to finish · Esc to cancel",
        ["ink"] = "Drag to draw freehand",
        ["text"] = "Drag a box (or click) for a text box, then type",
        ["callout"] = "Press at the point the arrow shows, drag to where the text goes",
        ["cloudcallout"] = "Drag the cloud, then click where the text goes",
        ["highlight"] = "Drag over what to highlight",
        ["stamp"] = "Click to place the stamp (or drag its size)",
        ["image"] = "Drag to place the image or click to place it",
        ["length"] = "Click the start, then the end (or drag) · type a length, Tab for the angle · Shift = 45°",
        ["perimeter"] = "Click the points · double-click / Enter to finish",
        ["area"] = "Click the corners · double-click / Enter or click the first point to finish",
        ["angle"] = "Click a point on the first arm, the vertex, then a point on the second arm",
        ["radius"] = "Click the centre, then a point on the circle (or drag)",
        ["count"] = "Click each item to count it · Esc to finish",
    };

    /// <summary>
    /// Keys starting with "S-" are separate entries from the bare letter, so "l" and "S-l" open
    /// different tools. Not every tool in Ready has a shortcut; span and image, for example, have
    /// none.
    /// </summary>
    static readonly Dictionary<string, string> Shortcuts = new()
    {
        ["v"] = "select", ["h"] = "pan", ["x"] = "textselect", ["S-l"] = "link", ["k"] = "calibrate", ["r"] = "rect", ["e"] = "ellipse", ["c"] = "cloud", ["S-c"] = "cloudcallout", ["l"] = "line",
        ["a"] = "arrow", ["p"] = "polyline", ["g"] = "polygon", ["i"] = "ink", ["t"] = "text",
        ["o"] = "callout", ["y"] = "highlight", ["m"] = "length", ["S-m"] = "area",
        ["s"] = "stamp", ["n"] = "count", ["S-p"] = "perimeter", ["S-a"] = "angle", ["S-r"] = "radius",
    };

    /// <summary>
    /// These multi-point tools stay open. Polygon and area are left out, which matches their hints:
    /// they can also finish when the first point is clicked.
    /// </summary>
    static readonly HashSet<string> OpenPoly = ["polyline", "perimeter", "angle"];

    /// <summary>
    /// Each key is the enum value's JSON form under Json.Options with the surrounding quotes
    /// trimmed, so a value serialized as "\"rect\"" gets the key rect. ToDictionary throws if two
    /// values serialize to the same name.
    /// </summary>
    static readonly Dictionary<string, MarkupType> TypeOfTool =
        Enum.GetValues<MarkupType>().ToDictionary(
            t => JsonSerializer.Serialize(t, Json.Options).Trim('"'));

    static readonly IImmutableBrush Accent = new ImmutableSolidColorBrush(Color.FromRgb(31, 111, 235));
    /// <summary>
    /// Uses the same RGB as Accent at alpha 20 of 255, so it draws as a faint tint.
    /// </summary>
    static readonly IImmutableBrush AccentFill = new ImmutableSolidColorBrush(Color.FromArgb(20, 31, 111, 235));
    /// <summary>
    /// Uses Green's RGB at the same faint alpha of 20.
    /// </summary>
    static readonly IImmutableBrush CrossingFill = new ImmutableSolidColorBrush(Color.FromArgb(20, 18, 161, 80));
    static readonly IImmutableBrush Green = new ImmutableSolidColorBrush(Color.FromRgb(18, 161, 80));
    static readonly IImmutableBrush RotFill = new ImmutableSolidColorBrush(Color.FromRgb(34, 197, 94));
    static readonly IImmutableBrush RotStroke = new ImmutableSolidColorBrush(Color.FromRgb(21, 128, 61));
    static readonly IImmutableBrush White = new ImmutableSolidColorBrush(Colors.White);
    /// <summary>
    /// Names an application-specific string format, so copied markups can be put on and read from
    /// the clipboard.
    /// </summary>
    static readonly DataFormat<string> MarkupsData = DataFormat.CreateStringApplicationFormat("ZalvidorMarkups");

    /// <summary>
    /// The state hierarchy is closed here: the base is abstract and each case is sealed.
    /// </summary>
    private abstract record State;
    private sealed record Idle : State;

    /// <summary>
    /// Pv and Start are fixed when the gesture begins. The mutable fields are updated in place as
    /// the pointer moves.
    /// </summary>
    private sealed record Draw(PageView Pv, Pt Start) : State
    {
        public Pt Cur;
        public List<Pt> Ink;
        public bool Waiting;
        /// <summary>
        /// Both stay null until a value is set, matching the line hint that lets you type a length
        /// and press Tab for the angle.
        /// </summary>
        public double? Len, Ang;
        public Pt Mouse;
    }

    /// <summary>
    /// Pts grows as clicks are added, and Cur follows the pointer between clicks.
    /// </summary>
    private sealed record Poly(PageView Pv, List<Pt> Pts) : State
    {
        public Pt Cur;
    }

    private sealed record CloudText(PageView Pv, List<Pt> Cloud) : State
    {
        public Pt Cur;
        /// <summary>
        /// Starts false and is set once the text point has been chosen after the cloud is dragged.
        /// </summary>
        public bool Clicked;
    }

    private sealed record Move(PageView Pv, Pt Start) : State
    {
        /// <summary>
        /// Starts as an empty list, while Only has no initializer and stays null until it is
        /// assigned.
        /// </summary>
        public List<Markup> Orig = [];
        public bool Moved, Copy;
        public int[] Only;
    }

    private sealed partial record Handle(PageView Pv, string Id, string Key) : State
    {
        public bool Moved;
        /// <summary>
        /// Holds the centre C, the angle A and the markup as it was before rotating. It is null
        /// when no rotation is in progress.
        /// </summary>
        public (Pt C, double A, Markup Orig)? Rot;
        public Pt At;
    }
}
