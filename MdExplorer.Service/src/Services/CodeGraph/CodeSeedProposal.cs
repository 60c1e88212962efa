using MdExplorer.Features.Services.CodeGraph;
using System.Text.Json.Serialization;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Proposta di estendere l'analisi ad altri programmi.
/// </summary>
public sealed class CodeSeedProposal
{
    public string Id { get; set; } = null!;
    public string ProjectPath { get; set; } = null!;
    /// <summary>
    /// CodeRulePending shrinks this list in place when a newer proposal claims the same programs.
    /// </summary>
    public List<string> Seeds { get; set; } = [];
    public string? Reason { get; set; }
    public string ProposedBy { get; set; } = null!;
    public string ProposedAt { get; set; } = null!;
}

/// <summary>
/// Chiusura rilevabile da un programma candidato.
/// </summary>
public sealed class CodeSeedPreview
{
    public string Seed { get; init; } = null!;
    public string Language { get; init; } = null!;
    public CodeClosure Closure { get; init; } = null!;
    /// <summary>
    /// Left out of JSON output.
    /// </summary>
    [JsonIgnore]
    public ICodeWorkspace Workspace { get; init; } = null!;
}
