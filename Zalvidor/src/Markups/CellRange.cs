using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>
/// A rectangular, inclusive block of grid cells.
/// </summary>
public readonly record struct CellRange(int R0, int C0, int R1, int C1);
