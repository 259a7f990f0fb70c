/*
 * Declares plain enumerations for markup code, including PdfSubtype, whose members match PDF
 * annotation subtype names.
 */
namespace Zalvidor.Markups;

public enum Axis { Row, Col }
public enum Gesture { Box, TwoPoint, Poly, Own }
public enum SnapKind { End, Int, Mid, On }
public enum Cap { Round, Butt }
public enum Join { Round, Miter }

public enum PdfSubtype
{
    Square, Circle, Polygon, PolyLine, Line, Ink, Highlight,
    Underline, StrikeOut, FreeText, Stamp, Link
}
