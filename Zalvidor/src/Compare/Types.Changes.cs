using Zalvidor.Model;

namespace Zalvidor.Compare;

/// <summary>
/// One change found between two page revisions.
/// </summary>
public sealed class Change
{
    /// <summary>
    /// Outline and Px are required, so every object initializer must set them; the other members
    /// may be left out.
    /// </summary>
    public required List<Pt> Outline { get; set; }
    public bool Rect { get; set; }
    public (Pt A, Pt B) Box { get; set; }          // bbox in page pts
    public required List<Pt> Px { get; set; }
    public ChangeKind Kind { get; set; }
    public string Detail { get; set; } = "";
    public Pt? Move { get; set; }
    /// <summary>Index of the matching change in the same list.</summary>
    public int? Pair { get; set; }
}
