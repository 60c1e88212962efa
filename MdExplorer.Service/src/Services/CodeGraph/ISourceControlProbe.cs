/*
 * One async probe of an absolute folder path that returns SourceControlInfo, with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    public interface ISourceControlProbe
    {
        Task<SourceControlInfo> ProbeAsync(string folderAbsolute, CancellationToken ct = default);
    }
}
