namespace Zalvidor.Engine;

// A bookmark as the file itself records it: title, the page it points at if any,
// and its own children.
public sealed record RawBookmark(string Title, int? Page, IReadOnlyList<RawBookmark> Children);
