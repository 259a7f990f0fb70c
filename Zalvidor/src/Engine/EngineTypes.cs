/*
 * Holds the integer codes the engine uses for annotation subtypes, flags, fonts, styles and fill
 * modes, plus the custom dictionary keys, and small static converters between model values and PDF
 * forms. Dates go both ways between ISO 8601 and PDF D: strings, colours go from #RRGGBB to byte
 * channels, and subtype codes go between the PdfSubtype enum and integers. The geometry helpers
 * compute a turned stamp frame and the matrix that maps it back onto a page box. CloudOps writes a
 * cloud-bordered rectangle as a PDF content-stream fragment. All members are static and hold no
 * mutable state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Engine;

/// <summary>PDFium constants, annotation dictionary keys and codecs shared by
/// the engine.</summary>
public static partial class EngineTypes
{
    /// <summary>
    /// Integer annotation subtype codes, with gaps at 11, 14 and 17 to 19, for which no constant is
    /// defined here.
    /// </summary>
    public static class ST
    {
        public const int Text = 1, Link = 2, FreeText = 3, Line = 4, Square = 5, Circle = 6;
        public const int Polygon = 7, PolyLine = 8, Highlight = 9, Underline = 10, StrikeOut = 12;
        public const int Stamp = 13, Ink = 15, Popup = 16, Widget = 20;
    }

    public const int ActionGoto = 1;
    public const int ColorStroke = 0, ColorInterior = 1;
    public const int BorderSolid = 1, BorderDashed = 2;
    public const int FontHelvetica = 4;
    public const int StyleRegular = 0, StyleBold = 1, StyleBoldItalic = 2, StyleItalic = 3;
    public const int FontTrueType = 2;
    /// <summary>
    /// Bit values meant to be combined with OR, as FlagsOf does. A locked viewport, for example,
    /// yields 2 | 128 = 130.
    /// </summary>
    public const int FlagHidden = 2, FlagPrint = 4, FlagNoZoom = 8, FlagNoRotate = 16, FlagLocked = 128;
    public const int ApNormal = 0;
    public const int FlatPrint = 1;
    public const int FillNone = 0, FillAlternate = 1;
    public const int ObjImage = 3;
    public const string DataKey = "PMKP_Data";
    public const string LeaderKey = "PMKP_Leader";
    public const string AuxLinesKey = "BsiCLAux";
    public const string ScalesKey = "PMKP_Scales";
    public const string LayersKey = "PMKP_Layers";
    public const string HfKey = "PMKP_HeaderFooter";
    public const string HfMark = "PMKP_HF", OcrMark = "PMKP_OCR";
    public const int TextInvisible = 3;                     // text render mode Tr 3
    public const string FontTextSuffix = "-font";
    public const double FrameAt = -30000;                  // off-page frame origin

    /// <summary>
    /// Any PdfSubtype without its own arm maps to ST.Link, so ST.Link acts as the catch-all code.
    /// </summary>
    public static int SubtypeOf(PdfSubtype s) => s switch
    {
        PdfSubtype.FreeText => ST.FreeText, PdfSubtype.Line => ST.Line,
        PdfSubtype.Square => ST.Square, PdfSubtype.Circle => ST.Circle,
        PdfSubtype.Polygon => ST.Polygon, PdfSubtype.PolyLine => ST.PolyLine,
        PdfSubtype.Ink => ST.Ink, PdfSubtype.Highlight => ST.Highlight,
        PdfSubtype.Underline => ST.Underline, PdfSubtype.StrikeOut => ST.StrikeOut,
        PdfSubtype.Stamp => ST.Stamp, _ => ST.Link,
    };

    /// <summary>
    /// Reverse lookup by scanning every enum value in declaration order. The cast to nullable makes
    /// FirstOrDefault return null when nothing maps to st. ST.Ink gives PdfSubtype.Ink, while
    /// ST.Text gives null because no arm of SubtypeOf produces 1.
    /// </summary>
    public static PdfSubtype? PdfSubtypeOf(int st)
        => Enum.GetValues<PdfSubtype>().Cast<PdfSubtype?>().FirstOrDefault(s => SubtypeOf(s!.Value) == st);

    /// <summary>Hidden for viewports, Print otherwise, plus Locked when the
    /// markup is locked.</summary>
    public static int FlagsOf(Markup m) => (m.Type == MarkupType.Viewport ? FlagHidden : FlagPrint)
        | (m.Locked == true ? FlagLocked : 0);

    /// <summary>
    /// Relies on TextAlign's underlying numbers being the codes the engine expects, so reordering
    /// that enum changes the output.
    /// </summary>
    public static int AlignOf(TextAlign a) => (int)a;

    /// <summary>Matches text that lies entirely within the WinAnsi range the
    /// standard Helvetica is drawn in.</summary>
    [GeneratedRegex(@"^[ -~\u00A0-ÿ–—‘’“”•…€™]*$")]
    public static partial Regex WinAnsi();

    // MARK: shared codecs and constants

    /// <summary>Flattens points to x, y pairs, each rounded to two decimals.</summary>
    public static double[] FlatPoints(IEnumerable<Pt> pts) => pts.SelectMany(p => new[] { Round2(p.X), Round2(p.Y) }).ToArray();

    /// <summary>Exactly the same two digits through the same formatter, parsed
    /// back to a double.</summary>
    public static double Round2(double v)
        => double.Parse(v.ToString("F2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// An input without an offset is taken as UTC, and any offset is converted to UTC. The result
    /// always ends in Z with seconds precision, and any string that fails to parse yields an empty
    /// string.
    /// </summary>
    public static string PdfDate(string iso)
    {
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d)
            ? "D:" + d.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"
            : "";
    }

    /// <summary>
    /// Groups are year, then optional month, day, hour, minute and second, then an optional Z, + or
    /// - sign with hour and minute offsets and their optional apostrophes. Only the start is
    /// anchored, so trailing text after a match is ignored.
    /// </summary>
    [GeneratedRegex(@"^(?:D:)?([0-9]{4})([0-9]{2})?([0-9]{2})?([0-9]{2})?([0-9]{2})?([0-9]{2})?(?:([Zz+-])([0-9]{2})?'?([0-9]{2})?'?)?")]
    private static partial Regex PdfDateRx();

    public static string IsoDate(string pdf)
    {
        var m = PdfDateRx().Match(pdf.Trim());
        // Falls back to h when group i did not match. It is only invoked after the success check
        // below.
        string G(int i, string h) => m.Groups[i].Success ? m.Groups[i].Value : h;
        if (!m.Success) return "";
        var sign = G(7, "");
        // With no sign, or with Z, the time is treated as UTC. A + or - sign becomes an ISO
        // offset, with missing offset digits taken as 00.
        string tz = sign is "+" or "-" ? sign + G(8, "00") + ":" + G(9, "00") : "Z";
        // Missing month and day default to 01 and missing time fields to 00. A bare year therefore
        // parses as the first instant of that year in UTC. The output is normalised to UTC with
        // milliseconds, or is empty if the assembled string does not parse.
        return DateTimeOffset.TryParse($"{G(1, "")}-{G(2, "01")}-{G(3, "01")}T{G(4, "00")}:{G(5, "00")}:{G(6, "00")}{(tz == "Z" ? "Z" : tz)}",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
            : "";
    }

    public static (uint R, uint G, uint B) Rgb(string hex)
    {
        // Skips the first character, expected to be '#', and parses the rest as hex, so "#FF8000"
        // gives (255, 128, 0). Input that is not hex throws FormatException from int.Parse.
        int v = int.Parse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber);
        return ((uint)((v >> 16) & 255), (uint)((v >> 8) & 255), (uint)(v & 255));
    }

    /// <summary>
    /// Bold and Italic count only when they are exactly true, so null behaves like false.
    /// </summary>
    public static string HelveticaOf(MarkupStyle s)
        => s.Bold == true && s.Italic == true ? "Helvetica-BoldOblique"
         : s.Bold == true ? "Helvetica-Bold"
         : s.Italic == true ? "Helvetica-Oblique" : "Helvetica";

    /// <summary>The turned stamp frame for a placement: off-page origin,
    /// its box size swapped on odd turns.</summary>
    public static Box TurnedFrame(Box box, int turn)
    {
        // A zero turn keeps the real box, and with frame equal to box TurnMatrix then gives the
        // identity.
        if (turn == 0) return box;
        // Odd turns swap width and height. A 100 by 50 box at turn 1 becomes (-30000, -30000,
        // -29950, -29900), and at turn 2 keeps its 100 by 50 size.
        return new Box(FrameAt, FrameAt,
                       FrameAt + (turn % 2 != 0 ? box.Height : box.Width),
                       FrameAt + (turn % 2 != 0 ? box.Width : box.Height));
    }

    /// <summary>Maps a frame onto <c>box</c> in a page turned <c>turn</c>
    /// quarters: the rotation is shifted so the least corner of the mapped
    /// frame lands on the box's (x0, y0).</summary>
    public static Mat TurnMatrix(Box frame, Box box, int turn)
    {
        // (a, b) is the cosine and sine of turn quarter-turns. The & 3 keeps any integer turn,
        // including a negative one, within the four table entries, so -1 acts as 3.
        var (a, b) = (new[] { 1, 0, -1, 0 }[turn & 3], new[] { 0, 1, 0, -1 }[turn & 3]);
        var m = new Mat(a, b, -b, a, 0, 0);
        var ms = new[] { new Pt(frame.X0, frame.Y0), new Pt(frame.X1, frame.Y0),
                         new Pt(frame.X1, frame.Y1), new Pt(frame.X0, frame.Y1) }.Select(m.Apply).ToList();
        // Rotates the frame's four corners with the unshifted matrix and then adds the offset that
        // moves their smallest x and y onto box.X0 and box.Y0.
        return new Mat(a, b, -b, a, box.X0 - ms.Min(p => p.X), box.Y0 - ms.Min(p => p.Y));
    }

    // MARK: cloud path ops

    /// <summary>Half-arc bumps (radius r) along the rectangle's edges; fill is
    /// #RRGGBB or null. Colours print as three 4-decimal channels, widths and
    /// coordinates as 3-decimal ones; zero-length edges are skipped.</summary>
    public static string CloudOps(Box b, double r, string? fill, string? stroke, double w)
    {
        // Returns nothing to paint when there is no fill and no usable stroke. A stroke with a
        // zero or negative width counts as absent.
        if (fill == null && (stroke == null || w <= 0)) return "";
        // Despite its name, N4 formats with three decimals. That covers coordinates and the line
        // width, while colour channels use four decimals in Col.
        string N4(double ch) => PdfSyntax.Fixed(ch, 3);
        string Col(string hex)
        {
            var (cl, cs, cx) = Rgb(hex);
            // Each 0 to 255 channel becomes a fraction of 255, so "#FF8000" prints as 1.0000
            // 0.5020 0.0000.
            return string.Join(" ", new[] { cl, cs, cx }.Select(dc => PdfSyntax.Fixed(dc / 255.0, 4)));
        }

        var c = new[] { new Pt(b.X0, b.Y0), new Pt(b.X1, b.Y0), new Pt(b.X1, b.Y1), new Pt(b.X0, b.Y1) };
        // The path starts at the (X0, Y0) corner and walks the edges in order, each bump ending
        // where the next one begins.
        var s = new System.Text.StringBuilder(N4(c[0].X) + " " + N4(c[0].Y) + " m\n");
        for (int i = 0; i < 4; i++)
        {
            var a = c[i]; var bp = c[(i + 1) % 4];
            double len = (bp - a).Length;
            if (len < 1e-6) continue;
            // The number of bumps is the edge length divided by 1.6 r, rounded to nearest, with at
            // least one. A 100-long edge with r = 10 gives floor(6.25 + 0.5) = 6 bumps.
            int n = Math.Max(1, (int)Math.Floor(len / (r * 1.6) + 0.5));
            // (nx, ny) is the unit right-hand normal of the edge. For a box with X0 < X1 and Y0 <
            // Y1 it points outward, so the arc centre below is placed inward.
            double nx = (bp.Y - a.Y) / len, ny = -(bp.X - a.X) / len;
            for (int j = 0; j < n; j++)
            {
                double ax = a.X + (bp.X - a.X) * j / n, ay = a.Y + (bp.Y - a.Y) * j / n;
                double bx = a.X + (bp.X - a.X) * (j + 1) / n, by = a.Y + (bp.Y - a.Y) * (j + 1) / n;
                // Each bump spans a chord of half-width ar. Its radius rt is 5% larger, which puts
                // the centre off ≈ 0.32 ar inside the chord. The arc sweeps about 2.52 radians and
                // bulges outward past the edge.
                double ar = len / n / 2, rt = ar * 1.05;
                double off = Math.Sqrt(rt * rt - ar * ar);
                double ox = (ax + bx) / 2 - nx * off, oy = (ay + by) / 2 - ny * off;
                double sA = Math.Atan2(ay - oy, ax - ox), sw = 2 * Math.Asin(ar / rt);
                // Splits the sweep into pieces of at most a quarter turn for accurate Bézier
                // fitting. A sweep of about 2.52 radians needs 2 pieces.
                int k = (int)Math.Ceiling(Math.Abs(sw) / (Math.PI / 2));
                for (int q = 0; q < k; q++)
                {
                    double a0 = sA + sw * q / k, a1 = sA + sw * (q + 1) / k;
                    // Standard cubic control-point factor for a circular arc of angle a1 - a0. The
                    // control points p1 and p2 lie along the tangents at the two ends.
                    double kk = 4.0 / 3 * Math.Tan((a1 - a0) / 4);
                    var p1 = new Pt(ox + rt * (Math.Cos(a0) - kk * Math.Sin(a0)), oy + rt * (Math.Sin(a0) + kk * Math.Cos(a0)));
                    var p2 = new Pt(ox + rt * (Math.Cos(a1) + kk * Math.Sin(a1)), oy + rt * (Math.Sin(a1) - kk * Math.Cos(a1)));
                    s.Append($"{N4(p1.X)} {N4(p1.Y)} {N4(p2.X)} {N4(p2.Y)} {N4(ox + rt * Math.Cos(a1))} {N4(oy + rt * Math.Sin(a1))} c\n");
                }
            }
        }
        // b fills and strokes with the closed path, f only fills, and s only strokes. Because of
        // the early return, s is reached only for a stroke with positive width.
        string paint = fill != null && stroke != null && w > 0 ? "b" : fill != null ? "f" : "s";
        // rg sets the fill colour and RG the stroke colour, followed by the width and a round line
        // join (1 j). Only the parts that will be painted are emitted.
        string col = (fill != null ? Col(fill) + " rg " : "") + (stroke != null && w > 0 ? Col(stroke) + " RG " + N4(w) + " w 1 j " : "");
        // The q and Q pair confines the colour and width changes to this fragment.
        return $"q {col}\n{s}{paint}\nQ\n";
    }

    /// <summary>
    /// A neutral scale of one unit per point.
    /// </summary>
    public static readonly PageScale NoScale = new() { UnitsPerPoint = 1, Unit = LengthUnit.M, Label = "" };

    /// <summary>
    /// Holds 12 codes, leaving out Text, Popup and Widget.
    /// </summary>
    public static readonly IReadOnlySet<int> EditableSubtypes = new HashSet<int>
        { ST.FreeText, ST.Line, ST.Square, ST.Circle, ST.Polygon, ST.PolyLine, ST.Highlight,
          ST.Underline, ST.StrikeOut, ST.Ink, ST.Stamp, ST.Link };

    /// <summary>
    /// The subtypes whose geometry is a list of points rather than just a box.
    /// </summary>
    public static readonly IReadOnlySet<int> VertexSubtypes = new HashSet<int>
        { ST.Line, ST.Polygon, ST.PolyLine, ST.Ink, ST.Highlight, ST.Underline, ST.StrikeOut };
}
