/*
 * Checks a project's RDF files in process: it turns the requested paths into sets of data, shape
 * and query files under the project root, parses each Turtle file, then validates the merged data
 * against the shapes with SHACL and runs each SPARQL query over it. Check sets the order; Load
 * parses one file into a shared graph, Run answers one query, Expand resolves paths to absolute
 * files, and Short writes terms through one TurtleFormatter built from the data graph's prefixes.
 * If any file fails to parse, the run stops before SHACL and the queries. Every outcome lands in
 * an RdfCheckReport.
 */
using MdExplorer.Features.Services;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Query.Datasets;
using VDS.RDF.Shacl;
using VDS.RDF.Writing;
using VDS.RDF.Writing.Formatting;

namespace MdExplorer.Features.Ontology
{
    /// <summary>
    /// Reads the project's Turtle files with dotNetRdf's Turtle parser,
    /// validates them against a set of SHACL shapes with dotNetRdf's SHACL
    /// engine and answers the project's SPARQL queries with dotNetRdf's SPARQL
    /// processor, all inside the process.
    /// </summary>
    public static class RdfCheck
    {
        /// <summary>The most SELECT rows a single query may return.</summary>
        public const int MaxRows = 50;

        public static RdfCheckReport Check(
            string projectRoot,
            IEnumerable<string>? data,
            IEnumerable<string>? shapes = null,
            IEnumerable<string>? queries = null)
        {
            // The project root must be an existing folder; everything later is resolved and
            // confined relative to it.
            if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
                throw new ArgumentException(UiText.Say($"La cartella del progetto '{projectRoot}' non esiste.",
                    $"The project folder '{projectRoot}' does not exist."));

            // Trailing separators are removed because Expand tests containment against root plus
            // one separator, which a root ending in a separator would never match.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
            var shapeFiles = Expand(root, shapes, "*.ttl", "shapes");
            // Shapes are expanded first so that a data folder that also holds the shape files does
            // not load the shapes as data too.
            var dataFiles = Expand(root, data, "*.ttl", "data").Where(f => !shapeFiles.Contains(f)).ToList();
            var queryFiles = Expand(root, queries, "*.rq", "queries");

            // Data is required even when shapes or queries are given.
            if (dataFiles.Count == 0)
                throw new ArgumentException(UiText.Say("Nessun file .ttl da verificare in 'data'.",
                    "No .ttl file to check in 'data'."));

            var report = new RdfCheckReport();

            var graph = new Graph();
            // Every data file merges into one graph, and each file still gets its own entry in the
            // report.
            foreach (var file in dataFiles) report.Files.Add(Load(root, file, graph, "data"));

            // With no shape files, shapeGraph stays null and report.Shacl is never set, which Ok
            // treats as passing.
            Graph? shapeGraph = null;
            if (shapeFiles.Count > 0)
            {
                shapeGraph = new Graph();
                foreach (var file in shapeFiles) report.Files.Add(Load(root, file, shapeGraph, "shapes"));
            }

            if (report.Files.Any(f => f.Error is not null))
            {
                report.Note = UiText.Say("Un file non si legge: SHACL e query non sono stati eseguiti.",
                    "A file cannot be read: SHACL and the queries were not run.");
                return report;
            }

            // A QName for every namespace the files declared.
            var formatter = new TurtleFormatter(graph.NamespaceMap);

            if (shapeGraph is not null)
            {
                // The shapes graph validates the merged data graph as a whole, not one file at a
                // time.
                var conformance = new ShapesGraph(shapeGraph).Validate(graph);
                report.Shacl = new RdfShaclResult
                {
                    Conforms = conformance.Conforms,
                    Violations = conformance.Results.Select(r => new RdfShaclViolation
                    {
                        Severity = Short(r.Severity, formatter),
                        FocusNode = Short(r.FocusNode, formatter),
                        Path = r.ResultPath?.ToString(),
                        Value = Short(r.ResultValue, formatter),
                        Message = r.Message?.Value ?? Short(r.Message, formatter),
                        Shape = Short(r.SourceShape, formatter)
                    }).ToList()
                };
            }

            // Queries see only the data graph; the shapes graph is not part of the dataset.
            var processor = new LeviathanQueryProcessor(new InMemoryDataset(graph));
            foreach (var file in queryFiles) report.Queries.Add(Run(root, file, processor, formatter));
            return report;
        }

