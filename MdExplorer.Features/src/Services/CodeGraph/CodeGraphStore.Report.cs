/*
 * Builds a project's code-graph quality report by running SPARQL SELECT queries on the project's
 * data graph and copying the rows into a CodeReportData. The report counts and samples symbols
 * that have no Description, totals edges per effective confidence, lists still-open ambiguous
 * edges and lists descriptions whose stored hashes no longer match their symbol. Alongside it are
 * shared helpers: static concurrent maps for navigation edges, a per-language parser-profile
 * lookup, argument query patterns, page-link mapping and resolution of a written class name to a
 * single class row.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>ICodeGraphStore realizzato su SPARQL 1.1 Update ed Engine: il grafo del
/// progetto e i suoi grafi-stato risiedono nel TripleStore.</summary>
public sealed partial class CodeGraphStore : ICodeGraphStore
{
    public async Task<CodeReportData> GetReportDataAsync(string projectPath, CancellationToken ct = default)
    {
        // The count query and the list query share this pattern so they agree. It excludes the
        // external, module and field kinds, and keeps path and line optional so that symbols
        // without a location are still counted.
        const string undescribedPattern =
            "?s a code:Symbol ; code:kind ?k ; code:qualifiedName ?qn . FILTER(?k NOT IN (\"external\",\"module\",\"field\")) " +
            "FILTER NOT EXISTS { ?d a code:Description ; code:describes ?s } OPTIONAL { ?s code:path ?p } OPTIONAL { ?s code:lineStart ?l }";
        var g = GraphsOf(projectPath);
        var data = new CodeReportData { Overview = await OverviewAsync(projectPath, ct) };
        // When the aggregate returns no row, Count gets an empty row instead of null.
        data.Undescribed = SparqlResults.Count((await RowsAsync(
            $"SELECT (COUNT(DISTINCT ?s) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {undescribedPattern} }} }}",
            CodeGraphTimeouts.WholeGraph, ct)).FirstOrDefault() ?? new Dictionary<string, string>(), "n");
        // Only the first 40 rows, ordered by path and line, are listed, while Undescribed holds
        // the full count. A missing path or line becomes an empty string.
        foreach (var r in await RowsAsync(
            $"SELECT ?k ?qn ?p ?l WHERE {{ GRAPH {g.DataIri} {{ {undescribedPattern} }} }} ORDER BY ?p ?l LIMIT 40",
            CodeGraphTimeouts.WholeGraph, ct))
            data.UndescribedList.Add([SparqlResults.Str(r, "k"), SparqlResults.Str(r, "qn"),
                SparqlResults.Str(r, "p") ?? "", SparqlResults.Str(r, "l") ?? ""]);
        // The stored confidence is bound to ?conf0, and the spliced EffectiveConfidence fragment
        // must bind ?conf, which the grouping and the dictionary key use. GROUP BY keeps keys
        // unique, so ToDictionary never sees a duplicate.
        var conf = (await RowsAsync(
            "SELECT ?conf (COUNT(?e) AS ?n) WHERE { GRAPH " + g.DataIri + " { ?e a code:Edge ; code:confidence ?conf0 . " + EffectiveConfidence + "} } GROUP BY ?conf",
            CodeGraphTimeouts.WholeGraph, ct)).ToDictionary(r => SparqlResults.Str(r, "conf"), r => SparqlResults.Count(r, "n"));
        // A confidence value that is absent from the grouped rows counts as 0.
        data.Ambiguous = conf.TryGetValue("ambiguous", out var ambig) ? ambig : 0;
        data.Inferred = conf.TryGetValue("inferred", out var inf) ? inf : 0;
        data.LlmResolved = conf.TryGetValue("llm-resolved", out var llmr) ? llmr : 0;
        // An ambiguous edge is listed only while nothing rejects it via code:rejects and nothing
        // chooses it via code:chooses. The edge also needs a path, and both endpoints need
        // qualified names. At most 30 such edges are listed.
        foreach (var r in await RowsAsync(
            "SELECT ?sq ?rel ?tq ?p ?l WHERE { GRAPH " + g.DataIri + " { ?e a code:Edge ; code:confidence \"ambiguous\" ; code:source ?a ; code:target ?b ; code:relation ?rel ; code:path ?p . OPTIONAL { ?e code:line ?l } ?a code:qualifiedName ?sq . ?b code:qualifiedName ?tq FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } FILTER NOT EXISTS { ?chosenBy code:chooses ?e } } } ORDER BY ?p ?l LIMIT 30",
            CodeGraphTimeouts.WholeGraph, ct))
            data.AmbiguousList.Add([SparqlResults.Str(r, "sq"), SparqlResults.Str(r, "rel"), SparqlResults.Str(r, "tq"),
                SparqlResults.Str(r, "p") ?? "", SparqlResults.Str(r, "l") ?? ""]);
        // A description is stale when its signature hash differs from its symbol's, or when both
        // sides carry a body hash and the two differ. A body hash missing on either side never
        // makes it stale.
        foreach (var r in await RowsAsync(
            "SELECT ?qn ?p ?l WHERE { GRAPH " + g.DataIri + " { ?d a code:Description ; code:describes ?s ; code:signatureHash ?dh . ?s code:signatureHash ?sh ; code:qualifiedName ?qn . OPTIONAL { ?s code:bodyHash ?bh } OPTIONAL { ?d code:bodyHash ?dbh } FILTER(?dh != ?sh || (BOUND(?bh) && BOUND(?dbh) && ?bh != ?dbh)) OPTIONAL { ?s code:path ?p } OPTIONAL { ?s code:lineStart ?l } } } ORDER BY ?p ?l LIMIT 40",
            CodeGraphTimeouts.WholeGraph, ct))
            data.StaleList.Add([SparqlResults.Str(r, "qn"), SparqlResults.Str(r, "p") ?? "", SparqlResults.Str(r, "l") ?? ""]);
        return data;
    }

    /// <summary>
    /// These maps are static, so they are shared by every instance in the process, and they compare
    /// keys ordinally.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> _navigationVersion = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long> _navigationWriting = new(StringComparer.Ordinal);
    /// <summary>
    /// Matches a data-graph IRI such as urn:mde:code:abc:data, where the middle segment contains no
    /// colon, angle bracket, quote or whitespace.
    /// </summary>
    private static readonly Regex DataGraphInText = new(@"urn:mde:code:[^:<>\s""]+:data", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each cached edge list carries the version it was built for, so a reader can compare that
    /// version against the current one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Version, IReadOnlyList<CodeNavEdge> Edges)> _navigation = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _navigationLoading = new(StringComparer.Ordinal);
    /// <summary>
    /// Wrapping the task in a Lazy lets concurrent callers for the same key and version share a
    /// single run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Version, Lazy<Task<IReadOnlyList<CodeNavEdge>>> Run)> _navigationInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// The parts are joined with newlines, so two members produce the same key only when their
    /// fields match or when a field itself contains a newline.
    /// </summary>
    internal static string OwnerMemberKey(CodeOwnerMember m) => $"{m.MemberId}\n{m.MemberName}\n{m.MemberQualifiedName}\n{m.ParentKind}";

    private static CodeParserProfile ProfileOf(string? language, Dictionary<string, CodeParserProfile> byLanguage)
    {
        // A null language is filed under the "?" bucket. A missing profile is created and stored
        // in the caller's dictionary, so later calls reuse it.
        language ??= "?";
        if (!byLanguage.TryGetValue(language, out var profile))
            byLanguage[language] = profile = new() { Language = language };
        return profile;
    }

    /// <summary>
    /// The whole-graph form never binds ?p. The scoped form always binds ?p, and Branch chooses
    /// between two clause orders: one starting from the call's path, the other from the typed
    /// argument.
    /// </summary>
    private static string ArgumentPattern(string cls, bool whole, PathScope scope) => whole
        ? "?t a " + cls + " ; code:argumentOf ?c . ?c code:callee ?callee"
        : Branch(scope,
            "?c code:path ?p ; code:callee ?callee . ?t code:argumentOf ?c ; a " + cls + " .",
            "?t a " + cls + " ; code:argumentOf ?c . ?c code:callee ?callee ; code:path ?p .");

    /// <summary>
    /// The source and target columns must be present in the row, because the indexer throws
    /// otherwise. Name and path are read only when a column name is passed.
    /// </summary>
    internal static CodePageLink ToPageLink(Dictionary<string, string> r, string relation, string source, string target,
        string? name, string line, string? path = null) =>
        new()
        {
            SourceId = CodeGraphIris.SymbolId(r[source]),
            TargetId = CodeGraphIris.SymbolId(r[target]),
            Relation = relation,
            Name = name is null ? null : SparqlResults.Str(r, name),
            Line = SparqlResults.Count(r, line),
            Path = path is null ? null : SparqlResults.Str(r, path)
        };

    private static string? ResolveWrittenClass(string written, string pagePath, ISet<string> codeFiles,
        List<Dictionary<string, string>> classes)
    {
        var simpleName = written.Split('.').Last();
        // Own code-behind files are the page path plus ".vb" or ".cs", kept only when they appear
        // in codeFiles.
        var own = new[] { pagePath + ".vb", pagePath + ".cs" }
            .Where(codeFiles.Contains).ToList();
        // If the page has a code-behind file, only classes declared in it are considered, matched
        // case-insensitively by qualified name or by simple name; for example "Shop.Cart" also
        // matches a class named "Cart". Nothing falls back to the global search.
        if (own.Count > 0)
        {
            var owned = classes.Where(c =>
                    own.Contains(SparqlResults.Str(c, "cpath"), StringComparer.OrdinalIgnoreCase) &&
                    (string.Equals(SparqlResults.Str(c, "qn"), written, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(SparqlResults.Str(c, "name"), simpleName, StringComparison.OrdinalIgnoreCase)))
                .Select(c => c["cls"]).Distinct().ToList();
            return owned.Count == 1 ? owned[0] : null;
        }
        // The global search is case-sensitive: first an exact qualified name, then the simple
        // name. When more than one class matches, the result is null.
        var qualifiedMatches = classes.Where(c => SparqlResults.Str(c, "qn") == written)
            .Select(c => c["cls"]).Distinct().ToList();
        if (qualifiedMatches.Count == 1) return qualifiedMatches[0];
        var simpleMatches = classes.Where(c => SparqlResults.Str(c, "name") == simpleName)
            .Select(c => c["cls"]).Distinct().ToList();
        return simpleMatches.Count == 1 ? simpleMatches[0] : null;
    }

    private sealed class ProjectGraphs
    {
        public string Hash = null!;
        public string Data = null!;
        public string State = null!;
        /// <summary>
        /// The angle brackets let the IRI be spliced straight into a GRAPH clause.
        /// </summary>
        public string DataIri => "<" + Data + ">";
        public string StateIri => "<" + State + ">";
    }

    private sealed class SqlRelinkPlan
    {
        public bool Skip;
        public string? ExpectedState;
        public bool Full;
        public bool Pending;
        public List<string> Databases = [];
        public List<CodeOwnerMember> Before = [];
    }

    private readonly record struct PathScope(string Values, string Filter)
    {
        /// <summary>
        /// The scope is exact when VALUES text is present; otherwise only Filter applies.
        /// </summary>
        public bool Exact => Values.Length > 0;
    }

    private sealed class EdgeRow
    {
        public string From = null!;
        public string To = null!;
        public string Relation = null!;

        public string Confidence = null!;

        public string Path = null!;
        public string? Guard;
        public string? Description;
        public int? Line;
    }

    private sealed class MapFolderLevel
    {
        public CodeGraphMap Map = null!;
        public Func<string, string> IdOf = null!;
        public Dictionary<string, List<string>> FilesOf = new(StringComparer.Ordinal);
    }
}
