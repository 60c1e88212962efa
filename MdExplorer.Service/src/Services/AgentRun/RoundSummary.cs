namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un giro in corso: quello che il tavolo dei giri mostra.
/// </summary>
public sealed class RoundSummary
{
    /// <summary>L'id del giro.</summary>
    public string Id { get; init; }

    /// <summary>Il suo titolo.</summary>
    public string Title { get; init; }

    /// <summary>Quando è partito.</summary>
    public DateTime StartedAt { get; init; }

    /// <summary>Chi l'ha aperto — e se sei tu, il banner lo dice.</summary>
    public string StartedBy { get; init; }

    /// <summary>L'ultima consegna.</summary>
    public DateTime LastActivityAt { get; init; }

    /// <summary>Il run ha finito.</summary>
    public bool Finished { get; init; }

    /// <summary>L'operatore lo avevo fermato (non riprende).</summary>
    public bool Stopped { get; init; }

    /// <summary>Annullato: non diventa mai una PR. Distinto da Stopped.</summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// Chi l'ha annullato — il nick, se c'era; vuoto se il giro non è
    /// stato annullato o non se ne ha memoria.
    /// </summary>
    public string CancelledBy { get; init; }

    /// <summary>
    /// Il motivo che chi l'ha annullato gli ha lasciato — vuoto se non
    /// ne ha lasciato o il giro non è annullato.
    /// </summary>
    public string CancelNote { get; init; }

    /// <summary>
    /// Si vede se puoi ancora annullarlo: chi l'ha aperto, un operatore, o
    /// de la macchina di chi l'ha lanciato può ancora — il banner lo mostra,
    /// il dettaglio lo manda via.
    /// </summary>
    public bool CanCancel { get; init; }

    /// <summary>
    /// I valori del giro, com'erano quando è partito.
    /// </summary>
    public IReadOnlyList<string> Values { get; init; } = Array.Empty<string>();

    /// <summary>Quelli con il nome — un giro ci mette tutti</summary>
    public IReadOnlyList<KeyValuePair<string, string>> NamedValues { get; init; } =
        Array.Empty<KeyValuePair<string, string>>();

    /// <summary>I passi e come sono messi.</summary>
    public IReadOnlyList<RoundProgress> Steps { get; init; } = Array.Empty<RoundProgress>();

    /// <summary>
    /// I run preparati al momento di rielenco giri, come tengono — uno
    /// per riga.
    /// </summary>
    public IReadOnlyList<string> Runs { get; init; } = Array.Empty<string>();

    /// <summary>Quanti sono già fatti.</summary>
    public int StepsDone { get; init; }

    /// <summary>
    /// Quanti ce ne sono in tutto.
    /// </summary>
    public int StepsTotal { get; init; }

    /// <summary>
    /// Il branch di questo giro nel suo gruppo <c>run/&lt;id-di-lancio&gt;</c>.
    /// </summary>
    public string Branch { get; init; }

    /// <summary>
    /// Il gruppo branch di questo giro.
    /// </summary>
    public string BaseBranch { get; init; }

    /// <summary>
    /// Com'è chiuso, se lo è: «auto-pr» · «manual-pr» · «fast-forward» ·
    /// «stash». È quello che un giro chiuso racconta di sé: lo capisci
    /// dal tavolo senza aprirlo.
    /// </summary>
    public string EndedHow { get; init; }

    /// <summary>
    /// Il branch che ha preso il giro a chiusura come contenitore — quello
    /// della PR inviato (es. <c>run/4IZ74LH29W8R4NS</c> per auto-pr) o quello
    /// principale del giro come contenitore (per fast-forward).
    /// Vuoto se non chiuso.
    /// </summary>
    public string EndedBranch { get; init; }
}
