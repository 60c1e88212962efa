namespace MdExplorer.Features.Services.CodeGraph;

using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Importa un pacchetto di linguaggio: un pacchetto cosegnabile — la cartella di
/// `.mde-languages/<id>/`, o lo zip che qualcuno ha costruito — diventa file in
/// `<progetto>/.mde-languages/<id>/`. Lo zip porta un solo pacchetto, in cima al proprio nome
/// (`<id>/language.yml`); la cartella è un pacchetto se c'è `language.yml` in cima.
/// </summary>
public static class LanguagePackageImport
{
    /// <summary>Un pacchetto ha regole e testi, non sorgenti: oltre questo c'è un errore nel file.</summary>
    public const long MaxTotalBytes = 1024 * 1024;
    /// <summary>Il numero massimo di file di un pacchetto (la soglia sopra guarda i byte letti).</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// Importa il pacchetto in `<progetto>/.mde-languages/<id>/`. `sourcePath` è la cartella di un
    /// pacchetto, o un file .zip (l'unico pacchetto che porta), o la cartella che li contiene.
    /// Se il linguaggio è già nel progetto: nega la scrittura, a meno che `replace`.
    /// </summary>
    public static Result Import(string projectPath, string sourcePath, bool replace)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            throw new DirectoryNotFoundException(UiText.Say("progetto non trovato: " + projectPath, "project not found: " + projectPath));
        }
        // Everything is read and checked in memory before anything touches the project.
        var (id, root, files) = Read(sourcePath);

        // Da qui in poi il pacchetto è solo testo: `language.yml` in avanti (schema, malformazioni, conflitti — `from-files`).
        var package = LanguagePackage.FromFiles(id, root, files);

        var packagesRoot = DeclarativeLanguage.FolderOf(projectPath);
        var destination = Path.Combine(packagesRoot, id);
        var catalog = CodeLanguageCatalog.ForProject(projectPath); // tutto quello che il progetto sa già, e di dove viene
        // Name and extension clashes are checked before the existence check and before anything is
        // written. A clash fails even when `replace` is set.
        CheckClashes(package, catalog);
        // This is null when the installed package cannot be read, so the version reported below is
        // 0.
        var existing = catalog.ById(id)?.Package;

        // Replacement depends on the folder on disk, not on the catalog, so an unreadable existing
        // package still counts as present.
        var replaced = Directory.Exists(destination);
        if (replaced && !replace)
        {
            var existingVersion = existing?.Language.Version ?? 0;
            throw new LanguagePackageExistsException(id, existingVersion, package.Language.Version, UiText.Say(
                $"il progetto ha già il linguaggio '{id}'{(existing == null ? " (che oggi non si legge)" : $" versione {existingVersion}")}; il pacchetto da importare è la versione {package.Language.Version}",
                $"the project already has the language '{id}'{(existing == null ? " (which cannot be read today)" : $" version {existingVersion}")}; the package to import is version {package.Language.Version}"));
        }

        // Staging sits under the same root as the destination, so `Directory.Move` stays within
        // one volume. Its name starts with '.', like the hidden names the folder readers here
        // skip.
        Directory.CreateDirectory(packagesRoot);
        var staging = Path.Combine(packagesRoot, $".import-{Guid.NewGuid():N}");
        try
        {
            foreach (var (rel, text) in files)
            {
                // Zip paths were already checked for "..", rooted and drive-letter forms in
                // `ReadZip`. Folder paths come from `GetRelativePath`.
                var target = Path.Combine(staging, id, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Text is written as UTF-8 without a BOM, whatever encoding the source used.
                File.WriteAllText(target, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            // La tbox che l'import scrive è di questa versione di MdExplorer: la `tbox.ttl` del pacchetto
            // in ingresso, se c'è, è della versione di chi l'ha costruito e non la si porta dentro un
            // progetto altrui.
            LanguageTBox.Write(Path.Combine(staging, id));
            // The old folder is deleted only after the new one is fully staged, so a failure while
            // staging leaves it untouched. `Directory.Move` throws if the destination exists,
            // hence the delete first.
            if (replaced)
            {
                Directory.Delete(destination, recursive: true);
            }
            Directory.Move(Path.Combine(staging, id), destination);
        }
        finally
        {
            // After a successful move, staging is left as an empty folder, and it is removed here
            // too.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }

        return new Result
        {
            Id = id,
            DisplayName = package.Language.DisplayName,
            Version = package.Language.Version,
            Folder = destination,
            Replaced = replaced,
            Skills = package.Skills.Select(s => s.Name).ToList(),
            HasPrompt = package.CodeDocPrompt != null,
        };
    }

    /// <summary>
    /// I nomi che questo progetto conosce già: il nome di un linguaggio di oggi non lo prende un
    /// pacchetto, e un'estensione già presa da un linguaggio lo risolverebbe per il linguaggio che
    /// legge per primo — una scelta scritta nel pacchetto deciderebbe da chi gira.
    /// </summary>
    private static void CheckClashes(LanguagePackage package, CodeLanguageCatalog catalog)
    {
        var declared = package.Language;
        var where = Path.Combine(package.FolderPath, "language.yml");
        // An id of a built-in language is refused outright, even if no package in the project uses
        // it.
        if (CodeLanguages.ById(declared.Id) != null)
        {
            throw new LanguageDefinitionException(where, UiText.Say($"id: '{declared.Id}' è già un linguaggio di MdExplorer", $"id: '{declared.Id}' is already a MdExplorer language"), null);
        }
        foreach (var extension in declared.Extensions)
        {
            // The extension is turned into a file name so the catalog resolves it the same way it
            // resolves real files.
            var held = catalog.ForFile("x" + extension);
            // An extension held by a language with the same id (case-insensitive) is not a clash.
            // This lets a package replace itself.
            if (held != null && !string.Equals(held.Id, declared.Id, StringComparison.OrdinalIgnoreCase))
            {
                throw new LanguageDefinitionException(where, UiText.Say($"extensions: '{extension}' è già di {held.DisplayName}", $"extensions: '{extension}' already belongs to {held.DisplayName}"), null);
            }
        }
    }

    /// <summary>
    /// La sorgente, come pacchetto: la sua cartella col suo `language.yml` in cima (e il `tbox.ttl`,
    /// se c'è), oppure uno zip che ne porta uno, oppure una cartella che ne ha uno in una sottocartella
    /// (lo zip estratto, o la cartella dove sta il pacchetto). I file eccedenti — cataloghi pesanti,
    /// sorgenti — non diventano un pacchetto.
    /// </summary>
    private static (string Id, string Root, Dictionary<string, string> Files) Read(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException(UiText.Say("sourcePath è obbligatorio", "sourcePath is required"));
        }
        // A folder is tried first. A file counts as a zip only by its `.zip` extension, in any
        // case.
        if (Directory.Exists(sourcePath))
        {
            return ReadFolder(sourcePath);
        }
        if (File.Exists(sourcePath) && sourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return ReadZip(sourcePath);
        }
        throw new FileNotFoundException(UiText.Say(sourcePath + ": scegli la cartella di un pacchetto di linguaggio o un file .zip", sourcePath + ": choose a language package folder or a .zip file"));
    }

    private static (string Id, string Root, Dictionary<string, string> Files) ReadFolder(string folder)
    {
        // Only one level is searched: `language.yml` here, or in exactly one non-hidden child
        // folder.
        var package = File.Exists(Path.Combine(folder, "language.yml"))
            ? folder
            : OnlyChildWithRules(folder);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(package, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(package, f).Replace('\\', '/');
            if (rel.Split('/').Any(p => p.StartsWith('.'))) continue; // i nascosti sono del sistema: git, finder
            // Sizes are summed before reading. With the count checked before adding, 200 files
            // pass and the 201st throws, as does a total over 1,048,576 bytes.
            total += new FileInfo(f).Length;
            if (total > MaxTotalBytes || files.Count >= MaxEntries)
            {
                throw TooBig(package);
            }
            files[rel] = File.ReadAllText(f, Encoding.UTF8);
        }
        // The id is the folder's name.
        return (Path.GetFileName(package), package, files);
    }

    /// <summary>
    /// La cartella che l'utente ha scelto non è un pacchetto, ma un pacchetto potrebbe starci sotto:
    /// vale se è l'unica sottocartella non nascosta con `language.yml`.
    /// </summary>
    private static string OnlyChildWithRules(string folder)
    {
        // The ordinal sort keeps the list of names in the error message stable.
        var packages = Directory.EnumerateDirectories(folder)
            .Where(d => !Path.GetFileName(d).StartsWith('.') && File.Exists(Path.Combine(d, "language.yml")))
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
        if (packages.Count == 1)
        {
            return packages[0]; // la cartella estratta da uno zip: `tmp/<id>/language.yml`
        }
        var reason = packages.Count > 0
            ? UiText.Say(
                $"ci sono {packages.Count} pacchetti ({string.Join(", ", packages.Select(Path.GetFileName))}): scegli la cartella di uno",
                $"there are {packages.Count} packages ({string.Join(", ", packages.Select(Path.GetFileName))}): choose the folder of one")
            : UiText.Say(
                "non è un pacchetto di linguaggio: manca language.yml (qui o in una sottocartella)",
                "not a language package: language.yml is missing (here or in a subfolder)");
        throw new LanguageDefinitionException(folder, reason, null);
    }

    /// <summary>
    /// Lo zip è il pacchetto, con `language.yml` in cima o sotto un'unica cartella. Se i percorsi
    /// escono dalla cartella del pacchetto, o i dati del pacchetto sono oltre `MaxTotalBytes` byte, o le
    /// voci sono più di `MaxEntries` (saltando le cartelle) — `LanguageDefinitionException`.
    /// </summary>
    private static (string Id, string Root, Dictionary<string, string> Files) ReadZip(string zipPath)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            long total = 0;
            // Si leggono i file .yml e .md (e tbox.ttl), saltando le cartelle e i nomi nascosti (.git, __MACOSX).
            foreach (var entry in zip.Entries)
            {
                // Backslashes are normalised before the path checks, so `..\x` is caught as well.
                var rel = entry.FullName.Replace('\\', '/');
                if (rel.EndsWith('/')) continue;  // le cartelle non occupano byte, non è un pacchetto
                // This runs before the hidden-name skip, so an escaping path fails even inside a
                // hidden folder.
                if (rel.StartsWith('/') || Regex.IsMatch(rel, @"^[A-Za-z]:") || rel.Split('/').Any(p => p == ".."))
                {
                    throw new LanguageDefinitionException(zipPath, UiText.Say(
                        "'" + rel + "': un percorso che esce dalla cartella del pacchetto",
                        "'" + rel + "': a path that leaves the package folder"), null);
                }
                if (rel.Split('/').Any(p => p.StartsWith('.')) || rel.StartsWith("__MACOSX/", StringComparison.Ordinal)) continue; // i nascosti sono del sistema
                if (!rel.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)
                    && !rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileName(rel) != "tbox.ttl")
                {
                    throw new LanguageDefinitionException(zipPath, UiText.Say(
                        "'" + rel + "': in un pacchetto di linguaggio ci sono solo file .yml e .md (e tbox.ttl)",
                        "'" + rel + "': a language package holds only .yml and .md files (and tbox.ttl)"), null);
                }
                // `entry.Length` is the declared uncompressed size, counted before the entry is
                // read.
                total += entry.Length;
                if (total > MaxTotalBytes || entries.Count >= MaxEntries)
                {
                    throw TooBig(zipPath);
                }
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                entries[rel] = reader.ReadToEnd();
            }
        }
        // With `language.yml` at the root, the id comes from its text, and every kept entry is
        // part of the package.
        if (entries.ContainsKey("language.yml"))
        {
            var id = IdOf(entries["language.yml"], zipPath);
            // The root is the zip path joined with the id, not a folder on disk.
            return (id, zipPath + "/" + id, entries);
        }
        // Only a file exactly one folder deep counts: `lang/language.yml` yes, `a/b/language.yml`
        // no.
        var tops = entries.Keys
            .Where(k => k.Contains('/') && k.EndsWith("/language.yml", StringComparison.Ordinal)
                        && k.Count(c => c == '/') == 1)
            .Select(k => k.Split('/')[0])
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();
        if (tops.Count != 1)
        {
            throw new LanguageDefinitionException(zipPath, tops.Count == 0
                ? UiText.Say("non è un pacchetto di linguaggio: manca language.yml (alla radice o in una cartella)", "not a language package: language.yml is missing (at the root or in one folder)")
                : UiText.Say($"ci sono {tops.Count} pacchetti ({string.Join(", ", tops)}): uno zip ne porta uno", $"there are {tops.Count} packages ({string.Join(", ", tops)}): a zip carries one"), null);
        }
        var top = tops[0];
        // The top folder prefix is stripped: `lang/rules/x.yml` becomes `rules/x.yml`.
        var packageFiles = entries
            .Where(e => e.Key.StartsWith(top + "/", StringComparison.Ordinal))
            .ToDictionary(e => e.Key[(top.Length + 1)..], e => e.Value, StringComparer.Ordinal);
        // Besides the package folder, only a root `README.md` is tolerated, and it is not
        // imported.
        var stray = entries.Keys.FirstOrDefault(k => !k.StartsWith(top + "/", StringComparison.Ordinal) && !k.Equals("README.md", StringComparison.Ordinal));
        if (stray != null)
        {
            throw new LanguageDefinitionException(zipPath, UiText.Say($"'{stray}': fuori dalla cartella del pacchetto '{top}/'", $"'{stray}': outside the package folder '{top}/'"), null);
        }
        return (top, zipPath + "/" + top, packageFiles);
    }

    private static string IdOf(string yaml, string zipPath)
    {
        // This matches an `id:` line anywhere in the text, optionally quoted. The id is lowercase,
        // starts with a letter, and may contain digits and hyphens. For example, `id: 'my-lang'`
        // gives `my-lang`.
        var m = Regex.Match(yaml, @"^id:\s*['""]?(?<id>[a-z][a-z0-9-]*)['""]?\s*$", RegexOptions.Multiline);
        if (!m.Success)
        {
            throw new LanguageDefinitionException(zipPath + "/language.yml", UiText.Say("id: obbligatorio", "id: required"), null);
        }
        return m.Groups["id"].Value;
    }

    /// <summary>
    /// 1024 * 1024 / 1024 shows as "1024 KB".
    /// </summary>
    private static LanguageDefinitionException TooBig(string where) => new(
        where, UiText.Say($"più di {MaxTotalBytes / 1024} KB o {MaxEntries} file: un pacchetto ha regole e testi, non sorgenti", $"more than {MaxTotalBytes / 1024} KB or {MaxEntries} files: a package holds rules and texts, not sources"), null);

    /// <summary>Il risultato dell'importazione: il pacchetto scritto e dove sta nel progetto.</summary>
    public sealed class Result
    {
        public string Id { get; init; }
        public string DisplayName { get; init; }
        public int Version { get; init; }
        public string Folder { get; init; }
        public bool Replaced { get; init; }
        public IReadOnlyList<string> Skills { get; init; }
        public bool HasPrompt { get; init; }
    }
}

/// <summary>
/// Il linguaggio è già nel progetto e l'import non ha il permesso di sostituirlo: porta la versione
/// presente (0 se oggi non si legge) e quella del pacchetto in arrivo.
/// </summary>
public sealed class LanguagePackageExistsException : Exception
{
    public string Id { get; }
    public int ExistingVersion { get; }
    public int ImportedVersion { get; }

    /// <summary>
    /// `existing` is 0 when the installed package could not be read.
    /// </summary>
    public LanguagePackageExistsException(string id, int existing, int imported, string message)
        : base(message)
    {
        Id = id;
        ExistingVersion = existing;
        ImportedVersion = imported;
    }
}
