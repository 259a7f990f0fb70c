/*
 * Declares what each markup kind supplies: drawing into visible and hit lists, named handles, snap
 * points, hit testing, and a PdfSpec export/import policy.
 */
using System.Collections.Generic;
using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>The behaviour of one markup kind.</summary>
public abstract class Kind
{
    public abstract MarkupType Type { get; }
    public abstract Gesture Gesture { get; }
    public abstract bool Snaps { get; }
    public abstract MarkupStyle DefaultStyle();
    public abstract void Draw(Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit);
    public abstract List<PageHandle> Handles(Markup m);
    public abstract void Snap(Markup m, ISnapSink sink);
    public abstract bool Touches(Markup m, IHitKit hit);
    public abstract PdfSpec Pdf { get; }

    /// <summary>
    /// Builds a MarkupStyle; strokeWidth sets Width, and fill, text color and border stay null
    /// unless given.
    /// </summary>
    protected static MarkupStyle S(string stroke, string? fill = null, double strokeWidth = 1, double opacity = 1, double fontSize = 10,
        string? textColor = null, bool? border = null) =>
        new() { Stroke = stroke, Fill = fill, Width = strokeWidth, Opacity = opacity, FontSize = fontSize,
            TextColor = textColor, Border = border };
}
