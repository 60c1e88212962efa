using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Una voce dell'elenco di una radice esterna: una cartella o un file.</summary>
public sealed class CodeRootEntry
{
    public string Name { get; init; }
    public string LogicalPath { get; init; }
    public string AbsolutePath { get; init; }
    public bool IsFolder { get; init; }

    /// <summary>Solo per i file: se il contenuto sembra testo.</summary>
    public bool IsText { get; init; }

    /// <summary>Il messaggio dell'errore se il file non si è potuto leggere.</summary>
    public string Unreadable { get; init; }
}

/// <summary>Contesti di una radice esterna: regole pure, senza filesystem, così
/// sono provabili a una a una.</summary>
public static class CodeRootContexts
{
    /// <summary>Un contesto è un percorso dentro la radice, in avanti come sul filo:
    /// <c>backend/client</c>; vuoto è la radice tutta intera. «..» e «.» sono rifiutati.</summary>
    public static string Normalize(string path)
    {
        // Null becomes empty. Backslashes turn into "/", then whitespace and edge slashes are
        // trimmed: " \backend\client\ " gives "backend/client". An empty segment inside, as in
        // "a//b", is kept.
        string clean = (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
        // The check runs on the cleaned segments, so "backend/../x" and "./x" are both rejected.
        if (clean.Split('/').Any(s => s == ".." || s == "."))
        {
            throw new ArgumentException(UiText.Say(
                $"'{path}': un contesto è una sottocartella della radice, senza «.» né «..».",
                $"'{path}': a context is a subfolder of the root, without «.» or «..»."));
        }
        return clean;
    }

    /// <summary>Il problema di marcare <paramref name="path"/> come contesto, o <c>null</c>:
    /// la radice intera non si marca se ha già dei contesti, e un contesto non si marca se
    /// <paramref name="rootIsProgram"/> dice che la radice intera è già un programma.</summary>
    public static string MarkProblem(string alias, bool rootIsProgram, IEnumerable<string> contexts, string path)
    {
        // Stored contexts are normalised too, so a stored "." or ".." throws here instead of
        // returning a problem.
        List<string> current = contexts.Select(Normalize).ToList();
        path = Normalize(path);
        if (path.Length == 0)
        {
            // Marking the whole root is allowed when it has no contexts, or when it is already a
            // program.
            return current.Count == 0 || rootIsProgram
                ? null
                : UiText.Say(
                    $"@{alias} ha già dei contesti marcati ({string.Join(", ", current)}): smarcali prima di marcare tutta la radice.",
                    $"@{alias} already has marked contexts ({string.Join(", ", current)}): unmark them before marking the whole root.");
        }
        if (rootIsProgram)
        {
            return UiText.Say(
                $"Tutta la radice @{alias} è già un programma: per analizzarla a pezzi smarca prima la radice.",
                $"The whole root @{alias} is already a program: to analyse it in parts, unmark the root first.");
        }
        // Null means no problem. Duplicate or overlapping contexts are not checked here.
        return null;
    }

    /// <summary>Se il sorgente a <paramref name="source"/> appartiene a un altro contesto
    /// che lo contiene e ne comprende il linguaggio.</summary>
    public static bool ClaimedByOther(string source, string language, string current,
        IEnumerable<(string Path, IReadOnlyCollection<string> Languages)> contexts)
    {
        // Null source or language never counts as claimed. The trailing "/" keeps context "back"
        // from claiming "backend/x", and languages compare case-insensitively.
        return source != null && language != null && contexts.Any(c =>
            !string.Equals(c.Path, current, StringComparison.Ordinal)
            && (source == c.Path || source.StartsWith(c.Path.TrimEnd('/') + "/", StringComparison.Ordinal))
            && c.Languages.Contains(language, StringComparer.OrdinalIgnoreCase));
    }
}

/// <summary>Legge il contenuto di una cartella di una radice esterna per navigarci dentro:
/// cartelle e file, mai i link simbolici né <c>.git</c>.</summary>
public static class CodeRootBrowser
{
    public static IReadOnlyList<CodeRootEntry> List(CodeRootResolver resolver, string logicalPath)
    {
        // Checked before Parse so the caller gets an ArgumentException rather than a
        // FormatException.
        if (!CodeRootPaths.IsLogical(logicalPath))
        {
            throw new ArgumentException(UiText.Say(
                $"'{logicalPath}' non è un percorso di una radice esterna (deve cominciare con «@alias»).",
                $"'{logicalPath}' is not a path in an external root (it must start with «@alias»)."));
        }
        (string alias, string rest) = CodeRootPaths.Parse(logicalPath);
        string physical = resolver.Resolve(logicalPath);
        if (!Directory.Exists(physical))
        {
            throw new InvalidOperationException(UiText.Say(
                $"La cartella '{logicalPath}' non esiste più in {physical}.",
                $"The folder '{logicalPath}' no longer exists in {physical}."));
        }

        // Folders come first, then files, each sorted case-insensitively. Links of both kinds are
        // left out, and ".git" only as a folder.
        IEnumerable<CodeRootEntry> folders = new DirectoryInfo(physical).EnumerateDirectories()
            .Where(d => !IsLink(d) && !string.Equals(d.Name, ".git", StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => new CodeRootEntry
            {
                Name = d.Name,
                LogicalPath = CodeRootPaths.Format(alias, Join(rest, d.Name)),
                AbsolutePath = d.FullName,
                IsFolder = true,
            });
        IEnumerable<CodeRootEntry> files = new DirectoryInfo(physical).EnumerateFiles()
            .Where(f => !IsLink(f))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => File(alias, rest, f));
        // ToList runs the enumeration here, so every file's text probe happens during this call.
        return folders.Concat(files).ToList();
    }

    private static CodeRootEntry File(string alias, string rest, FileInfo f)
    {
        // A read failure marks only that entry as Unreadable, with IsText left false; the listing
        // still completes.
        bool text = false;
        string bad = null;
        try
        {
            text = LooksLikeText(f.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            bad = ex.Message;
        }
        return new CodeRootEntry
        {
            Name = f.Name,
            LogicalPath = CodeRootPaths.Format(alias, Join(rest, f.Name)),
            AbsolutePath = f.FullName,
            IsText = text,
            Unreadable = bad,
        };
    }

    /// <summary>Se il file sembra testo, giudicato sui primi 8 KB: il criterio vive in
    /// RemoteProtocol.TextDecoding.</summary>
    private static bool LooksLikeText(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // At most 8192 bytes are probed; an empty file passes an empty span.
        byte[] buffer = new byte[8192];
        int read = stream.Read(buffer, 0, buffer.Length);
        return TextDecoding.LooksLikeText(buffer.AsSpan(0, read));
    }

    /// <summary>
    /// At the root, rest is empty and the child name stands alone.
    /// </summary>
    private static string Join(string rest, string name) => rest.Length == 0 ? name : $"{rest}/{name}";

    /// <summary>
    /// LinkTarget is non-null for symbolic links and junctions, so neither is followed.
    /// </summary>
    private static bool IsLink(FileSystemInfo info) => info.LinkTarget != null;
}
