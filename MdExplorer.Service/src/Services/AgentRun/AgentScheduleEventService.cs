/*
 * Declares three contracts: a project-opened handler that also takes commit notices, a poller with
 * a force flag defaulting to false, and a bell whose Ring adds a round id to the poller's Ring.
 */
using System.Threading.Tasks;
using MdExplorer.Abstractions.Services;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentScheduleEventService : IProjectOpenedEventHandler
    {
        void OnCommitDetected(string projectPath);
    }

    public interface IWorkflowPoller
    {
        Task<bool> PollAsync(string projectPath, bool force = false);
        void Ring(string projectPath);
    }

    public interface IWorkflowBell
    {
        void Ring(string projectPath, string roundId);
    }
}
