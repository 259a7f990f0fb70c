/*
 * Reads an annotation's geometry, text styling and border settings back into model terms, then
 * builds Markup objects through Markup or Measured. Geometry accessors return plain point lists,
 * with lists of lists where there are several strokes or quads.
 */
using Zalvidor.Model;
using System.Collections.Generic;
namespace Zalvidor.Markups;

/// <summary>
/// Field and geometry access over one markup PDF object.
/// </summary>
public interface IAnnotReader
{
    IReadOnlyList<Pt> Box { get; }
    MarkupStyle Style { get; }
    string Intent { get; }

    // subtype geometry
    List<Pt> Line();
    (Ending Start, Ending End) LineEndings();
    List<Pt> Vertices();
    List<List<Pt>> InkStrokes();
    List<List<Pt>> Quads();

    // text
    string Contents { get; }
    string TextColor();
    string StyleTextColor();
    double Cloudy();
    double? FontSize();
    (bool Bold, bool Italic, TextAlign Align) TextStyle();
    string Background();
    (double Width, double[] Dash) BorderStyle();
    List<Pt> CalloutLine();
    double[] RectDifferences();

    /// <summary>
    /// The extra argument is an optional Action over Markup and defaults to null, so callers may
    /// omit it.
    /// </summary>
    Markup Markup(MarkupType type, List<Pt> points, System.Action<Zalvidor.Model.Markup>? extra = null);
    /// <summary>
    /// Measured takes a second MarkupType, plain, alongside the measured type.
    /// </summary>
    Markup Measured(MarkupType type, List<Pt> points, MarkupType plain);
}
