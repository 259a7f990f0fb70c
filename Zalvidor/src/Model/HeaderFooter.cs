using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalvidor.Model;

/// <summary>
/// Header and footer text: six slots (header left, centre, right; footer left, centre, right),
/// drawn on pages From..To (1-based; To 0 means the last page). Stored as PMKP_HeaderFooter.
/// </summary>
public sealed class HeaderFooter
{
    public string[] Text { get; set; } = ["", "", "", "", "", ""];
    public double Size { get; set; } = 9;
    public string Color { get; set; } = "#000000";
    /// <summary>In points.</summary>
    public double Margin { get; set; } = 36;
    public int From { get; set; } = 1;
    public int To { get; set; }

    public static HeaderFooter Default => new();

    /// <summary>Fills {page}, {pages} and {file} (without its .pdf).</summary>
    public static string Fill(string text, int page, int pages, string file) =>
        Regex.Replace(Regex.Replace(Regex.Replace(text, @"\{page\}", page.ToString()),
            @"\{pages\}", pages.ToString()), @"\{file\}",
            Regex.Replace(file ?? "", @"\.pdf$", "", RegexOptions.IgnoreCase));

    /// <summary>Slot i: header for 0..2, footer for 3..5; left, centre or right.</summary>
    public static (bool Top, string Side) Slot(int i) =>
        (i < 3, (i % 3) switch { 0 => "left", 2 => "right", _ => "centre" });

    /// <summary>The top baseline sits at the margin plus 0.72 of the size, the bottom one at the margin.</summary>
    public double Baseline(bool top, double pageHeight) => top ? Margin + Size * .72 : pageHeight - Margin;

    /// <summary>From its stored JSON, clamped; null when there is no text to draw.</summary>
    public static HeaderFooter? Sanitize(JsonElement r)
    {
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("text", out var t) || t.ValueKind != JsonValueKind.Array)
            return null;
        var hf = new HeaderFooter();
        int i = 0;
        foreach (var s in t.EnumerateArray())
        {
            if (i == 6) break;
            hf.Text[i++] = s.ValueKind == JsonValueKind.String ? s.GetString()!.Replace("\r", "").Replace("\n", " ") is var v && v.Length > 500 ? v[..500] : v : "";
        }
        if (hf.Text.All(x => x.Trim().Length == 0)) return null;
        hf.Size = Math.Clamp(Num(r, "size", 9), 4, 72);
        hf.Margin = Math.Clamp(Num(r, "margin", 36), 0, 400);
        hf.From = (int)Math.Clamp(Num(r, "from", 1), 1, 100000);
        hf.To = (int)Math.Clamp(Num(r, "to", 0), 0, 100000);
        if (r.TryGetProperty("color", out var c) && c.ValueKind == JsonValueKind.String && Model.Sanitize.IsHex(c.GetString()!))
            hf.Color = c.GetString()!;
        return hf;
    }

    private static double Num(JsonElement o, string k, double dflt) =>
        o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var v) && double.IsFinite(v) ? v : dflt;
}
