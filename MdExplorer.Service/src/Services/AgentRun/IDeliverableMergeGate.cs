/*
 * One async yes-or-no check per project, agent and branch, with an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.AgentRun
{
    public interface IDeliverableMergeGate
    {
        Task<bool> ShouldMergeAsync(string projectPath, string agentName, string branch,
            CancellationToken ct = default);
    }
}