        /// <summary>Read one Turtle file into <paramref name="target"/>.</summary>
        /// <remarks>
        /// The file's prefixes that the target does not know yet are added to
        /// the target's map.
        /// </remarks>
        private static RdfFileResult Load(string root, string file, Graph target, string role)
        {
            var result = new RdfFileResult { Path = Relative(root, file), Role = role };
            try
            {
                // A graph to count this file's triples before its prefixes meet
                // every other file's in the project's one map.
                var one = new Graph();
                // Parsing into a fresh graph lets an error name this file without touching the
                // target.
                new TurtleParser().Load(one, file);
                // Counted here because, after merging, the target holds a running total with
                // triples shared between files collapsed.
                result.Triples = one.Triples.Count;
                target.Merge(one);
                // Only prefixes the target lacks are added, so when two files bind one prefix to
                // different URIs, the binding that reached the target first stays.
                foreach (var prefix in one.NamespaceMap.Prefixes)
                    if (!target.NamespaceMap.HasNamespace(prefix))
                        target.NamespaceMap.AddNamespace(prefix, one.NamespaceMap.GetNamespaceUri(prefix));
            }
            catch (RdfParseException e)
            {
                result.Error = e.HasPositionInformation
                    ? UiText.Say($"riga {e.StartLine}, colonna {e.StartPosition}: {e.Message}", $"line {e.StartLine}, column {e.StartPosition}: {e.Message}")
                    : e.Message;
            }
            catch (RdfException e)
            {
                // This catch comes after RdfParseException, which derives from RdfException, so
                // parse errors get the positioned message above; exceptions that are not RDF
                // errors propagate to the caller.
                result.Error = e.Message;
            }
            return result;
        }

        private static RdfQueryResult Run(string root, string file, LeviathanQueryProcessor processor, TurtleFormatter formatter)
        {
            var result = new RdfQueryResult { Path = Relative(root, file) };
            try
            {
                var parsed = new SparqlQueryParser().ParseFromFile(file);

                // Case order matters: a boolean result set is an ASK answer and must be matched
                // before the general result-set case.
                switch (processor.ProcessQuery(parsed))
                {
                    case SparqlResultSet { ResultsType: SparqlResultsType.Boolean } ask:
                        result.Kind = "ask";
                        result.Answer = ask.Result;
                        break;

                    case SparqlResultSet rows:
                        result.Kind = "select";
                        result.Variables = rows.Variables.ToList();
                        // RowCount is the full count while Rows keeps at most MaxRows; for
                        // example, 120 results give RowCount 120 and 50 rows.
                        result.RowCount = rows.Count;
                        result.Rows = rows.Results.Take(MaxRows).Select(row =>
                            result.Variables.ToDictionary(v => v, v => row.HasValue(v) ? Short(row[v]!, formatter) : null)).ToList();
                        break;

                    // A graph result is counted in triples only; its content is not copied into
                    // the report.
                    case IGraph constructed:
                        result.Kind = "graph";
                        result.RowCount = constructed.Triples.Count;
                        break;

                    default:
                        result.Error = UiText.Say("la query non ha dato un risultato che si sappia leggere",
                            "the query gave no result that can be read");
                        break;
                }
            }
            catch (RdfException e)
            {
                // Query syntax errors are RdfParseExceptions and are caught here as well.
                result.Error = e.Message;
            }
            return result;
        }

