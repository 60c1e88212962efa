using System.Text;


using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Filesystem + refresh of enrichment rules (D42). A rule lives in the rules
/// folder as &lt;id&gt;.rule.json, and its result as a normal
/// .rules.ttl script in the same folder, which is loaded on the spot so that the
/// viewer and the code.* tools see it too. Applying = validating
/// the result first and not writing anything if it does not pass.
/// </summary>
public sealed class CodeRuleService
{
    private readonly ICodeGraphStore _store;
    private readonly ILogger<CodeRuleService> _logger;

    // Rules that are not user-made call their file via these ids; they have no .rule.json.
    public const string PageScriptsId = "_page-scripts";
    public const string XmlCatalogsId = "_xml-catalogs";
    public const string RegistrationsId = "_registrations";

    public CodeRuleService(ICodeGraphStore store, ILogger<CodeRuleService> logger)
    {
        _store = store;
        _logger = logger;
    }

    public static string DefinitionPath(string projectPath, string ruleId)
        => Path.Combine(CodeGraphPaths.GetRulesFolder(projectPath), ruleId + ".rule.json");

    public static string ScriptPath(string projectPath, string ruleId)
        => Path.Combine(CodeGraphPaths.GetRulesFolder(projectPath), ruleId + ".rules.ttl");

    /// <summary>
    /// What the rule would do, without writing anything to disk.
    /// The only read is the language-specific mapping, if required (owner.aliasMap);
    /// without it the rule is not applicable, but it can still be tested.
    /// </summary>
    public async Task<CodeRulePreview> PreviewAsync(string projectPath, CodeEnrichmentRule rule, CancellationToken ct = default)
    {
        // The rule is validated before any store read, so a malformed rule never reaches the
        // graph.
        rule.Validate();
        if (rule.Kind == CodeRuleKind.Registration)
            return await PreviewRegistrationAsync(projectPath, rule, ct);

        var aliasMap = ReadAliasMap(projectPath, rule);
        var sites = await _store.CallSitesAsync(projectPath, rule.Call.Callee, ct);
        // The paired call's sites are fetched only for owner.from = pairedCall; otherwise the
        // engine gets an empty list.
        var paired = rule.Owner.From == CodeRuleOwnerSource.PairedCall
            ? await _store.CallSitesAsync(projectPath, rule.Owner.PairedCall!.Callee, ct)
            : new List<CodeCallSiteView>();
        List<CodeOwnerMember> owners;
        if (rule.Owner.From == CodeRuleOwnerSource.Page)
        {
            // A page is created by the engine of the language that declares it
            // (template + regions): the owners are the page-kind symbols of those
            // languages in the graph. No page dialect → nothing to enrich.
            var pageLanguages = CodeLanguageCatalog.ForProject(projectPath).All
                .Where(l => l.Definition?.Template != null)
                .Select(l => l.Id)
                .ToList();
            if (pageLanguages.Count == 0)
                throw new CodeRuleException(UiText.Say(
                    "owner.from = page: il progetto non ha un dialetto di pagine " +
                    "(.mde-languages/<id>/ con template), quindi nel grafo non ci " +
                    "sono pagine.",
                    "owner.from = page: the project has no page dialect " +
                    "(.mde-languages/<id>/ with template), so there are no pages in the graph."));
            owners = await _store.PagesAsync(projectPath, pageLanguages, ct);
        }
        else if (rule.Owner.From == CodeRuleOwnerSource.Symbol)
            owners = await _store.SymbolsOfLanguagesAsync(projectPath, rule.Owner.Languages, ct);
        else
            owners = await _store.OwnersWithMembersAsync(projectPath, CodeRuleEngine.OwnerKeys(rule, sites, paired, aliasMap), ct);
        return CodeRuleEngine.Evaluate(rule, sites, paired, aliasMap, owners);
    }

