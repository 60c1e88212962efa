namespace MdExplorer.Features.Agents;

/// <summary>The kinds of the records of an agent's turn.</summary>
public static class AgentTurnKind
{
    public const string Message = "message";
    public const string ToolStarted = "toolStarted";
    public const string ToolFinished = "toolFinished";
}

/// <summary>
/// What happened in an agent's turn, as its runner hands it on: a chunk of a kind with its text, or a
/// tool that started (its phrase and group) or finished (whether it failed and why).
/// </summary>
public sealed class AgentTurnEvent
{
    public AgentTurnEvent(string kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public string Kind { get; }

    public string Text { get; }

    public string CallId { get; init; }

    /// <summary>running, done or failed, on a tool event.</summary>
    public string Status { get; init; }

    public string Group { get; init; }

    public string Detail { get; init; }

    public static AgentTurnEvent ToolStarted(string callId, string phrase, string group)
        => new(AgentTurnKind.ToolStarted, phrase) { CallId = callId, Group = group, Status = "running" };

    public static AgentTurnEvent ToolFinished(string callId, bool failed, string detail)
        => new(AgentTurnKind.ToolFinished, string.Empty) { CallId = callId, Status = failed ? "failed" : "done", Detail = detail };
}
