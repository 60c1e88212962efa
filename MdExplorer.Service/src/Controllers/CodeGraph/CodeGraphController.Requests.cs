using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.Fuseki;
using Microsoft.AspNetCore.Mvc;

namespace MdExplorer.Controllers.CodeGraph;

public partial class CodeGraphController : ControllerBase
{
    public class SeedPreviewRequest
    {
        public string ConnectionId { get; set; }
        public int? MaxDepth { get; set; }
        public string ProjectPath { get; set; }
        public string Seed { get; set; }
        public List<string> Pruned { get; set; }
        public List<string> Included { get; set; }
        public int? MaxFiles { get; set; }
        public long? MaxLines { get; set; }
    }

    public class SeedApplyRequest
    {
        public string ProjectPath { get; set; }
        public string Seed { get; set; }
        public List<string> Pruned { get; set; }
        public List<string> Included { get; set; }
        /// <summary>
        /// An omitted flag binds to false, so a request that never sets it arrives unconfirmed.
        /// </summary>
        public bool Confirm { get; set; }
    }

    public class SeedProposeRequest
    {
        public string ProjectPath { get; set; }
        public List<string> Seeds { get; set; }
        public string Reason { get; set; }
        public string ProposedBy { get; set; }
    }

    public class LanguagePackageExportRequest
    {
        public string ProjectPath { get; set; }
        public string Id { get; set; }
        public string DestinationFolder { get; set; }
    }

    public class DescriptionModelRequest
    {
        public string ProjectPath { get; set; }
        public string Model { get; set; }
    }

    public class UpgradeRequest
    {
        public string ProjectPath { get; set; }
        public string Folder { get; set; }
    }

    /// <summary>Resolves a code path to its Code Root (shared rule:
    /// <see cref="CodeRootResolver"/>), memoizing per path. Each
    /// path resolves independently: a null root surfaces as the caller's policy.</summary>
    private sealed class Locator(CodeRootResolver resolver)
    {
        /// <summary>
        /// Keys compare ordinally, so paths differing only in case or separators resolve and cache
        /// separately. Failures are cached too, so a path that failed is not retried while this
        /// instance lives.
        /// </summary>
        private readonly Dictionary<string, (string Root, string Error)> _cache
            = new(StringComparer.Ordinal);

        /// <summary>
        /// The root, or the WHY: a path that cannot be located is NOT the same
        /// as one that is genuinely off-root — the caller decides how to say so.
        /// </summary>
        public (string Root, string Error) Of(string path) =>
            string.IsNullOrEmpty(path) ? (null, null)
            : _cache.TryGetValue(path, out var hit) ? hit
            : _cache[path] = ResolveRoot(resolver, path);

        private static (string, string) ResolveRoot(CodeRootResolver resolver, string path)
        {
            // Only InvalidOperationException and FormatException become an error message; any
            // other exception from the resolver propagates to the caller and nothing is cached for
            // that path.
            try { return (resolver.Resolve(path), null); }
            catch (Exception e) when (e is InvalidOperationException or FormatException)
            { return (null, e.Message); }
        }
    }

    /// <summary>A NAMED, argument-bound question from the fixed
    /// <see cref="CodeQueryCatalog"/>.</summary>
    public class QueryRequest
    {
        public string ProjectPath { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Parameters may arrive null when the body omits them.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }
    }

    /// <summary>A SPARQL query against the dataset of one project.</summary>
    public class SparqlRequest
    {
        public string ProjectPath { get; set; }
        public string Query { get; set; }
        /// <summary>
        /// An omitted limit binds to zero rather than null; there is no way to tell it apart from
        /// an explicit zero.
        /// </summary>
        public int Limit { get; set; }
    }

    /// <summary>The single shared catalog, together with the vocabulary and
    /// the parsers that put facts into the store for the folder.</summary>
    [HttpGet("queries")]
    [HttpGet("ontology")]
    public async Task<IActionResult> Queries(string projectPath = null, string folder = null, CancellationToken ct = default)
    {
        // A non-null result from the validation ends the request before the folder is normalized
        // or the store is queried.
        if (ValidateProject(projectPath) is { } bad) return bad;
        folder = Folder(folder);
        // The parser entries answer a count, and the note says why none
        // are there — the page explains an empty result.
        var (profiles, unresolved) = await PartAsync(projectPath, folder, () => _store.ParserProfilesAsync(projectPath, folder, ct), ct);
        // The profiles may come back null with only the note set, so "parsers" is then null rather
        // than an empty list, and the page reads "parsersNote" for the reason.
        return Ok(new
        {
            tbox = CodeTBox.Turtle(),
            languagePackages = CodeLanguageCatalog.ForProject(projectPath).All
                .Where(l => l.Definition is not null)
                .Select(l => new { id = l.Id, name = l.Definition.DisplayName, version = l.Definition.Version, tbox = LanguageTBox.Turtle(l.Definition) }),
            symbolKinds = CodeGraphSchema.SymbolKinds.Select(k => new { kind = k.Key, meaning = k.Value }),
            relations = CodeGraphSchema.Relations.Select(r => new { relation = r.Key, meaning = r.Value }),
            confidences = CodeGraphSchema.Confidences.Select(c => new { confidence = c.Key, meaning = c.Value }),
            queries = CodeQueryCatalog.All.Select(q => new { q.Name, q.Question, parameters = q.Parameters }),
            folder,
            parsers = profiles?.Select(p => new
            {
                p.Language, p.Extractor, p.ExtractorVersion, p.Files,
                // What the parser's OWN facts put into the store, most
                // frequent first.
                symbolKinds = p.SymbolKinds.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
                relations = p.Relations.OrderByDescending(x => x.Value).ToDictionary(x => x.Key, x => x.Value),
            }),
            parsersNote = unresolved,
        });
    }
}