    // Preview of a registration rule (D44): the anchors come from the graph (call
    // sites or annotations), the classifier decides the edge of each candidate.
    private async Task<CodeRulePreview> PreviewRegistrationAsync(string projectPath, CodeEnrichmentRule rule, CancellationToken ct)
    {
        List<CodeCallSiteView> sites = new();
        Dictionary<string, List<CodeCallSiteView>> chains = new(StringComparer.Ordinal);
        List<CodeAnnotatedView> annotated = new();
        if (rule.Anchor.Call != null)
        {
            sites = await _store.TypeCallSitesAsync(projectPath, rule.Anchor.Call, ct);
            // Each distinct chain callee is queried once. Chains with the same key from a later
            // callee overwrite earlier ones.
            foreach (var callee in new[] { rule.Abstraction, rule.Implementation }
                     .Where(e => e.From == CodeRuleEndSource.Chain)
                     .Select(e => e.Callee)
                     .Distinct(StringComparer.Ordinal))
            {
                foreach (var chain in await _store.ChainsAsync(projectPath, rule.Anchor.Call, callee!, ct))
                    chains[chain.Key] = chain.Value;
            }
        }
        else
            annotated = await _store.AnnotatedAsync(projectPath, rule.Anchor.Annotation!, ct);

        var candidates = CodeRegistrationRuleEngine.Prepare(rule, sites, chains, annotated);
        // Owners are fetched only for the keys the prepared candidates need.
        var owners = await _store.OwnersWithMembersAsync(projectPath, CodeRegistrationRuleEngine.OwnerKeys(candidates), ct);
        return CodeRegistrationRuleEngine.Evaluate(rule, candidates, owners);
    }

    /// <summary>Applies the rule: preview, and if it is accepted, script on disk + graph load.</summary>
    public async Task<CodeRulePreview> ApplyAsync(string projectPath, CodeEnrichmentRule rule, string? writtenBy, CancellationToken ct = default)
    {
        var preview = await PreviewAsync(projectPath, rule, ct);
        if (!preview.Accepted)
            throw new CodeRuleException(UiText.Say("Regola respinta: ", "Rule rejected: ")
                                        + string.Join(" ", preview.RejectReasons));

        // The definition is written only after the preview is accepted. If writing or loading the
        // script then fails, the definition stays on disk.
        rule.WrittenBy = writtenBy;
        // The "o" format is the round-trip ISO 8601 form, in UTC.
        rule.WrittenAt = DateTime.UtcNow.ToString("o");
        Directory.CreateDirectory(CodeGraphPaths.GetRulesFolder(projectPath));
        // UTF-8 without a byte-order mark.
        File.WriteAllText(DefinitionPath(projectPath, rule.Id), rule.ToJson(), new UTF8Encoding(false));
        await WriteAndLoadAsync(projectPath, rule, preview, ct);
        // The total is resolved plus unresolved calls.
        _logger?.LogInformation("[CodeRules] '{Project}': regola '{Rule}' applicata, {Edges} archi ({Resolved}/{Total} chiamate)",
            projectPath, rule.Id, preview.Edges.Count, preview.Resolved, preview.Resolved + preview.Unresolved);
        return preview;
    }

    /// <summary>Deletes the definition and the script produced; nothing if it did not exist.</summary>
    public async Task<bool> RemoveAsync(string projectPath, string ruleId, CancellationToken ct = default)
    {
        // The id becomes part of a file name, so it must match IdShape before any path is built.
        if (!CodeEnrichmentRule.IdShape.IsMatch(ruleId ?? string.Empty))
            throw new CodeRuleException(UiText.Say($"id '{ruleId}' non valido.", $"invalid id '{ruleId}'."));
        var definition = DefinitionPath(projectPath, ruleId);
        var script = ScriptPath(projectPath, ruleId);
        // Checked before deleting, so the result says whether anything was there at all.
        bool existed = File.Exists(definition) || File.Exists(script);
        if (File.Exists(script))
        {
            File.Delete(script);
            // The script is also dropped from the store, so its edges leave the graph along with
            // the file.
            await _store.RemoveScriptAsync(projectPath, script, ct);
        }
        if (File.Exists(definition))
            File.Delete(definition);
        return existed;
    }

