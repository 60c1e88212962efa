namespace MdExplorer.Features.Services.CodeGraph;

using System.Diagnostics;
using System.IO;

/// <summary>
/// Transitive closure for a DECLARATIVE language (.rpgle today): entry point = a PROGRAM, mirroring
/// <see cref="CodeClosure"/> + <see cref="TransitiveClosure"/> but for sources non compilabili. A
/// file imports what the unit's text WRITES (the raw <c>construct value</c>), not what compiles: these
/// languages have their own program-boundary mechanism and cannot compile in isolation.
///
/// Runs on ONE declarative language alone BY DESIGN — a language is only declarative when NOTHING
/// compiles, so one can NEVER close over C# (I5): the procedural closure's edges are compiler
/// references and C# crosses the compiler's own boundary on those, not ours.
///
/// The one substitution against the procedural closure: the written target is not a logical path, so
/// it resolves BY <b>BASENAME</b> while imposing nothing on the language's RESOLVER (I8). The dialect's
/// own resolution stays the linker's.
/// </summary>
public sealed class DeclarativeClosure
{
    private readonly DeclarativeLanguage _lang;
    private readonly DeclarativeLanguageExtractor _extractor;
    private readonly ICodeWorkspace _ws;
    private readonly Func<string, string> _norm;

    public DeclarativeClosure(DeclarativeLanguage lang, ICodeWorkspace workspace)
    {
        _lang = lang;
        _ws = workspace;
        _extractor = new DeclarativeLanguageExtractor(lang, 60000);
        _norm = lang.IgnoreCase ? n => n.ToUpperInvariant() : n => n;
    }

