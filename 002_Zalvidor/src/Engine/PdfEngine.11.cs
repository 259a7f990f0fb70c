namespace Zalvidor.Engine;

public sealed partial class PdfEngine
{
}
