/*
 * Optional link destination: a URL, a page string or an index.
 */
namespace Zalvidor.Model;

public sealed class LinkTarget
{
    public string? Url { get; set; }
    public string? Page { get; set; }
    public int? Index { get; set; }
}