        private static HashSet<string> Expand(string root, IEnumerable<string>? paths, string pattern, string what)
        {
            // The set collapses the same file requested twice, whether named directly or found
            // through a folder.
            var files = new HashSet<string>(StringComparer.Ordinal);
            foreach (var requested in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(requested)) continue;
                // Backslashes become forward slashes before combining; if the requested path is
                // rooted, Path.Combine returns it as is, so the containment check below still
                // applies.
                var full = Path.GetFullPath(Path.Combine(root, requested.Trim().Replace('\\', '/')));
                // Requiring the separator after root keeps a sibling such as a folder named proj2
                // from passing as inside proj.
                if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                    throw new ArgumentException(UiText.Say($"{what}: '{requested}' è fuori dal progetto.", $"{what}: '{requested}' is outside the project."));
                // A file named directly is taken whatever its extension; folders contribute only
                // files matching the pattern, searched recursively.
                if (File.Exists(full)) files.Add(full);
                else if (Directory.Exists(full))
                    foreach (var file in Directory.EnumerateFiles(full, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        files.Add(file);
                else
                    throw new ArgumentException(UiText.Say($"{what}: '{requested}' non c'è nel progetto.", $"{what}: '{requested}' is not in the project."));
            }
            return files;
        }

        /// <summary>
        /// Report paths use forward slashes on every platform.
        /// </summary>
        private static string Relative(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');

        /// <summary>
        /// One term, shortened to a QName when a namespace the files declared
        /// covers it; dotNetRdf's own short form otherwise.
        /// </summary>
        private static string? Short(INode? node, TurtleFormatter formatter)
        {
            if (node is null) return null;
            try
            {
                // Trimmed because the formatter's output may carry surrounding whitespace.
                return formatter.Format(node).Trim();
            }
            catch (RdfOutputException)
            {
                // A node the formatter cannot write: ToString keeps its meaning.
                return node.ToString();
            }
        }
    }

    /// <summary>
    /// Collects per-file, SHACL and per-query outcomes for one Check call.
    /// </summary>
    public sealed class RdfCheckReport
    {
        public List<RdfFileResult> Files { get; } = new();
        public RdfShaclResult? Shacl { get; set; }
        public List<RdfQueryResult> Queries { get; } = new();
        /// <summary>
        /// Set only when a file failed to parse and SHACL and the queries were skipped.
        /// </summary>
        public string? Note { get; set; }
        /// <summary>
        /// Ok is false if any file or query has an error or the data does not conform; a report
        /// without shapes can still be Ok.
        /// </summary>
        public bool Ok => Files.All(f => f.Error is null) && (Shacl is null || Shacl.Conforms) && Queries.All(q => q.Error is null);
    }

    public sealed class RdfFileResult
    {
        public string? Path { get; set; }
        /// <summary>
        /// Either "data" or "shapes", as passed by Check.
        /// </summary>
        public string? Role { get; set; }
        /// <summary>
        /// The triple count of this file parsed on its own; it stays 0 when parsing fails.
        /// </summary>
        public int Triples { get; set; }
        public string? Error { get; set; }
    }

    public sealed class RdfShaclResult
    {
        public bool Conforms { get; set; }
        public List<RdfShaclViolation> Violations { get; set; } = new();
    }

    public sealed class RdfShaclViolation
    {
        public string? Severity { get; set; }
        public string? FocusNode { get; set; }
        public string? Path { get; set; }
        public string? Value { get; set; }
        public string? Message { get; set; }
        public string? Shape { get; set; }
    }

    public sealed class RdfQueryResult
    {
        public string? Path { get; set; }
        /// <summary>"select", "ask", or "graph".</summary>
        public string? Kind { get; set; }
        public bool? Answer { get; set; }
        public List<string>? Variables { get; set; }
        /// <summary>
        /// For SELECT it is the total number of rows, for a graph result the number of triples, and
        /// for ASK it stays 0.
        /// </summary>
        public int RowCount { get; set; }
        /// <summary>
        /// Each row maps every projected variable to its shortened term, or to null when unbound.
        /// </summary>
        public List<Dictionary<string, string?>>? Rows { get; set; }
        public string? Error { get; set; }
    }
}
