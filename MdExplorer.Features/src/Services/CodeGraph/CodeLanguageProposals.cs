namespace MdExplorer.Features.Services.CodeGraph;


/// <summary>
/// One sample file of the preview, checked against its own source: Ok = its
/// counts stand, otherwise Note names the problems.
/// </summary>
public sealed class CodeLanguageSampleCheck
{
    /// <summary>
    /// Matched to a sample by ordinal, case-sensitive equality of paths.
    /// </summary>
    public string Path { get; set; }
    public bool Ok { get; set; }
    public string Note { get; set; }
}

/// <summary>
/// A reviewable declarative-language proposal: the validated preview of a
/// definition, with the checks of its sample files.
/// </summary>
public sealed class CodeLanguageProposal
{
    /// <summary>
    /// Defaults to an empty list, so a proposal without checks reports every sample as unchecked.
    /// </summary>
    public List<CodeLanguageSampleCheck> SampleChecks { get; set; } = new();

    public string Id { get; set; }
    public string ProjectPath { get; set; }
    public string Definition { get; set; }
    public CodeLanguagePreview? Preview { get; set; }
    public string? Problem { get; set; }

    /// <summary>Further analyses stored with the proposal.</summary>
    public List<CodeRuleAnalysis> FurtherAnalyses { get; set; } = new();

    public string? ProposedBy { get; set; }
    public string? ProposedAt { get; set; }
}

public static class CodeLanguageProposals
{
    /// <summary>
    /// The problems of the preview's sample files: a sample with no check is
    /// named as unchecked, a failed check with its note. Empty on a complete,
    /// correct preview.
    /// </summary>
    public static List<string> SampleProblems(CodeLanguagePreview preview,
        IReadOnlyList<CodeLanguageSampleCheck>? checks)
    {
        var problems = new List<string>();
        foreach (var sample in preview.Sample)
        {
            // A null list counts as no checks. When several checks share a path, only the first
            // one is used.
            var check = (checks ?? Array.Empty<CodeLanguageSampleCheck>()).FirstOrDefault(c =>
                string.Equals(c.Path, sample.Path, StringComparison.Ordinal));
            if (check == null)
                problems.Add(UiText.Say(sample.Path + " non verificato nel sorgente.",
                    sample.Path + " not checked in the source."));
            else if (!check.Ok)
                problems.Add(UiText.Say(sample.Path + " è sbagliato: " + check.Note + ". Correggi il linguaggio.",
                    sample.Path + " is wrong: " + check.Note + ". Fix the language."));
        }
        // Problems follow the order of preview.Sample, with at most one per sample.
        return problems;
    }
}

/// <summary>
/// One catalog entry: its identity, the extractor it dispatches on, the
/// grammar, and the lazily loaded package behind a declarative language.
/// </summary>
public sealed class CodeLanguage
{
    public string Id { get; init; }
    public string DisplayName { get; init; }
    public string[] Extensions { get; init; }
    public CodeExtractorKind ExtractorKind { get; init; }
    public string GrammarId { get; init; }

    /// <summary>
    /// The manifest-decoded definition; null for code languages. Backed by
    /// <see cref="Package"/>.
    /// </summary>
    public DeclarativeLanguage? Definition => Package?.Language;
    /// <summary>
    /// Definition is null when Package is null or has no Language.
    /// </summary>
    public LanguagePackage? Package { get; init; }
}
