/*
 * Declares callbacks that compose annotations from a markup's main part, linked parts, images and
 * drawings.
 */
using Zalvidor.Model;
using System.Collections.Generic;
namespace Zalvidor.Markups;

public interface IAnnotComposer
{
    void Main(Markup part);
    void Linked(Markup part);
    void Image(Markup m);
    void Drawing(Markup m, IReadOnlyList<Pt> box, IReadOnlyList<Shape> shapes);
}
