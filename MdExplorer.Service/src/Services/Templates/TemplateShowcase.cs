using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MdExplorer.Features.Services;
using MdExplorer.Features.Templates;
using MdExplorer.Services.Git;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.Templates;

/// <summary>
/// La vetrina dei template: titolo, descrizione, versione, lingue e
/// l'indirizzo di una presentazione si leggono dal manifesto versionato nel
/// ramo di lavoro del repository del template. Non si clona il repository
/// intero: il checkout è superficiale e sparso, con la sola cartella del
/// manifesto, a una chiave per sorgente e commit. Una copia per ramo si
/// tiene finché non se ne scarica una più nuova.
/// Se il manifesto non nomina una presentazione, la vetrina ne compone una
/// segnaposto (<see cref="StandInDeck"/>).
/// </summary>
public sealed class TemplateShowcase(INativeGitRunner git, Microsoft.Extensions.Logging.ILogger<TemplateShowcase> logger) : ITemplateShowcase
{
    public const string Route = "/api/templateshowcase";
    const string CacheFolder = "template-cache";
    const string DoneSuffix = ".ok";

    static readonly Regex LanguageCode = new("^[a-z]{2}$", RegexOptions.Compiled);
    /// <summary>
    /// A key is the 16-hex source folder, a slash, then the 40-hex commit from ls-remote. It can
    /// hold no dot, backslash or second slash, so a key that arrives from a route cannot name a
    /// folder outside the cache.
    /// </summary>
    static readonly Regex Key = new("^[0-9a-f]{16}/[0-9a-f]{40}$", RegexOptions.Compiled);
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    private static string CacheRoot => Path.Combine(CrossPlatformPath.GetAppDataPath(), CacheFolder);

    /// <summary>
    /// Tutto un fallimento, in un punto solo: irraggiungibile, manifesto
    /// illeggibile, presentazione mancante. Chi chiede la descrizione sa
    /// allora che <c>FileOf</c> ha un checkout di questo template da servire.
    /// </summary>
    public async Task<TemplateShowcaseEntry> DescribeAsync(string url, string language, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw Problem("Manca l'indirizzo del template.", "The template address is missing.");
        CheckLanguage(language);
        // The trimmed address is what gets hashed and matched against the catalog, so surrounding
        // spaces never create a second cache folder.
        url = url.Trim();

        var (branch, head) = await DefaultBranchAsync(url, ct);
        var key = await CheckoutAsync(url, branch, head, ct);
        var manifest = ManifestIn(key, branch);

        // Il manifesto serve per inseguire la struttura corretta, ma non
        // promette che i testi siano già stati riallineati al bilingue.
        // Quando il branch di default non parla ancora `language`, vanno
        // mantenute due coordinate distinte:
        // - `branch` resta la porta di lingua mostrata all'utente e scelta poi;
        // - `structure` viene risolta per leggere il file .mde-template corretto.
        var speaks = manifest.Languages.ContainsKey(language);
        // The structure branch may differ from the default branch. The default branch is still
        // reported as the language door, but the manifest and slides come from the structure
        // branch.
        var structure = speaks
            ? manifest.Languages[language].Structure
            // Senza ingresso nella lingua chiesta vale il primo ingresso,
            // nell'ordine del manifesto.
            : manifest.Languages.First().Value.Structure;
        if (structure != branch)
        {
            var tip = await TipAsync(url, structure, ct);
            // This is a separate checkout under its own key. From here on, key and Page point at
            // the structure branch, not the default one.
            key = await CheckoutAsync(url, structure, tip, ct);
            var here = ManifestIn(key, structure);
            // Both branches must carry the same template id, because a repository holds one
            // template only.
            if (here.Id != manifest.Id)
                throw Problem(
                    $"Il ramo '{structure}' di {url} porta il template '{here.Id}', il ramo '{branch}' '{manifest.Id}': un repository porta un template solo.",
                    $"The branch '{structure}' of {url} carries the template '{here.Id}', the branch '{branch}' '{manifest.Id}': a repository carries one template only.");
            manifest = here;
        }

        // Una presentazione che il manifesto nomina e il ramo non contiene
        // è l'errore che vale la pena incrociare adesso.
        var slides = manifest.SlidesFor(language);
        // The slides are checked in the checkout that key now names, which is the one FileOf will
        // later serve.
        if (slides != null && FileOf(key, slides.Value.file) == null)
            throw Problem(
                $"Il manifesto di «{manifest.Title}» nomina le slide {slides.Value.file}, che nel ramo '{structure}' non ci sono.",
                $"The manifest of «{manifest.Title}» names the slides {slides.Value.file}, which are not in the branch '{structure}'.");

        var (title, description) = Texts(url, language, manifest);

        // La riga della vetrina legge la versione e le lingue dal manifesto
        // corretto.
        return new TemplateShowcaseEntry
        {
            Url = url,
            Id = manifest.Id,
            Kind = manifest.Kind,
            Title = title,
            Description = description,
            Version = manifest.Version,
            Languages = manifest.Languages.Keys.ToList(),
            Speaks = speaks,
            SlidesLanguage = slides is null ? null : slides.Value.language,
            Theory = speaks && manifest.Theory is not null && manifest.Theory.ContainsKey(language),
            Page = slides is null
                ? $"{Route}/standin/{key}?language={language}"
                : $"{Route}/deck/{key}/{slides.Value.file}",
        };
    }

