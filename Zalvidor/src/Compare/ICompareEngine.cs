/*
 * Declares an asynchronous contract through which comparison code asks an engine for renders, page
 * geometry, page text and page information, each call returning a Task.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Compare;
public interface ICompareEngine
{
    Task<RawRender> Render(string key, RenderRequest req, int priority = 1);

    /// <summary>
    /// The within argument defaults to null, so callers may leave it out.
    /// </summary>
    Task<LineWork> Geometry(int docId, int page, double[] within = null);

    Task<PageText> Text(int docId, int page);

    /// <summary>
    /// Page information is requested for a list of (docId, from, to) ranges in one call.
    /// </summary>
    Task<IReadOnlyList<PageInfo>> PageInfos(IReadOnlyList<(int docId, int from, int to)> reqs);
}
