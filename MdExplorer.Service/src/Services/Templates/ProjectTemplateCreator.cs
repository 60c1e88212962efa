/*
 * Creates MdExplorer projects from git-hosted templates and keeps them linked to those templates.
 * Each template is fetched through a temporary remote, its manifest is found and checked, and its
 * tip is either checked out as a new project's base or merged in with no shared history as a
 * methodology. ApplyManifestAsync then writes the template's row, roles, workflows, instructions,
 * skills, seeds, theory and code folders, and stages what it touched. Each public operation
 * records HEAD first and, on any exception, resets to it (or deletes what creation made). Updates
 * come from .development.yml rows or a legacy remote, are checked against the changelog, and get
 * their own commit.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MdExplorer.Features.Agents;
using MdExplorer.Features.Agents.Workflow;
using MdExplorer.Features.Content;
using MdExplorer.Features.Git;
using MdExplorer.Features.Services;
using MdExplorer.Features.Templates;
using MdExplorer.Service;
using MdExplorer.Service.Models;
using MdExplorer.Services.Git;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.Templates;

/// <summary>
/// Crea un progetto da un template git (<c>.mde-template/&lt;id&gt;/mde-template.yml</c> sul remoto
/// <c>template-&lt;id&gt;</c>), ci unisce le metodologie e la loro teoria, aggiorna e stacca i template,
/// e accende la città degli agenti. Ogni passo che non riesce riporta il progetto com'era.
/// </summary>
public sealed class ProjectTemplateCreator : IProjectTemplateCreator, IProjectTemplateTheory, IProjectTemplateUpdates, IProjectAgentCity
{
    /// <summary>
    /// Il prefisso delle risorse compilate con l'arredo della città (<c>agent-city/&lt;lingua&gt;/</c>).
    /// </summary>
    private const string AgentCityResources = "MdExplorer.Service.agent-city/";

    /// <summary>
    /// The branch a new project is initialised on, checked out at the template tip, and pushed to;
    /// a local bare origin is also created with it as its default branch.
    /// </summary>
    public const string ProjectBranch = "main";
    /// <summary>
    /// Each template's remote is this prefix plus the manifest id, for example "template-scrum".
    /// UndoAsync removes every remote with this prefix that has no row in .development.yml, which
    /// includes the temporary "template-new" left by a failed PrepareAsync.
    /// </summary>
    public const string RemotePrefix = "template-";
    /// <summary>
    /// OwnershipFileFor picks this Italian name only for the language "it"; every other language
    /// gets the English name below.
    /// </summary>
    public const string OwnershipFile = "responsabilita.md";
    public const string OwnershipFileEnglish = "responsibilities.md";
    /// <summary>
    /// The single remote of older projects. SourcesAsync turns it into a migration source, and
    /// UpdateAsync renames it to the template's own remote during the merge (and back again if the
    /// update fails).
    /// </summary>
    public const string LegacyRemote = "upstream";
    /// <summary>
    /// The version given to a row built for a legacy migration. NewVersionAsync skips the rule that
    /// the changelog must contain an entry for the project's current version when the version is
    /// this value.
    /// </summary>
    public const string NoVersion = "0.0.0";

    /// <summary>
    /// Matches only a manifest exactly one folder below .mde-template:
    /// ".mde-template/scrum/mde-template.yml" yields the id "scrum" in group 1. A deeper path such
    /// as ".mde-template/a/b/mde-template.yml" does not match, because the id group excludes
    /// slashes.
    /// </summary>
    private static readonly Regex ManifestPath = new("^\\.mde-template/([^/]+)/mde-template\\.yml$", RegexOptions.Compiled);

    /// <summary>
    /// Local git commands go through this runner; callers that must stop on failure use Run, which
    /// throws, while cleanup and probes call it directly and read Ok or ExitCode.
    /// </summary>
    private readonly INativeGitRunner _git;
    /// <summary>
    /// Only fetch and push, the operations that reach a remote, go through the transport; their
    /// results are checked through Ok and Error.
    /// </summary>
    private readonly INativeGitTransport _transport;
    private readonly ILogger<ProjectTemplateCreator> _logger;
    /// <summary>
    /// Used only to ask ProjectsManager whether Fuseki is enabled for the project in FeatureNotes.
    /// </summary>
    private readonly IServiceProvider _services;

    public ProjectTemplateCreator(INativeGitRunner git, INativeGitTransport transport, ILogger<ProjectTemplateCreator> logger, IServiceProvider services)
    {
        _git = git;
        _transport = transport;
        _logger = logger;
        _services = services;
    }

    /// <summary>
    /// Dove va l'arredo della città in una lingua: la cartella, il workflow d'esempio, la documentazione,
    /// il ruolo da aprire e l'agente che lo prova.
    /// </summary>
    public sealed record AgentCityStarter(string Language, string Folder, string WorkflowDoc, string GuideFolder, string Role, string RoleDescription, string Agent);

    /// <summary>
    /// L'arredo in italiano per <c>it</c>, in inglese per ogni altra lingua.
    /// </summary>
    public static AgentCityStarter AgentCityStarterFor(string language)
    {
        // Only the exact, case-sensitive string "it" selects the Italian layout; "IT", "it-IT", an
        // empty string and any other value all fall to English.
        return language switch
        {
            "it" => new AgentCityStarter("it", "citta/", "citta/workflows/ciao.workflow.md", "citta/guida/",
                "Responsabile della città", "prova la città con il giro «Ciao mondo» e ne risponde", "citta-ciao"),
            _ => new AgentCityStarter("en", "agent-city/", "agent-city/workflows/hello.workflow.md", "agent-city/guide/",
                "City owner", "tries the city with the «Hello world» round and answers for it", "city-hello"),
        };
    }

    /// <summary>
    /// I file dell'arredo, con il loro percorso nel progetto: l'arredo senza la documentazione, o tutto.
    /// </summary>
    public static IReadOnlyList<(string File, string Resource)> AgentCityFiles(AgentCityStarter starter, bool withGuide)
    {
        // The resources of one language share this prefix, for example
        // "MdExplorer.Service.agent-city/it/" for Italian.
        var prefix = AgentCityResources + starter.Language + "/";
        // Backslashes in resource names become slashes before matching, and what follows the
        // prefix is the file's path in the project. For example, a resource ending in
        // "agent-city/en/agent-city/guide/start.md" maps to "agent-city/guide/start.md", which is
        // dropped when withGuide is false because it starts with GuideFolder. Ordinal ordering
        // keeps the list the same on every run.
        var files = typeof(ProjectTemplateCreator).Assembly.GetManifestResourceNames()
            .Select(r => (Resource: r, Name: r.Replace('\\', '/')))
            .Where(r => r.Name.StartsWith(prefix, StringComparison.Ordinal))
            .Select(r => (File: r.Name[prefix.Length..], r.Resource))
            .Where(f => withGuide || !f.File.StartsWith(starter.GuideFolder, StringComparison.Ordinal))
            .OrderBy(f => f.File, StringComparer.Ordinal)
            .ToList();
        // The example workflow document is the required marker of a complete set: without it the
        // method throws instead of returning a partial list. This also covers a language with no
        // resources at all.
        if (!files.Any(f => f.File == starter.WorkflowDoc))
        {
            throw Problem(
                $"MdExplorer non contiene i file della città degli agenti in '{starter.Language}': la build è incompleta.",
                $"MdExplorer does not contain the agent city's files in '{starter.Language}': the build is incomplete.");
        }
        return files;
    }

    /// <summary>
    /// Accende la città degli agenti nel progetto: i file nuovi, il documento delle responsabilità
    /// col ruolo aperto all'agente d'esempio, il workflow in <c>.development.yml</c>. I file che c'erano già restano.
    /// </summary>
    private async Task<IReadOnlyList<string>> ApplyAgentCityAsync(string path, string language, bool withGuide, CancellationToken ct)
    {
        // touched starts with .development.yml because the configuration is written on every call;
        // kept collects the resource paths that already exist so they can be reported without
        // being overwritten.
        var starter = AgentCityStarterFor(language);
        var notes = new List<string>();
        var touched = new List<string> { ".development.yml" };
        var kept = new List<string>();
        foreach (var (file, resource) in AgentCityFiles(starter, withGuide))
        {
            var target = Path.Combine(path, file.Replace('/', Path.DirectorySeparatorChar));
            // An existing file keeps the user's content: it is neither replaced nor staged, only
            // listed in the final note.
            if (File.Exists(target))
            {
                kept.Add(file);
                continue;
            }
            // The resource name came from GetManifestResourceNames just above, so the stream is
            // taken as present.
            await using var stream = typeof(ProjectTemplateCreator).Assembly.GetManifestResourceStream(resource)!;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The output stream is disposed at the end of this statement, so the file is complete
            // on disk before the git add further down reads it.
            await using (var out_ = File.Create(target)) await stream.CopyToAsync(out_, ct);
            touched.Add(file);
        }
        // When the project has no .development.yml, a fresh configuration is used and will be
        // created by Write below.
        var configFile = Path.Combine(path, ".development.yml");
        var config = File.Exists(configFile)
            ? DevelopmentConfigFile.Config(configFile)
            : new MdExplorer.Service.Models.DevelopmentConfig();
        (config.AgentCity ??= new()).Enabled = true;
        // A city folder that is already configured is kept; only a blank one takes the starter's
        // folder without its trailing slash, for example "citta/" becomes "citta".
        if (string.IsNullOrWhiteSpace(config.AgentCity.Folder))
        {
            config.AgentCity.Folder = starter.Folder.TrimEnd('/');
        }
        // A configured path is normalised into a relative git path: " \docs\owners.md" is trimmed,
        // gets forward slashes and loses its leading slash, giving "docs/owners.md". With no
        // setting, OwnershipFileFor gives "citta/responsabilita.md" for "it" and
        // "agent-city/responsibilities.md" otherwise.
        var ownership = string.IsNullOrWhiteSpace(config.AgentCity.OwnershipDoc)
            ? OwnershipFileFor(starter.Language)
            : config.AgentCity.OwnershipDoc.Trim().Replace('\\', '/').TrimStart('/');
        config.AgentCity.OwnershipDoc = ownership;
        config.AgentCity.WorkflowDocs ??= [];
        // The case-insensitive test keeps the same workflow from being listed twice with different
        // letter case.
        if (!config.AgentCity.WorkflowDocs.Contains(starter.WorkflowDoc, StringComparer.OrdinalIgnoreCase))
        {
            config.AgentCity.WorkflowDocs.Add(starter.WorkflowDoc);
        }
        // The configuration is written before the workflows are loaded and before staging, so the
        // staged .development.yml carries Enabled, Folder, OwnershipDoc and the example workflow.
        Write(configFile, config);
        var ownershipFull = Path.Combine(path, ownership.Replace('/', Path.DirectorySeparatorChar));
        var existing = File.Exists(ownershipFull) ? await File.ReadAllTextAsync(ownershipFull, ct) : null;
        // Gets the current text of the ownership document, or null when the file is new, plus the
        // starter's single role with its single agent. The list of added names is discarded
        // because the closing note names the role anyway.
        var patched = OwnershipDocWriter.AddOpenRoles(
            existing,
            [(starter.Role, starter.RoleDescription, [starter.Agent])],
            out _,
            starter.Language);
        Directory.CreateDirectory(Path.GetDirectoryName(ownershipFull)!);
        await File.WriteAllTextAsync(ownershipFull, patched, ct);
        touched.Add(ownership);
        // Loads every listed workflow together as a check on the whole city. Template workflows
        // added earlier are in the same list, so they are checked here too. Any problem throws,
        // and the caller resets the project to its recorded HEAD.
        WorkflowDocument.LoadAll(path, config.AgentCity.WorkflowDocs, ownership, out var problem);
        if (problem is not null)
        {
            throw Problem(
                $"Con la città degli agenti i workflow del progetto non si leggono: {problem}",
                $"With the agent city the project's workflows cannot be read: {problem}");
        }
        // Distinct passes each path to git add only once.
        await _git.RunAsync(path, ["add", "--", .. touched.Distinct()], ct);
        // Con un motore scelto, i cataloghi delle skill di MDE si installano e i loro file entrano nel commit.
        var harnessForCatalogs = HarnessSettings.Read(path);
        // Only a project whose engine is set and not None gets the skill catalogs; without an
        // engine, nothing else is staged here.
        if (harnessForCatalogs is { } harnessCatalogs && harnessCatalogs != HarnessTarget.None)
        {
            var cityLayout = HarnessLayout.For(harnessCatalogs);
            MdeSkillUpdater.EnsureCatalogsInstalled(path, cityLayout, false, true);
            // Collects every file under the engine's skills, agents and prompts folders that
            // exist, turns each into a project-relative path with forward slashes, and keeps only
            // the ones MdeOwnedFiles.IsMdeAsset accepts, so they go into the city's commit.
            var linked = new[] { cityLayout.SkillsFolder, cityLayout.AgentsFolder, cityLayout.PromptsFolder }
                .Select(f => Path.Combine(path, f.Replace('/', Path.DirectorySeparatorChar)))
                .Where(Directory.Exists)
                .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
                .Select(f => Path.GetRelativePath(path, f).Replace('\\', '/'))
                .Where(MdeOwnedFiles.IsMdeAsset)
                .ToList();
            // Staging is skipped when nothing qualified, so git add is never called with an empty
            // path list.
            if (linked.Count > 0)
            {
                await _git.RunAsync(path, ["add", "--", .. linked], ct);
            }
        }
        // The first note tells the user how to start: take the role, claim the agent, launch it.
        // The guide and kept-file notes follow it.
        notes.Add(UiText.Say(
            $"Città degli agenti accesa, con il workflow d'esempio {starter.WorkflowDoc}: prendi il ruolo «{starter.Role}» in {ownership}, dichiara tuo l'agente {starter.Agent} («È mio») e lancialo.",
            $"Agent city turned on, with the example workflow {starter.WorkflowDoc}: take the role «{starter.Role}» in {ownership}, declare the agent {starter.Agent} yours («It is mine») and launch it."));
        if (withGuide)
        {
            notes.Add(UiText.Say(
                $"La documentazione della città in {starter.GuideFolder}: come funziona, ruoli e responsabilità, il primo giro, come si scrive un workflow, la ISO 9001.",
                $"The agent city's documentation in {starter.GuideFolder}: how it works, roles and responsibilities, the first round, how to write a workflow, ISO 9001."));
        }
        if (kept.Count > 0)
        {
            notes.Add(UiText.Say(
                $"Questi file della città c'erano già e restano come sono: {string.Join(", ", kept)}.",
                $"These files of the city were already there and stay as they are: {string.Join(", ", kept)}."));
        }
        // The notes are returned without committing; each caller makes the commit itself, after
        // any other steps it adds.
        return notes;
    }

    /// <summary>
    /// Accende la città in un progetto che c'è già, con un commit suo; i template di formato 2 portano la loro
    /// parte. Se la città è già accesa, aggiunge solo la documentazione che manca.
    /// </summary>
    public async Task<IReadOnlyList<string>> EnableAgentCityAsync(string projectPath, string language, bool withGuide, CancellationToken ct = default)
    {
        // Checks the path before Full so the message names the path exactly as the caller gave it.
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            throw Problem($"Il progetto '{projectPath}' non esiste.", $"The project '{projectPath}' does not exist.");
        }
        var path = Full(projectPath);
        // Refuses a folder that is not the repository root, a merge in progress, or tracked
        // changes that are not committed, because the city goes into its own commit, which must
        // not pick up the user's work.
        await EnsureCommitReadyAsync(path, UiText.Say("accendere la città degli agenti", "turning the agent city on"), ct);
        // Only attached rows count. The city's language comes from the first of them; with none,
        // it is the requested language trimmed, and "it" when that is blank.
        var rows = PresentTemplates(path).Where(r => string.IsNullOrEmpty(r.Detached)).ToList();
        var cityLanguage = rows.FirstOrDefault()?.Language
            ?? (string.IsNullOrWhiteSpace(language) ? "it" : language.Trim());
        var starter = AgentCityStarterFor(cityLanguage);
        var configFile = Path.Combine(path, ".development.yml");
        // alreadyOn is false both when .development.yml is missing and when it has no AgentCity
        // section.
        var alreadyOn = File.Exists(configFile) && (DevelopmentConfigFile.Config(configFile).AgentCity?.Enabled ?? false);
        // When the city is on and either no guide was asked for or the guide folder already
        // exists, there is nothing to do, and the call throws. For example, a city that is on, a
        // request with the guide, and no "agent-city/guide" folder take the guide-only branch
        // below.
        if (alreadyOn
            && (!withGuide || Directory.Exists(Path.Combine(path, starter.GuideFolder.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar)))))
        {
            throw Problem(
                withGuide ? "La città è già accesa, e la sua documentazione c'è già." : "La città degli agenti è già accesa.",
                withGuide ? "The agent city is already on, and its documentation is already there." : "The agent city is already on.");
        }
        // HEAD is recorded before any write, so UndoAsync can bring back both the tree and the
        // index.
        var head = (await Run(path, ct, "rev-parse", "HEAD")).Trim();
        try
        {
            var notes = new List<string>();
            // With the city already on, only the guide files that are missing are copied, and they
            // get a commit of their own with a different message.
            if (alreadyOn)
            {
                notes.Add(await ApplyAgentCityGuideAsync(path, starter, ct));
                await Run(path, ct, "commit", "-q", "-m", UiText.Say("La documentazione della città degli agenti", "The agent city's documentation"));
                return notes;
            }
            // Each attached template whose manifest is present in the project and is format 2 with
            // a city part adds its roles, workflows and skills. Format 1 templates and those
            // without a manifest file are skipped.
            foreach (var row in rows)
            {
                var manifestFile = Path.Combine(path, TemplateManifest.PathOf(row.Id).Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(manifestFile)) continue;
                var manifest = TemplateManifestReader.ReadOrThrow(await File.ReadAllTextAsync(manifestFile, ct), row.Id, TemplateManifest.PathOf(row.Id));
                if (!manifest.IsFormat2 || !manifest.HasAgentCityPart) continue;
                notes.AddRange(await ApplyTemplateAgentCityPartAsync(path, manifest, row, ct));
            }
            // The template parts run first, so the workflow check in ApplyAgentCityAsync covers
            // their workflows as well. InsertRange at index 0 still puts the starter's notes ahead
            // of the template notes.
            notes.InsertRange(0, await ApplyAgentCityAsync(path, starter.Language, withGuide, ct));
            await Run(path, ct, "commit", "-q", "-m", UiText.Say("Città degli agenti accesa", "Agent city turned on"));
            _logger.LogInformation("[Template] '{Path}': città degli agenti accesa.", path);
            return notes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Template] '{Path}': la città non si accende; il progetto torna com'era.", path);
            await UndoAsync(path, head, ct);
            // An InvalidOperationException comes from Problem and already carries the user-facing
            // text, so it is rethrown unchanged; any other exception is wrapped with a prefix.
            if (ex is InvalidOperationException) throw;
            throw Problem($"La città non si è accesa: {ex.Message}", $"The city was not turned on: {ex.Message}");
        }
    }

    /// <summary>
    /// La parte per la città di <i>un</i> template: i suoi ruoli aperti nel documento delle responsabilità,
    /// i suoi workflow in <c>.development.yml</c>, le sue skill.
    /// </summary>
    private async Task<IReadOnlyList<string>> ApplyTemplateAgentCityPartAsync(
        string path, TemplateManifest manifest, MdExplorer.Service.Models.ProjectTemplateConfig row, CancellationToken ct)
    {
        // Called only for rows read from .development.yml, so the file exists and is read without
        // checking it first.
        var notes = new List<string>();
        var touched = new List<string> { ".development.yml" };
        var configFile = Path.Combine(path, ".development.yml");
        var config = MdExplorer.Utilities.DevelopmentConfigFile.Config(configFile);
        config.AgentCity ??= new();
        // RolesFor(true) takes the roles as they are with the city on; a role with no agents gets
        // an empty list, not null.
        var roles = manifest.RolesFor(true)
            .Select(r => (r.Role, r.Description, (IReadOnlyList<string>)(r.Agents ?? [])))
            .ToList();
        if (roles.Count > 0)
        {
            // Same normalisation as in ApplyAgentCityAsync, except that the default name follows
            // the template row's language.
            var ownership = string.IsNullOrWhiteSpace(config.AgentCity.OwnershipDoc)
                ? OwnershipFileFor(row.Language)
                : config.AgentCity.OwnershipDoc.Trim().Replace('\\', '/').TrimStart('/');
            config.AgentCity.OwnershipDoc = ownership;
            var full = Path.Combine(path, ownership.Replace('/', Path.DirectorySeparatorChar));
            var existing = File.Exists(full) ? await File.ReadAllTextAsync(full, ct) : null;
            // added holds only the roles that were really new to the document; the note is written
            // only when there is at least one.
            var patched = OwnershipDocWriter.AddOpenRoles(existing, roles, out var added, row.Language);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await File.WriteAllTextAsync(full, patched, ct);
            touched.Add(ownership);
            if (added.Count > 0)
            {
                notes.Add(UiText.Say(
                    $"Ruoli aperti di «{manifest.Title}» in {ownership}: {string.Join(", ", added)}.",
                    $"Open roles of «{manifest.Title}» in {ownership}: {string.Join(", ", added)}."));
            }
        }
        config.AgentCity.WorkflowDocs ??= [];
        // Workflows already listed, in any letter case, are skipped, so repeating the call adds
        // nothing twice.
        var newDocs = manifest.WorkflowsFor(true)
            .Where(d => !config.AgentCity.WorkflowDocs.Contains(d, StringComparer.OrdinalIgnoreCase))
            .ToList();
        config.AgentCity.WorkflowDocs.AddRange(newDocs);
        if (newDocs.Count > 0)
        {
            notes.Add(UiText.Say(
                $"Workflow di «{manifest.Title}»: {string.Join(", ", newDocs)}.",
                $"Workflows of «{manifest.Title}»: {string.Join(", ", newDocs)}."));
        }
        // The configuration is saved before the skills are placed and before the single git add
        // that stages everything this part touched.
        Write(configFile, config);
        await ApplySkillsAsync(path, manifest, true, notes, touched, ct);
        await _git.RunAsync(path, ["add", "--", .. touched.Distinct()], ct);
        return notes;
    }

    /// <summary>
    /// Solo la documentazione della città: i file che ci sono già non si toccano.
    /// </summary>
    private async Task<string> ApplyAgentCityGuideAsync(string path, AgentCityStarter starter, CancellationToken ct)
    {
        // Only files under the guide folder are copied, and an existing file is never replaced.
        // The count in the note is the number of files actually copied.
        var touched = new List<string>();
        foreach (var (file, resource) in AgentCityFiles(starter, true)
                     .Where(f => f.File.StartsWith(starter.GuideFolder, StringComparison.Ordinal)))
        {
            var target = Path.Combine(path, file.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(target)) continue;
            await using var stream = typeof(ProjectTemplateCreator).Assembly.GetManifestResourceStream(resource)!;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var out_ = File.Create(target)) await stream.CopyToAsync(out_, ct);
            touched.Add(file);
        }
        if (touched.Count > 0)
        {
            await _git.RunAsync(path, ["add", "--", .. touched], ct);
        }
        return UiText.Say(
            $"La documentazione della città in {starter.GuideFolder}: {touched.Count} documenti.",
            $"The agent city's documentation in {starter.GuideFolder}: {touched.Count} documents.");
    }

    /// <summary>
    /// Crea il progetto in una cartella nuova dal template scelto, ci unisce le metodologie, accende la città se
    /// richiesta e lo pubblica sull'origine. Una metodologia non fa nascere un progetto: si aggiunge dopo.
    /// </summary>
    public async Task<TemplateCreateOutcome> CreateAsync(TemplateCreateRequest request, CancellationToken ct = default)
    {
        // Checks run before anything is created, so a bad request leaves the disk untouched.
        // request?.Path makes a null request fail here with the missing-folder message.
        if (string.IsNullOrWhiteSpace(request?.Path)) throw Problem("Manca la cartella del progetto.", "The project folder is missing.");
        if (string.IsNullOrWhiteSpace(request.TemplateUrl)) throw Problem("Manca l'indirizzo del template.", "The template address is missing.");
        if (string.IsNullOrWhiteSpace(request.Language)) throw Problem("Manca la lingua del template.", "The template language is missing.");
        // The app version is needed later, when CheckAsync compares it with each manifest's
        // minimum MdExplorer version.
        if (!TemplateManifestReader.IsAppVersion(request.MdeVersion))
        {
            throw Problem(
                $"La versione di MdExplorer '{request.MdeVersion}' non si legge: serve per sapere se il template ci gira.",
                $"The MdExplorer version '{request.MdeVersion}' cannot be read: it is needed to know whether the template runs here.");
        }
        // null means no engine was asked for, and ProjectsManager.PrepareTemplateProject decides;
        // an unknown id is refused before any folder exists.
        var requested = default(HarnessTarget?);
        if (!string.IsNullOrWhiteSpace(request.Harness))
        {
            if (!HarnessLayout.TryParseId(request.Harness.Trim(), out var parsed))
            {
                throw Problem(
                    $"Il motore '{request.Harness}' non esiste: vale {HarnessLayout.AllowedIds}.",
                    $"The engine '{request.Harness}' does not exist: it is one of {HarnessLayout.AllowedIds}.");
            }
            requested = parsed;
        }
        // Theory may be asked only for a URL being installed. With template "A", methods ["B"] and
        // theory ["C"], the list [A, B] lacks C, so the call throws and names C. The comparison
        // trims both sides.
        var chosen = new[] { request.TemplateUrl }.Concat(request.Methods ?? []).Select(u => u?.Trim()).ToList();
        var rogueTheory = (request.Theory ?? []).Where(u => !chosen.Contains(u?.Trim())).ToList();
        if (rogueTheory.Count > 0)
        {
            throw Problem(
                $"La teoria si chiede solo per i template scelti: {string.Join(", ", rogueTheory)} non è fra questi.",
                $"Theory can be asked only for the chosen templates: {string.Join(", ", rogueTheory)} is not one of them.");
        }
        // A local function, so both the base template and each methodology test their own URL
        // against the same theory list with the same trimming.
        bool TheoryWanted(string url) => (request.Theory ?? []).Any(t => t?.Trim() == url?.Trim());
        // A guide without the city is refused, because the guide is only copied inside
        // ApplyAgentCityAsync.
        if (request.AgentCityGuide && !request.AgentCity)
        {
            throw Problem(
                "La documentazione della città si chiede insieme alla città degli agenti.",
                "The agent city's documentation is asked for together with the agent city.");
        }
        // Trailing separators are removed so GetDirectoryName returns the real parent: "/w/proj/"
        // becomes "/w/proj", with parent "/w". Left as is, the parent would be "/w/proj" itself.
        var path = Path.GetFullPath(request.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
        {
            throw Problem(
                $"La cartella che deve contenere il progetto non esiste: '{parent}'.",
                $"The folder that must contain the project does not exist: '{parent}'.");
        }
        // The target must not exist or must be an empty folder; a file with that name also
        // refuses.
        if (File.Exists(path) || (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()))
        {
            throw Problem(
                $"'{path}' esiste già e non è vuota: un progetto da template nasce in una cartella nuova.",
                $"'{path}' already exists and is not empty: a project from a template starts in a new folder.");
        }
        // Senza indirizzo, l'origine è un repository nudo accanto al progetto.
        string? localOrigin = string.IsNullOrWhiteSpace(request.OriginUrl) ? path + ".origin.git" : null;
        // For the project "/w/proj" the local origin is "/w/proj.origin.git". An existing file or
        // folder with that name stops the call before anything is made, so the cleanup below only
        // ever deletes an origin this call created.
        if (localOrigin is not null && (Directory.Exists(localOrigin) || File.Exists(localOrigin)))
        {
            throw Problem(
                $"Esiste già '{localOrigin}': non lo sovrascrivo. Spostalo o scegli un'altra cartella.",
                $"'{localOrigin}' already exists: I will not overwrite it. Move it or choose another folder.");
        }
        // Records whether the folder was made here, so the catch can either delete it or only
        // empty a folder that was already there.
        var createdFolder = !Directory.Exists(path);
        var createdOrigin = false;
        try
        {
            // git init names the first branch ProjectBranch, so the checkout below creates that
            // branch directly at the template tip.
            Directory.CreateDirectory(path);
            await Run(path, ct, "init", "-q", "-b", ProjectBranch);
            // A new project has no templates, so the set of present ids is empty. exampleIfAny
            // true takes the example branch only when the manifest has an example for this
            // language; otherwise the structure branch is used and a note says so.
            var (tip, branch, manifest, tookExample) = await PrepareAsync(path, request.TemplateUrl, request.Language, request.Example, request.MdeVersion, new HashSet<string>(StringComparer.Ordinal), ct, exampleIfAny: true);
            // Only a base or project template can start a project. A project-kind template also
            // refuses MDE's city and any methodology, because it ships everything itself.
            if (manifest.IsMethod)
            {
                throw Problem(
                    $"«{manifest.Title}» è una metodologia: un progetto nasce dal template base, e la metodologia ci si aggiunge sopra.",
                    $"«{manifest.Title}» is a methodology: a project starts from the base template, and the methodology is added on top of it.");
            }
            if (manifest.Kind == "project" && request.AgentCity)
            {
                throw Problem(
                    $"«{manifest.Title}» ha già la sua città degli agenti: non le si aggiunge quella di MDE.",
                    $"«{manifest.Title}» already has its own agent city: MDE's is not added to it.");
            }
            if (manifest.Kind == "project" && request.Methods?.Count > 0)
            {
                throw Problem(
                    $"«{manifest.Title}» ha già tutto incluso: non gli si aggiungono metodologie. Scegli lei da sola, o il template base con le metodologie.",
                    $"«{manifest.Title}» already has everything included: methodologies are not added to it. Choose it alone, or the base template with the methodologies.");
            }
            // Creates ProjectBranch at the template tip with no upstream, so the project's history
            // starts from the template's commits and nothing is set to pull from the template
            // remote.
            await Run(path, ct, "checkout", "-q", "--no-track", "-b", ProjectBranch, tip);
            // Stages .gitignore and .development.yml. .gitattributes is added only when present,
            // because git add fails on a path that does not exist and Run would throw.
            var (harness, engineChosen) = ProjectsManager.PrepareTemplateProject(path, requested);
            await Run(path, ct, ["add", "--", ".gitignore", ".development.yml", .. (File.Exists(Path.Combine(path, ".gitattributes")) ? new[] { ".gitattributes" } : Array.Empty<string>())]);
            // The base template's row records the URL, the language, whether the example was taken
            // and whether theory was asked for; cityOn follows the request instead of the file.
            var notes = (await ApplyManifestAsync(path, manifest, Row(manifest, request.TemplateUrl, request.Language, tookExample, TheoryWanted(request.TemplateUrl)), ct, cityOn: request.AgentCity)).ToList();
            // The user asked for an example, but this language has none, so only the structure
            // came in.
            if (request.Example && !tookExample) notes.Add(NoExampleNote(manifest, request.Language));
            // The engine note is inserted at the front; nothing is said when an engine was already
            // set and none was chosen here.
            if (harness == HarnessTarget.None) notes.Insert(0, UiText.Say("Il progetto non ha un motore: gli agenti e MarkAgent non partono finché non ne scegli uno nelle impostazioni.", "The project has no engine: the agents and MarkAgent do not start until you choose one in the settings."));
            else if (engineChosen) notes.Insert(0, UiText.Say($"Motore del progetto: {HarnessSettings.IdOf(harness)}.", $"Project engine: {HarnessSettings.IdOf(harness)}."));
            // The room secret is added before the first commit, so it is part of the project from
            // its first commit on.
            await AddRoomSecretAsync(path, ct);
            await Run(path, ct, "commit", "-q", "-m", UiText.Say($"Progetto creato dal template «{manifest.Title}» {manifest.Version}", $"Project created from the template «{manifest.Title}» {manifest.Version}"));
            var methods = new List<TemplateAddOutcome>();
            // Methodologies are merged in request order, each with its own commit. Later ones see
            // earlier ones as present, so a requirement on another template must be listed after
            // it.
            foreach (var method in request.Methods ?? [])
            {
                methods.Add(await MergeMethodAsync(path, method, request.Language, request.Example, TheoryWanted(method), request.MdeVersion, ct, exampleIfAny: true, cityOn: request.AgentCity));
            }
            // La città dopo le metodologie, con un commit suo.
            if (request.AgentCity)
            {
                notes.AddRange(await ApplyAgentCityAsync(path, request.Language, request.AgentCityGuide, ct));
                await Run(path, ct, "commit", "-q", "-m", UiText.Say("Città degli agenti, con il workflow d'esempio", "Agent city, with the example workflow"));
            }
            string origin;
            if (localOrigin is not null)
            {
                // The bare origin is made from the parent folder, and createdOrigin is set right
                // after, so a failing push still leads to its removal.
                await Run(parent, ct, "init", "-q", "--bare", "-b", ProjectBranch, localOrigin);
                createdOrigin = true;
                origin = localOrigin;
            }
            else
            {
                origin = request.OriginUrl!.Trim();
            }
            await Run(path, ct, "remote", "add", "origin", origin);
            // A failed push throws, which removes the new project and the local origin; the
            // message asks for an empty repository the user can write to.
            var push = await _transport.PushAsync(path, "origin", ProjectBranch, ct);
            if (!push.Ok)
            {
                throw Problem(
                    $"Il progetto non si pubblica su '{origin}': {push.Error} Serve un repository vuoto su cui puoi scrivere.",
                    $"The project cannot be pushed to '{origin}': {push.Error} An empty repository you can write to is needed.");
            }
            // Sets origin/HEAD to ProjectBranch, so the project records which branch is the
            // remote's default.
            await Run(path, ct, "remote", "set-head", "origin", ProjectBranch);
            _logger.LogInformation("[Template] '{Path}' creato da '{Id}' {Version} ({Branch}){Methods}; origin '{Origin}'.",
                path, manifest.Id, manifest.Version, branch, methods.Count == 0 ? "" : " + " + string.Join(", ", methods.Select(m => m.Id + " " + m.Version)), origin);
            // The notes of the methodologies follow those of the base template and the city, in
            // the order in which they were applied.
            return new TemplateCreateOutcome
            {
                Path = path, Id = manifest.Id, Title = manifest.Title, Version = manifest.Version, Origin = origin, Methods = methods,
                Notes = [.. notes, .. methods.SelectMany(m => m.Notes)],
            };
        }
        catch (Exception ex)
        {
            // This cleanup deletes files instead of using git reset, because there is no earlier
            // commit to return to.
            _logger.LogError(ex, "[Template] creazione di '{Path}' da '{Url}' non riuscita: tolgo quello che ho creato.", path, request.TemplateUrl);
            // Solo quello che ho creato io: una cartella che c'era già resta, e si svuota.
            if (createdFolder) DeleteTree(path);
            else foreach (var entry in Directory.EnumerateFileSystemEntries(path)) DeleteTree(entry);
            // Deleted only when this call created the origin; an existing one was refused before
            // the try block.
            if (createdOrigin) DeleteTree(localOrigin!);
            if (ex is InvalidOperationException) throw;
            throw Problem($"Il progetto non è stato creato: {ex.Message}", $"The project was not created: {ex.Message}");
        }
    }

    /// <summary>
    /// Unisce una metodologia a un progetto pulito, con un commit suo; se non riesce, il progetto torna com'era.
    /// </summary>
    public async Task<TemplateAddOutcome> AddMethodAsync(TemplateAddRequest request, CancellationToken ct = default)
    {
        // Same preconditions as EnsureCommitReadyAsync, written out here with messages that name
        // the methodology.
        if (string.IsNullOrWhiteSpace(request?.ProjectPath) || !Directory.Exists(request.ProjectPath))
            throw Problem($"Il progetto '{request?.ProjectPath}' non esiste.", $"The project '{request?.ProjectPath}' does not exist.");
        if (string.IsNullOrWhiteSpace(request.TemplateUrl)) throw Problem("Manca l'indirizzo della metodologia.", "The methodology address is missing.");
        if (string.IsNullOrWhiteSpace(request.Language)) throw Problem("Manca la lingua della metodologia.", "The methodology language is missing.");
        if (!TemplateManifestReader.IsAppVersion(request.MdeVersion))
        {
            throw Problem(
                $"La versione di MdExplorer '{request.MdeVersion}' non si legge: serve per sapere se la metodologia ci gira.",
                $"The MdExplorer version '{request.MdeVersion}' cannot be read: it is needed to know whether the methodology runs here.");
        }
        var path = Path.GetFullPath(request.ProjectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // show-toplevel must equal the project path, so a folder inside another repository is
        // refused instead of merging into its parent.
        var top = await _git.RunAsync(path, ["rev-parse", "--show-toplevel"], ct);
        if (!top.Ok || !SamePath(top.Stdout.Trim(), path))
        {
            throw Problem("Il progetto non è un repository git (o ne è una sottocartella): una metodologia si unisce con git.", "The project is not a git repository (or is a subfolder of one): a methodology is merged with git.");
        }
        // A merge in progress is detected either by the MERGE_HEAD file or by git resolving
        // MERGE_HEAD.
        var midMerge = File.Exists(Path.Combine(path, ".git", "MERGE_HEAD")) || (await _git.RunAsync(path, ["rev-parse", "-q", "--verify", "MERGE_HEAD"], ct)).Ok;
        if (midMerge)
        {
            throw Problem("Nel progetto c'è un'unione rimasta a metà: chiudila o annullala prima di aggiungere una metodologia.", "The project has a merge left half done: finish or abort it before adding a methodology.");
        }
        // Untracked files do not count as changes; at most the first five porcelain lines appear
        // in the message.
        var dirty = (await Run(path, ct, "status", "--porcelain", "--untracked-files=no")).Trim();
        if (dirty.Length > 0)
        {
            throw Problem(
                $"Il progetto ha modifiche senza commit ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): fai il commit o annullale, poi aggiungi la metodologia. La metodologia arriva con un commit suo, che non deve portarsi dietro il tuo lavoro.",
                $"The project has uncommitted changes ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): commit or discard them, then add the methodology. The methodology comes with its own commit, which must not carry your work.");
        }
        // HEAD is recorded before the merge so that UndoAsync can abort it and reset both the tree
        // and the index.
        var head = (await Run(path, ct, "rev-parse", "HEAD")).Trim();
        try
        {
            // The defaults apply here: exampleIfAny false means an example request is passed to
            // BranchFor as is, and a null cityOn makes the city state come from .development.yml.
            var outcome = await MergeMethodAsync(path, request.TemplateUrl, request.Language, request.Example, request.Theory, request.MdeVersion, ct);
            _logger.LogInformation("[Template] '{Path}': aggiunto il metodo '{Id}' {Version}.", path, outcome.Id, outcome.Version);
            return outcome;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Template] '{Path}': il metodo da '{Url}' non si aggiunge; il progetto torna com'era.", path, request.TemplateUrl);
            await UndoAsync(path, head, ct);
            if (ex is InvalidOperationException) throw;
            throw Problem($"La metodologia non è stata aggiunta: {ex.Message}", $"The methodology was not added: {ex.Message}");
        }
    }

    /// <summary>
    /// Scarica la metodologia, controlla che la sua zona sia libera e la unisce senza storia comune.
    /// </summary>
    private async Task<TemplateAddOutcome> MergeMethodAsync(string path, string url, string language, bool example, bool theory, string mdeVersion, CancellationToken ct, bool exampleIfAny = false, bool? cityOn = null)
    {
        // Rows include detached templates too, so an id the project once had is still refused as a
        // duplicate.
        var present = PresentTemplates(path);
        var (tip, branch, manifest, tookExample) = await PrepareAsync(path, url, language, example, mdeVersion, present.Select(t => t.Id).ToHashSet(StringComparer.Ordinal), ct, exampleIfAny);
        // A foundation template can only start a project; a non-method template is a whole-project
        // template. Both are refused after the fetch, so the temporary remote is removed by the
        // caller's undo.
        if (manifest.IsFoundation)
        {
            throw Problem(
                $"«{manifest.Title}» è il template base: un progetto lo prende alla creazione, come primo template, non lo aggiunge dopo.",
                $"«{manifest.Title}» is the base template: a project takes it at creation, as the first template, it does not add it later.");
        }
        if (!manifest.IsMethod)
        {
            throw Problem(
                $"«{manifest.Title}» è un template di progetto (la base di un progetto intero): si sceglie solo alla creazione, non si aggiunge.",
                $"«{manifest.Title}» is a project template (the base of a whole project): it is chosen only at creation, it is not added.");
        }
        // La zona della metodologia dev'essere vuota prima del merge.
        var occupied = (await Run(path, ct, "ls-files"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).ToList();
        // A tracked file is in the methodology's zone when OutsideZone, given that single file,
        // reports nothing outside. Any such file stops the merge, and at most five of them are
        // named.
        var inZone = occupied.Where(f => TemplateManifestReader.OutsideZone(manifest.Id, [f], false).Count == 0).ToList();
        if (inZone.Count > 0)
        {
            throw Problem(
                $"Il progetto ha già file nella zona della metodologia '{manifest.Id}' ({string.Join(", ", inZone.Take(5))}): non li sovrascrivo.",
                $"The project already has files in the zone of methodology '{manifest.Id}' ({string.Join(", ", inZone.Take(5))}): I will not overwrite them.");
        }
        // --allow-unrelated-histories is needed because the template repository shares no commit
        // with the project. --no-commit keeps the merge open, so ApplyManifestAsync can add its
        // files to the same commit.
        var merge = await _git.RunAsync(path, ["merge", "--no-ff", "--no-commit", "--allow-unrelated-histories", tip], ct);
        if (!merge.Ok)
        {
            throw Problem(
                $"La metodologia non si unisce al progetto: {merge.Describe()}",
                $"The methodology does not merge into the project: {merge.Describe()}");
        }
        // The row is built from the downloaded manifest, and the commit right after closes the
        // merge with the template's files and MDE's changes together.
        var notes = (await ApplyManifestAsync(path, manifest, Row(manifest, url, language, tookExample, theory), ct, cityOn: cityOn)).ToList();
        if (example && !tookExample) notes.Add(NoExampleNote(manifest, language));
        await Run(path, ct, "commit", "-q", "-m", UiText.Say($"Metodologia «{manifest.Title}» {manifest.Version} aggiunta dal template", $"Methodology «{manifest.Title}» {manifest.Version} added from the template"));
        return new TemplateAddOutcome { Id = manifest.Id, Title = manifest.Title, Version = manifest.Version, Notes = notes };
    }

    /// <summary>
    /// Adds the URL as the remote "template-new", fetches it, finds the template id across all
    /// branches, and renames the remote to RemotePrefix plus id. It then picks the branch for the
    /// language and example choice, and reads and checks the manifest found on that branch.
    /// </summary>
    private async Task<(string Tip, string Branch, TemplateManifest manifest, bool TookExample)> PrepareAsync(string path, string url, string language, bool example, string mdeVersion, ISet<string> presentIds, CancellationToken ct, bool exampleIfAny = false)
    {
        if (string.IsNullOrWhiteSpace(url)) throw Problem("Manca l'indirizzo di un template.", "A template address is missing.");
        // The fixed name means a leftover "template-new" makes remote add fail and Run throw;
        // UndoAsync removes such a remote because it matches RemotePrefix and has no row.
        await Run(path, ct, "remote", "add", "template-new", url.Trim());
        var fetch = await _transport.FetchAsync(path, "template-new", ct);
        if (!fetch.Ok)
        {
            throw Problem(
                $"Il template non si scarica da '{url}': {fetch.Error}",
                $"The template cannot be downloaded from '{url}': {fetch.Error}");
        }
        // The id comes from whatever branches the template has; the manifest that matters is read
        // again from the chosen branch below.
        var (id, found) = await FindManifestAsync(path, "template-new", ct);
        if (presentIds.Contains(id))
        {
            throw Problem(
                $"Il progetto ha già il template '{id}': un template si aggiunge una volta sola.",
                $"The project already has the template '{id}': a template is added only once.");
        }
        // With example=true and exampleIfAny=false the example is taken as asked. With
        // exampleIfAny=true, the language must exist in Languages and have a non-blank Example:
        // for "en" without one, tookExample is false and the structure branch is used.
        var tookExample = example && (!exampleIfAny
            || (found.Languages?.TryGetValue(language ?? string.Empty, out var l) == true && !string.IsNullOrWhiteSpace(l!.Example)));
        var branch = found.BranchFor(language, tookExample);
        var remote = RemotePrefix + id;
        // A remote with the final name but no row in the configuration is refused instead of being
        // reused, because it may point to a different URL.
        if ((await _git.RunAsync(path, ["remote", "get-url", remote], ct)).Ok)
        {
            throw Problem(
                $"Il progetto ha già un remoto '{remote}' senza la sua riga in .development.yml: toglilo, o rimetti la riga, e riprova.",
                $"The project already has a remote '{remote}' without its row in .development.yml: remove it, or put the row back, and try again.");
        }
        await Run(path, ct, "remote", "rename", "template-new", remote);
        var tip = $"{remote}/{branch}";
        // The ^{commit} suffix makes rev-parse succeed only when the branch named by the manifest
        // exists and resolves to a commit.
        if (!(await _git.RunAsync(path, ["rev-parse", "--verify", "--quiet", tip + "^{commit}"], ct)).Ok)
        {
            throw Problem($"Il manifesto del template indica il ramo '{branch}', che nel repository non c'è.", $"The template manifest names the branch '{branch}', which is not in the repository.");
        }
        // The manifest is read from the chosen branch itself, because FindManifestAsync read the
        // one on the first branch that had a manifest.
        var manifestText = await ShowAsync(path, tip, TemplateManifest.PathOf(id), ct);
        var manifest = TemplateManifestReader.ReadOrThrow(manifestText, id, $"{TemplateManifest.PathOf(id)} ({branch})");
        // Checks the required app version, the required templates, the methodology's zone and
        // every file the manifest names, against the tip's tree.
        await CheckAsync(path, tip, manifest, mdeVersion, presentIds, ct);
        return (tip, branch, manifest, tookExample);
    }

    private static string NoExampleNote(TemplateManifest manifest, string language) => UiText.Say(
        $"«{manifest.Title}» non ha un esempio in '{language}': da lui arriva solo la struttura.",
        $"«{manifest.Title}» has no example in '{language}': only its structure comes in.");

    /// <summary>
    /// Theory is stored as null rather than false when not asked for; ApplyTheoryAsync acts only on
    /// true, so both mean no theory.
    /// </summary>
    private static ProjectTemplateConfig Row(TemplateManifest manifest, string url, string language, bool example, bool theory) => new()
    {
        Id = manifest.Id,
        Url = url.Trim(),
        Kind = manifest.RowKind,
        Language = language,
        Example = example,
        Theory = theory ? true : null,
        Version = manifest.Version,
    };

    /// <summary>
    /// Returns an empty list both when .development.yml is missing and when it has no Templates
    /// section, so callers never check for null.
    /// </summary>
    private static List<ProjectTemplateConfig> PresentTemplates(string path)
    {
        var configFile = Path.Combine(path, ".development.yml");
        return (File.Exists(configFile) ? MdExplorer.Utilities.DevelopmentConfigFile.Config(configFile).Templates : null)
            ?? [];
    }

    /// <summary>
    /// Scrive nel progetto quello che porta un manifesto e mette in stage i file toccati, anche se un passo non riesce.
    /// Senza indicazione, la città vale com'è in <c>.development.yml</c>.
    /// </summary>
    private async Task<IReadOnlyList<string>> ApplyManifestAsync(string path, TemplateManifest manifest, ProjectTemplateConfig row, CancellationToken ct, bool update = false, TemplateManifest? previous = null, bool? cityOn = null)
    {
        // touched starts with .development.yml because ApplyManifestCoreAsync always writes it.
        var notes = new List<string>();
        var touched = new List<string> { ".development.yml" };
        try
        {
            var configFile = Path.Combine(path, ".development.yml");
            // An explicit cityOn wins; otherwise the city counts as on only when the file exists
            // and its AgentCity.Enabled is true.
            var on = cityOn ?? (File.Exists(configFile) && (DevelopmentConfigFile.Config(configFile).AgentCity?.Enabled ?? false));
            await ApplyManifestCoreAsync(path, manifest, row, notes, touched, update, previous, on, ct);
        }
        finally
        {
            // Staging happens in finally, whether or not the core step threw. Only paths that
            // exist are passed, because git add fails on a missing path. The raw runner is used,
            // so a failed add cannot hide the exception already on its way out.
            var staged = touched.Distinct()
                .Where(t => File.Exists(Path.Combine(path, t.Replace('/', Path.DirectorySeparatorChar))))
                .ToArray();
            if (staged.Length > 0)
            {
                await _git.RunAsync(path, ["add", "--", .. staged], ct);
            }
        }
        return notes;
    }

    /// <summary>
    /// La riga del template in <c>.development.yml</c> la scrive MDE, non il template: l'aggiornamento cambia solo la sua.
    /// Poi ruoli, workflow, istruzioni, skill, semi, teoria e cartelle di codice.
    /// </summary>
    private async Task ApplyManifestCoreAsync(string path, TemplateManifest manifest, ProjectTemplateConfig row, List<string> notes, List<string> touched, bool update, TemplateManifest? previous, bool cityOn, CancellationToken ct)
    {
        // The configuration is read from disk after the merge or checkout, so it already includes
        // whatever the template's own tree brought into .development.yml.
        var configFile = Path.Combine(path, ".development.yml");
        var config = File.Exists(configFile)
            ? MdExplorer.Utilities.DevelopmentConfigFile.Config(configFile)
            : new MdExplorer.Service.Models.DevelopmentConfig();
        // On a fresh add, a row with this id already in the file can only have come from the
        // template's tree, and it is refused. On update the existing row is replaced with the new
        // one.
        var index = config.Templates?.FindIndex(t => t.Id == row.Id) ?? -1;
        if (index >= 0 && !update)
        {
            throw Problem(
                $"Il template porta già una riga '{row.Id}' in .development.yml: un template non scrive le sue righe, le scrive MDE.",
                $"The template already carries a '{row.Id}' row in .development.yml: a template does not write its rows, MDE does.");
        }
        config.Templates ??= [];
        if (index >= 0) config.Templates[index] = row; else config.Templates.Add(row);
        // Quello che la versione nuova non ha più resta nel progetto: lo si dice soltanto.
        if (previous is not null)
        {
            // A role of the previous version that is missing from the new one, by case-insensitive
            // name, is only reported; nothing is removed from the ownership document.
            var droppedRoles = previous.RolesFor(cityOn).Select(r => r.Role).Where(r => !manifest.RolesFor(cityOn).Any(n => string.Equals(n.Role, r, StringComparison.OrdinalIgnoreCase))).ToList();
            if (droppedRoles.Count > 0)
            {
                notes.Add(UiText.Say(
                    $"La versione nuova non ha più i ruoli {string.Join(", ", droppedRoles)}: restano nel documento delle responsabilità, toglili tu se non servono.",
                    $"The new version no longer has the roles {string.Join(", ", droppedRoles)}: they stay in the responsibilities document, remove them yourself if not needed."));
            }
            // Workflows dropped by the new version stay in WorkflowDocs and are only listed in a
            // note.
            var droppedDocs = previous.WorkflowsFor(cityOn).Where(d => !manifest.WorkflowsFor(cityOn).Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
            if (droppedDocs.Count > 0)
            {
                notes.Add(UiText.Say(
                    $"La versione nuova non ha più i workflow {string.Join(", ", droppedDocs)}: restano nell'elenco del progetto, toglili dalle impostazioni se non servono.",
                    $"The new version no longer has the workflows {string.Join(", ", droppedDocs)}: they stay in the project's list, remove them from the settings if not needed."));
            }
        }
        // I ruoli aperti si aggiungono al documento delle responsabilità; quelli che ci sono già non si riscrivono.
        var roles = manifest.RolesFor(cityOn).Select(r => (r.Role, r.Description, (IReadOnlyList<string>)(r.Agents ?? []))).ToList();
        // Ownership is handled only when the manifest brings roles for this city state; with no
        // roles the document is neither created nor touched.
        if (roles.Count > 0)
        {
            var agentCity = (config.AgentCity ??= new());
            // Without the city, the default document sits at the project root: "en" with the city
            // off gives "responsibilities.md", and "it" with it on gives
            // "citta/responsabilita.md".
            var ownership = string.IsNullOrWhiteSpace(agentCity.OwnershipDoc)
                ? OwnershipFileFor(row.Language, cityOn)
                : agentCity.OwnershipDoc.Trim().Replace('\\', '/').TrimStart('/');
            var ownershipFull = Path.Combine(path, ownership.Replace('/', Path.DirectorySeparatorChar));
            var existing = File.Exists(ownershipFull) ? await File.ReadAllTextAsync(ownershipFull, ct) : null;
            var patched = OwnershipDocWriter.AddOpenRoles(existing, roles, out var added, row.Language);
            // The file is written only when it is new or gained roles, so an existing document
            // with nothing to add is neither rewritten nor staged.
            if (existing is null || added.Count > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ownershipFull)!);
                await File.WriteAllTextAsync(ownershipFull, patched, ct);
                touched.Add(ownership);
            }
            // L'impostazione già scritta non si tocca.
            if (string.IsNullOrWhiteSpace(agentCity.OwnershipDoc))
            {
                agentCity.OwnershipDoc = ownership;
                notes.Add(UiText.Say(
                    $"Creato {ownership}, il documento delle responsabilità del progetto.",
                    $"Created {ownership}, the project's responsibilities document."));
            }
            // Only the roles that were really added are named; roles already in the document are
            // left as they are.
            if (added.Count > 0)
            {
                notes.Add(UiText.Say(
                    $"Ruoli aperti aggiunti in {ownership}: {string.Join(", ", added)}. Chi ne risponde scrive lì il suo nome e la sua email.",
                    $"Open roles added in {ownership}: {string.Join(", ", added)}. Whoever answers for them writes their name and email there."));
            }
        }
        // Takes a copy of the workflow list before this template adds to it, so the check further
        // down can tell whether the project's workflows were already broken.
        var docsBefore = config.AgentCity?.WorkflowDocs?.ToList() ?? [];
        var docs = manifest.WorkflowsFor(cityOn);
        if (docs.Count > 0)
        {
            var agentCity = (config.AgentCity ??= new());
            agentCity.WorkflowDocs ??= [];
            // Case-insensitive, so a workflow already listed in another letter case is not added
            // twice.
            var newDocs = docs.Where(d => !config.AgentCity.WorkflowDocs.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
            config.AgentCity.WorkflowDocs.AddRange(newDocs);
            if (newDocs.Count > 0)
            {
                notes.Add(UiText.Say($"Workflow del progetto: {string.Join(", ", newDocs)}.", $"Project workflows: {string.Join(", ", newDocs)}."));
            }
            // Only format 1 manifests turn the city on when they bring workflows; format 2
            // manifests leave Enabled as it is and hold their city part until the user turns it
            // on.
            if (!config.AgentCity.Enabled && !manifest.IsFormat2)
            {
                config.AgentCity.Enabled = true;
                notes.Add(UiText.Say($"Città degli agenti accesa: i workflow di «{manifest.Title}» girano lì.", $"Agent city turned on: the workflows of «{manifest.Title}» run there."));
            }
        }
        // Written to disk here because ApplyPrograms and FeatureNotes read .development.yml from
        // disk again; without this write they would see the configuration from before the
        // template.
        await File.WriteAllTextAsync(configFile, MdeRepoWriter.SerializeDevelopmentConfig(config), ct);
        if (!string.IsNullOrWhiteSpace(manifest.Instructions))
        {
            // The instructions text is read from the project's working tree, which now holds the
            // template's files; InsideProject refuses a path that leads outside the project.
            var instructionsText = await File.ReadAllTextAsync(InsideProject(path, manifest.Instructions), ct);
            // Il blocco va in tutti i file d'istruzioni che ci sono, più quello del motore scelto.
            var targets = HarnessLayout.All.Select(l => l.InstructionsFile).Where(f => File.Exists(Path.Combine(path, f.Replace('/', Path.DirectorySeparatorChar)))).ToList();
            // Besides every instructions file that already exists, the file of the configured
            // engine is added even when absent, so it is created here.
            var harness = config.Harness?.Target;
            var ofHarness = HarnessLayout.All.FirstOrDefault(l => string.Equals(l.Id, harness, StringComparison.OrdinalIgnoreCase))?.InstructionsFile;
            if (ofHarness is not null && !targets.Contains(ofHarness)) targets.Add(ofHarness);
            // With no instructions file and no engine, the block is written nowhere and a note
            // tells the user how to add it.
            if (targets.Count == 0)
            {
                notes.Add(UiText.Say(
                    $"Le istruzioni della metodologia ({manifest.Instructions}) non sono in nessun file d'istruzioni: il progetto non ne ha e non ha un motore. Scegline uno nelle impostazioni e aggiungi di nuovo il blocco.",
                    $"The methodology's instructions ({manifest.Instructions}) are in no instructions file: the project has none and no engine. Choose one in the settings and add the block again."));
            }
            foreach (var instructions in targets)
            {
                var full = Path.Combine(path, instructions.Replace('/', Path.DirectorySeparatorChar));
                var existing = File.Exists(full) ? await File.ReadAllTextAsync(full, ct) : null;
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // TemplateInstructions.Apply gets the current text, or null for a new file, with
                // the manifest id and the block; the result replaces the whole file.
                await File.WriteAllTextAsync(full, TemplateInstructions.Apply(existing, manifest.Id, instructionsText), ct);
                touched.Add(instructions);
            }
            if (targets.Count > 0)
            {
                notes.Add(UiText.Say($"Istruzioni della metodologia in {string.Join(", ", targets)}.", $"Methodology instructions in {string.Join(", ", targets)}."));
            }
        }
        // The order matters: theory and programs read the merged tree, and ApplyPrograms reads the
        // configuration written above.
        await ApplySkillsAsync(path, manifest, cityOn, notes, touched, ct);
        await ApplySeedsAsync(path, manifest, notes, touched, update, previous, ct);
        await ApplyTheoryAsync(path, manifest, row, notes, touched, update, previous, ct);
        ApplyPrograms(path, manifest, notes);
        FeatureNotes(path, manifest, notes);
        // I workflow del progetto devono leggersi anche dopo il template, a meno che non fossero già rotti prima.
        if (config.AgentCity?.WorkflowDocs?.Count > 0)
        {
            // The check runs only when the project lists at least one workflow, and uses the
            // ownership setting as it is now in the configuration.
            var ownership = config.AgentCity.OwnershipDoc;
            WorkflowDocument.LoadAll(path, config.AgentCity.WorkflowDocs, ownership, out var problem);
            // A project-kind template is the project itself, so workflows it cannot read only give
            // a note and the template still goes in.
            if (problem is not null && manifest.Kind == "project")
            {
                notes.Add(UiText.Say(
                    $"I workflow del progetto non si leggono ({problem}): finché non si correggono, gli incarichi del workflow restano fermi.",
                    $"The project's workflows cannot be read ({problem}): until they are fixed, the workflow's assignments stay stopped."));
            }
            else if (problem is not null)
            {
                // For other templates: if the earlier list loaded, or was empty, this template
                // broke it and the call throws. If it was already broken, the template's own
                // workflows are loaded alone and must pass; only then is a note written. For
                // example, [a.md] loads but [a.md, b.md] does not, so the call throws.
                string? problemBefore = null;
                if (docsBefore.Count > 0)
                {
                    WorkflowDocument.LoadAll(path, docsBefore, ownership, out problemBefore);
                }
                if (problemBefore is null)
                {
                    throw Problem(
                        $"Con «{manifest.Title}» i workflow del progetto non si leggono: {problem}",
                        $"With «{manifest.Title}» the project's workflows cannot be read: {problem}");
                }
                var newDocs = manifest.WorkflowsFor(cityOn).ToList();
                if (newDocs.Count > 0)
                {
                    WorkflowDocument.LoadAll(path, newDocs, ownership, out var newProblem);
                    if (newProblem is not null) throw Problem($"I workflow di «{manifest.Title}» non si leggono: {newProblem}", $"The workflows of «{manifest.Title}» cannot be read: {newProblem}");
                }
                notes.Add(UiText.Say(
                    $"I workflow del progetto non si leggevano già prima di «{manifest.Title}» ({problemBefore}): finché non si correggono, restano fermi tutti.",
                    $"The project's workflows could not be read already before «{manifest.Title}» ({problemBefore}): until they are fixed, they all stay stopped."));
            }
        }
        // A format 2 template with a city part installed while the city is off brings only its
        // part without the city; the note says the rest arrives when the city is turned on.
        if (manifest.IsFormat2 && manifest.HasAgentCityPart && !cityOn)
        {
            notes.Add(UiText.Say($"«{manifest.Title}» ha agenti, ruoli e workflow per la città degli agenti: arrivano quando la accendi.", $"«{manifest.Title}» has agents, roles and workflows for the agent city: they arrive when you turn it on."));
        }
        // This note is added only when at least one of the roles for this city state lists an
        // agent.
        if (manifest.RolesFor(cityOn).Any(r => r.Agents?.Count > 0))
        {
            notes.Add(UiText.Say("Gli agenti della metodologia partono quando qualcuno li dichiara suoi («È mio») e li autorizza.", "The methodology's agents start once someone declares them theirs («It is mine») and trusts them."));
        }
    }

    /// <summary>
    /// Le skill del template nella cartella del motore del progetto; senza motore restano fuori, con una nota.
    /// </summary>
    private async Task ApplySkillsAsync(string path, TemplateManifest manifest, bool cityOn, List<string> notes, List<string> touched, CancellationToken ct)
    {
        // In format 2, each skill path from the manifest is trimmed of its trailing slash and
        // named after its last segment: "x/skills/review/" gives the name "review" and the folder
        // "x/skills/review". Format 1 finds its skill folders in the project instead.
        var skills = manifest.IsFormat2
            ? manifest.SkillsFor(cityOn).Select(f => new TemplateSkill(manifest.Id, f.TrimEnd('/').Split('/').Last(), f.TrimEnd('/'))).ToList()
            : TemplateSkillFolders.Format1(path, manifest.Id).ToList();
        if (skills.Count == 0) return;
        var harness = HarnessSettings.Read(path).GetValueOrDefault();
        // Without an engine the skills are not placed anywhere; a note lists them, and nothing is
        // staged.
        if (harness == HarnessTarget.None)
        {
            var names = string.Join(", ", skills.Select(s => s.Name));
            notes.Add(UiText.Say(
                $"Le skill del template ({names}) non sono installate: il progetto non ha un motore. Arrivano quando ne scegli uno nelle impostazioni.",
                $"The template skills ({names}) are not installed: the project has no engine. They arrive when you choose one in the settings."));
            return;
        }
        var layout = HarnessLayout.For(harness);
        var placement = TemplateSkillFolders.Place(path, skills, layout, null);
        touched.AddRange(placement.Written);
        // Files that Place removed, plus written paths that are no longer on disk, are taken out
        // of the index only. --ignore-unmatch keeps untracked paths from failing the git rm.
        var gone = placement.Removed
            .Concat(placement.Written.Where(f => !File.Exists(Path.Combine(path, f.Replace('/', Path.DirectorySeparatorChar)))))
            .ToList();
        if (gone.Count > 0)
        {
            await _git.RunAsync(path, ["rm", "-r", "-q", "--cached", "--ignore-unmatch", "--", .. gone], ct);
        }
        notes.Add(UiText.Say(
            $"Skill del template in {layout.SkillsFolder}/: {string.Join(", ", placement.Names)}.",
            $"Template skills in {layout.SkillsFolder}/: {string.Join(", ", placement.Names)}."));
    }

    /// <summary>
    /// I file iniziali della metodologia, copiati una volta nel progetto: da lì sono del gruppo.
    /// </summary>
    private async Task ApplySeedsAsync(string path, TemplateManifest manifest, List<string> notes, List<string> touched, bool update, TemplateManifest? previous, CancellationToken ct)
    {
        // The seed targets of the previous version, case-insensitive, tell CopyIntoGroupAsync
        // which missing targets the group deleted on purpose and should not be recreated.
        var before = (previous?.Seeds ?? []).Select(s => s.To).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (created, kept, changed) = await CopyIntoGroupAsync(path, manifest, manifest.Seeds ?? [], before, touched, update, ct,
            seed => Problem($"Il seme {seed.From} del template «{manifest.Title}» non c'è.", $"The seed {seed.From} of the template «{manifest.Title}» is missing."));
        if (created.Count > 0)
        {
            // Up to four files are named one by one. Beyond that, they are grouped by their first
            // folder: "docs/a.md", "docs/b.md", "notes/c.md", "x.md", "docs/d.md" give "5 files in
            // docs/, notes/, x.md".
            var list = created.Count <= 4
                ? string.Join(", ", created)
                : UiText.Say($"{created.Count} file in ", $"{created.Count} files in ")
                  + string.Join(", ", created.Select(c => c.Split('/')[0] + (c.Contains('/') ? "/" : "")).Distinct());
            notes.Add(UiText.Say(
                $"File iniziali della metodologia, ora del gruppo: {list}.",
                $"The methodology's starting files, now the group's: {list}."));
        }
        KeptAndChangedNotes(manifest, kept, changed, notes);
    }

    /// <summary>
    /// La teoria del template, se la riga la chiede: i suoi documenti si copiano come i semi.
    /// </summary>
    private async Task ApplyTheoryAsync(string path, TemplateManifest manifest, ProjectTemplateConfig row, List<string> notes, List<string> touched, bool update, TemplateManifest? previous, CancellationToken ct)
    {
        // Only a row that asked for theory gets it; null and false both stop here.
        if (row.Theory != true) return;
        // On update, a language whose theory the new version dropped keeps the copy in the
        // project, with a note.
        if (update && manifest.Theory?.ContainsKey(row.Language) != true)
        {
            notes.Add(UiText.Say(
                $"La versione nuova di «{manifest.Title}» non ha più la teoria in '{row.Language}': quella nel progetto resta com'è.",
                $"The new version of «{manifest.Title}» no longer has the theory in '{row.Language}': the one in the project stays as it is."));
            return;
        }
        var theory = manifest.TheoryFor(row.Language);
        // ls-files reads the index, which after the merge holds the new version's files under the
        // theory folder.
        var files = await TheoryFilesAsync(path, theory, ct, "ls-files", "--");
        if (files.Count == 0)
        {
            throw Problem(
                $"La teoria di «{manifest.Title}» in '{row.Language}' dovrebbe stare in {theory.From}/, che è vuota.",
                $"The theory of «{manifest.Title}» in '{row.Language}' should be in {theory.From}/, which is empty.");
        }
        var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // On update, the old theory files are listed from HEAD, the tree before the merge, and
        // mapped to their targets. With From "t/it" and To "teoria", the file "t/it/cap1.md" maps
        // to "teoria/cap1.md".
        if (update && previous?.Theory?.TryGetValue(row.Language, out var oldTheory) == true)
        {
            foreach (var file in await TheoryFilesAsync(path, oldTheory!, ct, "ls-tree", "-r", "--name-only", "HEAD", "--"))
            {
                before.Add(oldTheory!.To + file[oldTheory.From.Length..]);
            }
        }
        // Each theory file becomes a seed with the same mapping, so it follows the same copy-once
        // rules as the methodology's seeds.
        var seeds = files.Select(f => new TemplateSeed { From = f, To = theory.To + f[theory.From.Length..] }).ToList();
        var (created, kept, changed) = await CopyIntoGroupAsync(path, manifest, seeds, before, touched, update, ct,
            file => Problem($"Il file {file.From} della teoria di «{manifest.Title}» non c'è.", $"The file {file.From} of the theory of «{manifest.Title}» is missing."));
        if (created.Count > 0)
        {
            notes.Add(UiText.Say(
                $"La teoria di «{manifest.Title}» in {theory.To}/: {created.Count} {(created.Count == 1 ? "documento" : "documenti")}, da leggere da soli o con il MarkAgent.",
                $"The theory of «{manifest.Title}» in {theory.To}/: {created.Count} {(created.Count == 1 ? "document" : "documents")}, to read alone or with the MarkAgent."));
        }
        KeptAndChangedNotes(manifest, kept, changed, notes);
    }

    private async Task<List<string>> TheoryFilesAsync(string path, TemplateTheory theory, CancellationToken ct, params string[] list)
    {
        // The folder is passed as a pathspec with a trailing slash. The StartsWith filter drops
        // anything listed outside it, so a sibling folder such as "t/it2" is not included for
        // "t/it".
        return (await Run(path, ct, [.. list, theory.From + "/"]))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .Where(f => f.StartsWith(theory.From + "/", StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Copia i file nel progetto solo dove non ci sono; in aggiornamento segnala i modelli cambiati e non
    /// ricrea quelli che il gruppo ha tolto.
    /// </summary>
    private async Task<(List<string> Created, List<string> Kept, List<string> Changed)> CopyIntoGroupAsync(string path, TemplateManifest manifest, IEnumerable<TemplateSeed> files, ISet<string> before, List<string> touched, bool update, CancellationToken ct, Func<TemplateSeed, Exception> missing)
    {
        var created = new List<string>();
        var kept = new List<string>();
        var changed = new List<string>();
        foreach (var seed in files)
        {
            // Both paths are resolved through InsideProject, so neither a seed's source nor its
            // target can point outside the project.
            var from = InsideProject(path, seed.From);
            var to = InsideProject(path, seed.To);
            // The source comes from the template's tree, now on disk; a missing one throws the
            // error the caller built for it.
            if (!File.Exists(from)) throw missing(seed);
            // An existing target is never overwritten. On a fresh add it is reported as kept. On
            // update, git diff --cached --quiet compares the source in the index with HEAD: exit 1
            // means it changed, 0 means it did not, and anything above 1 is an error.
            if (File.Exists(to) || Directory.Exists(to))
            {
                if (!update)
                {
                    kept.Add(seed.To);
                    continue;
                }
                var diff = await _git.RunAsync(path, ["diff", "--cached", "--quiet", "HEAD", "--", seed.From], ct);
                if (diff.ExitCode > 1)
                {
                    throw Problem($"Non riesco a confrontare {seed.From}: {diff.Describe()}", $"I cannot compare {seed.From}: {diff.Describe()}");
                }
                // Only a seed that the previous version also had is reported as changed; a new
                // seed whose target happens to exist is left alone without a note.
                if (diff.ExitCode == 1 && before.Contains(seed.To)) changed.Add(seed.To);
            }
            else if (!update || !before.Contains(seed.To))
            {
                // A target is copied when it is missing and either this is a fresh add or the seed
                // is new in this version. On update, a target from the previous version that is
                // now missing was removed by the group, so it is not recreated.
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(from, to);
                touched.Add(seed.To);
                created.Add(seed.To);
            }
        }
        return (created, kept, changed);
    }

    /// <summary>
    /// Il percorso completo di un file del manifesto, che deve restare dentro la cartella del progetto.
    /// </summary>
    private static string InsideProject(string path, string relative)
    {
        // GetFullPath resolves ".." segments, and the prefix ends with a separator. For the root
        // "/w/proj", the relative path "../proj2/x" gives "/w/proj2/x", which does not start with
        // "/w/proj/" and is refused. The comparison ignores case on Windows only.
        var root = Path.GetFullPath(path);
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw Problem(
                $"Il manifesto del template nomina '{relative}', che sta fuori dalla cartella del progetto.",
                $"The template manifest names '{relative}', which lies outside the project folder.");
        }
        return full;
    }

    private static void KeptAndChangedNotes(TemplateManifest manifest, List<string> kept, List<string> changed, List<string> notes)
    {
        // Two separate notes, one for files that were kept and one for models that changed; each
        // is written only when its list is not empty.
        if (kept.Count > 0)
        {
            notes.Add(UiText.Say(
                $"Questi file c'erano già e restano come sono: {string.Join(", ", kept)}.",
                $"These files were already there and stay as they are: {string.Join(", ", kept)}."));
        }
        if (changed.Count > 0)
        {
            notes.Add(UiText.Say(
                $"La versione nuova ha cambiato i modelli di {string.Join(", ", changed)}: i tuoi non li tocco, confrontali con quelli in {TemplateManifest.ZoneOf(manifest.Id)}.",
                $"The new version changed the models of {string.Join(", ", changed)}: yours are left alone, compare them with those in {TemplateManifest.ZoneOf(manifest.Id)}."));
        }
    }

    /// <summary>
    /// Le cartelle di codice del template si segnano in <c>.development.yml</c> per il grafo del codice.
    /// </summary>
    private void ApplyPrograms(string path, TemplateManifest manifest, List<string> notes)
    {
        // A manifest without programs changes nothing, not even .development.yml.
        if (manifest.Programs == null || manifest.Programs.Count == 0) return;
        var configFile = Path.Combine(path, ".development.yml");
        // Reads the configuration written by ApplyManifestCoreAsync, so the template's row and
        // workflows are kept when it is written again below.
        var config = DevelopmentConfigFile.Config(configFile);
        config.Folders ??= [];
        var marked = new List<string>();
        foreach (var program in manifest.Programs)
        {
            // Each declared code folder must exist in the project after the merge; one that is
            // missing throws and stops the whole operation.
            if (!Directory.Exists(Path.Combine(path, program.Path.Replace('/', Path.DirectorySeparatorChar))))
            {
                throw Problem(
                    $"Il template «{manifest.Title}» segna come codice la cartella '{program.Path}', che nel progetto non c'è.",
                    $"The template «{manifest.Title}» marks the folder '{program.Path}' as code, but it is not in the project.");
            }
            // Folders already marked are matched case-insensitively, with their slashes trimmed,
            // so a repeated update does not add a second entry.
            if (!config.Folders.Any(f => string.Equals(f.Path?.Trim('/'), program.Path, StringComparison.OrdinalIgnoreCase)))
            {
                config.Folders.Add(new DevelopmentFolder
                {
                    Path = program.Path,
                    Tags = ["program"],
                    CodeGraph = new FolderCodeGraphConfig { Languages = program.Languages.ToList() },
                });
                marked.Add($"{program.Path} ({string.Join(", ", program.Languages)})");
            }
        }
        // When no new folder was marked, the file is not written again.
        if (marked.Count == 0) return;
        Write(configFile, config);
        notes.Add(UiText.Say(
            $"Cartelle di codice segnate per il grafo del codice: {string.Join(", ", marked)}. L'analisi parte da sola quando il progetto si apre e scrive i suoi script in .mde-code/: committali, sono del gruppo.",
            $"Code folders marked for the code graph: {string.Join(", ", marked)}. The analysis starts by itself when the project opens and writes its scripts in .mde-code/: commit them, they are the group's."));
    }

    /// <summary>
    /// Le funzioni che il template chiede: una sconosciuta ferma l'operazione, una spenta lascia una nota.
    /// </summary>
    private void FeatureNotes(string path, TemplateManifest manifest, List<string> notes)
    {
        // "code" and "fuseki" are the only features recognised here; any other name throws. A
        // missing "code" or "fuseki" setup gives only a note.
        foreach (var feature in manifest.Requires?.Features ?? [])
        {
            if (feature == "code")
            {
                var folders = DevelopmentConfigFile.Config(Path.Combine(path, ".development.yml")).Folders;
                // A code folder is one with at least one code-graph language and the "program"
                // tag, which is what ApplyPrograms adds; a template that declares programs
                // therefore meets its own "code" requirement.
                var hasCode = folders != null && folders.Any(f =>
                    f.CodeGraph?.Languages?.Count > 0
                    && f.Tags != null
                    && f.Tags.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase)));
                if (!hasCode)
                {
                    notes.Add(UiText.Say(
                        $"«{manifest.Title}» confronta il modello con il codice, ma il progetto non ha ancora una cartella di codice: nel menu della cartella del codice scegli «Ambiente di sviluppo» e il linguaggio, e l'analisi parte. Finché non c'è, il passo sul codice si ferma.",
                        $"«{manifest.Title}» compares the model with the code, but the project has no code folder yet: in the code folder's menu choose «Development environment» and the language, and the analysis starts. Until then, the code step stops."));
                }
            }
            else if (feature != "fuseki")
            {
                throw Problem(
                    $"Il template «{manifest.Title}» chiede la funzione '{feature}', che questo MdExplorer non sa controllare.",
                    $"The template «{manifest.Title}» needs the feature '{feature}', which this MdExplorer cannot check.");
            }
            else if (!ProjectsManager.IsFusekiEnabled(_services, path))
            {
                notes.Add(UiText.Say(
                    $"«{manifest.Title}» usa Fuseki, che per questo progetto è spento: accendilo in Impostazioni del progetto → scheda Fuseki → «Abilita Fuseki», e riapri il progetto. Finché è spento, le skill TBox, ABox e SHACL non si installano e i passi che caricano su Fuseki si fermano.",
                    $"«{manifest.Title}» uses Fuseki, which is off for this project: turn it on in Project settings → Fuseki tab → «Enable Fuseki», and open the project again. While it is off, the TBox, ABox and SHACL skills are not installed and the steps that load into Fuseki stop."));
            }
        }
    }

    /// <summary>
    /// Called before the first commit of a new project. An existing secret is kept, so running it
    /// again does not change it.
    /// </summary>
    private async Task AddRoomSecretAsync(string path, CancellationToken ct)
    {
        var configFile = Path.Combine(path, ".development.yml");
        var config = DevelopmentConfigFile.Config(configFile);
        if (!string.IsNullOrWhiteSpace(config.AgentCity?.RoomSecret)) return;
        config.AgentCity ??= new();
        config.AgentCity.RoomSecret = ProjectMetadataService.GenerateRoomSecret();
        Write(configFile, config);
        // Only .development.yml is staged; the commit that follows includes it.
        await Run(path, ct, "add", "--", ".development.yml");
    }

    public static string OwnershipFileFor(string language, bool cityOn = true)
    {
        // With the city on, the name is prefixed with the starter's folder: "it" gives
        // "citta/responsabilita.md", "en" gives "agent-city/responsibilities.md". With the city
        // off it is just the name at the root.
        return (cityOn ? AgentCityStarterFor(language).Folder : "") + (language == "it" ? OwnershipFile : OwnershipFileEnglish);
    }

    /// <summary>
    /// Riporta il progetto a <paramref name="head"/> e toglie i remoti di template senza la loro riga.
    /// </summary>
    private async Task UndoAsync(string path, string head, CancellationToken ct)
    {
        // merge --abort goes through the raw runner, so its failure when no merge is in progress
        // is ignored; the hard reset then restores the tree and the index to the recorded commit.
        await _git.RunAsync(path, ["merge", "--abort"], ct);
        await _git.RunAsync(path, ["reset", "-q", "--hard", head], ct);
        // Remotes are checked after the reset, so the rows read are those at the recorded HEAD.
        // Any RemotePrefix remote without a row, such as the temporary "template-new" or a
        // template renamed during the failed attempt, is removed.
        var remotes = (await _git.RunAsync(path, ["remote"], ct)).Stdout ?? "";
        foreach (var remote in remotes.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()))
        {
            if (remote.StartsWith(RemotePrefix, StringComparison.Ordinal)
                && !PresentTemplates(path).Any(t => RemotePrefix + t.Id == remote))
            {
                await _git.RunAsync(path, ["remote", "remove", remote], ct);
            }
        }
    }

    private static bool SamePath(string a, string b)
    {
        // Path.GetFullPath turns the forward slashes printed by git into the platform's separators
        // on Windows. Trailing separators are trimmed, and letter case counts only off Windows.
        return string.Equals(
            Path.GetFullPath(a).TrimEnd('/', '\\'),
            Path.GetFullPath(b).TrimEnd('/', '\\'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Cerca il manifesto in tutti i rami del remoto: tutti devono portare lo stesso id.
    /// </summary>
    private async Task<(string Id, TemplateManifest Manifest)> FindManifestAsync(string path, string remote, CancellationToken ct)
    {
        // Every branch of the remote is listed except the symbolic remote HEAD; an empty list
        // means the repository has no branches.
        var branches = (await Run(path, ct, "for-each-ref", "--format=%(refname:short)", $"refs/remotes/{remote}/"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Trim())
            .Where(r => r != remote + "/HEAD")
            .ToList();
        if (branches.Count == 0) throw Problem("Il repository del template è vuoto.", "The template repository is empty.");
        string? id = null;
        string? from = null;
        foreach (var branch in branches)
        {
            // The files under .mde-template on a branch are matched against ManifestPath. A branch
            // without a manifest is skipped, and a branch with two different ids is refused.
            var ids = (await Run(path, ct, "ls-tree", "-r", "--name-only", branch, "--", ".mde-template"))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(f => ManifestPath.Match(f.Trim()))
                .Where(m => m.Success)
                .Select(m => m.Groups[1].Value)
                .Distinct()
                .ToList();
            if (ids.Count == 0) continue;
            if (ids.Count > 1)
            {
                throw Problem(
                    $"Nel ramo '{branch}' ci sono più manifesti ({string.Join(", ", ids)}): un repository porta un template solo.",
                    $"The branch '{branch}' has several manifests ({string.Join(", ", ids)}): a repository carries one template only.");
            }
            // All branches that have a manifest must name the same id; the first branch that had
            // one is kept in from, to name it in errors and to read the manifest.
            if (id != null && ids[0] != id)
            {
                throw Problem(
                    $"I rami del template non sono d'accordo sull'id: '{id}' in '{from}', '{ids[0]}' in '{branch}'.",
                    $"The template branches disagree on the id: '{id}' in '{from}', '{ids[0]}' in '{branch}'.");
            }
            id = ids[0];
            from ??= branch;
        }
        if (id == null)
        {
            throw Problem(
                "Questo repository non è un template di MdExplorer: nessun ramo ha .mde-template/<id>/mde-template.yml.",
                "This repository is not an MdExplorer template: no branch has .mde-template/<id>/mde-template.yml.");
        }
        // The manifest returned is the one on the first branch that had a manifest; PrepareAsync
        // reads it again from the branch it finally chooses.
        var manifest = TemplateManifestReader.ReadOrThrow(await ShowAsync(path, from!, TemplateManifest.PathOf(id), ct), id, $"{TemplateManifest.PathOf(id)} ({from})");
        return (id, manifest);
    }

    /// <summary>
    /// La versione di MdExplorer, i template richiesti, la zona della metodologia e i file che il manifesto nomina.
    /// </summary>
    private async Task CheckAsync(string path, string tip, TemplateManifest manifest, string mdeVersion, ISet<string> presentIds, CancellationToken ct)
    {
        // A positive comparison means the manifest requires a newer MdExplorer than mdeVersion; a
        // manifest without this requirement passes.
        if (manifest.Requires?.Mde != null && TemplateManifestReader.CompareAppVersions(manifest.Requires.Mde, mdeVersion) > 0)
        {
            throw Problem(
                $"Il template «{manifest.Title}» {manifest.Version} chiede MdExplorer {manifest.Requires.Mde} o più nuovo; questo è {mdeVersion}. Aggiorna MdExplorer.",
                $"The template «{manifest.Title}» {manifest.Version} needs MdExplorer {manifest.Requires.Mde} or newer; this is {mdeVersion}. Update MdExplorer.");
        }
        // Every required template must already be among presentIds; the callers decide whether
        // detached templates count.
        var missing = (manifest.Requires?.Templates ?? []).Where(t => !presentIds.Contains(t)).ToList();
        if (missing.Count > 0)
        {
            throw Problem(
                $"Il template «{manifest.Title}» ha bisogno di {string.Join(", ", missing)}, che il progetto non ha: aggiungilo prima.",
                $"The template «{manifest.Title}» needs {string.Join(", ", missing)}, which the project does not have: add it first.");
        }
        // The tip's full file list, used both for the zone check and to confirm that every file
        // named by the manifest exists.
        var files = (await Run(path, ct, "ls-tree", "-r", "--name-only", tip))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (manifest.IsZoned)
        {
            // Only zoned manifests are checked; any file outside the template's folder refuses the
            // merge, and up to five of them are named.
            var outside = TemplateManifestReader.OutsideZone(manifest.Id, files, manifest.IsFormat2);
            if (outside.Count > 0)
            {
                throw Problem(
                    $"La metodologia «{manifest.Title}» ha file fuori dalla sua cartella ({string.Join(", ", outside.Take(5))}): non la unisco.",
                    $"The methodology «{manifest.Title}» has files outside its folder ({string.Join(", ", outside.Take(5))}): I will not merge it.");
            }
        }
        // Checks every workflow, the instructions file, the SKILL.md of each skill (taken with the
        // city on, so the whole set is covered) and every seed source. A null Instructions is
        // filtered out instead of counting as missing.
        var absent = manifest.AllWorkflows
            .Append(manifest.Instructions)
            .Concat(manifest.SkillsFor(true).Select(f => f + "/SKILL.md"))
            .Concat((manifest.Seeds ?? []).Select(s => s.From))
            .Where(f => f != null && !files.Contains(f))
            .ToList();
        if (absent.Count > 0)
        {
            throw Problem(
                $"Il manifesto del template nomina file che nel ramo non ci sono: {string.Join(", ", absent)}.",
                $"The template manifest names files that are not in the branch: {string.Join(", ", absent)}.");
        }
    }

    private async Task<string> ShowAsync(string path, string tip, string file, CancellationToken ct)
    {
        // Reads a file as stored in a commit, without checking it out; Run throws when the path is
        // not in that commit.
        return await Run(path, ct, "show", tip + ":" + file);
    }

    private async Task<string> Run(string dir, CancellationToken ct, params string[] args)
    {
        // core.quotepath=false makes git print non-ASCII paths as they are instead of in quoted
        // octal escapes, so they can be compared with manifest paths. Any failure becomes a
        // Problem naming the arguments.
        var result = await _git.RunAsync(dir, ["-c", "core.quotepath=false", .. args], ct);
        if (!result.Ok)
        {
            throw Problem($"git {string.Join(' ', args)}: {result.Describe()}", $"git {string.Join(' ', args)}: {result.Describe()}");
        }
        return result.Stdout ?? string.Empty;
    }

    /// <summary>
    /// Attributes are cleared first, so read-only files do not stop the deletion. Failures are only
    /// logged, so this cleanup inside a catch never replaces the exception being rethrown.
    /// </summary>
    private void DeleteTree(string target)
    {
        try
        {
            if (File.Exists(target))
            {
                File.SetAttributes(target, FileAttributes.Normal);
                File.Delete(target);
                return;
            }
            if (!Directory.Exists(target)) return;
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(target, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Template] non riesco a togliere '{Target}': va tolto a mano.", target);
        }
    }

    /// <summary>
    /// UiText.Say picks the text in the UI language. The InvalidOperationException type lets catch
    /// blocks tell messages meant for the user, which they rethrow unchanged, from other errors,
    /// which they wrap.
    /// </summary>
    private static InvalidOperationException Problem(string it, string en)
    {
        return new InvalidOperationException(UiText.Say(it, en));
    }

    /// <summary>
    /// Scarica la teoria di un template che il progetto ha già, con un commit suo.
    /// </summary>
    public async Task<TemplateAddOutcome> AddTheoryAsync(TemplateTheoryRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request?.ProjectPath) || !Directory.Exists(request.ProjectPath))
            throw Problem($"Il progetto '{request?.ProjectPath}' non esiste.", $"The project '{request?.ProjectPath}' does not exist.");
        if (string.IsNullOrWhiteSpace(request.Id)) throw Problem("Manca il template di cui scaricare la teoria.", "The template whose theory to download is missing.");
        var path = Full(request.ProjectPath);
        await EnsureCommitReadyAsync(path, UiText.Say("scaricare la teoria", "downloading the theory"), ct);
        var rows = PresentTemplates(path);
        // The id is trimmed before the lookup, and the message lists the ids the project does have
        // so the user can pick one.
        var row = rows.FirstOrDefault(r => r.Id == request.Id.Trim());
        if (row == null)
        {
            throw Problem(
                $"Il progetto non ha il template '{request.Id}': ha {(rows.Count == 0 ? "nessun template" : string.Join(", ", rows.Select(r => r.Id)))}.",
                $"The project has no template '{request.Id}': it has {(rows.Count == 0 ? "no template" : string.Join(", ", rows.Select(r => r.Id)))}.");
        }
        // The theory location comes from the manifest copy inside the project, not from the
        // remote, so no fetch is needed here.
        var manifestFile = Path.Combine(path, TemplateManifest.PathOf(row.Id).Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(manifestFile))
        {
            throw Problem(
                $"Manca {TemplateManifest.PathOf(row.Id)} nel progetto: senza, non so dove sta la teoria.",
                $"{TemplateManifest.PathOf(row.Id)} is missing from the project: without it, I do not know where the theory is.");
        }
        var manifest = TemplateManifestReader.ReadOrThrow(await File.ReadAllTextAsync(manifestFile, ct), row.Id, TemplateManifest.PathOf(row.Id));
        if (row.Theory == true)
        {
            throw Problem(
                $"La teoria di «{manifest.Title}» è già nel progetto, in {manifest.TheoryFor(row.Language).To}/.",
                $"The theory of «{manifest.Title}» is already in the project, in {manifest.TheoryFor(row.Language).To}/.");
        }
        // TheoryFor is called for its check alone, so any exception it raises comes before HEAD is
        // read and before anything is written.
        _ = manifest.TheoryFor(row.Language);
        var head = (await Run(path, ct, "rev-parse", "HEAD")).Trim();
        var notes = new List<string>();
        var touched = new List<string> { ".development.yml" };
        try
        {
            // The row from PresentTemplates is changed and then put back at its index in a
            // configuration read again from the same file, so FindIndex finds it.
            row.Theory = true;
            var configFile = Path.Combine(path, ".development.yml");
            var config = DevelopmentConfigFile.Config(configFile);
            config.Templates[config.Templates.FindIndex(t => t.Id == row.Id)] = row;
            Write(configFile, config);
            try
            {
                // update false: files whose targets exist are kept as they are, and every missing
                // target is copied.
                await ApplyTheoryAsync(path, manifest, row, notes, touched, false, null, ct);
            }
            finally
            {
                var staged = touched.Distinct()
                    .Where(t => File.Exists(Path.Combine(path, t.Replace('/', Path.DirectorySeparatorChar))))
                    .ToArray();
                // Staging happens in finally through the raw runner, as in ApplyManifestAsync;
                // only paths that exist are passed.
                await _git.RunAsync(path, ["add", "--", .. staged], ct);
            }
            await Run(path, ct, "commit", "-q", "-m", UiText.Say($"Teoria di «{manifest.Title}» {manifest.Version} aggiunta dal template", $"Theory of «{manifest.Title}» {manifest.Version} added from the template"));
            _logger.LogInformation("[Template] '{Path}': aggiunta la teoria di '{Id}' {Version}.", path, row.Id, manifest.Version);
            return new TemplateAddOutcome { Id = row.Id, Title = manifest.Title, Version = manifest.Version, Notes = notes };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Template] '{Path}': la teoria di '{Id}' non si aggiunge; il progetto torna com'era.", path, row.Id);
            await UndoAsync(path, head, ct);
            if (ex is InvalidOperationException) throw;
            throw Problem($"La teoria non è stata aggiunta: {ex.Message}", $"The theory was not added: {ex.Message}");
        }
    }

    private async Task EnsureCommitReadyAsync(string path, string doing, CancellationToken ct)
    {
        // The same three checks as AddMethodAsync. The name of the operation goes into the
        // messages, so one method serves theory and the city.
        var top = await _git.RunAsync(path, ["rev-parse", "--show-toplevel"], ct);
        if (!top.Ok || !SamePath(top.Stdout.Trim(), path))
        {
            throw Problem(
                $"Il progetto non è un repository git (o ne è una sottocartella): serve per {doing}.",
                $"The project is not a git repository (or is a subfolder of one): it is needed for {doing}.");
        }
        var midMerge = File.Exists(Path.Combine(path, ".git", "MERGE_HEAD")) || (await _git.RunAsync(path, ["rev-parse", "-q", "--verify", "MERGE_HEAD"], ct)).Ok;
        if (midMerge)
        {
            throw Problem(
                $"Nel progetto c'è un'unione rimasta a metà: chiudila o annullala prima di {doing}.",
                $"The project has a merge left half done: finish or abort it before {doing}.");
        }
        var dirty = (await Run(path, ct, "status", "--porcelain", "--untracked-files=no")).Trim();
        if (dirty.Length > 0)
        {
            throw Problem(
                $"Il progetto ha modifiche senza commit ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): fai il commit o annullale, poi riprova. MDE fa un commit suo, che non deve portarsi dietro il tuo lavoro.",
                $"The project has uncommitted changes ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): commit or discard them, then try again. MDE makes its own commit, which must not carry your work.");
        }
    }

    /// <summary>
    /// Per ogni template del progetto, la versione nuova se c'è, con le note del changelog; un problema
    /// diventa una riga con il suo messaggio.
    /// </summary>
    public async Task<IReadOnlyList<TemplateUpdateInfo>> UpdatesAsync(string projectPath, bool fetch, string mdeVersion, CancellationToken ct = default)
    {
        // Full throws for a missing folder, and that error is not turned into a row.
        var path = Full(projectPath);
        var result = new List<TemplateUpdateInfo>();
        List<Source> sources;
        try
        {
            // If the sources cannot be listed, the result is a single row with the id "?" carrying
            // the message.
            sources = await SourcesAsync(path, fetch, ct);
        }
        catch (InvalidOperationException ex)
        {
            result.Add(new TemplateUpdateInfo { Id = "?", Problem = ex.Message });
            return result;
        }
        foreach (var s in sources)
        {
            try
            {
                // A null manifest means the project is already at the latest version: Available
                // stays null and the title falls back to the row id.
                var (_, manifest, entries, _) = await NewVersionAsync(path, s, fetch, mdeVersion, ct);
                result.Add(new TemplateUpdateInfo
                {
                    Id = s.Row.Id,
                    Title = manifest?.Title ?? s.Row.Id,
                    Kind = s.Row.Kind,
                    Url = s.Row.Url,
                    Current = s.Row.Version,
                    Available = manifest?.Version,
                    Entries = entries,
                    Incompatible = entries.Any(e => e.Incompatible.Count > 0),
                    Migration = s.Migration,
                });
            }
            catch (InvalidOperationException ex)
            {
                result.Add(new TemplateUpdateInfo
                {
                    Id = s.Row.Id, Title = s.Row.Id, Kind = s.Row.Kind, Url = s.Row.Url, Current = s.Row.Version,
                    Migration = s.Migration, Problem = ex.Message,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Unisce la versione nuova di un template, con un commit suo, e la porta su <c>origin</c> se c'è.
    /// </summary>
    public async Task<TemplateUpdateOutcome> UpdateAsync(TemplateUpdateRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request?.Id)) throw Problem("Manca il template da aggiornare.", "The template to update is missing.");
        if (!TemplateManifestReader.IsAppVersion(request.MdeVersion))
        {
            throw Problem(
                $"La versione di MdExplorer '{request.MdeVersion}' non si legge: serve per sapere se il template ci gira.",
                $"The MdExplorer version '{request.MdeVersion}' cannot be read: it is needed to know whether the template runs here.");
        }
        var path = Full(request.ProjectPath);
        // Requires the repository root, no merge in progress and no tracked uncommitted changes,
        // because the update gets a commit of its own.
        await CleanProjectAsync(path, UiText.Say("aggiornare un template", "updating a template"), ct);
        // No fetch while listing the sources; NewVersionAsync below fetches the chosen source
        // itself.
        var sources = await SourcesAsync(path, false, ct);
        var source = sources.FirstOrDefault(s => s.Row.Id == request.Id)
            ?? throw Problem(
                $"Il progetto non ha un template '{request.Id}' da aggiornare (o se ne è staccato).",
                $"The project has no template '{request.Id}' to update (or it detached from it).");
        var (tip, manifest, entries, previous) = await NewVersionAsync(path, source, true, request.MdeVersion, ct);
        if (manifest is null)
        {
            throw Problem(
                $"Il template '{request.Id}' è già alla versione {source.Row.Version}: niente da aggiornare.",
                $"The template '{request.Id}' is already at version {source.Row.Version}: nothing to update.");
        }
        // Every incompatible note from the changelog entries between the two versions counts; the
        // update needs AcceptIncompatible when there is at least one.
        var breaking = entries.SelectMany(e => e.Incompatible).ToList();
        if (breaking.Count > 0 && !request.AcceptIncompatible)
        {
            throw Problem(
                $"La versione {manifest.Version} di «{manifest.Title}» rompe qualcosa: {string.Join(" ", breaking)} Leggi e conferma prima di aggiornare.",
                $"Version {manifest.Version} of «{manifest.Title}» breaks something: {string.Join(" ", breaking)} Read and confirm before updating.");
        }
        // The current branch name is kept for the push, since the project may not be on
        // ProjectBranch.
        var head = (await Run(path, ct, "rev-parse", "HEAD")).Trim();
        var branch = (await Run(path, ct, "rev-parse", "--abbrev-ref", "HEAD")).Trim();
        var renamed = false;
        try
        {
            // A migration renames the legacy remote to the template's own name before the merge
            // and rewrites the tip to match: "upstream/main" becomes "template-scrum/main".
            // renamed tells the catch to undo this.
            if (source.Migration)
            {
                await Run(path, ct, "remote", "rename", LegacyRemote, source.Remote);
                renamed = true;
                tip = tip.Replace(LegacyRemote + "/", source.Remote + "/");
            }
            // No --allow-unrelated-histories here: the project already contains the template's
            // history, so git merges from their common ancestor.
            var merge = await _git.RunAsync(path, ["merge", "--no-ff", "--no-commit", tip], ct);
            if (!merge.Ok)
            {
                // A failed merge survives only when .development.yml is its sole conflict and can
                // be merged entry by entry; otherwise the method throws and the catch aborts the
                // merge.
                await ResolveOrThrowAsync(path, tip, merge.Describe(), ct);
            }
            // The new row keeps the language, example and theory choices of the old one and takes
            // the kind and version from the new manifest.
            var row = new ProjectTemplateConfig
            {
                Id = source.Row.Id,
                Url = source.Row.Url,
                Kind = manifest.RowKind,
                Language = source.Row.Language,
                Example = source.Row.Example,
                Theory = source.Row.Theory,
                Version = manifest.Version,
            };
            // update true and previous let the manifest steps replace the row, report dropped
            // roles and workflows, and compare seeds and theory.
            var notes = (await ApplyManifestAsync(path, manifest, row, ct, true, previous)).ToList();
            await Run(path, ct, "commit", "-q", "-m", UiText.Say(
                $"Template «{manifest.Title}» aggiornato da {source.Row.Version} a {manifest.Version}",
                $"Template «{manifest.Title}» updated from {source.Row.Version} to {manifest.Version}"));
            // The push is tried only when origin exists; a failed push leaves the commit in place
            // and adds a note instead of undoing the update.
            if ((await _git.RunAsync(path, ["remote", "get-url", "origin"], ct)).Ok)
            {
                var push = await _transport.PushAsync(path, "origin", branch, ct);
                if (!push.Ok)
                {
                    notes.Add(UiText.Say(
                        $"L'aggiornamento è nella tua cartella, ma non sono riuscito a portarlo su 'origin': {push.Error}. Pubblicalo dal pannello «in attesa di push».",
                        $"The update is in your folder, but I could not push it to 'origin': {push.Error}. Push it from the «To push» panel."));
                }
            }
            _logger.LogInformation("[Template] '{Path}': '{Id}' aggiornato da {From} a {To}.", path, row.Id, source.Row.Version, manifest.Version);
            return new TemplateUpdateOutcome { Id = row.Id, From = source.Row.Version, To = manifest.Version, Notes = notes };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Template] '{Path}': aggiornamento di '{Id}' non riuscito; il progetto torna com'era.", path, request.Id);
            // UndoAsync is not used here: after the reset a migrated remote would have no row and
            // would be removed, so it is renamed back to the legacy name instead.
            await _git.RunAsync(path, ["merge", "--abort"], ct);
            await _git.RunAsync(path, ["reset", "-q", "--hard", head], ct);
            if (renamed)
            {
                await _git.RunAsync(path, ["remote", "rename", source.Remote, LegacyRemote], ct);
            }
            if (ex is InvalidOperationException) throw;
            throw Problem($"Il template non è stato aggiornato: {ex.Message}", $"The template was not updated: {ex.Message}");
        }
    }

    /// <summary>
    /// Segna la riga del template come staccata e toglie il suo remoto: la struttura resta nel progetto.
    /// </summary>
    public async Task<string> DetachAsync(string projectPath, string id, CancellationToken ct = default)
    {
        var path = Full(projectPath);
        var configFile = Path.Combine(path, ".development.yml");
        if (!File.Exists(configFile))
        {
            throw Problem("Il progetto non ha .development.yml: non viene da un template.", "The project has no .development.yml: it does not come from a template.");
        }
        // Only .development.yml has to be clean, since that file alone is changed and committed.
        if ((await Run(path, ct, "status", "--porcelain", "--", ".development.yml")).Trim().Length > 0)
        {
            throw Problem(
                ".development.yml ha modifiche senza commit: fai il commit o annullale, poi staccati dal template.",
                ".development.yml has uncommitted changes: commit or discard them, then detach from the template.");
        }
        var config = DevelopmentConfigFile.Config(configFile);
        var row = config.Templates?.FirstOrDefault(t => t.Id == id)
            ?? throw Problem($"Il progetto non ha il template '{id}'.", $"The project does not have the template '{id}'.");
        // A row that is already detached is refused; the message repeats the date stored in it.
        if (!string.IsNullOrEmpty(row.Detached))
        {
            throw Problem($"Il progetto si è già staccato da '{id}' il {row.Detached}.", $"The project already detached from '{id}' on {row.Detached}.");
        }
        row.Detached = DateTime.Now.ToString("yyyy-MM-dd");
        Write(configFile, config);
        await Run(path, ct, "add", "--", ".development.yml");
        // The pathspec after "--" commits only .development.yml, so other staged changes stay
        // staged and out of this commit.
        await Run(path, ct, "commit", "-q", "-m", UiText.Say($"Staccato dal template «{id}»", $"Detached from the template «{id}»"), "--", ".development.yml");
        // The remote removal goes through the raw runner, so a missing remote does not stop the
        // detach after the commit.
        await _git.RunAsync(path, ["remote", "remove", RemotePrefix + id], ct);
        _logger.LogInformation("[Template] '{Path}': staccato da '{Id}'.", path, id);
        return UiText.Say(
            $"Staccato da «{id}»: la sua struttura resta nel progetto, che da qui è del gruppo. Il commit è da pubblicare con la barra di git.",
            $"Detached from «{id}»: its structure stays in the project, which from now on belongs to the group. The commit is to publish with the git bar.");
    }

    /// <summary>
    /// Le sorgenti degli aggiornamenti: una per riga non staccata, con il suo remoto; senza un template di progetto,
    /// anche un vecchio remoto <c>upstream</c> che porta un manifesto di progetto, da migrare.
    /// </summary>
    private async Task<List<Source>> SourcesAsync(string path, bool fetch, CancellationToken ct)
    {
        var rows = PresentTemplates(path);
        var sources = new List<Source>();
        // Detached rows give no source. A missing remote is created again from the row's URL; a
        // remote pointing elsewhere throws rather than pick one of the two URLs.
        foreach (var row in rows.Where(r => string.IsNullOrEmpty(r.Detached)))
        {
            var remote = RemotePrefix + row.Id;
            var url = await _git.RunAsync(path, ["remote", "get-url", remote], ct);
            if (!url.Ok)
            {
                await Run(path, ct, "remote", "add", remote, row.Url);
                _logger.LogInformation("[Template] '{Path}': ricreato il remoto '{Remote}' dalla riga di {File}.", path, remote, ".development.yml");
            }
            else if (url.Stdout.Trim() != row.Url)
            {
                throw Problem(
                    $"Il remoto '{remote}' punta a '{url.Stdout.Trim()}', ma .development.yml dice '{row.Url}': correggi uno dei due.",
                    $"The remote '{remote}' points to '{url.Stdout.Trim()}', but .development.yml says '{row.Url}': fix one of the two.");
            }
            sources.Add(new Source { Row = row, Remote = remote });
        }
        // The legacy remote is considered only when no row is of kind project, so it never shadows
        // a project template already recorded.
        if (rows.Any(r => r.Kind == "project")) return sources;
        // Each missing piece ends the search quietly: no legacy remote, a failed fetch, no
        // matching branch there, or no single project manifest on it.
        var legacy = await _git.RunAsync(path, ["remote", "get-url", LegacyRemote], ct);
        if (!legacy.Ok) return sources;
        var branch = (await Run(path, ct, "rev-parse", "--abbrev-ref", "HEAD")).Trim();
        if (fetch && !(await _transport.FetchAsync(path, LegacyRemote, ct)).Ok) return sources;
        // The legacy branch followed is the one named like the project's current branch.
        var tip = LegacyRemote + "/" + branch;
        if (!(await _git.RunAsync(path, ["rev-parse", "--verify", "--quiet", tip + "^{commit}"], ct)).Ok) return sources;
        var id = await ProjectManifestIdAsync(path, tip, ct);
        if (id == null) return sources;
        var manifest = TemplateManifestReader.ReadOrThrow(await ShowAsync(path, tip, TemplateManifest.PathOf(id), ct), id, $"{TemplateManifest.PathOf(id)} ({tip})");
        // The language is the one whose structure or example branch has the current branch's name.
        // Example is true only when it is the example branch, and the version NoVersion marks a
        // project with no recorded version.
        var language = manifest.Languages.FirstOrDefault(l => l.Value.Structure == branch || l.Value.Example == branch);
        if (language.Key == null)
        {
            throw Problem(
                $"La sorgente è ora il template «{manifest.Title}», ma nessuna sua lingua usa il ramo '{branch}' del progetto.",
                $"The source is now the template «{manifest.Title}», but none of its languages uses the project's branch '{branch}'.");
        }
        sources.Add(new Source
        {
            Migration = true,
            Remote = RemotePrefix + id,
            Row = new ProjectTemplateConfig
            {
                Id = id,
                Url = legacy.Stdout.Trim(),
                Kind = "project",
                Language = language.Key,
                Example = language.Value.Example == branch,
                Version = NoVersion,
            },
        });
        return sources;
    }

    private async Task<string?> ProjectManifestIdAsync(string path, string tip, CancellationToken ct)
    {
        // Exactly one manifest on the tip is required; none or several give null.
        var ids = (await Run(path, ct, "ls-tree", "-r", "--name-only", tip, "--", ".mde-template"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .Select(f => ManifestPath.Match(f))
            .Where(m => m.Success)
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();
        if (ids.Count != 1) return null;
        var manifest = TemplateManifestReader.ReadOrThrow(await ShowAsync(path, tip, TemplateManifest.PathOf(ids[0]), ct), ids[0], $"{TemplateManifest.PathOf(ids[0])} ({tip})");
        // Only a project-kind manifest makes the legacy remote a source; any other kind gives
        // null.
        return manifest.Kind == "project" ? ids[0] : null;
    }

    /// <summary>
    /// La versione nuova di una sorgente, con le voci del changelog fra la versione del progetto e quella nuova;
    /// nessun manifesto se il progetto è già all'ultima.
    /// </summary>
    private async Task<(string Tip, TemplateManifest? Manifest, IReadOnlyList<TemplateChangelogEntry> Entries, TemplateManifest? Previous)> NewVersionAsync(string path, Source s, bool fetch, string mdeVersion, CancellationToken ct)
    {
        // A migration still fetches and reads from the legacy remote, because it is renamed only
        // inside UpdateAsync.
        var fetchRemote = s.Migration ? LegacyRemote : s.Remote;
        if (fetch)
        {
            var fetched = await _transport.FetchAsync(path, fetchRemote, ct);
            if (!fetched.Ok) throw Problem($"Il template non risponde: {fetched.Error}", $"The template does not answer: {fetched.Error}");
        }
        TemplateManifest? previous = null;
        var manifestFile = Path.Combine(path, TemplateManifest.PathOf(s.Row.Id).Replace('/', Path.DirectorySeparatorChar));
        string branch;
        // The branch comes from the project's own copy of the manifest, which also becomes
        // previous. A migration with no copy uses the current branch; any other source without a
        // copy throws.
        if (File.Exists(manifestFile))
        {
            previous = TemplateManifestReader.ReadOrThrow(await File.ReadAllTextAsync(manifestFile, ct), s.Row.Id, TemplateManifest.PathOf(s.Row.Id));
            branch = previous.BranchFor(s.Row.Language, s.Row.Example ?? false);
        }
        else if (s.Migration)
        {
            branch = (await Run(path, ct, "rev-parse", "--abbrev-ref", "HEAD")).Trim();
        }
        else
        {
            throw Problem(
                $"Manca {TemplateManifest.PathOf(s.Row.Id)} nel progetto: non so da quale ramo arrivano gli aggiornamenti.",
                $"{TemplateManifest.PathOf(s.Row.Id)} is missing from the project: I do not know which branch the updates come from.");
        }
        var tip = $"{fetchRemote}/{branch}";
        // Without a fetch the remote branch may be unknown; the error points the user to the
        // «Check» action, which fetches.
        if (!(await _git.RunAsync(path, ["rev-parse", "--verify", "--quiet", tip + "^{commit}"], ct)).Ok)
        {
            throw Problem(
                $"Il ramo '{branch}' del template non c'è (ancora): premi «Controlla» per interrogarlo.",
                $"The template branch '{branch}' is not there (yet): press «Check» to ask it.");
        }
        var manifest = TemplateManifestReader.ReadOrThrow(await ShowAsync(path, tip, TemplateManifest.PathOf(s.Row.Id), ct), s.Row.Id, $"{TemplateManifest.PathOf(s.Row.Id)} ({branch})");
        // Counts the template commits the project does not have yet.
        var ahead = int.Parse((await Run(path, ct, "rev-list", "--count", "HEAD.." + tip)).Trim());
        // A version that is not newer gives no update. With the project at 1.2.0, a tip at 1.2.0
        // with three new commits throws, while a tip at 1.1.0 returns a null manifest without
        // error.
        var compared = TemplateChangelog.Compare(manifest.Version, s.Row.Version);
        if (compared <= 0)
        {
            if (ahead > 0 && compared == 0)
            {
                throw Problem(
                    $"Il template ha {ahead} commit nuovi ma è ancora alla versione {manifest.Version}: arrivano quando l'autore pubblica una versione nuova.",
                    $"The template has {ahead} new commits but is still at version {manifest.Version}: they arrive when the author publishes a new version.");
            }
            return (tip, null, Array.Empty<TemplateChangelogEntry>(), previous);
        }
        // Only attached templates count as present when checking the new version's required
        // templates.
        var present = PresentTemplates(path).Where(t => string.IsNullOrEmpty(t.Detached)).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        await CheckAsync(path, tip, manifest, mdeVersion, present, ct);
        // A newer version must ship its changelog; without one the update stops.
        var changelogPath = $".mde-template/{s.Row.Id}/CHANGELOG.md";
        var changelog = await _git.RunAsync(path, ["show", tip + ":" + changelogPath], ct);
        if (!changelog.Ok)
        {
            throw Problem(
                $"La versione {manifest.Version} del template non ha {changelogPath}: senza le note non si aggiorna.",
                $"Version {manifest.Version} of the template has no {changelogPath}: without the notes it is not updated.");
        }
        var entries = TemplateChangelog.Read(changelog.Stdout, manifest.Version, out var problems);
        // Unless the row has NoVersion, the changelog must still have an entry for the project's
        // version, so the notes between the two versions can be found.
        if (s.Row.Version != NoVersion && !entries.Any(e => e.Version == s.Row.Version))
        {
            problems.Add(UiText.Say(
                $"Non ha la voce della {s.Row.Version}, la versione del progetto: le voci vecchie non si tolgono.",
                $"It has no entry for {s.Row.Version}, the project's version: old entries are not removed."));
        }
        if (problems.Count > 0)
        {
            throw Problem(
                $"Il {changelogPath} della versione {manifest.Version} non è in regola: {string.Join(" ", problems)}",
                $"The {changelogPath} of version {manifest.Version} is not right: {string.Join(" ", problems)}");
        }
        // Only the entries between the project's version and the new one are returned; their
        // incompatible notes decide whether UpdateAsync needs confirmation.
        return (tip, manifest, TemplateChangelog.Between(entries, s.Row.Version, manifest.Version), previous);
    }

    /// <summary>
    /// Un merge in conflitto si salva solo se il conflitto è in <c>.development.yml</c> e si unisce voce per voce.
    /// </summary>
    private async Task ResolveOrThrowAsync(string path, string tip, string why, CancellationToken ct)
    {
        // --diff-filter=U lists the files left unmerged by the failed merge.
        var conflicts = (await Run(path, ct, "diff", "--name-only", "--diff-filter=U"))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim())
            .ToList();
        if (conflicts.Count == 1 && conflicts[0] == ".development.yml")
        {
            var file = ".development.yml";
            // Stage 1, the common base, is missing when both sides added the file, so the merge
            // gets null as its base.
            var baseVersion = await _git.RunAsync(path, ["show", ":1:" + file], ct);
            var ours = await Run(path, ct, "show", ":2:" + file);
            var theirs = await Run(path, ct, "show", ":3:" + file);
            string? conflict = null;
            // Merge returns null when both sides changed the same entry differently and describes
            // it in conflict; the message quotes that text.
            var merged = DevelopmentYamlMerge.Merge(baseVersion.Ok ? baseVersion.Stdout : null, ours, theirs, ref conflict);
            if (merged == null)
            {
                throw Problem(
                    $"Il template e il progetto hanno cambiato in modo diverso la stessa voce di {file} ({conflict}): sistemala a mano e riprova.",
                    $"The template and the project changed the same entry of {file} differently ({conflict}): fix it by hand and try again.");
            }
            // Writing the merged text and adding it marks the conflict resolved, so the commit in
            // UpdateAsync can close the merge.
            await File.WriteAllTextAsync(Path.Combine(path, file), merged, ct);
            await Run(path, ct, "add", "--", file);
            return;
        }
        // Conflicts in any other file, or a failure with no conflict, throw; the caller then
        // aborts the merge and resets.
        throw Problem(
            conflicts.Count > 0
                ? $"L'aggiornamento tocca file che il progetto ha cambiato ({string.Join(", ", conflicts)}): non ho unito niente e il progetto è com'era."
                : $"L'aggiornamento non si unisce: {why}",
            conflicts.Count > 0
                ? $"The update touches files the project changed ({string.Join(", ", conflicts)}): I merged nothing and the project is as it was."
                : $"The update does not merge: {why}");
    }

    private async Task CleanProjectAsync(string path, string doing, CancellationToken ct)
    {
        // The same checks as EnsureCommitReadyAsync, except that a merge in progress is detected
        // through git alone, not through the MERGE_HEAD file.
        var top = await _git.RunAsync(path, ["rev-parse", "--show-toplevel"], ct);
        if (!top.Ok || !SamePath(top.Stdout.Trim(), path))
        {
            throw Problem("Il progetto non è un repository git (o ne è una sottocartella).", "The project is not a git repository (or is a subfolder of one).");
        }
        if ((await _git.RunAsync(path, ["rev-parse", "-q", "--verify", "MERGE_HEAD"], ct)).Ok)
        {
            throw Problem(
                $"Nel progetto c'è un'unione rimasta a metà: chiudila o annullala prima di {doing}.",
                $"The project has a merge left half done: finish or abort it before {doing}.");
        }
        var dirty = (await Run(path, ct, "status", "--porcelain", "--untracked-files=no")).Trim();
        if (dirty.Length > 0)
        {
            throw Problem(
                $"Il progetto ha modifiche senza commit ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): fai il commit o annullale prima di {doing}.",
                $"The project has uncommitted changes ({string.Join(", ", dirty.Split('\n').Take(5).Select(l => l.Trim()))}): commit or discard them before {doing}.");
        }
    }

    private static string Full(string projectPath)
    {
        // Refuses a blank path or a missing folder, then returns the full path without trailing
        // separators, the form SamePath and git commands use.
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            throw Problem($"Il progetto '{projectPath}' non esiste.", $"The project '{projectPath}' does not exist.");
        }
        return Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static void Write(string file, DevelopmentConfig config)
    {
        // Every configuration write in this class goes through MdeRepoWriter with the same reason
        // text; ApplyManifestCoreAsync is the only place that writes the serialised configuration
        // directly.
        MdeRepoWriter.WriteDevelopmentConfig(file, config, new MdeWhy(
            "aggiornata la configurazione dal template del progetto",
            "configuration updated from the project template",
            null,
            null));
    }

    /// <summary>
    /// One place updates can come from: the template row, the remote name it is read through after
    /// any migration, and whether it is the legacy remote still to be renamed.
    /// </summary>
    private sealed class Source
    {
        public ProjectTemplateConfig Row = null!;
        public string Remote = null!;
        public bool Migration;
    }
}
