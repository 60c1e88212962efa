/*
 * A single Enqueue call that maps an EnqueueRequest to an EnqueueResult.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentMailbox
    {
        EnqueueResult Enqueue(EnqueueRequest request);
    }
}
