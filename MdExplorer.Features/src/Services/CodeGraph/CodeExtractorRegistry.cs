using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Registry degli estrattori di linguaggio. Risolve un estrattore per id
/// (quelli dichiarativi sono costruiti a partire dal catalogo del progetto)
/// e ne riporta lo stato in modo leggibile per la UI.
/// </summary>
public sealed class CodeExtractorRegistry : ICodeExtractorRegistry {
  private readonly Dictionary<string, ICodeExtractor> _extractors;
  private readonly CodeLanguageCatalog _catalog;

  public CodeExtractorRegistry(IEnumerable<ICodeExtractor> extractors)
      : this(extractors, CodeLanguageCatalog.BuiltIn) { }

  private CodeExtractorRegistry(IEnumerable<ICodeExtractor> extractors, CodeLanguageCatalog catalog) {
    // Ids are compared case-insensitively, and ToDictionary throws when two extractors share an
    // id, even if they differ only in case.
    _extractors = extractors.ToDictionary(e => e.LanguageId, StringComparer.OrdinalIgnoreCase);
    _catalog = catalog;
  }

  /// <summary>Estrattori specializzati più estrattori dichiarativi da
  /// <c>.cgraph-languages</c> del progetto. Un linguaggio dichiarato sostituisce
  /// quello embedded omonimo. Le fonti con errore restano senza estrattore e
  /// mostrano il <see cref="LanguageDefinitionException.Message"/> come motivo.</summary>
  public ICodeExtractorRegistry ForProject(CodeLanguageCatalog catalog) {
    // Declarative-type extractors are dropped, so the rebuilt registry holds only those built from
    // this catalog.
    var specialized = _extractors.Values
        .Where(e => e is not DeclarativeLanguageExtractor and not TemplatePageExtractor
            and not XmlCatalogExtractor);
    var declarative = catalog.All
        .Where(l => l.Definition is not null)
        .Select<CodeLanguage, ICodeExtractor>(l => l.Definition!.Template is not null ? new TemplatePageExtractor(l.Definition) :
                         l.Definition.Xml is not null ? new XmlCatalogExtractor(l.Definition) :
                         new DeclarativeLanguageExtractor(l.Definition, 60000));
    // Returns a new registry and leaves this instance unchanged.
    return new CodeExtractorRegistry(specialized.Concat(declarative), catalog);
  }

  /// <summary>Estrattore utilizzabile o <c>null</c>.</summary>
  public ICodeExtractor? Get(string languageId) =>
      _extractors.TryGetValue(languageId, out var e) && e.Availability == "ready" ? e : null;

  /// <inheritdoc />
  public string Availability(string languageId) {
    // A registered extractor reports its own status here, even one that Get would refuse as not
    // ready.
    if (_extractors.TryGetValue(languageId, out var e)) return e.Availability;
    if (_catalog.Errors.TryGetValue(languageId, out var error)) return error.Message;

    var language = _catalog.ById(languageId);
    if (language is null) return "linguaggio sconosciuto";
    if (language.ExtractorKind != CodeExtractorKind.TreeSitter) return "estrattore non disponibile";
    return "estrattore tree-sitter non ancora disponibile (grammatica da scaricare, fase F3)";
  }
}
