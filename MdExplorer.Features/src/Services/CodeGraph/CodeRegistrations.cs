using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Una registrazione: un'astrazione e la sua implementazione, col punto in cui è dichiarata.</summary>
public sealed class CodeRegistration
{
    public string Mechanism { get; init; }
    public string AbstractionQualifiedName { get; init; }
    public string ImplementationQualifiedName { get; init; }
    /// <summary>Il simbolo del programma che fa da implementazione: allora solo l'astrazione si risolve a classi in grafo.</summary>
    public string? ImplementationSymbolId { get; init; }
    public string? Path { get; init; }
    public int Line { get; init; }
}

/// <summary>Le registrazioni lette dai file del caricatore di servizi e gli archi che ne nascono.</summary>
public static class CodeRegistrations
{
    /// <summary>
    /// The relation name written on every registration edge.
    /// </summary>
    public const string Relation = "resolvesTo";

    /// <summary>
    /// The mechanism of registrations read from service-loader files.
    /// </summary>
    public const string ServiceLoader = "serviceloader";

    /// <summary>Un file sotto META-INF/services: il suo nome è quello dell'astrazione.</summary>
    public static bool IsServiceLoaderFile(string logicalPath)
    {
        // Needs at least META-INF/services/name with a non-empty name. The folder names are
        // compared case-sensitively.
        var parts = (logicalPath ?? string.Empty).Replace('\\', '/').Split('/');
        return parts.Length >= 3 && parts[^2] == "services" && parts[^3] == "META-INF" && parts[^1].Length > 0;
    }

    /// <summary>Una riga per implementazione: commento dopo '#', righe vuote scartate, $ nei nomi interni rimesso a punto. La prova cade alla riga — la riga è la registrazione.</summary>
    public static List<CodeRegistration> ParseServiceLoader(string logicalPath, string text)
    {
        var parts = logicalPath.Replace('\\', '/').Split('/');
        var abstraction = Java(parts[^1]);
        var result = new List<CodeRegistration>();
        // Windows line ends are normalised first so that Line stays the 1-based line of the file.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var comment = line.IndexOf('#');
            if (comment >= 0) line = line[..comment];
            // Trim does not treat a leading byte order mark as whitespace, so the mark is stripped
            // separately.
            line = line.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;
            result.Add(new CodeRegistration
            {
                Mechanism = ServiceLoader, AbstractionQualifiedName = abstraction, ImplementationQualifiedName = Java(line),
                Path = logicalPath, Line = i + 1,
            });
        }
        return result;
    }

    /// <summary>
    /// Binary names write nested classes with '$': "a.Outer$Inner" becomes "a.Outer.Inner".
    /// </summary>
    private static string Java(string binaryName) => binaryName.Trim().Replace('$', '.');

    /// <summary>Gli archi delle registrazioni, uno per coppia di simboli: la classe e, dove i nomi combaciano, i membri; le registrazioni senza classi in grafo finiscono tra le mancate.</summary>
    public static List<ScriptEdge> Edges(
        IEnumerable<CodeRegistration> registrations,
        IEnumerable<CodeOwnerMember> owners,
        out List<string> misses,
        string sure = "extracted")
    {
        // One qualified name can belong to several owners, and that is what makes an edge
        // ambiguous.
        var byOwner = owners.GroupBy(o => o.OwnerQualifiedName, System.StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToList(), System.StringComparer.Ordinal);
        var edges = new List<ScriptEdge>();
        misses = new List<string>();
        foreach (var r in registrations)
        {
            byOwner.TryGetValue(r.AbstractionQualifiedName, out var implementations);
            List<CodeOwnerMember>? mirrors = null;
            // A program-symbol implementation is never looked up by name. Only the abstraction has
            // to be in the graph.
            if (r.ImplementationSymbolId == null) byOwner.TryGetValue(r.ImplementationQualifiedName, out mirrors);
            if (implementations == null || (mirrors == null && r.ImplementationSymbolId == null))
            {
                // When both ends are missing, the message names the abstraction.
                misses.Add(UiText.Say($"{r.Path}:{r.Line}: {(implementations == null ? r.AbstractionQualifiedName : r.ImplementationQualifiedName)} non è nel grafo", $"{r.Path}:{r.Line}: {(implementations == null ? r.AbstractionQualifiedName : r.ImplementationQualifiedName)} is not in the graph"));
                continue;
            }
            var ownersOfBoth = implementations.Select(o => o.OwnerId).Distinct(System.StringComparer.Ordinal).ToList();
            if (r.ImplementationSymbolId != null)
            {
                // Each owner of the abstraction's name links to the symbol. More than one owner
                // marks all of these edges ambiguous.
                foreach (var s in ownersOfBoth)
                    edges.Add(Edge(s, r.ImplementationSymbolId, ownersOfBoth.Count == 1 ? sure : "ambiguous", r));
                continue;
            }
            var mirrorOwners = mirrors!.Select(o => o.OwnerId).Distinct(System.StringComparer.Ordinal).ToList();
            // A class pair is sure only when each side resolves to exactly one owner.
            var classConfidence = ownersOfBoth.Count == 1 && mirrorOwners.Count == 1 ? sure : "ambiguous";
            /* Le coppie a livello di classe: il verso è quello della registrazione. */
            foreach (var s in ownersOfBoth)
                foreach (var g in mirrorOwners)
                    edges.Add(Edge(s, g, classConfidence, r));
            /* Le coppie a livello di membro, per nome: un solo membro omonimo resta sicuro, più d'uno va in ambiguous. */
            var byName = mirrors.Where(o => o.MemberId != null).GroupBy(o => o.MemberName, System.StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Select(o => o.MemberId!).Distinct(System.StringComparer.Ordinal).ToList(), System.StringComparer.Ordinal);
            // Members are taken once per member id and paired by name with the implementation's
            // members.
            foreach (var member in implementations.Where(o => o.MemberId != null).GroupBy(o => o.MemberId, System.StringComparer.Ordinal).Select(g => g.First()))
                if (byName.TryGetValue(member.MemberName, out var targets))
                {
                    // A member edge is sure only when the name matches one member and the class
                    // pair is sure. An overloaded name gives ambiguous edges.
                    var conf = targets.Count == 1 && classConfidence == sure ? sure : "ambiguous";
                    foreach (var t in targets) edges.Add(Edge(member.MemberId!, t, conf, r));
                }
        }
        // A pair reached by several registrations keeps its first edge, with that edge's
        // confidence and line. The sort keeps the output order stable.
        return edges.GroupBy(e => (e.SourceId, e.TargetId)).Select(g => g.First())
            .OrderBy(e => e.Path, System.StringComparer.Ordinal).ThenBy(e => e.Line).ThenBy(e => e.SourceId, System.StringComparer.Ordinal).ThenBy(e => e.TargetId, System.StringComparer.Ordinal)
            .ToList();
    }

    private static ScriptEdge Edge(string source, string target, string confidence, CodeRegistration r) => new()
    {
        SourceId = source, TargetId = target, Relation = Relation, Confidence = confidence, Path = r.Path, Line = r.Line,
    };
}

/// <summary>Una definizione trovata o mancata: il tipo, il genere, il file e il dettaglio.</summary>
public sealed class CodeDefinitionHit
{
    public string Type { get; init; }
    public string Kind { get; init; }
    public string? File { get; init; }
    public string Detail { get; init; }
    public bool InProgram { get; init; }
    /// <summary>La riparazione suggerita, dove c'è.</summary>
    public string? Remedy { get; init; }
}
