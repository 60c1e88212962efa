/*
 * Declares branch, commit and worktree operations: preparing and locating agent worktrees,
 * committing, pushing, publishing and merging branches, listing slots and pruning. Most members
 * are keyed by projectPath and agentName; a few take a worktreePath or repositoryPath directly.
 * Every member except WorktreeRootForProject and ReleaseSlot returns a Task and takes an optional
 * CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentWorktreeManager
    {
        Task<BranchMerge> MergeBranchOnOriginAsync(string projectPath, string source, string into,
            string message, CancellationToken ct = default);
        Task<string> EnsureWorktreeAsync(string projectPath, string agentName, CancellationToken ct = default);
        /// <summary>
        /// ContinueInHeldCopyAsync, ContinueChainAsync and PrepareForRunAsync all return
        /// WorktreePrepareResult. ContinueChainAsync keys on an expected branch instead of an agent
        /// name.
        /// </summary>
        Task<WorktreePrepareResult> ContinueInHeldCopyAsync(string projectPath, string agentName,
            CancellationToken ct = default);
        Task<WorktreePrepareResult> ContinueChainAsync(string projectPath, string expectedBranch,
            CancellationToken ct = default);
        Task<IReadOnlyDictionary<string, string>> AgentGitIdentityAsync(string projectPath, string agentName,
            CancellationToken ct = default);
        /// <summary>
        /// activityId is required, while baseBranch and handoffRef default to null.
        /// </summary>
        Task<WorktreePrepareResult> PrepareForRunAsync(string projectPath, string agentName, string activityId,
            string baseBranch = null, string handoffRef = null, CancellationToken ct = default);
        Task RemoveWorktreeAsync(string projectPath, string agentName, CancellationToken ct = default);
        /// <summary>
        /// There are two commit-and-push variants. This one returns HandoffPushResult. The Try form
        /// returns a DeliveryAttempt, which IAgentDeliveryReporter.ReportNotPublished accepts.
        /// </summary>
        Task<HandoffPushResult> CommitAndPushBranchAsync(string projectPath, string agentName,
            string commitMessage, CancellationToken ct = default);
        Task<DeliveryAttempt> TryCommitAndPushBranchAsync(string projectPath, string agentName,
            string commitMessage, CancellationToken ct = default);
        Task<IReadOnlyList<ChangedFile>> ChangedFilesAsync(string projectPath, string agentName,
            CancellationToken ct = default);
        Task<bool> MergeBranchAsync(string projectPath, string sourceRef, string intoBranch,
            CancellationToken ct = default);
        /// <summary>
        /// Takes an activity branch, a specific commit and the target branch, and yields a
        /// DeliverableMerge.
        /// </summary>
        Task<DeliverableMerge> MergeDeliverableAsync(string projectPath, string agentName, string activityBranch,
            string commit, string intoBranch, CancellationToken ct = default);
        Task<string> TargetBranchOfAsync(string projectPath, string localBranch, CancellationToken ct = default);
        /// <summary>
        /// Yields FolderUpdate, the same type IAgentMergeRequestService.BringFolderForwardAsync
        /// returns.
        /// </summary>
        Task<FolderUpdate> FastForwardProjectAsync(string projectPath, string branch,
            CancellationToken ct = default);
        /// <summary>
        /// remoteToo has no default, so each caller must choose it.
        /// </summary>
        Task DeleteBranchAsync(string projectPath, string branch, bool remoteToo, CancellationToken ct = default);
        Task<IReadOnlyList<string>> ListMergedAgentBranchesAsync(string projectPath,
            string intoBranch, CancellationToken ct = default);
        Task<IReadOnlyList<string>> GetDirtySubmodulesAsync(string worktreePath,
            CancellationToken ct = default);
        string WorktreeRootForProject(string projectPath);
        Task<string> FindAgentWorktreeAsync(string projectPath, string agentName, CancellationToken ct = default);
        Task<string> CurrentBranchAsync(string worktreePath, CancellationToken ct = default);
        Task<string> ReadFileAtAsync(string projectPath, string commit, string relativePath,
            CancellationToken ct = default);
        Task<string> OriginDefaultAsync(string projectPath, CancellationToken ct = default);
        Task<bool> HasWorkToHandOverAsync(string projectPath, string agentName, CancellationToken ct = default);
        /// <summary>
        /// ListSlotsAsync returns WorktreeSlot values. RemoveSlotAsync takes an int slot index,
        /// while ReleaseSlot takes a worktree path and is synchronous.
        /// </summary>
        Task<IReadOnlyList<WorktreeSlot>> ListSlotsAsync(string projectPath, CancellationToken ct = default);
        Task<string> MaterializeForReviewAsync(string projectPath, string agentName, string localBranch,
            CancellationToken ct = default);
        Task<IReadOnlyList<string>> UncommittedAsync(string worktreePath, CancellationToken ct = default);
        /// <summary>
        /// CommitAllAsAgentAsync adds project and agent to the repository path and message that
        /// CommitAllAsync takes, and both yield a string.
        /// </summary>
        Task<string> CommitAllAsAgentAsync(string projectPath, string agentName, string repositoryPath,
            string message, CancellationToken ct = default);
        Task<string> CommitAllAsync(string repositoryPath, string message, CancellationToken ct = default);
        /// <summary>
        /// Yields an int count for a worktree measured against a published branch name.
        /// </summary>
        Task<int> UnpublishedCommitsAsync(string worktreePath, string publishedBranch,
            CancellationToken ct = default);
        /// <summary>
        /// Yields a named tuple of two strings, Commit and Url.
        /// </summary>
        Task<(string Commit, string Url)> PublishToAsync(string worktreePath, string publishedBranch,
            CancellationToken ct = default);
        void ReleaseSlot(string worktreePath);
        Task RemoveSlotAsync(string projectPath, int slotIndex, CancellationToken ct = default);
        Task PruneWorktreesAsync(string projectPath, CancellationToken ct = default);
    }
}
