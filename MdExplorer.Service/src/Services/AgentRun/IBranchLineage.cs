/*
 * Record takes branch, from, commit and kind strings plus an optional roundId, and returns a
 * string. All returns BranchOrigin values keyed by string.
 */
using System.Collections.Generic;
using MdExplorer.Features.Agents.Workflow.Scheduler;

namespace MdExplorer.Services.AgentRun
{
    public interface IBranchLineage
    {
        string Record(string projectPath, string branch, string from, string commit, string kind,
            string roundId = null);
        IReadOnlyDictionary<string, BranchOrigin> All(string projectPath);
    }
}
