/*
 * Checks an enrichment rule against a project's call sites. Prepare reads the string argument at
 * the rule's position, drops excluded prefixes, optionally splits the value into owner and member
 * parts, derives an owner key from the configured source and applies the alias map. Evaluate then
 * resolves each prepared site against owner members in one of three ways: page paths, a symbol
 * index, or class names. It tallies outcomes per path context, collects deduplicated edges and a
 * spread sample, and adds reject reasons. OwnerKeys reuses Prepare only to list the owner keys a
 * rule would ask for. The paired call sites are grouped by caller once per call and shared with
 * Prepare.
 */
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Evaluates a <see cref="CodeEnrichmentRule"/> over a project's call sites WITHOUT writing to the
/// database, so the person can look at "how many links, how many not, a sample" before accepting.
/// </summary>
public static class CodeRuleEngine
{
    /// <summary>Relation given to every link the rule produces.</summary>
    public const string Relation = "dispatches";

    /// <summary>
    /// Below this share of the sites that could be resolved, the rule is not the right one.
    /// </summary>
    public const double MinResolvedShare = 0.6;

    /// <summary>More owners than this under one name is its own miss: the rule is too generic.</summary>
    public const int MaxOwnerClasses = 3;

    /// <summary>
    /// One site is linked to at most this many methods: more means the rule is too generic on this site.
    /// </summary>
    public const int MaxTargetsPerSite = 5;

    /// <summary>
    /// Number of resolved sites copied into the preview sample, taken at evenly spaced positions
    /// rather than the first ones.
    /// </summary>
    public const int SampleSize = 5;
    /// <summary>
    /// Caps both MissExamples and OutsideGraphNames, so a very poor rule still yields a bounded
    /// preview.
    /// </summary>
    public const int MaxMissExamples = 20;
    /// <summary>
    /// Only this many path contexts reach the preview, the ones with the most call sites first.
    /// </summary>
    public const int MaxContexts = 20;
    /// <summary>
    /// ContextsOf uses at most this many directory levels: "a/b/c/d/e.cs" counts toward "a/",
    /// "a/b/" and "a/b/c/" only.
    /// </summary>
    public const int MaxContextDepth = 3;

