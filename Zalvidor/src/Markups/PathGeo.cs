/*
 * Immutable path shape holding an ordered segment list and an EvenOdd flag, default false.
 */
namespace Zalvidor.Markups;

using System.Collections.Generic;

public sealed record PathGeo(IReadOnlyList<Seg> Segs, bool EvenOdd = false) : Geo;
