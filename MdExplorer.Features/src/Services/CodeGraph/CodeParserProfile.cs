namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Profilo di un parser su un progetto: i parametri della scomposizione.</summary>
public sealed class CodeParserProfile
{
    /// <summary>
    /// The two count maps below are get-only and keyed ordinally, so kinds differing only in case
    /// are counted apart.
    /// </summary>
    public string? Language { get; set; }
    public string? Extractor { get; set; }
    public string? ExtractorVersion { get; set; }
    public int Files { get; set; }

    /// <summary>Conteggio per kind di simbolo scomposto.</summary>
    public Dictionary<string, int> SymbolKinds { get; } = new(StringComparer.Ordinal);

    /// <summary>Conteggio per relazione di arco.</summary>
    public Dictionary<string, int> Relations { get; } = new(StringComparer.Ordinal);
}
