namespace Zalvidor.Engine;

// A bookmark as the file itself records it: title, the page it points at if any,
// and its own children; where on the page (NaN when not given), its colour and its style.
public sealed record RawBookmark(string Title, int? Page, IReadOnlyList<RawBookmark> Children)
{
    public double Top { get; init; } = double.NaN;
    public double Left { get; init; } = double.NaN;
    public byte[] Color { get; init; } = [];
    public bool Italic { get; init; }
    public bool Bold { get; init; }
}
