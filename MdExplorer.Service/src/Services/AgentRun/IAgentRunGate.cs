/*
 * A single TryEnter per project and agent, answering with an AgentRunGateDecision.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentRunGate
    {
        AgentRunGateDecision TryEnter(string projectPath, string agentName);
    }
}
