/*
 * Rewrites the edges of parsed scripts so that references which could not be resolved inside one
 * file point at definitions in other files, with confidence set by how many definitions match.
 * LinkAll makes two passes over every script through Relink and a shared CodeLinkIndex. The first
 * pass links file and module targets and records each script's imports. The second pass links
 * symbol targets, preferring definitions reachable through those imports. LinkAllJava makes one
 * pass through RelinkJava, using a JavaIndex of types, method overloads and supertypes. Both
 * finish through Finish, and both fingerprint the other scripts before and after so they can
 * return only the paths whose edges or placeholders changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Re-links edge endpoints across files once every script of a project is known.
/// Unresolved endpoints stay as external symbols.
/// </summary>
public static class CodeCrossLinker
{
    public const string ImplementationPrefix = "impl:";
    /// <summary>
    /// Separates a target name from its arguments block in a written token. Parse cuts the name at
    /// the first occurrence, and CallsOf and MergeArguments split what follows on '/'.
    /// </summary>
    public const string ArgumentsMark = "~";

    /// <summary>
    /// Adds an argument count to a "method:" token of the form
    /// method:{qualifiedName}/{arity}@{line}[,{arity}@{line}…]. Entries already carried by
    /// <paramref name="written"/> are kept; an arity keeps its earliest line.
    /// </summary>
    public static string WithArity(string written, string qualifiedName, int argc, int line)
    {
        var anchors = new SortedDictionary<int, int>();
        foreach (var (ar, at) in ParseArities(written))
        {
            // If an arity is repeated in the parsed token, the later entry overwrites the earlier
            // one. Unparsable arities arrive as -1 and are carried through.
            anchors[ar] = at;
        }

        if (!anchors.TryGetValue(argc, out var kept) || line < kept)
        {
            anchors[argc] = line;
        }

        // The name comes from qualifiedName rather than from written, so arities parsed from a
        // token with a different name are still carried into the result.
        return "method:" + qualifiedName + "/" + string.Join(",", anchors.Select(kv => $"{kv.Key}@{kv.Value}"));
    }

    internal static IReadOnlyList<(int Arity, int Line)> ParseArities(string written)
    {
        // Anything that is not a "method:" token, including null, yields no arities.
        if (written == null || !written.StartsWith("method:", StringComparison.Ordinal))
        {
            return Array.Empty<(int, int)>();
        }

        // Only the text after the last '/' is read as the arity list, so earlier slashes inside
        // the qualified name do not matter.
        var slash = written.LastIndexOf('/');
        if (slash < 0)
        {
            return Array.Empty<(int, int)>();
        }

        return written.Substring(slash + 1)
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x =>
            {
                var at = x.IndexOf('@');
                // An entry whose arity does not parse becomes -1, which FindMethod treats as
                // accepting any overload.
                var a = int.TryParse(at < 0 ? x : x.Substring(0, at), out var arity) ? arity : -1;
                var l = at > 0 && int.TryParse(x.Substring(at + 1), out var line) ? line : 0;
                return (a, l);
            })
            .ToList();
    }

    /// <summary>
    /// A defined Java TYPE symbol: a kind that is not a member kind and carries no '(' in its
    /// qualified name.
    /// </summary>
    internal static bool IsJavaType(ScriptSymbol s)
    {
        // A symbol with a null kind, a member kind from MemberKinds, a null qualified name, or a
        // '(' in its qualified name is not counted as a type.
        return s.Kind is not null
            && !MemberKinds.Contains(s.Kind)
            && s.QualifiedName is not null
            && !s.QualifiedName.Contains('(');
    }

    private static string? Weaker(string? a, string? b)
    {
        // Returns the lower-ranked confidence. On a tie it returns a, and any unrecognised value
        // ranks 0, so it always counts as the weaker one.
        return Rank(a) > Rank(b) ? b : a;
    }

    /// <summary>
    /// Java re-link pass. References to types of another source tree start as external symbols
    /// with a qualified name; once those scripts exist, they are retargeted onto the defined type
    /// or onto the defined method overloads. Edges whose target vanished are re-homed onto an
    /// external symbol for the removed declaration.
    /// </summary>
    public static List<string> LinkAllJava(
        string languageId,
        IReadOnlyList<(string RelativePath, CodeScript Script)> own,
        IReadOnlyList<(string RelativePath, CodeScript Script)> others,
        IReadOnlyDictionary<string, Vanished> vanished)
    {
        // Placeholder ids are deterministic, so an existing target id can be compared with the id
        // recomputed for a given kind and qualified name to tell whether it was a type or a method
        // placeholder.
        string Ext(string what, string qn) => RoslynCSharpExtractor.StableId(languageId, "external", what + ":" + qn);
        var all = own.Concat(others).ToList();
        // One index covers own and others together, so a reference in any script can be resolved
        // against types defined in any other.
        var index = new JavaIndex(all.Select(x => x.Script));
        // Only the other scripts are fingerprinted. Own scripts are relinked too, but their
        // changes are not reported.
        var before = others.ToDictionary(o => o.RelativePath, o => Fingerprint(o.Script), StringComparer.Ordinal);

        // Every id defined anywhere in the set. A target missing from its own script but present
        // here is still alive and must not be treated as vanished.
        var known = new HashSet<string>(
            all.SelectMany(a => a.Script.Symbols).Where(s => s.Id != null).Select(s => s.Id!),
            StringComparer.Ordinal);
        foreach (var (_, script) in all)
        {
            // A null vanished map is replaced by an empty one, so vanished-target handling simply
            // never matches.
            RelinkJava(script, index, Ext, known, vanished ?? new Dictionary<string, Vanished>());
        }

        return others.Where(o => Fingerprint(o.Script) != before[o.RelativePath]).Select(o => o.RelativePath).ToList();
    }

    private static void RelinkJava(
        CodeScript script,
        JavaIndex index,
        Func<string, string, string> ext,
        HashSet<string> known,
        IReadOnlyDictionary<string, Vanished> vanished)
    {
        // If an id appears more than once, the first symbol wins.
        var byId = new Dictionary<string, ScriptSymbol>(StringComparer.Ordinal);
        foreach (var s in script.Symbols.Where(x => x.Id != null))
        {
            byId.TryAdd(s.Id!, s);
        }

        var result = new List<ScriptEdge>();
        var newExternals = new List<ScriptSymbol>();
        // Creates at most one placeholder per id in this script and reuses it across edges. New
        // placeholders go to Finish, which adds them to the script's symbols.
        ScriptSymbol External(string what, string qn, string name)
        {
            var id = ext(what, qn);
            if (!byId.TryGetValue(id, out var sym))
            {
                sym = new ScriptSymbol { Id = id, Kind = "external", Name = name, QualifiedName = qn };
                byId[id] = sym;
                newExternals.Add(sym);
            }

            return sym;
        }

        foreach (var e in script.Edges)
        {
            // t stays null when the target id is not a symbol of this script, for example a
            // definition in another file or one that no longer exists.
            var t = e.TargetId is not null && byId.TryGetValue(e.TargetId, out var ts) ? ts : null;
            // Only external placeholders that carry a qualified name are candidates for
            // retargeting.
            if (t?.Kind == "external" && t.QualifiedName is { } qn)
            {
                // The placeholder must have been created as a type reference, meaning its id
                // equals the type id recomputed from qn. If several scripts define that qualified
                // name, the edge is not retargeted and is kept as it is.
                var pendingType = t.Id == ext("type", qn) && index.TypesByFqn.TryGetValue(qn, out var found) ? found : null;
                if (pendingType is { Count: 1 })
                {
                    // The edge keeps its confidence, line and guard, and only its target changes
                    // to the single defined type.
                    result.Add(new ScriptEdge { SourceId = e.SourceId, TargetId = pendingType[0], Relation = e.Relation,
                        Confidence = e.Confidence, Line = e.Line, Guard = e.Guard });
                    continue;
                }
                // Method placeholders are resolved only for call edges. Any other relation keeps
                // its placeholder.
                if (e.Relation == "calls" && t.Id == ext("method", qn))
                {
                    // "com.x.Foo.bar" splits into owner "com.x.Foo" and method "bar". A name with
                    // no dot, or one starting with a dot, gives a null owner and is never
                    // resolved.
                    var dot = qn.LastIndexOf('.');
                    var owner = dot > 0 ? qn.Substring(0, dot) : null;
                    var mname = dot > 0 ? qn.Substring(dot + 1) : null;
                    var carriedArities = ParseArities(e.Written);
                    var hits = new List<ScriptEdge>();
                    // Each carried arity@line token is resolved separately; without tokens the call
                    // accepts any overload at the edge's own line.
                    if (owner != null && index.TypesByFqn.TryGetValue(owner, out var owners) && owners.Count == 1)
                    {
                        IReadOnlyList<(int Arity, int Line)> forms = carriedArities.Count > 0
                            ? carriedArities
                            : new[] { (-1, e.Line ?? 0) };
                        foreach (var (argc, callLine) in forms)
                        {
                            // The lookup also walks the owner's supertypes, so inherited methods
                            // resolve to the declaring type.
                            var defs = index.FindMethod(owner, mname, argc);
                            if (defs is not null)
                            {
                                // A single overload keeps the edge's confidence. Several overloads
                                // cap it at "inferred".
                                var confidence = Weaker(e.Confidence, defs.Count == 1 ? "extracted" : "inferred");
                                if (defs.Count > 1)
                                {
                                    confidence = Weaker(confidence, "inferred");
                                }

                                // One edge per overload per carried form, placed at the token's
                                // line when it has one. Duplicate intents produced this way are
                                // merged by Finish.
                                hits.AddRange(defs.Select(m => new ScriptEdge { SourceId = e.SourceId, TargetId = m.Id, Relation = e.Relation,
                                    Confidence = confidence, Line = callLine > 0 ? callLine : e.Line, Guard = e.Guard }));
                            }
                        }
                    }

                    // If nothing resolved, the code falls through and keeps the original edge
                    // pointing at its placeholder.
                    if (hits.Count > 0)
                    {
                        result.AddRange(hits);
                        continue;
                    }
                }

                result.Add(e);
                continue;
            }

            // The target disappeared: point the edge at an external symbol for the removed declaration.
            if (t is null && e.TargetId is not null && !known.Contains(e.TargetId) && vanished.TryGetValue(e.TargetId, out var removed))
            {
                // A removed method is re-anchored onto a method placeholder named owner.name.
                if (removed.Kind == "method" && removed.OwnerQualifiedName is { } removedOwner)
                {
                    var memberQn = removedOwner + "." + removed.Name;
                    var external = External("method", memberQn, removed.Name);
                    result.Add(new ScriptEdge { SourceId = e.SourceId, TargetId = external.Id, Relation = e.Relation,
                        Confidence = e.Confidence, Line = e.Line, Guard = e.Guard, Written = WithArity(null, memberQn, removed.Arity, e.Line ?? 0) });
                    continue;
                }

                // Any other removed kind needs a qualified name. Without one the dangling edge is
                // kept as it stands.
                if (removed.QualifiedName is { } typeQn && removed.Kind != "method")
                {
                    var external = External("type", typeQn, removed.Name);
                    result.Add(new ScriptEdge { SourceId = e.SourceId, TargetId = external.Id, Relation = e.Relation,
                        Confidence = e.Confidence, Line = e.Line, Guard = e.Guard });
                    continue;
                }
            }

            // Edges to symbols defined in this script, and to ids not listed as vanished, pass
            // through unchanged.
            result.Add(e);
        }

        Finish(script, result, newExternals);
    }

    /// <summary>
    /// Java types by qualified name, their methods as (id, parameter count, is vararg) grouped by
    /// declaring type, and their supertypes.
    /// </summary>
    private sealed class JavaIndex
    {
        /// <summary>
        /// A list per qualified name because several scripts may define the same name. Callers link
        /// only when exactly one id is listed.
        /// </summary>
        public readonly Dictionary<string, List<string>> TypesByFqn = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> FqnOfType = new(StringComparer.Ordinal);
        /// <summary>
        /// Overloads keyed by the owner's qualified name and then by method name. Each holds its
        /// id, parameter count and whether it is variadic.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, List<(string Id, int Params, bool Vararg)>>> Methods = new(StringComparer.Ordinal);
        // Supertypes per type, taken from inherits/implements edges: defined types, or the
        // qualified name of an external placeholder.
        public readonly Dictionary<string, List<string>> Supers = new(StringComparer.Ordinal);

        public JavaIndex(IEnumerable<CodeScript> scripts)
        {
            var list = scripts.ToList();
            // All types are collected from every script before any methods or supertypes are read,
            // so FqnOfType is complete when the owner and source checks below run.
            foreach (var sc in list)
            {
                foreach (var s in sc.Symbols.Where(CodeCrossLinker.IsJavaType))
                {
                    if (!TypesByFqn.TryGetValue(s.QualifiedName!, out var ids))
                    {
                        TypesByFqn[s.QualifiedName!] = ids = new List<string>();
                    }

                    ids.Add(s.Id!);
                    FqnOfType[s.Id!] = s.QualifiedName!;
                }
            }

            foreach (var sc in list)
            {
                // Parameter count per method id, counted from the script's parameter records.
                // Records with a null symbol id are grouped under the empty key.
                var paramCount = sc.Parameters.GroupBy(p => p.SymbolId).ToDictionary(g => g.Key ?? "", g => g.Count(), StringComparer.Ordinal);
                // Methods whose parent is not an indexed type are left out and can never be found.
                foreach (var m in sc.Symbols.Where(s => s.Kind == "method" && s.ParentId != null && FqnOfType.ContainsKey(s.ParentId!)))
                {
                    var owner = FqnOfType[m.ParentId!];
                    if (!Methods.TryGetValue(owner, out var byName))
                    {
                        Methods[owner] = byName = new Dictionary<string, List<(string, int, bool)>>(StringComparer.Ordinal);
                    }

                    if (!byName.TryGetValue(m.Name ?? "", out var ids))
                    {
                        byName[m.Name ?? ""] = ids = new List<(string, int, bool)>();
                    }

                    // A method with no parameter records counts 0. It is treated as variadic when
                    // its signature contains "...".
                    ids.Add((m.Id!, paramCount.TryGetValue(m.Id!, out var c) ? c : 0, m.Signature?.Contains("...") ?? false));
                }

                var byId = sc.Symbols.Where(x => x.Id is not null).GroupBy(x => x.Id!).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                foreach (var e in sc.Edges.Where(e => (e.Relation == "inherits" || e.Relation == "implements") && FqnOfType.ContainsKey(e.SourceId ?? "")))
                {
                    string? parent;
                    // A parent is either an indexed type's qualified name or the qualified name of
                    // an external placeholder in the same script. Any other target is skipped. A
                    // placeholder's name that matches an indexed type still lets the walk continue
                    // into that type.
                    parent = FqnOfType.TryGetValue(e.TargetId ?? "", out var inFile) ? inFile
                        : byId.TryGetValue(e.TargetId ?? "", out var ts) && ts.Kind == "external" ? ts.QualifiedName
                        : null;
                    if (parent is null)
                    {
                        continue;
                    }

                    var child = FqnOfType[e.SourceId!];
                    if (!Supers.TryGetValue(child, out var parents))
                    {
                        Supers[child] = parents = new List<string>();
                    }

                    // Repeated inherits or implements edges do not add the same parent twice.
                    if (!parents.Contains(parent))
                    {
                        parents.Add(parent);
                    }
                }
            }
        }

        /// <summary>
        /// Overloads named <paramref name="name"/> on <paramref name="fqn"/> itself else the first supertype
        /// declaring one (a breadth first walk), cycle-guarded. With a known argument count the matching
        /// overloads are returned, or all of them when none match. Null when nothing up the chain declares it.
        /// </summary>
        public List<(string Id, int Params, bool Vararg)>? FindMethod(string fqn, string name, int argc)
        {
            // The seen set stops the walk on cyclic or diamond-shaped hierarchies, so each type is
            // visited once.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>(new[] { fqn });
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!seen.Add(current))
                {
                    continue;
                }

                // The first type in breadth-first order that declares the name decides the result.
                // Overloads of the same name further up are not merged in.
                if (Methods.TryGetValue(current, out var byName) && byName.TryGetValue(name, out var ids) && ids.Count > 0)
                {
                    // A negative count, meaning unknown or unparsable, accepts every overload.
                    if (argc < 0)
                    {
                        return ids;
                    }

                    // Params includes the variadic slot, so m(String, Object...) with Params 2
                    // accepts argc 1, 2 or 5, but not 0.
                    var matching = ids.Where(m => m.Params == argc || (m.Vararg && argc >= m.Params - 1)).ToList();
                    // When no overload fits the count, all of them are returned. The caller then
                    // sees several definitions and lowers the confidence.
                    return matching.Count > 0 ? matching : ids;
                }

                if (Supers.TryGetValue(current, out var parents))
                {
                    foreach (var p in parents)
                    {
                        queue.Enqueue(p);
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// A declaration removed between passes. "method" with an <c>OwnerQualifiedName</c> re-anchors
    /// onto that member with its arity; any other kind onto the type's qualified name.
    /// </summary>
    public sealed record Vanished(string Kind, string Name, string? QualifiedName, string? OwnerQualifiedName, int Arity);

    /// <summary>
    /// Kinds that IsJavaType rejects, so members, placeholders and structural symbols are never
    /// indexed as types.
    /// </summary>
    private static readonly HashSet<string> MemberKinds = new(StringComparer.Ordinal)
    {
        "method", "constructor", "field", "module", "external", "fragment", "function", "namespace", "package", "file", "parameter",
    };

    /// <summary>
    /// Encodes a written target as "what:name", followed by "|maxConfidence" when a confidence ceiling is given.
    /// </summary>
    public static string Written(string what, string name, string? maxConfidence) => what + ":" + name + (maxConfidence == null ? string.Empty : "|" + maxConfidence);

    /// <summary>
    /// Splits a written target into its kind, its name without the arguments block, and its
    /// confidence ceiling. All null when malformed.
    /// </summary>
    internal static (string What, string Name, string? MaxConfidence) Parse(string written)
    {
        var colon = written.IndexOf(':');
        // A token with no colon, or with an empty kind before it, is malformed.
        if (colon <= 0)
        {
            return (null, null, null);
        }

        var what = written.Substring(0, colon);
        var rest = written.Substring(colon + 1);
        // The last '|' separates the confidence ceiling, so earlier bars stay part of the payload.
        var bar = rest.LastIndexOf('|');
        string pay;
        string? max;
        if (bar >= 0)
        {
            pay = rest.Substring(0, bar);
            max = rest.Substring(bar + 1);
        }
        else
        {
            pay = rest;
            max = null;
        }

        // For example, "symbol:foo~A@3|inferred" gives ("symbol", "foo", "inferred").
        var slash = pay.IndexOf(ArgumentsMark, StringComparison.Ordinal);
        return (what, slash < 0 ? pay : pay.Substring(0, slash), max);
    }

    /// <summary>
    /// The calls carried by a written token's arguments block, one per "/"-separated part, each with
    /// its "@line" (0 when absent). Empty when the token has no arguments block.
    /// </summary>
    internal static List<(DeclarativeLanguageExtractor.CallArguments Arguments, int Line)> CallsOf(string written)
    {
        var result = new List<(DeclarativeLanguageExtractor.CallArguments, int)>();
        // The ceiling is stripped first, so the last call's line is not mixed up with the text
        // after '|'.
        var payload = SplitMax(written).payload;
        var mark = payload.IndexOf(ArgumentsMark, StringComparison.Ordinal);
        if (mark < 0)
        {
            return result;
        }

        foreach (var part in payload.Substring(mark + 1).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = part.LastIndexOf('@');
            // NumberStyles.None rejects signs and spaces, and a line that does not parse becomes
            // 0.
            var line = at > 0 && int.TryParse(part.Substring(at + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : 0;
            result.Add((DeclarativeLanguageExtractor.CallArguments.Parse(at > 0 ? part.Substring(0, at) : part), line));
        }

        return result;
    }

    /// <summary>
    /// Merges the arguments blocks of two spellings of the same target: the parts of the second are
    /// appended to the first, keeping the first's confidence ceiling. Returns the first unchanged when
    /// the targets differ or either has no arguments block.
    /// </summary>
    public static string? MergeArguments(string? first, string? second)
    {
        // Identical tokens, or a missing token on either side, return the first as it is.
        if (first == null || second == null || first == second)
        {
            return first;
        }

        var (fc, fmax) = SplitMax(first);
        var (sc, _) = SplitMax(second);
        var fm = fc.IndexOf(ArgumentsMark, StringComparison.Ordinal);
        var sm = sc.IndexOf(ArgumentsMark, StringComparison.Ordinal);
        // The text before '~', which holds both kind and name, must match exactly. Otherwise the
        // tokens describe different targets.
        if (fm < 0 || sm < 0 || fc.Substring(0, fm) != sc.Substring(0, sm))
        {
            return first;
        }

        // The union keeps the first token's order and adds only parts it lacks. For example,
        // "s:f~A/B" merged with "s:f~B/C|x" gives "s:f~A/B/C".
        var parts = fc.Substring(fm + 1).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var part in sc.Substring(sm + 1).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!parts.Contains(part))
            {
                parts.Add(part);
            }
        }

        return fc.Substring(0, fm) + ArgumentsMark + string.Join("/", parts) + (fmax == null ? string.Empty : "|" + fmax);
    }

    private static (string payload, string? max) SplitMax(string written)
    {
        // Splits at the last '|'. With no bar the whole token is the payload and the ceiling is
        // null.
        var p = written.LastIndexOf('|');
        return p >= 0 ? (written.Substring(0, p), written.Substring(p + 1)) : (written, null);
    }

    /// <summary>
    /// Returns the project-relative paths of the other scripts whose links changed and must be written back.
    /// A first pass links file and module targets and records each script's imports; a second pass links
    /// symbol targets against the index.
    /// </summary>
    public static List<string> LinkAll(
        string languageId,
        bool ignoreCase,
        IReadOnlyList<(string RelativePath, CodeScript Script)> own,
        IReadOnlyList<(string RelativePath, CodeScript Script)> others,
        bool allSymbols = false,
        bool fileStems = false)
    {
        // With ignoreCase, names are upper-cased before hashing, so spellings that differ only in
        // case share one placeholder id.
        string Ext(string what, string name) => RoslynCSharpExtractor.StableId(languageId, "external", what + ":" + (ignoreCase ? name.ToUpperInvariant() : name));

        var all = own.Concat(others).ToList();
        var index = CodeLinkIndex.Build(ignoreCase, all, allSymbols, fileStems);
        var before = others.ToDictionary(o => o.RelativePath, o => Fingerprint(o.Script), StringComparer.Ordinal);

        // Links file and module targets first, then records the script's imports from those
        // freshly linked edges.
        void Commit(string path, CodeScript script)
        {
            Relink(script, path, index, Ext, importsOnly: true);
            index.SetImports(path, script);
        }

        // Every script is committed before any symbol linking starts, so the import closure used
        // in the second pass sees every script's imports.
        foreach (var o in all)
        {
            Commit(o.RelativePath, o.Script);
        }

        foreach (var o in all)
        {
            Relink(o.Script, o.RelativePath, index, Ext, importsOnly: false);
        }

        // Reports the other scripts whose edges or placeholder ids differ from their state before
        // linking.
        return others.Where(o => Fingerprint(o.Script) != before[o.RelativePath]).Select(o => o.RelativePath).ToList();
    }

    /// <summary>
    /// Serialises edges in order plus the ids of external symbols. A reordering or a placeholder
    /// being added or removed counts as a change.
    /// </summary>
    private static string Fingerprint(CodeScript s) =>
        string.Join("\n", s.Edges.Select(e => $"{e.SourceId}|{e.TargetId}|{e.Relation}|{e.Confidence}|{e.Line}|{e.Written}"))
        + "\n#" + string.Join(",", s.Symbols.Where(x => x.Kind == "external").Select(x => x.Id));

    /// <summary>
    /// "ambiguous", null and any unknown value all rank 0, below "inferred" and "extracted".
    /// </summary>
    private static int Rank(string? confidence) => confidence switch
    {
        "extracted" => 2,
        "inferred" => 1,
        _ => 0,
    };

    /// <summary>
    /// Lowers confidence to the ceiling when one is given. For example, Cap("extracted",
    /// "inferred") gives "inferred", and a null ceiling leaves it unchanged.
    /// </summary>
    private static string Cap(string confidence, string? max) => max is null ? confidence : (Rank(max) < Rank(confidence) ? max : confidence);

    private static void Relink(CodeScript script, string path, CodeLinkIndex index, Func<string, string, string> ext, bool importsOnly)
    {
        var byId = new Dictionary<string, ScriptSymbol>(StringComparer.Ordinal);
        foreach (var s in script.Symbols.Where(x => x.Id != null))
        {
            byId.TryAdd(s.Id!, s);
        }

        // Only the first module symbol is used as the parent for top-level functions.
        var module = script.Symbols.FirstOrDefault(s => s.Kind == "module");
        // Normalised names this script defines itself. With AllSymbols it is every indexed symbol,
        // otherwise only named functions directly under the module.
        var existing = new HashSet<string>(
            script.Symbols
                .Where(s => index.AllSymbols
                    ? CodeLinkIndex.Indexed(s)
                    : s.Kind == "function" && module != null && s.ParentId == module.Id && s.Name != null)
                .Select(s => index.Normalize(s.Name)),
            StringComparer.Ordinal);

        // The written target of an edge: its own token, else rebuilt from an external target's id.
        string? TargetOf(ScriptEdge e)
        {
            // A stored token always wins over rebuilding one from the target id.
            if (e.Written != null)
            {
                return e.Written;
            }

            if (!byId.TryGetValue(e.TargetId ?? "", out var target) || target.Kind != "external" || target.Name == null)
            {
                return null;
            }

            // A leading "?." marks a placeholder created because there were too many candidates.
            // It is stripped so the name can be linked again.
            var bare = target.Name.StartsWith("?.", StringComparison.Ordinal) ? target.Name.Substring(2) : target.Name;
            foreach (var what in new[] { "file", "module", "symbol" })
            {
                // The kind is recovered by recomputing the placeholder id for each kind, with and
                // without "?.", and taking the first one that matches. The rebuilt token carries
                // no ceiling.
                if (target.Id == ext(what, target.Name) || target.Id == ext(what, "?." + bare))
                {
                    return Written(what, bare, null);
                }
            }

            return null;
        }

        // An "Owner.Member" name that this script defines itself.
        bool DefinedHere(string name)
        {
            var dot = name.LastIndexOf('.');
            // A name with no dot, or a dot at either end, has no owner and member to check.
            if (dot <= 0 || dot == name.Length - 1)
            {
                return false;
            }

            var owner = index.Normalize(name.Substring(0, dot));
            var member = index.Normalize(name.Substring(dot + 1));
            return script.Symbols.Any(s =>
            {
                if (!CodeLinkIndex.Indexed(s) || index.Normalize(s.Name) != member)
                {
                    return false;
                }

                // A symbol with no parent, or parented by the module, counts only when the index
                // knows no container named like the owner.
                if (s.ParentId == null || !byId.TryGetValue(s.ParentId, out var parent) || parent.Kind == "module")
                {
                    return !index.HasContainer(name.Substring(0, dot));
                }

                // Otherwise the parent's normalised name must equal the owner part.
                return index.Normalize(parent.Name ?? "") == owner;
            });
        }

        var result = new List<ScriptEdge>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Edges sharing source, relation and target token form one group. The first edge of a
        // group relinks the whole group, and later ones are skipped.
        var migrating = script.Edges
            .Select(e => (Edge: e, Target: TargetOf(e)))
            .Where(x => x.Target != null)
            .GroupBy(x => $"{x.Edge.SourceId}|{x.Edge.Relation}|{x.Target}", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var newExternals = new List<ScriptSymbol>();
        foreach (var e in script.Edges)
        {
            var t = TargetOf(e);
            if (t is null)
            {
                result.Add(e);
                continue;
            }

            var key = $"{e.SourceId}|{e.Relation}|{t}";
            if (!seen.Add(key))
            {
                continue;
            }

            // The group always exists here, because it was built from the same token the key was
            // made of.
            var carrying = migrating[key];
            var (kind, name, tokenMax) = Parse(t);
            // Symbol targets are linked in the second pass only; file and module targets in the first.
            var targetsSymbol = kind == "symbol";
            // Because && binds tighter than ||, other kinds are always kept unchanged, and the
            // pass that does not handle the current kind keeps the whole group unchanged.
            if (kind != "symbol" && kind != "file" && kind != "module" || targetsSymbol == importsOnly)
            {
                result.AddRange(carrying.Select(x => x.Edge));
                continue;
            }

            if (targetsSymbol)
            {
                // A dotted name is checked as Owner.Member and a plain name against local
                // definitions. Targets this script defines are left to its own edges.
                if (name.Contains('.') ? DefinedHere(name) : existing.Contains(index.Normalize(name)))
                {
                    result.AddRange(carrying.Select(x => x.Edge));
                    continue;
                }
            }

            // The group collapses to its earliest line, and null lines are ignored by Min.
            var line = carrying.Min(x => x.Edge.Line);
            List<string> defined;
            string confidence;
            if (targetsSymbol)
            {
                // Candidates defined in this same file are excluded.
                List<(string Path, string Id)> all = index.Symbols(name).Where(c => c.Item1 != path).ToList();
                var calls = CallsOf(t);

                // Several recorded calls: each call site links to its own accepting definitions,
                // provided every site resolves to between one and five of them.
                if (calls.Count > 1)
                {
                    // Each recorded call site gets its own accepting set. If any set is empty or
                    // has more than five entries, this is abandoned for the combined lookup below.
                    var candidateSets = calls.Select(c => (c.Line, Defined: index.Accepting(all, c.Arguments))).ToList();
                    if (candidateSets.All(c => c.Defined.Count >= 1 && c.Defined.Count <= 5))
                    {
                        foreach (var c in candidateSets)
                        {
                            foreach (var (p, id) in c.Defined)
                            {
                                // One edge per candidate per call site, at the call's own line
                                // when it has one. A single candidate is "inferred" and several
                                // are "ambiguous", both capped by the token's ceiling.
                                result.Add(new ScriptEdge { SourceId = e.SourceId, TargetId = id, Relation = e.Relation, Line = c.Line > 0 ? c.Line : line, Written = t,
                                    Guard = e.Guard, Confidence = Cap(c.Defined.Count == 1 ? "inferred" : "ambiguous", tokenMax) });
                            }
                        }

                        continue;
                    }
                }

                // The recorded call's arguments are passed only when there is exactly one.
                // Otherwise null is passed.
                List<(string Path, string Id)> accepting = index.Accepting(all, calls.Count == 1 ? calls[0].Arguments : null);
                var imported = index.ImportedClosure(path);
                // Candidates in files reachable through imports win. One of them gives
                // "extracted". Without any, all accepting candidates are used, and one of them
                // gives only "inferred".
                var homes = accepting.Where(c => imported.Contains(c.Path)).ToList();
                if (homes.Count > 0)
                {
                    defined = homes.Select(c => c.Id).ToList();
                    confidence = homes.Count == 1 ? "extracted" : "ambiguous";
                }
                else
                {
                    defined = accepting.Select(c => c.Id).ToList();
                    confidence = accepting.Count == 1 ? "inferred" : "ambiguous";
                }
            }
            else
            {
                IEnumerable<string> candidates = kind == "file" ? index.Files(name) : index.Programs(name);
                // Paths matching the file or program name, excluding this file, are mapped to
                // their module ids. Paths with no module are dropped.
                defined = candidates.Where(p => p != path).ToList().Select(index.ModuleOf).Where(id => id != null).ToList();
                confidence = defined.Count == 1 ? "extracted" : "ambiguous";
            }

            // Unresolved, or too many candidates: keep an external symbol instead.
            if (defined.Count == 0 || defined.Count > 5)
            {
                // Over five candidates, for example seven for "util", gives an "ambiguous"
                // placeholder with id ext("symbol", "?.util"). Zero candidates give a placeholder
                // under the target's own kind and name.
                var tooMany = defined.Count > 0;
                var externalName = tooMany ? "?." + name : name;
                var externalKind = tooMany ? "symbol" : kind;
                var externalId = ext(externalKind, externalName);
                if (!byId.ContainsKey(externalId))
                {
                    var external = new ScriptSymbol { Id = externalId, Kind = "external", Name = externalName, QualifiedName = externalName };
                    byId[externalId] = external;
                    newExternals.Add(external);
                }

                defined = new List<string> { externalId };
                // An unresolved symbol is only "inferred". An unresolved file or module keeps
                // "extracted".
                confidence = tooMany ? "ambiguous" : targetsSymbol ? "inferred" : "extracted";
            }

            // Applies the token's ceiling the same way as Cap.
            if (tokenMax is not null && Rank(tokenMax) < Rank(confidence))
            {
                confidence = tokenMax;
            }

            foreach (var target in defined)
            {
                // The token is stored on every new edge, so a later run rebuilds the same group
                // key and can relink it again.
                result.Add(new ScriptEdge { SourceId = e.SourceId, TargetId = target, Relation = e.Relation, Confidence = confidence, Line = line, Written = t,
                    Guard = e.Guard });
            }
        }

        // Only external symbols that some edge still targets survive.
        Finish(script, result, newExternals);
    }

    /// <summary>
    /// Replaces the script's edges with the deduplicated result, adds the new externals and drops
    /// every external symbol that no edge targets any more.
    /// </summary>
    private static void Finish(CodeScript script, List<ScriptEdge> result, List<ScriptSymbol> newExternals)
    {
        // Unite duplicate intents, keeping the strongest confidence together with its line.
        var deduped = new List<ScriptEdge>();
        // The first edge for each source, target and relation is kept. Stronger later duplicates
        // overwrite its confidence and line, and ties keep the first.
        var byIntent = new Dictionary<string, ScriptEdge>(StringComparer.Ordinal);
        foreach (var e in result)
        {
            var key = $"{e.SourceId}|{e.TargetId}|{e.Relation}";
            if (byIntent.TryGetValue(key, out var existing))
            {
                if (Rank(e.Confidence) > Rank(existing.Confidence))
                {
                    existing.Confidence = e.Confidence;
                    existing.Line = e.Line;
                }

                // The first available token is kept, so a merged edge still carries a written
                // target if any duplicate had one.
                existing.Written ??= e.Written;
            }
            else
            {
                byIntent[key] = e;
                deduped.Add(e);
            }
        }

        // The script's edge list is replaced in place, and the script is mutated rather than
        // copied.
        script.Edges.Clear();
        script.Edges.AddRange(deduped);
        // Only external symbols that some edge still targets survive.
        script.Symbols.AddRange(newExternals);
        // Placeholders are pruned after the new ones are added, so a type placeholder whose every
        // edge was retargeted disappears. Fingerprint then reports that change.
        var targeted = new HashSet<string>(script.Edges.Select(e => e.TargetId).Where(t => t != null), StringComparer.Ordinal);
        script.Symbols.RemoveAll(s => s.Kind == "external" && !targeted.Contains(s.Id));
    }
}
