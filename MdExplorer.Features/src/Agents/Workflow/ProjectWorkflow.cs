namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// Il workflow di un progetto: il documento nei suoi sorgenti (la colonna C del visto
/// preservato in testa al markdown) e il descrittore, con la sua traduzione — che e' la
/// stessa colonna, piu' il visto.
/// </summary>
public sealed class ProjectWorkflow
{
    /// <summary>Il documento, con il mdPreserved che apre il markdown.</summary>
    public string? Document { get; init; }

    public string? JsonPath { get; init; }

    /// <summary>
    /// May be null. WorkflowProjectCheck.Check returns no issues for a null descriptor.
    /// </summary>
    public WorkflowDescriptor? Descriptor { get; init; }

}
