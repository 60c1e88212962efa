using System.Collections.Generic;
using System.Linq;
using MdExplorer.Services.Git;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Enumerazione dei sorgenti decisa con <c>git</c>: niente autodiscovery di cartelle né regole hardcoded sui nomi.
/// Tre modi: cartella dentro un repository, cartella senza git (enumerazione piatta con l'elenco di directory da
/// ignorare), «git non installato» (analisi completa). Gli eseguibili restano confinati a <c>INativeGitRunner</c>:
/// qui c'è solo il criterio di candidatura.
/// </summary>
public sealed class CodeChangeScanner : ICodeChangeScanner
{
    // Esclusioni hardcoded necessarie solo nel modo senza git: qui gli artefatti di build e gli allegati sono più voluminosi
    // dell'analisi stessa. Con git basta <c>.gitignore</c>, che git rispetta da solo.
    private static readonly System.Collections.Generic.HashSet<string> IgnoredDirectories =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ".git",
            ".md",
            ".mde-doc",
            ".mde-code",
            "bin",
            "obj",
            "node_modules",
            "dist",
            ".angular",
            ".vs",
            ".idea",
            "packages",
            "TestResults",
            ".worktrees",
            "__pycache__",
            "target",
            "build",
            ".gradle",
            "vendor",
        };
    private readonly INativeGitRunner _git;
    private readonly Microsoft.Extensions.Logging.ILogger<CodeChangeScanner> _logger;
    private readonly IUiLanguage _language;

    /// <summary>Le directory ignorate quando non c'è <c>git</c>.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> IgnoredDirectoryNames => IgnoredDirectories;

    /// <summary>Crea lo scanner; un eseguibile <c>git</c> assente lo gestisce già il runner.</summary>
    public CodeChangeScanner(
        INativeGitRunner git,
        Microsoft.Extensions.Logging.ILogger<CodeChangeScanner> logger,
        IUiLanguage language)
    {
        _git = git;
        _logger = logger;
        _language = language;
    }

    // Il motivo si scrive nella lingua dell'interfaccia.
    private string L(string italian, string english) =>
        _language.Current == "it" ? italian : english;

    /// <summary>
    /// Decide i sorgenti della cartella. <paramref name="toLogical"/> è la conversione fra percorso assoluto e percorso
    /// dichiarato nel piano; <paramref name="languages"/> è il catalogo del progetto.
    /// </summary>
    public async System.Threading.Tasks.Task<CodeScanResult> ScanAsync(
        string projectPath,
        string folderAbsolute,
        string previousCommit,
        System.Threading.CancellationToken ct = default,
        System.Func<string, string> toLogical = null,
        CodeLanguageCatalog languages = null)
    {
        toLogical ??= abs => CodeGraphPaths.ToProjectRelative(projectPath, abs);
        var result = new CodeScanResult();
        folderAbsolute = System.IO.Path.GetFullPath(folderAbsolute);
        // Senza l'argomento il catalogo lo ricava qui.
        languages ??= CodeLanguageCatalog.ForProject(projectPath);

        // Il primo passo è l'appartenenza a un repository, non i commit: una cartella su cui <c>git</c> risponde «not a git
        // repository» non è un errore, è un modo. La si enumera piatta.
        var inside = await _git.RunAsync(folderAbsolute, new[] { "rev-parse", "--show-toplevel" }, ct);
        if (!inside.Ok)
        {
            result.Mode = "hash";
            // The runner's exit code -9999 is the only case reported as git missing; any other
            // failure means the folder sits outside a repository.
            result.Reason = inside.ExitCode == -9999
                ? L("git non installato", "git is not installed")
                : L("la cartella non sta in un repository git", "the folder is not in a git repository");
            // Without git every source file in the folder is a candidate, so each scan in this
            // mode reanalyses everything.
            WalkWithoutGit(toLogical, folderAbsolute, result, languages);
            result.Candidates.AddRange(result.AllFiles); // senza git, la limitazione del modo: l'intera cartella
            return result;
        }
        result.Mode = "git";
        // The root is normalised with GetFullPath because every path git prints is combined with
        // it and must match the form used for AllFiles.
        result.RepositoryRoot = System.IO.Path.GetFullPath(inside.Stdout.Trim());

        var headResult = await _git.RunAsync(folderAbsolute, new[] { "rev-parse", "HEAD" }, ct);
        // A repository with no commits fails here; HeadCommit stays null and the check below falls
        // back to a full analysis.
        result.HeadCommit = headResult.Ok ? headResult.Stdout.Trim() : null;
        result.PreviousCommit = previousCommit;

        // Tutto quello che oggi c'è nella cartella, tracciato o no, tolto quanto il repository ignora.
        var enumeration = await _git.RunAsync(
            result.RepositoryRoot,
            new[] { "ls-files", "-z", "--cached", "--others", "--exclude-standard", "--", folderAbsolute },
            ct);
        if (!enumeration.Ok)
        {
            throw new System.InvalidOperationException(
                $"git ls-files fallito in '{result.RepositoryRoot}': {enumeration.Describe()}");
        }

        foreach (var relative in SplitZ(enumeration.Stdout))
        {
            var abs = System.IO.Path.GetFullPath(System.IO.Path.Combine(result.RepositoryRoot, relative));
            // <c>ForFile</c> è l'unica domanda «questo è un sorgente?»: per estensione.
            if (languages.ForFile(abs) != null && System.IO.File.Exists(abs))
            {
                result.AllFiles.Add(new CodeSourceFile(abs, toLogical(abs)));
            }
        }

        if (string.IsNullOrEmpty(previousCommit) || string.IsNullOrEmpty(result.HeadCommit))
        {
            // A missing previousCommit is reported first, even when HEAD is missing too.
            result.Reason = string.IsNullOrEmpty(previousCommit)
                ? L("prima analisi", "first analysis")
                : L("repository senza commit", "repository with no commits");
            result.Candidates.AddRange(result.AllFiles); // nessuna baseline: tutti i candidati
            return result;
        }

        // L'unione «file toccati fra previousCommit e HEAD» + «file modificati e non ancora committati». Né l'una né l'altra da
        // sola basta.
        var candidates = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        // When previousCommit equals HEAD the diff is skipped and only uncommitted work adds
        // candidates. Hex hashes compare case-insensitively.
        if (!string.Equals(previousCommit, result.HeadCommit, System.StringComparison.OrdinalIgnoreCase))
        {
            var diff = await _git.RunAsync(
                result.RepositoryRoot,
                new[] { "diff", "--name-status", "-z", previousCommit, result.HeadCommit, "--", folderAbsolute },
                ct);
            if (!diff.Ok)
            {
                // Un <c>diff</c> che fallisce vuol dire <c>previousCommit</c> non più raggiungibile (riscritto nella storia):
                // si rifà l'analisi completa.
                result.Reason = L(
                    $"il commit analizzato {previousCommit[..System.Math.Min(8, previousCommit.Length)]} non è più raggiungibile: analisi completa",
                    $"the analysed commit {previousCommit[..System.Math.Min(8, previousCommit.Length)]} can no longer be reached: full analysis");
                result.Candidates.AddRange(result.AllFiles);
                return result;
            }
            foreach (var relative in ParseNameStatus(diff.Stdout))
            {
                // Deleted files and old rename paths also enter this set; the filter against
                // AllFiles drops them later.
                candidates.Add(System.IO.Path.GetFullPath(System.IO.Path.Combine(result.RepositoryRoot, relative)));
            }
        }

        // Un <c>git status</c> che fallisce non aggiunge candidati: restano quelli del diff.
        var statusOutput = await _git.RunAsync(
            result.RepositoryRoot,
            new[] { "status", "--porcelain", "-z", "--untracked-files=all", "--", folderAbsolute },
            ct);
        // A failed status is ignored, so the candidates come from the diff alone.
        if (statusOutput.Ok)
        {
            foreach (var relative in ParsePorcelain(statusOutput.Stdout))
            {
                candidates.Add(System.IO.Path.GetFullPath(System.IO.Path.Combine(result.RepositoryRoot, relative)));
            }
        }

        // The count covers every changed path, including deleted and non-source ones, so it can
        // exceed Candidates.Count.
        result.Reason = L(
            $"git: {candidates.Count} percorsi cambiati da {previousCommit[..System.Math.Min(8, previousCommit.Length)]}",
            $"git: {candidates.Count} paths changed since {previousCommit[..System.Math.Min(8, previousCommit.Length)]}");
        // Only files found by the enumeration can become candidates, and they are kept in
        // enumeration order.
        result.Candidates.AddRange(
            result.AllFiles.Where(f => candidates.Contains(f.AbsolutePath)));
        return result;
    }

    /// <summary>
    /// Elenco dei file sotto <paramref name="folder"/> senza chiedere a git — il percorso per un progetto senza
    /// repository. Ci sono i file sorgente per estensione e le cartelle da non scendere
    /// (<see cref="IgnoredDirectoryNames"/>): né <c>.gitignore</c> né un repository a fare da filtro.
    /// </summary>
    private static void WalkWithoutGit(
        System.Func<string, string> toLogical,
        string folder,
        CodeScanResult result,
        CodeLanguageCatalog languages)
    {
        // An explicit stack avoids recursion on deep trees. The walk is depth-first and the output
        // is not sorted.
        var pending = new System.Collections.Generic.Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            System.Collections.Generic.IEnumerable<string> entries;
            try
            {
                entries = System.IO.Directory.EnumerateFileSystemEntries(current);
            }
            catch (System.UnauthorizedAccessException)
            {
                // An unreadable directory is skipped silently; other IO exceptions reach the
                // caller.
                continue;
            }
            foreach (var entry in entries)
            {
                if (System.IO.Directory.Exists(entry))
                {
                    // Directories are matched by name alone, at any depth and ignoring case, so a
                    // "Build" folder anywhere is skipped.
                    if (!IgnoredDirectories.Contains(System.IO.Path.GetFileName(entry)))
                    {
                        pending.Push(entry);
                    }
                    continue;
                }
                if (languages.ForFile(entry) != null)
                {
                    result.AllFiles.Add(new CodeSourceFile(
                        System.IO.Path.GetFullPath(entry),
                        toLogical(System.IO.Path.GetFullPath(entry))));
                }
            }
        }
    }

    /// <summary>Divide un elenco separato da NUL scartando i pezzi vuoti (git lo termina con un NUL di troppo).</summary>
    private static System.Collections.Generic.IEnumerable<string> SplitZ(string stdout) =>
        (stdout ?? string.Empty).Split('\0', System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// <c>git diff --name-status -z</c>: il codice di stato sta in un pezzo a sé, seguito dal percorso. Un rinomino o una
    /// copia (<c>R</c>/<c>C</c>) portano due nomi: il vecchio e il nuovo.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> ParseNameStatus(string stdout)
    {
        var parts = SplitZ(stdout).ToList();
        for (int i = 0; i < parts.Count; i++)
        {
            var status = parts[i];
            if (status.Length == 0)
            {
                continue;
            }
            // R/C portano oldpath + newpath; A/M/D/T e ogni altro codice ne portano uno solo.
            var twoNames = status[0] == 'R' || status[0] == 'C';
            if (twoNames)
            {
                if (i + 2 < parts.Count)
                {
                    yield return parts[i + 1];
                    yield return parts[i + 2];
                }
                // Together with the loop's i++, this moves to the next status token. Example:
                // ["R100","a.cs","b.cs","M","c.cs"] yields a.cs, b.cs, c.cs.
                i += 2;
            }
            else
            {
                // A truncated trailing record yields nothing instead of reading past the end.
                if (i + 1 < parts.Count)
                {
                    yield return parts[i + 1];
                }
                i += 1;
            }
        }
    }

    /// <summary>
    /// <c>git status --porcelain -z</c>: <c>XY&lt;spazio&gt;percorso</c>, separato da NUL; un rinomino o una copia
    /// (<c>R</c>/<c>C</c>) hanno il percorso originale nel pezzo successivo, che si restituisce e si salta.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> ParsePorcelain(string stdout)
    {
        var parts = SplitZ(stdout).ToList();
        int i = 0;
        while (i < parts.Count)
        {
            var entry = parts[i];
            // An entry needs the two status letters, a space and at least one path character, so
            // anything shorter than 4 is skipped.
            if (entry.Length < 4)
            {
                i += 1;
                continue;
            }
            var xy = entry.Substring(0, 2);
            // This covers untracked "?? path" entries as well as staged and unstaged changes.
            yield return entry.Substring(3);
            // Either column can hold R or C. Example: "R  new.cs" followed by "old.cs" yields
            // new.cs and then old.cs, and the two tokens are consumed.
            if (xy.Contains('R') || xy.Contains('C'))
            {
                if (i + 1 < parts.Count)
                {
                    yield return parts[i + 1];
                }
                i += 2;
            }
            else
            {
                i += 1;
            }
        }
    }
}
