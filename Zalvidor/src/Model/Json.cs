using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvidor.Model;

/// <summary>The one set of serializer options: camelCase names, nulls left out, points as [x, y].</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>An enum value's stored token, e.g. "rect" for MarkupType.Rect.</summary>
    public static string Name<TEnum>(TEnum value) where TEnum : struct, Enum =>
        JsonSerializer.Serialize(value, Options).Trim('"');

    /// <summary>A markup from its JSON form, on the page it names; null when unsalvageable or off the document.</summary>
    public static Markup? Markup(JsonElement e, int pageCount) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("page", out var p) && p.TryGetInt32(out var page)
            && page >= 0 && page < pageCount ? Sanitize.Markup(e, page) : null;
}
