namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>Where a step stands, as its events make it (see WorkflowScheduler.Views).</summary>
public enum StepStatus
{
    NotStarted, Held, Asked, Working, Delivered, Rejected, Declined, Failed,
    RoundApproved, Finished, Recheck, RecheckWaiting
}

public enum SchedulerActionKind { Start, Hold, Ask, Recheck, Blocked }

/// <summary>One event of a step in a round's ledger: started, delivered, approved, replied...</summary>
public class RoundEvent
{
    public string Type { get; set; } = "";
    public int Round { get; set; } = 1;
    public int Attempt { get; set; } = 1;
    public DateTime At { get; set; }
    public string? Note { get; set; }
    public string? Commit { get; set; }
    public IReadOnlyList<string>? Files { get; set; }
    /// <summary>The entries a step was started with.</summary>
    public IReadOnlyDictionary<string, string>? Inputs { get; set; }
    /// <summary>The round variables the event carries.</summary>
    public IReadOnlyDictionary<string, string>? Values { get; set; }
    /// <summary>The button a person pressed, on a "replied" event.</summary>
    public string? Reply { get; set; }
}

/// <summary>The events of one step.</summary>
public class StepRecord
{
    public string Step { get; set; } = "";
    public List<RoundEvent> Events { get; set; } = new();
}

/// <summary>How a round was started: the values given at the launch, by whom and when.</summary>
public class RoundHeader
{
    public Dictionary<string, string>? Values { get; set; }
    public string? StartedBy { get; set; }
    public DateTime? StartedAt { get; set; }
}

/// <summary>The round came to its end.</summary>
public class RoundEnding
{
    public DateTime At { get; set; }
}

/// <summary>The round was cancelled, with the note that says why.</summary>
public class RoundCancellation
{
    public DateTime At { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// A return: the round went back to step <see cref="To"/> with a note. Reopened holds the round floor
/// each reopened step starts again from; Affected the attempt each step had done when it was affected.
/// </summary>
public class RoundReturn
{
    public string Id { get; set; } = "";
    public string? To { get; set; }
    public string? Note { get; set; }
    public Dictionary<string, int> Reopened { get; set; } = new();
    public Dictionary<string, int> Affected { get; set; } = new();
}
