namespace Zalvidor.Model;

/// <summary>
/// Record equality compares array and list members by reference, so equal Map or Quad contents
/// still compare unequal.
/// </summary>
public sealed record PageWas(int Src, int Index, double[]? Map = null);

//A recreated or unchanged page. New pages are marked by NULL `Was`
public sealed record PageRef(string Uid, int Src, int Index, int Rotate, string? Label = null, PageWas? Was = null);

public sealed record Bookmark(string Id, string Title, string? Page, List<Bookmark> Children);

public sealed record OcrText(string Text, Pt[] Quad, string? From = null);
public sealed record TextEditRef(int Src, int Index, int Op, int From, int To, string Text, string? Font = null, double[]? Move = null);

public sealed record ImageAsset(int W, int H, byte[] Data);
