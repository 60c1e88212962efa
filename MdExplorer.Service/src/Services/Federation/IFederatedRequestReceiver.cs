/*
 * Receive takes a request payload for a project and returns a Guid.
 */
using System;

namespace MdExplorer.Services.Federation
{
    public interface IFederatedRequestReceiver
    {
        Guid Receive(string projectPath, FederatedRequestPayload payload);
    }
}
