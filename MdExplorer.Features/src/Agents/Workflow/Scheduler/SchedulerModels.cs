using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// One step's status within a workflow run.
/// </summary>
public class StepView
{
    /// <summary>
    /// Starts as null despite the non-nullable type, so it must be assigned before anything reads
    /// it.
    /// </summary>
    public WorkflowStep Step { get; set; } = null!;
    public StepStatus Status { get; set; }
    /// <summary>
    /// Rounds and attempts count from 1, not 0.
    /// </summary>
    public int Round { get; set; } = 1;
    public int Attempt { get; set; } = 1;

    /// <summary>Rejections in the current round so far. Zero before the first.</summary>
    public int RejectionsInRound { get; set; }

    /// <summary>Rounds the step needs. Defaults to 1.</summary>
    public int RoundsNeeded { get; set; } = 1;

    /// <summary>The newest round event in the log, if any.</summary>
    public RoundEvent? Last { get; set; }

    /// <summary>Finalize commit, set once the step is done.</summary>
    public string? ApprovedCommit { get; set; }

    /// <summary>The approved files the step produced. Set once the step is done.</summary>
    public IReadOnlyList<string> ApprovedFiles { get; set; } = Array.Empty<string>();
}

/// <summary>One entry from a step's assignment.yaml inputs block.</summary>
public class AssignmentInput
{
    public string? Id { get; set; }
    public string? Description { get; set; }

    /// <summary>Supplied text. Null while the entry is a pending question.</summary>
    public string? Text { get; set; }

    /// <summary>How the input is asked for, e.g. required. Only meaningful while Pending.</summary>
    public string? Ask { get; set; }

    /// <summary>Prompt shown when asking.</summary>
    public string? Label { get; set; }

    /// <summary>An input that has an ask but no text yet.</summary>
    public bool Pending => Ask is not null && Text is null;

    /// <summary>
    /// Stored separately from Text and Ask, so it can disagree with Pending.
    /// </summary>
    public bool Answered { get; set; }
    /// <summary>
    /// Get-only and created per instance, so callers add to this list rather than replace it.
    /// </summary>
    public List<AssignmentFile> Files { get; } = new();
}

/// <summary>
/// One entry under an assignment.yaml input's files list.
/// </summary>
public class AssignmentFile
{
    public string? Path { get; set; }
    public string? Step { get; set; }
    public string? StepLabel { get; set; }
    public string? Output { get; set; }
    public string? Commit { get; set; }
}

/// <summary>
/// The scheduler's answer: one thing for the caller to do.
/// </summary>
public class SchedulerAction
{
    public SchedulerActionKind Kind { get; set; }
    public int Round { get; set; } = 1;
    public int Attempt { get; set; } = 1;

    // Fields below are set only for RunStep.
    public WorkflowStep Step { get; set; } = null!;
    /// <summary>
    /// Defaults to empty so MissingEntries gives an empty list instead of throwing.
    /// </summary>
    public IReadOnlyList<AssignmentInput> Inputs { get; set; } = Array.Empty<AssignmentInput>();
    public IReadOnlyList<WorkflowOutput> Outputs { get; set; } = Array.Empty<WorkflowOutput>();

    /// <summary>The agent card's values for this step.</summary>
    public IReadOnlyList<AgentCardValue> Values { get; set; } = Array.Empty<AgentCardValue>();

    public string? Skill { get; set; }
    public string? SkillDescription { get; set; }
    public string? Task { get; set; }
    public string? Brief { get; set; }

    public string? Prompt { get; set; }

    public string? ReworkNote { get; set; }
    public RoundReturn Return { get; set; }

    /// <summary>The steps that produced the changed outputs.</summary>
    public IReadOnlyList<WorkflowStep> ChangedBy { get; set; } = Array.Empty<WorkflowStep>();

    /// <summary>Pending inputs that are required. Anything else never blocks the step.</summary>
    public IReadOnlyList<AssignmentInput> MissingEntries =>
        Inputs.Where(i => i.Pending && i.Ask == "required").ToList();

    /// <summary>
    /// Step?.Id covers actions other than RunStep, whose Step is still null. Step draft in round 2,
    /// attempt 3 prints "RunStep draft r2a3". A Reason is appended after a colon only when set.
    /// </summary>
    public override string ToString() =>
        $"{Kind} {Step?.Id} r{Round}a{Attempt}{(Reason is null ? "" : ": " + Reason)}";

    // Completed
    public string? Reason { get; set; }

    // Blocked
    public IReadOnlyList<string> Missing { get; set; } = Array.Empty<string>();
}
