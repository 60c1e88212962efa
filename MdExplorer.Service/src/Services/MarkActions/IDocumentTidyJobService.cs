using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.MarkActions
{
    /// <summary>Mark's tidying of a document's images, one job per connection, its progress sent to that connection.</summary>
    public interface IDocumentTidyJobService
    {
        Task RunAsync(string connectionId, string documentFullPath, string projectPath, CancellationToken ct = default);

        void Cancel(string connectionId);
    }
}
