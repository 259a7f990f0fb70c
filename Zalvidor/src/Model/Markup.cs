/*
 * Markup holds one annotation: its page, type, points, style, text and author fields, with many
 * nullable extras left null when unused. Clone.Deep copies a value by serializing it to UTF-8 JSON
 * and deserializing it back with the same Json.Options, so a copy keeps only what that round trip
 * keeps.
 */
using System.Text.Json;

namespace Zalvidor.Model;

public sealed class Markup
{
    public string Id { get; set; } = "";
    public int Page { get; set; }
    public MarkupType Type { get; set; }
    public List<Pt> Points { get; set; } = new();
    public MarkupStyle Style { get; set; } = new();
    public string Text { get; set; } = "";
    public string Comment { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Author { get; set; } = "";
    public string Created { get; set; } = "";
    public string Modified { get; set; } = "";
    public ReviewStatus? Status { get; set; }
    public string? StatusBy { get; set; }
    public bool? Locked { get; set; }
    public List<Reply>? Replies { get; set; }
    public string? Layer { get; set; }
    public List<List<Pt>>? Strokes { get; set; }
    public List<List<Pt>>? Quads { get; set; }
    public List<Pt?>? Knees { get; set; }
    public int? Rot { get; set; }
    public double? Angle { get; set; }
    public string? ImageId { get; set; }
    public PageScale? Scale { get; set; }
    public List<List<Pt>>? Cutouts { get; set; }
    public double? Depth { get; set; }
    public string? Seq { get; set; }
    public LinkTarget? Link { get; set; }
    public List<Pt>? Redact { get; set; }
    public TableData? Table { get; set; }
    public double? Cloudy { get; set; }
    public List<Pt>? Outline { get; set; }
    public bool? Restacked { get; set; }

    /// <summary>
    /// The type name is fully qualified because, inside Markup, a bare Clone resolves to this
    /// method rather than to the static class.
    /// </summary>
    public Markup Clone() => Zalvidor.Model.Clone.Deep(this);
}

/// <summary>
/// A null reference argument serializes to JSON null and deserializes back to null, which the
/// null-forgiving operator passes through to the caller.
/// </summary>
public static class Clone
{
    // Deep copy by a JSON round-trip.
    public static T Deep<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Json.Options), Json.Options)!;
}
