namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Il giro riaperto da un passo.
/// </summary>
public sealed class ReturnDone
{
    /// <summary>Il passo a cui si è tornati.</summary>
    public string To { get; init; }

    /// <summary>
    /// I passi di nuovo aperti: quello e tutti quelli a valle.
    /// Quelli dopo NON sono ancora congelati — non arriva una metà
    /// valore ma un deskica vero, non letto da nessuno — sono in
    /// decisione. Un passo a valle a cui il run non può tornare, da
    /// solo, lo dice: «ask» — chiede all'owner e aspetta — oppure
    /// «invalid», e allora il giro neppure parte.
    /// </summary>
    public IReadOnlyList<string> Reopened { get; init; } = Array.Empty<string>();

    /// <summary>
    /// I passi a valle che il run non ha riaperto da solo: «ask»,
    /// chiede all'owner e aspetta, senza far partire il giro.
    /// </summary>
    public IReadOnlyList<string> ToDecide { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Chi distribuisce il giro — chi ha aperto il run o chi ci ha
    /// consegnato per l'ultima volta.
    /// </summary>
    public string Owner { get; init; }

    /// <summary>
    /// Il passo lo ha iniziato chi lo riapre: non mandare il task
    /// (che la dispatch o l'evento lo rifanno da soli).
    /// </summary>
    public bool StartedHere { get; init; }
}
