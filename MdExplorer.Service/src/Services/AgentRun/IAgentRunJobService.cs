/*
 * RunAsync takes a request model. Cancel and IsRunning key on agentFilePath, and CitizenName turns
 * a project path and agent file path into a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentRunJobService
    {
        Task RunAsync(AgentRunRequestModel request, CancellationToken ct = default);
        string CitizenName(string projectPath, string agentFilePath);
        void Cancel(string agentFilePath);
        bool IsRunning(string agentFilePath);
    }
}
