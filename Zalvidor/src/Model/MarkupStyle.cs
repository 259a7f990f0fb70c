/*
 * Style values for one markup: stroke, width, opacity and font size have non-null defaults, and
 * the rest stay null when unset.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Zalvidor.Model;

public sealed class MarkupStyle
{
    /// <summary>
    /// Fill is written to JSON even when null, overriding any options that skip null values.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Fill { get; set; }
    public double? FillOpacity { get; set; }
    public string? BoxFill { get; set; }
    public double? BoxOpacity { get; set; }
    public string Stroke { get; set; } = "#ff0000";
    public double Width { get; set; } = 1;
    public double Opacity { get; set; } = 1;
    public string? TextColor { get; set; }
    public double FontSize { get; set; } = 10;
    public bool? Border { get; set; }
    // Lines
    public LineStyle? Dash { get; set; }
    public double[]? DashArray { get; set; }
    public LineEnd[]? Endings { get; set; }
    public double[]? EndScales { get; set; }
    public double? SymbolScale { get; set; }
    // Free text
    public string? Font { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public TextAlign? Align { get; set; }
    public double? LineHeight { get; set; }
    public bool? Tight { get; set; }

    /// <summary>
    /// MemberwiseClone shares the three arrays with the original, so Fix replaces them with copies;
    /// the other members are strings or values and need no copying.
    /// </summary>
    public MarkupStyle Clone()
    {
        MarkupStyle c = (MarkupStyle)MemberwiseClone();
        return Fix(c);
    }

    /// <summary>
    /// Null arrays stay null through the null-conditional ToArray calls.
    /// </summary>
    private MarkupStyle Fix(MarkupStyle c)
    {
        c.DashArray = DashArray?.ToArray();
        c.Endings = Endings?.ToArray();
        c.EndScales = EndScales?.ToArray();
        return c;
    }
}
