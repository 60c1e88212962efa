/*
 * Checks a template's git repository the way someone picking the template would see it, and
 * returns every finding as a report instead of stopping at the first one. CheckAsync reads the
 * current branch from disk and passes its file list to CheckTree. If that branch yields a readable
 * manifest, CheckBranchesAsync clones each other declared branch into a temporary folder, checks
 * it the same way, and compares structure and example branches. Each version read is then checked
 * for a v-tag. All findings go into one shared issues list as errors or warnings. Conditions that
 * prevent checking are thrown as InvalidOperationException through Problem, and temporary folders
 * are removed in finally blocks by DeleteTree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Agents;
using MdExplorer.Features.Agents.Workflow;
using MdExplorer.Features.Services;
using MdExplorer.Features.Templates;
using MdExplorer.Features.Yaml;
using MdExplorer.Services.Git;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;
using static MdExplorer.Features.Services.UiText;

namespace MdExplorer.Services.Templates;

/// <summary>
/// Controlla il repository di un template come lo legge chi lo sceglie — i rami della lingua
/// dichiarata (ognuno un suo albero), i tag di versione, i nomi che il manifesto promette.
/// Un repository col manifesto sbagliato non si nota finché non lo apre qualcuno; questo lo
/// apre prima.
/// </summary>
public sealed class TemplateChecker : ITemplateChecker
{
    /// <summary>
    /// The two values written to TemplateCheckedBranch.From: the current branch is read from the
    /// working tree, every other branch from the commit at its tip.
    /// </summary>
    private const string WorkingTree = "working-tree";
    private const string Commit = "commit";
    /// <summary>
    /// Caps the outside-zone files that get an issue each. For example, 25 files outside the zone
    /// give 20 issues plus one issue saying there are 5 more.
    /// </summary>
    private const int MaxListed = 20;

    /// <summary>
    /// Matches repo-relative paths with forward slashes, as git prints them. Group 1 is the id and
    /// must be a single path segment, so a nested mde-template.yml one folder deeper does not count
    /// as a manifest.
    /// </summary>
    private static readonly Regex ManifestPath = new("^\\.mde-template/([^/]+)/mde-template\\.yml$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the folder directly under .claude/skills. The pattern has no end anchor, so any
    /// file at any depth inside that folder counts for it.
    /// </summary>
    private static readonly Regex SkillFile = new("^\\.claude/skills/([^/]+)/", RegexOptions.Compiled);

    /// <summary>Il <c>name</c> di un SKILL.md, nel front matter.</summary>
    private static readonly Regex SkillName = new("\\A\uFEFF?---\\r?\\n(?:.*\\r?\\n)*?name:\\s*[\"']?([^\"'\\r\\n]+?)[\"']?\\s*\\r?\\n", RegexOptions.Compiled);

    /// <summary>
    /// Called directly where an exit code of 1 means "not found" rather than failure; otherwise
    /// calls go through Run, which throws on any failure.
    /// </summary>
    private readonly INativeGitRunner _git;
    private readonly ILogger<TemplateChecker> _logger;

    public TemplateChecker(INativeGitRunner git, ILogger<TemplateChecker> logger)
    {
        _git = git;
        _logger = logger;
    }

    /// <summary>
    /// Steps run in order: validate the folder, resolve the repository root, check the current
    /// tree, then the declared branches, then the tags. The branch and tag steps depend on the
    /// manifest read in the tree step.
    /// </summary>
    public async Task<TemplateCheckReport> CheckAsync(string folder, CancellationToken ct = default)
    {
        // Null, blank or missing folders throw before any git command runs.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            throw Problem($"La cartella del template '{folder}' non esiste.",
                $"The template folder '{folder}' does not exist.");
        }
        folder = Path.GetFullPath(folder);

        // Any folder inside a repository is accepted. The folder is then replaced by the
        // repository's top level, so the relative paths from ls-files resolve against it.
        var top = await _git.RunAsync(folder, new[] { "rev-parse", "--show-toplevel" }, ct);
        if (!top.Ok)
        {
            throw Problem($"'{folder}' non è un repository git: un template è un repository, con un ramo per lingua.",
                $"'{folder}' is not a git repository: a template is a repository, with a branch per language.");
        }
        // GetFullPath turns the forward slashes git prints into the platform's separators.
        folder = Path.GetFullPath(top.Stdout.Trim());
        // With a detached HEAD, git prints the literal HEAD, and that string is then used as the
        // branch name in issues and comparisons.
        var current = (await Run(folder, ct, "rev-parse", "--abbrev-ref", "HEAD")).Trim();

        // Both lists are filled in place by every check method below, and their order is the order
        // of the report.
        var issues = new List<TemplateCheckIssue>();
        var branches = new List<TemplateCheckedBranch>();

        // Il ramo corrente si legge com'è sul disco, con le modifiche non committate (un manifesto
        // rotto durante una revisione è il caso più utile da vedere prima del commit).
        var workTree = (await Run(folder, ct, "ls-files", "--cached", "--others", "--exclude-standard", "-z"))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Where(f => File.Exists(Path.Combine(folder, f.Replace('/', Path.DirectorySeparatorChar)))) // un file cancellato nell'albero sporco non c'è più
            .Distinct()
            .ToList();
        // The list holds tracked and untracked, non-ignored files that still exist on disk, with
        // repeats removed. The manifest returned here gates all cross-branch and tag checks.
        var manifest = CheckTree(folder, workTree, current, issues);
        // Files counts the filtered working-tree list, not the committed tree.
        branches.Add(new TemplateCheckedBranch { Branch = current, From = WorkingTree, Files = workTree.Count });

        // Any line from status --porcelain counts, so untracked files alone also make the branch
        // dirty.
        var dirty = (await Run(folder, ct, "status", "--porcelain")).Trim().Length > 0;
        if (dirty)
        {
            issues.Add(Warn(current, null,
                Say($"Nel ramo '{current}' ci sono modifiche senza commit: le ho controllate così come sono, ma chi usa il template vede solo i commit.",
                    $"The branch '{current}' has uncommitted changes: I checked them as they are, but whoever uses the template sees the commits only."),
                Say("Committale quando sono a posto.", "Commit them once they are right.")));
        }

        // Without a readable manifest on the current branch, no other branch and no tag is
        // checked; the report then lists only the current branch.
        if (manifest is not null)
        {
            // The returned versions include the current branch's. Distinct ensures a tag shared by
            // several branches at the same version is looked up once.
            var checkedVersions = await CheckBranchesAsync(folder, current, manifest, branches, issues, ct);
            foreach (var version in checkedVersions.Distinct(StringComparer.Ordinal))
            {
                await CheckTagAsync(folder, version, issues, ct);
            }
        }

        // Id, Kind and Version stay null when the current branch has no readable manifest.
        var report = new TemplateCheckReport
        {
            Id = manifest?.Id,
            Kind = manifest?.Kind,
            Version = manifest?.Version,
        };
        // Branches lists the current branch first, then the others in the order they were cloned
        // and checked.
        report.Branches.AddRange(branches);
        report.Issues.AddRange(issues);
        return report;
    }

    /// <summary>
    /// Controlla i rami dichiarati in languages: che esistano, che portino lo stesso template e
    /// che ogni esempio contenga la sua struttura, alla stessa versione. Restituisce le versioni
    /// lette, una per ramo.
    /// </summary>
    private async Task<List<string>> CheckBranchesAsync(string folder, string current, TemplateManifest manifest,
        List<TemplateCheckedBranch> branches, List<TemplateCheckIssue> issues, CancellationToken ct)
    {
        // Each language gives up to two entries, one for structure and one for example, and blank
        // branch names are dropped. For example, it: {structure: it, example: it-ex} plus en:
        // {structure: en} gives (it, it, false), (it, it-ex, true) and (en, en, false).
        var declared = (manifest.Languages ?? new Dictionary<string, TemplateLanguage>())
            .SelectMany(l => new[] { (Language: l.Key, Branch: l.Value?.Structure, Example: false), (Language: l.Key, Branch: l.Value?.Example, Example: true) })
            .Where(b => !string.IsNullOrWhiteSpace(b.Branch))
            .ToList();

        // Holds only branches whose tip was found. The example pass later skips any pair with a
        // missing entry, since the missing branch was already reported.
        var tips = new Dictionary<string, string>(StringComparer.Ordinal);
        // Seeded with the current branch's version, because that branch is not re-read below. Its
        // version is returned, and its tag checked, even when languages does not list it.
        var versions = new Dictionary<string, string>(StringComparer.Ordinal) { [current] = manifest.Version };
        // Distinct makes a branch shared by several languages get resolved, cloned and reported
        // once.
        foreach (var branch in declared.Select(d => d.Branch).Distinct(StringComparer.Ordinal))
        {
            var tip = await TipAsync(folder, branch, ct);
            if (tip is null)
            {
                // The issue has no branch, because it is about the manifest read from the current
                // branch.
                issues.Add(Err(null, TemplateManifest.PathOf(manifest.Id),
                    Say($"Il manifesto dichiara il ramo '{branch}', che nel repository non c'è.", $"The manifest declares the branch '{branch}', which is not in the repository."),
                    Say($"Crea il ramo '{branch}' o togli la riga da languages.", $"Create the branch '{branch}' or remove the line from languages.")));
                continue;
            }
            tips[branch] = tip;

            // The tip of the current branch is recorded before this skip, so the ancestry check
            // below can still use it.
            if (branch == current)
            {
                continue; // già letto, con le modifiche non committate.
            }

            // Created outside the try, so the finally removes it after a continue, after normal
            // completion, and after a throw from the clone or checkout.
            var temp = TempFolder();
            try
            {
                // Un clone in una cartella sola, senza checkout: ogni comando poi gira dentro, e
                // controllare un ramo non ne tocca la copia di lavoro.
                var cloned = await _git.RunAsync(Path.GetTempPath(), new[] { "clone", "-q", "--shared", "--no-checkout", folder, temp }, ct);
                // A failed clone aborts the whole check instead of becoming an issue; the finally
                // still removes the temporary folder.
                if (!cloned.Ok)
                {
                    throw Problem($"Non riesco a leggere il ramo '{branch}': {cloned.Describe()}",
                        $"I cannot read the branch '{branch}': {cloned.Describe()}");
                }
                // Checking out by hash works whether the tip came from a local branch or from
                // origin, because --shared lets the clone read the source repository's objects.
                await Run(temp, ct, "checkout", "-q", "--detach", tip);
                // Without --others, only the files committed at that tip are listed.
                var files = (await Run(temp, ct, "ls-files", "-z"))
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();

                var branchManifest = CheckTree(temp, files, branch, issues);
                branches.Add(new TemplateCheckedBranch { Branch = branch, From = Commit, Files = files.Count });
                // A branch without a readable manifest records no version, so its version
                // comparison and its tag check are skipped. Its issues are already in the list.
                if (branchManifest is null)
                {
                    continue;
                }
                versions[branch] = branchManifest.Version;
                // Ids are compared as exact, case-sensitive strings.
                if (branchManifest.Id != manifest.Id)
                {
                    // Un repository, un template: questo è il ramo della stessa storia. Se porta
                    // un altro id, un'altra lingua della stessa metodologia sarebbe un altro template.
                    issues.Add(Err(branch, TemplateManifest.PathOf(branchManifest.Id),
                        Say($"Il ramo '{branch}' porta il template '{branchManifest.Id}', il ramo '{current}' '{manifest.Id}': un repository porta un template solo.",
                            $"The branch '{branch}' carries the template '{branchManifest.Id}', the branch '{current}' '{manifest.Id}': a repository carries one template only."), null));
                }
            }
            finally
            {
                DeleteTree(temp);
            }
        }

        // Ogni esempio deve contenere l'ultimo commit della sua struttura, alla stessa versione.
        foreach (var declaredBranch in declared.Where(d => d.Example))
        {
            // The null-forgiving operator holds because declared is empty when Languages is null,
            // so this loop never runs in that case.
            var language = manifest.Languages![declaredBranch.Language];
            // A null structure becomes an empty string, which is never a key in tips, so the pair
            // is skipped.
            if (!tips.TryGetValue(language.Structure ?? "", out var structureTip) || !tips.TryGetValue(language.Example, out var exampleTip))
            {
                continue;
            }
            // The version warning needs both manifests to have been read. The ancestry check below
            // runs even when one of them was not.
            if (versions.TryGetValue(language.Structure, out var sv)
                && versions.TryGetValue(language.Example, out var ev)
                && sv != ev)
            {
                issues.Add(Warn(language.Example, TemplateManifest.PathOf(manifest.Id),
                    Say($"La struttura '{language.Structure}' è alla {sv}, l'esempio '{language.Example}' alla {ev}: chi sceglie l'esempio riceve gli aggiornamenti di un'altra versione.",
                        $"The structure '{language.Structure}' is at {sv}, the example '{language.Example}' at {ev}: whoever picks the example gets the updates of another version."),
                    Say($"Unisci '{language.Structure}' in '{language.Example}' e porta le due alla stessa versione.",
                        $"Merge '{language.Structure}' into '{language.Example}' and bring both to the same version.")));
            }
            // Runs in the source repository, where both hashes resolve. Exit code 0 means the
            // structure tip is in the example's history, 1 means it is not, and anything higher is
            // a git failure.
            var ancestor = await _git.RunAsync(folder, new[] { "merge-base", "--is-ancestor", structureTip, exampleTip }, ct);
            if (ancestor.ExitCode > 1)
            {
                throw Problem($"git merge-base: {ancestor.Describe()}", $"git merge-base: {ancestor.Describe()}");
            }
            if (ancestor.ExitCode == 1)
            {
                issues.Add(Warn(language.Example, null,
                    Say($"L'esempio '{language.Example}' non contiene l'ultimo commit della struttura '{language.Structure}': chi sceglie l'esempio non ha le ultime modifiche.",
                        $"The example '{language.Example}' does not contain the last commit of the structure '{language.Structure}': whoever picks the example misses the latest changes."),
                    Say($"Unisci '{language.Structure}' in '{language.Example}'.", $"Merge '{language.Structure}' into '{language.Example}'.")));
            }
        }
        // One version per branch whose manifest was read, including the current branch.
        return versions.Values.ToList();
    }

    /// <summary>
    /// For example, version 1.2.0 is looked up as refs/tags/v1.2.0. Exit code 1 is taken as a
    /// missing tag and becomes a warning; a higher code throws.
    /// </summary>
    private async Task CheckTagAsync(string folder, string version, List<TemplateCheckIssue> issues, CancellationToken ct)
    {
        var tag = "v" + version;
        var rev = await _git.RunAsync(folder, new[] { "rev-parse", "-q", "--verify", "refs/tags/" + tag }, ct);
        if (rev.ExitCode > 1)
        {
            throw Problem($"git rev-parse: {rev.Describe()}", $"git rev-parse: {rev.Describe()}");
        }
        if (!rev.Ok)
        {
            issues.Add(Warn(null, null, Say($"Manca il tag {tag} della versione {version}.", $"The tag {tag} of the version {version} is missing."),
                Say("Quando la versione è pronta: git tag " + tag + ", e pubblicalo insieme ai rami.", "When the version is ready: git tag " + tag + ", and push it with the branches.")));
        }
    }

    /// <summary>Il tip di un ramo, locale prima e di origin poi.</summary>
    private async Task<string?> TipAsync(string folder, string branch, CancellationToken ct)
    {
        // The local branch is tried first, so a local branch ahead of origin is the one checked.
        // The origin branch is used only when no local branch of that name exists.
        foreach (var revision in new[] { "refs/heads/" + branch, "refs/remotes/origin/" + branch })
        {
            // The ^{commit} suffix peels the name to a commit, and -q keeps a missing name from
            // printing an error, so exit code 1 just moves on to the next candidate.
            var result = await _git.RunAsync(folder, new[] { "rev-parse", "-q", "--verify", revision + "^{commit}" }, ct);
            if (result.Ok)
            {
                return result.Stdout.Trim();
            }
            if (result.ExitCode > 1) // un errore di git, non un ramo che manca.
            {
                throw Problem($"git rev-parse: {result.Describe()}", $"git rev-parse: {result.Describe()}");
            }
        }
        return null;
    }

    /// <summary>
    /// Controlla l'albero di un ramo invece di prenderlo sulla fiducia. Restituisce il manifesto
    /// quando si riesce a leggerlo, così ciascun ramo della lingua si controlla fino in fondo.
    /// </summary>
    private TemplateManifest? CheckTree(string root, IReadOnlyList<string> files, string branch, List<TemplateCheckIssue> issues)
    {
        // Any path matching the manifest pattern counts, wherever the id segment points, and
        // repeated ids collapse into one.
        var ids = files
            .Select(f => ManifestPath.Match(f))
            .Where(m => m.Success)
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();

        // Without exactly one manifest, none of the checks below can run, so the method returns
        // null right after the error.
        if (ids.Count == 0)
        {
            issues.Add(Err(branch, null,
                Say("Nel ramo non c'è il manifesto .mde-template/<id>/mde-template.yml: non è un template.",
                    "The branch has no manifest .mde-template/<id>/mde-template.yml: it is not a template."),
                Say("Vedi la skill mde-template.", "See the mde-template skill.")));
            return null;
        }
        if (ids.Count > 1)
        {
            issues.Add(Err(branch, null,
                Say("Nel ramo ci sono più manifesti (" + string.Join(", ", ids) + "): un repository porta un template solo.",
                    "The branch has several manifests (" + string.Join(", ", ids) + "): a repository carries one template only."), null));
            return null;
        }

        var manifestPath = TemplateManifest.PathOf(ids[0]);
        // Read from the checked-out folder through Full, so the path cannot point outside the
        // branch folder.
        var manifest = TemplateManifestReader.Read(File.ReadAllText(Full(root, manifestPath)), ids[0], out var parseIssues);
        foreach (var message in parseIssues)
        {
            issues.Add(Err(branch, manifestPath, message, null));
        }
        // Any parse message stops the tree checks, even when the reader still returned an object.
        if (parseIssues.Count > 0 || manifest is null)
        {
            return null;
        }

        // The zone is a prefix that later code joins directly with file names such as README.md
        // and CHANGELOG.md.
        var zone = TemplateManifest.ZoneOf(manifest.Id);
        if (manifest.IsZoned)
        {
            // Nel formato 2 anche le skill stanno nella zona.
            var outside = TemplateManifestReader.OutsideZone(manifest.Id, files, manifest.IsFormat2);
            // These hold the Italian and English wording of the allowed places. Format 1 also
            // allows the id-prefixed skill folders under .claude/skills.
            var expected = manifest.IsFormat2 ? zone : zone + " e .claude/skills/" + manifest.Id + "-*/";
            var expectedEn = manifest.IsFormat2 ? zone : zone + " and .claude/skills/" + manifest.Id + "-*/";
            // In format 2, a file under .claude/skills gets the hint to move the skill into the
            // zone; every other file gets the hint to move it or declare it as a seed.
            foreach (var file in outside.Take(MaxListed))
            {
                issues.Add(Err(branch, file,
                    Say($"Il file è fuori dalla zona della metodologia ({expected}): MDE non unisce la metodologia.",
                        $"The file is outside the methodology's zone ({expectedEn}): MDE will not merge the methodology."),
                    (manifest.IsFormat2 && file.StartsWith(".claude/skills/", StringComparison.Ordinal))
                        ? Say($"Nel formato 2 le skill stanno in {zone}: spostala lì e dichiarala in skills o in agent_city.skills, MDE la copia nella cartella delle skill del motore del progetto.",
                            $"In format 2 the skills live in {zone}: move it there and declare it in skills or agent_city.skills, MDE copies it into the skills folder of the project's engine.")
                        : Say($"Spostalo in {zone}; se deve finire nel progetto, dichiaralo in seeds.",
                            $"Move it into {zone}; if it must end up in the project, declare it in seeds.")));
            }
            if (outside.Count > MaxListed)
            {
                issues.Add(Err(branch, null, Say($"E altri {outside.Count - MaxListed} file fuori dalla zona.", $"And {outside.Count - MaxListed} more files outside the zone."), null));
            }
        }

        CheckChangelog(root, files, branch, manifest, issues);

        // Exact, case-sensitive match against the branch's file list.
        if (!files.Contains(zone + "README.md"))
        {
            issues.Add(Warn(branch, zone + "README.md",
                Say("Manca il README del template: è ciò che legge chi lo sceglie.", "The template's README is missing: it is what whoever picks it reads."), null));
        }
        // The comparison with true also covers a null Slides map, which gives the same warning.
        if (manifest.Slides?.ContainsKey("en") != true)
        {
            issues.Add(Warn(branch, TemplateManifest.PathOf(manifest.Id),
                Say("Il template non ha le slide inglesi: nella vetrina di «Crea nuovo progetto» chi sceglie una lingua senza slide vede solo una slide di circostanza.",
                    "The template has no English slides: in the «Create new project» showcase whoever picks a language without slides sees only a stand-in slide."),
                Say($"Aggiungi in slides la riga en con una presentazione markdown in {zone} (vedi la skill mde-slide).", $"Add the en line to slides with a markdown presentation in {zone} (see the mde-slide skill).")));
        }

        // Collects every file the manifest names (workflows, instructions, the SKILL.md of each
        // zone skill, seed sources), drops nulls, and keeps only those missing from the branch. It
        // is therefore empty exactly when all of them exist.
        var sources = manifest.AllWorkflows
            .Append(manifest.Instructions)
            .Concat(manifest.SkillsFor(true).Select(f => f + "/SKILL.md"))
            .Concat((manifest.Seeds ?? new List<TemplateSeed>()).Select(s => s.From))
            .Where(f => f is not null)
            .Distinct()
            .Where(f => !files.Contains(f!))
            .ToList();
        // Missing slide files are kept apart from sources, so they are reported but do not stop
        // the project staging below.
        var slides = (manifest.Slides ?? new Dictionary<string, string>()).Values
            .Where(f => f is not null && !files.Contains(f));
        // A file named both as a source and as a slide is reported once.
        foreach (var missing in sources.Concat(slides).Distinct())
        {
            issues.Add(Err(branch, missing, Say("Il manifesto nomina questo file, che nel ramo non c'è.",
                "The manifest names this file, which is not in the branch."), null));
        }
        foreach (var (doc, theory) in manifest.Theory ?? new Dictionary<string, TemplateTheory>())
        {
            // The folder counts only if at least one file lies under From followed by a slash, so
            // an empty or missing folder fails the same way.
            if (!files.Any(f => f.StartsWith(theory.From + "/", StringComparison.Ordinal)))
            {
                issues.Add(Err(branch, theory.From,
                    Say($"La teoria in '{doc}' sta in questa cartella, che nel ramo non c'è o è vuota.", $"The theory in '{doc}' is in this folder, which is not in the branch or is empty."),
                    Say("Mettici i documenti della teoria, o togli la riga da theory.", "Put the theory documents there, or remove the line from theory.")));
            }
        }

        // The card and skill checks run even when named files are missing; only the project
        // staging depends on them.
        CheckCards(root, files, branch, manifest, issues);
        CheckSkills(root, files, branch, issues);

        // Le skill della zona: il name del front matter è il nome della cartella.
        foreach (var prefix in manifest.SkillsFor(true).Where(f => files.Contains(f + "/SKILL.md")))
        {
            // The last path segment of the skill prefix; for example, a prefix ending in
            // skills/foo gives foo. Skills whose SKILL.md is missing were already reported with
            // sources, so only existing ones are read here.
            var folderName = prefix.Split('/').Last();
            var match = SkillName.Match(File.ReadAllText(Full(root, prefix + "/SKILL.md")));
            // The name is trimmed and compared as an exact, case-sensitive string. The pattern
            // reads only a front matter that opens the file, with an optional BOM.
            if (!match.Success || match.Groups[1].Value.Trim() != folderName)
            {
                issues.Add(Err(branch, prefix + "/SKILL.md",
                    Say($"Il front matter della skill deve avere «name: {folderName}», il nome della sua cartella.", $"The skill's front matter must have «name: {folderName}», its folder's name."), null));
            }
        }

        // Staging needs every named file: seeds are copied from their sources, and workflows are
        // read from the copied tree.
        if (sources.Count == 0)
        {
            CheckAsProject(root, files, branch, manifest, issues);
        }
        // The manifest is returned even when issues were added above; only a missing, duplicated
        // or unparseable manifest yields null.
        return manifest;
    }

    /// <summary>
    /// Il CHANGELOG del template è ciò che l'aggiornatore legge per avvisare delle breaking change.
    /// Mancante, o con la voce della versione dichiarata che non c'è, chi aggiorna non sa che cosa
    /// cambia.
    /// </summary>
    private static void CheckChangelog(string root, IReadOnlyList<string> files, string branch, TemplateManifest manifest, List<TemplateCheckIssue> issues)
    {
        // The changelog sits at the top of the zone. When it is missing, the fix text suggests a
        // heading carrying the declared version.
        var path = TemplateManifest.ZoneOf(manifest.Id) + "CHANGELOG.md";
        if (!files.Contains(path))
        {
            issues.Add(Err(branch, path,
                Say("Manca il CHANGELOG: senza, chi aggiorna il progetto non sa che cosa cambia.",
                    "The CHANGELOG is missing: without it, whoever updates the project does not know what changes."),
                Say($"Crealo con la voce «## {manifest.Version} — aaaa-mm-gg».", $"Create it with the entry «## {manifest.Version} — yyyy-mm-dd»." )));
            return;
        }
        // Only the issues from the reader are used; its returned value is discarded.
        _ = TemplateChangelog.Read(File.ReadAllText(Full(root, path)), manifest.Version, out var changelogIssues);
        foreach (var message in changelogIssues)
        {
            issues.Add(Err(branch, path, message, null));
        }
    }

    /// <summary>
    /// Le schede degli agenti (<c>*.agent.md</c>) si leggono come le legge MDE: una scheda che non
    /// si legge non la registrerebbe nessuno, e un ruolo del manifesto che nomina un agente senza
    /// scheda non si apparecchia.
    /// </summary>
    private static void CheckCards(string root, IReadOnlyList<string> files, string branch, TemplateManifest manifest, List<TemplateCheckIssue> issues)
    {
        var parser = new YamlAgentCardParser();
        // Case-insensitive, so cards that differ only in letter case count as duplicates, and role
        // agents match regardless of case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in files.Where(f => f.EndsWith(".agent.md", StringComparison.OrdinalIgnoreCase)))
        {
            // The suffix test ignores case, so a name like X.AGENT.MD also matches, and cutting by
            // the suffix length still gives the stem, X.
            var stem = Path.GetFileName(card)[..^".agent.md".Length];
            var read = parser.GetDescriptor(File.ReadAllText(Full(root, card)));
            // Unreadable cards skip the name registration below, so a role naming such an agent
            // also gets a "no card" error.
            if (!read.IsValid || read.Card is null)
            {
                issues.Add(Err(branch, card,
                    Say("La scheda non si legge: " + (read.RegistrationError ?? "manca il blocco a2a:"),
                        "The card cannot be read: " + (read.RegistrationError ?? "the a2a: block is missing")), null));
                continue;
            }
            // The card's name must equal the file stem, ignoring case.
            if (!string.Equals(read.Card.Name, stem, StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(Err(branch, card,
                    Say($"La scheda si chiama '{read.Card.Name}', il file '{stem}': MDE la cerca per nome del file.",
                        $"The card is named '{read.Card.Name}', the file '{stem}': MDE looks it up by file name."), null));
            }
            // Only zoned manifests need this; the prefix test is case-sensitive and needs the
            // hyphen after the id.
            if (manifest.IsZoned && !stem.StartsWith(manifest.Id + "-", StringComparison.Ordinal))
            {
                issues.Add(Err(branch, card,
                    Say($"L'agente '{stem}' non comincia con l'id della metodologia: un'altra metodologia potrebbe portarne uno con lo stesso nome.",
                        $"The agent '{stem}' does not start with the methodology's id: another methodology could carry one with the same name."),
                    Say($"Chiamalo '{manifest.Id}-…', nel file e in a2a.name.", $"Name it '{manifest.Id}-…', in the file and in a2a.name.")));
            }
            // Stems from different folders collide here, because only the file name is kept.
            if (!names.Add(stem))
            {
                issues.Add(Err(branch, card,
                    Say($"Due schede '{stem}': MDE non sa quale usare.", $"Two cards '{stem}': MDE does not know which to use."), null));
            }
        }
        // Each agent of each role must match a readable card stem, compared without regard to
        // case.
        foreach (var role in manifest.AllRoles)
        {
            foreach (var agent in (role.Agents ?? new List<string>()).Where(a => !names.Contains(a)))
            {
                issues.Add(Err(branch, TemplateManifest.PathOf(manifest.Id),
                    Say($"Il ruolo «{role.Role}» nomina l'agente '{agent}', che nel ramo non ha la scheda.", $"The role «{role.Role}» names the agent '{agent}', which has no card in the branch."), null));
            }
        }
    }

    private static void CheckSkills(string root, IReadOnlyList<string> files, string branch, List<TemplateCheckIssue> issues)
    {
        // Ogni cartella .claude/skills/<nome>/ ha il suo SKILL.md, con lo stesso nome: è il
        // contratto fra la cartella e il comando.
        foreach (var folderName in files.Select(f => SkillFile.Match(f)).Where(m => m.Success).Select(m => m.Groups[1].Value).Distinct())
        {
            var skill = ".claude/skills/" + folderName + "/SKILL.md";
            // Any file inside the folder makes it a skill, so a folder holding only other files
            // gets this error.
            if (!files.Contains(skill))
            {
                issues.Add(Err(branch, skill, Say("La skill non ha il suo SKILL.md: nessun motore la vede.", "The skill has no SKILL.md: no engine sees it."), null));
                continue;
            }
            var match = SkillName.Match(File.ReadAllText(Full(root, skill)));
            // The same front-matter rule as for zone skills, applied to every folder under
            // .claude/skills.
            if (!match.Success || match.Groups[1].Value.Trim() != folderName)
            {
                issues.Add(Err(branch, skill,
                    Say($"Il front matter della skill deve avere «name: {folderName}», il nome della sua cartella.", $"The skill's front matter must have «name: {folderName}», its folder's name."), null));
            }
        }
    }

    /// <summary>
    /// Apparecchia il ramo come un progetto in una cartella di prova — i file, i semi, i ruoli nel
    /// documento di ownership — e ne controlla i workflow. La cartella di prova si toglie comunque.
    /// </summary>
    private void CheckAsProject(string root, IReadOnlyList<string> files, string branch, TemplateManifest manifest, List<TemplateCheckIssue> issues)
    {
        // Created outside the try, so the finally removes it whether staging succeeds or throws.
        var project = TempFolder();
        try
        {
            // Copies every listed file, untracked ones included for the current branch, keeping
            // the same relative layout.
            foreach (var file in files)
            {
                var target = Full(project, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Full(root, file), target);
            }
            // Seeds run after the copy because their sources are read from the copied tree. A seed
            // whose target already exists as a file or folder is skipped, so branch files take
            // precedence.
            foreach (var seed in manifest.Seeds ?? new List<TemplateSeed>())
            {
                var target = Full(project, seed.To);
                if (!File.Exists(target) && !Directory.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(Full(project, seed.From), target);
                }
            }

            foreach (var program in manifest.Programs ?? new List<TemplateProgram>())
            {
                // Checked after seeds, so a program folder brought only by a seed counts as
                // present.
                if (!Directory.Exists(Full(project, program.Path)))
                {
                    issues.Add(Err(branch, TemplateManifest.PathOf(manifest.Id),
                        Say($"programs: la cartella '{program.Path}' non c'è, nemmeno dopo i semi: MDE non crea il progetto.", $"programs: the folder '{program.Path}' is not there, not even after the seeds: MDE will not create the project."),
                        Say("Portala con un seme, o toglila da programs.", "Bring it with a seed, or remove it from programs.")));
                }
            }

            var doc = OwnershipDocOf(project, branch, manifest, issues);
            var roles = manifest.AllRoles.Select(r => (r.Role, r.Description, (IReadOnlyList<string>)(r.Agents ?? new List<string>()))).ToList();
            // The ownership document is written only when the manifest has roles. Its existing
            // content is passed along, so open roles are added to what is already there.
            if (roles.Count > 0)
            {
                var target = Full(project, doc);
                var existing = File.Exists(target) ? File.ReadAllText(target) : null;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // La lingua del ramo, come la scriverebbe MDE.
                var language = manifest.Languages?.FirstOrDefault(l => l.Value?.Structure == branch || l.Value?.Example == branch).Key ?? "it";
                File.WriteAllText(target, OwnershipDocWriter.AddOpenRoles(existing, roles, out _, language));
            }

            // Passed to the workflow checks as the ownership document, or null when none was
            // copied, seeded or written.
            var present = File.Exists(Full(project, doc)) ? doc : null;
            var workflows = manifest.AllWorkflows;
            // Turns false when a workflow cannot be resolved, is missing, or has an error. The
            // joint load of several workflows then does not run.
            var checkable = true;
            foreach (var workflow in workflows)
            {
                string json;
                try
                {
                    // An InvalidOperationException thrown here becomes an error issue for that
                    // workflow instead of aborting the check.
                    json = WorkflowDocument.JsonPathOf(project, workflow);
                }
                catch (InvalidOperationException ex)
                {
                    issues.Add(Err(branch, workflow, ex.Message, null));
                    checkable = false;
                    continue;
                }
                if (!File.Exists(Full(project, json)))
                {
                    issues.Add(Err(branch, workflow, Say($"Il documento nomina il workflow '{json}', che non c'è.", $"The document names the workflow '{json}', which is not there."), null));
                    checkable = false;
                    continue;
                }
                // Info findings are dropped; errors block the joint check, while warnings are
                // reported without blocking it.
                foreach (var found in WorkflowFile.Check(project, json, present).Issues.Where(x => x.Severity != WorkflowSeverity.Info))
                {
                    var blocking = found.Severity == WorkflowSeverity.Error;
                    checkable &= !blocking;
                    // For example, a finding with path steps[2] and message "x" is reported as
                    // "steps[2]: x".
                    var text = string.IsNullOrEmpty(found.Path) ? found.Message : found.Path + ": " + found.Message;
                    issues.Add(blocking ? Err(branch, json, text, found.Fix) : Warn(branch, json, text, found.Fix));
                }
            }
            // Con più workflow, si controllano anche insieme.
            if (checkable && workflows.Count > 1)
            {
                // Only the combined message from loading all workflows together is used; a
                // non-null message is reported as one error on the manifest.
                WorkflowDocument.LoadAll(project, workflows, present, out var plural);
                if (plural is not null)
                {
                    issues.Add(Err(branch, TemplateManifest.PathOf(manifest.Id), plural, null));
                }
            }
        }
        finally
        {
            DeleteTree(project);
        }
    }

    /// <summary>
    /// Il documento di ownership del progetto: nel formato 1 lo può indicare <c>.development.yml</c>
    /// (<c>agent_city.ownership_doc</c>); altrimenti è quello della lingua del ramo.
    /// </summary>
    private static string OwnershipDocOf(string project, string branch, TemplateManifest manifest, List<TemplateCheckIssue> issues)
    {
        // For a branch that no language lists, FirstOrDefault returns a default pair whose Key is
        // null, so the language falls back to it.
        var language = manifest.Languages?.FirstOrDefault(l => l.Value?.Structure == branch || l.Value?.Example == branch).Key ?? "it";
        var byLanguage = ProjectTemplateCreator.OwnershipFileFor(language, true);
        var config = Path.Combine(project, ".development.yml");
        // Zoned manifests always use the document for the branch's language, and so does a project
        // without .development.yml.
        if (manifest.IsZoned || !File.Exists(config))
        {
            return byLanguage;
        }
        try
        {
            var doc = DevelopmentConfigFile.Config(config).AgentCity?.OwnershipDoc;
            // A blank value falls back to the language's document; otherwise the path is trimmed
            // and normalized. For example, a value of \docs\owners.md becomes docs/owners.md.
            return string.IsNullOrWhiteSpace(doc) ? byLanguage : doc.Trim().Replace('\\', '/').TrimStart('/');
        }
        catch (InvalidOperationException ex)
        {
            // An unreadable config file becomes an error issue, and the check continues with the
            // language's document.
            issues.Add(Err(branch, ".development.yml", ex.Message, null));
            return byLanguage;
        }
    }

    /// <summary>Una strada del ramo, con i separatori del sistema.</summary>
    private static string Full(string root, string relative)
    {
        // Rejects any relative path that resolves outside root. For example, with root /tmp/x,
        // ../y resolves to /tmp/y, which lacks the /tmp/x/ prefix, so it throws.
        var baseFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(baseFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling such as /tmp/xy from passing as a path inside
        // /tmp/x.
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        if (full != baseFull && !full.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw Problem($"Il percorso '{relative}' esce dalla cartella del ramo.",
                $"The path '{relative}' leads outside the branch folder.");
        }
        return full;
    }

    private static string TempFolder()
    {
        // Each call gets its own folder, named with the first 12 hex digits of a new GUID.
        var folder = Path.Combine(Path.GetTempPath(), "mde-template-check-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Toglie le copie di prova anche dove ci sono file di sola lettura (un clone git).</summary>
    private void DeleteTree(string target)
    {
        // Never throws, so a cleanup in a finally cannot replace an exception already on its way
        // out.
        try
        {
            if (!Directory.Exists(target))
            {
                return;
            }
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
            {
                // Clears read-only attributes first, because on Windows Directory.Delete fails on
                // read-only files such as a clone's git objects.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(target, recursive: true);
        }
        catch (Exception ex)
        {
            // Una cartella di prova rimasta va tolta a mano: meglio saperlo.
            _logger.LogError(ex, "[Template] non riesco a togliere la cartella di prova '{Target}': va tolta a mano.", target);
        }
    }

    /// <summary>
    /// Throws with the full command line on any non-success result, and returns an empty string
    /// when there is no standard output.
    /// </summary>
    private async Task<string> Run(string dir, CancellationToken ct, params string[] args)
    {
        var result = await _git.RunAsync(dir, args, ct);
        if (!result.Ok)
        {
            throw Problem($"git {string.Join(' ', args)}: {result.Describe()}", $"git {string.Join(' ', args)}: {result.Describe()}");
        }
        return result.Stdout ?? string.Empty;
    }

    /// <summary>
    /// Err and Warn differ only in their severity string. A null branch marks an issue about the
    /// repository as a whole, and a null fix means no advice is given.
    /// </summary>
    private static TemplateCheckIssue Err(string? branch, string? file, string message, string? fix) =>
        new() { Severity = "error", Branch = branch, File = file, Message = message, Fix = fix };

    private static TemplateCheckIssue Warn(string? branch, string? file, string message, string? fix) =>
        new() { Severity = "warning", Branch = branch, File = file, Message = message, Fix = fix };

    /// <summary>Un problema che impedisce il controllo (una cartella sparita, un repository git che
    /// risponde in un modo che non so leggere): un'eccezione, non un esito.</summary>
    private static InvalidOperationException Problem(string it, string en) =>
        new(Say(it, en));
}
