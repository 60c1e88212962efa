namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Il confronto tra un giro e la struttura: cosa hai modificato rispetto
/// alla copia da cui è partito. Il riferimento è il commit della struttura
/// in cui è stata preparata; la cartella del giro è il tuo.
/// </summary>
public sealed class RoundStructure
{
    /// <summary>Il giro su cui decidi.</summary>
    public string Round { get; init; }

    /// <summary>Il suo branch.</summary>
    public string Branch { get; init; }

    /// <summary>
    /// Il gruppo branch del giro.
    /// </summary>
    public string BaseBranch { get; init; }

    /// <summary>
    /// La struttura su cui vale la differenza.
    /// </summary>
    public string Target { get; init; }

    /// <summary>
    /// Le cose che dovresti decidere — cui devi aggiungere quelle che
    /// sono cambiate dall'ultima volta rispetto alla tua prima decisione —
    /// e le cose in cui hai colto il cambiamento rispetto al giro da cui
    /// sei partito: per queste mostri anche quello che c'è nella struttura,
    /// perché meglio guardi, meglio è.
    /// </summary>
    public IReadOnlyList<StructureFile> Files { get; init; } =
        Array.Empty<StructureFile>();
}
