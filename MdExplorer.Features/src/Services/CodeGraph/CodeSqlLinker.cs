namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Collegamento tra il codice e il database, dalla parte del codice: gli archi che
/// portano la forma grezza <c>sql:KIND:NOME</c> si puntano sul simbolo del database con
/// quel nome; se non c'e', restano su un external STABILE, cosi' un reindex successivo
/// li aggancia quando il ddl lo dichiara, senza ritoccare il sorgente.
/// </summary>
public static class CodeSqlLinker
{
    /// <summary>Prefisso della forma grezza scritta sugli archi.</summary>
    public const string WrittenPrefix = "sql:";

    /// <summary>Id stabile e ancora da risolvere, uguale su ogni macchina.</summary>
    public static string ExternalId(string kind, string name)
        => RoslynCSharpExtractor.StableId("sql", "external", kind + ":" + name.ToUpperInvariant());

    /// <summary>Tipo di un external prodotto da qui, null su ogni altro simbolo.</summary>
    public static string? KindOf(ScriptSymbol? external)
    {
        if (external?.Kind != "external" || external.Language != "sql"
            || string.IsNullOrEmpty(external.QualifiedName)) return null;
        // An external is recognised by recomputing its id for each kind. Any other id, even on an
        // sql external, gives null.
        foreach (var kind in new[] { "table", "symbol" })
            if (external.Id == ExternalId(kind, external.QualifiedName)) return kind;
        return null;
    }

    /// <summary>Qualcosa di SQL nello script: serve la sorgente ddl per aggiornare il collegamento.</summary>
    public static bool Touches(CodeScript script)
    {
        if (script.Edges.Any(e => e.Written?.StartsWith(WrittenPrefix, StringComparison.Ordinal) == true))
            return true;
        return script.Symbols.Any(s => KindOf(s) != null);
    }

    /// <summary>
    /// Le chiavi per cui un simbolo del database e' cercabile: il nome cosi' com'e' e
    /// la coda dopo l'ultimo ':' del qname.
    /// </summary>
    public static IEnumerable<string> KeysOf(CodeOwnerMember symbol)
    {
        if (!string.IsNullOrWhiteSpace(symbol.MemberName)) yield return symbol.MemberName!;
        var qn = symbol.MemberQualifiedName ?? string.Empty;
        // With no ':' LastIndexOf is -1, so the whole qname is the tail. It may repeat MemberName.
        var tail = qn[(qn.LastIndexOf(':') + 1)..];
        if (!string.IsNullOrWhiteSpace(tail)) yield return tail;
    }

    /// <summary>La tabella senza lo schema (<c>dbo.TABELLA</c> → <c>TABELLA</c>), null se non c'e' schema.</summary>
    public static string? WithoutSchema(string name)
    {
        var n = (name ?? string.Empty).Trim();
        var dot = n.IndexOf('.');
        // A leading or trailing dot means no schema. Only the first dot splits, so "a.b.c" gives
        // "b.c".
        return dot > 0 && dot < n.Length - 1 ? n[(dot + 1)..] : null;
    }

    /// <summary>Kind + nome dalla forma grezza, <c>null</c> su tutto il resto.</summary>
    public static (string? Kind, string? Name) ParseWritten(string? written)
    {
        if (written == null || !written.StartsWith(WrittenPrefix, StringComparison.Ordinal)) return (null, null);
        var body = written[WrittenPrefix.Length..];
        var colon = body.IndexOf(':');
        // "sql:table:dbo.X" gives ("table", "dbo.X"). The kind must be non-empty, and the name can
        // be empty.
        return colon > 0 ? (body[..colon], body[(colon + 1)..]) : (null, null);
    }

