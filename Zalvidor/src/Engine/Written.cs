/*
 * Holds one entry read from JSON and the shape check that builds it. Valid returns null on any
 * mismatch instead of throwing, so callers can skip malformed entries.
 */
using System.Text.Json.Serialization;
using Zalvidor.Model;

namespace Zalvidor.Engine;

/// <summary>A written entry read from JSON: a four-number rect <c>r</c>, a
/// string <c>c</c>, a key <c>k</c> that may be null and optional numbers
/// <c>g</c>.</summary>
public sealed record Written(double[] R, string C, string? K, double[]? G = null)
{
    /// <summary>Serialised even when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? K { get; init; } = K;

    /// <summary>
    /// Requires r to be exactly four numbers, c a string, and k present as either a string or null.
    /// g may be absent, but when present it must be an array of numbers, possibly empty.
    /// </summary>
    public static Written? Valid(System.Text.Json.JsonElement w)
    {
        if (w.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        if (!w.TryGetProperty("r", out var r) || r.ValueKind != System.Text.Json.JsonValueKind.Array
            || r.GetArrayLength() != 4 || !r.EnumerateArray().All(x => x.ValueKind == System.Text.Json.JsonValueKind.Number)) return null;
        if (!w.TryGetProperty("c", out var c) || c.ValueKind != System.Text.Json.JsonValueKind.String) return null;
        // A missing k is rejected even though an explicit null k is accepted.
        if (!w.TryGetProperty("k", out var k) || k.ValueKind is not (System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Null)) return null;
        double[]? g = null;
        if (w.TryGetProperty("g", out var gv))
        {
            if (gv.ValueKind != System.Text.Json.JsonValueKind.Array || !gv.EnumerateArray().All(x => x.ValueKind == System.Text.Json.JsonValueKind.Number)) return null;
            g = gv.EnumerateArray().Select(x => x.GetDouble()).ToArray();
        }
        return new Written(r.EnumerateArray().Select(x => x.GetDouble()).ToArray(), c.GetString()!,
                           k.ValueKind == System.Text.Json.JsonValueKind.String ? k.GetString() : null, g);
    }
}
