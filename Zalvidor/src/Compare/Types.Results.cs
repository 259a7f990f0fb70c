/*
 * Data shapes for a comparison: the result, an image pair, rendering options and a copyable axis
 * line.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Compare;

/// <summary>
/// Record equality compares Data and Changes by reference, not by their contents.
/// </summary>
public sealed record CompareResult(int Width, int Height, byte[] Data, double Scale, Alignment Alignment, List<Change> Changes, int Found);

public sealed record ComparePictures(int Width, int Height, byte[] Overlay, byte[] Earlier);

public sealed class ComparePictureOptions
{
    /// <summary>
    /// Scale must be set at initialization; every other option may stay unset.
    /// </summary>
    public required double Scale { get; init; }
    public PixelRect? Region { get; init; }
    public double? Tolerance { get; init; }
    public IReadOnlyList<(Pt Start, Pt End)>? Ignore { get; init; }
    public bool Earlier { get; init; }
    public string? Key { get; init; }
    public int? Priority { get; init; }
}

public sealed class AxisLine
{
    public double Pos, A, B, Len;
    public AxisLine(double pos, double a, double b, double len) { Pos = pos; A = a; B = b; Len = len; }
    /// <summary>
    /// Clone copies all four values, so later edits to either instance stay separate.
    /// </summary>
    public AxisLine Clone() => new(Pos, A, B, Len);
}
