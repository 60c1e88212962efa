using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using static MdExplorer.Features.Services.UiText;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// Uno stesso progetto, una volta letto dal disco e una volta leggendone un
/// commit: il giro può essere ripreso o sottoposto a una prova da un ramo
/// vecchio (TRA-00014), e allora il progetto non si legge dal disco ma dal commit.
/// </summary>
public abstract class ProjectFiles
{
    /// <summary>Il luogo di quel progetto, per i messaggi: la cartella o un commit.</summary>
    public abstract string Where { get; }

    public abstract bool FileExists(string relative);
    public abstract bool DirectoryExists(string relative);

    /// <summary>Il testo del file, <b>null</b> se manca.</summary>
    public abstract string ReadText(string relative);

    /// <summary>
    /// Le copie di un file col nome dato, scendendo per le cartelle ma non
    /// in quelle da saltare — <b>la scheda si cerca così, non per percorso</b>,
    /// perché l'agente sta dove il progetto la mette (<c>code_round.cs</c>,
    /// <c>Apps/MdExplorer/.github</c>), non in <c>.github/agents/</c>. Se ne
    /// prendono al più due, tanto basta per dire «più di una».
    /// </summary>
    public abstract IReadOnlyList<string> FindByName(
        string fileName, IReadOnlyCollection<string> skip, int max);

    /// <summary>Il progetto come sta sul disco.</summary>
    public static ProjectFiles Disk(string projectRoot) => new DiskProjectFiles(projectRoot);

    /// <summary>
    /// Il progetto com'era in un commit. Il commit è la radice del <i>worktree</i>,
    /// e il progetto ci sta sotto come stava allora: si legge con git.
    /// </summary>
    public static ProjectFiles AtCommit(string projectRoot, string commit, string label)
        => new GitCommitFiles(projectRoot, commit, label);

    /// <summary>
    /// Null becomes "", backslashes become slashes and leading slashes go: " \a\b.md" becomes
    /// "a/b.md".
    /// </summary>
    protected static string Normalize(string relative)
        => (relative ?? "").Trim().Replace('\\', '/').TrimStart('/');
}

/// <summary>
/// Reads the disk on every call, so results follow changes made while the run is going.
/// </summary>
internal sealed class DiskProjectFiles : ProjectFiles
{
    private readonly string _root;
    public DiskProjectFiles(string root) { _root = root; }
    public override string Where => _root;

    private string Full(string relative)
        => Path.Combine(_root ?? "", Normalize(relative).Replace('/', Path.DirectorySeparatorChar));

    public override bool FileExists(string relative) => File.Exists(Full(relative));
    public override bool DirectoryExists(string relative) => Directory.Exists(Full(relative));
    public override string ReadText(string relative) => File.Exists(Full(relative)) ? File.ReadAllText(Full(relative)) : null;

    public override IReadOnlyList<string> FindByName(
        string fileName, IReadOnlyCollection<string> skip, int max)
    {
        var found = new List<string>();
        // A blank or missing root gives an empty list, not an exception.
        if (string.IsNullOrWhiteSpace(_root) || !Directory.Exists(_root)) return found;
        var stack = new Stack<string>();
        stack.Push(_root);
        // The loop stops once max is reached, but one folder can add several hits at once, hence
        // the Take(max) at the end.
        while (stack.Count > 0 && found.Count < max)
        {
            var dir = stack.Pop();
            try
            {
                // Hits are made relative to the root with forward slashes, the same shape
                // GitCommitFiles returns.
                found.AddRange(Directory.EnumerateFiles(dir, fileName)
                    .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/')));
                // Skip names are matched against the folder name alone, at any depth and ignoring
                // case.
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!skip.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                        stack.Push(sub);
            }
            catch (UnauthorizedAccessException) { /* cartella non accessibile: si salta */ }
        }
        return found.Take(max).ToList();
    }
}

/// <summary>
/// The commit is listed once, here. Afterwards only ReadText calls git again. Any git failure
/// throws InvalidOperationException.
/// </summary>
internal sealed class GitCommitFiles : ProjectFiles
{
    private readonly string _root, _commit, _label;
    private readonly string _prefix; // il percorso del progetto dentro il repo, slashato
    private readonly HashSet<string> _files = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirs = new(StringComparer.Ordinal);

