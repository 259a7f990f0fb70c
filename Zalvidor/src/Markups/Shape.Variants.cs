/*
 * Concrete shape records, each passing the PDF annotation subtype it maps to up to the Shape base.
 */
using Zalvidor.Model;

namespace Zalvidor.Markups;

// ── Shapes ──

public sealed record RectShape(double X0, double Y0, double X1, double Y1, double R,
    string Stroke, string Fill, double Width) : Shape(PdfSubtype.Square);

public sealed record CircleShape(Pt C, double R, string Stroke, string Fill, double Width) : Shape(PdfSubtype.Circle);

/// <summary>
/// Italic and Rot default to false and 0, so callers may omit them.
/// </summary>
public sealed record TextShape(Pt At, double Size, bool Bold, string Color, string Text, double HScale, bool Italic = false, int Rot = 0)
    : Shape(PdfSubtype.FreeText);