    public CodeClosure Compute(CodeClosureRequest request)
    {
        var closure = new CodeClosure();
        var resolved = _ws.Files().Where(p => _lang.Extensions.Contains(Path.GetExtension(p),
                StringComparer.OrdinalIgnoreCase)).ToList();
        var byName = resolved.GroupBy(p => _norm(CodeLinkIndex.LastSegment(p)))
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        // Memoizes reads, so each file is read from the workspace at most once, even when its
        // budget check fails and it is reached again later.
        string Text(string p) => texts.TryGetValue(p, out var t) ? t : texts[p] = _ws.Read(p);
        var index = DeclarationIndex.Build(_lang, _ws);

        var states = new Dictionary<string, State>(StringComparer.Ordinal);
        var misses = new Dictionary<string, CodeClosureMiss>(StringComparer.Ordinal);
        void Miss(string kind, string? written, string from,
            IReadOnlyList<string>? candidates = null)
        {
            // Misses are merged by kind and normalized written text. Each merged miss counts every
            // use but keeps at most 5 distinct origin sites.
            var key = kind + "|" + (written is null ? null : _norm(written));
            if (!misses.TryGetValue(key, out var miss))
                misses[key] = miss = new CodeClosureMiss { Kind = kind, Written = written,
                    Candidates = candidates ?? Array.Empty<string>() };
            miss.Uses++;
            if (from != null && miss.From.Count < 5 && !miss.From.Contains(from)) miss.From.Add(from);
        }

        var pendingCalls = new List<(string File, string Callable, string Written, string Site, int Depth)>();
        var work = new Queue<(string Path, bool Whole, string? Symbol, int Depth, string From, string Written)>();
        foreach (var seed in request.Seeds)
            work.Enqueue((seed, true, null, 0, null, null));

        // The work queue is drained first, then the deferred calls are resolved. Resolving them
        // can enqueue more files, so the loop ends only after a drain that leaves no pending
        // calls.
        while (true)
        {
            while (work.Count > 0)
            {
                var (path, wantWhole, symbol, depth, from, written) = work.Dequeue();
                if (request.Pruned.Contains(path)) { Miss("pruned", written, from, new[] { path }); continue; }

                if (!states.TryGetValue(path, out var st))
                {
                    // Depth is checked only before the first extraction. A file already in states
                    // is still expanded when reached again at a greater depth.
                    if (request.MaxDepth is { } cap && depth > cap)
                    { if (!closure.DepthCut.Contains(path)) closure.DepthCut.Add(path);
                      Miss("depth", path, from, new[] { path }); continue; }

                    var text = Text(path);
                    // Lines counts newline characters plus one: "a\nb" gives 2, and empty text
                    // gives 1.
                    var lines = text.Count(c => c == '\n') + 1;
                    // The budget is checked before extracting, so a file that would exceed it is
                    // never added. For example, with MaxFiles 10 and 10 files already present, the
                    // next new file is recorded as a frontier miss.
                    if (closure.Files.Count + 1 > request.MaxFiles || closure.Lines + lines > request.MaxLines)
                    { closure.BudgetReached = true; Miss("frontier", written, from, new[] { path }); continue; }

                    var sw = Stopwatch.StartNew();
                    var result = _extractor.Extract(new CodeExtractionRequest
                    {
                        ProjectPath = "", AllFiles = new[] { _ws.Source(path) },
                        FilesToEmit = new[] { _ws.Source(path) }, Sources = new SingleText(path, text),
                    });
                    request.Extracted?.Invoke(path, lines, sw.Elapsed);

                    // Single throws unless the extractor returns exactly one script for the one
                    // file it was given.
                    var script = result.Scripts.Single().Script;
                    st = states[path] = new State
                    {
                        Script = script,
                        ById = script.Symbols.Where(s => s.Id != null)
                            .GroupBy(s => s.Id!).Select(g => g.First()).ToDictionary(s => s.Id!, StringComparer.Ordinal),
                        Node = new CodeClosureFile { Path = path, Depth = depth, From = from, Written = written, Lines = lines },
                    };
                    closure.Files.Add(st.Node);

                    // The unit is the MODULE: everything declared under it is part of the unit.
                    var module = script.Symbols.FirstOrDefault(s => s.Kind == "module");
                    if (module != null) Follow(st, module.Id!, path, depth, byName, index, pendingCalls, work, Miss);
                }

                // Node.Whole makes whole-unit expansion happen at most once per file. A request
                // with no symbol that does not ask for the whole unit does nothing beyond the
                // first extraction.
                if (wantWhole && !st.Node.Whole)
                {
                    // Whole unit: every declared procedure (children of contained modules too).
                    st.Node.Whole = true;
                    foreach (var s in st.Script.Symbols.Where(s => s.Kind is not "external" and not "module").ToList())
                        Follow(st, s.Id!, path, st.Node.Depth, byName, index, pendingCalls, work, Miss);
                }
                else if (symbol != null)
                {
                    var module = st.Script.Symbols.FirstOrDefault(s => s.Kind == "module");
                    // Only functions directly under the module match, compared by normalized name.
                    var syms = st.Script.Symbols.Where(s => s.Kind == "function" && s.ParentId == module?.Id
                        && s.Name != null && _norm(s.Name) == _norm(symbol)).ToList();
                    if (syms.Count == 0) Miss("unresolved", $"symbol:{symbol}", from, new[] { path });
                    foreach (var s in syms) Follow(st, s.Id!, path, st.Node.Depth, byName, index, pendingCalls, work, Miss);
                }
            }

            if (pendingCalls.Count == 0) break;
            // Lazy: which file declares the called unit is known only now — DEFINE (the declaration)
            // primary, CALL (who references it) the fallback; same discipline as TransitiveClosure.
            var any = pendingCalls.ToList();
            pendingCalls.Clear();
            foreach (var (file, callable, written, site, depth) in any)
            {
                // The caller's own file is never a target. Declarers reachable through the
                // caller's imports win over all other declarers; one pick is followed, none is
                // unresolved, several are ambiguous.
                var targets = index.Symbols(callable).Where(p => p != file).ToList();
                var closureSet = ImportedClosure(file, states);
                var inside = targets.Where(closureSet.Contains).ToList();
                var pick = inside.Count > 0 ? inside : targets;
                if (pick.Count == 1)
                    work.Enqueue((pick[0], false, callable, depth + 1, site, written));
                else if (pick.Count == 0) Miss("unresolved", written, site);
                else Miss("ambiguous", written, site, pick);
            }
        }

        // The most-used misses come first, with ties ordered by written text.
        closure.Misses.AddRange(misses.Values.OrderByDescending(m => m.Uses).ThenBy(m => m.Written,
            StringComparer.Ordinal));
        return closure;
    }

