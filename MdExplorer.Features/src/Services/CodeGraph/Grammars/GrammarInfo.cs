namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <summary>
/// Descrizione statica di una grammatica tree-sitter scaricabile come addon: la
/// libreria nativa del parser, una per piattaforma.
/// </summary>
public sealed class GrammarInfo
{
    /// <summary>Chiave della grammatica: es. <c>csharp</c>, <c>js</c>.</summary>
    public string Id { get; init; } = default!;

    /// <summary>Id del linguaggio che usa questa grammatica.</summary>
    public string LanguageId { get; init; } = default!;

    /// <summary>Nome mostrabile.</summary>
    public string DisplayName { get; init; } = default!;

    /// <summary>
    /// Il simbolo <c>tree_sitter_&lt;lang&gt;</c> esportato dalla libreria nativa, con i
    /// trattini dell'id resi come underscore.
    /// </summary>
    public string Symbol => "tree_sitter_" + Id.Replace('-', '_');

    /// <summary>Nome file della libreria nativa per il RID dato: .dll su Windows, .dylib su macOS, .so altrove.</summary>
    public string FileName(string rid)
        => rid.StartsWith("win", StringComparison.OrdinalIgnoreCase) ? "tree-sitter-" + Id + ".dll"
         : rid.StartsWith("osx", StringComparison.OrdinalIgnoreCase) ? "libtree-sitter-" + Id + ".dylib"
         : "libtree-sitter-" + Id + ".so";

    /// <summary>Id dell&#39;addon sul catalogo lato server, per piattaforma.</summary>
    public string AddonId(string rid) => "grammar-" + Id + "-" + rid;

    /// <summary>Approssimazione della dimensione del download, in KB.</summary>
    public int ApproxSizeKb { get; init; }
}
