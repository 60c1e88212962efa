namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Il risultato del censimento della doc del codice: i candidati e i conteggi per verdetto.
/// </summary>
public sealed class CodeDocAssessment
{
    /// <summary>I candidati.</summary>
    public List<CodeDocCandidate> Candidates { get; } = new();

    /// <summary>
    /// Verdicts never recorded have no key. Read them through Count, which gives 0.
    /// </summary>
    public Dictionary<CodeDocVerdict, int> Counts { get; } = new();

    public int BodyUnknown { get; set; }

    /// <summary>
    /// Lets ToReview add verdicts that never occurred without a lookup failing.
    /// </summary>
    public int Count(CodeDocVerdict v) => Counts.TryGetValue(v, out var c) ? c : 0;

    /// <summary>
    /// Quanti candidati della simulazione stanno a ogni livello, dal livello 1 al più alto.
    /// </summary>
    public int[] CascadeByLevel =>
        Cascade.Count == 0
            ? Array.Empty<int>()
            : Enumerable.Range(1, Cascade.Max(c => c.CascadeLevel))
                        .Select(l => Cascade.Count(c => c.CascadeLevel == l))
                        .ToArray();

    /// <summary>
    /// Quanti candidati hanno un verdetto di revisione.
    /// </summary>
    public int ToReview =>
        Count(CodeDocVerdict.ReviewContext) + Count(CodeDocVerdict.ReviewPrompt)
        + Count(CodeDocVerdict.ReviewNoFingerprint);

    /// <summary>
    /// I candidati della simulazione della propagazione, ciascuno col suo livello.
    /// </summary>
    public List<CodeDocCandidate> Cascade { get; } = new();

    /// <summary>
    /// I candidati seguibili, per id.
    /// </summary>
    public Dictionary<string, CodeDocCandidate> Followable { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Le id già rinominate.
    /// </summary>
    public HashSet<string> Rewritten { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Un simbolo candidato all'annotazione, coi suoi parametri e il verdetto.
/// </summary>
public sealed class CodeDocCandidate
{
    /// <summary>
    /// Init-only without required: stays null if the initializer leaves it out.
    /// </summary>
    public ScriptSymbol Symbol { get; init; }
    public IReadOnlyList<ScriptParameter> Parameters { get; init; }

    public string? SignatureHash { get; init; }

    public bool ParametersOnly { get; init; }

    /// <summary>
    /// A candidate built without a verdict counts as Missing.
    /// </summary>
    public CodeDocVerdict Verdict { get; init; } = CodeDocVerdict.Missing;

    public string? Source { get; init; }

    /// <summary>
    /// Il livello della simulazione a cui il candidato scatta.
    /// </summary>
    public int CascadeLevel { get; init; }

    public string? CascadeFrom { get; init; }
}
