namespace MdExplorer.Features.Agents;

/// <summary>
/// What the agent may do with one tool: the tool, its access and the reason.
/// </summary>
public sealed class ToolDecision
{
    /// <summary>
    /// Init-only members: a decision cannot change once it is created.
    /// </summary>
    public string Tool { get; init; }
    public ToolAccess Access { get; init; }
    public string Reason { get; init; }
}
