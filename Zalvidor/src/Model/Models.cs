/*
 * Small model types: a page slot that holds either an existing page index or a new page reference,
 * a store state that reports unsaved changes, and a UTC timestamp helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zalvidor.Model;

public readonly record struct LiveHint(int Page)
{
}

public readonly record struct PageSlot(int Existing, PageRef? New)
{
    public static implicit operator PageSlot(int i) => new(i, null);
    /// <summary>
    /// A new page reference stores -1 as its existing index, so IsExisting depends only on New.
    /// </summary>
    public static implicit operator PageSlot(PageRef r) => new(-1, r);
    public bool IsExisting => New is null;
}

public sealed record StoreState(
    string Snap, List<byte[]> Undo, List<byte[]> Redo, string Saved,
    List<string> Selected,
    Dictionary<string, List<OcrText>> OcrLines,
    Dictionary<string, ImageAsset> Images,
    HashSet<MarkupType> HiddenTypes,
    HashSet<string> HiddenAuthors)
{
    /// <summary>
    /// Unsaved changes exist whenever the current snapshot string differs from the saved one.
    /// </summary>
    public bool Dirty => Snap != Saved;
}

public static class Iso
{
    /// <summary>
    /// Invariant culture keeps the ISO 8601 millisecond format independent of the user's locale.
    /// </summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
