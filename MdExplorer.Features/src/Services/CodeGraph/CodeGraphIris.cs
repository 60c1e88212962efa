using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The IRIs of the code graph's nodes and graphs, and the literals written beside them, in the form that
/// both SPARQL and Turtle read. Node keys are percent-encoded, so a key never brings a ':' or a character
/// that an IRI cannot hold; the parts of a composite key are joined with ':'.
/// </summary>
public static class CodeGraphIris
{
    private const string Root = "urn:mde:";
    private const string SymbolRoot = Root + "sym:";
    private const string EdgeRoot = Root + "edge:";

    /// <summary>A string literal, quoted and escaped.</summary>
    public static string Lit(string value)
    {
        var sb = new StringBuilder(value.Length + 2).Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '"': sb.Append("\\\""); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ')
                        sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                        sb.Append(c).Append(value[++i]);
                    else
                        // A lone surrogate is no character that RDF can hold.
                        sb.Append(char.IsSurrogate(c) ? '\uFFFD' : c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>An IRI in angle brackets; the characters an IRI reference may not hold are percent-encoded.</summary>
    public static string Iri(string iri)
    {
        var sb = new StringBuilder(iri.Length + 2).Append('<');
        foreach (var c in iri)
        {
            if (c <= ' ' || c is '<' or '>' or '"' or '{' or '}' or '|' or '^' or '`' or '\\')
                sb.Append('%').Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
            else
                sb.Append(c);
        }
        return sb.Append('>').ToString();
    }

    public static string Int(long value) => value.ToString(CultureInfo.InvariantCulture);

    public static string Bool(bool value) => value ? "true" : "false";

    public static string Symbol(string id) => SymbolRoot + Key(id);

    /// <summary>The symbol id of a symbol IRI; null for null. Any other IRI comes back as it is.</summary>
    public static string SymbolId(string iri) =>
        iri == null ? null
        : iri.StartsWith(SymbolRoot, StringComparison.Ordinal) ? Uri.UnescapeDataString(iri[SymbolRoot.Length..])
        : iri;

    public static string File(string logicalPath) => Root + "file:" + Key(logicalPath);

    public static string Edge(string sourceId, string relation, string targetId, int? line) =>
        EdgeRoot + Key(sourceId) + ":" + Key(relation) + ":" + Key(targetId) + ":" + (line.HasValue ? Int(line.Value) : string.Empty);

    /// <summary>The source, relation, target and line of an edge IRI; null when the IRI is no edge.</summary>
    public static (string, string, string, int?)? ParseEdge(string iri)
    {
        if (iri == null || !iri.StartsWith(EdgeRoot, StringComparison.Ordinal)) return null;
        var parts = iri[EdgeRoot.Length..].Split(':');
        if (parts.Length != 4) return null;
        int? line = parts[3].Length == 0 ? null
            : int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;
        if (parts[3].Length > 0 && line == null) return null;
        return (Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[2]), line);
    }

    /// <summary>The full IRI of a relation's property (<c>code:calls</c>).</summary>
    public static string RelationIri(string relation) => CodeOntology.Namespace + relation;

    /// <summary>The relation's property as a prefixed name, for a text that starts with the code: prefix.</summary>
    public static string RelationProperty(string relation) => CodeOntology.Prefix + ":" + relation;

    /// <summary>A call site: the caller, the line and the ordinal, the last two after the last two ':'.</summary>
    public static string CallSite(string callerId, int line, int ordinal) =>
        Root + "site:" + Key(callerId) + ":" + Int(line) + ":" + Int(ordinal);

    public static string StringArgument(string callSite, int position) => callSite + ":string:" + Int(position);

    public static string TypeArgument(string callSite, int position) => callSite + ":type:" + Int(position);

    public static string Annotation(string symbolId, int ordinal) => Root + "annotation:" + Key(symbolId) + ":" + Int(ordinal);

    public static string AnnotationArgument(string annotation, int index) => annotation + ":argument:" + Int(index);

    public static string Parameter(string symbolId, int position) => Root + "parameter:" + Key(symbolId) + ":" + Int(position);

    public static string Doc(string symbolId) => Root + "doc:" + Key(symbolId);

    public static string DocSet(string logicalPath) => Root + "docset:" + Key(logicalPath);

    public static string FileDoc(string logicalPath) => Root + "filedoc:" + Key(logicalPath);

    public static string LinkDoc(string ruleId, string path, int line) => Root + "linkdoc:" + Key(ruleId) + ":" + Key(path) + ":" + Int(line);

    public static string ParamDoc(string symbolId, string parameterName) => Root + "paramdoc:" + Key(symbolId) + ":" + Key(parameterName);

    public static string Resolution(string sourceId, int? line, string targetId) =>
        Root + "resolution:" + Key(sourceId) + ":" + (line.HasValue ? Int(line.Value) : string.Empty) + ":" + Key(targetId);

    public static string RuleSet(string ruleId) => Root + "ruleset:" + Key(ruleId);

    public static string Script(string projectHash, string scriptRelative) => Root + "script:" + projectHash + ":" + Key(scriptRelative);

    public static string Scan(string projectHash, string programFolder) => Root + "scan:" + projectHash + ":" + Key(programFolder ?? string.Empty);

    public static string DescriptionRun(string projectHash, string programFolder) => Root + "describe:" + projectHash + ":" + Key(programFolder ?? string.Empty);

    public static string SqlRelinkState(string projectHash) => Root + "sqlrelink:" + projectHash;

    /// <summary>The hash that names a project's graphs: 16 hex digits of its full path.</summary>
    public static string ProjectHash(string projectPath)
    {
        var full = Path.GetFullPath(projectPath).Replace('\\', '/').TrimEnd('/');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)), 0, 8).ToLowerInvariant();
    }

    public static string DataGraph(string projectHash) => $"urn:mde:code:{projectHash}:data";

    public static string StateGraph(string projectHash) => $"urn:mde:code:{projectHash}:state";

    private static string Key(string value) => Uri.EscapeDataString(value ?? string.Empty);
}
