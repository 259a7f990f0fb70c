/*
 * Table contents and layout: row and column counts, a grid of cell text, optional sizes, merges
 * and keyed cell formats. Clone deep-copies by JSON round trip.
 */
namespace Zalvidor.Model;

public sealed class TableData
{
    public int Rows { get; set; }
    public int Cols { get; set; }
    public List<List<string>> Cells { get; set; } = new();
    public bool Header { get; set; }
    public int Rot { get; set; }
    public double[]? ColW { get; set; }
    public double[]? RowH { get; set; }
    public List<TableMerge>? Merges { get; set; }
    public Dictionary<string, CellFormat>? Fmt { get; set; }

    public TableData Clone() => Zalvidor.Model.Clone.Deep(this);
}
