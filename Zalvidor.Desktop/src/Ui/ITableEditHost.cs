using Avalonia;
using Avalonia.Input;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

// What the grid-table editor and its pointer duties need from the window
// (Ui/TableEdit.cs): status text, selecting an object for the editor, the
// "outside only finishes" rule, table-resize maintenance and hit-testing.
public interface ITableEditHost
{
    void Hint(string text);
    void Notice(string text);
    void EditAll(Markup m);
    bool ClickOutsideOnlyFinishes();
    bool ResizeTables();
    /// <summary>
    /// The result may be null, so callers must check it.
    /// </summary>
    Markup? MarkupUnder(Point at);
}

// Pointer and key handling for a grid-table editor.
public interface ITablePointer
{
    /// <summary>
    /// Down, Move and Key return a bool to the caller; Up returns nothing.
    /// </summary>
    bool Down(Point at, int clicks, bool shift, bool right);
    bool Move(Point at);
    void Up();
    bool Key(KeyEventArgs e);
}
