namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// One file the dispatch asked a model about: its name and the chain of
/// enclosing folders, outermost first.
/// </summary>
public sealed class BranchInput
{
    public string Name { get; init; }
    /// <summary>
    /// Outermost folder first. An empty chain means no enclosing folders were given.
    /// </summary>
    public IReadOnlyList<string> Chain { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One folder of the tree the model answered with: its name, the parent
/// the model named, how certain it is, its evidence and the candidates.
/// </summary>
public sealed class BranchNode
{
    public string Name { get; init; }
    public string Parent { get; set; }
    public string Certainty { get; set; }
    public string Evidence { get; set; }
    /// <summary>
    /// Empty by default, so a node built without candidates reads as empty.
    /// </summary>
    public IReadOnlyList<string> Candidates { get; set; } = Array.Empty<string>();
}
