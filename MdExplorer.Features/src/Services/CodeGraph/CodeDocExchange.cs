using System.Text.Json;
using System.Text.Json.Nodes;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Gruppo di simboli da descrivere insieme, con il suo livello.</summary>
public sealed class CodeDocGroup
{
    public required int Index { get; init; }
    public required int Level { get; init; }

    /// <summary>I file dei simboli del gruppo.</summary>
    public required IReadOnlyList<string> Sources { get; init; }

    /// <summary>I candidati del gruppo.</summary>
    public required IReadOnlyList<CodeDocCandidate> Candidates { get; init; }

    /// <summary>Gruppi da descrivere prima.</summary>
    public required IReadOnlyList<int> DependsOn { get; init; }

    /// <summary>
    /// A group whose symbols come from more than one file spans files, so it cannot be described
    /// one file at a time.
    /// </summary>
    public bool IsCrossFileCycle => Sources.Count > 1;
}

/// <summary>Un simbolo chiamato da un candidato.</summary>
public sealed class CodeDocCall
{
    public required string Id { get; init; }
    public int? Line { get; init; }
    public required string QualifiedName { get; init; }
    /// <summary>
    /// Required but nullable: every initializer must set this, even if only to null.
    /// </summary>
    public required string? Signature { get; init; }
    public required string? Summary { get; init; }
    public required bool External { get; init; }

    public IReadOnlyList<CodeDocCall>? Candidates { get; init; }
}
