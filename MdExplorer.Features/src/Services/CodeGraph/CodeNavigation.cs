using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Navigare dal codice, sopra il grafo già costruito.
/// Quattro risposte lette sul grafo invece di leggere i sorgenti a mano:
/// chi raggiunge quali dati ·
/// perché la logica non arriva qui ·
/// cosa non raggiunge niente ·
/// cosa arriva e non esce — con la catena percorsa, passo per passo.
///
/// Non riparse e non legge il sorgente: lavora sugli archi che l'estrattore
/// e la fusione hanno già scritto.
/// </summary>
/// <remarks>
/// Due scelte prese qui, difendibili nel merito.
///
/// 1. ▸I dati restano fuori dalla discesa. Se entrassero, una query
///    raggiungerebbe subito tutti i campi che la usano, e "chi legge o scrive
///    questa tabella" non risponderebbe più. Si seguono gli archi di flusso;
///    gli accessi ai dati si leggono sui nodi raggiunti.
///
/// 2. ▸La profondità si racconta. Dire che tutto raggiunge il database sarebbe
///    vero ma inutile; il numero è il primo livello a cui compare, e a ogni
///    livello c'è l'arco che ha realizzato l'accesso.
/// </remarks>
public static class CodeNavigation
{
    /// <summary>
    /// IsDeducedStart matches edge guards against these exact texts; rewording either one changes
    /// which chains count as deduced.
    /// </summary>
    public const string GuardCreatedObject = "the library calls it on the object created here";
    public const string GuardRegisteredHandler = "runs when the event it is registered to here fires";

    /// <summary>
    /// These values are the outcome keys in results and what onlyOutcome must equal.
    /// </summary>
    public const string OutcomeData = "data";
    public const string OutcomeDataDeduced = "data-only-through-deduced-starts";
    public const string OutcomeDataAmbiguous = "data-only-through-ambiguous";
    public const string OutcomeUnresolved = "stops-at-unresolved-name";
    public const string OutcomeLibrary = "stops-at-library";
    public const string OutcomeNoData = "no-data-in-graph";
    public const string OutcomeSupportOnly = "data-only-support-tables";
    public const string OutcomeNoClass = "page-class-not-in-graph";

    /// <summary>
    /// onlyCause must equal one of these to select samples.
    /// </summary>
    public const string CauseNoCallers = "no-callers";
    public const string CauseOtherEntries = "started-by-other-pages";
    public const string CauseExternalRoot = "started-by-external";
    public const string CauseUncalledCode = "started-by-uncalled-code";
    public const string CauseCycle = "only-in-a-cycle";

    // ─────────────────────────────────────────────────────────────────────
    //  Relazioni. Flusso: chi chiama chi. Dati: chi tocca chi.
    // ─────────────────────────────────────────────────────────────────────

    // ▸contains è ammesso perché una pagina contiene i propri controlli, cioè
    //    dove l'elaborazione fisicamente si raccoglie; Counts lo tiene solo
    //    verso un controllo.
    public static readonly IReadOnlyCollection<string> Flow = new HashSet<string>(StringComparer.Ordinal)
    {
        "calls","dispatches","resolvesTo","instantiates","renders",
        "includes","contains",
    };
    public static readonly IReadOnlyCollection<string> Data = new HashSet<string>(StringComparer.Ordinal)
    { "reads","writes" };

    public static readonly IReadOnlyCollection<string> TargetKinds = new HashSet<string>(StringComparer.Ordinal)
    { "method", "function", "constructor", "query" };

    /// <summary>
    /// This order drives counting and sampling only; precedence between outcomes is set in
    /// OutcomeOf.
    /// </summary>
    public static readonly IReadOnlyList<string> Outcomes = new[]
    {
        OutcomeData, OutcomeDataDeduced, OutcomeDataAmbiguous, OutcomeSupportOnly,
        OutcomeNoClass, OutcomeUnresolved, OutcomeLibrary, OutcomeNoData,
    };

    public static readonly IReadOnlyList<string> Causes = new[]
    {
        CauseNoCallers, CauseOtherEntries, CauseExternalRoot, CauseUncalledCode, CauseCycle,
    };

    public static IEnumerable<string> Relations => Flow.Concat(Data);

    /// <summary>
    /// Archi che entrano nel grafo: quelli sui dati, e quelli di flusso;
    /// contains solo quando porta a un controllo.
    /// </summary>
    public static bool Counts(CodeNavEdge e)
        => Data.Contains(e.Relation)
           || (Flow.Contains(e.Relation) && (e.Relation != "contains" || e.TargetKind == "control"));

    /// <summary>Dove l'arco è scritto: file:riga, o solo file se manca la riga.</summary>
    static string? At(CodeNavEdge e)
        => e.Path is null ? null : e.Line is { } l ? $"{e.Path}:{l}" : e.Path;

