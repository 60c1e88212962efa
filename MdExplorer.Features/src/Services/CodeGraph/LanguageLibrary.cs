using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Una voce della libreria dei linguaggi — <c>.mde/language-library/&lt;id&gt;/</c>.</summary>
public class LanguageLibraryEntry
{
    public required string Id { get; set; }
    public string? DisplayName { get; set; }
    public int? Version { get; set; }
    public List<string> Extensions { get; set; } = [];
    public bool Database { get; set; }
    /// <summary>
    /// True when language.yml has a template.
    /// </summary>
    public bool Pages { get; set; }
    public List<string> Skills { get; set; } = [];
    public int Findings { get; set; }
    /// <summary>Presente quando la cartella non è un linguaggio utilizzabile: il motivo, che è il messaggio stesso di <see cref="LanguageDefinitionException"/>.</summary>
    public string? Error { get; set; }
}

/// <summary>Voce della tendina dei linguaggi: la versione della libreria si confronta con quella del progetto (<c>.mde/languages/</c>), e serve a dire «c'è l'aggiornamento».</summary>
public sealed class ProjectLanguageEntry : LanguageLibraryEntry
{
    /// <summary>Nella libreria globale c'è un linguaggio con questo id.</summary>
    public bool InLibrary { get; set; }
    /// <summary>
    /// Compared with ProjectVersion through lifted operators, so UpdateAvailable is false if either
    /// version is null. Library 3 and project 2 give true; library 3 and project null give false.
    /// </summary>
    public int? LibraryVersion { get; set; }
    public bool Active { get; set; }
    public int? ProjectVersion { get; set; }
    /// <summary>Quello della libreria è più recente di quanto impacchettato nel progetto.</summary>
    public bool UpdateAvailable => Active && InLibrary && LibraryVersion > ProjectVersion;
    /// <summary>Linguaggi dell'ambiente di sviluppo che lo scelgono.</summary>
    public List<string> UsedBy { get; set; } = [];
}

/// <summary>
/// La libreria dei linguaggi: una cartella sotto il tuo utente, da cui ogni progetto
/// sceglie quelli che gli servono. Contiene pacchetti interi, tale quale sono nei progetti:
/// <c>⟨id⟩/language.yml</c> e le sue skill. Un linguaggio si aggiunge con il suo zip o con
/// la cartella già aperta in explorer.
/// </summary>
public static class LanguageLibrary
{
    public const string FolderName = "language-library";

    public static List<LanguageLibraryEntry> List(string root)
        => Read(root).Values.OrderBy(e => e.DisplayName ?? e.Id, StringComparer.OrdinalIgnoreCase).ToList();

    public static LanguagePackageImport.Result Import(string root, string sourcePath, bool replace)
    {
        // The root is created first so an import into a new library has somewhere to go.
        Directory.CreateDirectory(root);
        return LanguagePackageImport.Import(root, sourcePath, replace);
    }

    /// <summary>false se non c'era.</summary>
    public static bool Remove(string root, string id)
    {
        // A malformed id throws ArgumentException instead of returning false.
        var folder = PackageFolder(root, id);
        if (!Directory.Exists(folder)) return false;
        Directory.Delete(folder, true);
        return true;
    }

