/*
 * Describe returns a project's AgentOwnersView, and AssignToMe takes agent names and returns a
 * list of AgentOwnerVerdict.
 */
using System.Collections.Generic;
using MdExplorer.Features.Agents;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentOwnershipDesk
    {
        AgentOwnersView Describe(string projectPath);
        IReadOnlyList<AgentOwnerVerdict> AssignToMe(string projectPath, IEnumerable<string> agentNames);
    }
}
