/*
 * Four async members keyed by project path and agent name. The three per-path members add a
 * relative path, with optional repoPath and oldPath strings that default to null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.AgentRun
{
    public interface IWorkingChangesService
    {
        Task<WorkingChangesView> GetAsync(string projectPath, string agentName, CancellationToken ct = default);

        Task<string> DiffAsync(string projectPath, string agentName, string relativePath, string repoPath = null,
            string oldPath = null, CancellationToken ct = default);

        Task<DocumentVersions> ReadVersionsAsync(string projectPath, string agentName, string relativePath,
            string repoPath = null, string oldPath = null, CancellationToken ct = default);
        /// <summary>
        /// Here ct comes before oldPath, unlike in DiffAsync and ReadVersionsAsync. To give oldPath
        /// by position, a caller must first pass a token; otherwise it must be named.
        /// </summary>
        Task<string> DiscardAsync(string projectPath, string agentName, string relativePath, string repoPath = null,
            CancellationToken ct = default,
            string oldPath = null);
    }
}
