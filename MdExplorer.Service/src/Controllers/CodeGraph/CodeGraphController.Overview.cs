/*
 * Serves two read-only views of a project's code graph: one describes the schema (symbol kinds,
 * relations, confidences) with live counts, rule facts, registered rules and the query catalog,
 * and the other reports totals, the most connected symbols and the largest files. Both actions
 * first validate the project path and normalize the folder, then fetch each store result through
 * PartAsync, which pairs a value with a note. The response carries each note beside its value, and
 * every use of a value allows for it being null.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Controllers.CodeGraph
{
    public partial class CodeGraphController : ControllerBase, IAsyncActionFilter
    {
        /// <summary>
        /// Both routes reach this action, so "analysis" and "schema" return the same response.
        /// </summary>
        [HttpGet("analysis")]
        [HttpGet("schema")]
        public async Task<IActionResult> Analysis([FromQuery] string projectPath, [FromQuery] string? folder, CancellationToken ct)
        {
            // A non-null result is the validation failure and is returned as-is, before any store
            // call.
            var bad = ValidateProject(projectPath);
            if (bad != null) return bad;
            folder = Folder(folder);

            (var counts, var cStatus) = await PartAsync(projectPath, folder, () => _store.CountsAsync(projectPath, folder, ct), ct);
            // Kept as a tuple rather than deconstructed, so its value and note are read below as
            // Item1 and Item2.
            var rules = await PartAsync(projectPath, folder, () => _store.RuleFactsAsync(projectPath, 25, folder, ct), ct);
            // Resolved from the request's services per call rather than held as a field.
            var ruleSvc = HttpContext.RequestServices.GetRequiredService<CodeRuleService>();
            return Ok(new
            {
                folder,
                symbolKinds = CodeGraphSchema.SymbolKinds.Select(k => new { kind = k.Key, meaning = k.Value, count = counts?.SymbolsByKind.GetValueOrDefault(k.Key) }),
                relations = CodeGraphSchema.Relations.Select(r => new { relation = r.Key, meaning = r.Value, count = counts?.EdgesByRelation.GetValueOrDefault(r.Key) }),
                confidences = CodeGraphSchema.Confidences.Select(c => new { confidence = c.Key, meaning = c.Value }),
                described = counts is null ? null : new
                {
                    symbols = counts.DescribedSymbols,
                    of = counts.Symbols,
                    files = counts.DescribedFiles,
                    ofFiles = counts.Files
                },
                countsNote = cStatus,
                ruleFacts = rules.Item1 is null ? null : new
                {
                    meaning = CodeGraphSchema.RuleFacts,
                    typeArguments = rules.Item1.TypeCallees.Select(x => new { callee = x.Item1, points = x.Item2 }),
                    stringArguments = rules.Item1.StringCallees.Select(x => new { callee = x.Item1, points = x.Item2 }),
                    annotations = rules.Item1.Annotations.Select(x => new { name = x.Item1, resolved = x.Item2, symbols = x.Item3 }),
                    chains = rules.Item1.Chains,
                    resolvedReturnTypes = rules.Item1.ResolvedReturnTypes
                },
                ruleFactsNote = rules.Item2,
                rules = ruleSvc.List(projectPath).Select(r =>
                {
                    // The script may be missing; then both edges and linkDescriptions fall back to
                    // 0 through the null-conditional.
                    var s = CodeRuleService.ReadScript(projectPath, r.Id);
                    return new { r.Id, kind = r.Kind.ToString().ToLowerInvariant(), r.Description, r.Describe, edges = s?.Edges.Count ?? 0, linkDescriptions = s?.LinkDocs.Count ?? 0 };
                }),
                queries = CodeQueryCatalog.All.Select(q => new { q.Name, q.Question, parameters = q.Parameters })
            });
        }

        /// <summary>
        /// Unlike the analysis action, this one returns no schema meanings, only measured figures
        /// for the folder.
        /// </summary>
        [HttpGet("overview")]
        public async Task<IActionResult> Overview([FromQuery] string projectPath, [FromQuery] string? folder, CancellationToken ct)
        {
            var bad = ValidateProject(projectPath);
            if (bad != null) return bad;
            folder = Folder(folder);
            // The three parts are awaited one after another, each with its own note, so one part's
            // note can explain its missing value while the others still return data.
            var (counts, countsNote) = await PartAsync(projectPath, folder, () => _store.CountsAsync(projectPath, folder, ct), ct);
            var (files, filesNote) = await PartAsync(projectPath, folder, () => _store.LargestFilesAsync(projectPath, folder, ct), ct);
            var (hubs, hubsNote) = await PartAsync(projectPath, folder, () => _store.MostConnectedAsync(projectPath, folder, ct), ct);
            // The locator is passed to View to shape each hub symbol below.
            var loc = await LocatorAsync(projectPath, ct);
            // When counts is null, every count field here is null and countsNote carries the
            // reason.
            return Ok(new
            {
                folder,
                Files = counts?.Files,
                Symbols = counts?.Symbols,
                ExternalSymbols = counts?.ExternalSymbols,
                Edges = counts?.Edges,
                DescribedSymbols = counts?.DescribedSymbols,
                DescribedFiles = counts?.DescribedFiles,
                SymbolsByLanguage = counts?.SymbolsByLanguage,
                SymbolsByKind = counts?.SymbolsByKind,
                EdgesByRelation = counts?.EdgesByRelation,
                countsNote,
                mostConnected = hubs?.Select(m => new
                {
                    degree = m.Item2,
                    symbol = View(m.Item1, loc)
                }),
                mostConnectedNote = hubsNote,
                largestFiles = files?.Select(f => new { path = f.Item1, symbols = f.Item2, summary = f.Item3 }),
                largestFilesNote = filesNote
            });
        }
    }
}
