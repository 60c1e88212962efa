namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Un passo del manuale e com'è messo.
/// </summary>
public sealed class RoundProgress
{
    /// <summary>
    /// Il passo, identificato nel dek dalla sua riga id: nel manuale
    /// può avere un'id propria, che qui non conta.
    /// </summary>
    public string Id { get; init; }

    /// <summary>
    /// Il giro a cui appartiene.
    /// </summary>
    public string Round { get; init; }

    /// <summary>
    /// Il passo del manuale — con i suoi vicoli, es.
    /// <c>step-3[step-2]</c>: è così che un giro riaperto lo lavora
    /// due volte — e quello che ne resta dell'id di dek (es.
    /// <c>step-1</c>), perché è su quello che gira il triemme.
    /// </summary>
    public string Step { get; init; }

    /// <summary>
    /// Il nome che il manuale dà al passo.
    /// </summary>
    public string Label { get; init; }

    /// <summary>
    /// L'agent che lo lavora.
    /// </summary>
    public string Agent { get; init; }

    /// <summary>
    /// La persona a cui tocca il passo.
    /// </summary>
    public string Person { get; init; }

    /// <summary>
    /// Le owner del passo (con le scelte e i devono): <c>x</c>,
    /// <c>x or y</c>, <c>x and y</c>. Chiuderlo è un atto di una di
    /// loro — non basta essere <c>member:write</c> —, e mostrare solo
    /// la prima farebbe passare persone che non possono rispondere.
    /// Stanno nella persona: sono loro a decidere a chi mostrare il
    /// passo.
    /// </summary>
    public string Owner { get; init; }

    /// <summary>
    /// Chi su questa macchina può lavorare il passo (c'è una copia
    /// dell'agent che lo sviluppa sotto me).
    /// </summary>
    public bool CanTake { get; init; }

    /// <summary>
    /// Stato del triemme: <c>pending</c> (chi lo fa non l'ha preso)
    /// · <c>assigned</c> (auto) · <c>running</c> (preso da un agent) ·
    /// <c>decided</c> (fatto, c'è la risposta) · <c>frozen</c>
    /// (tocca a un'umana) · <c>skipped</c> (tre risposte uguali di
    /// fila) · <c>failed</c> (l'agent non è grado — quasi, dopo dieci
    /// tentativi, infra è permanent e non si auto-promuove più).
    /// Vale anche: <c>decided-by-rule</c>, <c>decided-by-route</c>,
    /// <c>decided-by-store</c>, <c>decided-by-prior-run</c> (display
    /// label per dispatcher.v3.6 pure-state outcome del dispatch). La
    /// CLI lo mostra così com'è.
    /// </summary>
    public string State { get; init; }

    /// <summary>
    /// Il passo era stato saltato: <c>task_skipped</c>
    /// in tutta la scia.
    /// </summary>
    public bool Silent { get; init; }

    /// <summary>
    /// Le note che ha lasciato chi presidia il passo: il motivo per
    /// cui l'hanno saltato o bloccato.
    /// </summary>
    public string? Note { get; init; }
}
