/*
 * Declares operations over rounds, each named by projectPath plus a roundId string, and over steps
 * named by a stepId within a round. AgentMergeRequest values from IAgentMergeRequestService come
 * in through OnRunEnded, OnDecided, TryRework, ReturnToStep and the delivery-structure members.
 * AgentMessage values come in through the reply, hand-off and owner callbacks. Structure members
 * come in threes: a query returning RoundStructure, a diff string for one path, and an async carry
 * that takes a StructureChoice list and yields StructureCarried.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Agents;
using MdExplorer.Features.Agents.Workflow;
using MdExplorer.Features.Agents.Workflow.Scheduler;

namespace MdExplorer.Services.AgentRun
{
    public interface IAgentWorkflowExecutor
    {
        bool IsActive(string projectPath);
        string StepLabel(string projectPath, string roundId, string stepId);
        /// <summary>
        /// The current time is passed in as now, so the caller fixes the instant being checked; the
        /// result is an int.
        /// </summary>
        int CheckStalledSteps(string projectPath, DateTime now);
        /// <summary>
        /// triggerMessageId is a nullable Guid and delivered is an AgentMergeRequest; succeeded and
        /// error are passed side by side.
        /// </summary>
        void OnRunEnded(string projectPath, string agentName, string runId, Guid? triggerMessageId,
            AgentMergeRequest delivered, bool succeeded, string error);
        /// <summary>
        /// mergeCommit defaults to null.
        /// </summary>
        void OnDecided(AgentMergeRequest request, string mergeCommit = null);
        bool TryRework(AgentMergeRequest request);
        void RetryFailed(string projectPath, string roundId, string stepId);
        bool IsSuperseded(AgentMergeRequest request);
        IReadOnlyList<ReturnTarget> ReturnTargets(AgentMergeRequest request);
        ReturnDone ReturnToStep(AgentMergeRequest request, string toStep, string note);
        /// <summary>
        /// Returns a nullable int and two out values, linked and why.
        /// IAgentMergeRequestService.ReworksLeft has no linked output.
        /// </summary>
        int? ReworksLeft(AgentMergeRequest request, out bool linked, out string why);
        /// <summary>
        /// assign and values are optional read-only string maps, and both default to null.
        /// </summary>
        bool TryReply(string projectPath, AgentMessage answered, ResolvedReply chosen,
            IReadOnlyDictionary<string, string> assign = null, IReadOnlyDictionary<string, string> values = null);
        bool IsPersonStepClosed(AgentMessage message);
        IReadOnlyList<ReplyTarget> ReplyTargets(string projectPath, AgentMessage answered, string replyId);
        void PassTo(AgentMessage held, string toEmail, string note);
        void TakeOver(string projectPath, string roundId, string stepId);
        void OnOwnerStarted(AgentMessage message, IReadOnlyDictionary<string, string> entries = null);
        /// <summary>
        /// Two overloads; the second adds a branch name.
        /// </summary>
        IReadOnlyList<StartableWorkflow> Startable(string projectPath);
        IReadOnlyList<StartableWorkflow> Startable(string projectPath, string branch);
        IReadOnlyList<string> PendingChanges(string projectPath);
        /// <summary>
        /// ownBranch and carryChanges default to false and baseBranch to null, so the shortest call
        /// passes only the project path, the workflow document and values.
        /// </summary>
        StartedRound StartWorkflow(string projectPath, string workflowDocument, IReadOnlyDictionary<string, string> values,
            bool ownBranch = false, string baseBranch = null, bool carryChanges = false);
        string CurrentBranchOf(string projectPath);
        IReadOnlyList<EntryPoint> EntryPoints(AgentMessage held);
        string RoundBranch(string projectPath, string roundId);
        /// <summary>
        /// RoundToEnter and EnsureRoundCopy have the same parameters and both return a RoundCopy.
        /// </summary>
        RoundCopy RoundToEnter(string projectPath, string roundId);
        RoundCopy EnsureRoundCopy(string projectPath, string roundId);
        IReadOnlyList<string> RoundCopyUnsaved(string projectPath, string roundId, string branch);
        string RoundWorkFolder(string projectPath, string roundId);
        string RoundBranchOf(string projectPath, string roundId);
        void SweepRoundCopies(string projectPath);
        /// <summary>
        /// fetch has no default, so each caller chooses it.
        /// </summary>
        ProjectFiles RoundFiles(string projectPath, string roundId, bool fetch);
        /// <summary>
        /// extra is an optional read-only string collection that defaults to null, as in
        /// DeliveryStructure.
        /// </summary>
        RoundStructure Structure(string projectPath, string roundId, string target,
            IReadOnlyCollection<string> extra = null);
        string StructureDiff(string projectPath, string roundId, string target, string path);
        /// <summary>
        /// Takes the same target string as Structure and StructureDiff, plus the caller's list of
        /// StructureChoice.
        /// </summary>
        Task<StructureCarried> CarryStructureAsync(string projectPath, string roundId, string target,
            IReadOnlyList<StructureChoice> choices, CancellationToken ct = default);
        /// <summary>
        /// The delivery variants mirror the round ones but take an AgentMergeRequest in place of
        /// projectPath, roundId and target.
        /// </summary>
        bool IsRoundDelivery(AgentMergeRequest request);
        RoundStructure DeliveryStructure(AgentMergeRequest request, IReadOnlyCollection<string> extra = null);
        string DeliveryStructureDiff(AgentMergeRequest request, string path);
        Task<StructureCarried> CarryFromDeliveryAsync(AgentMergeRequest request,
            IReadOnlyList<StructureChoice> choices, CancellationToken ct = default);
        Task<StructureCarried> CarryBeforeCancelAsync(string projectPath, string roundId,
            IReadOnlyList<StructureChoice> choices, CancellationToken ct = default);
        /// <summary>
        /// MergeRoundAsync and KeepAsProject both return RoundBranchEnded; only MergeRoundAsync is
        /// asynchronous and takes a cancellation token.
        /// </summary>
        Task<RoundBranchEnded> MergeRoundAsync(string projectPath, string roundId, CancellationToken ct = default);
        RoundBranchEnded KeepAsProject(string projectPath, string roundId, string name);
        string StartBody(AgentMessage held, IReadOnlyDictionary<string, string> entries);
        CopyRedo RedoInCopy(AgentMessage assignment, string copyCardContent,
            IReadOnlyDictionary<string, string> newValues);
        bool AutoStart(string projectPath, string agent);
        void SetAutoStart(string projectPath, string agent, bool enabled);
        void OnOwnerDeclined(AgentMessage message, string reason);
        /// <summary>
        /// refresh defaults to true.
        /// </summary>
        void Reconcile(string projectPath, bool refresh = true);
        void RefreshLedger(string projectPath);
        /// <summary>
        /// Two NotYours overloads return a string, one for a message and one for a merge request.
        /// </summary>
        string NotYours(AgentMessage message);
        string NotYours(AgentMergeRequest request);
        IReadOnlyList<RoundProgress> ProgressOfRun(string projectPath, string runId);
        IReadOnlyList<RoundSummary> Rounds(string projectPath);
        RoundCancellation Cancel(string projectPath, string roundId, string note);
        bool IsCancelled(string projectPath, string roundId);
        /// <summary>
        /// Keyed by RunTokenClaims instead of a project path and round id, and returns a string.
        /// </summary>
        string SetRoundValue(RunTokenClaims claims, string name, string value);
    }
}