    public GitCommitFiles(string root, string commit, string label)
    {
        if (string.IsNullOrWhiteSpace(commit))
            throw new ArgumentException(Say("Manca il commit da cui leggere il progetto.",
                                            "The commit to read the project from is missing."));
        _root = root; _commit = commit.Trim();
        _label = string.IsNullOrWhiteSpace(label) ? _commit : label;

        // The working folder's path inside the repo, with a trailing slash: with
        // "Apps/MdExplorer/", the entry "Apps/MdExplorer/a.md" becomes "a.md".
        _prefix = Git(false, "rev-parse", "--show-prefix").Trim(); // "" se la cartella è la radice
        // --full-tree lists from the repo root whatever the working folder, so the prefix filter
        // below is needed. -z keeps names with spaces or newlines whole and unquoted.
        foreach (var p in Git(false, "ls-tree", "-r", "-t", "-z", "--full-tree", "--name-only", _commit)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!p.StartsWith(_prefix, StringComparison.Ordinal)) continue; // fuori dal progetto
            var rel = p[_prefix.Length..];
            if (rel.Length == 0) continue;
            _files.Add(rel);
        }
        // git stampa anche le cartelle (-t): si ricavano dai percorsi dei file
        // e poi si tolgono dall'elenco dei file.
        foreach (var f in _files.ToList())
        {
            var slash = f.IndexOf('/');
            // Every ancestor of a file path is a folder: "a/b/c.md" adds "a" and "a/b".
            while (slash > 0) { _dirs.Add(f[..slash]); slash = f.IndexOf('/', slash + 1); }
        }
        _files.ExceptWith(_dirs);
    }

    public override string Where => _label;
    public override bool FileExists(string relative) => _files.Contains(Normalize(relative));
    public override bool DirectoryExists(string relative)
    {
        var r = Normalize(relative);
        // "" means the project root and always counts as present.
        return r.Length == 0 || _dirs.Contains(r.TrimEnd('/'));
    }

    public override string ReadText(string relative)
    {
        var r = Normalize(relative);
        // The blob is addressed from the repo root, so the prefix goes back on:
        // "<commit>:Apps/MdExplorer/a.md".
        return _files.Contains(r) ? Git(true, "cat-file", "blob", _commit + ":" + _prefix + r) : null;
    }

    public override IReadOnlyList<string> FindByName(
        string fileName, IReadOnlyCollection<string> skip, int max)
        => _files.Where(f => (f.Contains('/') ? f[(f.LastIndexOf('/') + 1)..] : f) == fileName)
            .Where(f => !f.Split('/').SkipLast(1).Any(d => skip.Contains(d, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(f => f, StringComparer.Ordinal) // l'esito non dipende dall'ordine in cui git l'ha stampato
            .Take(max).ToList();

    private string Git(bool text, params string[] args)
    {
        var psi = new ProcessStartInfo("git")
        {
            WorkingDirectory = _root,
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false)
        };
        // Keeps non-ASCII paths as raw UTF-8 instead of octal escapes, so they match the names
        // callers ask for.
        psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("core.quotepath=false");
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Makes git fail instead of waiting for credentials on a terminal nobody sees.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var p = Process.Start(psi);
        // Stderr is drained in the background while stdout is read, so neither pipe can fill up
        // and stall git.
        var err = p.StandardError.ReadToEndAsync();
        var outText = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException(Say(
                $"Il progetto al ramo «{_label}» non si legge: git {string.Join(" ", args)} → {err.Result.Trim()}",
                $"The project at the branch «{_label}» cannot be read: git {string.Join(" ", args)} → {err.Result.Trim()}"));
        // Only file contents (text true) lose a leading BOM. Listings come back as they are.
        return text && outText.Length > 0 && outText[0] == '\uFEFF' ? outText[1..] : outText;
    }
}
