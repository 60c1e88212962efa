using static MdExplorer.Features.Agents.Workflow.WorkflowVariableSources;

namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Una macchina che puoi lanciare.
/// </summary>
public sealed class StartableWorkflow
{
    /// <summary>Il documento: chiave e identità del lancio.</summary>
    public string Document { get; init; }

    /// <summary>Titolo per mostrarla.</summary>
    public string Title { get; init; }

    /// <summary>Riga di descrizione.</summary>
    public string Description { get; init; }

    /// <summary>
    /// Da chi puoi lanciarla. Serve decideem:get nel dek attivo — chi può
    /// leggere quelle variabili può decidere — e, se non sei di passaggio,
    /// de che dek: le macchine di un deskica sono di quel deskica e si
    /// lanciano da lì.
    /// </summary>
    public IReadOnlyList<string> LaunchBy { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Il deskica le tiene, ma in questo momento non c'è chi può
    /// lanciarle: si mostrano lo stesso, perché ci sono, e non appaiono
    /// e scompaiono a seconda di chi guarda.
    /// </summary>
    public bool CanLaunch { get; init; } = true;

    /// <summary>Le variabili che il lancio deve riempire.</summary>
    public IReadOnlyList<LaunchVariable> Variables { get; init; }

    /// <summary>
    /// Il lancio si fa solo da un passo di registrazione: queste sono le
    /// macchine di chi può entrare, una per riga, una dietro l'altra.
    /// </summary>
    public IReadOnlyList<string> FirstSteps { get; init; }

    /// <summary>
    /// Una riga sola quando non si può lanciare nulla.
    /// </summary>
    public string? LaunchNote { get; init; }
}
