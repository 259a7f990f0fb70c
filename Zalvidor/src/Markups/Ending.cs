using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>A connector endpoint — a <see cref="LineEnd"/> to draw, or "not one we draw" (Other).</summary>
public readonly record struct Ending(LineEnd? End)
{
    public static Ending Other => new(null);
    /// <summary>
    /// Other yields ClosedArrow here, so test End for null to tell Other apart.
    /// </summary>
    public LineEnd Known => End ?? LineEnd.ClosedArrow;
}
