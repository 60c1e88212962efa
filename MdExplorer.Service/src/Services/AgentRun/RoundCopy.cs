namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un giro in (ri)preparazione, contato come un lavoro. Preparato sul
/// suo branch di giro (<c>run/&lt;id-del-giro&gt;</c>), a partire
/// dal <c>mainBranch</c>.
/// </summary>
public sealed class RoundCopy
{
    /// <summary>L'id del nuovo giro.</summary>
    public string RoundId { get; init; }

    /// <summary>Il suo titolo: sarà quello del workflow.</summary>
    public string Title { get; init; }

    /// <summary>
    /// Il suo branch, con il suo materiale e i suoi agent copiati sopra
    /// il ramo condiviso.
    /// </summary>
    public string Branch { get; init; }

    /// <summary>
    /// La sua cartella nel branch del giro, cioè dove sta <c>task.md</c>.
    /// </summary>
    public string Path { get; init; }
}
