/*
 * Two-valued enum: by default numbering, User is 0 and Agent is 1.
 */
namespace MdExplorer.Services.AgentRun
{
    public enum ChangesContextKind
    {
        User,
        Agent
    }
}
