/*
 * Immutable ellipse shape: center C, radii Rx and Ry, rotation defaulting to zero degrees.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;

public sealed record EllipseGeo(Pt C, double Rx, double Ry, double RotateDeg=0) : Geo;
