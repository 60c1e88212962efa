/*
 * Holds the outcome of evaluating a code rule over call sites: each site's result with its
 * candidate target members, counts per context, and a preview that totals them. It also has a
 * helper that narrows member candidates by dropping those declared in interfaces.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Un membro trovato per un sito di chiamata, con il tipo che lo contiene.</summary>
public sealed class CodeOwnerMember
{
    public string? OwnerId { get; set; }
    public string? OwnerQualifiedName { get; set; }
    public string? OwnerName { get; set; }
    public string? MemberId { get; set; }
    public string? MemberName { get; set; }
    public string? MemberQualifiedName { get; set; }
    public string? MemberKind { get; set; }
    public string? ParentKind { get; set; }

    /// <summary>Interfacce: se fra i candidati ce n'è almeno uno che non sta in un'interfaccia, e non lo sono tutti, restano quelli; altrimenti restano tutti.</summary>
    public static List<T> PreferImplementations<T>(IReadOnlyCollection<T> candidates, Func<T, string> parentKind)
    {
        List<T> implementations = candidates.Where(c => parentKind(c) != "interface").ToList();
        // Only a strict mix is narrowed. For example, {interface, class, class} keeps the two
        // classes. An all-interface or no-interface set comes back whole, as a new list.
        return implementations.Count > 0 && implementations.Count < candidates.Count
            ? implementations
            : candidates.ToList();
    }
}

public sealed class CodeRuleSiteResult
{
    public CodeCallSiteView Site { get; set; } = null!;
    public string? Value { get; set; }
    public List<CodeOwnerMember> Targets { get; } = [];
    public string? OwnerKey { get; set; }
    public string? MemberName { get; set; }
    public CodeRuleMiss? Miss { get; set; }
    public bool Outside { get; set; }
}

public sealed class CodeRuleContext
{
    public string Prefix { get; set; } = null!;
    public int Depth { get; set; }
    public int CallSites { get; set; }
    public int Resolved { get; set; }
}

public sealed class CodeRulePreview
{
    public string RuleId { get; set; } = null!;
    public int CallSites { get; set; }
    public int NotLiteral { get; set; }
    public int Excluded { get; set; }
    public int Resolved { get; set; }
    public int Unresolved { get; set; }
    public int OutOfScope { get; set; }
    public int OutsideGraph { get; set; }
    /// <summary>
    /// Only resolved and unresolved sites count here, so excluded, not-literal and out-of-scope
    /// sites don't lower the share. For example, 3 resolved and 1 unresolved give 0.75; 0 and 0
    /// give 0 rather than dividing by zero.
    /// </summary>
    public double ResolvedShare => Resolved + Unresolved == 0 ? 0 : (double)Resolved / (Resolved + Unresolved);
    /// <summary>
    /// Keys are compared ordinally, so miss names that differ only in case are counted apart.
    /// </summary>
    public Dictionary<string, int> MissCounts { get; } = new(StringComparer.Ordinal);

    [JsonIgnore] public List<ScriptSymbol> Externals { get; } = [];

    public List<string> OutsideGraphNames { get; } = [];
    public List<CodeRuleContext> Contexts { get; } = [];
    public List<string> RejectReasons { get; } = [];
    /// <summary>
    /// The edges themselves are left out of JSON; EdgeCount below still carries their number.
    /// </summary>
    [JsonIgnore] public List<ScriptEdge> Edges { get; } = [];
    public int EdgeCount => Edges.Count;
    public List<CodeRuleSiteResult> Sample { get; } = [];
    public List<CodeRuleSiteResult> MissExamples { get; } = [];
    public bool Accepted { get; set; }
}
