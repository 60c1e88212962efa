/*
 * BeforeTurnAsync is async and cancellable, while AfterTurn is synchronous; both take only the
 * project path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeGraphTurnRefresher
    {
        Task BeforeTurnAsync(string projectPath, CancellationToken ct = default);
        void AfterTurn(string projectPath);
    }
}
