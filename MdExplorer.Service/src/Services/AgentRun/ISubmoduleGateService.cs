/*
 * RecordTouchedAsync takes a worktree path besides project and agent, while the other three
 * members are synchronous. OnCommitDetected has the same signature as the member on
 * IAgentScheduleEventService.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.AgentRun
{
    public interface ISubmoduleGateService
    {
        Task<bool> RecordTouchedAsync(string projectPath, string agentName, string worktreePath, CancellationToken ct = default);
        string CheckAwaitingPush(string projectPath);
        void OnCommitDetected(string projectPath);
        string GetResolvedSubmoduleSha(string projectPath);
    }
}
