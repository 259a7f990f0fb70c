/*
 * Abstract record base that tags every derived shape with its PdfSubtype.
 */
namespace Zalvidor.Markups;

public abstract record Shape(PdfSubtype Subtype)
{
}
