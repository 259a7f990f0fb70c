using System.Collections.Generic;

namespace Zalvidor.Engine;

/// <summary>
/// One text object on a page, with its text (<see cref="Text"/>), original text (<see cref="Original"/>), move and box (<see cref="Box"/>),
/// and its font, size, angle and color.
/// </summary>
public sealed record TextObjectInfo(
    int Op, int From, int To, bool Whole, int Obj, string Text, string Original, double[] Move, double[] Box,
    double Angle, double Size, string Color, string Font, int? FsType, string Glyphs,
    string? EditFont = null);

/// <summary>One same-font text object, possibly part of a line (<see cref="TextLineInfo"/>).</summary>
public sealed record TextPiece(int Op, int Count, string Original, string Text, string Font, double[] Move);

/// <summary>One text line: <see cref="First"/> is the line's first object and <see cref="Rest"/> the rest of its pieces.</summary>
public sealed record TextLineInfo(TextObjectInfo First, List<TextPiece> Rest, string Text, string Original, double[] Box);

/// <summary>One missing glyph for a font, and whether that font is embedded.</summary>
public sealed record GlyphCheck(string? Missing, string Font, bool Embedded);

/// <summary>A page move from one page to another, with an optional map.</summary>
public sealed record PageMove(int From, int To, double[]? Map = null);
