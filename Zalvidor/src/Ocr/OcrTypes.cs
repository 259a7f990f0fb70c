/*
 * Declares immutable positional records for RGBA pixel buffers, scored rotated boxes and
 * recognized text lines.
 */
using System.Runtime.CompilerServices;

namespace Zalvidor.Ocr;

public sealed record Rgba(int Width, int Height, byte[] Data);
public sealed record RBox(double Cx, double Cy, double W, double H, double Angle, double Score, int Tile);
public sealed record OcrLine(string Text, double Score, (double X, double Y)[] Quad, double[] At);
