using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalvidor.Compare;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

// What change review needs from its window (Review.cs, Markups.cs): the
// compare engine and this viewer's state for reading and marking up findings,
// the picked region while marking one up, the side-by-side findings and their
// tab, and saving a copy with extra markups.
public interface IReviewHost
{
    ICompareEngine Engine { get; }
    PageViewer Viewer { get; }
    /// <summary>
    /// The result is nullable, so check it before reading Page or R.
    /// </summary>
    Task<(int Page, double[] R)?> PickRegion(string hint);
    List<Markup> CloudMarkups(int page, Change c, string comment, string tag);
    void AddMarkups(List<Markup> ms, IReadOnlyCollection<string> replacing);
    bool HasMarkup(string id);
    Task SaveCopy(List<Markup> extra, string suffix, IReadOnlyCollection<string> without);

    bool HasSelection { get; }
    string ThisName { get; }
    void Notice(string text);
    void ShowTab(bool show);
    /// <summary>
    /// pages is a list of int triples; left and right each map an int to a side link.
    /// </summary>
    Task OpenSide(string title, IReadOnlyList<(int, int, int)> pages, Func<int, MainWindow.SidePageLink> left, Func<int, MainWindow.SidePageLink> right, Action onClose);
    void CloseSide();
    bool SideActive { get; }
    PageViewer SideViewer { get; }
    /// <summary>
    /// May return null, so callers must check the name.
    /// </summary>
    Task<string?> SaveFileName(string name, string filter);
}
