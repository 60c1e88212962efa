using System.Collections;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Ledger of analysis warnings: each text is stored together with its kind.
///
/// The texts are enumerated as plain strings. The kind is kept alongside, so callers can
/// filter by kind instead of matching words in the text.
/// </summary>
public sealed class CodeWarnings : IReadOnlyList<string>
{
    public const string ProjectMissing = "referenced-project-missing";
    public const string ProjectAmbiguous = "referenced-project-ambiguous";
    public const string ProjectNotUsable = "referenced-project-not-usable";
    public const string ReferenceResolved = "reference-resolved-otherwise";
    public const string LibraryMissing = "library-missing";
    public const string FilesNotCompiled = "files-not-compiled";
    public const string FileUnreadable = "file-unreadable";
    public const string DuplicateNames = "names-declared-in-several-files";
    public const string Unresolved = "unresolved-references";
    public const string Bridges = "bridges";
    public const string ExtractorUnavailable = "extractor-unavailable";
    public const string StepFailed = "step-failed";
    public const string LanguageRules = "language-rules";
    public const string EnrichmentRules = "enrichment-rules";
    public const string Descriptions = "descriptions";
    public const string NotAnalyzedHere = "not-analysed-here";
    public const string OptionsAssumed = "compile-options-assumed";
    public const string Other = "other";

    private readonly List<string> _texts = new();
    /// <summary>
    /// Parallel to _texts: index i of both lists is one entry, so every change must touch both
    /// lists.
    /// </summary>
    private readonly List<string> _kinds = new();

    public int Count => _texts.Count;
    public string this[int index] => _texts[index];

    public IEnumerator<string> GetEnumerator() => _texts.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Text given without a kind is filed under Other.
    /// </summary>
    public void Add(string text) => Add(Other, text);

    public void Add(string kind, string text)
    {
        _texts.Add(text);
        // A blank kind is stored as Other, so KindAt never returns a blank kind.
        _kinds.Add(string.IsNullOrWhiteSpace(kind) ? Other : kind);
    }

    public void AddRange(IEnumerable<string> texts)
    {
        // A ledger passed as plain strings keeps its kinds instead of having them all filed under
        // Other.
        if (texts is CodeWarnings typed) { AddRange(typed); return; }
        foreach (var text in texts) Add(text);
    }

    /// <summary>
    /// Appends every entry of another ledger with its kind, optionally rewriting the text.
    /// Skips nothing.
    /// </summary>
    public void AddRange(CodeWarnings other, Func<string, string>? text = null)
    {
        // Count is read once, so appending a ledger to itself copies each entry exactly once
        // rather than looping on the growing list.
        var count = other.Count;
        for (var i = 0; i < count; i++)
            Add(other._kinds[i], text is null ? other._texts[i] : text(other._texts[i]));
    }

    /// <summary>
    /// Appends several warnings, all under the same kind.
    /// </summary>
    public void AddRange(string kind, IEnumerable<string> texts)
    {
        foreach (var text in texts) Add(kind, text);
    }

    /// <summary>
    /// Shortens the ledger back to the given count. Does nothing when the count is negative
    /// or not below the current number of entries.
    /// </summary>
    public void TruncateTo(int count)
    {
        if (count < 0 || count >= _texts.Count) return;
        // Example: with 5 entries, TruncateTo(2) removes the last 3 from both lists.
        _texts.RemoveRange(count, _texts.Count - count);
        _kinds.RemoveRange(count, _kinds.Count - count);
    }

    public string KindAt(int index) => _kinds[index];

    /// <summary>Entries with their kind, for callers that render rather than enumerate.</summary>
    public IEnumerable<(string Kind, string Text)> Typed =>
        _texts.Select((t, i) => (_kinds[i], t));
}
