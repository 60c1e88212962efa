/*
 * Two Check overloads return an AgentOwnerVerdict; one also takes ProjectFiles, the type
 * IAgentWorkflowExecutor.RoundFiles returns. Two bool tests take an AgentRegistryEntry.
 */
using MdExplorer.Features.Agents;
using MdExplorer.Features.Agents.Workflow;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentWakeGuard
    {
        AgentOwnerVerdict Check(string projectPath, string agentName);
        AgentOwnerVerdict Check(string projectPath, string agentName, ProjectFiles files);
        bool WorksElsewhere(string projectPath, AgentRegistryEntry agent);
        bool CanBeWrittenTo(string projectPath, AgentRegistryEntry agent);
    }
}
