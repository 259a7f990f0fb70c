using System.Collections.Generic;

namespace Zalvidor.Office;

/// <summary>
/// A raster image placed into a target document page. Png tells whether Data is PNG;
/// W/H are the desired dimensions.
/// </summary>
public sealed record PagePicture(byte[] Data, bool Png, double W, double H);

/// <summary>
/// A raster image placed into a spreadsheet cell. Row/Col give the cell position;
/// W/H are the desired dimensions.
/// </summary>
public sealed record SheetPicture(int Row, int Col, byte[] Png, int W, int H);

/// <summary>
/// One worksheet of a spreadsheet document. Rows hold the cell values, one list per row;
/// Widths are optional column widths; Bold holds row indexes (into Rows) styled as bold;
/// Pictures are images anchored to cells.
/// </summary>
public sealed record Sheet(string Name, List<List<object>> Rows, List<double>? Widths = null, List<int>? Bold = null, List<SheetPicture>? Pictures = null);
