/*
 * Describes one installed grammar as returned by GrammarStore.Install; every property is a
 * nullable string.
 */
namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <summary>Record per-grammatica su disco.</summary>
public sealed class InstalledGrammar
{
public string? Id { get; set; }
    public string? Version { get; set; }
    public string? Checksum { get; set; }
    public string? InstalledAt { get; set; }
    public string? Path { get; set; }
}
