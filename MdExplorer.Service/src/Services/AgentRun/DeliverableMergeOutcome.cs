/*
 * Four outcomes numbered 0 to 3 in declared order, with Merged as 0.
 */
namespace MdExplorer.Services.AgentRun
{
    public enum DeliverableMergeOutcome
    {
        Merged,
        Conflict,
        Failed,
        Moved
    }
}
