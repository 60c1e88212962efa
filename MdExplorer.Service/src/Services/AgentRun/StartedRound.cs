namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un giro appena partito: il suo id, il suo branch, se il branch è suo
/// e le note del lancio.
/// </summary>
public sealed record StartedRound(
    string Round,
    string Branch,
    bool OwnBranch,
    IReadOnlyList<string> Notes);
