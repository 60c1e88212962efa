/*
 * A single check keyed by project path and agent name, answering with a string.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentAvailabilityPolicy
    {
        string CheckDeferral(string projectPath, string agentName);
    }
}
