using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Il capitolo del linguaggio nel prompt dell'agente. Dove un sorgente non ha un
/// prompt di linguaggio proprio, il corpo e la versione restano intatti.
/// </summary>
public sealed class CodeDocLanguagePrompts(CodeLanguageCatalog catalog, CodeDocPromptSections? sections = null)
{
    /// <summary>
    /// A null catalog fails at construction; null sections fall back to CodeDocPromptSections.None,
    /// so later calls never check for null.
    /// </summary>
    private readonly CodeLanguageCatalog _catalog =
        catalog ?? throw new ArgumentNullException(nameof(catalog));
    private readonly CodeDocPromptSections _sections =
        sections ?? CodeDocPromptSections.None;

    /// <summary>
    /// Il pacchetto del linguaggio del sorgente, se il catalogo lo conosce e ha un
    /// prompt proprio; altrimenti <c>null</c>.
    /// </summary>
    public LanguagePackage PackageOf(CodeScript ast) =>
        _catalog.ById(ast?.Header?.Language ?? string.Empty)?.Package is { CodeDocPrompt: not null } p
            ? p
            : null;

    /// <summary>
    /// Versione del prompt di partenza: quella delle sezioni, col marcatore del
    /// pacchetto del linguaggio quando ne ha uno.
    /// </summary>
    public string VersionFor(string baseVersion, CodeScript ast)
        => Version(_sections.VersionFor(baseVersion, ast), PackageOf(ast));

    /// <summary>
    /// La stessa formula su un pacchetto già risolto: <c>base+id.hash</c>, oppure la
    /// base invariata.
    /// </summary>
    public static string Version(string baseVersion, LanguagePackage package)
        => baseVersion is not null && package?.CodeDocPromptHash is { } h
            ? $"{baseVersion}+{package.Id}.{h}"
            : baseVersion;

    /// <summary>
    /// Il prompt di partenza, col capitolo di ogni linguaggio dei sorgenti che ne ha uno.
    /// </summary>
    public string BodyFor(string skillBody, IEnumerable<CodeScript> asts)
    {
        // Materialised once because the scripts are read twice, by Keep and by PackageOf.
        var list = asts.ToList();
        return WithLanguages(CodeDocPromptSections.Keep(skillBody, list),
            list.Select(PackageOf).Where(p => p is not null));
    }

    /// <summary>
    /// Accoda al prompt un capitolo per linguaggio, un pacchetto per id, in ordine
    /// ordinale dell'id. Senza pacchetti restituisce il testo invariato.
    /// </summary>
    public static string WithLanguages(string skillBody,
        IEnumerable<LanguagePackage> packages)
    {
        // One chapter per package id, keeping the first seen, in ordinal id order, so the body
        // does not depend on the order of the sources. Two C# files give one C# chapter.
        var list = packages.GroupBy(p => p.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(p => p.Id, StringComparer.Ordinal)
            .ToList();
        // With no chapters the body comes back exactly as given, not even trimmed.
        if (list.Count == 0)
            return skillBody;
        // Trailing whitespace is trimmed so each chapter is preceded by exactly one blank line.
        var sb = new StringBuilder(skillBody.TrimEnd());
        foreach (var p in list)
            sb.Append("\n\n---- LINGUAGGIO ").Append(p.Language.DisplayName).Append(" ----\n")
              .Append("Quello che serve sapere del linguaggio dei sorgenti, oltre alle regole sopra (che valgono comunque):\n\n")
              .Append(p.CodeDocPrompt);
        return sb.ToString();
    }
}