    // Units this unit's files import, transitively. A CALL target defined by a unit NOT linked here
    // is NOT this unit's — resolving it anyway would make the closure textual, not a build closure.
    private static HashSet<string> ImportedClosure(string file, Dictionary<string, State> states)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Imports are walked breadth-first. The set stops cycles, and the starting file is
        // excluded from its own result.
        var q = new Queue<string>((states.TryGetValue(file, out var st) ? st.Imports : []));
        while (q.Count > 0)
        {
            var p = q.Dequeue();
            if (p == file || !set.Add(p)) continue;
            if (states.TryGetValue(p, out var s)) foreach (var n in s.Imports) q.Enqueue(n);
        }
        return set;
    }

    private void Follow(State st, string symbolId, string path, int depth,
        Dictionary<string, List<string>> byName, DeclarationIndex index,
        List<(string File, string Callable, string Written, string Site, int Depth)> pendingCalls,
        Queue<(string Path, bool Whole, string? Symbol, int Depth, string From, string Written)> work,
        Action<string, string, string, IReadOnlyList<string>?> miss)
    {
        var stack = new Stack<string>(new[] { symbolId });
        while (stack.Count > 0)
        {
            var id = stack.Pop();
            // Followed is kept per file, so a later whole-unit or symbol request adds only symbols
            // not yet walked.
            if (id is null || !st.Followed.Add(id)) continue;
            // A module symbol contributes only its own non-contains edges, not its children. Its
            // procedures enter only through a whole-unit request or a named-symbol request.
            var inModule = st.ById.TryGetValue(id, out var sym) && sym.Kind == "module";
            if (sym != null && !inModule && sym.Name != null) st.Node.Symbols.Add(sym.Name);

            if (!inModule) // named membership is an EDGE, not CONTAINS nesting: descend the written tree
                foreach (var child in st.Script.Symbols.Where(s => s.ParentId == id)) stack.Push(child.Id!);

            foreach (var e in st.Script.Edges.Where(e => e.SourceId == id && e.Relation != "contains"))
            {
                var target = e.TargetId != null && st.ById.TryGetValue(e.TargetId, out var t) ? t : null;
                // Targets declared in the same file are walked in place. External targets are
                // resolved from their written text.
                if (target != null && target.Kind != "external") { stack.Push(target.Id!); continue; }
                if (e.Written is null) continue;

                var (rule, inner, _) = CodeCrossLinker.Parse(e.Written);
                var site = $"{path}:{e.Line}";
                switch (rule)
                {
                    case "file": // a PROGRAM unit is one at any depth: COPY's depth-0 domain carried level by level
                        // Files are matched by normalized last segment, excluding the importing
                        // file itself.
                        var resolved = byName.TryGetValue(_norm(CodeLinkIndex.LastSegment(inner)), out var p)
                            ? p.Where(x => x != path).ToList() : new();
                        if (resolved.Count == 1) { st.Imports.Add(resolved[0]);
                            work.Enqueue((resolved[0], false, null, depth + 1, site, e.Written)); }
                        else if (resolved.Count == 0) miss("unresolved", e.Written, site, null);
                        else miss("ambiguous", e.Written, site, resolved);
                        break;
                    case "module": // a MODULE unit (.mbr): the set this member OWNS (a file holds many, scc-solo)
                        // Programs are looked up by the written module name, excluding the current
                        // file.
                        var pg = index.Programs(inner).Where(x => x != path).ToList();
                        if (pg.Count == 1) { st.Imports.Add(pg[0]);
                            work.Enqueue((pg[0], false, null, depth + 1, site, e.Written)); }
                        else if (pg.Count == 0) miss("unresolved", e.Written, site, null);
                        else miss("ambiguous", e.Written, site, pg);
                        break;
                    // Calls are deferred because choosing among the declaring files uses the
                    // caller's transitive imports, which are complete only once the work queue has
                    // drained.
                    case "symbol": pendingCalls.Add((path, inner, e.Written, site, depth)); break; // CALL
                    case "dynamic": miss("dynamic", e.Written, site, null); break;
                }
            }
        }
    }

    private sealed class State
    {
        public CodeClosureFile Node = null!;
        public CodeScript Script = null!;
        public Dictionary<string, ScriptSymbol> ById = null!;
        public HashSet<string> Followed = new(StringComparer.Ordinal);
        public HashSet<string> Imports = new(StringComparer.Ordinal);
    }

    private sealed class SingleText : ICodeSources
    {
        private readonly string _path, _text;
        public SingleText(string path, string text) { _path = path; _text = text; }
        /// <summary>
        /// The extractor may read only this one path; any other file throws.
        /// </summary>
        public string Read(CodeSourceFile file) =>
            file.LogicalPath == _path ? _text : throw new InvalidOperationException(file.LogicalPath);
        public bool Exists(CodeSourceFile file) => file.LogicalPath == _path;
    }
}
