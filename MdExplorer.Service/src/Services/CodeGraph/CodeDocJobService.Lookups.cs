/*
 * Small holder classes bundle the state that each step of the doc job needs, so that LINQ
 * projections and graph queries can call methods on them instead of capturing locals. Their fields
 * are public and start as null!, so callers must fill every field before calling any method. One
 * holder turns symbol ids into readable names and builds link points and dated link docs. Another
 * times the planning steps and reads the plan's summaries. Another caches the summaries it has
 * read, so that a symbol's context and its hash agree.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Markdig.Parsers;
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MdExplorer.Features.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
    private sealed class LinkNaming
    {
        public string writtenBy = null!;
        public Dictionary<string, CodeSymbolView> symbols = null!;

        internal string NameOf(string id)
        {
            // Unknown ids fall back to the raw id, so a link can still be shown when its symbol is
            // missing from the map.
            if (!symbols.TryGetValue(id, out var symbol))
                return id;

            // A known symbol with a summary renders as, for example, "Ns.Type.Run («starts the
            // job»)". Without a summary, only the qualified name is shown.
            return symbol.QualifiedName + (symbol.Summary != null ? " («" + symbol.Summary + "»)" : string.Empty);
        }

        /// <summary>
        /// Copies every field of the point. The edges become "source → target" texts, duplicates
        /// are dropped by ordinal comparison, and only the first five are kept, in edge order.
        /// </summary>
        internal CodeLinkPoint ToLinkPoint((CodeEnrichmentRule Rule, CodeLinkPoint Point, List<ScriptEdge> Edges) l) => new()
        {
            RuleId = l.Point.RuleId,
            Path = l.Point.Path,
            Line = l.Point.Line,
            Excerpt = l.Point.Excerpt,
            FactHash = l.Point.FactHash,
            PromptVersion = l.Point.PromptVersion,
            Why = l.Point.Why,
            Links = l.Edges.Select(EdgeText).Distinct(StringComparer.Ordinal).Take(5).ToList()
        };

        internal string EdgeText(ScriptEdge e) => NameOf(e.SourceId) + " → " + NameOf(e.TargetId);
    }

    private sealed class LinkDocs
    {
        public Dictionary<string, CodeLinkPoint> byKey = null!;
        public LinkNaming naming = null!;

        /// <summary>
        /// The key must exist in byKey, otherwise the indexer throws. WrittenAt is the current UTC
        /// time in round-trip "o" format.
        /// </summary>
        internal ScriptLinkDoc ToLinkDoc((string Key, string Summary) a) => new()
        {
            Path = byKey[a.Key].Path,
            Line = byKey[a.Key].Line,
            Summary = a.Summary,
            WrittenBy = naming.writtenBy,
            WrittenAt = DateTime.UtcNow.ToString("o"),
            FactHash = byKey[a.Key].FactHash,
            PromptVersion = byKey[a.Key].PromptVersion
        };
    }

    private sealed class PlanScope
    {
        public CodeRootResolver resolver = null!;
        public List<string> times = null!;
        public Stopwatch clock = null!;
        public DocPlan plan = null!;
        public HashSet<string> withSymbols = null!;

        // Misura un passo della generazione.
        internal void Timed(string step)
        {
            // Logs the time since the last restart with one decimal, for example "parse 2.3 s".
            // The restart then makes each entry cover only its own step.
            times.Add($"{step} {clock.Elapsed.TotalSeconds:0.0} s");
            clock.Restart();
        }

        internal string? SummaryOf(string id) => plan.Summaries.TryGetValue(id, out var s) ? s : null;

        /// <summary>
        /// The hash is computed with the plan's summaries, and null for symbols without one.
        /// </summary>
        internal string ContextHashOf(string id) => plan.Graph.ContextHash(id, SummaryOf);

        internal bool LacksSymbols(string x) => !withSymbols.Contains(x);
    }

    private sealed class FileScope
    {
        public DocFile f = null!;
        public PlanScope scope = null!;

        internal string LegacyText() => LegacyUtf8Text(scope.resolver, f.Ast.Header.Source);
    }

    private sealed class DescribeScope
    {
        public IReadOnlyDictionary<string, DocFile> docFiles = null!;
        public CodeDocLanguagePrompts prompts = null!;
        public string? promptVersion;
        public Dictionary<string, string?> seen = null!;
        public ConcurrentDictionary<string, string> summaries = null!;
        public CodeDocGraph graph = null!;
        public Dictionary<string, CodeDocPlanner.SymbolContext> context = null!;
        public Dictionary<string, string> sourceOf = null!;

        internal CodeScript AstOf(string x) => docFiles[x].Ast;

        internal string PromptVersionOf(CodeDocCandidate c) => prompts.VersionFor(promptVersion, docFiles[c.Source].Ast);

        // La sintesi letta una volta sola: la stessa per il contesto e per la sua impronta.
        internal string? SeenSummary(string id)
        {
            // Absent summaries are cached as null too, so a summary added to summaries later is
            // not seen for that id within this scope.
            if (!seen.TryGetValue(id, out var summary))
                seen[id] = summary = summaries.TryGetValue(id, out var s) ? s : null;
            return summary;
        }

        internal CodeDocPlanner.SymbolContext ContextOf(CodeDocCandidate c) => new()
        {
            Calls = graph.CallsOf(c.Symbol.Id, SeenSummary),
            Members = graph.MembersOf(c.Symbol.Id, SeenSummary),
            Jumps = graph.JumpsOf(c.Symbol.Id)
        };

        internal string ContextHashOf(CodeDocCandidate c) => graph.ContextHash(c.Symbol.Id, SeenSummary);

        internal CodeScript SourceAstOf(string x) => docFiles[x].Ast;

        /// <summary>
        /// Only internal symbols of a describable kind that already have a summary, and are not yet
        /// in the context map, count as context calls.
        /// </summary>
        internal bool IsContextCall(ScriptSymbol s) =>
            !s.IsExternal && CodeDocPlanner.IsDescribable(s.Kind) && SeenSummary(s.Id) != null && !context.ContainsKey(s.Id);

        internal CodeDocCall ToCall(ScriptSymbol s) => new()
        {
            Id = s.Id,
            External = false,
            QualifiedName = s.QualifiedName,
            Signature = s.Signature,
            Summary = SeenSummary(s.Id)
        };

        /// <summary>
        /// Candidates that only document parameters never need a summary. Others need one when none
        /// is stored or the stored one is blank.
        /// </summary>
        internal bool NeedsSummary(CodeDocCandidate c) =>
            !c.ParametersOnly && string.IsNullOrWhiteSpace(summaries.TryGetValue(c.Symbol.Id, out var s) ? s : null);
    }

    private sealed class CandidateScope
    {
        public CodeDocCandidate c = null!;

        /// <summary>
        /// A doc belongs to the candidate when its symbol id equals the candidate symbol's id.
        /// </summary>
        internal bool IsOwnDoc(ScriptSymbolDoc x) => x.SymbolId == c.Symbol.Id;
    }

    private sealed partial class SourceScope
    {
        public string source = null!;
        public DescribeScope scope = null!;
    }
}