    /// <summary>
    /// Il risolutore: nome → id del simbolo del database, o null se manca o e' ambiguo.
    /// Un nome con schema che non si trova si riprova senza schema.
    /// </summary>
    public static Func<string, string?> Resolver(IEnumerable<CodeOwnerMember> databaseSymbols)
    {
        // Name lookup ignores case. Each name maps member id to parent kind, so the same symbol
        // added twice under one key stays one candidate.
        var index = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in databaseSymbols)
        {
            void Add(string? key)
            {
                if (string.IsNullOrWhiteSpace(key) || s.MemberId == null) return;
                if (!index.TryGetValue(key, out var byKind)) index[key] = byKind = new(StringComparer.Ordinal);
                byKind[s.MemberId] = s.ParentKind!;   // kind del genitore
            }
            Add(s.MemberName);
            var qn = s.MemberQualifiedName ?? string.Empty;
            Add(qn[(qn.LastIndexOf(':') + 1)..]);
        }
        return name =>
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var trimmed = name.Trim();
            // An exact hit considers every candidate, whatever its parent kind.
            if (index.ContainsKey(trimmed)) return Pick(trimmed, false);
            var dot = trimmed.IndexOf('.');                       // dbo.ORDERS → ORDERS
            if (dot <= 0 || dot >= trimmed.Length - 1) return null;
            var standalone = trimmed[(dot + 1)..];
            // After dropping the schema, a name with no further dot only matches candidates whose
            // parent is a module. For example, "dbo.ORDERS" looks for module members named ORDERS,
            // while "a.b.c" tries "b.c" unrestricted.
            return Pick(standalone, !standalone.Contains('.'));

            // Un solo candidato, dopo aver preferito le implementazioni; altrimenti null.
            string? Pick(string key, bool standaloneOnly)
            {
                if (!index.TryGetValue(key, out var candidates)) return null;
                var preferred = CodeOwnerMember.PreferImplementations(
                    standaloneOnly ? candidates.Where(c => c.Value == "module").ToList() : candidates.ToList(),
                    c => c.Value);
                // Zero candidates or several remaining ones both give null, so an ambiguous name
                // is never linked.
                return preferred.Count == 1 ? preferred[0].Key : null;
            }
        };
    }

    /// <summary>
    /// Ogni arco che porta <c>sql:kind:nome</c> — o che punta a un external prodotto da qui —
    /// cerca il simbolo con quel nome fra quelli del database; se lo trova ci punta, se no
    /// resta su un external stabile. Gli archi doppi si scartano e gli external SQL rimasti
    /// senza archi si tolgono. Restituisce quanti archi hanno cambiato punta.
    /// </summary>
    public static int Relink(CodeScript script, Func<string, string?> resolve)
    {
        var symbols = new Dictionary<string, ScriptSymbol>(StringComparer.Ordinal);
        // With duplicate ids the first symbol wins.
        foreach (var s in script.Symbols.Where(s => s.Id != null)) symbols.TryAdd(s.Id!, s);

        var relinked = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var edges = new List<ScriptEdge>();
        foreach (var e in script.Edges)
        {
            var (kind, name) = ParseWritten(e.Written);
            // Senza forma grezza, il kind e il nome si recuperano dall'external su cui
            // l'arco punta gia'.
            if (kind == null && e.TargetId != null && symbols.TryGetValue(e.TargetId, out var onBridge))
            {
                var inferred = KindOf(onBridge);
                if (inferred != null) { kind = inferred; name = onBridge.QualifiedName; }
            }
            if (kind != null)
            {
                var matched = resolve(name!);
                // The external id depends only on kind and upper-cased name, so repeated runs keep
                // the same target and do not count a change.
                var id = matched ?? ExternalId(kind, name!);
                if (matched == null && !symbols.ContainsKey(id))
                {
                    var ext = new ScriptSymbol
                    {
                        Id = id, Kind = "external", Name = name!.Split('.').Last(),
                        QualifiedName = name, Language = "sql"
                    };
                    symbols[id] = ext;
                    script.Symbols.Add(ext);
                }
                if (id != e.TargetId) relinked++;
                e.TargetId = id;
                // The written form stays only on resolved edges. On an external it is cleared
                // because KindOf recovers it from the id.
                e.Written = matched == null ? null : WrittenPrefix + kind + ":" + name;
            }
            // Retargeting can make two edges identical. The key includes the line, and the first
            // edge is kept.
            if (seen.Add($"{e.SourceId}|{e.Relation}|{e.TargetId}|{e.Line}")) edges.Add(e);
        }
        // When nothing changed, the script's edges are left as they were, duplicates included.
        if (relinked == 0) return 0;

        script.Edges.Clear();
        script.Edges.AddRange(edges);

        // Gli external SQL rimasti senza archi dopo il nuovo puntamento si tolgono.
        var targeted = new HashSet<string>(script.Edges.Select(t => t.TargetId).Where(t => t != null)!, StringComparer.Ordinal);
        // This removes every untargeted sql external, not only those created here.
        script.Symbols.RemoveAll(s => s.Kind == "external" && s.Language == "sql"
                                      && !targeted.Contains(s.Id!));
        return relinked;
    }
}
