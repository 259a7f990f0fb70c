/*
 * Segment records that make up a PathGeo; every kind except CloseSeg ends at a point To.
 */
namespace Zalvidor.Markups;

using Zalvidor.Model;

public abstract record Seg;
public sealed record MoveSeg(Pt To) : Seg;
public sealed record LineSeg(Pt To) : Seg;
public sealed record ArcSeg(double R, bool Sweep, Pt To) : Seg;
public sealed record CloseSeg : Seg;