    /// <summary>
    /// Collects the owner keys of sites whose preparation ended without a miss, after any aliasing.
    /// Skipped sites return null and are ignored. Comparison is ordinal, so "Foo" and "foo" are
    /// kept as two keys.
    /// </summary>
    public static HashSet<string> OwnerKeys(CodeEnrichmentRule rule, IEnumerable<CodeCallSiteView> sites, IEnumerable<CodeCallSiteView> paired, IReadOnlyDictionary<string, string> aliasMap)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var pairedByCaller = PairedByCaller(paired);
        foreach (var site in sites)
        {
            var result = Prepare(rule, site, pairedByCaller, aliasMap, out _);
            if (result != null && !result.Miss.HasValue && result.OwnerKey != null)
                keys.Add(result.OwnerKey);
        }
        return keys;
    }

    /// <summary>
    /// Each site lands in exactly one bucket, checked in this order: not literal, excluded, out of
    /// scope, unresolved, outside graph, resolved. Owners are indexed by qualified name and by
    /// simple name so Resolve can try the precise key first.
    /// </summary>
    public static CodeRulePreview Evaluate(CodeEnrichmentRule rule, IReadOnlyList<CodeCallSiteView> sites, IEnumerable<CodeCallSiteView> paired, IReadOnlyDictionary<string, string> aliasMap, IEnumerable<CodeOwnerMember> owners)
    {
        var preview = new CodeRulePreview { RuleId = rule.Id, CallSites = sites.Count };
        var externals = new Dictionary<string, ScriptSymbol>(StringComparer.Ordinal);
        var pairedByCaller = PairedByCaller(paired);
        var ownerList = owners.ToList();
        var byQualified = ownerList
            .GroupBy(o => o.OwnerQualifiedName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var byName = ownerList
            .GroupBy(o => o.OwnerName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        // Built lazily on the first Symbol-mode site and then reused, so other owner sources never
        // pay for it.
        Dictionary<string, List<CodeOwnerMember>> symbolIndex = null;
        var resolved = new List<CodeRuleSiteResult>();
        // Edge key is caller|target|line, so two sites on the same line reaching the same target
        // make one edge.
        var seenEdges = new HashSet<string>(StringComparer.Ordinal);
        var contexts = new Dictionary<string, CodeRuleContext>(StringComparer.Ordinal);
        // Scope entries are normalised to forward slashes with exactly one trailing slash, so
        // "src\a" matches "src/a/x.cs" but not "src/ab/x.cs".
        var scope = (rule.Scope ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Replace('\\', '/').TrimEnd('/') + "/")
            .ToList();

        foreach (var site in sites)
        {
            // Result is null only when skip is NotLiteral or Excluded, and both cases leave the
            // loop before result is used.
            var result = Prepare(rule, site, pairedByCaller, aliasMap, out var skip);
            if (skip == Skip.NotLiteral)
            {
                preview.NotLiteral++;
                continue;
            }
            if (skip == Skip.Excluded)
            {
                preview.Excluded++;
                continue;
            }

            // Page and Symbol have their own resolvers. Every other source (String, Class,
            // PairedCall) goes through the class/name lookup.
            if (rule.Owner.From == CodeRuleOwnerSource.Page)
            {
                ResolvePage(result, ownerList);
            }
            else if (rule.Owner.From == CodeRuleOwnerSource.Symbol)
            {
                symbolIndex ??= SymbolIndex(ownerList, rule.Owner.IgnoreCase);
                ResolveSymbol(result, symbolIndex, rule.Owner, externals);
            }
            else
            {
                Resolve(result, byQualified, byName);
            }

            // Contexts are counted before the scope check, so folders outside the scope still show
            // their totals. Outside-graph results have no Miss and therefore count as resolved
            // here.
            foreach (var context in ContextsOf(site.Path, contexts))
            {
                context.CallSites++;
                if (!result.Miss.HasValue)
                    context.Resolved++;
            }

            // A null path is treated as empty, so it is out of scope whenever any scope is given.
            if (scope.Count > 0 && !scope.Any(s => (site.Path ?? string.Empty).StartsWith(s, StringComparison.Ordinal)))
            {
                preview.OutOfScope++;
            }
            else if (result.Miss.HasValue)
            {
                preview.Unresolved++;
                // The miss enum name is camel-cased: TooManyClasses becomes "tooManyClasses", the
                // key that the rejection check further down reads.
                var missKey = JsonNamingPolicy.CamelCase.ConvertName(result.Miss.Value.ToString());
                preview.MissCounts[missKey] = preview.MissCounts.TryGetValue(missKey, out var count) ? count + 1 : 1;
                if (preview.MissExamples.Count < MaxMissExamples)
                    preview.MissExamples.Add(result);
            }
            else
            {
                // Only ResolveSymbol sets Outside, and it does so after adding a single external
                // target, which is why Targets[0] is the name shown.
                if (result.Outside)
                {
                    preview.OutsideGraph++;
                    if (preview.OutsideGraphNames.Count < MaxMissExamples && !preview.OutsideGraphNames.Contains(result.Targets[0].MemberName))
                        preview.OutsideGraphNames.Add(result.Targets[0].MemberName);
                }
                else
                {
                    preview.Resolved++;
                    resolved.Add(result);
                }

                // Edges are built for outside-graph results as well as resolved ones. A target
                // equal to the caller is skipped, so no self-links are produced.
                foreach (var target in result.Targets)
                {
                    if (target.MemberId == site.CallerId)
                        continue;
                    if (seenEdges.Add($"{site.CallerId}|{target.MemberId}|{site.Line}"))
                    {
                        preview.Edges.Add(new ScriptEdge
                        {
                            SourceId = site.CallerId,
                            TargetId = target.MemberId,
                            Relation = Relation,
                            Confidence = "rule",
                            Line = site.Line,
                            Path = site.Path
                        });
                    }
                }
            }
        }

        // Only external symbols that ended up as the target of some edge are reported, sorted by
        // name for a stable order.
        preview.Externals.AddRange(externals.Values
            .Where(x => preview.Edges.Any(e => e.TargetId == x.Id))
            .OrderBy(x => x.QualifiedName, StringComparer.Ordinal));
        preview.Contexts.AddRange(contexts.Values
            .OrderByDescending(c => c.CallSites)
            .ThenBy(c => c.Prefix, StringComparer.Ordinal)
            .Take(MaxContexts));

        // Sample indices are i*count/sampleCount: with 12 resolved sites they are 0, 2, 4, 7 and
        // 9. The long cast keeps the product from overflowing.
        var sampleCount = Math.Min(SampleSize, resolved.Count);
        for (var i = 0; i < sampleCount; i++)
            preview.Sample.Add(resolved[(int)((long)i * resolved.Count / sampleCount)]);

        // Out-of-scope and outside-graph sites are not part of this total, so they neither help
        // nor hurt the share.
        var evaluated = preview.Resolved + preview.Unresolved;
        // A rule that reached only outside symbols is not rejected here, since OutsideGraph is
        // positive.
        if (evaluated == 0 && preview.OutsideGraph <= 0)
        {
            preview.RejectReasons.Add(UiText.Say(
                $"Nessuna chiamata a «{rule.Call.Callee}» con una stringa in posizione {rule.Call.Argument}: la regola non collega niente.",
                $"No call to «{rule.Call.Callee}» with a string at position {rule.Call.Argument}: the rule links nothing."));
        }
        else if (evaluated != 0 && preview.ResolvedShare < MinResolvedShare)
        {
            preview.RejectReasons.Add(UiText.Say(
                $"Collega solo {preview.Resolved} chiamate su {evaluated} ({preview.ResolvedShare:P0}, servono almeno {MinResolvedShare:P0}): la convenzione è un'altra.",
                $"It links only {preview.Resolved} calls out of {evaluated} ({preview.ResolvedShare:P0}, at least {MinResolvedShare:P0} needed): the convention is a different one."));
        }

        // Rejected when generic names make up more than a tenth of evaluated sites: 3 of 20 gives
        // 30 > 20 and rejects, 2 of 20 gives 20 and passes.
        if (preview.MissCounts.TryGetValue("tooManyClasses", out var tooMany) && tooMany * 10 > evaluated)
        {
            preview.RejectReasons.Add(UiText.Say(
                $"In {tooMany} chiamate il nome porta a più di {MaxOwnerClasses} classi: la regola è troppo generica.",
                $"In {tooMany} calls the name leads to more than {MaxOwnerClasses} classes: the rule is too generic."));
        }

        // Accepted holds exactly when no check above added a reason.
        preview.Accepted = preview.RejectReasons.Count == 0;
        return preview;
    }

    /// <summary>
    /// Looks up the owner key among qualified names first, then simple names. It counts distinct
    /// OwnerId values and then keeps the members whose name equals MemberName exactly, one per
    /// MemberId. A key shared by four classes yields TooManyClasses, because the limit is 3.
    /// </summary>
    private static void Resolve(CodeRuleSiteResult r, Dictionary<string, List<CodeOwnerMember>> byQualified, Dictionary<string, List<CodeOwnerMember>> byName)
    {
        if (r.Miss.HasValue)
            return;

        // A qualified-name hit wins even if the simple-name list is larger. A null key (String
        // source without a split) gives no candidates.
        var candidates = r.OwnerKey == null ? null
            : byQualified.TryGetValue(r.OwnerKey, out var qualified) ? qualified
            : byName.TryGetValue(r.OwnerKey, out var named) ? named
            : null;
        var classes = candidates?.Select(o => o.OwnerId).Distinct(StringComparer.Ordinal).Count() ?? 0;
        if (classes == 0)
        {
            r.Miss = CodeRuleMiss.ClassNotFound;
            return;
        }
        if (classes > MaxOwnerClasses)
        {
            r.Miss = CodeRuleMiss.TooManyClasses;
            return;
        }

        // Candidates cannot be null here, because classes was above zero.
        r.Targets.AddRange(candidates
            .Where(o => o.MemberId != null && o.MemberName == r.MemberName)
            .GroupBy(o => o.MemberId, StringComparer.Ordinal)
            .Select(g => g.First()));
        if (r.Targets.Count == 0)
        {
            r.Miss = CodeRuleMiss.MethodNotFound;
            return;
        }
        if (r.Targets.Count > MaxTargetsPerSite)
            r.Miss = CodeRuleMiss.TooManyTargets;
    }

    /// <summary>
    /// Matches page owners by file name or path suffix. Prepare puts MemberName into OwnerKey, but
    /// the alias map may have replaced it, hence the fallback order.
    /// </summary>
    private static void ResolvePage(CodeRuleSiteResult r, List<CodeOwnerMember> pages)
    {
        if (r.Miss.HasValue)
            return;

        var name = (r.OwnerKey ?? r.MemberName).Replace('\\', '/').Trim('/');
        r.Targets.AddRange(pages
            .Where(p =>
            {
                // For "docs/intro.md", file is "intro.md", dot is 5 and stem is "intro". Requiring
                // dot > 0 keeps ".gitignore" whole as its own stem.
                var path = p.OwnerQualifiedName ?? string.Empty;
                var file = path.Substring(path.LastIndexOf('/') + 1);
                var dot = file.LastIndexOf('.');
                var stem = dot > 0 ? file.Substring(0, dot) : file;
                // A bare name matches either the stem or the full file name, so "intro" and
                // "intro.md" both find "docs/intro.md".
                if (!name.Contains('/'))
                    return string.Equals(stem, name, StringComparison.Ordinal) || string.Equals(file, name, StringComparison.Ordinal);
                // pathStem drops only the extension ("a/docs/intro.md" becomes "a/docs/intro").
                // The leading "/" on both sides stops "docs/intro" from matching
                // "mydocs/intro.md".
                var pathStem = dot > 0 ? path.Substring(0, path.Length - (file.Length - dot)) : path;
                return ("/" + pathStem).EndsWith("/" + name, StringComparison.Ordinal)
                    || ("/" + path).EndsWith("/" + name, StringComparison.Ordinal);
            })
            .GroupBy(p => p.MemberId, StringComparer.Ordinal)
            .Select(g => g.First()));
        if (r.Targets.Count == 0)
        {
            r.Miss = CodeRuleMiss.PageNotFound;
            return;
        }
        if (r.Targets.Count > MaxTargetsPerSite)
            r.Miss = CodeRuleMiss.TooManyTargets;
    }

    /// <summary>
    /// Indexes each symbol under its MemberName and also under the text after the last ':' of its
    /// qualified name when that differs. "Ns::Run" gives "Run", and a qualified name with no colon
    /// is used whole. The comparer follows IgnoreCase.
    /// </summary>
    private static Dictionary<string, List<CodeOwnerMember>> SymbolIndex(List<CodeOwnerMember> symbols, bool ignoreCase)
    {
        var index = new Dictionary<string, List<CodeOwnerMember>>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        void Add(string key, CodeOwnerMember symbol)
        {
            // Empty names, including an empty qualified name's tail, are not indexed.
            if (string.IsNullOrEmpty(key))
                return;
            if (!index.TryGetValue(key, out var list))
                index[key] = list = new List<CodeOwnerMember>();
            list.Add(symbol);
        }

        foreach (var symbol in symbols)
        {
            Add(symbol.MemberName, symbol);
            var qualified = symbol.MemberQualifiedName ?? string.Empty;
            var tail = qualified.Substring(qualified.LastIndexOf(':') + 1);
            if (!string.Equals(tail, symbol.MemberName, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                Add(tail, symbol);
        }
        return index;
    }

    /// <summary>
    /// Looks up the trimmed argument. Matches are deduplicated by MemberId before
    /// PreferImplementations picks among them. With no match and a non-empty key, the site is
    /// linked to a synthetic external symbol instead of counting as a miss.
    /// </summary>
    private static void ResolveSymbol(CodeRuleSiteResult r, Dictionary<string, List<CodeOwnerMember>> index, CodeRuleOwner owner, Dictionary<string, ScriptSymbol> externals)
    {
        if (r.Miss.HasValue)
            return;

        var key = r.Value.Trim();
        if (index.TryGetValue(key, out var found))
        {
            r.Targets.AddRange(CodeOwnerMember.PreferImplementations(
                found.GroupBy(s => s.MemberId, StringComparer.Ordinal).Select(g => g.First()).ToList(),
                s => s.ParentKind));
        }

        if (r.Targets.Count == 0)
        {
            if (key.Length == 0)
            {
                r.Miss = CodeRuleMiss.SymbolNotFound;
                return;
            }
            var language = owner.Languages[0];
            // Upper-casing the key when case is ignored makes "foo" and "FOO" share one external
            // entry and one id across the whole evaluation.
            var externalKey = owner.IgnoreCase ? key.ToUpperInvariant() : key;
            if (!externals.TryGetValue(externalKey, out var external))
            {
                // The id comes from the first configured language, the kind "external" and the
                // key, so the same name always yields the same id.
                externals[externalKey] = external = new ScriptSymbol
                {
                    Id = RoslynCSharpExtractor.StableId(language, "external", externalKey),
                    Kind = "external",
                    Name = key,
                    QualifiedName = key
                };
            }
            r.Targets.Add(new CodeOwnerMember { MemberId = external.Id, MemberName = external.Name, MemberQualifiedName = external.QualifiedName });
            r.Outside = true;
            return;
        }

        if (r.Targets.Count > MaxTargetsPerSite)
            r.Miss = CodeRuleMiss.TooManyTargets;
    }

    /// <summary>
    /// A lazy iterator: contexts are created in the shared dictionary only as the caller
    /// enumerates. The last segment is the file name and never becomes a context, so "a.cs" yields
    /// nothing.
    /// </summary>
    internal static IEnumerable<CodeRuleContext> ContextsOf(string path, Dictionary<string, CodeRuleContext> contexts)
    {
        var parts = (path ?? string.Empty).Split('/');
        var prefix = string.Empty;
        for (var i = 0; i < Math.Min(parts.Length - 1, MaxContextDepth); i++)
        {
            prefix = prefix + parts[i] + "/";
            if (!contexts.TryGetValue(prefix, out var context))
                contexts[prefix] = context = new CodeRuleContext { Prefix = prefix, Depth = i + 1 };
            yield return context;
        }
    }

    /// <summary>
    /// Each caller's paired calls are ordered by line, then ordinal, which PairedValue relies on to
    /// take the nearest preceding call with LastOrDefault.
    /// </summary>
    private static Dictionary<string, List<CodeCallSiteView>> PairedByCaller(IEnumerable<CodeCallSiteView> paired)
    {
        return (paired ?? Enumerable.Empty<CodeCallSiteView>())
            .GroupBy(p => p.CallerId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Line).ThenBy(p => p.Ordinal).ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// A site with no entry at the rule's argument position counts as NotLiteral. Once past the
    /// skips, the result is always returned, possibly already carrying a Miss.
    /// </summary>
    private static CodeRuleSiteResult Prepare(CodeEnrichmentRule rule, CodeCallSiteView site, Dictionary<string, List<CodeCallSiteView>> pairedByCaller, IReadOnlyDictionary<string, string> aliasMap, out Skip skip)
    {
        skip = Skip.None;
        if (!site.Arguments.TryGetValue(rule.Call.Argument, out var value))
        {
            skip = Skip.NotLiteral;
            return null;
        }
        // Prefixes are compared ordinally against the raw value, and empty prefixes are ignored.
        if (rule.ExcludePrefixes?.Any(p => !string.IsNullOrEmpty(p) && value.StartsWith(p, StringComparison.Ordinal)) == true)
        {
            skip = Skip.Excluded;
            return null;
        }

        var result = new CodeRuleSiteResult { Site = site, Value = value, MemberName = value };
        string ownerPart = null;
        if (rule.Split != null)
        {
            var separator = rule.Split.Separator;
            // With "." as separator, First splits "A.B.C" into "A" and "B.C", while Last splits it
            // into "A.B" and "C".
            var at = rule.Split.At == CodeRuleSplitAt.First
                ? value.IndexOf(separator, StringComparison.Ordinal)
                : value.LastIndexOf(separator, StringComparison.Ordinal);
            // Both sides must be non-empty: ".Bar", "Foo." and a missing separator (at = -1) all
            // become NoSeparator.
            if (at <= 0 || at + separator.Length >= value.Length)
            {
                result.Miss = CodeRuleMiss.NoSeparator;
                return result;
            }
            ownerPart = value.Substring(0, at);
            result.MemberName = value.Substring(at + separator.Length);
        }

        switch (rule.Owner.From)
        {
            // ownerPart stays null when the rule has no split.
            case CodeRuleOwnerSource.String:
                result.OwnerKey = ownerPart;
                break;
            case CodeRuleOwnerSource.Class:
                result.OwnerKey = rule.Owner.Class;
                break;
            case CodeRuleOwnerSource.PairedCall:
                result.OwnerKey = PairedValue(rule.Owner.PairedCall, site, pairedByCaller);
                if (result.OwnerKey == null)
                {
                    result.Miss = CodeRuleMiss.NoPairedCall;
                    return result;
                }
                break;
            case CodeRuleOwnerSource.Page:
                result.OwnerKey = result.MemberName;
                break;
            case CodeRuleOwnerSource.Symbol:
                // Symbol mode keeps the whole value as the key, and ResolveSymbol reads Value
                // directly.
                result.OwnerKey = value;
                break;
        }

        // The rule only says to alias. The actual map arrives as a parameter, and a missing map, a
        // missing entry or a blank alias all end in AliasNotInMap.
        if (rule.Owner.AliasMap != null)
        {
            if (aliasMap == null || !aliasMap.TryGetValue(result.OwnerKey, out var alias) || string.IsNullOrWhiteSpace(alias))
            {
                result.Miss = CodeRuleMiss.AliasNotInMap;
                return result;
            }
            result.OwnerKey = alias;
        }
        return result;
    }

    /// <summary>
    /// When the receiver text contains "Callee(", as in Get("Foo").Run("Bar"), the paired call on
    /// the same line is tried first. Otherwise it takes the latest paired call before the site (an
    /// earlier line, or the same line with a smaller ordinal) that has the wanted argument.
    /// </summary>
    private static string PairedValue(CodeRuleCall pair, CodeCallSiteView site, Dictionary<string, List<CodeCallSiteView>> pairedByCaller)
    {
        if (!pairedByCaller.TryGetValue(site.CallerId, out var calls))
            return null;

        CodeCallSiteView match = null;
        if (site.Receiver != null && site.Receiver.Contains(pair.Callee + "(", StringComparison.Ordinal))
            match = calls.FirstOrDefault(c => c.Line == site.Line && c.Arguments.ContainsKey(pair.Argument));
        match ??= calls.LastOrDefault(c =>
            (c.Line < site.Line || (c.Line == site.Line && c.Ordinal < site.Ordinal)) && c.Arguments.ContainsKey(pair.Argument));

        if (match == null || !match.Arguments.TryGetValue(pair.Argument, out var ownerValue))
            return null;
        return ownerValue;
    }

    /// <summary>
    /// None means the site goes on to resolution, even when Prepare has already recorded a Miss.
    /// </summary>
    private enum Skip
    {
        None,
        NotLiteral,
        Excluded
    }
}

/// <summary>
/// The outcome of checking one sample site, identified by its path and line.
/// </summary>
public sealed class CodeRuleSampleCheck
{
    public string Path { get; set; }
    public int Line { get; set; }
    public bool Ok { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// A follow-up analysis attached to a proposal, with a default status string.
/// </summary>
public sealed class CodeRuleAnalysis
{
    public string Title { get; set; }
    public string Description { get; set; }
    public string Problem { get; set; }
    public string Status { get; set; } = "proposta";
    public string ProposedBy { get; set; }
    public string ProposedAt { get; set; }
}

/// <summary>
/// Bundles a rule with its preview, sample checks and further analyses. Both lists start empty on a
/// new instance.
/// </summary>
public sealed class CodeRuleProposal
{
    public string Id { get; set; }
    public string ProjectPath { get; set; }
    public CodeEnrichmentRule Rule { get; set; }
    public string Problem { get; set; }
    public CodeRulePreview Preview { get; set; }
    public List<CodeRuleSampleCheck> SampleChecks { get; set; } = new();
    public List<CodeRuleAnalysis> FurtherAnalyses { get; set; } = new();
    public string ProposedBy { get; set; }
    public string ProposedAt { get; set; }
}
