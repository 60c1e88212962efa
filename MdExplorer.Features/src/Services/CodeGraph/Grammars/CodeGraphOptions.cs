namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <summary>
/// Opzioni della feature code graph.
/// </summary>
public sealed class CodeGraphOptions
{
    /// <summary>
    /// Base URL dell'infrastruttura addon da cui si scaricano le grammatiche: una
    /// grammatica e' un addon come gli altri.
    /// </summary>
    public string GrammarApiUrl { get; set; } = "https://addons.example/api/addons";
}
