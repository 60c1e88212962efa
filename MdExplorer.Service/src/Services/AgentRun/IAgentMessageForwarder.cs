/*
 * Forwards one AgentMessage with an AgentOwnerVerdict, the type IAgentWakeGuard.Check returns, and
 * yields a RelayDelivery; ct is optional.
 */
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Agents;
using MdExplorer.Services.Federation;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentMessageForwarder
    {
        Task<RelayDelivery> ForwardAsync(AgentMessage message, AgentOwnerVerdict owner,
            CancellationToken ct = default);
    }
}
