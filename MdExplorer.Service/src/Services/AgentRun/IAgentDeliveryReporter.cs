/*
 * Takes a DeliveryAttempt, the type TryCommitAndPushBranchAsync returns; contextId defaults to
 * null.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentDeliveryReporter
    {
        void ReportNotPublished(string projectPath, string agentName, DeliveryAttempt attempt,
            string contextId = null);
    }
}