    // ─────────────────────────────────────────────────────────────────────
    //  Visita in ampiezza sul grafo.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Visita in ampiezza. Restituisce l'albero leggibile e la profondità dove
    /// ogni nodo è stato raggiunto. <paramref name="next"/> decide la direzione.
    /// </summary>
    static (Dictionary<string, CodeNavEdge> Via,
            Dictionary<string, int> Depth, int Unexplored)
        Visit(IEnumerable<string> starts,
              Func<string, IEnumerable<CodeNavEdge>> next,
              Func<CodeNavEdge, string> other,
              int maxDepth)
    {
        var via = new Dictionary<string, CodeNavEdge>(StringComparer.Ordinal);
        var depth = new Dictionary<string, int>(StringComparer.Ordinal);
        var frontier = new List<string>();
        // Duplicate starts collapse to one node at depth 0.
        foreach (var s in starts)
            if (depth.TryAdd(s, 0))
                frontier.Add(s);

        // level is the depth given to nodes found in the current pass.
        var level = 1;
        while (frontier.Count > 0)
        {
            // Checked before expanding, so nodes at depth maxDepth are recorded but their edges
            // are not followed. Unexplored counts frontier nodes that still have an edge to an
            // unseen node, not the edges themselves. With maxDepth 0 only the starts are reached.
            if (level > maxDepth)
                return (via, depth,
                    frontier.Count(n => next(n).Any(e => !depth.ContainsKey(other(e)))));
            var fresh = new List<string>();
            foreach (var n in frontier)
                foreach (var e in next(n))
                {
                    var o = other(e);
                    // First arrival wins. A node keeps the shallowest depth and the edge that
                    // reached it first, in frontier order and then edge-list order. Starts never
                    // get a via entry, and that is what stops Chain.
                    if (depth.TryAdd(o, level))
                    {
                        via[o] = e;
                        fresh.Add(o);
                    }
                }
            frontier = fresh;
            level++;
        }
        // The graph was exhausted within maxDepth, so nothing is left unexplored.
        return (via, depth, 0);
    }

    /// <summary>Catena di passi da un nodo al capo della visita, radice per prima.</summary>
    static List<CodeNavStep> Chain(
        Graph g,
        Dictionary<string, CodeNavEdge> via, string node, bool forward)
    {
        var steps = new List<CodeNavStep>();
        var cur = node;
        // Climbs via until it hits a start, and the start itself gives no step. Each step names
        // the node the edge arrived at.
        while (via.TryGetValue(cur, out var e))
        {
            var (kind, name, _) = g.Nodes[cur];
            steps.Add(new CodeNavStep(name, kind, e.Relation, e.Confidence, At(e)));
            cur = forward ? e.Source : e.Target;
            // Each via edge comes from a shallower node, so the walk ends. The cap turns a looping
            // via map into an exception rather than a hang.
            if (steps.Count > 10000) throw new InvalidOperationException("catena senza fine nella visita del grafo");
        }
        // Steps are collected leaf first, so forward chains are reversed to put the root first.
        if (forward) steps.Reverse();
        return steps;
    }

    /// <summary>
    /// A lower rank is weaker. Unknown confidences rank 4. Weakest returns the actual lowest-ranked
    /// value, and "extracted" only for an empty chain.
    /// </summary>
    static int Rank(string c) => c switch
    {
        "ambiguous" => 0, "llm-resolved" => 1, "inferred" => 2,
        "rule" => 3, _ => 4,
    };

