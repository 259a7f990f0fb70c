/*
 * Defines the enumerations of the markup model. Each of these enums except BorderKind carries
 * System.Text.Json's generic string-enum converter, so values are written as text rather than
 * integers. Members tagged with JsonStringEnumMemberName use the lowercase token given there, and
 * the others use their C# name as spelled.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zalvidor.Model;

#region Enums

/// <summary>Line-ending glyph.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<LineEnd>))]
public enum LineEnd
{
  /// <summary>
  /// There are no member-name attributes here, so ClosedArrow is written "ClosedArrow". None is 0
  /// and so is the default value.
  /// </summary>
  None, Square, Circle, Diamond, OpenArrow, ClosedArrow, Butt, ROpenArrow, RClosedArrow, Slash
}

/// <summary>Dash style. Serialized as lowercase tokens.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<LineStyle>))]
public enum LineStyle
{
  /// <summary>
  /// The token, not the C# name, is the stored form: renaming a member is harmless, but changing a
  /// token stops existing JSON holding it from reading back. Solid is 0 and is the default.
  /// </summary>
  [JsonStringEnumMemberName("solid")] Solid,
  [JsonStringEnumMemberName("dashed")] Dashed,
  [JsonStringEnumMemberName("hidden")] Hidden,
  [JsonStringEnumMemberName("dotted")] Dotted,
  [JsonStringEnumMemberName("dashdot")] DashDot,
  [JsonStringEnumMemberName("center")] Center,
  [JsonStringEnumMemberName("phantom")] Phantom
}

/// <summary>Serialized lowercase tokens.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<MarkupType>))]
public enum MarkupType
{
  /// <summary>
  /// Each of the 27 tokens is its member name in lower case, so CloudCallout becomes
  /// "cloudcallout". Rect, as member 0, is the default.
  /// </summary>
  [JsonStringEnumMemberName("rect")] Rect,
  [JsonStringEnumMemberName("ellipse")] Ellipse,
  [JsonStringEnumMemberName("cloud")] Cloud,
  [JsonStringEnumMemberName("line")] Line,
  [JsonStringEnumMemberName("arrow")] Arrow,
  [JsonStringEnumMemberName("arrow2")] Arrow2,
  [JsonStringEnumMemberName("span")] Span,
  [JsonStringEnumMemberName("polyline")] Polyline,
  [JsonStringEnumMemberName("polygon")] Polygon,
  [JsonStringEnumMemberName("ink")] Ink,
  [JsonStringEnumMemberName("text")] Text,
  [JsonStringEnumMemberName("callout")] Callout,
  [JsonStringEnumMemberName("cloudcallout")] CloudCallout,
  [JsonStringEnumMemberName("highlight")] Highlight,
  [JsonStringEnumMemberName("underline")] Underline,
  [JsonStringEnumMemberName("strikeout")] Strikeout,
  [JsonStringEnumMemberName("length")] Length,
  [JsonStringEnumMemberName("area")] Area,
  [JsonStringEnumMemberName("perimeter")] Perimeter,
  [JsonStringEnumMemberName("angle")] Angle,
  [JsonStringEnumMemberName("radius")] Radius,
  [JsonStringEnumMemberName("count")] Count,
  [JsonStringEnumMemberName("stamp")] Stamp,
  [JsonStringEnumMemberName("image")] Image,
  [JsonStringEnumMemberName("link")] Link,
  [JsonStringEnumMemberName("viewport")] Viewport,
  [JsonStringEnumMemberName("table")] Table
}

/// <summary>Border presence on load.</summary>
public enum BorderKind { None = 0, Optional, Always }

/// <summary>Horizontal text alignment. Serialized as "left"/"center"/"right".</summary>
[JsonConverter(typeof(JsonStringEnumConverter<TextAlign>))]
public enum TextAlign
{
  [JsonStringEnumMemberName("left")] Left,
  [JsonStringEnumMemberName("center")] Center,
  [JsonStringEnumMemberName("right")] Right
}

/// <summary>Length display unit (FtIn = feet-inch).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<LengthUnit>))]
public enum LengthUnit
{
  /// <summary>
  /// Mm is 0 and the default. FtIn, token "ftin", has no counterpart in AreaUnit.
  /// </summary>
  [JsonStringEnumMemberName("mm")] Mm,
  [JsonStringEnumMemberName("cm")] Cm,
  [JsonStringEnumMemberName("m")] M,
  [JsonStringEnumMemberName("in")] In,
  [JsonStringEnumMemberName("ft")] Ft,
  [JsonStringEnumMemberName("ftin")] FtIn
}

/// <summary>Display unit for area.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AreaUnit>))]
public enum AreaUnit
{
  /// <summary>
  /// Uses the same tokens as LengthUnit minus "ftin", but it is a separate type, so the two do not
  /// convert without a cast.
  /// </summary>
  [JsonStringEnumMemberName("mm")] Mm,
  [JsonStringEnumMemberName("cm")] Cm,
  [JsonStringEnumMemberName("m")] M,
  [JsonStringEnumMemberName("in")] In,
  [JsonStringEnumMemberName("ft")] Ft
}

/// <summary>Review-workflow status.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ReviewStatus>))]
public enum ReviewStatus { Accepted, Rejected, Cancelled, Completed }

#endregion
