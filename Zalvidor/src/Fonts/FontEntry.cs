namespace Zalvidor.Fonts;

/// <summary>An installed face: its PostScript name, display name and file.</summary>
public sealed record FontEntry(string Ps, string Name, string File);
