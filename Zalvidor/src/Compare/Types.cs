using Zalvidor.Model;

namespace Zalvidor.Compare;

/// <summary>A <c>Width×Height</c> RGBA raster.</summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Rgba">The pixel bytes.</param>
public sealed record RawRender(int Width, int Height, byte[] Rgba);

/// <summary>One page as shown, drawable at <see cref="Rotate"/>.</summary>
public sealed record ShownPage(
    int        Src,
    int        SrcIndex,
    int        Rotate,
    PageInfo   Info,
    Mat        Inv);

/// <summary>A scale-and-translate map between two pages.</summary>
/// <param name="S">Scale factor.</param>
/// <param name="Tx">Horizontal translation.</param>
/// <param name="Ty">Vertical translation.</param>
/// <param name="Pre">Optional extra matrix.</param>
public record Similarity(double S, double Tx, double Ty, Mat? Pre = null)
{
    /// <summary>No map.</summary>
    public static readonly Similarity Identity = new(1, 0, 0, null);
}

/// <summary>Similarity + how it was fit.</summary>
/// <param name="Method">The fitting method.</param>
/// <param name="Matched">Match count of the winning map.</param>
public sealed record Alignment(double S, double Tx, double Ty, AlignMethod Method, double Matched, Mat? Pre = null)
    : Similarity(S, Tx, Ty, Pre);

/// <summary>Options for comparing two revisions of a page.</summary>
public sealed class RevisionCompareOptions
{
    /// <summary>
    /// Null means unset; no default is given here.
    /// </summary>
    public double? Tolerance { get; init; }
    /// <summary>
    /// Defaults to true, so leaving it out of an initializer keeps it on.
    /// </summary>
    public bool Moves { get; init; } = true;
    /// <summary>Rects left out of the comparison.</summary>
    public IReadOnlyList<(Pt A, Pt B)>? Ignore { get; init; }
    /// <summary>An alignment already known to the caller.</summary>
    public Similarity? Align { get; init; }
    public string? Key { get; init; }
    public int? Priority { get; init; }
}