    /// <summary>
    /// I linguaggi del progetto e quelli nella libreria: il progetto enumera, la libreria
    /// aggiunge i non utilizzati. Solo per la vista, non riscrive nulla.
    /// </summary>
    public static List<ProjectLanguageEntry> ForProject(string root, string projectPath,
        Func<string, IEnumerable<string>>? usedBy)
    {
        var library = Read(root);
        var project = Read(projectPath, projectSide: true);
        // The union is ordinal, so ids that differ only in case are separate entries.
        return library.Keys.Union(project.Keys, StringComparer.Ordinal)
            .Select(id =>
            {
                library.TryGetValue(id, out var fromLibrary);
                project.TryGetValue(id, out var fromProject);
                // The id comes from the union of both key sets, so at least one lookup succeeds.
                // When both have it, the project's metadata wins and the library supplies only
                // LibraryVersion.
                var meta = fromProject ?? fromLibrary!;
                return new ProjectLanguageEntry
                {
                    Id = id,
                    DisplayName = meta.DisplayName,
                    Version = meta.Version,
                    Extensions = meta.Extensions,
                    Database = meta.Database,
                    Pages = meta.Pages,
                    Skills = meta.Skills,
                    Findings = meta.Findings,
                    Error = meta.Error,
                    InLibrary = fromLibrary is not null,
                    LibraryVersion = fromLibrary?.Version,
                    Active = fromProject is not null,
                    ProjectVersion = fromProject?.Version,
                    UsedBy = (usedBy?.Invoke(id) ?? Enumerable.Empty<string>()).ToList()
                };
            })
            .OrderBy(e => e.DisplayName ?? e.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Copia un linguaggio della libreria nel progetto. Se nel progetto c'è già è un aggiornamento, da cui <paramref name="replace"/>.</summary>
    public static LanguagePackageImport.Result Activate(string root, string projectPath, string id, bool replace)
    {
        var folder = PackageFolder(root, id);
        // An invalid id has already thrown ArgumentException on the line above, before this check.
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException(UiText.Say($"la libreria dei linguaggi non ha il pacchetto '{id}'", $"the language library has no package '{id}'"));
        return LanguagePackageImport.Import(projectPath, folder, replace);
    }

    /// <summary>
    /// Toglie il pacchetto dal progetto. Se un linguaggio dell'ambiente di sviluppo lo usa
    /// non si toglie: il grafo di quel progetto resterebbe senza esploratore,
    /// e la scelta si rimuove da quel linguaggio prima.
    /// </summary>
    public static void Deactivate(string projectPath, string id, IReadOnlyCollection<string> usedBy)
    {
        // A null usedBy does not match this pattern, so it counts as unused. This check runs
        // before the id is validated, so a used package with a bad id reports the usage first.
        if (usedBy is { Count: > 0 })
            throw new InvalidOperationException(UiText.Say(
                $"Il linguaggio '{id}' è scelto per {string.Join(", ", usedBy)}: toglilo prima da lì («Ambiente di sviluppo»).",
                $"The language '{id}' is chosen for {string.Join(", ", usedBy)}: remove it there first («Development environment»)."));
        var folder = PackageFolder(projectPath, id);
        // Deactivating a package the project does not have does nothing.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Mette nella libreria un pacchetto del progetto: lo aggiorna da lì, o lo salva per
    /// usarlo in altri.
    /// </summary>
    public static LanguagePackageImport.Result Adopt(string root, string projectPath, string id, bool replace)
    {
        var folder = PackageFolder(projectPath, id);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException(UiText.Say($"il progetto non ha il pacchetto '{id}'", $"the project has no package '{id}'"));
        // Goes through Import so the library root is created when missing.
        return Import(root, folder, replace);
    }

    /// <summary>L'id arriva da fuori: è un nome di cartella, mai un percorso.</summary>
    private static string PackageFolder(string root, string id)
    {
        // Rejects blank ids, either slash and a leading dot, so "..", ".hidden" and "a/b" never
        // reach Path.Combine.
        if (string.IsNullOrWhiteSpace(id) || id.Contains('/') || id.Contains('\\') || id.StartsWith('.'))
            throw new ArgumentException(UiText.Say($"'{id}' non è un nome di pacchetto", $"'{id}' is not a package name"));
        return Path.Combine(DeclarativeLanguage.FolderOf(root), id);
    }

    private static Dictionary<string, LanguageLibraryEntry> Read(string root, bool projectSide = false)
    {
        var result = new Dictionary<string, LanguageLibraryEntry>(StringComparer.Ordinal);
        // A blank root or a missing languages folder gives an empty result, not an error.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(DeclarativeLanguage.FolderOf(root))) return result;
        var catalog = CodeLanguageCatalog.ForProject(root);
        // Solo i pacchetti: gli altri compaiono fra gli errori.
        foreach (var language in catalog.All.Where(l => l.Package is not null))
        {
            var pkg = language.Package!;
            result[language.Id] = new LanguageLibraryEntry
            {
                Id = language.Id,
                DisplayName = pkg.Language.DisplayName,
                Version = pkg.Language.Version,
                Extensions = pkg.Language.Extensions.ToList(),
                Database = pkg.Language.Database,
                Pages = pkg.Language.Template is not null,
                Skills = pkg.Skills.Select(s => s.Name).ToList(),
                Findings = pkg.Findings.Count
            };
        }
        // An id that loaded as a package keeps its entry. An error is listed only for ids with no
        // package, and the id is used as the display name.
        foreach (var (id, error) in catalog.Errors)
            if (!result.ContainsKey(id))
                result[id] = new LanguageLibraryEntry { Id = id, DisplayName = id, Error = error.Message };
        return result;
    }
}

/// <summary>Una skill del pacchetto. Il nome della cartella <c>skills/&lt;nome&gt;/</c> dev'essere <c>&lt;id del linguaggio&gt;-…</c>, e nel SKILL.md <c>name</c> è quello della cartella; il blocco <c>mde:</c> lo aggiunge chi installa, non si scrive. I file sono tutti quelli della cartella, relativi ad essa e con <c>/</c>.</summary>
public sealed class LanguagePackageSkill
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyDictionary<string, string> Files { get; init; }
}

/// <summary>
/// Le frasi di un linguaggio, in italiano e inglese (<see cref="UiText.Say"/>).
/// Oggi una sola: quella del passo di collegamento.
/// </summary>
public sealed class LanguagePackageMessages
{
    /// <summary>La frase del passo <c>links</c>, letta da <c>progress.links.it</c> e <c>.en</c>.</summary>
    public string? LinksIt { get; init; }
    public string? LinksEn { get; init; }
    /// <summary>
    /// Null when no Italian text is set; ReadMessages always sets both languages.
    /// </summary>
    public string? Links => LinksIt is null ? null : UiText.Say(LinksIt, LinksEn);

    /// <summary>
    /// Solo per leggere il file: i campi di lettura stanno qui, con i nomi YAML in camelCase.
    /// </summary>
    internal sealed class Yaml
    {
        public ProgressYaml? Progress { get; set; }

        internal sealed class ProgressYaml
        {
            public TextYaml? Links { get; set; }
        }

        internal sealed class TextYaml
        {
            public string? It { get; set; }
            public string? En { get; set; }
        }
    }
}

/// <summary>
/// Un pacchetto di linguaggio chiuso in cartella: il DSL (<c>language.yml</c>), le parti
/// scritte come documento (<c>README.md</c>, <c>prompts/code-doc.md</c>), le skill per
/// l'agente e le schede di analisi. La lettura sta qui.
/// </summary>
public sealed class LanguagePackage
{
    public const string DefinitionFile = "language.yml";
    public const string ReadmeFile = "README.md";
    public const string PromptsFolder = "prompts";
    public const string CodeDocPromptFile = "code-doc.md";
    public const string SkillsFolder = "skills";
    public const string SkillFile = "SKILL.md";
    public const string FindingsFolder = "findings";
    public const string MessagesFile = "messages.yml";
    public const int MaxFileBytes = 262144;

    /// <summary>
    /// "rust" and "c-sharp" match; "Rust", "9p" and "-x" do not.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9-]*$", RegexOptions.CultureInvariant);

    public string Id { get; private init; }

    /// <summary>La cartella da cui il pacchetto è stato letto.</summary>
    public string? FolderPath { get; private init; }

    public DeclarativeLanguage Language { get; private init; }
    public string? CodeDocPrompt { get; private init; }
    public string? CodeDocPromptHash { get; private init; }
    public IReadOnlyList<LanguagePackageSkill> Skills { get; private init; }
    public IReadOnlyList<string> Findings { get; private init; }
    public LanguagePackageMessages? Messages { get; private init; }

    /// <summary>Le cartelle dei pacchetti del progetto, escluse quelle che cominciano con un punto.</summary>
    public static IReadOnlyList<string> FoldersOf(string projectPath)
    {
        // FolderOf never receives null; an empty path still returns an empty list below.
        var languages = DeclarativeLanguage.FolderOf(projectPath ?? string.Empty);
        if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(languages)) return [];
        // Ordinal order keeps the list the same on every platform.
        return Directory.EnumerateDirectories(languages)
            .Where(d => !Path.GetFileName(d).StartsWith('.'))
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Legge il pacchetto dalla cartella e lo passa a <see cref="FromFiles"/>. L'id è il nome della cartella.</summary>
    public static LanguagePackage Load(string folder)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Keys always use '/', whatever the platform separator, because FromFiles matches
            // against that form.
            var rel = Path.GetRelativePath(folder, path).Replace('\\', '/');
            // Checked before reading. A file of exactly 262144 bytes passes and one byte more
            // fails; the message shows 262144 / 1024 = 256 KB.
            if (new FileInfo(path).Length > MaxFileBytes)
                throw new LanguageDefinitionException(path,
                    UiText.Say($"più di {MaxFileBytes / 1024} KB: un pacchetto ha regole e testi, non sorgenti",
                        $"larger than {MaxFileBytes / 1024} KB: a package holds rules and texts, not sources"));
            files[rel] = File.ReadAllText(path, Encoding.UTF8);
        }
        // The id is the folder's own name, and FromFiles checks it against IdPattern.
        return FromFiles(Path.GetFileName(folder), folder, files);
    }

