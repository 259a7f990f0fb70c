/*
 * Defines the parameters and outcome of a page render, and a source object that holds a document's
 * native bytes, an optional edited buffer with its page numbers, page metadata and callbacks, each
 * source stamped with a unique version.
 */
using Zalvidor.Native;
namespace Zalvidor.Engine;
public sealed record RenderRequest(
    int DocId,
    int Page,
    double Scale,
    int Rotate = 0,
    PixelRect?Region = null,
    bool Plain = false,
    int Tile = 0);
public sealed record RenderResult(int Width, int Height, object Image, double Milliseconds);
public sealed class RenderSource(int docId,
    NativeBuffer bytes,
    IReadOnlyList<Model.PageInfo>pages,
    Action<nint,int,nint>? preparePage = null,
    NativeBuffer? edited = null,
    IReadOnlySet<int>? editedPages = null)
{
    static int versions;
    public int DocId { get; } = docId;
    /// <summary>
    /// The shared counter is incremented atomically, so sources built concurrently still get
    /// distinct versions, starting at 1.
    /// </summary>
    public int Version { get; } = Interlocked.Increment(ref versions);
    public NativeBuffer Bytes { get; } = bytes;
    public NativeBuffer? Edited { get; } = edited;
    /// <summary>
    /// A null set becomes empty, so membership checks need no null test.
    /// </summary>
    public IReadOnlySet<int> EditedPages { get; } = editedPages ?? new HashSet<int>();
    public IReadOnlyList<Model.PageInfo> Pages { get; } = pages;
    public Action<nint,int,nint>? PreparePage { get; } = preparePage;
    /// <summary>
    /// Unlike the other members, this can be reassigned after construction, and volatile makes
    /// other threads see the latest delegate.
    /// </summary>
    public volatile Action<int,nint,bool>? Present;
}
