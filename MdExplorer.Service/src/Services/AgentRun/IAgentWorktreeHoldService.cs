/*
 * Four members keyed by project path and agent name. Open takes a reason string, ReasonFor returns
 * one, and Close needs a discardWork flag.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentWorktreeHoldService
    {
        bool IsHeld(string projectPath, string agentName);
        string ReasonFor(string projectPath, string agentName);
        void Open(string projectPath, string agentName, string reason);
        InterventionCloseResult Close(string projectPath, string agentName, bool discardWork);
    }
}
