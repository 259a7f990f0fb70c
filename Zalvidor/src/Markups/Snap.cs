namespace Zalvidor.Markups;

using Zalvidor.Model;

/// <summary>A detected snap target: the point plus what it hit — a vertex, an edge intersection, or its projection onto an edge.</summary>
public sealed record Snap(Pt P, SnapKind Kind, Pt? Via = null);
