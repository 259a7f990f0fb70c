using System;
using System.Collections.Generic;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

// What PDF peeking needs from its window (PdfPeek.cs): the viewer to mirror
// and look at, and where a target lands when you click it in the mirror.
// Drawing comes from DrawMarkups; LinkAt answers a click in the mirror
// with a label, its target and an action that goes there.
public interface IPeekHost
{
    PageViewer Viewer { get; }
    EngineClient Engine { get; }
    IReadOnlyList<ViewPage> ShownPages { get; }
    void DrawMarkups(MarkupLayer layer, int page, double zoom);
    (string Label, PeekTarget Target, Action Go)? LinkAt(int page, Pt p);
    /// <summary>
    /// Takes the same PeekTarget type that LinkAt returns.
    /// </summary>
    void GoTo(PeekTarget t);
}
