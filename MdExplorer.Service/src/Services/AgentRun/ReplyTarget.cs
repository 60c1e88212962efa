using MdExplorer.Features.Agents;

namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Una risposta al prossimo passo da chiudere.
/// </summary>
public sealed class ReplyTarget
{
    /// <summary>Il prossimo passo da chiudere.</summary>
    public string Step { get; init; }

    /// <summary>Nome del passo.</summary>
    public string Label { get; init; }

    /// <summary>L'agent che lavora la chiusura.</summary>
    public string Agent { get; init; }

    /// <summary>
    /// La owner scelta subito, quando il passo ha una sola chiusura.
    /// </summary>
    public string Person { get; init; }

    /// <summary>
    /// Quando ci sono più owner deskica, non se ne sceglie una a caso,
    /// ma si mostrano tutte e si fa scegliere chi sta rispondendo.
    /// </summary>
    public bool NeedsChoice => Owners.Count > 1;

    /// <summary>
    /// Le persone owner che possono chiudere il passo.
    /// </summary>
    public IReadOnlyList<AgentOwnerPerson> Owners { get; init; } =
        Array.Empty<AgentOwnerPerson>();
}