    // ─────────────────────────────────────────────────────────────────────
    //  Grafo: archi indicizzati in ambedue i versi.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Il grafo navigabile, indicizzato in ambedue i versi.
    /// </summary>
    public sealed class Graph
    {
        public Dictionary<string, List<CodeNavEdge>> Out { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<CodeNavEdge>> In { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, (string Kind, string Name, string Path)> Nodes { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Nodi segnati come astratti dall'estrattore: quel che fanno lo dice
        /// chi li concretizza.
        /// </summary>
        public HashSet<string> Abstract { get; } = new(StringComparer.Ordinal);

        public Graph(IEnumerable<CodeNavEdge> edges)
        {
            // Only edges passing Counts are indexed, so a node seen only on a dropped contains
            // edge is absent from Nodes.
            foreach (var e in edges.Where(CodeNavigation.Counts))
            {
                Add(Out, e.Source, e);
                Add(In, e.Target, e);
                // The first edge naming a node fixes its kind, name and path; later differing
                // values are ignored.
                Nodes.TryAdd(e.Source, (e.SourceKind, e.SourceName, e.SourcePath));
                Nodes.TryAdd(e.Target, (e.TargetKind, e.TargetName, e.TargetPath));
                if (e.SourceAbstract) Abstract.Add(e.Source);
                if (e.TargetAbstract) Abstract.Add(e.Target);
            }
        }

        static void Add(Dictionary<string, List<CodeNavEdge>> map, string key, CodeNavEdge e)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = [];
            list.Add(e);
        }

        public IReadOnlyList<CodeNavEdge> OutOf(string id)
            => Out.TryGetValue(id, out var l) ? l : [];

        public IReadOnlyList<CodeNavEdge> InOf(string id)
            => In.TryGetValue(id, out var l) ? l : [];
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Percorso tra due punti: si copre o non si copre.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Esiste un cammino dall'origine al bersaglio, e con quale catena.
    /// Si seguono archi di flusso, prima solo quelli sicuri e poi anche gli
    /// ambiguous. Con <paramref name="last"/> l'arrivo deve avvenire con un
    /// ultimo arco che lo soddisfa. Se non c'è cammino, si contano gli archi
    /// ambiguous verso nomi esterni senza uscite: i nomi indecidibili che
    /// fermano la via.
    /// </summary>
    /// <param name="arrives">Il bersaglio, per prefisso.</param>
    public static PathCheck PathTo(Graph g,
        string from, Func<string, bool> arrives,
        Func<CodeNavEdge, bool>? last = null)
    {
        // An unknown origin yields no chain and zero stops, without searching.
        if (!g.Nodes.ContainsKey(from)) return new(false, false, null, 0);
        bool IsFlow(CodeNavEdge e) => Flow.Contains(e.Relation);

        PathCheck? Search(bool withAmbiguous)
        {
            bool Usable(CodeNavEdge e) => withAmbiguous || e.Confidence != "ambiguous";
            IEnumerable<CodeNavEdge> Forward(string n) => g.OutOf(n).Where(e => IsFlow(e) && Usable(e));

            var (via, depth, _) = Visit([from], Forward, e => e.Target, int.MaxValue);
            if (last is null)
            {
                // The origin never counts as the arrival even if arrives matches it. The nearest
                // hit wins, then the name.
                var hit = depth.Keys
                    .Where(n => n != from && arrives(n))
                    .OrderBy(n => depth[n]).ThenBy(n => g.Nodes[n].Name, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (hit is not null)
                    return new PathCheck(true, !withAmbiguous, Chain(g, via, hit, true), 0);
                return null;
            }

            // Il primo arco finale, per profondità del nodo da cui esce.
            var lastEdge = depth.Keys
                .OrderBy(n => depth[n]).ThenBy(n => g.Nodes[n].Name, StringComparer.Ordinal)
                .SelectMany(n => g.OutOf(n).Where(x => last(x) && Usable(x) && arrives(x.Target)))
                .FirstOrDefault();
            if (lastEdge is null) return null;
            var ch = Chain(g, via, lastEdge.Source, true);
            var (k, nm, _) = g.Nodes[lastEdge.Target];
            ch.Add(new CodeNavStep(nm, k, lastEdge.Relation, lastEdge.Confidence, At(lastEdge)));
            return new PathCheck(true, !withAmbiguous, ch, 0);
        }

        // Search(false) runs first, so Sure is true only when a chain exists without ambiguous
        // edges. The fallback counts edges, not names: one external reached by two ambiguous edges
        // adds 2.
        return Search(false) ?? Search(true)
            // nessun bersaglio raggiungibile: quanti nomi indecidibili
            // fermano la via.
            ?? new(false, false, null,
                Visit([from], n => g.OutOf(n).Where(IsFlow), e => e.Target, int.MaxValue).Depth.Keys
                    .SelectMany(n => g.OutOf(n))
                    .Count(e => IsFlow(e) && e.Confidence == "ambiguous"
                                && g.Nodes[e.Target].Kind == "external"
                                && g.OutOf(e.Target).Count == 0));
    }

    public sealed record PathCheck(bool Found, bool Sure, List<CodeNavStep>? Chain, int UnresolvedStops);

    // ─────────────────────────────────────────────────────────────────────
    //  Chi raggiunge i dati partendo da un elemento, e perché.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Tutto ciò che una pagina raggiunge seguendo le chiamate, e le tabelle
    /// con la catena esatta per ciascuna. Le vie oltre
    /// <paramref name="maxDepth"/> restano non esplorate e si contano.
    /// </summary>
    public static DataReach From(Graph g, string start, int maxDepth, int limit)
    {
        // Data edges stay out of the visit; tables are read off the reached nodes.
        var (via, depth, unexplored) = Visit(
            [start], n => g.OutOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Target, maxDepth);

        var nodes = depth.Keys.ToList();
        var touched = new Dictionary<string, (bool R, bool W, List<string> Sql)>(StringComparer.Ordinal);
        foreach (var n in nodes)
            foreach (var e in g.OutOf(n).Where(e => Data.Contains(e.Relation)))
            {
                // A missing table yields the default tuple with a null list. The list is created
                // once and shared by every later copy of the tuple. Sql holds each reached node
                // that touches the table, once.
                touched.TryGetValue(e.Target, out var cur);
                cur.Sql ??= [];
                if (!cur.Sql.Contains(n)) cur.Sql.Add(n);
                touched[e.Target] = (cur.R || e.Relation == "reads", cur.W || e.Relation == "writes", cur.Sql);
            }

        var tables = touched
            .Select(kv =>
            {
                // The chain goes to the shallowest node touching the table, ties broken by id, and
                // one access edge is appended. If that node both reads and writes, the first edge
                // in list order is shown, while Reads and Writes report both.
                var first = kv.Value.Sql.OrderBy(s => depth[s]).ThenBy(s => s, StringComparer.Ordinal).First();
                var chain = Chain(g, via, first, true);
                var access = g.OutOf(first).First(e => e.Target == kv.Key && Data.Contains(e.Relation));
                chain.Add(new CodeNavStep(g.Nodes[kv.Key].Name, g.Nodes[kv.Key].Kind,
                    access.Relation, access.Confidence, At(access)));
                return new TableReach(
                    g.Nodes[kv.Key].Name,
                    kv.Value.R, kv.Value.W,
                    kv.Value.Sql.Count,
                    [.. kv.Value.Sql.OrderBy(s => depth[s]).Take(3).Select(s => g.Nodes[s].Name)],
                    chain,
                    Weakest(chain));
            })
            .OrderBy(t => t.Table, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var externals = new List<string>();
        var leaves = new List<string>();
        var abstracts = new List<string>();
        // A stop is a reached node with no outgoing counted edge of any kind, so a node that only
        // reads or writes is not a stop. External wins over abstract, and abstract over leaf.
        foreach (var n in nodes.Where(n => n != start)
                     .OrderBy(n => depth[n]).ThenBy(n => g.Nodes[n].Name, StringComparer.Ordinal))
            if (g.OutOf(n).Count == 0)
                (g.Nodes[n].Kind == "external" ? externals : g.Abstract.Contains(n) ? abstracts : leaves).Add(n);

        // Only tree edges are here, so UncertainEdges counts one edge per reached node, not every
        // uncertain edge in the subgraph.
        var edges = via.Values.ToList();
        var uncertain = edges.Where(e => e.Confidence is "inferred" or "ambiguous" or "llm-resolved")
                          .GroupBy(e => e.Confidence)
                          .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);

        CodeNavStep StepOf(CodeNavEdge e) => new(
            g.Nodes[e.Target].Name, g.Nodes[e.Target].Kind, e.Relation, e.Confidence, At(e));

        // Lists are cut at limit; the counts beside them are not.
        List<Stop> Stops(List<string> ids)
            => [.. ids.Take(limit).Select(n => new Stop(g.Nodes[n].Name, g.Nodes[n].Kind,
                via.TryGetValue(n, out var v) ? At(v) : null, Chain(g, via, n, true)))];

        return new DataReach(
            nodes.Count,
            depth.Values.DefaultIfEmpty(0).Max(),
            unexplored,
            tables,
            externals.Count,
            Stops(externals),
            leaves.Count,
            Stops(leaves),
            abstracts.Count,
            Stops(abstracts),
            uncertain,
            [.. edges.Where(e => e.Confidence == "ambiguous").Take(limit).Select(StepOf)]);
    }

    /// <summary>Arco più debole contato lungo una catena: il segnale da mostrare in testa.</summary>
    public static string Weakest(IEnumerable<CodeNavStep> steps)
        => steps.Select(s => s.Confidence).OrderBy(Rank).FirstOrDefault() ?? "extracted";

    public sealed record TableReach(
        string Table, bool Reads, bool Writes, int SqlIn,
        List<string> SqlExamples, List<CodeNavStep> Chain, string Weakest);
    public sealed record DataReach(
        int Reached, int MaxDepth, int Unexplored, List<TableReach> Tables,
        int ExternalStops, List<Stop> Externals, int LeafStops, List<Stop> Leaves,
        int AbstractStops, List<Stop> Abstracts,
        Dictionary<string, int> UncertainEdges, List<CodeNavStep> AmbiguousExamples);
    public sealed record Stop(string Symbol, string Kind, string? At, List<CodeNavStep> Chain);

    // ─────────────────────────────────────────────────────────────────────
    //  Chi raggiunge una tabella, risalendo le chiamate fino alle radici.
    // ─────────────────────────────────────────────────────────────────────

    public static WhoReaches To(Graph g, string target, int maxDepth, int limit)
    {
        // Walks every counted relation backwards, data edges included, because the target is
        // reached by reads or writes. Nodes cut off by maxDepth still have incoming edges, so they
        // are neither roots nor listed.
        var (via, depth, unexplored) = Visit([target], g.InOf, e => e.Source, maxDepth);

        // Le radici: nodi in cui nessun arco entra. Le altre definizioni
        // trovate per strada sono il percorso, non la risposta.
        var roots = depth.Keys
            .Where(n => n != target && !g.InOf(n).Any())
            .ToList();

        var entries = roots
            .OrderBy(n => g.Nodes[n].Kind == "control" ? 0 : g.Nodes[n].Kind == "module" ? 1 : 2)
            .ThenBy(n => depth[n])
            .ThenBy(n => g.Nodes[n].Name, StringComparer.Ordinal)
            .Take(limit)
            .Select(n =>
            {
                // Walks via toward the table. Each edge's target is one level closer, so the chain
                // runs from root to table, ends on the table and leaves the root out.
                var steps = new List<CodeNavStep>();
                var cur = n;
                while (via.TryGetValue(cur, out var e))
                {
                    var (k, nm, _) = g.Nodes[e.Target];
                    steps.Add(new CodeNavStep(nm, k, e.Relation, e.Confidence, At(e)));
                    cur = e.Target;
                }
                return new Entry(g.Nodes[n].Name, g.Nodes[n].Kind, g.Nodes[n].Path, steps, Weakest(steps));
            })
            .ToList();

        return new WhoReaches(
            depth.Count,
            depth.Values.DefaultIfEmpty(0).Max(),
            unexplored,
            roots.Count,
            roots.GroupBy(n => g.Nodes[n].Kind).ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal),
            entries);
    }

    public sealed record Entry(string Symbol, string Kind, string Path, List<CodeNavStep> Chain, string Weakest);
    public sealed record WhoReaches(
        int Reached, int MaxDepth, int Unexplored,
        int Entries, Dictionary<string, int> EntriesByKind, List<Entry> List);

    // ─────────────────────────────────────────────────────────────────────
    //  Cosa non raggiunge l'elaborazione.
    // ─────────────────────────────────────────────────────────────────────

    static bool Under(string path, string? prefix)
        => prefix is null || (path?.StartsWith(prefix, StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Una riga per nodo: vince il simbolo sotto il primo prefisso d'ambito
    /// che lo contiene, a parità il path minore.
    /// </summary>
    static List<(string Id, string Kind, string Name, string Path)> OnePerNode(
        IEnumerable<(string Id, string Kind, string Name, string Path)> symbols,
        params string?[] prefixes)
        => symbols.GroupBy(x => x.Id, StringComparer.Ordinal)
            .Select(grp => grp
                .OrderBy(x => Array.FindIndex(prefixes, p => p is not null && Under(x.Path, p)) is var i && i >= 0 ? i : prefixes.Length)
                .ThenBy(x => x.Path, StringComparer.Ordinal).First())
            .ToList();

    /// <summary>
    /// Roots are pages plus controls under fromPrefix. Only when both are absent does it fall back
    /// to methods and functions with no incoming flow edge. A symbol absent from the graph has no
    /// such edge, so it becomes an entry point.
    /// </summary>
    static (string Kind, List<string> Roots) Entries(
        Graph g, IReadOnlyCollection<(string Id, string Kind, string Name, string Path)> symbols,
        string? fromPrefix)
    {
        // A page is a module with at least one outgoing flow edge; a module with none is not a
        // root.
        var pages = Pages(g, symbols, fromPrefix);

        // La pagina non elabora: chiama un controllo. Gli elementi non esposti
        // dal controllo restano altrimenti orfani senza motivo.
        var controls = symbols
            .Where(s => s.Kind == "control" && Under(s.Path, fromPrefix))
            .Select(s => s.Id).ToList();

        var roots = pages.Concat(controls).Distinct(StringComparer.Ordinal).ToList();
        return roots.Count > 0
            ? (pages.Count > 0 ? "page+control" : "control", roots)
            : ("entry-point",
                symbols.Where(s => s.Kind is "method" or "function"
                    && Under(s.Path, fromPrefix)
                    && !g.InOf(s.Id).Any(e => Flow.Contains(e.Relation)))
                  .Select(s => s.Id).ToList());
    }

    static List<string> Pages(
        Graph g, IEnumerable<(string Id, string Kind, string Name, string Path)> symbols, string? fromPrefix)
        => symbols.Where(s => s.Kind == "module" && Under(s.Path, fromPrefix)
                && g.OutOf(s.Id).Any(e => Flow.Contains(e.Relation)))
            .Select(s => s.Id).ToList();

    /// <summary>
    /// Nodi del tipo di arrivo sotto <paramref name="toPrefix"/> raggiungibili
    /// da una radice di elaborazione nel dominio, seguendo le chiamate; per
    /// quelli non raggiunti, se hanno chiamanti di flusso o no.
    /// </summary>
    public static Reachability Over(Graph g,
        IReadOnlyCollection<(string Id, string Kind, string Name, string Path)> symbols,
        string? fromPrefix, string toPrefix, int maxDepth, int limit)
    {
        // Keeps one row per id, preferring a path under toPrefix, then under fromPrefix. Roots and
        // targets are both chosen from these rows.
        symbols = OnePerNode(symbols, toPrefix, fromPrefix);
        var (kind, roots) = Entries(g, symbols, fromPrefix);
        var (_, depth, unexplored) = Visit(roots,
            n => g.OutOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Target, maxDepth);

        var all = symbols.Where(s => TargetKinds.Contains(s.Kind) && Under(s.Path, toPrefix)).ToList();

        // Only two causes come out here: no-callers or callers-not-reached. Targets beyond
        // maxDepth also land here; Unexplored tells how many frontier nodes were cut.
        var unreached = all.Where(t => !depth.ContainsKey(t.Id)).Select(t =>
        {
            // Senza chiamanti di flusso, o con chiamanti che a loro volta
            // non sono raggiunti.
            var callers = g.InOf(t.Id).Where(e => Flow.Contains(e.Relation)).ToList();
            // The example caller is the first incoming flow edge in list order.
            return new Unreached(t.Name, t.Kind, t.Path,
                callers.Count == 0 ? CauseNoCallers : "callers-not-reached",
                callers.Count == 0 ? null : callers[0].SourceName);
        })
        .OrderBy(u => u.Why, StringComparer.Ordinal)
        .ThenBy(u => u.Path, StringComparer.Ordinal)
        .ThenBy(u => u.Symbol, StringComparer.Ordinal)
        .ToList();

        return new Reachability(
            kind,
            roots.Count,
            all.Count,
            all.Count - unreached.Count,
            unreached.Count,
            unreached.GroupBy(u => u.Why).ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal),
            [.. unreached.Take(limit)],
            unexplored);
    }

    public sealed record Unreached(string Symbol, string Kind, string Path, string Why, string? ExampleCaller);

    public sealed record Reachability(
        string EntriesKind, int EntryCount, int Targets, int Reached, int UnreachedCount,
        Dictionary<string, int> UnreachedByWhy, List<Unreached> Unreached, int Unexplored);

    /// <summary>
    /// Estrazione deterministica: l'id pesato col seme. Stessi elementi,
    /// stesso seme, stesso elenco.
    /// </summary>
    public static List<T> Sample<T>(IEnumerable<T> items, Func<T, string> id, int count, string seed)
    {
        // A non-positive count returns empty before any hashing.
        if (count <= 0) return [];
        using var sha = SHA256.Create();
        // Each item's key depends only on the seed and its own id, so adding or removing items
        // never reorders the others. A null seed acts as "1". Items with equal ids tie and keep
        // input order.
        return items
            .Select(x => (Item: x, H: Convert.ToHexString(
                sha.ComputeHash(Encoding.UTF8.GetBytes((seed ?? "1") + "\n" + id(x)))))).OrderBy(x => x.H, StringComparer.Ordinal)
            .Take(count).Select(x => x.Item).ToList();
    }

    /// <summary>
    /// Nodi a monte seguendo solo i flussi ammessi da <paramref name="follow"/>;
    /// i nodi di partenza fanno già parte del risultato.
    /// </summary>
    static HashSet<string> Upstream(Graph g,
        IEnumerable<string> from, Func<CodeNavEdge, bool> follow)
    {
        // Starts are in the result even with no callers. Only the set is returned, so visit order
        // does not matter and a stack serves.
        var seen = new HashSet<string>(from, StringComparer.Ordinal);
        var queue = new Stack<string>(seen);
        while (queue.Count > 0)
            foreach (var e in g.InOf(queue.Pop()))
                if (Flow.Contains(e.Relation) && follow(e) && seen.Add(e.Source))
                    queue.Push(e.Source);
        return seen;
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Dalle partenze alle tabelle.
    // ─────────────────────────────────────────────────────────────────────

    static bool IsDeducedStart(CodeNavEdge e) => e.Guard is GuardCreatedObject or GuardRegisteredHandler;

    /// <summary>
    /// Partenze (pagine o controlli), con l'esito per ognuna, i nomi esterni
    /// che fermano quelle senza dati, campioni per esito e le tabelle toccate
    /// con quante partenze le toccano.
    /// </summary>
    public static EntriesToData EntriesToTables(Graph g,
        IReadOnlyCollection<(string Id, string Kind, string Name, string Path)> symbols,
        string? fromPrefix, string unit, string? onlyOutcome, int sample, string seed, int top,
        IReadOnlyCollection<string>? withoutClass = null, IReadOnlyCollection<string>? supportTables = null)
    {
        // Support names are trimmed, blanks are dropped, and they are matched to node Name
        // ignoring case, never to ids.
        var support = new HashSet<string>(
            (supportTables ?? []).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()),
            StringComparer.OrdinalIgnoreCase);
        symbols = OnePerNode(symbols, fromPrefix);
        var noClass = new HashSet<string>(withoutClass ?? [], StringComparer.Ordinal);
        // Any unit other than "control" means pages. These are modules with an outgoing flow edge,
        // plus modules named in withoutClass even when they have no edges.
        var entries = unit == "control"
        ? symbols.Where(s => s.Kind == "control" && Under(s.Path, fromPrefix))
                 .Select(s => s.Id).ToList()
        : Pages(g, symbols, fromPrefix)
            .Concat(symbols.Where(s => s.Kind == "module"
                    && Under(s.Path, fromPrefix) && noClass.Contains(s.Id)).Select(s => s.Id))
            .Distinct(StringComparer.Ordinal).ToList();
        // Ids are unique after OnePerNode, so ToDictionary never meets a duplicate key.
        var info = symbols.ToDictionary(s => s.Id, s => s, StringComparer.Ordinal);

        bool ToSupportTable(CodeNavEdge e) => Data.Contains(e.Relation) && support.Contains(g.Nodes[e.Target].Name);
        bool ToOtherTable(CodeNavEdge e) => Data.Contains(e.Relation) && !support.Contains(g.Nodes[e.Target].Name);
        // An external with no outgoing edge is where a chain ends.
        bool Stuck(string n) => g.Nodes[n].Kind == "external" && g.OutOf(n).Count == 0;

        // Nodi che toccano tabelle non di supporto: con arco sicuro, o con qualunque arco.
        var sureStarts = g.Out.Where(kv => kv.Value.Any(e => ToOtherTable(e) && e.Confidence != "ambiguous"))
                       .Select(kv => kv.Key);
        var anyStarts = g.Out.Where(kv => kv.Value.Any(ToOtherTable)).Select(kv => kv.Key);
        // With no support tables the support-only outcome cannot occur, so Upstream is skipped.
        var toSupport = support.Count == 0 ? new HashSet<string>(StringComparer.Ordinal)
            : Upstream(g, g.Out.Where(kv => kv.Value.Any(ToSupportTable)).Select(kv => kv.Key), _ => true);
        var sure = Upstream(g, sureStarts, e => e.Confidence != "ambiguous" && !IsDeducedStart(e));
        var deduced = Upstream(g, sureStarts, e => e.Confidence != "ambiguous");
        var any = Upstream(g, anyStarts, _ => true);

        // Chi arriva a un nome esterno senza uscite: ambiguo (nome indecidibile)
        // o certo (libreria).
        var toUnresolved = Upstream(g, g.Out.Where(kv => kv.Value.Any(e =>
                            Flow.Contains(e.Relation) && e.Confidence == "ambiguous" && Stuck(e.Target)))
                            .Select(kv => kv.Key), _ => true);
        var toLibrary = Upstream(g, g.Out.Where(kv => kv.Value.Any(e =>
                           Flow.Contains(e.Relation) && e.Confidence != "ambiguous" && Stuck(e.Target)))
                           .Select(kv => kv.Key), _ => true);
        var unresolvedNodes = g.In.Where(kv => Stuck(kv.Key) && kv.Value.Any(e =>
                                  Flow.Contains(e.Relation) && e.Confidence == "ambiguous"))
                              .Select(kv => kv.Key).ToHashSet(StringComparer.Ordinal);

        // Precedence matters. sure ⊆ deduced ⊆ any, so each entry gets the strongest data outcome.
        // Support-only and no-class outrank the dead-end outcomes. An entry that reaches both an
        // ambiguous dead end and a library reads as unresolved.
        string OutcomeOf(string id)
            => sure.Contains(id)            ? OutcomeData
             : deduced.Contains(id)          ? OutcomeDataDeduced
             : any.Contains(id)              ? OutcomeDataAmbiguous
             : toSupport.Contains(id)        ? OutcomeSupportOnly
             : noClass.Contains(id)          ? OutcomeNoClass
             : toUnresolved.Contains(id)     ? OutcomeUnresolved
             : toLibrary.Contains(id)        ? OutcomeLibrary
             : OutcomeNoData;

        var outcome = entries.ToDictionary(id => id, OutcomeOf, StringComparer.Ordinal);
        var byOutcome = Outcomes.ToDictionary(o => o, o => outcome.Count(x => x.Value == o), StringComparer.Ordinal);

        // Dove si ferma chi non raggiunge il data layer.
        var blocked = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each stuck name counts once per entry, since Depth keys are distinct. The visit follows
        // ambiguous edges as well.
        foreach (var t in entries.Where(id =>
            outcome[id] is OutcomeUnresolved or OutcomeLibrary))
        {
            foreach (var n in Visit([t], n => g.OutOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Target,
                         int.MaxValue).Depth.Keys
                         .Where(Stuck))
                blocked[n] = blocked.TryGetValue(n, out var c) ? c + 1 : 1;
        }

        var samples = new Dictionary<string, List<EntrySample>>(StringComparer.Ordinal);
        foreach (var o in Outcomes.Where(o => onlyOutcome == null || o == onlyOutcome))
        {
            var ids = Sample(entries.Where(id => outcome[id] == o), id => id, sample, seed);
            if (ids.Count == 0) continue;
            samples[o] = [.. ids.Select(id =>
            {
                // Runs at unlimited depth with limit 1, so Externals holds at most the first stop,
                // enough for the fallback chain. Chain is null when the entry reaches neither a
                // table nor an external stop.
                var res = From(g, id, int.MaxValue, 1);
                // Catena preferita: non ambigua, poi più corta.
                var chain = res.Tables
                    .OrderBy(t => t.Weakest == "ambiguous" ? 1 : 0)
                    .ThenBy(t => t.Chain.Count).ThenBy(t => t.Table, StringComparer.Ordinal)
                        .FirstOrDefault()?.Chain
                    ?? res.Externals.FirstOrDefault()?.Chain;
                // The header comes from the symbol row when the entry has one, otherwise from the
                // graph node.
                var h = info.TryGetValue(id, out var si)
                    ? (si.Kind, si.Name, si.Path)
                    : g.Nodes[id];
                return new EntrySample(h.Name, h.Kind, h.Path, o,
                    res.Tables.Count, res.ExternalStops, res.LeafStops, chain);
            })];
        }

        // Tabelle toccate nel sottografo raggiunto da ogni partenza, con quante
        // partenze le toccano.
        var perEntry = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts each table once per entry and follows every flow edge, ambiguous ones included.
        // So an entry whose outcome is not data can still add to a table's share, and support
        // tables are counted too.
        foreach (var t in entries)
        {
            var tabs = Visit([t], n => g.OutOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Target,
                         int.MaxValue).Depth.Keys
                .SelectMany(n => g.OutOf(n).Where(e => Data.Contains(e.Relation)).Select(e => e.Target))
                .Distinct(StringComparer.Ordinal);
            foreach (var s in tabs)
                perEntry[s] = perEntry.TryGetValue(s, out var c) ? c + 1 : 1;
        }
        var byType = entries
            .Select(p => info.TryGetValue(p, out var si) ? si.Path : g.Nodes[p].Path)
            .GroupBy(p => System.IO.Path.GetExtension(p ?? string.Empty).ToLowerInvariant(), StringComparer.Ordinal)
            .OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.Ordinal)
            .ToDictionary(x => x.Key.Length == 0 ? "(none)" : x.Key,
                x => x.Count(), StringComparer.Ordinal);

        return new EntriesToData(
            unit == "control" ? "control" : "page",
            entries.Count,
            byOutcome,
            blocked.Keys.Count(unresolvedNodes.Contains),
            Blocks(true),
            blocked.Keys.Count(k => !unresolvedNodes.Contains(k)),
            Blocks(false),
            samples,
            perEntry.Count,
            [.. perEntry.OrderByDescending(x => x.Value).ThenBy(x => g.Nodes[x.Key].Name, StringComparer.Ordinal)
                         .Take(top)
                         .Select(x => new TableShare(g.Nodes[x.Key].Name, x.Value,
                             entries.Count == 0 ? 0 : (int)Math.Round(x.Value * 100.0 / entries.Count)))],
            byType);

        // I nomi esterni che fermano le partenze: indecidibili o librerie.
        List<ExternalBlock> Blocks(bool unresolved)
            => [.. blocked.Where(x => unresolvedNodes.Contains(x.Key) == unresolved)
                          .OrderByDescending(x => x.Value).ThenBy(x => g.Nodes[x.Key].Name, StringComparer.Ordinal)
                          .Take(top).Select(x => new ExternalBlock(g.Nodes[x.Key].Name, x.Value))];
    }

    /// <summary>
    /// Bersagli non raggiunti dalle radici di elaborazione, per causa: senza
    /// chiamanti, avviati da altre pagine, da un esterno, da codice non
    /// chiamato, o solo dentro un ciclo. Con conteggi per cartella e campioni.
    /// </summary>
    public static UnreachedCode UnreachedByCause(Graph g,
        IReadOnlyCollection<(string Id, string Kind, string Name, string Path)> symbols,
        string? fromPrefix, string toPrefix, string? onlyCause, int sample, string seed, int top)
    {
        symbols = OnePerNode(symbols, toPrefix, fromPrefix);
        var (kind, roots) = Entries(g, symbols, fromPrefix);
        var (_, reached, _) = Visit(roots,
            n => g.OutOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Target, int.MaxValue);
        var targets = symbols.Where(s => TargetKinds.Contains(s.Kind) && Under(s.Path, toPrefix)).ToList();

        (string Cause, string? Caller, string? Root, string? RootKind) Why(string id)
        {
            var callers = g.InOf(id).Where(e => Flow.Contains(e.Relation)).ToList();
            if (callers.Count == 0)
                return (CauseNoCallers, null, null, null);
            // Le cime della catena a ritroso: nodi senza chiamanti di flusso.
            var (_, up, _) = Visit([id],
                n => g.InOf(n).Where(e => Flow.Contains(e.Relation)), e => e.Source, int.MaxValue);
            var tops = up.Keys.Where(n => n != id
                && !g.InOf(n).Any(e => Flow.Contains(e.Relation)))
                .OrderBy(n => up[n]).ThenBy(n => g.Nodes[n].Name, StringComparer.Ordinal).ToList();
            // The caller is the alphabetically first caller name, so repeated runs give the same
            // example.
            var caller = callers.OrderBy(e => e.SourceName, StringComparer.Ordinal).First().SourceName;
            var entry = tops.FirstOrDefault(n => g.Nodes[n].Kind is "control" or "module");
            if (entry is not null)
                return (CauseOtherEntries, caller, g.Nodes[entry].Name, g.Nodes[entry].Kind);
            var external = tops.FirstOrDefault(n => g.Nodes[n].Kind == "external");
            if (external is not null)
                return (CauseExternalRoot, caller, g.Nodes[external].Name, "external");
            return tops.Count > 0
                ? (CauseUncalledCode, caller, g.Nodes[tops[0]].Name, g.Nodes[tops[0]].Kind)
                : (CauseCycle, caller, null, null);
        }

        var unreached = targets.Where(t => !reached.ContainsKey(t.Id))
            .Select(t => (Target: t, Why: Why(t.Id))).ToList();

        // La cartella sotto il prefisso, primo livello.
        static string Folder(string path, string? prefix)
        {
            if (prefix is not null && path.StartsWith(prefix, StringComparison.Ordinal)) path = path[prefix.Length..];
            var i = path.IndexOf('/');
            return (prefix ?? string.Empty) + (i < 0 ? string.Empty : path[..i]);
        }

        var byCause = Causes.ToDictionary(c => c, c => unreached.Count(u => u.Why.Cause == c), StringComparer.Ordinal);
        // Only causes that occur get an entry here, whereas byCause lists every cause, zeros
        // included.
        var byCauseAndKind = Causes.Where(c => byCause[c] > 0)
            .ToDictionary(c => c, c => unreached.Where(u => u.Why.Cause == c).GroupBy(u => u.Target.Kind)
                .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal), StringComparer.Ordinal);
        // Folders with the most unreached targets come first.
        var folders = targets.GroupBy(t => Folder(t.Path, toPrefix), StringComparer.Ordinal)
            .Select(x => new FolderReach(x.Key, x.Count(), x.Count(t => reached.ContainsKey(t.Id))))
            .OrderByDescending(f => f.Targets - f.Reached).ThenBy(f => f.Folder, StringComparer.Ordinal).ToList();

        var samples = new Dictionary<string, List<UnreachedSample>>(StringComparer.Ordinal);
        foreach (var c in Causes.Where(c => onlyCause == null || c == onlyCause))
        {
            var picked = Sample(unreached.Where(u => u.Why.Cause == c), u => u.Target.Id, sample, seed);
            if (picked.Count > 0)
                samples[c] = [.. picked.Select(u => new UnreachedSample(
                    u.Target.Name, u.Target.Kind, u.Target.Path, c,
                    u.Why.Caller, u.Why.Root, u.Why.RootKind))];
        }

        return new UnreachedCode(
            kind, roots.Count, targets.Count, targets.Count - unreached.Count, unreached.Count,
            byCause,
            byCauseAndKind,
            folders.Count,
            [.. folders.Take(top)],
            samples);
    }

    public sealed record EntrySample(
        string Symbol, string Kind, string Path, string Outcome,
        int Tables, int ExternalStops, int LeafStops, List<CodeNavStep>? Chain);
    public sealed record ExternalBlock(string Symbol, int Entries);
    public sealed record TableShare(string Table, int Entries, int Percent);
    public sealed record EntriesToData(
        string Unit, int Total, Dictionary<string, int> ByOutcome,
        int UnresolvedNames, List<ExternalBlock> TopUnresolvedNames,
        int LibraryStops, List<ExternalBlock> TopLibraryStops,
        Dictionary<string, List<EntrySample>> Samples,
        int Tables = 0, List<TableShare>? TopTables = null,
        Dictionary<string, int>? ByFileType = null);

    public sealed record UnreachedSample(
        string Symbol, string Kind, string Path, string Cause,
        string? ExampleCaller, string? ExampleRoot, string? ExampleRootKind);

    public sealed record FolderReach(string Folder, int Targets, int Reached);

    public sealed record UnreachedCode(
        string EntriesKind, int EntryCount, int Targets, int Reached, int Unreached,
        Dictionary<string, int> ByCause,
        Dictionary<string, Dictionary<string, int>> ByCauseAndKind,
        int FolderCount, List<FolderReach> Folders,
        Dictionary<string, List<UnreachedSample>> Samples);
}
