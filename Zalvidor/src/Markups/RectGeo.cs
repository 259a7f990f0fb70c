/*
 * Immutable rectangle shape given by X, Y, W and H, with R defaulting to zero.
 */
namespace Zalvidor.Markups;

public sealed record RectGeo(double X, double Y, double W, double H, double R=0) : Geo;
