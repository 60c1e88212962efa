/*
 * Contract for a Redmine client that verifies identity, searches, reads, creates and updates
 * issues, and fetches attachments. Every member takes a RedmineConnection as its first argument,
 * so the connection is passed on each call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.Redmine
{
    /// <summary>
    /// Client verso un Redmine: verifica identita', cerca, legge e aggiorna issue e allegati.
    /// </summary>
    public interface IRedmineClient
    {
        /// <summary>
        /// Risoluzione dell'identita'.
        /// </summary>
        Task<RedmineUser> VerifyAsync(RedmineConnection conn, CancellationToken ct = default);

        Task<IReadOnlyList<RedmineIssueSummary>> SearchIssuesAsync(RedmineConnection conn, RedmineIssueQuery query, CancellationToken ct = default);

        /// <summary>
        /// Lettura del dettaglio di una issue.
        /// </summary>
        Task<RedmineIssueDetail> GetIssueAsync(RedmineConnection conn, int id, CancellationToken ct = default);

        Task<RedmineProjectOptions> ProjectOptionsAsync(RedmineConnection conn, string project, CancellationToken ct = default);

        /// <summary>
        /// Create and update share RedmineIssueChange and both return the resulting
        /// RedmineIssueDetail; update also takes the issue id.
        /// </summary>
        Task<RedmineIssueDetail> CreateIssueAsync(RedmineConnection conn, RedmineIssueChange change, CancellationToken ct = default);

        Task<RedmineIssueDetail> UpdateIssueAsync(RedmineConnection conn, int id, RedmineIssueChange change, CancellationToken ct = default);

        Task<RedmineAttachment> GetAttachmentAsync(RedmineConnection conn, int attachmentId, CancellationToken ct = default);

        /// <summary>
        /// Writes the attachment's content into the caller's target stream and returns a long.
        /// </summary>
        Task<long> DownloadAttachmentAsync(RedmineConnection conn, RedmineAttachment attachment, System.IO.Stream target, CancellationToken ct = default);
    }
}