    /// <summary>
    /// Il file di una presentazione già scaricata per questa descrizione, o
    /// <c>null</c> se non c'è o il percorso non ne esce. Le chiavi non
    /// contengono <c>.</c>, e il controllo resta: è tutto ciò che so di
    /// queste stringhe quando me le fa passare una rotta.
    /// </summary>
    public string? FileOf(string key, string path)
    {
        if (key is null || !Key.IsMatch(key) || string.IsNullOrWhiteSpace(path)) return null;
        var root = Path.GetFullPath(Path.Combine(CacheRoot, key.Replace('/', Path.DirectorySeparatorChar)));
        if (!File.Exists(root + DoneSuffix)) return null;
        // The trailing separator keeps a sibling such as ".mde-template-x" from passing the prefix
        // test. Only files under the manifest folder are served.
        var inside = Path.Combine(root, ".mde-template") + Path.DirectorySeparatorChar;
        // GetFullPath resolves "..", so a path that climbs out of the manifest folder fails the
        // StartsWith check below.
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(inside, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }

    /// <summary>
    /// La presentazione segnaposto di un template che non ne ha ancora una,
    /// composta dal manifesto nella cache della vetrina. Non si scrive su
    /// disco: il deck torna come testo, nella lingua
    /// <paramref name="language"/>; <paramref name="key"/> è la chiave di
    /// cache del checkout.
    /// </summary>
    public string StandInDeck(string key, string language)
    {
        CheckLanguage(language);
        // La chiave è controllata come in FileOf: lo stand-in è pubblico.
        if (key is null || !Key.IsMatch(key) || !File.Exists(Path.Combine(CacheRoot, key) + DoneSuffix))
            throw Problem(
                "Questo template non è nella cache della vetrina: riaprila.",
                "This template is not in the showcase cache: open it again.");
        // Il file di fine scaricamento porta indirizzo e ramo.
        var sentence = File.ReadAllLines(Path.Combine(CacheRoot, key) + DoneSuffix);
        // The branch feeds only the error messages of ManifestIn. A marker without a second line
        // falls back to the key.
        var branch = sentence.ElementAtOrDefault(1) ?? key;
        var manifest = ManifestIn(key, branch);
        var (title, description) = Texts(sentence.ElementAtOrDefault(0), language, manifest);
        // Any code other than "it" renders the English texts.
        var it = language == "it";
        // Le lingue vere del ramo, non quelle chieste.
        var spoken = string.Join(", ", manifest.Languages.Keys.Select(l => LanguageName(l, it)));
        var note = manifest.Languages.ContainsKey(language)
            ? (it ? "Lingue: " : "Languages: ") + spoken
            : (it ? "Solo in: " : "Only in: ") + spoken;
        // Solo nella lingua dell'interfaccia.
        var kind = manifest.Kind switch
        {
            "method" => it ? "Metodo" : "Method",
            "foundation" => it ? "Strato comune" : "Common layer",
            _ => it ? "Progetto completo" : "Complete project",
        };
        return $"""
            ---
            document_type: slides
            ---

            # {title}

            {description}

            {kind} · {manifest.Version} · {note}

            *{(it ? "Questo template non ha ancora una presentazione." : "This template has no presentation yet.")}*

            """;
    }

    /// Il progetto vuoto e quello della città agente sono deck inclusi
    /// nell'assembly come risorse.
    public string EmptyProjectDeck(string language) => BuiltInDeck("empty", language);

    public string AgentCityDeck(string language) => BuiltInDeck("agent-city", language);

    private static string BuiltInDeck(string name, string language)
    {
        CheckLanguage(language);
        var code = typeof(TemplateShowcase).Assembly;
        // Distinct stops an "en" request from trying the same resource twice. Any other language
        // falls back to English.
        foreach (var wanted in new[] { language, "en" }.Distinct())
        {
            using var stream = code.GetManifestResourceStream(BuiltInDeckResource(name, wanted));
            if (stream is null) continue;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        // Non al cliente: una build incompleta non è un errore di chi apre la
        // pagina.
        throw new InvalidOperationException($"MdExplorer non contiene {BuiltInDeckResource(name, "en")}: la build è incompleta.");
    }

    public static string BuiltInDeckResource(string name, string language) => $"MdExplorer.Service.project-templates.{name}.{language}.md";

    static void CheckLanguage(string language)
    {
        if (!LanguageCode.IsMatch(language ?? string.Empty))
            throw Problem($"'{language}' non è un codice di lingua (it, en…).", $"'{language}' is not a language code (it, en…).");
    }

    /// <summary>
    /// Il testo che lo schermo scrive: il catalogo se quel repository lo
    /// nomina (il filo è l'indirizzo esatto), nella lingua chiesta o in
    /// inglese; altrimenti il manifesto.
    /// </summary>
    static (string Title, string Description) Texts(string url, string language, TemplateManifest manifest)
    {
        var entry = TemplateCatalogResource.Entries().FirstOrDefault(e => e.Url == url);
        // Lookup order is requested language, then English, then the manifest's own text. The
        // catalog entry must match the trimmed address exactly.
        string Of(Dictionary<string, string>? texts, string own) =>
            texts?.GetValueOrDefault(language) ?? texts?.GetValueOrDefault("en") ?? own;
        return (Of(entry?.Title, manifest.Title), Of(entry?.Description, manifest.Description));
    }

    static string LanguageName(string code, bool it) => code switch { "it" => it ? "italiano" : "Italian", "en" => it ? "inglese" : "English", _ => code };

    /// <summary>
    /// Il manifesto del ramo, e dev'esserci esattamente il suo: un ramo
    /// senza manifesto non è questo genere di repository, e più manifesti
    /// non sono compatibili con un template solo per repository.
    /// </summary>
    TemplateManifest ManifestIn(string key, string where)
    {
        var reserved = Path.Combine(CacheRoot, key.Replace('/', Path.DirectorySeparatorChar), ".mde-template");
        var files = Directory.Exists(reserved)
            ? Directory.GetDirectories(reserved).Where(d => File.Exists(Path.Combine(d, "mde-template.yml"))).Select(Path.GetFileName).ToList()
            : [];
        // Only subfolders that contain mde-template.yml count. With exactly one, its folder name
        // is the template id.
        if (files.Count != 1)
            throw Problem(
                files.Count == 0
                    ? $"Il ramo '{where}' non ha il manifesto .mde-template/<id>/mde-template.yml: non è un template di MdExplorer."
                    : $"Il ramo '{where}' ha più manifesti ({string.Join(", ", files)}): un repository porta un template solo.",
                files.Count == 0
                    ? $"The branch '{where}' has no manifest .mde-template/<id>/mde-template.yml: it is not an MdExplorer template."
                    : $"The branch '{where}' has several manifests ({string.Join(", ", files)}): a repository carries one template only.");
        return TemplateManifestReader.ReadOrThrow(
            File.ReadAllText(Path.Combine(reserved, files[0]!, "mde-template.yml")), files[0]!,
            TemplateManifest.PathOf(files[0]!) + " (" + where + ")");
    }

    private async Task<(string branch, string head)> DefaultBranchAsync(string url, CancellationToken ct)
    {
        // The timeout is 300,000 ms, five minutes, which leaves room for slow remotes.
        var r = await git.RunAsync(CacheRootReady(), ["ls-remote", "--symref", "--", url, "HEAD"], ct, timeoutMs: 300_000);
        if (!r.Ok) throw Unreachable(url, r);
        string? branch = null, head = null;
        // The expected output has two lines, "ref: refs/heads/main<TAB>HEAD" and "<40-hex
        // commit><TAB>HEAD". Other lines are skipped.
        foreach (var line in (r.Stdout ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var cells = line.Split('\t');
            if (cells.Length != 2 || cells[1].Trim() != "HEAD") continue;
            if (cells[0].StartsWith("ref: refs/heads/", StringComparison.Ordinal))
                branch = cells[0]["ref: refs/heads/".Length..].Trim();
            else head = cells[0].Trim();
        }
        // An empty repository has no HEAD to resolve, so one or both values stay null.
        return branch is null || head is null
            ? throw Problem(
                $"Il repository {url} non dice qual è il suo ramo principale: è vuoto?",
                $"The repository {url} does not tell its main branch: is it empty?")
            : (branch, head);
    }

    private async Task<string> TipAsync(string url, string branch, CancellationToken ct)
    {
        var r = await git.RunAsync(CacheRootReady(), ["ls-remote", "--", url, "refs/heads/" + branch], ct, timeoutMs: 300_000);
        if (!r.Ok) throw Unreachable(url, r);
        // The output is "<commit><TAB>refs/heads/<branch>". Empty output means the branch does not
        // exist on the remote.
        var tip = (r.Stdout ?? "").Split('\t').FirstOrDefault()?.Trim();
        return string.IsNullOrEmpty(tip)
            ? throw Problem(
                $"Il manifesto di {url} dichiara il ramo '{branch}', che nel repository non c'è.",
                $"The manifest of {url} declares the branch '{branch}', which is not in the repository.")
            : tip;
    }

    /// <summary>
    /// Scarico del ramo di lavoro a una chiave per la sorgente e il commit:
    /// rivedere un ramo dà un commit nuovo, e la copia del commit vecchio è
    /// tolta via.
    /// </summary>
    private async Task<string> CheckoutAsync(string url, string branch, string tip, CancellationToken ct)
    {
        var source = SourceHash(url, branch);
        var key = source + "/" + tip;
        var target = Path.Combine(CacheRoot, source, tip);
        // There is one gate per source and commit, so two requests for the same commit share a
        // single clone. Different commits download in parallel.
        var gate = Locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // The marker is written only after both clone and sparse-checkout succeed. A folder
            // without one is the remainder of a failed or interrupted run, and it is wiped before
            // cloning again.
            if (File.Exists(target + DoneSuffix)) return key;
            DeleteTree(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Sparso: si scarica soltanto la cartella del manifesto. Il filtro
            // blob:none lascia scendere gli alberi e scarica solo i blob che servono.
            var clone = await git.RunAsync(CacheRootReady(),
                ["clone", "-q", "--depth", "1", "--filter=blob:none", "--sparse", "--branch", branch, "--", url, target], ct, timeoutMs: 300_000);
            // A failed clone leaves no marker and its partial tree is removed, so the next request
            // starts clean.
            if (!clone.Ok) { DeleteTree(target); throw Unreachable(url, clone); }
            var narrow = await git.RunAsync(target, ["sparse-checkout", "set", ".mde-template"], ct, timeoutMs: 300_000);
            if (!narrow.Ok) { DeleteTree(target); throw Unreachable(url, narrow); }
            // Line one is the address and line two the branch. StandInDeck reads them back in that
            // order.
            File.WriteAllText(target + DoneSuffix, url + "\n" + branch + "\n");
            // Pruning runs only after the new marker exists, so a complete copy of this source is
            // always on disk. Its siblings are older commits of the same address and branch.
            PruneOlder(Path.GetDirectoryName(target)!, tip);
            return key;
        }
        finally
        {
            gate.Release();
        }
    }

    // La copia vecchia si toglie solo se nessuno la sta scaricando adesso.
    // Alla peggio la copia rimane fino alla prossima volta.
    private void PruneOlder(string folder, string keep)
    {
        foreach (var done in Directory.GetFiles(folder, "*" + DoneSuffix))
        {
            var old = Path.GetFileNameWithoutExtension(done);
            if (old == keep) continue;
            // A count of zero means another caller holds the gate for that older commit and is
            // downloading it now, so it is left in place.
            if (Locks.TryGetValue(Path.GetFileName(folder) + "/" + old, out var gate) && gate.CurrentCount == 0) continue;
            // The marker goes first, so FileOf and the cache check stop treating the copy as
            // complete before its files disappear. If the marker cannot be deleted, the tree is
            // kept too.
            try { File.Delete(done); }
            catch (IOException) { continue; }
            DeleteTree(Path.Combine(folder, old));
        }
    }

    /// <summary>Una cartella per sorgente: i primi 16 caratteri dello SHA-256 di indirizzo e ramo.</summary>
    private static string SourceHash(string url, string branch) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url + "\n" + branch))).ToLowerInvariant()[..16];

