/*
 * Declares management of code roots named by alias: listing CodeRootState values, linking an alias
 * to a local path, unlinking it, and setting encoding rules or program marks, with each setter
 * returning a CodeRootState. CreateResolverAsync yields a CodeRootResolver, and ChangesAsync
 * yields a CodeRootChanges per alias.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeRootService
    {
        Task<System.Collections.Generic.IReadOnlyList<CodeRootState>> ListAsync(
            string projectPath, CancellationToken ct = default);

        Task<CodeRootResolver> CreateResolverAsync(string projectPath,
            CancellationToken ct = default);

        Task<CodeRootState> LinkAsync(string projectPath, string alias, string localPath,
            CancellationToken ct = default);

        void Unlink(string projectPath, string alias);

        Task<CodeRootState> SetEncodingsAsync(string projectPath, string alias,
            IReadOnlyList<MdExplorer.Service.Models.CodeRootEncodingRule> rules,
            CancellationToken ct = default);

        /// <summary>
        /// Keyed by a logical folder rather than an alias, with a required marked flag.
        /// </summary>
        Task<CodeRootState> SetProgramAsync(string projectPath, string logicalFolder, bool marked,
            CancellationToken ct = default);

        Task<CodeRootChanges> ChangesAsync(string projectPath, string alias,
            CancellationToken ct = default);

        /// <summary>
        /// Returns CodeRootState values like ListAsync. DismissReminder takes an alias sequence,
        /// the same shape ICodeRootBindingStore.DismissReminders accepts.
        /// </summary>
        Task<System.Collections.Generic.IReadOnlyList<CodeRootState>> PendingReminderAsync(
            string projectPath, CancellationToken ct = default);

        void DismissReminder(string projectPath, IEnumerable<string> aliases);
    }
}
