namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Il giro che chiude. Il giro scompare: chiudere è prendere il risultato,
/// e chi vuole rivederlo ha il commit in git log.
/// </summary>
public sealed class RoundBranchEnded
{
    /// <summary>auto-pr · manual-pr · fast-forward · stash.</summary>
    public string How { get; init; }

    /// <summary>
    /// Il ramo preso: quello dell'operatore per la PR, il branch per il
    /// fast-forward, il branch stashed.
    /// </summary>
    public string Branch { get; init; }

    /// <summary>Il commit: quello della <c>main</c> e quello dell'operatore aggiunto.</summary>
    public string? Commit { get; init; }

    /// <summary>Dove stava, prima di spostarsi.</summary>
    public string? Folder { get; init; }

    /// <summary>
    /// Su un fast-forward, i file che divergerebbero — l'elenco è
    /// pre-ctrl, come nelle PR: la decisione la prende chi guarda.
    /// </summary>
    public IReadOnlyList<string> Conflicts { get; init; } = Array.Empty<string>();
}
