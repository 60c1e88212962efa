using System.IO;
using System.Text;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// Configuration of the Fuseki the application itself starts (D19): the code dataset, a TDB2 store
/// with a Lucene text index over the names, qualified names, summaries and parameter descriptions
/// of the symbols.
///
/// Only the code dataset is configured.
/// </summary>
public static class FusekiManagedConfig
{
    /// <summary>
    /// Revision of the generated file, written on its first line so that a configuration in an
    /// older form can be recognised.
    /// </summary>
    public const int ConfigVersion = 1;
    /// <summary>
    /// One name serves as the service name, the directory under "databases" and "lucene", and the
    /// Turtle prefix.
    /// </summary>
    public const string CodeDataset = "code";

    /// <summary>Marker on the first line of the generated file (ConfigVersion).</summary>
    private const string VersionMarker = "# mde-config: ";

    public static string ConfigurationPath(string dataDirectory) =>
        Path.Combine(dataDirectory, "configuration", "code.ttl");

    /// <summary>
    /// Writes the file only when its content changes, and tells the caller whether it did.
    /// </summary>
    public static WriteResult WriteCodeDataset(string dataDirectory)
    {
        var path = ConfigurationPath(dataDirectory);
        // The content embeds the data directory's paths, so moving the directory changes the
        // content and forces a rewrite.
        var content = Render(dataDirectory);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Identical content leaves the file and its timestamp untouched and reports Changed false.
        if (File.Exists(path) && File.ReadAllText(path) == content)
            return new WriteResult { Path = path, Changed = false };

        // No BOM: Fuseki parses this with its own assembler and Turtle has no use for one.
        File.WriteAllText(path, content, new UTF8Encoding(false));
        return new WriteResult { Path = path, Changed = true };
    }

    /// <summary>The ConfigVersion of the configuration already on disk, null when there is none recognisable.</summary>
    public static int? ReadVersion(string dataDirectory)
    {
        var path = ConfigurationPath(dataDirectory);
        if (!File.Exists(path)) return null;

        using var reader = new StreamReader(path);
        var firstLine = reader.ReadLine();
        // A missing file, an empty file or a different first line (a hand-written configuration)
        // all give null.
        if (firstLine == null || !firstLine.StartsWith(VersionMarker, StringComparison.Ordinal)) return null;

        // "# mde-config: 1" gives 1. A marker followed by something that is not a number gives
        // null.
        return int.TryParse(firstLine.AsSpan(VersionMarker.Length).Trim(), out var version) ? version : null;
    }

    public static string Render(string dataDirectory)
    {
        // Forward slashes: Fuseki resolves tdb2:location through the filesystem and accepts both,
        // while a backslash inside the quoted Turtle string means something else.
        var databases = Path.Combine(dataDirectory, "databases", CodeDataset).Replace('\\', '/');
        var lucene = new Uri(Path.Combine(dataDirectory, "lucene", CodeDataset)).AbsoluteUri;

        var sb = new StringBuilder();
        // The marker must stay on the first line for ReadVersion. Plain "\n" endings keep the text
        // identical on every platform, so the comparison in WriteCodeDataset stays stable.
        sb.Append(VersionMarker).Append(ConfigVersion).Append('\n');
        sb.Append("# Scritto da MdExplorer: dataset del grafo del codice (D19). Non modificare a mano: viene riscritto.\n");
        sb.Append("@prefix :       <#> .\n");
        sb.Append("@prefix fuseki: <http://jena.apache.org/fuseki#> .\n");
        sb.Append("@prefix rdf:    <http://www.w3.org/1999/02/22-rdf-syntax-ns#> .\n");
        sb.Append("@prefix tdb2:   <http://jena.apache.org/2016/tdb#> .\n");
        sb.Append("@prefix text:   <http://jena.apache.org/text#> .\n");
        sb.Append("@prefix ").Append(CodeDataset).Append(":   <").Append(CodeOntology.Namespace).Append("> .\n\n");

        sb.Append(":service rdf:type fuseki:Service ;\n");
        sb.Append("    fuseki:name \"").Append(CodeDataset).Append("\" ;\n");
        // Three endpoints under the service: SPARQL query, SPARQL update, and graph store
        // read-write at "data".
        sb.Append("    fuseki:endpoint [ fuseki:operation fuseki:query  ; fuseki:name \"query\"  ] ;\n");
        sb.Append("    fuseki:endpoint [ fuseki:operation fuseki:update ; fuseki:name \"update\" ] ;\n");
        sb.Append("    fuseki:endpoint [ fuseki:operation fuseki:gsp-rw ; fuseki:name \"data\"   ] ;\n");
        sb.Append("    fuseki:dataset :textDataset .\n\n");

        sb.Append(":textDataset rdf:type text:TextDataset ;\n");
        sb.Append("    text:dataset :tdb ;\n");
        sb.Append("    text:index :lucene .\n\n");

        sb.Append(":tdb rdf:type tdb2:DatasetTDB2 ;\n");
        sb.Append("    tdb2:location \"").Append(databases).Append("\" .\n\n");

        sb.Append(":lucene rdf:type text:TextIndexLucene ;\n");
        sb.Append("    text:directory <").Append(lucene).Append("> ;\n");
        sb.Append("    text:entityMap :entityMap .\n\n");

        sb.Append(":entityMap rdf:type text:EntityMap ;\n");
        // A text query that names no field searches "name".
        sb.Append("    text:defaultField \"name\" ;\n");
        sb.Append("    text:entityField \"uri\" ;\n");
        sb.Append("    text:graphField \"graph\" ;\n");
        sb.Append("    text:map (\n");
        // One field per predicate the text index holds.
        sb.Append("        [ text:field \"name\"             ; text:predicate <").Append(CodeOntology.Name).Append("> ]\n");
        sb.Append("        [ text:field \"qualifiedName\"    ; text:predicate <").Append(CodeOntology.QualifiedName).Append("> ]\n");
        sb.Append("        [ text:field \"summary\"          ; text:predicate <").Append(CodeOntology.Summary).Append("> ]\n");
        sb.Append("        [ text:field \"paramDescription\" ; text:predicate <").Append(CodeOntology.Description).Append("> ]\n");
        sb.Append("    ) .\n");

        return sb.ToString();
    }

    public sealed class WriteResult
    {
        public string Path { get; set; }
        public bool Changed { get; set; }
    }
}
