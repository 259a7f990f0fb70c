/*
 * Immutable records for drawable content (plain and boxed text, page shape lists, images by id),
 * plus hit geometry and a matrix-based draw context.
 */
using Zalvidor.Model;

namespace Zalvidor.Markups;
using System.Collections.Generic;
using System.Linq;

public sealed record TextVis(Pt At, string Text, double Size, string Color) : Vis;

public sealed record BoxTextVis(double X, double Y, double W, double H, int Deg, string Text,
    MarkupStyle Style, string Color, string Background, double PadX, double PadY) : Vis;

public sealed record PageShapesVis(IReadOnlyList<Shape> Shapes, Mat Matrix) : Vis;

public sealed record PictureVis(string ImageId, Box Box, Mat Matrix) : Vis;

public sealed record Hit(Geo Geo, string? Part = null, bool Fill = true);

// Draw context (matrix + hit width).
public sealed record DrawCtx(Mat Matrix, double Zoom, double HitW, PageScale Scale)
{
    public Pt D(Pt p) => Matrix.Apply(p);
    /// <summary>
    /// ToList runs the mapping immediately, so the returned list stays fixed even if the source
    /// sequence changes later.
    /// </summary>
    public List<Pt> D(IEnumerable<Pt> ps) => ps.Select(Matrix.Apply).ToList();
}
