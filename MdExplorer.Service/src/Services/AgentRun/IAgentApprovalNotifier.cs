/*
 * Declares a lookup of approval recipients for a producer agent, a string summary per agent, and
 * Notify, which takes one recipient string and a file sequence and returns an ApprovalNotice.
 */
using System.Collections.Generic;
using MdExplorer.Features.Agents;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentApprovalNotifier
    {
        IReadOnlyList<ApprovalRecipient> CandidatesFor(string projectPath, string producerAgent);
        string SummaryOf(string projectPath, string agentName);
        ApprovalNotice Notify(string projectPath, string producerAgent, string recipient, IEnumerable<string> files);
    }
}
