/*
 * Declares boolean hit tests over corner lists and open or closed point runs.
 */
using Zalvidor.Model;
using System.Collections.Generic;
namespace Zalvidor.Markups;

public interface IHitKit
{
    bool Area(IReadOnlyList<Pt> corners);
    bool Poly(IReadOnlyList<Pt> pts, bool closed);
}
