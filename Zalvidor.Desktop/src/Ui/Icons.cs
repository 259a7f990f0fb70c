/*
 * Turns small SVG fragments into Avalonia controls. Parts parses each fragment once into
 * geometries, each with a stroke width, an optional fill opacity and an optional dash pattern, and
 * keeps the result by the fragment's text. Glyph draws those parts scaled from 24 units to its own
 * size, in the foreground colour it inherits. Make returns a bare glyph, and Labelled stacks a
 * 22-unit glyph over a caption for ribbon faces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zalvidor.Desktop.Ui;

/// <summary>Line icons written as the inside of a 24×24 SVG (path, rect, circle, ellipse, line,
/// polyline, polygon), drawn in the text colour of wherever they sit.</summary>
public static class Icons
{
    /// <summary>The tools' icons, by tool id.</summary>
    public static readonly Dictionary<string, string> Tools = new()
    {
        ["select"] = "<path d=\"M6 3l12 9-5 1 3 6-2 1-3-6-4 4z\"/>",
        ["pan"] = "<path d=\"M8 12V6a1.5 1.5 0 0 1 3 0v5M11 11V4.5a1.5 1.5 0 0 1 3 0V11M14 11V6a1.5 1.5 0 0 1 3 0v7c0 4-2 7-6 7-3 0-4-1-6-4l-2-4a1.5 1.5 0 0 1 2.5-1.5L8 13\"/>",
        ["textselect"] = "<path d=\"M9 4h6M12 4v16M9 20h6\"/>",
        ["calibrate"] = "<path d=\"M3 16l13-13 5 5-13 13zM7 12l2 2M10 9l2 2M13 6l2 2\"/>",
        ["rect"] = "<rect x=\"4\" y=\"6\" width=\"16\" height=\"12\"/>",
        ["ellipse"] = "<ellipse cx=\"12\" cy=\"12\" rx=\"8\" ry=\"6\"/>",
        ["cloud"] = "<path d=\"M7 18a3 3 0 0 1 0-6 4 4 0 0 1 7-3 4 4 0 0 1 6 4 3 3 0 0 1-2 5z\"/>",
        ["line"] = "<line x1=\"4\" y1=\"20\" x2=\"20\" y2=\"4\"/>",
        ["arrow"] = "<path d=\"M4 20L20 4M12 4h8v8\"/>",
        ["arrow2"] = "<path d=\"M4 20L20 4M12 4h8v8M4 12v8h8\"/>",
        ["span"] = "<path d=\"M3 12h18M3 8v8M21 8v8M6 9l-3 3 3 3M18 9l3 3-3 3\"/>",
        ["polyline"] = "<polyline points=\"3,18 9,8 14,14 21,5\"/>",
        ["polygon"] = "<polygon points=\"12,3 21,10 17,20 7,20 3,10\"/>",
        ["ink"] = "<path d=\"M3 17c3-6 5-6 6-2s3 4 5-1 4-6 7-3\"/>",
        ["text"] = "<path d=\"M5 6V4h14v2M12 4v16M9 20h6\"/>",
        ["callout"] = "<path d=\"M3 20l5-5M8 15h12V5H8z\"/>",
        ["cloudcallout"] = "<path d=\"M3 21l5-5M9 16a3 3 0 0 1 0-6 4 4 0 0 1 7-3 4 4 0 0 1 5 4 3 3 0 0 1-2 5z\"/>",
        ["highlight"] = "<path d=\"M4 20h16M7 16l8-12 4 3-8 12H7z\"/>",
        ["underline"] = "<path d=\"M7 4v7a5 5 0 0 0 10 0V4M5 21h14\"/>",
        ["strikeout"] = "<path d=\"M4 12h16M16 6a4 3 0 0 0-8 1c0 5 8 3 8 8a4 3 0 0 1-8 1\"/>",
        ["length"] = "<path d=\"M3 17h18v-6H3zM7 11v3M11 11v3M15 11v3\"/>",
        ["perimeter"] = "<polygon points=\"5,5 19,5 19,19 5,19\" stroke-dasharray=\"3\"/><path d=\"M5 5h14\"/>",
        ["area"] = "<polygon points=\"4,6 18,4 20,18 6,20\" fill=\"currentColor\" fill-opacity=\"0.25\"/>",
        ["angle"] = "<path d=\"M4 20h16M4 20L16 6M10 20a6 6 0 0 0-2-4.5\"/>",
        ["radius"] = "<circle cx=\"12\" cy=\"12\" r=\"8\"/><path d=\"M12 12l6-5\"/>",
        ["count"] = "<circle cx=\"12\" cy=\"12\" r=\"7\"/><path d=\"M10 9l2-1v8\"/>",
        ["stamp"] = "<path d=\"M5 20h14M6 16h12v-3H6zM10 13V9a2 2 0 1 1 4 0v4\"/>",
        ["image"] = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\"/><path d=\"M3 16l5-5 4 4 3-3 6 6\"/>",
        ["link"] = "<path d=\"M10 14a4 4 0 0 0 6 0l3-3a4 4 0 0 0-6-6l-1 1M14 10a4 4 0 0 0-6 0l-3 3a4 4 0 0 0 6 6l1-1\"/>",
        ["viewport"] = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" stroke-dasharray=\"3\"/><path d=\"M7 16l10-8\"/>",
        ["table"] = "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\"/><path d=\"M3 10h18M3 15h18M9 5v14M15 5v14\"/>",
    };

    /// <summary>An icon of the given size from the inside of a 24×24 SVG; empty text gives an empty square.</summary>
    public static Control Make(string svgInner, double size) => new Glyph(Parts(svgInner)) { Width = size, Height = size };

    /// <summary>A ribbon face: the icon for <paramref name="id"/> (from <paramref name="set"/>, else the tools) over its name.</summary>
    public static Control Labelled(string id, string name, IDictionary<string, string>? set = null)
    {
        var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // If the id is in neither set, no glyph is added and the face shows only its caption.
        if ((set ?? Tools).TryGetValue(id, out var svg))
            face.Children.Add(new Glyph(Parts(svg)) { Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Center });
        face.Children.Add(new TextBlock { Text = name, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
        return face;
    }

    /// <summary>One drawn shape: its outline, its stroke, and whether it is filled (and how strongly).</summary>
    sealed record Part(Geometry Shape, double Stroke, double? Fill, double[]? Dash);

    /// <summary>
    /// The cache is keyed by the exact fragment text, so the same text always yields the same list.
    /// </summary>
    static readonly Dictionary<string, List<Part>> parsed = [];

    static List<Part> Parts(string svgInner)
    {
        // A repeat call returns the cached list instance itself, so glyphs made from the same text
        // share one list of parts.
        if (parsed.TryGetValue(svgInner, out var done)) return done;
        var parts = new List<Part>();
        // Wrapping the fragment in one root element lets fragments with several elements parse. An
        // empty string gives a root with no elements and so no parts.
        foreach (var e in XElement.Parse("<svg>" + svgInner + "</svg>").Elements())
        {
            // A missing or non-numeric attribute falls back to d, which defaults to 0. Numbers are
            // read with invariant culture, so "1.5" parses the same everywhere.
            double N(string a, double d = 0) => double.TryParse((string?)e.Attribute(a), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
            // "3,18 9,8 14,14 21,5" gives 8 numbers and so 4 points. An odd number left over is
            // dropped, while a non-numeric entry makes double.Parse throw.
            List<Point> Pts() => ((string?)e.Attribute("points") ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).Chunk(2).Where(c => c.Length == 2).Select(c => new Point(c[0], c[1])).ToList();
            Geometry? g = e.Name.LocalName switch
            {
                "path" => Geometry.Parse((string?)e.Attribute("d") ?? ""),
                "rect" => new RectangleGeometry(new Rect(N("x"), N("y"), N("width"), N("height")), N("rx"), N("ry", N("rx"))),
                "circle" => new EllipseGeometry(new Rect(N("cx") - N("r"), N("cy") - N("r"), 2 * N("r"), 2 * N("r"))),
                "ellipse" => new EllipseGeometry(new Rect(N("cx") - N("rx"), N("cy") - N("ry"), 2 * N("rx"), 2 * N("ry"))),
                "line" => new LineGeometry(new Point(N("x1"), N("y1")), new Point(N("x2"), N("y2"))),
                "polyline" => new PolylineGeometry(Pts(), false),
                "polygon" => new PolylineGeometry(Pts(), true),
                _ => null,
            };
            // Elements other than the seven shapes give no geometry and are skipped.
            if (g is null) continue;
            // Any fill other than "none", such as "currentColor", counts as filled. The area
            // icon's fill-opacity of 0.25 becomes a Fill of 0.25, while no fill-opacity means 1.
            var filled = (string?)e.Attribute("fill") is { } f && f != "none";
            var dash = (string?)e.Attribute("stroke-dasharray") is { } da ? da.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray() : null;
            // Stroke width defaults to 1.5 and is measured in 24-unit space, so it scales with the
            // glyph.
            parts.Add(new Part(g, N("stroke-width", 1.5), filled ? N("fill-opacity", 1) : null, dash));
        }
        return parsed[svgInner] = parts;
    }

    /// <summary>Draws the parts scaled from 24×24 to its size, in the inherited text colour.</summary>
    sealed class Glyph : Control
    {
        /// <summary>
        /// A change to the inherited foreground invalidates the glyph, so it redraws in the new
        /// colour.
        /// </summary>
        static Glyph() => AffectsRender<Glyph>(TextElement.ForegroundProperty);

        readonly List<Part> parts;

        public Glyph(List<Part> parts) => this.parts = parts;

        public override void Render(DrawingContext dc)
        {
            var ink = TextElement.GetForeground(this) ?? Brushes.Black;
            // A 22×22 glyph gives k = 22/24 ≈ 0.917. A 30×20 glyph uses the smaller side, k =
            // 20/24, and draws from the top-left corner without centring.
            var k = Math.Min(Bounds.Width, Bounds.Height) / 24;
            // A zero size, as before layout, draws nothing.
            if (k <= 0) return;
            using (dc.PushTransform(Matrix.CreateScale(k, k)))
                foreach (var p in parts)
                {
                    // The fill takes the ink's colour at the part's opacity. Ink that is not a
                    // solid brush falls back to black.
                    var fill = p.Fill is { } o ? new SolidColorBrush((ink as ISolidColorBrush)?.Color ?? Colors.Black, o) : null;
                    // DashStyle lengths are multiples of the pen's thickness, so each SVG length
                    // is divided by the stroke. A dash of 3 with a stroke of 1.5 becomes 2, which
                    // draws 3 units long.
                    var pen = new Pen(ink, p.Stroke, p.Dash is { } d ? new DashStyle(d.Select(x => x / p.Stroke), 0) : null,
                        PenLineCap.Round, PenLineJoin.Round);
                    dc.DrawGeometry(fill, pen, p.Shape);
                }
        }
    }
}
