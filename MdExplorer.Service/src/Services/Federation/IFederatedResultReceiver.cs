/*
 * Receive takes a result payload and returns a Task with no value.
 */
using System.Threading.Tasks;

namespace MdExplorer.Services.Federation
{
    public interface IFederatedResultReceiver
    {
        Task Receive(string projectPath, FederatedResultPayload payload);
    }
}
