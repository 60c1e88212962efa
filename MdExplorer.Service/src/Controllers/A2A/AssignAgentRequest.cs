namespace MdExplorer.Controllers.A2A;

public class AssignAgentRequest
{
    /// <summary>
    /// Nullable, so a body without it still binds, with null.
    /// </summary>
    public string? ProjectPath { get; set; }

    /// <summary>Lista piatta di nomi agente.</summary>
    public List<string>? AgentNames { get; set; }
}
