/*
 * Drawable items: ShapeVis pairs a Geo with a Paint, and LabelVis places rotated, colored text at
 * a point.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;

public abstract record Vis;
public sealed record ShapeVis(Geo Geo, Paint Paint) : Vis;
public sealed record LabelVis(Pt At, string Text, double AngleDeg, string Color, double Size) : Vis;
