using System.Collections.Generic;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// The particular owner a fanning step lands on (Decisione 5), with
/// the transfer freedom the scheduler handed it (Simplification 4).
/// </summary>
public sealed class StepOwner
{
    /// <summary>The lowercase address folder the step's event belongs
    /// to. Known even where there is nothing to do, so the block record
    /// is writable at all.</summary>
    public string? Email { get; init; }

    /// <summary>Null when there is something to do; otherwise why
    /// nothing can run and no transfer will set it right — published
    /// without credentials, or addressed to an owner unknown to the
    /// toolset.</summary>
    public string? Problem { get; init; }

    /// <summary>True where the choice is the step's: a step named
    /// [Staff] leaves it to the toolset, which one of the registered
    /// agents takes it.</summary>
    public bool NeedsChoice { get; init; }

    /// <summary>The agents the request may be passed to — the
    /// published owner and the transfers registered since. Empty
    /// where the freedom lies with the step (§6.1: the toolset cannot
    /// enumerate the other coaches' hands).</summary>
    public IReadOnlyList<string> CanTake { get; init; } = System.Array.Empty<string>();
}
