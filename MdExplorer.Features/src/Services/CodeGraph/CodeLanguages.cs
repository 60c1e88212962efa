using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Catalogo dei linguaggi supportati dal grafo del codice.
/// </summary>
public static class CodeLanguages
{
    /// <summary>
    /// Ids are compared ignoring case everywhere in the catalog. A package id differing only in
    /// case from one of these is refused.
    /// </summary>
    public const string CSharp = "csharp";
    public const string VisualBasic = "visualbasic";
    public const string TypeScript = "typescript";
    public const string JavaScript = "javascript";
    public const string Python = "python";
    public const string Java = "java";
    public const string Go = "go";
    public const string Rust = "rust";
    public const string PowerShell = "powershell";
    public const string Cpp = "cpp";

    /// <summary>
    /// This returns null when no id matches, despite the non-nullable type. Require relies on that
    /// to throw its own message.
    /// </summary>
    public static CodeLanguage ById(string id) =>
        All.FirstOrDefault(l => string.Equals(l.Id, id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Il linguaggio di un file per la sua estensione, null se non gestito.</summary>
    public static CodeLanguage? ForFile(string path) =>
        ByExtension.TryGetValue(System.IO.Path.GetExtension(path) ?? string.Empty, out var l) ? l : null;

    /// <summary>Solleva se l'id non è un linguaggio noto: un typo in codeGraph.languages non è "nessun file".</summary>
    public static CodeLanguage Require(string id) =>
        ById(id) ?? throw new System.InvalidOperationException(
            $"Linguaggio '{id}' sconosciuto in codeGraph.languages. Ammessi: {string.Join(", ", All.Select(l => l.Id))}");

    // una sola fonte: id, estensioni, estrattore, grammatica.

    public static readonly System.Collections.Generic.IReadOnlyList<CodeLanguage> All =
    [
        new() { Id = CSharp, DisplayName = "C#", Extensions = [".cs"], ExtractorKind = CodeExtractorKind.Roslyn },
        new() { Id = VisualBasic, DisplayName = "Visual Basic .NET", Extensions = [".vb"], ExtractorKind = CodeExtractorKind.Roslyn },
        new() { Id = TypeScript, DisplayName = "TypeScript", Extensions = [".ts", ".tsx", ".mts", ".cts"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "typescript" },
        new() { Id = JavaScript, DisplayName = "JavaScript", Extensions = [".js", ".jsx", ".mjs", ".cjs"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "javascript" },
        new() { Id = Python, DisplayName = "Python", Extensions = [".py"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "python" },
        new() { Id = Java, DisplayName = "Java", Extensions = [".java"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "java" },
        new() { Id = Go, DisplayName = "Go", Extensions = [".go"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "go" },
        new() { Id = Rust, DisplayName = "Rust", Extensions = [".rs"], ExtractorKind = CodeExtractorKind.TreeSitter, GrammarId = "rust" },
        // motore proprio, non una grammatica
        new() { Id = Cpp, DisplayName = "C / C++", Extensions = [".c", ".cc", ".cpp", ".cxx", ".c++", ".h", ".hh", ".hpp", ".hxx", ".inl", ".ipp"], ExtractorKind = CodeExtractorKind.Clang },
        // motore proprio, non una grammatica
        new() { Id = PowerShell, DisplayName = "PowerShell", Extensions = [".ps1", ".psm1"], ExtractorKind = CodeExtractorKind.PowerShell },
    ];

    /// <summary>
    /// Must stay below All: static initializers run in text order, so moved above it All would
    /// still be null here and the type would fail to initialize. ToDictionary throws if two
    /// built-in languages list the same extension.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, CodeLanguage> ByExtension = All
        .SelectMany(l => l.Extensions.Select(e => (Ext: e, Lang: l)))
        .ToDictionary(t => t.Ext, t => t.Lang, System.StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Il catalogo reale: i linguaggi della piattaforma + ogni cartella di pacchetto
/// con un language.yml valido. Un pacchetto rotto non toglie i linguaggi degli
/// altri: sparisce lui, e il suo errore resta in <see cref="Errors"/>.
/// </summary>
public sealed class CodeLanguageCatalog
{
    public System.Collections.Generic.IReadOnlyList<CodeLanguage> All { get; }

    /// <summary>
    /// Gli errori di caricamento, per id (o per nome della cartella del pacchetto).
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, LanguageDefinitionException> Errors { get; }

    /// <summary>
    /// Le segnalazioni del caricamento che non sono linguaggi né errori: i file
    /// portati dal formato di prima.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Notices { get; }

    private readonly System.Collections.Generic.Dictionary<string, CodeLanguage> _byExtension;

    private CodeLanguageCatalog(
        System.Collections.Generic.List<CodeLanguage> all,
        System.Collections.Generic.Dictionary<string, LanguageDefinitionException> errors,
        System.Collections.Generic.IReadOnlyList<string>? notices = null)
    {
        All = all;
        Errors = errors;
        Notices = notices ?? System.Array.Empty<string>();
        // ToDictionary throws on a repeated extension. ForProject and With reject any package
        // whose extension another loaded language already reads, and that is what keeps this from
        // throwing.
        _byExtension = All.SelectMany(l => l.Extensions.Select(e => (Ext: e, Lang: l)))
            .ToDictionary(t => t.Ext, t => t.Lang, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sposta prima i file nel formato di prima nel formato a cartella, poi carica
    /// il catalogo del progetto con le segnalazioni dello spostamento.
    /// </summary>
    public static CodeLanguageCatalog ForProjectMovingFlatFiles(string? projectPath)
    {
        // Migration runs before loading, so moved files are read as folders in the same call. The
        // list it returns becomes the catalog's Notices.
        var moved = LanguagePackage.MigrateFlat(projectPath);
        return ForProject(projectPath, moved);
    }

    public static CodeLanguageCatalog ForProject(string? projectPath) =>
        ForProject(projectPath, null);

    private static CodeLanguageCatalog ForProject(
        string? projectPath,
        System.Collections.Generic.IReadOnlyList<string>? notices)
    {
        // Ignoring case lets a flat file's id match a folder name that differs only in case.
        // Require's lookup in Errors ignores case for the same reason.
        var errors = new System.Collections.Generic.Dictionary<string, LanguageDefinitionException>(
            System.StringComparer.OrdinalIgnoreCase);
        var folders = LanguagePackage.FoldersOf(projectPath);

        // ciò che resta nel formato di prima: se c'è anche la cartella dello stesso
        // id lo dice, altrimenti indica dove andrà spostato
        foreach (var (id, path) in LanguagePackage.FlatFilesOf(projectPath))
            errors[id] = new LanguageDefinitionException(path,
                folders.Any(f => string.Equals(System.IO.Path.GetFileName(f), id,
                    System.StringComparison.OrdinalIgnoreCase))
                    ? UiText.Say(
                        $"c'è anche il pacchetto .mde-languages/{id}/: tieni uno dei due " +
                        $"(il formato è la cartella) e cancella l'altro",
                        $"there is also the package .mde-languages/{id}/: keep one of " +
                        $"the two (the format is the folder) and delete the other")
                    : UiText.Say(
                        $"formato di prima: apri la finestra «Ambiente di sviluppo» e MdExplorer " +
                        $"lo sposta in .mde-languages/{id}/language.yml",
                        $"old format: open the «Development environment» window and MdExplorer " +
                        $"moves it to .mde-languages/{id}/language.yml"));

        // With no packages, flat files or notices, the shared BuiltIn instance is returned.
        // Notices alone still force a new catalog, so the migration messages are not dropped.
        if (folders.Count == 0 && errors.Count == 0 && (notices == null || notices.Count == 0))
            return BuiltIn;

        var all = CodeLanguages.All.ToList();
        foreach (var folder in folders)
        {
            var name = System.IO.Path.GetFileName(folder);
            // Errors are keyed by folder name here and by def.Id below. A folder whose name
            // differs from its id is checked here only by its folder name.
            if (errors.ContainsKey(name)) continue; // il file nel formato di prima ha già il suo errore

            LanguagePackage package;
            // Only definition and IO errors are caught. One unreadable folder then costs just that
            // package, and any other exception stops the whole load.
            try { package = LanguagePackage.Load(folder); }
            catch (LanguageDefinitionException e) { errors[name] = e; continue; }
            catch (System.IO.IOException e) { errors[name] = new LanguageDefinitionException(folder, e.Message, e); continue; }

            var def = package.Language;
            var yml = System.IO.Path.Combine(folder, "language.yml");

            // The check runs against all, which by now also holds packages loaded earlier in this
            // loop. The first package with a given id stays and later ones become errors. Which
            // one is first depends on the order of folders.
            if (all.Any(l => string.Equals(l.Id, def.Id, System.StringComparison.OrdinalIgnoreCase)))
            {
                errors[def.Id] = new LanguageDefinitionException(yml,
                    UiText.Say($"id: '{def.Id}' è già un linguaggio di MdExplorer", $"id: '{def.Id}' is already a MdExplorer language"));
                continue;
            }

            // un'estensione già di un linguaggio caricato prima resta sua
            var taken = def.Extensions.Select(e => (Ext: e, Owner: all.FirstOrDefault(l => l.Extensions.Contains(e, System.StringComparer.OrdinalIgnoreCase))))
                .FirstOrDefault(x => x.Owner != null);
            // Only the first clashing extension is reported. The package is dropped entirely, not
            // loaded with the remaining extensions.
            if (taken.Owner != null)
            {
                errors[def.Id] = new LanguageDefinitionException(yml,
                    UiText.Say($"extensions: '{taken.Ext}' è già di {taken.Owner.DisplayName}", $"extensions: '{taken.Ext}' already belongs to {taken.Owner.DisplayName}"));
                continue;
            }

            // le pagine dentro un foglio inline le legge un solo linguaggio
            var clash = InlineClash(def, all);
            if (clash != null)
            {
                errors[def.Id] = new LanguageDefinitionException(yml, clash);
                continue;
            }

            // The extensions are copied, so the catalog entry does not share the package's
            // collection.
            all.Add(new CodeLanguage
            {
                Id = def.Id,
                DisplayName = def.DisplayName,
                Extensions = [.. def.Extensions],
                ExtractorKind = CodeExtractorKind.Declarative,
                Package = package,
            });
        }
        return new CodeLanguageCatalog(all, errors, notices);
    }

    /// <summary>
    /// Il catalogo con un linguaggio aggiunto sopra, per provarlo mentre si scrive:
    /// l'id dentro il file è l'unico nome, la cartella è un dettaglio.
    /// </summary>
    public CodeLanguageCatalog With(LanguagePackage package)
    {
        var def = package.Language;
        var yml = System.IO.Path.Combine(package.FolderPath, "language.yml");
        // Only built-in ids are refused. A package already in this catalog with the same id is
        // replaced by the one passed in, which lets an edited definition be tried again.
        if (CodeLanguages.ById(def.Id) != null)
            throw new LanguageDefinitionException(yml,
                UiText.Say($"id: '{def.Id}' è già un linguaggio di MdExplorer", $"id: '{def.Id}' is already a MdExplorer language"));
        // The replaced language is left out before the checks, so it cannot clash with its own
        // extensions.
        var others = All.Where(l => !string.Equals(l.Id, def.Id, System.StringComparison.OrdinalIgnoreCase)).ToList();
        var taken = def.Extensions.Select(e => (Ext: e, Owner: others.FirstOrDefault(l => l.Extensions.Contains(e, System.StringComparer.OrdinalIgnoreCase))))
            .FirstOrDefault(x => x.Owner != null);
        if (taken.Owner != null)
            throw new LanguageDefinitionException(yml,
                UiText.Say($"extensions: '{taken.Ext}' è già di {taken.Owner.DisplayName}", $"extensions: '{taken.Ext}' already belongs to {taken.Owner.DisplayName}"));
        var clash = InlineClash(def, others);
        if (clash != null) throw new LanguageDefinitionException(yml, clash);
        others.Add(new CodeLanguage
        {
            Id = def.Id,
            DisplayName = def.DisplayName,
            Extensions = [.. def.Extensions],
            ExtractorKind = CodeExtractorKind.Declarative,
            Package = package,
        });
        // The old error for this id is dropped, since the language now loads. Errors kept under a
        // folder name that differs from the id stay as they are.
        return new CodeLanguageCatalog(others,
            Errors.Where(e => !string.Equals(e.Key, def.Id, System.StringComparison.OrdinalIgnoreCase))
                .ToDictionary(e => e.Key, e => e.Value, System.StringComparer.OrdinalIgnoreCase),
            Notices);
    }

    /// <summary>
    /// Il messaggio se un altro linguaggio legge già un'estensione di foglio inline
    /// di questo. Null se non c'è conflitto o il linguaggio non tocca i fogli.
    /// </summary>
    private static string? InlineClash(DeclarativeLanguage def, System.Collections.Generic.IEnumerable<CodeLanguage> others)
    {
        // A language without inline extensions never clashes. Languages with no Definition or no
        // inline section are skipped by the null chain below.
        var mine = def.Template?.Inline?.Extensions;
        if (mine == null) return null;
        foreach (var l in others)
        {
            var theirs = l.Definition?.Template?.Inline?.Extensions;
            var shared = theirs?.FirstOrDefault(e => mine.Contains(e, System.StringComparer.OrdinalIgnoreCase));
            if (shared != null)
                return UiText.Say(
                    $"template.inline.extensions: le pagine dentro i file '{shared}' le legge già {l.DisplayName}",
                    $"template.inline.extensions: the pages inside '{shared}' files are already read by {l.DisplayName}");
        }
        return null;
    }

    /// <summary>Il linguaggio che legge le pagine dentro i fogli inline con questa estensione.</summary>
    public CodeLanguage? InlineFor(string? extension) =>
        All.FirstOrDefault(l => l.Definition?.Template?.Inline?.Extensions
            .Contains(extension ?? string.Empty, System.StringComparer.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Il linguaggio di un file del grafo: per una pagina inline quello della
    /// pagina, non del foglio che la ospita.
    /// </summary>
    public string? LanguageOf(CodeSourceFile file) =>
        CodeInlinePages.IsInline(file.LogicalPath)
            ? InlineFor(System.IO.Path.GetExtension(CodeInlinePages.HostOf(file.LogicalPath)))?.Id
            : ForFile(file.AbsolutePath)?.Id;

    public CodeLanguage? ById(string id) =>
        All.FirstOrDefault(l => string.Equals(l.Id, id, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The lookup includes the dot and ignores case, so "A.CS" finds C#. A file with no extension
    /// gives "", which no language lists, so the result is null.
    /// </summary>
    public CodeLanguage? ForFile(string path) =>
        _byExtension.TryGetValue(System.IO.Path.GetExtension(path) ?? string.Empty, out var l) ? l : null;

    /// <summary>
    /// Come CodeLanguages.Require, ma se il linguaggio esiste ed è rotto dice
    /// perché.
    /// </summary>
    public CodeLanguage Require(string id)
    {
        var found = ById(id);
        if (found != null) return found;
        // A broken package has no language but does have an error. The message then gives the load
        // error, not "unknown".
        if (Errors.TryGetValue(id, out var e))
            throw new System.InvalidOperationException(
                UiText.Say($"Il linguaggio '{id}' non si può usare: {e.Message}", $"The language '{id}' cannot be used: {e.Message}"), e);
        var folder = $".mde-languages/{id}/language.yml";
        throw new System.InvalidOperationException(UiText.Say(
            $"Linguaggio '{id}' sconosciuto in codeGraph.languages. Ammessi: " +
            $"{string.Join(", ", All.Select(l => l.Id))}; un linguaggio nuovo è un pacchetto in {folder}",
            $"Unknown language '{id}' in codeGraph.languages. Allowed: " +
            $"{string.Join(", ", All.Select(l => l.Id))}; a new language is a package in {folder}"));
    }

    /// <summary>Solo la piattaforma.</summary>
    public static readonly CodeLanguageCatalog BuiltIn = new(
        CodeLanguages.All.ToList(), new(System.StringComparer.OrdinalIgnoreCase));
}

/// <summary>Un linguaggio che il grafo troverebbe tra i file del progetto aperto.</summary>
public sealed class DetectedLanguage
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public int Files { get; set; }

    public CodeExtractorKind ExtractorKind { get; set; }

    /// <summary>
    /// "ready" se gli estrattori sono qui; altrimenti come installarli.
    /// </summary>
    public string Availability { get; set; }

    /// <summary>
    /// La grammatica tree-sitter che manca. Con <see cref="GrammarSizeKb"/> è il
    /// dato che il pannello mostra. Null se la grammatica è già qui o il
    /// linguaggio non è tree-sitter.
    /// </summary>
    public string? GrammarId { get; set; }

    /// <summary>
    /// This is set under the same condition as GrammarId. It is also null when the grammar catalog
    /// has no entry for the id.
    /// </summary>
    public int? GrammarSizeKb { get; set; }

    /// <summary>
    /// Il peso del compilatore se manca (estrattore clang). Null se c'è già o il
    /// linguaggio non usa clang.
    /// </summary>
    public int? CompilerSizeMb { get; set; }

    /// <summary>
    /// Il pacchetto dichiarativo che ha reso questo linguaggio rilevabile —
    /// relativo alla radice del progetto (".mde-languages/&lt;id&gt;/"). Null per
    /// i linguaggi di piattaforma.
    /// </summary>
    public string? DefinitionPath { get; set; }
}

/// <summary>
/// Un pacchetto rotto nel progetto aperto.
/// </summary>
public sealed class LanguageDefinitionProblem
{
    /// <summary>L'id del pacchetto (la sua cartella in .mde-languages).</summary>
    public string Id { get; set; }
    /// <summary>Il file che non va, relativo alla radice del progetto.</summary>
    public string DefinitionPath { get; set; }
    /// <summary>Il messaggio dell'errore.</summary>
    public string Message { get; set; }
}

public static class CodeLanguageDetector
{
    /// <summary>
    /// Only built-in languages are counted here. Package languages need the overload that takes a
    /// catalog.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<DetectedLanguage> Detect(
        System.Collections.Generic.IEnumerable<string> files, ICodeExtractorRegistry extractors) =>
        Detect(files, extractors, CodeLanguageCatalog.BuiltIn);

    /// <summary>
    /// Quali linguaggi del catalogo si troverebbero tra questi file, col numero di
    /// file e cosa manca per leggerli; i più frequenti prima.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<DetectedLanguage> Detect(
        System.Collections.Generic.IEnumerable<string> files, ICodeExtractorRegistry extractors,
        CodeLanguageCatalog catalog)
    {
        // Ordinal is enough here, because the keys are the Id strings of the catalog's own
        // languages.
        var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var f in files)
            if (catalog.ForFile(f) is { } lang)
                counts[lang.Id] = counts.TryGetValue(lang.Id, out var n) ? n + 1 : 1;

        // The catalog order is built-ins first, then packages. OrderByDescending is stable, so
        // languages with equal file counts keep that order.
        return catalog.All.Where(l => counts.ContainsKey(l.Id))
            .Select(l => new DetectedLanguage
            {
                Id = l.Id,
                DisplayName = l.DisplayName,
                Files = counts[l.Id],
                ExtractorKind = l.ExtractorKind,
                Availability = extractors.Availability(l.Id),
                DefinitionPath = l.Package != null ? ".mde-languages/" + l.Id + "/" : null,
                GrammarId = extractors.Availability(l.Id) != "ready" && l.ExtractorKind == CodeExtractorKind.TreeSitter
                    ? Grammars.GrammarCatalog.ForLanguage(l.Id)?.Id : null,
                GrammarSizeKb = extractors.Availability(l.Id) != "ready" && l.ExtractorKind == CodeExtractorKind.TreeSitter
                    ? Grammars.GrammarCatalog.ForLanguage(l.Id)?.ApproxSizeKb : null,
                CompilerSizeMb = extractors.Availability(l.Id) != "ready" && l.ExtractorKind == CodeExtractorKind.Clang
                    ? Clang.ClangToolchain.ApproxDownloadMb(Grammars.GrammarCatalog.CurrentRid())
                    : null,
            })
            .OrderByDescending(d => d.Files)
            .ToList();
    }

}

/// <summary>
/// I file del grafo di un linguaggio: la cartella, i file sorgente, le loro
/// codifiche per path e, se c'è, la fonte da cui leggerli.
/// </summary>
public sealed record CodeLanguageFiles(
    string? Folder, System.Collections.Generic.IReadOnlyList<CodeSourceFile> Files,
    System.Collections.Generic.IReadOnlyDictionary<string, string> Encodings,
    ICodeSources? Sources = null);
public sealed class CodeLanguageFolder
{
    public string? Folder { get; set; }
    public int Files { get; set; }
}
