/*
 * Contract that syncs the knowledge graph for a whole folder or for one KG file, each call tagged
 * with the KgSyncTrigger that started it.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.KnowledgeGraph
{
    public interface IKgSyncOrchestrator
    {
        Task<KgSyncOutcome> SyncFolderAsync(
            string folderAbsolutePath,
            KgSyncTrigger trigger,
            System.Threading.CancellationToken ct = default);

        Task<KgSyncOutcome> SyncFileAsync(
            string kgFileAbsolutePath,
            KgSyncTrigger trigger,
            System.Threading.CancellationToken ct = default);
    }
}
