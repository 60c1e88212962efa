using static MdExplorer.Features.Services.CodeGraph.DeclarativeLanguage;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Collega il grafo di codice alle query dei cataloghi XML esposte come simboli.
/// Le regole di caricamento dichiarative dicono quale metodo carica una query e
/// in quale argomento stanno nome, gruppo, file e frammenti; ogni punto d'uso
/// risolto produce uno <see cref="ScriptEdge"/> tra il chiamante e il nodo della
/// query, con <c>relation = dispatches</c>. Le invocazioni che non trovano
/// nessuna query restano registrate come <see cref="Miss"/>, mai inventate.
/// </summary>
public static class XmlCatalogLinker
{
    /// <summary>
    /// Una query del sorgente del catalogo, con la chiave con cui le regole di
    /// caricamento la chiamano.
    /// </summary>
    /// <param name="Id">L'id del nodo query.</param>
    /// <param name="Path">Il percorso del catalogo che la contiene.</param>
    /// <param name="Group">Il gruppo della query, o null se fuori gruppo.</param>
    /// <param name="Query">Il nome della query.</param>
    /// <param name="Fragment">Il frammento per una query frammentata, altrimenti null.</param>
    public sealed record Entry(string Id, string Path, string Group, string Query, string Fragment);

    /// <summary>
    /// Il frammento di una invocazione non risolvibile (nessuna query del catalogo a quella chiave): resta muta, mai inventata.
    /// </summary>
    public sealed record Miss(string Path, int Line, string Text);

    /// <summary>
    /// Estrae dai simboli XML del progetto le query del catalogo: il nome
    /// qualificato ha la forma <c>&lt;percorso&gt;:&lt;chiave&gt;</c>, dove la
    /// chiave e' <c>gruppo.query</c>, <c>query</c> o, per i frammenti,
    /// <c>[gruppo.]query.frammento</c>; un eventuale suffisso <c>@...</c> di
    /// ogni parte viene ignorato.
    /// </summary>
    public static System.Collections.Generic.List<Entry> Entries(
        System.Collections.Generic.IEnumerable<CodeOwnerMember> symbols)
    {
        var entries = new System.Collections.Generic.List<Entry>(
        );
        foreach (CodeOwnerMember symbol in symbols.Where(s =>
            s.MemberKind == "query" && s.MemberQualifiedName is not null))
        {
            var raw = symbol.MemberQualifiedName!;
            var separator = raw.LastIndexOf(':');
            // A name with no colon, or with the colon first (empty catalog path), is skipped.
            // LastIndexOf keeps colons inside the path, as in "C:/q.xml:orders.byId".
            if (separator <= 0)
            {
                continue;
            }

            var manifest = raw[..separator];
            var key = raw[(separator + 1)..].Split('.').Select(part =>
            {
                var mark = part.IndexOf('@');
                return mark < 0 ? part : part[..mark];
            }).ToList();
            // The parent kind and the number of parts together pick the shape. Under a "query"
            // parent, two parts mean query.fragment with no group. Any other combination is
            // dropped without a record.
            switch (symbol.ParentKind)
            {
                case "namespace" when key.Count == 2:
                    entries.Add(new Entry(
                        symbol.MemberId, manifest, key[0], key[1], null));
                    break;
                case "module" when key.Count == 1:
                    entries.Add(new Entry(
                        symbol.MemberId, manifest, null, key[0], null));
                    break;
                case "query" when key.Count == 3:
                    entries.Add(new Entry(symbol.MemberId, manifest, key[0], key[1], key[2]));
                    break;
                case "query" when key.Count == 2:
                    entries.Add(new Entry(symbol.MemberId, manifest, null, key[0], key[1]));
                    break;
            }
        }

        return entries;
    }

