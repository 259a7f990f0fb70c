/*
 * Writes one annotation's colours, border, cloud effect, intent, geometry, text box, leader, links
 * and rotation. Colours are passed as hex strings, and most other setters take raw points and
 * numbers.
 */
using Zalvidor.Model;
using System.Collections.Generic;
namespace Zalvidor.Markups;

/// <summary>
/// Write-side builder for one markup PDF object.
/// </summary>
public interface IAnnotWriter
{
    void StrokeColor(string hex);
    void FillColor(string hex);
    void Border(double width);

    /// <summary>
    /// The cloud intensity defaults to 1.0 when omitted.
    /// </summary>
    void Cloudy(double intensity = 1.0);
    void Intent(string name);

    void Vertices(IReadOnlyList<Pt> pts);
    void Line(Pt a, Pt b);
    /// <summary>
    /// The scales argument is optional and defaults to null.
    /// </summary>
    void LineEndings(LineEnd start, LineEnd end, double[]? scales = null);

    void InkStroke(IReadOnlyList<Pt> pts);
    void Quad(IReadOnlyList<Pt> corners);

    void TextBox(Markup m, (Pt Box, Pt Elbow)? callout);

    void Leader(Markup m, Pt tip, Pt knee, int k);

    void Linked(Markup part);

    /// <summary>
    /// Both arguments are nullable, and page defaults to null.
    /// </summary>
    void Link(string? url, int? page = null);

    void Turned(double deg, IReadOnlyList<Pt> box, double pad);
}