    /// <summary>The rules defined for the project, in their alphabetical order.</summary>
    public List<CodeEnrichmentRule> List(string projectPath)
    {
        var folder = CodeGraphPaths.GetRulesFolder(projectPath);
        // Ordinal order by file name fixes the order in which rules are listed and re-applied. A
        // parse error is re-thrown with the file name in front.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.rule.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => { try { return CodeEnrichmentRule.Parse(File.ReadAllText(f)); }
                               catch (CodeRuleException e) { throw new CodeRuleException($"'{Path.GetFileName(f)}': {e.Message}"); } })
                .ToList()
            : new List<CodeEnrichmentRule>();
    }

    /// <summary>
    /// Re-applies all the rules after a change to the graph (called by
    /// the plugin when the project is loaded). A rule that does not pass is NOT deleted: its
    /// last script remains, and the refusal is reported.
    /// </summary>
    public async Task<List<CodeRulePreview>> ReapplyAllAsync(string projectPath, CancellationToken ct = default)
    {
        var previews = new List<CodeRulePreview>();
        // List throws on the first definition that does not parse, which stops the whole
        // re-application at that file.
        foreach (var rule in List(projectPath))
        {
            var preview = await PreviewAsync(projectPath, rule, ct);
            // The script is rewritten and loaded from the fresh preview whether or not it is
            // accepted; a refusal is only logged, not thrown.
            await WriteAndLoadAsync(projectPath, rule, preview, ct);
            if (!preview.Accepted)
                _logger?.LogWarning("[CodeRules] '{Project}': la regola '{Rule}' ora non passerebbe i controlli: {Why}",
                    projectPath, rule.Id, string.Join(" ", preview.RejectReasons));
            previews.Add(preview);
        }
        return previews;
    }

    /// <summary>
    /// Re-builds the system relations between the pages and the JS: the calls of
    /// a page to the functions of the files they load. It has no rule definition.
    /// It rewrites the file only when its content changes; without page languages
    /// it removes it.
    /// </summary>
    public async Task<int> ApplyPageScriptsAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default)
    {
        var script = ScriptPath(projectPath, PageScriptsId);
        // A null or empty language list means no page links: the old script is deleted and
        // unloaded.
        if (pageLanguages == null || pageLanguages.Count == 0)
        {
            if (File.Exists(script))
            {
                File.Delete(script);
                await _store.RemoveScriptAsync(projectPath, script, ct);
            }
            return 0;
        }

        var calls = await _store.PageScriptCallsAsync(projectPath, pageLanguages, ct);
        var links = calls.Select(c => new CodePageLink
        {
            SourceId = c.CallerId, TargetId = c.FunctionId, Relation = "calls",
            Name = c.Callee, Line = c.Line, Path = c.Path
        });
        // Angular (D42): the links that the "angular" language of the code (declared
        // languages) made explicit: component ↔ ng-template, and <app-x> → component.
        var angular = await _store.AngularLinksAsync(projectPath, pageLanguages, ct);
        links = links.Concat(angular);

        // Web Forms: the code-behind of the markup pages.
        var codeBehind = await _store.CodeBehindLinksAsync(projectPath, pageLanguages, ct);
        links = links.Concat(codeBehind);

        // One edge per (source, target, relation) and per line: the same call expression
        // can produce several matching links (call match across languages), but they
        // are a single fact of the graph.
        var edges = links
            .GroupBy(l => (l.SourceId, l.Relation, l.Name, l.Line))
            .SelectMany(g =>
            {
                var targets = g.Select(l => l.TargetId).Distinct(StringComparer.Ordinal).ToList();
                return targets.Select(target => new ScriptEdge
                {
                    SourceId = g.Key.SourceId,
                    TargetId = target,
                    Relation = g.Key.Relation,
                    Line = g.Key.Line,
                    Path = g.First().Path,
                    Confidence = targets.Count == 1 ? "extracted" : "ambiguous"
                });
            })
            .GroupBy(e => (e.SourceId, e.TargetId, e.Relation))
            .Select(g => g.First())
            .OrderBy(e => e.Path, StringComparer.Ordinal).ThenBy(e => e.Line)
            .ThenBy(e => e.SourceId, StringComparer.Ordinal).ThenBy(e => e.TargetId, StringComparer.Ordinal)
            .ToList();

        var model = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Rule,
                // A constant source: this file is rewritten on every reload of the
                // project and its .hash does not depend on the absolute path.
                Source = PageScriptsId,
                WrittenBy = "MdExplorer",
                WrittenAt = string.Empty
            },
            RuleDescription = "MdExplorer: le chiamate delle pagine verso le funzioni dei file JS che " +
                              "caricano (anche dalle pagine incluse) e, per Angular, componente ↔ template " +
                              "e <app-x> → componente (D42); per le pagine con code-behind (Web Forms), " +
                              "classe ↔ pagina, gestori e Page_…."
        };
        model.Edges.AddRange(edges);

        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        var payload = CodeScriptTurtle.Write(model);
        // The file is rewritten only when the serialized text differs, so an unchanged project
        // leaves the script untouched. This comparison works because WrittenAt is empty and the
        // edges are sorted, which makes the output the same on every reload.
        if (!File.Exists(script) || File.ReadAllText(script, Encoding.UTF8) != payload)
            File.WriteAllText(script, payload, new UTF8Encoding(false));

        // The script is loaded even when the file was not rewritten, so the graph gets it on every
        // call.
        var loaded = await _store.LoadScriptAsync(projectPath, script, ct);
        if (loaded.Error != null)
            throw new CodeRuleException(loaded.Error);
        _logger?.LogInformation("[CodeRules] '{Project}': {Count} chiamate delle pagine collegate alle funzioni JS",
            projectPath, edges.Count);
        return edges.Count;
    }

    /// <summary>
    /// Re-builds the system relations between the declarative languages (the XML catalogs,
    /// D12): the call that reads a named query from an XML catalog → the query or the
    /// fragments it reads, by the reader's `xml` declaration (@see XmlCatalogLinker).
    /// It rewrites the file only when its content changes; without loaders it removes it.
    /// Returns the number of edges + the names not
    /// resolved, on which the caller returns an honest note.
    /// </summary>
    public async Task<(int Edges, List<XmlCatalogLinker.Miss> Misses)> ApplyXmlCatalogsAsync(
        string projectPath, IReadOnlyList<DeclarativeLanguage> catalogs, CancellationToken ct = default)
    {
        var script = ScriptPath(projectPath, XmlCatalogsId);
        var misses = new List<XmlCatalogLinker.Miss>();
        var loaders = (catalogs ?? Array.Empty<DeclarativeLanguage>())
            .Where(l => l.Xml != null).SelectMany(l => l.Xml!.Loaders).ToList();

        if (loaders.Count == 0)
        {
            if (File.Exists(script))
            {
                File.Delete(script);
                await _store.RemoveScriptAsync(projectPath, script, ct);
            }
            return (0, misses);
        }

        // The call sites of every method a loader names.
        var sitesByMethod = new Dictionary<string, IReadOnlyList<CodeCallSiteView>>(StringComparer.Ordinal);
        // Each method is queried once even if several loaders name it; dynamic call sites are
        // included.
        foreach (var method in loaders.Select(l => l.Method).Distinct(StringComparer.Ordinal))
            sitesByMethod[method] = await _store.CallSitesAsync(projectPath, method!, ct, withFileNames: true);

        var entries = XmlCatalogLinker.Entries(
            await _store.SymbolsOfLanguagesAsync(projectPath, catalogs.Where(l => l.Xml != null).Select(l => l.Id).ToList(), ct));

        // Link fills misses with the names it could not resolve.
        var edges = XmlCatalogLinker.Link(loaders, m => sitesByMethod.TryGetValue(m, out var s) ? s : Array.Empty<CodeCallSiteView>(), entries, misses);

        var model = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3, Kind = CodeScriptKind.Rule,
                Source = XmlCatalogsId, WrittenBy = "MdExplorer", WrittenAt = string.Empty
            },
            RuleDescription = "MdExplorer: le chiamate che leggono una query da un catalogo SQL in XML (i lettori dei pacchetti con la sezione xml) → la query o i frammenti letti."
        };
        model.Edges.AddRange(edges);

        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        var payload = CodeScriptTurtle.Write(model);
        if (!File.Exists(script) || File.ReadAllText(script, Encoding.UTF8) != payload)
            File.WriteAllText(script, payload, new UTF8Encoding(false));

        var loaded = await _store.LoadScriptAsync(projectPath, script, ct);
        if (loaded.Error != null)
            throw new CodeRuleException(loaded.Error);
        _logger?.LogInformation("[CodeRules] '{Project}': {Count} letture di cataloghi SQL in XML collegate, {Misses} nomi senza query",
            projectPath, edges.Count, misses.Count);
        return (edges.Count, misses);
    }

    /// <summary>
    /// Re-reads the project's registrations (Java ServiceLoader, META-INF/services)
    /// and re-builds the <c>registrations</c> script: the "interface resolves into its
    /// implementations" edges. The only input is the declaration text.
    /// Returns the number of edges and the unresolved lines to report.
    /// </summary>
    public async Task<(int Edges, List<string> Misses)> ApplyRegistrationsAsync(
            string projectPath, IReadOnlyList<(string RelativePath, string Text)> files, CancellationToken ct = default)
    {
        var script = ScriptPath(projectPath, RegistrationsId);

        // Only ServiceLoader files are parsed, in ordinal path order, so the edge order in the
        // script is stable.
        var registrations = files
            .Where(f => CodeRegistrations.IsServiceLoaderFile(f.RelativePath))
            .OrderBy(f => f.RelativePath, StringComparer.Ordinal)
            .SelectMany(f => CodeRegistrations.ParseServiceLoader(f.RelativePath, f.Text))
            .ToList();
        if (registrations.Count == 0)
        {
            if (File.Exists(script))
            {
                File.Delete(script);
                await _store.RemoveScriptAsync(projectPath, script, ct);
            }
            return (0, new List<string>());
        }

        // Both the abstraction and the implementation names are looked up, so Edges can tell which
        // lines fall outside the graph.
        var owners = await _store.OwnersWithMembersAsync(
            projectPath, registrations.SelectMany(r => new[] { r.AbstractionQualifiedName, r.ImplementationQualifiedName }), ct);
        var edges = CodeRegistrations.Edges(registrations, owners, out var misses);
        var model = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Rule,
                Source = RegistrationsId,
                WrittenBy = "MdExplorer",
                WrittenAt = string.Empty
            },
            RuleDescription = "MdExplorer: le registrazioni (Java ServiceLoader, META-INF/services) — " +
                              "l'interfaccia, e ogni suo metodo, si risolve nelle implementazioni registrate."
        };
        model.Edges.AddRange(edges);

        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        var payload = CodeScriptTurtle.Write(model);
        if (!File.Exists(script) || File.ReadAllText(script, Encoding.UTF8) != payload)
            File.WriteAllText(script, payload, new UTF8Encoding(false));

        var loaded = await _store.LoadScriptAsync(projectPath, script, ct);
        if (loaded.Error != null)
            throw new CodeRuleException(loaded.Error);
        _logger?.LogInformation("[CodeRules] '{Project}': {Registrations} registrazioni, {Edges} archi resolvesTo, " +
                                "{Misses} righe fuori dal grafo", projectPath, registrations.Count, edges.Count, misses.Count);
        return (edges.Count, misses);
    }

    private async Task WriteAndLoadAsync(string projectPath, CodeEnrichmentRule rule, CodeRulePreview preview, CancellationToken ct)
    {
        var model = new CodeScript
        {
            Header = new CodeScriptHeader
            {
                Schema = 3,
                Kind = CodeScriptKind.Rule,
                Source = rule.Id,                       // stable, independent from the absolute path
                WrittenBy = rule.WrittenBy ?? string.Empty,
                WrittenAt = rule.WrittenAt ?? string.Empty
            },
            RuleDescription = rule.Description
        };
        if (preview.Externals.Count > 0)
        {
            // Only the non-resolving calls are nodes: gray, the dependency list.
            model.Header.Language = rule.Owner.Languages[0];
            model.Symbols.AddRange(preview.Externals);
        }
        model.Edges.AddRange(preview.Edges);

        // The documentation survives the rewrite (D43): the notes on a call line are
        // recorded under the rule that declared that line.
        var script = ScriptPath(projectPath, rule.Id);
        var points = preview.Edges.Where(e => e.Path != null && e.Line.HasValue)
            .Select(e => (e.Path, Line: e.Line!.Value)).ToHashSet();
        // The old script must be read before the write at the end of this method replaces it. A
        // note is kept only if some new edge still has its (Path, Line); notes on lines the rule
        // no longer produces are dropped.
        foreach (var doc in ReadScript(projectPath, rule.Id)?.LinkDocs ?? new List<ScriptLinkDoc>())
            if (points.Contains((doc.Path, doc.Line)))
                model.LinkDocs.Add(doc);

        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        // Unlike the system scripts, this file is always rewritten, because WrittenBy and
        // WrittenAt come from the rule.
        File.WriteAllText(script, CodeScriptTurtle.Write(model), new UTF8Encoding(false));
        var loaded = await _store.LoadScriptAsync(projectPath, script, ct);
        if (loaded.Error != null)
            throw new CodeRuleException(loaded.Error);
    }

    /// <summary>
    /// The content of a rule's script (code:kind = rule), or null when the
    /// rule has not produced one yet. It is not cached.
    /// </summary>
    public static CodeScript ReadScript(string projectPath, string ruleId)
    {
        string path = ScriptPath(projectPath, ruleId);
        return File.Exists(path) ? CodeScriptParser.Parse(File.ReadAllText(path, Encoding.UTF8), path) : null;
    }

    /// <summary>
    /// Writes the documentation of some of a rule's links in its script
    /// (<c>ScriptLinkDoc</c>) and re-loads the graph. It keeps all the model's other
    /// sections: the documentation survives the re-application of the rule (D43).
    /// </summary>
    public async Task SaveLinkDocsAsync(string projectPath, string ruleId, IEnumerable<ScriptLinkDoc> docs, CancellationToken ct = default)
    {
        // Docs can only be saved for a rule that has already been applied and so has a script on
        // disk.
        var model = ReadScript(projectPath, ruleId) ?? throw new CodeRuleException(
            UiText.Say($"La regola «{ruleId}» non ha relazioni su disco.", $"The rule «{ruleId}» has no relations on disk."));
        foreach (var doc in docs)
        {
            // A note replaces any existing one on the same (Path, Line); within one batch the last
            // note for a point wins.
            model.LinkDocs.RemoveAll(x => x.Path == doc.Path && x.Line == doc.Line);
            model.LinkDocs.Add(doc);
        }
        var script = ScriptPath(projectPath, ruleId);
        // The folder already exists, since the script was just read from it.
        File.WriteAllText(script, CodeScriptTurtle.Write(model), new UTF8Encoding(false));
        var loaded = await _store.LoadScriptAsync(projectPath, script, ct);
        if (loaded.Error != null)
            throw new CodeRuleException(loaded.Error);
    }

    private static IReadOnlyDictionary<string, string> ReadAliasMap(string projectPath, CodeEnrichmentRule rule)
    {
        // With no alias map the rule still previews; a declared map that is missing is an error.
        if (rule.Owner.AliasMap == null) return null;
        // The map path is relative to the project and written with '/', converted to the local
        // separator.
        var path = Path.Combine(projectPath, rule.Owner.AliasMap.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
            throw new CodeRuleException(UiText.Say(
                $"La mappa degli alias '{rule.Owner.AliasMap}' non c'è nel progetto.",
                $"The alias map '{rule.Owner.AliasMap}' is not in the project."));
        return PropertiesFile.Parse(File.ReadAllText(path));
    }
}
