/*
 * Builds a FederationAnnounce from a project path, a git origin, a git email and a list of trusted
 * agent roster entries.
 */
using System.Collections.Generic;
using MdExplorer.Features.Agents;

namespace MdExplorer.Services.Federation
{
    public interface IFederationPresenceService
    {
        FederationAnnounce BuildAnnounce(string projectPath, string gitOrigin, string gitEmail, IReadOnlyList<AgentRosterEntry> trustedAgents);
    }
}
