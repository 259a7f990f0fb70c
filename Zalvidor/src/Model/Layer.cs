namespace Zalvidor.Model;

/// <summary>A document layer: named, with optional hidden and locked flags.</summary>
public sealed record Layer(string Name, bool? Hidden = null, bool? Locked = null);
