/*
 * Immutable records that carry engine data: the contents gathered on opening a document, traced
 * line work, picture bytes, page text kind, dropped-item counts and output page placement.
 */
using Zalvidor.Model;

namespace Zalvidor.Engine;

/// <summary>
/// Ocr defaults to null, so constructors may leave it out entirely.
/// </summary>
public sealed record OpenResult(
    int DocId,
    IReadOnlyList<PageInfo> Pages,
    List<Markup> Markups,
    Dictionary<int, PageScale> Scales,
    IReadOnlyList<RawBookmark> Bookmarks,
    Dictionary<string, RawImage> Images,
    List<Layer> Layers,
    HeaderFooter HeaderFooter,
    IReadOnlyList<string> Labels,
    Dictionary<string, (int Page, string Name)> Native,
    Dictionary<int, List<OcrText>>? Ocr = null);

/// <summary>Traced path segments with per-segment flags 1=Start 2=End 4=Straight.</summary>
public sealed record LineWork(float[] Segs, byte[] Flags, bool Truncated)
{
    /// <summary>
    /// These are bit values, so one flag byte can combine them, for example 1|4 = 5 for a straight
    /// starting segment.
    /// </summary>
    public const byte Start = 1, End = 2, Straight = 4;

    public const int MaxSegments = 400000;
    public const int CurvePieces = 8;
}

public sealed record PictureSource(bool Jpeg, byte[] Bytes, double Dpi);

public sealed record PageTextKind(int Own, bool Ocr);

public readonly record struct Dropped(int Fields, int Links);

public sealed record OutPage(int DocId, int Index, int Rotate, PageWas? Was = null);