    /// <summary>
    /// Collega i punti d'uso dei metodi di caricamento alle query del catalogo.
    /// Un punto d'uso che corrisponde a piu' di una query produce spigoli su
    /// tutte, ognuno <c>ambiguous</c>; con una sola corrispondenza lo spigolo e'
    /// <c>inferred</c>.
    /// </summary>
    public static System.Collections.Generic.List<ScriptEdge> Link(
        System.Collections.Generic.IReadOnlyList<DeclarativeLanguage.XmlLoaderRule> loaders,
        System.Func<string, System.Collections.Generic.IReadOnlyList<CodeCallSiteView>> sitesOf,
        System.Collections.Generic.IReadOnlyList<Entry> entries,
        System.Collections.Generic.List<Miss> misses)
    {
        // Keyed by caller, target and line, so a site reached by several rules still yields one
        // edge.
        var edges = new System.Collections.Generic.Dictionary<string, ScriptEdge>(
        System.StringComparer.Ordinal);
        foreach (var rule in loaders)
        {
            foreach (var site in sitesOf(rule.Method))
            {
                // The receiver match is a case-insensitive suffix match. A site with no receiver
                // passes only when the rule's receiver is empty.
                if (rule.Receiver is not null
                    && !(site.Receiver ?? string.Empty).EndsWith(
                        rule.Receiver, System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (rule.Class is not null
                    && !IsClass(site.CalleeType, rule.Class))
                {
                    continue;
                }

                // Gives the trimmed argument at a position. It gives null when the rule has no
                // position, the argument is absent, or the argument is blank.
                string? read(int? position)
                    => position is int p
                    && site.Arguments.TryGetValue(p, out var text)
                    && !string.IsNullOrWhiteSpace(text)
                        ? text.Trim() : null;
                // A fixed NameValue wins over the argument. With no name the site is ignored and
                // not recorded as a miss.
                var name = rule.NameValue ?? read(rule.Name);
                if (name is null)
                {
                    continue;
                }

                var group = rule.GroupValue ?? read(rule.Group);
                // The file comes from the argument text first, then from the file name the site
                // resolved at the same position.
                var file = read(rule.File) ?? (rule.File is int fp
                    && site.FileNames.TryGetValue(fp, out var fileText)
                    && !string.IsNullOrWhiteSpace(fileText)
                    ? fileText.Trim() : null);
                // For example "sql\\orders.xml" becomes "orders.xml".
                if (file is not null)
                {
                    // del file si tiene solo il nome, senza cartelle.
                    file = file.Replace('\\', '/')
                        [(file.Replace('\\', '/').LastIndexOf('/') + 1)..];
                }

                // For example Load(file = "orders.xml", name = "byId"). Null parts are left out.
                var guard = rule.Method + "(" + string.Join(", ", new[]
                {
                    file is null ? null : "file = \"" + file + "\"",
                    group is null ? null : "group = \"" + group + "\"",
                    "name = \"" + name + "\"",
                }.Where(x => x is not null)) + ")";
                // Only non-fragment entries match here, and a null group or file widens the match.
                // The "/" prefix stops "orders.xml" from matching "myorders.xml".
                var matched = entries.Where(e =>
                    e.Fragment is null && e.Query == name
                    && (group is null || e.Group == group)
                    && (file is null
                        || e.Path.EndsWith("/" + file, System.StringComparison.OrdinalIgnoreCase)
                        || e.Path.Equals(file, System.StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (matched.Count == 0)
                {
                    // The miss records what was asked for, as "group.name" or just "name".
                    misses.Add(new Miss(
                        site.Path, site.Line, ((group is null ? "" : group + ".") + name)));
                    continue;
                }

                var unique = matched.Count == 1;
                // un invocante che porta dei frammenti ottiene uno spigolo per
                // frammento; senza frammenti noti vale quello di default della
                // regola, se c'e'.
                var fragments = rule.Fragments.Select(p => read(p))
                    .Where(f => f is not null).ToList();
                foreach (var entry in matched)
                {
                    // i frammenti della stessa query nello stesso catalogo
                    var related = entries.Where(e =>
                        e.Fragment is not null && e.Path == entry.Path
                        && e.Group == entry.Group && e.Query == entry.Query).ToList();
                    // Explicit fragments take precedence over the default. Each fragment not found
                    // becomes a miss, and the others are still linked.
                    if (fragments.Count > 0 || rule.DefaultFragment is not null)
                    {
                        foreach (var fragment in fragments.Count > 0
                            ? (System.Collections.Generic.List<string>)fragments
                            : [rule.DefaultFragment!])
                        {
                            var target = related.FirstOrDefault(e => e.Fragment == fragment);
                            if (target is null)
                            {
                                misses.Add(new Miss(
                                    site.Path, site.Line, ((entry.Group is null ? "" : entry.Group + ".") + entry.Query + "." + fragment)));
                                continue;
                            }

                            Emit(site, target.Id, unique ? "inferred" : "ambiguous", guard, ref edges);
                        }

                        continue;
                    }

                    // With no fragment requested, every fragment of the query is linked. An edge
                    // is "inferred" only with one matching query holding one fragment.
                    if (related.Count > 0)
                    {
                        foreach (var fragmentEntry in related)
                        {
                            Emit(site, fragmentEntry.Id, unique == true && related.Count == 1
                               ? "inferred" : "ambiguous", guard, ref edges);
                        }

                        continue;
                    }

                    Emit(site, entry.Id, unique ? "inferred" : "ambiguous", guard, ref edges);
                }
            }
        }

        // Sorting gives stable output whatever the dictionary order.
        return [.. edges.Values
            .OrderBy(e => e.Path, System.StringComparer.Ordinal)
            .ThenBy(e => e.Line)
            .ThenBy(e => e.SourceId, System.StringComparer.Ordinal)
            .ThenBy(e => e.TargetId, System.StringComparer.Ordinal)];
    }

    // il nome del tipo, con o senza namespace.
    private static bool IsClass(string? calleeType, string wanted)
        => calleeType is not null
            && (calleeType.Equals(wanted, System.StringComparison.OrdinalIgnoreCase)
                || calleeType.EndsWith(
                    "." + wanted, System.StringComparison.OrdinalIgnoreCase));

    // a parita' di chiave vince la confidenza piu' alta.
    private static int Rank(string confidence) => confidence switch
    {
        "extracted" => 2, "inferred" => 1, _ => 0,
    };

    private static void Emit(
        CodeCallSiteView site,
        string target,
        string confidence,
        string guard,
        ref System.Collections.Generic.Dictionary<string, ScriptEdge> edges)
    {
        // Because the line is in the key, two calls from the same caller on different lines stay
        // separate edges.
        var key = $"{site.CallerId}|{target}|{site.Line}";
        if (edges.TryGetValue(key, out var existing))
        {
            // Only a strictly higher rank replaces the existing edge. On a tie the first guard is
            // kept.
            if (Rank(confidence) > Rank(existing.Confidence))
            {
                existing.Confidence = confidence;
                existing.Line = site.Line;
                existing.Guard = guard;
            }
        }
        else
        {
            edges[key] = new ScriptEdge
            {
                SourceId = site.CallerId,
                TargetId = target,
                Relation = "dispatches",
                Confidence = confidence,
                Line = site.Line,
                Path = site.Path,
                Guard = guard,
            };
        }
    }
}
