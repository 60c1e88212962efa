namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Una copia da rifare: la richiesta e i valori con cui ripartire.
/// </summary>
public sealed class CopyRedo
{
    /// <summary>
    /// La prima richiesta che partirà, già scritta: puoi cambiarla prima
    /// di lanciare.
    /// </summary>
    public string Body { get; init; }

    /// <summary>
    /// I valori del lancio, ma non ancora ancorati: un lancio non è
    /// ancora un giro.
    /// </summary>
    public IReadOnlyList<EntryPoint> NewValues { get; init; } = Array.Empty<EntryPoint>();

    /// <summary>
    /// I valori della copia di cui non c'è nessuno che ne sia padrone.
    /// </summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();
}
