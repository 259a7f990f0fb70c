
namespace Zalvidor.Model;

/// <summary>
/// Default colour / box / opacity-only flags for a markup type.
/// </summary>
public sealed record TypeInfo(string Subject, int MinPoints, bool Box, bool TextBox = false,
    BorderKind Border = BorderKind.None, bool StrokeIsBorder = false, bool OpacityOnly = false);
