/*
 * Turns an enrichment rule into registration candidates, then scores them against the code graph.
 * Prepare reads each call site, or each annotated symbol when the rule has no call anchor, and
 * gets the abstraction and implementation names from ReadCall or ReadAnnotation. Pair then turns
 * the two readings into candidates, or into one missed candidate. Evaluate takes those candidates
 * with the graph's owner members and marks the names not found in the graph. It then counts the
 * candidates by scope and context, builds edges for the resolved ones through
 * CodeRegistrations.Edges, and decides whether the rule is accepted. OwnerKeys gathers the
 * qualified names that resolved candidates look up among the owners.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

public static class CodeRegistrationRuleEngine
{
    /// <summary>Tutti i punti della regola come candidati; un punto in cui un estremo non si legge resta come lettura mancata da contare.</summary>
    public static List<CodeRegistrationCandidate> Prepare(
        CodeEnrichmentRule rule,
        IReadOnlyList<CodeCallSiteView> sites,
        IReadOnlyDictionary<string, List<CodeCallSiteView>> chains,
        IReadOnlyList<CodeAnnotatedView> annotated)
    {
        var candidates = new List<CodeRegistrationCandidate>();
        // A call anchor reads both ends from call sites; any other anchor reads them from
        // annotated symbols, so one rule never mixes the two.
        if (rule.Anchor.Call != null)
        {
            foreach (var site in sites)
            {
                Pair(candidates, site,
                    ReadCall(rule.Abstraction, site, chains), ReadCall(rule.Implementation, site, chains),
                    implementationSymbolId: null);
            }
        }
        else
        {
            foreach (var symbol in annotated)
            {
                // Il sito di una regola con ancora annotazione: il punto col nome del simbolo annotato.
                var site = new CodeCallSiteView { CallerId = symbol.SymbolId, Callee = "@" + symbol.Name, Path = symbol.Path, Line = symbol.Line, Iri = symbol.AnnotationIri };
                // Only these member kinds let an Annotated implementation stand as a program
                // symbol. For any other kind the implementation stays a qualified name that must
                // itself be found in the graph.
                var isMember = symbol.Kind is "method" or "function" or "constructor" or "property" or "field";
                var abs = ReadAnnotation(rule.Abstraction, symbol);
                var impl = ReadAnnotation(rule.Implementation, symbol);
                Pair(candidates, site, abs, impl,
                    rule.Implementation.From == CodeRuleEndSource.Annotated && isMember ? symbol.SymbolId : null);
            }
        }
        return candidates;
    }

    /// <summary>Un punto con un estremo in miss resta un unico candidato mancato; due estremi leggibili vanno in coppia cartesiana.</summary>
    private static void Pair(List<CodeRegistrationCandidate> list, CodeCallSiteView site,
        (List<string> Values, CodeRuleMiss? Miss) abs, (List<string> Values, CodeRuleMiss? Miss) impl, string? implementationSymbolId)
    {
        // When both ends fail, the abstraction's miss wins. A failing site still yields exactly
        // one candidate, so Evaluate can count it.
        var miss = abs.Miss ?? impl.Miss;
        if (miss != null)
        {
            list.Add(new CodeRegistrationCandidate { Site = site, Miss = miss });
            return;
        }
        // This is a cartesian product: abstraction [A] with implementation [X, Y] gives the two
        // candidates A→X and A→Y, both on the same site.
        foreach (var a in abs.Values)
            foreach (var i in impl.Values)
                list.Add(new CodeRegistrationCandidate { Site = site, Abstraction = a, Implementation = i, ImplementationSymbolId = implementationSymbolId });
    }

    /// <summary>
    /// A chain end resolves only through exactly one outgoing site. A null IRI, a missing key or an
    /// empty list gives NoChain, two or more give ChainAmbiguous, and the single hop must still
    /// have a type argument at FactPosition.
    /// </summary>
    private static (List<string>? Values, CodeRuleMiss? Miss) ReadCall(CodeRuleEnd end, CodeCallSiteView site, IReadOnlyDictionary<string, List<CodeCallSiteView>> chains) => end.From switch
    {
        CodeRuleEndSource.Argument => site.TypeArguments.TryGetValue(end.FactPosition, out var arg) ? (new List<string> { arg.TypeName }, null) : (null, CodeRuleMiss.NoTypeArgument),
        CodeRuleEndSource.Chain => site.Iri == null || !chains.TryGetValue(site.Iri, out var outs) || outs.Count == 0
            ? (null, CodeRuleMiss.NoChain)
            : outs.Count > 1
                ? (null, CodeRuleMiss.ChainAmbiguous)
                : outs[0].TypeArguments.TryGetValue(end.FactPosition, out var hop) ? (new List<string> { hop.TypeName }, null) : (null, CodeRuleMiss.NoTypeArgument),
        _ => throw new System.InvalidOperationException($"{end.From} su una chiamata: la regola andava respinta da Validate"),
    };

    /// <summary>
    /// Annotated yields the symbol's own qualified name, and ReturnType misses when the symbol has
    /// no return type name. These are the only end sources that give a single value.
    /// </summary>
    private static (List<string>? Values, CodeRuleMiss? Miss) ReadAnnotation(CodeRuleEnd end, CodeAnnotatedView a) => end.From switch
    {
        CodeRuleEndSource.Annotated => (new List<string> { a.QualifiedName }, null),
        CodeRuleEndSource.ReturnType => a.ReturnTypeName == null ? (null, CodeRuleMiss.NoReturnType) : (new List<string> { a.ReturnTypeName }, null),
        CodeRuleEndSource.AnnotationArgument =>
            FromAnnotationArgument(end, a),
        _ => throw new System.InvalidOperationException($"{end.From} su un'annotazione: la regola andava respinta da Validate"),
    };

    private static (List<string>? Values, CodeRuleMiss? Miss) FromAnnotationArgument(CodeRuleEnd end, CodeAnnotatedView a)
    {
        // An end without an element name reads the "value" element. Arguments with a null value
        // are skipped, and repeated values are kept once under ordinal comparison, so one
        // annotation can yield several implementations.
        var element = end.Element ?? "value";
        var values = a.Arguments.Where(x => x.Item1 == element && x.Item3 != null)
            .Select(x => x.Item3!).Distinct(System.StringComparer.Ordinal).ToList();
        return values.Count > 0 ? (values, null) : (null, CodeRuleMiss.NoTypeArgument);
    }

    /// <summary>I qualificati delle coppie lette: l'astrazione sempre, l'implementazione solo quando non è un simbolo del programma.</summary>
    public static HashSet<string> OwnerKeys(IEnumerable<CodeRegistrationCandidate> candidates)
        => candidates.Where(c => c.Miss == null)
            .SelectMany(c => c.ImplementationSymbolId != null ? new[] { c.Abstraction! } : new[] { c.Abstraction!, c.Implementation! })
            .ToHashSet(System.StringComparer.Ordinal);

    /// <summary>La prova sul grafo: i punti fuori dallo scope si contano a parte, quelli con un estremo fuori dal grafo restano fuori grafo, gli altri sono risolti; l'arco si scrive uno per coppia.</summary>
    public static CodeRulePreview Evaluate(CodeEnrichmentRule rule, IReadOnlyList<CodeRegistrationCandidate> candidates, IEnumerable<CodeOwnerMember> owners)
    {
        // Sites are counted by IRI, or by path:line when the IRI is null, so several candidates
        // from one site count once.
        var preview = new CodeRulePreview
        {
            RuleId = rule.Id,
            CallSites = candidates.Select(c => c.Site.Iri ?? $"{c.Site.Path}:{c.Site.Line}").Distinct().Count(),
        };
        var ownerList = owners.ToList();
        var symbols = ownerList.Select(o => o.OwnerQualifiedName).ToHashSet(System.StringComparer.Ordinal);
        // Blank entries are dropped and each prefix is normalized, e.g. "src\app\" becomes
        // "src/app/". The trailing slash stops "src/app/" from matching "src/application".
        var scope = (rule.Scope ?? new()).Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Replace('\\', '/').TrimEnd('/') + '/').ToList();
        var resolved = new List<CodeRegistrationCandidate>();
        var contexts = new Dictionary<string, CodeRuleContext>(System.StringComparer.Ordinal);
        foreach (var c in candidates)
        {
            // This mutates the candidate, so after Evaluate a read candidate may carry
            // AbstractionNotInGraph or ImplementationNotInGraph. A program-symbol implementation
            // skips the second test because it is not looked up by name.
            if (c.Miss == null && !symbols.Contains(c.Abstraction!)) c.Miss = CodeRuleMiss.AbstractionNotInGraph;
            if (c.Miss == null && c.ImplementationSymbolId == null && !symbols.Contains(c.Implementation!))
                c.Miss = CodeRuleMiss.ImplementationNotInGraph;
            // Contexts are tallied before the scope filter, so sites outside the scope still raise
            // their CallSites and Resolved counts.
            foreach (var context in CodeRuleEngine.ContextsOf(c.Site.Path, contexts))
            {
                context.CallSites++;
                if (c.Miss == null) context.Resolved++;
            }
            // A path outside every scope prefix counts only as OutOfScope, whatever its miss; with
            // no scope, every site is in scope, and a null path is tested as empty.
            if (scope.Count > 0 && !scope.Any(s => (c.Site.Path ?? string.Empty).StartsWith(s, System.StringComparison.Ordinal)))
            {
                preview.OutOfScope++;
                continue;
            }
            if (c.Miss != null)
            {
                if (c.Miss is CodeRuleMiss.AbstractionNotInGraph or CodeRuleMiss.ImplementationNotInGraph) preview.OutsideGraph++;
                else preview.Unresolved++;
                // The enum name becomes a camelCase key, e.g. NoTypeArgument becomes
                // noTypeArgument. Only the first 20 missed candidates are kept as examples.
                var reason = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(c.Miss.Value.ToString());
                preview.MissCounts[reason] = preview.MissCounts.TryGetValue(reason, out var n) ? n + 1 : 1;
                if (preview.MissExamples.Count < 20) preview.MissExamples.Add(Result(c));
                continue;
            }
            preview.Resolved++;
            resolved.Add(c);
        }
        // Each resolved candidate becomes a registration whose mechanism is the rule id, keeping
        // its site's path and line for the edge.
        var registrations = resolved.Select(c => new CodeRegistration
        {
            Mechanism = rule.Id, AbstractionQualifiedName = c.Abstraction!, ImplementationQualifiedName = c.Implementation!,
            ImplementationSymbolId = c.ImplementationSymbolId, Path = c.Site.Path, Line = c.Site.Line,
        });
        // "rule" takes the place of Edges' default confidence for edges it considers unambiguous.
        preview.Edges.AddRange(CodeRegistrations.Edges(registrations, ownerList, out var missedClasses, "rule"));
        // Only the 20 busiest contexts are kept, with ties ordered by prefix. The sample loop
        // after it spreads its picks: with 12 resolved, the indices i*12/5 give 0, 2, 4, 7 and 9,
        // and the long cast keeps the product from overflowing.
        preview.Contexts.AddRange(contexts.Values.OrderByDescending(c => c.CallSites).ThenBy(c => c.Prefix, System.StringComparer.Ordinal).Take(20));
        /* Cinque esempi spalmati sui risolti. */
        for (var i = 0; i < System.Math.Min(5, resolved.Count); i++) preview.Sample.Add(Result(resolved[(int)((long)i * resolved.Count / System.Math.Min(5, resolved.Count))]));
        /* La ragione della pila vuota dice la vera causa, perché il punto è dove agire. */
        var anchor = rule.Anchor.Call != null ? UiText.Say($"chiamate a «{rule.Anchor.Call}» con un argomento X.class", $"calls to «{rule.Anchor.Call}» with an X.class argument")
            : UiText.Say($"simboli con l'annotazione «{rule.Anchor.Annotation}»", $"symbols with the annotation «{rule.Anchor.Annotation}»");
        // The order matters. Sites found but all outside the graph come first, then no readable
        // site at all (including when every site was out of scope), then a resolved share below
        // 0.6.
        if (preview.Resolved == 0 && preview.Unresolved == 0 && preview.OutsideGraph > 0)
            preview.RejectReasons.Add(UiText.Say(
                $"Tutti i {preview.OutsideGraph} {anchor} portano a classi fuori dal grafo: la regola non collega niente qui.",
                $"All {preview.OutsideGraph} {anchor} lead to classes outside the graph: the rule links nothing here."));
        else if (preview.Resolved + preview.Unresolved == 0)
            preview.RejectReasons.Add(UiText.Say($"Nessun punto: nel grafo non ci sono {anchor}. Se il fatto non è registrato dall'estrattore, è un'analisi ulteriore.", $"No point: the graph has no {anchor}. If the extractor does not record the fact, it is a further analysis."));
        else if (preview.ResolvedShare < 0.6)
            preview.RejectReasons.Add(UiText.Say($"Collega solo {preview.Resolved} {anchor} su {preview.Resolved + preview.Unresolved} ({preview.ResolvedShare:P0}, " + $"servono almeno {0.6:P0}): la convenzione è un'altra.", $"It links only {preview.Resolved} {anchor} out of {preview.Resolved + preview.Unresolved} ({preview.ResolvedShare:P0}, " + $"at least {0.6:P0} needed): the convention is a different one."));
        // A rule is accepted exactly when none of the three reject reasons applied.
        preview.Accepted = preview.RejectReasons.Count == 0;
        return preview;
    }

    /// <summary>
    /// For a miss, Value is null, while OwnerKey and MemberName still carry whatever names were
    /// read, possibly null.
    /// </summary>
    private static CodeRuleSiteResult Result(CodeRegistrationCandidate c) => new()
    {
        Site = c.Site,
        Value = c.Miss == null ? c.Abstraction + " → " + c.Implementation : null,
        OwnerKey = c.Abstraction,
        MemberName = c.Implementation,
        Miss = c.Miss,
    };
}
