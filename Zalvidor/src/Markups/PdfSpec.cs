using Zalvidor.Model;

namespace Zalvidor.Markups;

/// <summary>A kind's native-PDF write/read policy and annotation subtype.</summary>
public abstract class PdfSpec
{
    /// <summary>
    /// Subtype is the only abstract member; every other member has a default a kind may keep.
    /// </summary>
    public abstract PdfSubtype Subtype { get; }

    /// <summary>Bounds padding the annotation needs beyond the geometry.</summary>
    public virtual double Pad(Markup m) => 0;
    /// <summary>The opacity the annotation is emitted at.</summary>
    public virtual double Opacity(Markup m) => m.Style.Opacity;
    /// <summary>Whether the kind is emitted with an appearance.</summary>
    public virtual bool Appearance => true;
    /// <summary>The underlay markup emitted for the fill, or null if none.</summary>
    public virtual Markup? FillUnderlay(Markup m) => null;
    /// <summary>
    /// By default Composes is false, and Compose and Write do nothing, so a kind overriding none of
    /// these emits nothing through them.
    /// </summary>
    public virtual bool Composes => false;
    public virtual void Compose(Markup m, IAnnotComposer c) { }
    public virtual void Write(Markup m, IAnnotWriter w) { }
    /// <summary>Whether annotations can be read back into this kind.</summary>
    public virtual bool Reads => false;
    /// <summary>The markup a read annotation decomposes to, or null if it is none of this kind's forms.</summary>
    public virtual Markup? Read(IAnnotReader r) => null;
}
