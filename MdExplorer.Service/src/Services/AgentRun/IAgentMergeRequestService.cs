/*
 * Declares operations on AgentMergeRequest values. Open returns one built from branch names, a
 * head commit and changed files. Get, ApproveAsync, Reject and Rework take its Guid. Pending and
 * Stopped list requests per project.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Abstractions.Entities.UserDB;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentMergeRequestService
    {
        /// <summary>
        /// runId, triggerMessageId and baseBranch default to null, so callers may leave them out.
        /// </summary>
        AgentMergeRequest Open(string projectPath, string agentName, string publishedBranch, string localBranch,
            string headSha, IEnumerable<ChangedFile> changed, string runId = null, string triggerMessageId = null,
            string baseBranch = null);

        IReadOnlyList<AgentMergeRequest> Pending(string projectPath);
        string PublishedBranchOf(string localBranch);
        Task<string> PublishCopyAsync(string projectPath, string agentName, string deskPath, string localBranch,
            CancellationToken ct = default);
        AgentMergeRequest Get(Guid id);
        IReadOnlyList<ChangedFile> FilesOf(AgentMergeRequest request);
        /// <summary>
        /// The caller passes seenCommit along with the id, and the Task yields an
        /// AgentMergeRequest.
        /// </summary>
        Task<AgentMergeRequest> ApproveAsync(Guid id, string seenCommit, CancellationToken ct = default);
        Task<string> IntoBranchAsync(AgentMergeRequest request, CancellationToken ct = default);
        Task<FolderUpdate> BringFolderForwardAsync(AgentMergeRequest request, string into,
            CancellationToken ct = default);
        AgentMergeRequest Reject(Guid id, string note);
        IReadOnlyList<AgentMergeRequest> Stopped(string projectPath);
        AgentMergeRequest Rework(Guid id);
        /// <summary>
        /// Returns a nullable count and gives a reason through the out parameter why.
        /// IAgentWorkflowExecutor.ReworksLeft has the same shape plus an out linked flag.
        /// </summary>
        int? ReworksLeft(AgentMergeRequest request, out string why);
        bool SomeoneIsWaitingFor(AgentMergeRequest request);
    }
}