    /// <summary>
    /// Un pacchetto di linguaggio: una cartella con le sue parti: <c>language.yml</c>
    /// (obbligatoria), <c>messages.yml</c>, <c>tbox.ttl</c>, il readme, il prompt di
    /// generazione <c>prompts/code-doc.md</c>, le skill <c>skills/&lt;id&gt;-…/*.md</c> e le
    /// schede <c>findings/*.md</c>. Ogni altro file è un errore che dice di che file si tratta.
    /// </summary>
    public static LanguagePackage FromFiles(string id, string folder,
        IReadOnlyDictionary<string, string> files)
    {
        // Turns a '/' key back into a platform path under the folder, so errors name the real
        // file.
        string At(string rel) => Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));
        LanguageDefinitionException Bad(string rel, string italian, string english) =>
            new(At(rel), UiText.Say(italian, english));

        // A null id is checked as an empty string and fails the pattern.
        if (!IdPattern.IsMatch(id ?? string.Empty))
            throw new LanguageDefinitionException(folder, UiText.Say(
                $"'{id}' non è un nome di pacchetto: solo minuscole, cifre e trattini, e comincia con una lettera",
                $"'{id}' is not a package name: lowercase letters, digits and dashes only, starting with a letter"));
        if (!files.TryGetValue(DefinitionFile, out var definition))
            throw Bad(DefinitionFile, "manca: è il file con le regole del linguaggio", "missing: it is the file with the language rules");

        var skillFiles = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        string? prompt = null;
        string? messages = null;
        var findings = new List<string>();
        // Sorted by path, so with several bad files the error always names the first one in
        // ordinal order.
        foreach (var (rel, content) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            // These files are allowed but not stored on the package.
            if (rel is DefinitionFile or ReadmeFile or "tbox.ttl") continue;
            if (rel == PromptsFolder + "/" + CodeDocPromptFile) { prompt = content; continue; }
            if (rel == MessagesFile) { messages = content; continue; }
            var parts = rel.Split('/');
            // Only .md files at least two levels under skills/ count, keyed relative to the skill
            // folder. For example, skills/rust-tests/ref/a.md goes to skill "rust-tests" as
            // "ref/a.md". Any other file under skills/ falls to the error below.
            if (parts.Length >= 3 && parts[0] == SkillsFolder && rel.EndsWith(".md", StringComparison.Ordinal))
                (skillFiles.TryGetValue(parts[1], out var skill) ? skill : skillFiles[parts[1]] = new(StringComparer.Ordinal)) [string.Join('/', parts.Skip(2))] = content;
            else if (parts.Length == 2 && parts[0] == FindingsFolder && rel.EndsWith(".md", StringComparison.Ordinal))
                findings.Add(parts[1]);
            else
                throw Bad(rel, $"file non previsto in un pacchetto di linguaggio (ammessi: {DefinitionFile}, {MessagesFile}, {"tbox.ttl"}, {ReadmeFile}, {PromptsFolder}/{CodeDocPromptFile}, {SkillsFolder}/{id}-…/*.md, {FindingsFolder}/*.md)",
                    $"file not expected in a language package (allowed: {DefinitionFile}, {MessagesFile}, {"tbox.ttl"}, {ReadmeFile}, {PromptsFolder}/{CodeDocPromptFile}, {SkillsFolder}/{id}-…/*.md, {FindingsFolder}/*.md)");
        }

        // A missing prompt is fine; one that is present but blank is an error.
        if (prompt != null && string.IsNullOrWhiteSpace(prompt))
            throw Bad($"{PromptsFolder}/{CodeDocPromptFile}", "è vuoto: se il linguaggio non ha niente da aggiungere al prompt, il file non serve",
                "it is empty: if the language has nothing to add to the prompt, the file is not needed");

        // Skills are checked before language.yml is parsed, so a bad skill is reported even when
        // the definition also has errors.
        var skills = skillFiles
            .OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => ReadSkill(id!, k.Key, k.Value, At))
            .ToList();
        var language = DeclarativeLanguage.Parse(
            definition,
            At(DefinitionFile));
        return new LanguagePackage
        {
            Id = id!,
            FolderPath = folder,
            Language = language,
            Messages = messages is null ? null : ReadMessages(messages, language, At(MessagesFile)),
            CodeDocPrompt = prompt?.Trim(),
            CodeDocPromptHash = prompt is null ? null : Hash(prompt.Trim()),
            Skills = skills,
            Findings = findings
        };
    }

    /// <summary>Il frontmatter è yml fra due righe <c>---</c>: <c>name</c> coincide con la cartella, <c>description</c> è il testo che fa scegliere la skill. Il blocco <c>mde:</c> non si scrive nel pacchetto: lo porta l'installazione.</summary>
    private static LanguagePackageSkill ReadSkill(string id, string name, Dictionary<string, string> files, Func<string, string> pathOf)
    {
        var skillRel = $"{SkillsFolder}/{name}/{SkillFile}";
        LanguageDefinitionException Fail(string italian, string english) =>
            new(pathOf(skillRel), UiText.Say(italian, english));
        // With id "rust", "rust-tests" passes, while "rusty" and "rust-Tests" fail.
        if (!name.StartsWith(id + "-", StringComparison.Ordinal) || !IdPattern.IsMatch(name))
            throw Fail(
                $"la cartella della skill si chiama '{name}': il nome comincia con '{id}-' ed è fatto di minuscole, cifre e trattini",
                $"the skill folder is named '{name}': the name starts with '{id}-' and is made of lowercase letters, digits and dashes");
        // SKILL.md must sit directly in the skill folder; a nested one does not count.
        if (!files.TryGetValue(SkillFile, out var text))
            throw Fail("manca: ogni skill ha il suo SKILL.md", "missing: every skill has its SKILL.md");

        // The header must start at the file's first character. LF and CRLF both match, the lazy
        // group stops at the first closing '---' line, and that line needs a line break after it.
        var match = System.Text.RegularExpressions.Regex.Match(text, @"\A---\r?\n(?<yaml>.*?)\r?\n---\r?\n", System.Text.RegularExpressions.RegexOptions.Singleline);
        if (!match.Success) throw Fail("manca l'intestazione YAML fra due righe '---' (name e description)",
            "the YAML header between two '---' lines (name and description) is missing");
        Dictionary<string, object?> header;
        try
        {
            // An empty header deserializes to null; the empty dictionary then fails the name check
            // below.
            header = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object?>>(match.Groups["yaml"].Value) ?? new();
        }
        catch (YamlException e)
        {
            // The line counts within the header text, one less than the same line in SKILL.md.
            throw Fail($"intestazione YAML, riga {e.Start.Line}: {e.InnerException?.Message ?? e.Message}",
                $"YAML header, line {e.Start.Line}: {e.InnerException?.Message ?? e.Message}");
        }
        // Checked before name and description, so a header with an mde block always fails here.
        if (header.ContainsKey("mde"))
            throw Fail(
                "niente blocco mde: lo scrive MdExplorer quando installa la skill",
                "no mde block: MdExplorer writes it when it installs the skill");
        // name must be a YAML string equal to the folder name, case included; name: 123 fails.
        if (!header.TryGetValue("name", out var named) || named is not string n || n != name)
            throw Fail(
                "name: deve essere '" + name + "', il nome della cartella",
                "name: must be '" + name + "', the folder name");
        if (!header.TryGetValue("description", out var described) || described is not string d || string.IsNullOrWhiteSpace(d))
            throw Fail(
                "description: obbligatoria, è quella che fa scegliere la skill all'agente",
                "description: required, it is what makes the agent pick the skill");
        // Files holds every .md of the skill, SKILL.md included, keyed relative to the skill
        // folder.
        return new LanguagePackageSkill { Name = name, Description = d.Trim(), Files = files };
    }

    /// <summary>La frase del collegamento vale solo dove il linguaggio ha un passo di collegamento: senza template né xml il file è un errore.</summary>
    private static LanguagePackageMessages ReadMessages(string text, DeclarativeLanguage language, string path)
    {
        LanguagePackageMessages.Yaml? read;
        // Keys are matched in camelCase. A key YamlDotNet cannot map, such as a typo, fails as a
        // YamlException with its line.
        try { read = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build().Deserialize<LanguagePackageMessages.Yaml>(text); }
        catch (YamlException e)
        {
            throw new LanguageDefinitionException(path,
                UiText.Say($"riga {e.Start.Line}: {e.InnerException?.Message ?? e.Message}", $"line {e.Start.Line}: {e.InnerException?.Message ?? e.Message}"), e);
        }
        // An empty file deserializes to null and lands here too.
        if (read?.Progress?.Links is not { } links)
            throw new LanguageDefinitionException(path, UiText.Say(
                "non dice niente: l'unica frase prevista è progress.links (it, en); se il pacchetto non ne ha, il file non serve",
                "it says nothing: the only expected text is progress.links (it, en); if the package has none, the file is not needed"));
        if (string.IsNullOrWhiteSpace(links.It) || string.IsNullOrWhiteSpace(links.En))
            throw new LanguageDefinitionException(path, UiText.Say("progress.links: servono tutte e due le lingue, it ed en", "progress.links: both languages are needed, it and en"));
        // Checked last, so a file with both texts still fails when language.yml has neither
        // template nor xml.
        if (language.Template is null && language.Xml is null)
            throw new LanguageDefinitionException(path, UiText.Say(
                "progress.links: il pacchetto non ha un passo di collegamento (né template né xml in language.yml)",
                "progress.links: the package has no linking step (neither template nor xml in language.yml)"));
        return new LanguagePackageMessages { LinksIt = links.It.Trim(), LinksEn = links.En.Trim() };
    }

    private static string Hash(string text)
    {
        using var sha = SHA256.Create();
        // Only the first 4 bytes of the SHA-256 are kept, as eight lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)), 0, 4).ToLowerInvariant();
    }


    /// <summary>
    /// I file <c>.lang.yml</c> che stanno ancora sfusi nella cartella dei linguaggi, senza
    /// una cartella di pacchetto: id → percorso.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FlatFilesOf(string projectPath)
    {
        var languages = DeclarativeLanguage.FolderOf(projectPath ?? string.Empty);
        if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(languages))
            return new Dictionary<string, string>();
        return Directory.EnumerateFiles(languages, "*.lang.yml")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToDictionary(f => Path.GetFileName(f)[..^".lang.yml".Length], f => f, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Ogni file sfuso diventa il suo pacchetto con un solo file. Se la cartella con quell'id esiste già, il file resta dov'è.</summary>
    public static List<string> MigrateFlat(string projectPath)
    {
        var migrated = new List<string>();
        foreach (var (id, path) in FlatFilesOf(projectPath))
        {
            var folder = Path.Combine(DeclarativeLanguage.FolderOf(projectPath), id);
            // If a folder with this id already exists, the flat file stays in place and is not
            // reported.
            if (Directory.Exists(folder)) continue;
            try
            {
                Directory.CreateDirectory(folder);
                File.Move(path, Path.Combine(folder, DefinitionFile));
            }
            catch (FileNotFoundException) { continue; }
            migrated.Add(UiText.Say(
                $".mde-languages/{Path.GetFileName(path)} spostato in .mde-languages/{id}/{DefinitionFile}: un linguaggio ora è una cartella, con regole, prompt e skill",
                $".mde-languages/{Path.GetFileName(path)} moved to .mde-languages/{id}/{DefinitionFile}: a language is now a folder, with rules, prompt and skills"));
        }
        return migrated;
    }
}
