namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Esito della chiusura intervento: l'intervento umano tracciato
/// nell'evento <c>intervention_opened</c> esce, gli step freezati nei
/// passi a valle si riprovano in automatico, e torna l'esito strutturato.
/// </summary>
public sealed class InterventionCloseResult
{
    /// <summary><c>true</c> se la chiusura è andata a buon fine.
    /// <c>false</c> se la chiusura ha fallito.</summary>
    public bool Closed { get; init; }

    /// <summary>Quante edge sono state rivalutate dallo stato corrente:
    /// conta gli step che hanno ripreso il cammino.
    /// Se <c>0</c>, si dice che il giro va mandato a mano.</summary>
    public int Requeued { get; init; }

    /// <summary>Sintesi umana dell'esito (per UI + CLI render text).
    /// </summary>
    public string? Message { get; init; }
}
