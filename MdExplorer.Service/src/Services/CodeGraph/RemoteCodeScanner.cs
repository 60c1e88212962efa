using System.Text.RegularExpressions;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.RemoteProtocol;
using MdExplorer.Services.RemoteFolders;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Scorre i sorgenti di una radice remota tramite MDE Remote: l'elenco con i timbri dei file
/// (op <c>tree</c>) al posto di git, e i candidati sono i file il cui timbro è cambiato dall'ultima
/// analisi.</summary>
public sealed class RemoteCodeScanner
{
    private readonly RemoteCodeRootFiles _files;

    public RemoteCodeScanner(RemoteCodeRootFiles files) => _files = files;

    /// <param name="sub">La sottocartella della radice ("" per la radice intera).</param>
    /// <param name="previousStamps">I timbri registrati all'ultima analisi (<see cref="RemoteCodeScan.Stamps"/>), o null.</param>
    public async Task<RemoteCodeScan> ScanAsync(CodeRootState root, string? sub, string? previousStamps, CodeLanguageCatalog catalog, CancellationToken ct)
    {
        var response = await _files.OperateAsync(root, new RemoteRequest
        {
            Op = "tree",
            Path = sub ?? string.Empty,
            Exclude = CodeChangeScanner.IgnoredDirectoryNames.ToList(),
        }, ct);
        var before = RemoteCodeScan.ParseStamps(previousStamps);
        var scan = new CodeScanResult { Mode = "remote", RepositoryRoot = root.Remote!.ToString() };
        var stamps = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in (response.Entries ?? new List<RemoteEntry>()).Where(e => !e.IsFolder && e.Unreadable is null))
        {
            if (catalog.ForFile(entry.Path) is null)
            {
                continue;
            }

            var file = new CodeSourceFile(root.Remote.Combine(entry.Path).ToString(), CodeRootPaths.Format(root.Alias, entry.Path));
            scan.AllFiles.Add(file);
            stamps[file.LogicalPath] = entry.Stamp ?? string.Empty;
            if (!before.TryGetValue(file.LogicalPath, out var stamp) || stamp != entry.Stamp)
            {
                scan.Candidates.Add(file);
            }
        }

        scan.Reason = before.Count == 0
            ? UiText.Say("prima analisi", "first analysis")
            : UiText.Say($"MDE Remote: {scan.Candidates.Count} file cambiati dall'ultima analisi", $"MDE Remote: {scan.Candidates.Count} files changed since the last analysis");
        return new RemoteCodeScan(_files, root, scan, string.Join("\n", stamps.Select(s => s.Key + "\t" + s.Value)));
    }
}

/// <summary>Quello che uno scorrimento remoto ha trovato, e i testi dei file letti dal server per
/// l'analisi (l'analisi non va mai sul disco per un file remoto).</summary>
public sealed class RemoteCodeScan
{
    private readonly RemoteCodeRootFiles _files;
    private readonly CodeRootState _root;
    private readonly InMemoryCodeSources _sources;

    public RemoteCodeScan(RemoteCodeRootFiles files, CodeRootState root, CodeScanResult scan, string stamps)
    {
        _files = files;
        _root = root;
        Scan = scan;
        Stamps = stamps;
        _sources = new InMemoryCodeSources(scan.AllFiles.Select(f => f.LogicalPath));
    }

    public CodeScanResult Scan { get; }

    /// <summary>I timbri dei file trovati, una riga «percorso logico TAB timbro» per file: si
    /// registrano nello stato dell'analisi e servono allo scorrimento seguente.</summary>
    public string Stamps { get; }

    public ICodeSources Sources => _sources;

    /// <summary>Legge dal server i file non ancora letti; un file che non si legge resta col motivo.</summary>
    public async Task LoadAsync(IEnumerable<CodeSourceFile> files, CancellationToken ct)
    {
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            if (_sources.Has(file))
            {
                continue;
            }

            var host = new CodeSourceFile(file.AbsolutePath, CodeInlinePages.HostOf(file.LogicalPath));
            try
            {
                var response = await _files.ReadAsync(_root, CodeRootPaths.Parse(host.LogicalPath).Remainder, ct);
                _sources.Add(host, response.Text ?? string.Empty);
            }
            catch (RemoteOperationException ex)
            {
                _sources.Fail(host, ex.Message);
            }
        }
    }

    public static Dictionary<string, string> ParseStamps(string? stamps) =>
        (stamps ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
}

/// <summary>Il workspace di un seme su una radice remota: elenco, lettura e ricerca fatti dal server con
/// MDE Remote; i percorsi logici sono quelli della radice (<c>@alias/…</c>).</summary>
public sealed class RemoteCodeWorkspace : ICodeWorkspace
{
    private readonly RemoteCodeRootFiles _files;
    private readonly CodeRootState _root;
    private readonly string _sub;
    private readonly CancellationToken _ct;
    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);
    private List<string>? _list;

    public RemoteCodeWorkspace(RemoteCodeRootFiles files, CodeRootState root, string sub, CancellationToken ct)
    {
        _files = files;
        _root = root;
        _sub = (sub ?? string.Empty).Replace('\\', '/').Trim('/');
        _ct = ct;
    }

    private RemoteResponse Send(RemoteRequest request) =>
        _files.OperateAsync(_root, request, _ct).GetAwaiter().GetResult();

    private string Logical(string relative) => CodeRootPaths.Format(_root.Alias, relative);

    private static string Relative(string logical) => CodeRootPaths.Parse(logical).Remainder;

    public IReadOnlyList<string> Files() =>
        _list ??= (Send(new RemoteRequest { Op = "tree", Path = _sub, Exclude = CodeChangeScanner.IgnoredDirectoryNames.ToList() }).Entries ?? new List<RemoteEntry>())
            .Where(e => !e.IsFolder)
            .Select(e => Logical(e.Path))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

    public string Read(string logicalPath) =>
        _texts.TryGetValue(logicalPath, out var text)
            ? text
            : _texts[logicalPath] = _files.ReadAsync(_root, Relative(logicalPath), _ct).GetAwaiter().GetResult().Text ?? string.Empty;

    public CodeSourceFile Source(string logicalPath) =>
        new(_root.Remote!.Combine(Relative(logicalPath)).ToString(), logicalPath);

    public IEnumerable<(string File, int Line, string Text)> Grep(Regex pattern, IReadOnlyCollection<string> extensions) =>
        (Send(new RemoteRequest { Op = "grep", Path = _sub, Pattern = pattern.ToString(), IgnoreCase = pattern.Options.HasFlag(RegexOptions.IgnoreCase), Extensions = extensions.ToList(), Exclude = CodeChangeScanner.IgnoredDirectoryNames.ToList() }).Hits ?? new List<RemoteHit>())
            .Select(h => (Logical(h.Path), h.Line, h.Text));

    public IEnumerable<(int Pattern, string File, int Line, string Text)> GrepMany(IReadOnlyList<Regex> patterns, IReadOnlyCollection<string> extensions) =>
        (Send(new RemoteRequest { Op = "grep", Path = _sub, Patterns = patterns.Select(p => p.ToString()).ToList(), IgnoreCase = patterns.Any(p => p.Options.HasFlag(RegexOptions.IgnoreCase)), Extensions = extensions.ToList(), Exclude = CodeChangeScanner.IgnoredDirectoryNames.ToList() }).Hits ?? new List<RemoteHit>())
            .Select(h => (h.Pattern ?? 0, Logical(h.Path), h.Line, h.Text));
}
