using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Traduce «@radice/percorso» in un path assoluto di questa macchina, sotto le radici dichiarate nel .development.yml. Un path non logico è relativo al progetto.</summary>
public sealed class CodeRootResolver
{
    /// <summary>
    /// Aliases are matched ordinally, so case matters. A duplicate alias makes ToDictionary throw,
    /// so construction fails.
    /// </summary>
    private readonly Dictionary<string, CodeRootState> _byAlias;

    public string ProjectPath { get; }
    public IReadOnlyList<CodeRootState> Roots { get; }

    public CodeRootResolver(string projectPath, IEnumerable<CodeRootState> roots)
    {
        // The project path is normalized once, so later containment checks compare full paths.
        ProjectPath = Path.GetFullPath(projectPath);
        Roots = (roots ?? Enumerable.Empty<CodeRootState>()).ToList();
        _byAlias = Roots.ToDictionary(r => r.Alias, StringComparer.Ordinal);
    }

    /// <summary>Il percorso fisico di un elemento. Un alias assente, o che su questa macchina non esiste, è un errore *unico e indicato*: non una scansione del progetto.</summary>
    public string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("percorso vuoto");
        // The host is taken before the logical test. A path is then judged by its host part.
        path = CodeInlinePages.HostOf(path);

        if (!CodeRootPaths.IsLogical(path))
        {
            // Separators are normalized and GetFullPath collapses "..", so "../x" is caught by the
            // containment check instead of escaping.
            var physical = Path.GetFullPath(Path.Combine(ProjectPath, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!MdExplorer.Features.Utilities.PathContainment.IsInside(ProjectPath, physical))
                throw new InvalidOperationException(UiText.Say($"'{path}' esce dal progetto.", $"'{path}' goes outside the project."));
            return physical;
        }

        (string alias, string rel) = CodeRootPaths.Parse(path);
        // The checks run in this order: undeclared, then unusable, then remote. An unusable remote
        // root therefore reports its Reason, not the remote message.
        if (!_byAlias.TryGetValue(alias, out CodeRootState? root))
            throw new InvalidOperationException(UiText.Say($"La radice «@{alias}» non è dichiarata nel .development.yml di questo progetto.", $"The root «@{alias}» is not declared in this project's .development.yml."));
        if (root.Status != CodeRootStatus.Ok)
            throw new InvalidOperationException(UiText.Say($"La radice «@{alias}» non è utilizzabile su questa macchina: {root.Reason}", $"The root «@{alias}» cannot be used on this machine: {root.Reason}"));
        if (root.IsRemote)
            throw new InvalidOperationException(UiText.Say($"La radice «@{alias}» è remota ({root.Remote}): i suoi file stanno sul server, non su questo disco.", $"The root «@{alias}» is remote ({root.Remote}): its files are on the server, not on this disk."));

        // An empty relative part resolves to the root itself. A rooted or ".."-laden part that
        // escapes is rejected just below.
        var resolved = Path.GetFullPath(rel.Length == 0
            ? root.RootPath
            : Path.Combine(root.RootPath, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!MdExplorer.Features.Utilities.PathContainment.IsInside(root.RootPath, resolved))
            throw new InvalidOperationException(UiText.Say($"'{path}' esce dalla radice «@{alias}».", $"'{path}' goes outside the root «@{alias}»."));
        return resolved;
    }

    /// <summary>Se il percorso è logico e la sua radice è remota, restituisce la radice dichiarata e il percorso relativo a essa sul server; altrimenti null. Se la radice è remota ma non utilizzabile, lancia.</summary>
    public (CodeRootState Root, string SubPath)? RemoteOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !CodeRootPaths.IsLogical(path))
            return null;
        path = CodeInlinePages.HostOf(path);
        (string alias, string rel) = CodeRootPaths.Parse(path);
        if (!_byAlias.TryGetValue(alias, out CodeRootState? root) || !root.IsRemote)
            return null;
        // Status is checked only after the root is known to be remote. Unknown or local aliases
        // return null without throwing.
        if (root.Status != CodeRootStatus.Ok)
            throw new InvalidOperationException(UiText.Say($"La radice «@{alias}» non è utilizzabile su questa macchina: {root.Reason}", $"The root «@{alias}» cannot be used on this machine: {root.Reason}"));
        return (root, root.Remote!.Combine(rel).RelativeTo(root.Remote!));
    }

    /// <summary>Estensioni→encoding di radice, se sono imposte: si decodificano con queste.</summary>
    public IReadOnlyDictionary<string, string>? EncodingsOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !CodeRootPaths.IsLogical(path))
            return null;
        string alias = CodeRootPaths.Parse(path).Alias;
        return _byAlias.TryGetValue(alias, out CodeRootState? root) && root.ExtensionEncodings.Count > 0
            ? root.ExtensionEncodings
            : null;
    }

    /// <summary>Se il percorso è logico ed è in una radice su disco, la sua radice e il percorso relativo a essa. Null se non è logico, se l'alias è ignoto o se la sua radice è remota. Una radice non utilizzabile su questa macchina, invece, lancia: lo spiega Resolve.</summary>
    public (CodeRootState Root, string SubPath)? LocalOf(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !CodeRootPaths.IsLogical(path))
            return null;
        string alias = CodeRootPaths.Parse(path).Alias;
        if (!_byAlias.TryGetValue(alias, out CodeRootState? root) || root.IsRemote)
            return null;
        // Resolve throws for a root whose Status is not Ok, which is why an unusable local root
        // throws here.
        string physical = Resolve(path);
        string? rel = MdExplorer.Features.Utilities.PathContainment.RelativeOrNull(root.RootPath, physical);
        // "." (the root itself) becomes an empty path. Separators go back to '/' so the result
        // matches logical form.
        return (root, rel == null || rel == "." ? string.Empty : rel.Replace(Path.DirectorySeparatorChar, '/'));
    }

    /// <summary>Da path assoluto di questa macchina a path logico — o null se sta fuori dal progetto e da ogni radice su disco. Il progetto stesso non è una radice e non ha alias.</summary>
    public string? ToLogical(string absolutePath)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            return null;
        // The project is tried first, so a file under both the project and a root stays
        // project-relative. For example, project /p and file /p/src/a.cs give "src/a.cs".
        string? rel = MdExplorer.Features.Utilities.PathContainment.RelativeOrNull(ProjectPath, absolutePath);
        if (rel != null)
            return rel == "." ? string.Empty : rel.Replace(Path.DirectorySeparatorChar, '/');
        // Only usable on-disk roots are tried, in declaration order. The first root that contains
        // the path wins.
        foreach (CodeRootState r in Linked)
        {
            string? rr = MdExplorer.Features.Utilities.PathContainment.RelativeOrNull(r.RootPath, absolutePath);
            if (rr != null)
                return CodeRootPaths.Format(r.Alias, rr == "." ? string.Empty : rr);
        }
        return null;
    }

    public IEnumerable<CodeRootState> Linked => Roots.Where(r => r.Status == CodeRootStatus.Ok && !r.IsRemote);
    public IEnumerable<CodeRootState> LinkedRemote => Roots.Where(r => r.Status == CodeRootStatus.Ok && r.IsRemote);
}
