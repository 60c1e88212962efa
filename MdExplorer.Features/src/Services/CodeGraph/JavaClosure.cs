using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Chiusura cross-file per Java. Ogni legame nomina un tipo o un metodo; la scoperta parte dai semi:
///   1. semi → file interi da discendere, entro il budget di file, righe e profondità;
///   2. contratto = metodo di un'interfaccia toccato durante la discesa;
///   3. candidati = tipi che implementano o estendono il tipo del contratto;
///   4. decisione deterministica: candidato unico, oppure unico tra quelli istanziati
///      ({@code new}) nei file in chiusura; altrimenti la decisione resta all'agente;
///   5. decisa una scelta, si scende nel candidato (tipo + metodo del contratto);
///   6. round successivo: i nuovi legami sono tipi e metodi → automaticamente in chiusura.
/// </summary>
public sealed class JavaClosure
{
    private readonly ICodeExtractor _extractor;
    private readonly ICodeWorkspace _ws;

    public JavaClosure(ICodeExtractor javaExtractor, ICodeWorkspace workspace)
    {
        _extractor = javaExtractor;
        _ws = workspace;
    }

    /// <summary>Stato di un file in chiusura.</summary>
    private sealed class State
    {
        public CodeClosureFile Node;
        public string Text;
        public CodeScript Script;
        public Dictionary<string, ScriptSymbol> ById;
        public HashSet<string> Followed = new(StringComparer.Ordinal);
    }

    /// <summary>Sorgenti già lette, per percorso.</summary>
    private sealed class Texts(Dictionary<string, string> texts) : ICodeSources
    {
        /// <summary>
        /// Throws for any path not already loaded, so the joint extraction reads only in-memory
        /// texts.
        /// </summary>
        public string Read(CodeSourceFile file) =>
            texts.TryGetValue(file.LogicalPath, out var t) ? t : throw new InvalidOperationException(file.LogicalPath);
        public bool Exists(CodeSourceFile file) => texts.ContainsKey(file.LogicalPath);
    }

    /// <summary>Estrazione di UN file nuovo: il testo viene dato, non letto.</summary>
    private sealed class OneText(string path, string text) : ICodeSources
    {
        public string Read(CodeSourceFile file) => file.LogicalPath == path ? text : throw new InvalidOperationException(file.LogicalPath);
        public bool Exists(CodeSourceFile file) => file.LogicalPath == path;
    }

    public const int MaxRounds = 5;

    public CodeClosure Compute(CodeClosureRequest request)
    {
        var result = new CodeClosure();
        var javaFiles = _ws.Files().Where(p => p.EndsWith(".java", StringComparison.OrdinalIgnoreCase)).ToList();
        var states = new Dictionary<string, State>(StringComparer.Ordinal);   // path → stato
        var misses = new Dictionary<string, CodeClosureMiss>(StringComparer.Ordinal);
        var work = new Queue<(string Path, string TypeFqn, bool Whole, int Depth, string From, string Written)>();
        var pendingMethods = new List<(string Fqn, string Name, int Arity, string Written, string From, int Depth)>();
        var typeOf = new Dictionary<string, (string Path, string SymbolId)>(StringComparer.Ordinal); // FQN → file/simbolo

        // Seeds are taken whole at depth 0 and drained before any contract work.
        foreach (var seed in request.Seeds)
            work.Enqueue((seed, null, true, 0, null, null));

        Dictionary<string, State> owners = null;
        var contracts = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);   // contratto → (file → id implementazione)
        var decided = new Dictionary<string, CodeClosureImplementations>(StringComparer.Ordinal);
        var implementorsCache = new Dictionary<string, List<(string Path, string Type)>>(StringComparer.Ordinal);
        List<(string Path, string Written)> heritage = null;
        var createdByFile = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        SolvePending();