    private static string CacheRootReady() { Directory.CreateDirectory(CacheRoot); return CacheRoot; }

    private static InvalidOperationException Unreachable(string url, GitResult r) =>
        Problem($"Non raggiungo il template {url}: {r.Describe()}", $"I cannot reach the template {url}: {r.Describe()}");

    // Git lascia file di sola lettura: si rendono normali prima di
    // cancellare. Se non riesce, la copia rimane e la toglie lo
    // scaricamento successivo.
    private void DeleteTree(string target)
    {
        try
        {
            // Files that git leaves read-only would make the recursive delete fail on Windows, so
            // their attributes are reset first.
            if (!Directory.Exists(target)) return;
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(target, true);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(x, "[Vetrina] non riesco a togliere la copia '{Target}'", target);
        }
    }

    static InvalidOperationException Problem(string it, string en) => new(UiText.Say(it, en));
}

/// <summary>
/// La scheda di un template in vetrina: ciò che serve per scegliere, e
/// nient'altro. <see cref="Speaks"/> dice se l'ingresso nella lingua
/// chiesta c'è.
/// </summary>
public sealed class TemplateShowcaseEntry
{
    public string Url { get; init; } = null!;
    public string Id { get; init; } = null!;
    public string Kind { get; init; } = null!;
    public string Title { get; init; } = null!;
    public string Description { get; init; } = null!;
    public string Version { get; init; } = null!;
    public List<string> Languages { get; init; } = null!;
    public bool Speaks { get; init; }
    public string? SlidesLanguage { get; init; }
    // La sintesi conta soltanto dove l'ingresso parla la lingua chiesta.
    public bool Theory { get; init; }
    public string? Page { get; init; }
}

/// <summary>Una skill di un template: il template, il nome e la sorgente.</summary>
public sealed record TemplateSkill(string TemplateId, string Name, string Source);

/// <summary>
/// L'esito del collocamento delle skill di un template: i file scritti,
/// quelli tolti e i nomi.
/// </summary>
public sealed class TemplateSkillPlacement
{
    public List<string> Written { get; } = [];
    public List<string> Removed { get; } = [];
    public List<string> Names { get; } = [];
    /// <summary>
    /// The placement changed only if at least one file was written or removed. Names alone do not
    /// count.
    /// </summary>
    public bool Changed => Written.Count > 0 || Removed.Count > 0;
}
