namespace Zalvidor.Model;

/// <summary>
/// Every member is nullable, so an unset value stays distinct from false or zero.
/// </summary>
public sealed class CellFormat
{
    public bool? B { get; set; }         // bold
    public bool? I { get; set; }         // italic
    public string? H { get; set; }       // horizontal align
    public string? V { get; set; }       // vertical align
    public string? Color { get; set; }   // text colour
    public double? Size { get; set; }
    public string? Fill { get; set; }    // cell background
}
