/*
 * Measurement scale for a page; Clone makes a shallow copy via MemberwiseClone.
 */
namespace Zalvidor.Model;

public sealed class PageScale
{
    public double UnitsPerPoint { get; set; }
    public LengthUnit Unit { get; set; }
    public string Label { get; set; } = "";
    public int? Precision { get; set; }
    public AreaUnit? AreaUnit { get; set; }

    public PageScale Clone() => (PageScale)MemberwiseClone();
}