        // ─── discesa ────────────────────────────────────────────────────────────────────────────────
        State EnsureSymbolFile(string path, int depth, string from, string written)
        {
            // A file already loaded is returned without depth or budget checks.
            if (states.TryGetValue(path, out var existing)) return existing;
            if (request.Pruned.Contains(path)) { AddMiss("pruned", written, from, [path]); return null; }
            // A null MaxDepth means no depth limit.
            if (request.MaxDepth is { } md && depth > md)
            {
                if (!result.DepthCut.Contains(path)) result.DepthCut.Add(path);
                AddMiss("depth", path, from, [path]);
                return null;
            }
            var text = _ws.Read(path);
            // Line count is newlines plus one, so "a\nb\n" counts 3.
            var lineCount = text.Count(c => c == '\n') + 1;
            // A file is accepted only if both the file and line totals stay within MaxFiles and
            // MaxLines after adding it.
            if (result.Files.Count + 1 > request.MaxFiles || result.Lines + lineCount > request.MaxLines)
            { result.BudgetReached = true; AddMiss("frontier", written, from, [path]); return null; }
            var src = _ws.Source(path);
            // This extraction sees this file alone; references into other files stay external
            // until the joint round.
            var ex = _extractor.Extract(new CodeExtractionRequest { ProjectPath = "", AllFiles = [src], FilesToEmit = [src], Sources = new OneText(path, text) });
            var script = ex.Scripts.Single().Script;
            var st = new State { Text = text, Script = script, ById = script.Symbols.Where(s => s.Id != null)
                .GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal),
                Node = new CodeClosureFile { Path = path, Depth = depth, From = from, Written = written, Lines = lineCount } };
            states[path] = st;
            // TryAdd lets the first file that declares a type keep its FQN.
            foreach (var t in script.Symbols.Where(CodeCrossLinker.IsJavaType))
                typeOf.TryAdd(t.QualifiedName, (path, t.Id));
            result.Files.Add(st.Node);
            return st;
        }

        // Implementazioni di un'interfaccia/classe astratta: file che {@code implements}/{@code extends}
        // quel tipo, confermati dagli archi estratti sul FQN del contratto.
        List<(string Path, string Type)> Implementors(string contractType)
        {
            if (implementorsCache.TryGetValue(contractType, out var cached)) return cached;
            heritage ??= _ws.Grep(new Regex(@"\b(implements|extends)\b"), [".java"]).Select(h => (h.File, h.Text)).ToList();
            // For "a.b.Repo" this gives "Repo"; a name without a dot is used whole.
            var simple = contractType[(contractType.LastIndexOf('.') + 1)..];
            // The text match on the simple name is only a prefilter; the edge check below rejects
            // same-named types from another package.
            var pattern = new Regex(@"\b(implements|extends)\b[^{]*\b" + Regex.Escape(simple) + @"\b");
            var list = new List<(string, string)>();
            foreach (var file in heritage.Where(h => pattern.IsMatch(h.Written)).Select(h => h.Path).Distinct())
            {
                string text;
                // A file that cannot be read is skipped, not reported.
                try { text = states.TryGetValue(file, out var loaded) ? loaded.Text : _ws.Read(file); }
                catch (Exception) { continue; }
                var src = _ws.Source(file);
                var ex = _extractor.Extract(new CodeExtractionRequest { ProjectPath = "", AllFiles = [src], FilesToEmit = [src], Sources = new OneText(file, text) });
                var script = ex.Scripts.FirstOrDefault().Script;
                if (script == null) continue;
                var ids = script.Symbols.Where(x => x.Id != null).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                foreach (var e in script.Edges.Where(e => e.Relation is "inherits" or "implements"))
                {
                    if (!ids.TryGetValue(e.TargetId ?? "", out var target)) continue;
                    if (target.QualifiedName != contractType) continue;   // FQN: niente cross-package
                    if (!ids.TryGetValue(e.SourceId ?? "", out var type) || !CodeCrossLinker.IsJavaType(type)) continue;
                    list.Add((file, type.QualifiedName));
                }
            }
            // Empty results are cached too, so each contract type is grepped and extracted at most
            // once.
            return implementorsCache[contractType] = list;
        }

        // Tipi che si istanziano nei file in chiusura: chiamate {@code new X(...)}. La vicinanza stretta alla
        // parola {@code new} evita le identificazioni miste: in {@code array.get(i)} non c'è {@code new}.
        HashSet<string> InstantiatedTypes()
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (path, st) in states)
            {
                if (!createdByFile.TryGetValue(path, out var names))
                    createdByFile[path] = names = [.. Regex.Matches(st.Text, @"\bnew\s+([A-Z]\w*)\s*[(<]").Select(m => m.Groups[1].Value)];
                result.UnionWith(names);
            }
            return result;
        }

        // Contratti: ogni metodo di interfaccia raggiunto in {@link Follow}. Per ciascuno si cercano i
        // candidati e, se la scelta è decisa (o inclusa dalla richiesta), si scende nel candidato.
        void RecomputeContracts()
        {
            foreach (var name in contracts.Keys.ToList())
            {
                // A key without a type part before the last dot is skipped.
                var last = name.LastIndexOf('.');
                if (last <= 0) continue;
                var type = name[..last];
                var method = name[(last + 1)..];
                // The decision record persists across rounds, so Followed remembers which
                // candidates have been descended.
                var d = decided.TryGetValue(name, out var existing) ? existing : decided[name] = new CodeClosureImplementations { Contract = name };
                var byFile = contracts[name];
                var impls = Implementors(type);
                var candidates = byFile.Keys
                    .Concat(impls.Select(static i => i.Path)).Distinct(StringComparer.Ordinal)
                    .OrderBy(p => p, StringComparer.Ordinal).ToList();
                var instantiated = InstantiatedTypes();
                // Instantiation is matched against the candidate's file name, not its type name:
                // "src/a/FooImpl.java" counts as created only if some file does new FooImpl(.
                var created = candidates.Where(p => instantiated.Contains(System.IO.Path.GetFileNameWithoutExtension(p))).ToList();
                // Instantiated candidates come first, and each group stays in ordinal path order.
                d.Candidates.Clear(); d.Candidates.AddRange(created.Concat(candidates.Except(created)));
                d.Created.Clear(); d.Created.AddRange(created);
                // Exactly one candidate gives "unique". Several candidates but exactly one
                // instantiated gives "created". Anything else leaves Reason null, and only
                // request.Included can pick a file.
                d.Reason = candidates.Count == 1 ? "unique" : created.Count == 1 ? "created" : null;
                d.Auto = d.Reason != null;
                // legame giusto: si scende nel candidato unico, o in quello istanziato
                var auto = d.Reason == "unique" ? candidates : d.Reason == "created" ? created : [];
                // d.Followed keeps a candidate from being descended twice across rounds; Included
                // paths are followed even when no automatic decision exists.
                foreach (var path in candidates.Where(p => (auto.Contains(p) || request.Included.Contains(p)) && !d.Followed.Contains(p)).ToList())
                {
                    d.Followed.Add(path);
                    // file vivo: il legame si segue seguendo la riga del contratto, subito
                    if (byFile.TryGetValue(path, out var id) && states.TryGetValue(path, out var st)) { Follow(st, id); continue; }
                    // nessun legame: tipo implementante + il metodo del contratto
                    var impl = impls.FirstOrDefault(i => i.Path == path);
                    // Descent into an implementor always starts at depth 1, and arity -1 pulls in
                    // every overload of the contract method.
                    if (impl.Type != null) { work.Enqueue((path, impl.Type, false, 1, "impl:" + name, "impl:" + name)); pendingMethods.Add((impl.Type, method, -1, "method:" + impl.Type + "." + method, "impl:" + name, 1)); }
                }
            }
        }

        int funnel = 0;
        // Joint re-extraction runs for at most MaxRounds rounds and only once at least two files
        // are in closure.
        while (funnel++ < MaxRounds && result.Files.Count > 1)
        {
            // ri-estrazione di tutti i file in chiusura insieme
            var files = result.Files.Select(f => f.Path).ToList().Select(p => _ws.Source(p)).ToList();
            var ex = _extractor.Extract(new CodeExtractionRequest
            {
                ProjectPath = "",
                AllFiles = files,
                FilesToEmit = files,
                Sources = new Texts(states.ToDictionary(kv => kv.Key, kv => kv.Value.Text, StringComparer.Ordinal))
            });
            foreach (var (src, script) in ex.Scripts)
            {
                var st = states[src.LogicalPath];
                st.Script = script;
                st.ById = script.Symbols.Where(x => x.Id != null)
                    .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            }
            // proprietario di ogni simbolo: il file che lo dichiara
            owners = new Dictionary<string, State>(StringComparer.Ordinal);
            foreach (var st in states.Values)
                foreach (var s in st.Script.Symbols.Where(x => x.Id != null && x.Kind != "external"))
                    owners.TryAdd(s.Id, st);

            var (before, beforeCursor) = (result.Files.Count, states.Values.Sum(v => v.Followed.Count));
            // irrisolti e ambigui si ricalcolano a ogni round: i file nuovi possono risolverli
            foreach (var stale in misses.Where(kv => kv.Value.Kind is "unresolved" or "ambiguous").Select(kv => kv.Key).ToList())
                misses.Remove(stale);
            // si riseguono i simboli già seguiti contro le estrazioni nuove
            foreach (var st in states.Values.ToList())
                foreach (var id in st.Followed.ToList())
                    Follow(st, id, true);
            // Work from the rescan is drained before contracts are recomputed, and again after,
            // because contracts can enqueue implementors.
            SolvePending();
            RecomputeContracts();
            SolvePending();
            // The loop stops when a round loads no file and follows no new symbol.
            if (result.Files.Count == before && states.Values.Sum(v => v.Followed.Count) == beforeCursor) break;
        }

        // Only contracts with at least one candidate are reported.
        result.Implementations.AddRange(decided.Values.Where(d => d.Candidates.Count > 0).OrderBy(d => d.Contract, StringComparer.Ordinal));
        result.Misses.AddRange(misses.Values.OrderByDescending(m => m.Uses).ThenBy(m => m.Written, StringComparer.Ordinal));
        return result;

        // ─── spill: ogni legame di un simbolo si segue una volta, deterministicamente ────────────
        void Follow(State st, string symbolId, bool rescan = false)
        {
            var stack = new Stack<(string Id, bool Rescan)>();
            stack.Push((symbolId, rescan));
            while (stack.Count > 0)
            {
                var (id, again) = stack.Pop();
                // Followed.Add returns false for a seen id; rescan re-walks only the popped root,
                // since pushed children always carry false.
                if (id == null || (!st.Followed.Add(id) && !again)) continue;
                if (st.ById.TryGetValue(id, out var sym) && sym.Name != null && sym.Kind != "module")
                    st.Node.Symbols.Add(sym.Name);
                // The contract key is the interface FQN plus the method name, for example
                // "a.b.Repo.save"; RecomputeContracts splits it at the last dot.
                if (sym?.Kind == "method" && sym.ParentId != null && st.ById.TryGetValue(sym.ParentId, out var parent) && parent.Kind == "interface" && parent.QualifiedName != null)
                    contracts.TryAdd(parent.QualifiedName + "." + sym.Name, new Dictionary<string, string>(StringComparer.Ordinal));
                foreach (var e in st.Script.Edges.Where(e => e.SourceId == id && e.Relation is not ("contains" or "imports")))
                {
                    // impl:<Contratto.metodo>: la riga dice "questo si aggancia a questo contratto"
                    if (e.Written != null && e.Written.StartsWith("impl:", StringComparison.Ordinal))
                    {
                        var contract = e.Written["impl:".Length..];
                        if (owners != null && e.TargetId != null && owners.TryGetValue(e.TargetId, out var owner))
                        {
                            if (!contracts.TryGetValue(contract, out var byFile))
                                contracts[contract] = byFile = new Dictionary<string, string>(StringComparer.Ordinal);
                            byFile.TryAdd(owner.Node.Path, e.TargetId);
                        }
                        continue;
                    }

                    var target = e.TargetId != null && st.ById.TryGetValue(e.TargetId, out var t) ? t : null;
                    if (target == null)
                    {
                        // il bersaglio può vivere in un altro file già in chiusura
                        if (owners != null && e.TargetId != null && owners.TryGetValue(e.TargetId, out var owner) && owner != st)
                            Follow(owner, e.TargetId);
                        continue;
                    }
                    var site = $"{st.Node.Path}:{e.Line}";
                    // A symbol declared in this file is walked on the same stack; only cross-file
                    // targets recurse into another state.
                    if (target.Kind != "external") { stack.Push((target.Id, false)); continue; }
                    if (target.QualifiedName == null) continue;
                    if (e.Relation == "calls")
                    {
                        var arities = CodeCrossLinker.ParseArities(e.Written);
                        var last = target.QualifiedName.LastIndexOf('.');
                        // A "?." prefix marks an unknown receiver type, and a name without a dot
                        // has no owner type; both become misses.
                        if (last <= 0 || target.QualifiedName.StartsWith("?.", StringComparison.Ordinal)) { AddMiss("unresolved", "method:" + target.QualifiedName, site, null); continue; }
                        var owner = target.QualifiedName[..last];
                        var name = target.QualifiedName[(last + 1)..];
                        var path = ResolveType(owner, "type:" + owner, site);
                        if (path == null) continue;
                        work.Enqueue((path, owner, false, st.Node.Depth + 1, site, "type:" + owner));
                        // Without parsed arities there is one lookup with -1, meaning any arity;
                        // otherwise one pending entry is added per arity.
                        IReadOnlyList<(int Argc, int Min)> candidates = arities.Count > 0 ? arities : [(-1, 0)];
                        foreach (var (argc, amin) in candidates)
                            pendingMethods.Add((owner, name, argc, "method:" + target.QualifiedName + "/" + argc, site, st.Node.Depth + 1));
                        continue;
                    }
                    var file = ResolveType(target.QualifiedName, "type:" + target.QualifiedName, site);
                    if (file != null) work.Enqueue((file, target.QualifiedName, false, st.Node.Depth + 1, site, "type:" + target.QualifiedName));
                }
            }
        }

        // Risolve un tipo tramite le classi note: il FQN esatto, poi il percorso dei suoi prefissi
        // di package come file .java.
        string ResolveType(string fqn, string written, string from)
        {
            if (typeOf.TryGetValue(fqn, out var known)) return known.Path;
            var parts = fqn.Split('.');
            // Each step drops the last segment, so "com.acme.Outer.Inner" tries
            // com/acme/Outer/Inner.java, then com/acme/Outer.java, then com/acme.java.
            for (var n = parts.Length; n >= 2; n--)
            {
                var suffix = string.Join("/", parts.Take(n)) + ".java";
                // Matching the whole path or a part after "/" keeps "xcom/acme/Outer.java" from
                // matching.
                var hits = javaFiles.Where(p => p == suffix || p.EndsWith("/" + suffix, StringComparison.Ordinal)).ToList();
                if (hits.Count == 1) return hits[0];
                // The first segment count with several hits stops the search as ambiguous; shorter
                // prefixes are not tried.
                if (hits.Count > 1) { AddMiss("ambiguous", written, from, hits); return null; }
            }
            AddMiss("unresolved", written, from, null);
            return null;
        }

        // Scarica la coda di lavoro e risolve i metodi in attesa per nome e per arità (l'arità dice
        // che il file è quello giusto); la scelta contro il contratto resta all'agente.
        void SolvePending()
        {
            while (work.Count > 0 || pendingMethods.Count > 0)
            {
                while (work.Count > 0)
                {
                    var (path, typeFqn, whole, depth, from, written) = work.Dequeue();
                    var st = EnsureSymbolFile(path, depth, from, written);
                    if (st is null) continue;
                    // A file first loaded for one type becomes whole if it is later seeded; a
                    // repeated whole request adds nothing.
                    if (whole && !st.Node.Whole)
                    {
                        st.Node.Whole = true; // seme → tutto il file
                        foreach (var s in st.Script.Symbols.Where(x => x.Kind != "external").ToList())
                            Follow(st, s.Id);
                    }
                    else if (typeFqn != null)
                    {
                        var t = st.Script.Symbols.FirstOrDefault(s => CodeCrossLinker.IsJavaType(s) && s.QualifiedName == typeFqn);
                        if (t == null) { AddMiss("unresolved", written, from, [path]); continue; }
                        // semi di tipo: dichiarazione + costruttori e campi
                        Follow(st, t.Id);
                        foreach (var m in st.Script.Symbols.Where(s => s.ParentId == t.Id && (s.Kind == "constructor" || s.Kind == "field")))
                            Follow(st, m.Id);
                    }
                }
                if (pendingMethods.Count == 0) break;
                var batch = pendingMethods.ToList();
                pendingMethods.Clear();
                var solved = false;
                foreach (var (fqn, name, argc, written, from, depth) in batch)
                {
                    var found = FindMethod(fqn, name, argc, states, typeOf, out var waiting);
                    if (found.Count > 0)
                    {
                        solved = true;
                        foreach (var (path, id) in found) Follow(states[path], id);
                    }
                    else if (waiting) pendingMethods.Add((fqn, name, argc, written, from, depth));
                    else AddMiss("unresolved", written, from, null);
                }
                // nessun progresso: resta solo l'attesa — senza avanzamento quel giro è finito
                if (!solved && work.Count == 0) break;
            }
            // Methods still waiting after the loop are reported as unresolved.
            foreach (var (fqn, name, _, written, from, _) in pendingMethods)
                AddMiss("unresolved", written, from, null);
            pendingMethods.Clear();
        }

        void AddMiss(string kind, string written, string from, IReadOnlyList<string> candidates = null)
        {
            // Misses group by kind and written text. Uses counts every report, From keeps at most
            // 5 distinct sites, and Candidates keeps the first report's list.
            var key = kind + "|" + written;
            if (!misses.TryGetValue(key, out var m))
                misses[key] = m = new CodeClosureMiss { Kind = kind, Written = written, Candidates = candidates ?? [] };
            m.Uses++;
            if (from != null && m.From.Count < 5 && !m.From.Contains(from)) m.From.Add(from);
        }
    }

    /// <summary>
    /// Risolve un metodo per nome e arità risalendo i supertipi dichiarati (extends/implements).
    /// {@code waiting} = un tipo della catena non è ancora in chiusura.
    /// </summary>
    private static List<(string Path, string SymbolId)> FindMethod(string fqn, string name, int argc,
        Dictionary<string, State> states,
        Dictionary<string, (string Path, string SymbolId)> typeOf, out bool waiting)
    {
        waiting = false;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>();
        queue.Enqueue(fqn);
        while (queue.Count > 0)
        {
            var type = queue.Dequeue();
            if (!visited.Add(type)) continue;
            // A supertype not yet in closure only sets waiting; the search still continues through
            // the other declared supertypes.
            if (!typeOf.TryGetValue(type, out var at) || !states.TryGetValue(at.Path, out var st))
            { waiting = true; continue; }
            var candidates = st.Script.Symbols.Where(s => s.Kind == "method" && s.ParentId == at.SymbolId && s.Name == name).ToList();
            if (candidates.Count > 0)
            {
                // arità = numero di parametri estratti per simbolo (nessun parametro = 0)
                var arity = st.Script.Parameters.GroupBy(p => p.SymbolId)
                    .ToDictionary(g => g.Key ?? "", g => g.Count(), StringComparer.Ordinal);
                // {@code argc} -1 = chiamante senza numero di argomenti: tutti i candidati
                var match = argc < 0
                    ? candidates
                    : candidates.Where(m => arity.GetValueOrDefault(m.Id) is var k && (k == argc || ((m.Signature?.Contains("...") ?? false) && argc >= k - 1))).ToList();
                // A method found further up the chain clears waiting set by an earlier missing
                // supertype, so the nearest declaring type wins.
                waiting = false;
                // When no overload fits the arity, every method of that name is returned rather
                // than none.
                return (match.Count > 0 ? match : candidates).Select(m => (at.Path, m.Id)).ToList();
            }
            foreach (var e in st.Script.Edges.Where(e => e.SourceId == at.SymbolId && e.Relation is "inherits" or "implements"))
                if (st.ById.TryGetValue(e.TargetId ?? "", out var target) && target.QualifiedName != null) queue.Enqueue(target.QualifiedName);
        }
        return [];
    }
}
