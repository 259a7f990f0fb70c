/*
 * The window-side contract that tool interactions call into, and the phase enums that step text
 * dragging and text moving. Page-scoped members take a page number with a Pt.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Zalvidor.Compare;
using Zalvidor.Engine;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

// Everything the tool interactions need from the window
// (Interactions.cs): drawing, snapping, opening an editor, the image asset
// shelf and the image clipboard.
public interface IInteractionHost
{
    void Redraw(int page);
    void EditText(Markup m, bool isNew);
    void Hint(string text);
    void Notice(string text);
    void Coords(int page, Pt? p);

    string Author { get; }
    void ToolChanged(string tool);
    /// <summary>
    /// Takes a tolerance, a string to leave out and an optional two-point line, and returns a Snap.
    /// </summary>
    Snap Snap(int page, Pt p, double tol, string exclude, (Pt, Pt)? line);

    PageScale ScaleAt(int page, Pt p);
    string StampTitle { get; }
    /// <summary>
    /// Asynchronous, and a null result carries no image id or size.
    /// </summary>
    Task<(string Id, int W, int H)?> PickImage();
    (int W, int H)? ImageSize(string id);
    (Dictionary<string, ImageAsset> Images, string Json) Copied(List<Markup> ms);
    (List<Markup> Markups, Dictionary<string, ImageAsset> Images)? FromClipboard(string json);
    /// <summary>
    /// Takes the image dictionary type that Copied and FromClipboard hand back.
    /// </summary>
    void AdoptImages(IReadOnlyDictionary<string, ImageAsset> images);
    (string Id, int W, int H)? ImageFromPicture(Bitmap picture);
    (string Id, int W, int H)? TurnedImage((string Id, int W, int H) img, int turns, bool keep);
    string NextSeq(MarkupType type);
    /// <summary>
    /// Its phase is Start, Move or End.
    /// </summary>
    bool TextDrag(int page, Pt p, TextPhase phase, double tol);
    bool CopyText();
    bool DropTextSelection();
    void EditPdfText(int page, Pt p);
    bool TextMove(int page, TextMovePhase phase, Pt d);
    void Calibrate(int page, double lengthPt, Pt start);
    void EditViewport(Markup m, bool isNew);
    void EditTable(Markup m, bool isNew, Pt? at);
    void EditLink(Markup m, bool isNew);
    void EditStamp(Markup m);
    LinkInfo? LinkAt(int page, Pt p);
}

public enum TextPhase { Start, Move, End }

/// <summary>
/// TextMove's phases, which add Cancel to those of TextDrag.
/// </summary>
public enum TextMovePhase { Start, Move, End, Cancel }
