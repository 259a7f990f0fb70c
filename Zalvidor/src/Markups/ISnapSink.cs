/*
 * Receives snap geometry as segments, single points and closed point loops.
 */
namespace Zalvidor.Markups;

public interface ISnapSink
{
    void Seg(Zalvidor.Model.Pt a, Zalvidor.Model.Pt b);
    void Point(Zalvidor.Model.Pt p);
    void Loop(System.Collections.Generic.IReadOnlyList<Zalvidor.Model.Pt> pts);
}
