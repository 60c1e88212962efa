namespace MdExplorer.Features.Refactoring;

/// <summary>
/// Outcome of preparing the file moves for a cluster folder relocation.
/// When <see cref="Refusal"/> is set the relocation is refused; otherwise
/// <see cref="Moves"/> is the set to execute and <see cref="Skipped"/> the files
/// left behind.
/// </summary>
public sealed class DocumentMovePlan
{
    /// <summary>Human-readable refusal, or null when the plan is valid.</summary>
    public string? Refusal { get; init; }

    /// <summary>
    /// These default to empty lists, so a plan that only sets Refusal still exposes non-null
    /// collections.
    /// </summary>
    public IReadOnlyList<DocumentMove> Moves { get; init; } = [];

    public IReadOnlyList<string> Skipped { get; init; } = [];
}
