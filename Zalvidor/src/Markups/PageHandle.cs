using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>A page handle — a named point of a markup.</summary>
public sealed record PageHandle(string Key, Pt At);
